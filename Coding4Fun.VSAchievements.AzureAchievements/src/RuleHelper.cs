/*
 * Supplies the assembly and the Rules.xml resource name that UsingPageBlobRule passes to its base
 * constructor; AchievementsXmlResourceId repeats the value in Constants.
 */
using System.Reflection;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    static class RuleHelper
    {
        public static readonly Assembly RulesXmlAssembly = typeof(RuleHelper).Assembly;
        public const string RulesXmlResourceId = "Coding4Fun.VSAchievements.AzureAchievements.Rules.xml";
        public const string AchievementsXmlResourceId = "Coding4Fun.VSAchievements.AzureAchievements.Achievements.xml";


    }
}
