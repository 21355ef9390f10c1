using System.Reflection;

namespace Coding4Fun.VSAchievements.FxCopAchievementRules
{
    static class RuleHelper
    {
        /// <summary>
        /// The assembly that embeds the rules' metadata (Rules.xml).
        /// </summary>
        public static readonly Assembly RulesXmlAssembly = typeof(RuleHelper).Assembly;
    }
}
