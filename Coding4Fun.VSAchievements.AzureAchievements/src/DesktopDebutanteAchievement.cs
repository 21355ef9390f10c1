/*
 * Unlocks the achievement when DesktopDebutanteAchievementEvaluator reports a match after a source
 * analysis pass. MEF fills the two imported fields after construction. Initialize registers the
 * rule type, stores the cookie and subscribes to AnalysisFinished. The handler looks the rule up
 * by that cookie and calls Unlock on the service client.
 */
using System;
using System.ComponentModel.Composition;
using Coding4Fun.VSAchievements.SrcAchievementsCommon;
using Coding4Fun.VSAchievements.Core;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    [ExportAchievement("DesktopDebutanteAchievement", Constants.AchievementsXmlResourceId)]
    public class DesktopDebutanteAchievement : IAchievementController, IDisposable
    {

        public const string AchievementId = "B81F11E5-AB51-4A09-8336-A9AC38E742F5";


        [Import(typeof(IAchievementServiceClient))]
        IAchievementServiceClient achievementManager;

        [Import(typeof(ISourceAnalyzer))]
        ISourceAnalyzer srcAnalyser;

        IRegistrationCookie cookie;

        void IAchievementController.Initialize()
        {

            cookie = srcAnalyser.RegisterRule(typeof(DesktopDebutanteAchievementEvaluator));
            srcAnalyser.AnalysisFinished += new Action<ISourceAnalyzerResults>(OnAnalysisFinished);
        }

        private void OnAnalysisFinished(ISourceAnalyzerResults obj)
        {
            DesktopDebutanteAchievementEvaluator rule = (DesktopDebutanteAchievementEvaluator)obj.GetRule(cookie);

            if (rule.IsUnlocked)
            {
                achievementManager.Unlock(this);
            }
        }


        void IDisposable.Dispose()
        {
            // A fresh delegate over the same method and target still removes the earlier
            // subscription, because delegate equality compares both.
            srcAnalyser.RemoveRule(cookie);
            srcAnalyser.AnalysisFinished -= new Action<ISourceAnalyzerResults>(OnAnalysisFinished);
        }
    }
}
