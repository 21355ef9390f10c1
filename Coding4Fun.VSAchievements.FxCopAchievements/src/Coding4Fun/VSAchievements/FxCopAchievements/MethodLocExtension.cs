/*
 * Computes lines of code for FxCop methods by calling the SDK's non-public MethodMetrics through a
 * delegate compiled once from an expression tree, and caches each result per Method. The static
 * constructor builds that delegate before any GetLoc call, and the Member overload routes methods
 * to the cached path.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.FxCop.Sdk;
namespace Coding4Fun.VSAchievements.FxCopAchievements
{
    public static class MethodLocExtension
    {
        /// <summary>
        /// Passed as the coupling filter, it accepts every member.
        /// </summary>
        private static readonly Predicate<Member> alwaysTrue = m => true;
        private static readonly Func<Method, Predicate<Member>, long> calculateLinesOfCode;
        private static readonly ConcurrentDictionary<Method, long> locCache = new ConcurrentDictionary<Method, long>();

        static MethodLocExtension()
        {
            calculateLinesOfCode = PrepareLambda();
        }

        private static Func<Method, Predicate<Member>, long> PrepareLambda()
        {
            var fxcopSdk = typeof(Method).Assembly;

            var metricsType = fxcopSdk.GetType("Microsoft.FxCop.Sdk.MethodMetrics");

            // Looks up the non-public instance constructor taking (Method, Predicate<Member>). The
            // lambda built below evaluates new MethodMetrics(method,
            // couplingFilter).CalculateLinesOfCode(), so no reflection Invoke runs per call.
            var constructor = metricsType.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(Method), typeof(Predicate<Member>) }, null);

            var calcLocMethodInfo = metricsType.GetMethod("CalculateLinesOfCode", BindingFlags.Instance | BindingFlags.NonPublic);

            var methodParameter = Expression.Parameter(typeof(Method), "method");
            var filterParameter = Expression.Parameter(typeof(Predicate<Member>), "couplingFilter");

            MethodCallExpression methodCall = Expression.Call(Expression.New(constructor, methodParameter, filterParameter), calcLocMethodInfo);

            return Expression.Lambda<Func<Method, Predicate<Member>, long>>(methodCall, methodParameter, filterParameter).Compile();
        }

        public static long GetLoc(this Method method)
        {
            // GetOrAdd may run the factory more than once when first calls overlap, but only one
            // value is stored per method.
            return locCache.GetOrAdd(method, m => calculateLinesOfCode(m, alwaysTrue));
        }

        public static long GetLoc(this Member member)
        {
            var method = member as Method;
            if (method == null)
            {
                // Anything that is not a Method, null included, counts as zero lines.
                return 0;
            }

            return GetLoc(method);
        }
    }
}
