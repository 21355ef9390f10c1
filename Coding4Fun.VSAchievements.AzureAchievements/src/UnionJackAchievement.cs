/*
 * Unlocks the achievement when a source analysis run ends and the UnionJackAchievementEvaluator
 * instance built for it reports IsUnlocked. Initialize registers the rule type, keeps the returned
 * cookie and subscribes to AnalysisFinished. Dispose removes the rule by that cookie and
 * unsubscribes, so Initialize must run before Dispose.
 */
using System;
using System.ComponentModel.Composition;
using Coding4Fun.VSAchievements.Core;
using Coding4Fun.VSAchievements.SrcAchievementsCommon;
using EnvDTE;
using EnvDTE80;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    [ExportAchievement("UnionJackAchievement",
        "Coding4Fun.VSAchievements.AzureAchievements.Achievements.xml")]
    public class UnionJackAchievement : IAchievementController, IDisposable
    {
        public const string AchievementId = "16AB9C53-259B-4088-B4A5-5718C7E6A4CD";

        [Import(typeof(IAchievementServiceClient))]
        private IAchievementServiceClient achievementManager;
        [Import(typeof(ISourceAnalyzer))]
        private ISourceAnalyzer srcAnalyser;
        private IRegistrationCookie cookie;

        void IAchievementController.Initialize()
        {
            cookie = srcAnalyser.RegisterRule(typeof (UnionJackAchievementEvaluator));
            srcAnalyser.AnalysisFinished += OnAnalysisFinished;
        }

        void OnAnalysisFinished(ISourceAnalyzerResults obj)
        {
            // The results hold an instance built from the registered type, fetched by cookie and
            // cast back to read IsUnlocked.
            var rule = obj.GetRule(cookie) as UnionJackAchievementEvaluator;

            // The check runs after every analysis, so Unlock may be called again on later runs
            // once the rule stays unlocked.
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
