/*
 * Sets the base evaluator to unlock on a publish profile whose AzureEnableRemoteDesktop property
 * reads true.
 */
using Coding4Fun.VSAchievements.SrcAchievementsCommon;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    public class DesktopDebutanteAchievementEvaluator : PublishProfileBasedAchievementEvaluator,
                    ISourceAnalyzerRule
    {
        public DesktopDebutanteAchievementEvaluator()
        {
            xmlTagToCheck = "AzureEnableRemoteDesktop";
        }
    }
}
