/*
 * Makes the base evaluator unlock on a publish profile with AzureEnableProfiling set to true.
 */
using Coding4Fun.VSAchievements.SrcAchievementsCommon;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    public class PerformancePowerAchievementEvaluator : PublishProfileBasedAchievementEvaluator,
                ISourceAnalyzerRule
    {
        public PerformancePowerAchievementEvaluator()
        {
            xmlTagToCheck = "AzureEnableProfiling";
        }
    }
}
