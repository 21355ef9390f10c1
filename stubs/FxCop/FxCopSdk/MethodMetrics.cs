// Stand-in for FxCop 10's FxCopSdk.dll: the internal metrics of a method, of which
// MethodLocExtension reads the lines of code by reflection.
using System;
using System.Linq;

namespace Microsoft.FxCop.Sdk
{
    internal class MethodMetrics
    {
        private readonly Method method;

        internal MethodMetrics(Method method, Predicate<Member> couplingFilter)
        {
            this.method = method;
        }

        /// <summary>
        /// The distinct source lines of the method, from its symbols; 0 without symbols.
        /// </summary>
        internal long CalculateLinesOfCode()
        {
            var definition = method.Definition;
            if (definition == null || !definition.DebugInformation.HasSequencePoints)
            {
                return 0;
            }
            return definition.DebugInformation.SequencePoints
                .Where(p => !p.IsHidden)
                .Select(p => p.Document.Url + ":" + p.StartLine)
                .Distinct()
                .Count();
        }
    }
}
