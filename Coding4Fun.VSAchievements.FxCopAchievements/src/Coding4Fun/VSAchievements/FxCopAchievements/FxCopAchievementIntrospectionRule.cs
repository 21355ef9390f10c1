/*
 * Gives FxCop introspection rules a common base that turns each analysis callback into a
 * PerformCheck hook and reports findings as serialized messages instead of ordinary warnings. The
 * generic subclass takes the rule name and resource location from the concrete rule type, so a
 * rule needs no constructor arguments. Each Check override runs the matching PerformCheck, in
 * which a rule calls SendMessage. Check then returns the Problems collection if anything was
 * added.
 */
using System.Reflection;
using Microsoft.FxCop.Sdk;
namespace Coding4Fun.VSAchievements.FxCopAchievements
{
    public abstract class FxCopAchievementIntrospectionRule<T> : FxCopAchievementIntrospectionRule where T : FxCopAchievementIntrospectionRule<T>
    {
        /// <summary>
        /// For a rule declared as class Foo : FxCopAchievementIntrospectionRule&lt;Foo&gt;, the
        /// rule name becomes "Foo".
        /// </summary>
        protected FxCopAchievementIntrospectionRule() : this(typeof(T).Name)
        {
        }

        /// <summary>
        /// The resource name is the assembly's simple name plus ".Rules", so a rule in assembly Bar
        /// reads its rule metadata from resource "Bar.Rules" in that same assembly.
        /// </summary>
        protected FxCopAchievementIntrospectionRule(string name) : this(name, typeof(T).Assembly.GetName().Name + ".Rules", typeof(T).Assembly)
        {
        }

        protected FxCopAchievementIntrospectionRule(string name, string resourceName, Assembly resourceAssembly) : base(name, resourceName, resourceAssembly)
        {
        }
    }

    public abstract class FxCopAchievementIntrospectionRule : BaseIntrospectionRule
    {
        protected FxCopAchievementIntrospectionRule(string name, string resourceName, Assembly resourceAssembly) : base(name, resourceName, resourceAssembly)
        {
        }

        protected void SendMessage(object data)
        {
            // The payload travels as the resolution text: data is wrapped in FxCopMessage and
            // serialized, the resolution name is the rule's full type name, and no format
            // arguments are passed.
            Problems.Add(new Problem(new Resolution(GetType().FullName, FxCopHelper.Serialize(new FxCopMessage(data)), new string[0])));
        }

        protected virtual void PerformCheck(Member member)
        {
        }

        protected virtual void PerformCheck(ModuleNode module)
        {
        }

        protected virtual void PerformCheck(Parameter parameter)
        {
        }

        protected virtual void PerformCheck(Resource resource)
        {
        }

        protected virtual void PerformCheck(string namespaceName, TypeNodeCollection types)
        {
        }

        protected virtual void PerformCheck(TypeNode type)
        {
        }

        #region BaseIntrospectionRule

        /// <summary>
        /// Subclasses cannot override Check; they override PerformCheck. Returning null when
        /// Problems is empty tells FxCop that this target produced nothing.
        /// </summary>
        public sealed override ProblemCollection Check(Member member)
        {
            PerformCheck(member);

            if (Problems.Count != 0)
            {
                return this.Problems;
            }

            return null;
        }

        public sealed override ProblemCollection Check(ModuleNode module)
        {
            PerformCheck(module);

            if (Problems.Count != 0)
            {
                return this.Problems;
            }

            return null;
        }

        public sealed override ProblemCollection Check(Parameter parameter)
        {
            PerformCheck(parameter);

            if (Problems.Count != 0)
            {
                return this.Problems;
            }

            return null;
        }

        public sealed override ProblemCollection Check(Resource resource)
        {
            PerformCheck(resource);

            if (Problems.Count != 0)
            {
                return this.Problems;
            }

            return null;
        }

        public sealed override ProblemCollection Check(string namespaceName, TypeNodeCollection types)
        {
            PerformCheck(namespaceName, types);

            if (Problems.Count != 0)
            {
                return this.Problems;
            }

            return null;
        }

        public sealed override ProblemCollection Check(TypeNode type)
        {
            PerformCheck(type);

            if (Problems.Count != 0)
            {
                return this.Problems;
            }

            return null;
        }

        #endregion
    }
}
