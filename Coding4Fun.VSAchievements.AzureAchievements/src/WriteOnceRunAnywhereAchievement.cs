/*
 * Unlocks the achievement when a source analysis run ends and the
 * WriteOnceRunAnywhereAchievementEvaluator instance built for it reports IsUnlocked. Initialize
 * registers the rule type, keeps the returned cookie and subscribes to AnalysisFinished. The
 * cookie is the only handle for getting that rule back from the results, and Dispose passes it to
 * RemoveRule before unsubscribing.
 */
using System;
using System.ComponentModel.Composition;
using Coding4Fun.VSAchievements.Core;
using Coding4Fun.VSAchievements.SrcAchievementsCommon;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    [ExportAchievement("WriteOnceRunAnywhereAchievement",
        "Coding4Fun.VSAchievements.AzureAchievements.Achievements.xml")]
    public class WriteOnceRunAnywhereAchievement : IAchievementController, IDisposable
    {
        public const string AchievementId = "57B1DADE-8DC4-4A6F-8D98-550E8E2768D5";

        [Import(typeof(IAchievementServiceClient))]
        private IAchievementServiceClient achievementManager;

        [Import(typeof(ISourceAnalyzer))]
        private ISourceAnalyzer srcAnalyser;

        private IRegistrationCookie cookie;

        void IAchievementController.Initialize()
        {
            cookie = srcAnalyser.RegisterRule(typeof(WriteOnceRunAnywhereAchievementEvaluator));
            srcAnalyser.AnalysisFinished += OnAnalysisFinished;
        }

        void OnAnalysisFinished(ISourceAnalyzerResults obj)
        {
            // The instance is fetched by the registration cookie and cast back to the registered
            // type to read its state.
            var rule = obj.GetRule(cookie) as WriteOnceRunAnywhereAchievementEvaluator;
            // Checked after every run, so an evaluator that stays unlocked leads to Unlock on each
            // later run.
            if (rule.IsUnlocked)
                achievementManager.Unlock(this);
        }

        void IDisposable.Dispose()
        {
            srcAnalyser.RemoveRule(cookie);
            srcAnalyser.AnalysisFinished -= OnAnalysisFinished;
        }
    }
}
