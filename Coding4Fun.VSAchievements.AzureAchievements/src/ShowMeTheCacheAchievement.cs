/*
 * Unlocks an achievement when ShowMeTheCacheAchievementEvaluator, run by the source analyzer,
 * reports IsUnlocked at the end of an analysis pass. Initialize must run first: it registers the
 * rule type, keeps the cookie used to find that rule's instance in the results, and subscribes to
 * AnalysisFinished. Dispose removes both registrations.
 */
using System;
using System.ComponentModel.Composition;
using Coding4Fun.VSAchievements.SrcAchievementsCommon;
using Coding4Fun.VSAchievements.Core;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    [ExportAchievement("ShowMeTheCacheAchievement", Constants.AchievementsXmlResourceId)]
    public class ShowMeTheCacheAchievement : IAchievementController, IDisposable
    {

        public const string AchievementId = "87D50A32-4FE2-4A08-9AE1-964A77324AA9";


        [Import(typeof(IAchievementServiceClient))]
        IAchievementServiceClient achievementManager;

        [Import(typeof(ISourceAnalyzer))]
        ISourceAnalyzer srcAnalyser;

        IRegistrationCookie cookie;

        void IAchievementController.Initialize()
        {

            cookie = srcAnalyser.RegisterRule(typeof(ShowMeTheCacheAchievementEvaluator));
            srcAnalyser.AnalysisFinished += new Action<ISourceAnalyzerResults>(OnAnalysisFinished);
        }

        private void OnAnalysisFinished(ISourceAnalyzerResults obj)
        {
            ShowMeTheCacheAchievementEvaluator rule = (ShowMeTheCacheAchievementEvaluator)obj.GetRule(cookie);

            // Unlock is requested after every pass in which the rule is unlocked, not just the
            // first.
            if (rule.IsUnlocked)
            {
                achievementManager.Unlock(this);
            }
        }


        void IDisposable.Dispose()
        {
            srcAnalyser.RemoveRule(cookie);
            srcAnalyser.AnalysisFinished -= new Action<ISourceAnalyzerResults>(OnAnalysisFinished);
        }
    }
}
