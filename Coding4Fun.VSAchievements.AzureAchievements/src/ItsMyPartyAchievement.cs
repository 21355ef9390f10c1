/*
 * Unlocks the achievement when a source analysis run ends and the ItsMyPartyAchievementEvaluator
 * instance built for it reports IsUnlocked. Initialize registers the rule type, keeps the returned
 * cookie and subscribes to AnalysisFinished. The cookie is the only handle for getting that rule
 * back from the results, and Dispose uses it to remove the rule.
 */
using System;
using System.ComponentModel.Composition;
using Coding4Fun.VSAchievements.Core;
using Coding4Fun.VSAchievements.SrcAchievementsCommon;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    [ExportAchievement("ItsMyPartyAchievement",
        "Coding4Fun.VSAchievements.AzureAchievements.Achievements.xml")]
    public class ItsMyPartyAchievement : IAchievementController, IDisposable
    {
        public const string AchievementId = "33C3228B-0214-4335-904F-80051CBD79A0";

        [Import(typeof(IAchievementServiceClient))]
        private IAchievementServiceClient achievementManager;

        [Import(typeof(ISourceAnalyzer))]
        private ISourceAnalyzer srcAnalyser;

        private IRegistrationCookie cookie;

        void IAchievementController.Initialize()
        {
            cookie = srcAnalyser.RegisterRule(typeof (ItsMyPartyAchievementEvaluator));
            srcAnalyser.AnalysisFinished += OnAnalysisFinished;
        }

        void OnAnalysisFinished(ISourceAnalyzerResults obj)
        {
            // The analyzer builds the rule from the registered type, so it is fetched by cookie
            // and cast back to read its state.
            var rule = obj.GetRule(cookie) as ItsMyPartyAchievementEvaluator;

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
