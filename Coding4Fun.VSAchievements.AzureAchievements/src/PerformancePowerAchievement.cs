/*
 * Unlocks an achievement when PerformancePowerAchievementEvaluator is unlocked after a source
 * analysis pass. Imported fields are set by MEF. Initialize then registers the rule and subscribes
 * to AnalysisFinished, whose handler reads the rule back by cookie and requests the unlock.
 * Dispose reverses both registrations.
 */
using System;
using System.ComponentModel.Composition;
using Coding4Fun.VSAchievements.Core;
using Coding4Fun.VSAchievements.SrcAchievementsCommon;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    [ExportAchievement("PerformancePowerAchievement", Constants.AchievementsXmlResourceId)]
    public class PerformancePowerAchievement : IAchievementController, IDisposable
    {

        public const string AchievementId = "70BDD708-762A-4C6A-BF35-C5F707384E25";


        [Import(typeof(IAchievementServiceClient))]
        IAchievementServiceClient achievementManager;

        [Import(typeof(ISourceAnalyzer))]
        ISourceAnalyzer srcAnalyser;

        IRegistrationCookie cookie;

        void IAchievementController.Initialize()
        {

            // The cookie stays null until this runs, so both OnAnalysisFinished and Dispose depend
            // on Initialize having been called first.
            cookie = srcAnalyser.RegisterRule(typeof(PerformancePowerAchievementEvaluator));
            srcAnalyser.AnalysisFinished += new Action<ISourceAnalyzerResults>(OnAnalysisFinished);
        }

        private void OnAnalysisFinished(ISourceAnalyzerResults obj)
        {
            PerformancePowerAchievementEvaluator rule = (PerformancePowerAchievementEvaluator)obj.GetRule(cookie);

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
