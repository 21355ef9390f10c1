/*
 * Configures the base evaluator to look for AzureEnableIntelliTrace set to true in a publish
 * profile.
 */
using Coding4Fun.VSAchievements.SrcAchievementsCommon;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    public class IntellitraceRocksAchievementEvaluator : PublishProfileBasedAchievementEvaluator,
        ISourceAnalyzerRule
    {
        public IntellitraceRocksAchievementEvaluator()
        {
            xmlTagToCheck = "AzureEnableIntelliTrace";
        }

    }
}
