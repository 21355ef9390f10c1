/*
 * Unlocks an achievement when IntellitraceRocksAchievementEvaluator is found unlocked at the end
 * of source analysis. Initialize hands the rule type to the analyzer, keeps the returned cookie
 * and attaches OnAnalysisFinished. The handler uses the cookie to pick its rule out of the
 * results. Dispose removes the rule and detaches the handler.
 */
using System;
using System.ComponentModel.Composition;
using Coding4Fun.VSAchievements.SrcAchievementsCommon;
using Coding4Fun.VSAchievements.Core;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    [ExportAchievement("IntellitraceRocksAchievement", Constants.AchievementsXmlResourceId)]
    public class IntellitraceRocksAchievement : IAchievementController, IDisposable
    {

        public const string AchievementId = "00F8B908-2629-4114-BBED-7DA86654F7CD";


        [Import(typeof(IAchievementServiceClient))]
        IAchievementServiceClient achievementManager;

        [Import(typeof(ISourceAnalyzer))]
        ISourceAnalyzer srcAnalyser;

        IRegistrationCookie cookie;

        void IAchievementController.Initialize()
        {

            cookie = srcAnalyser.RegisterRule(typeof(IntellitraceRocksAchievementEvaluator));
            srcAnalyser.AnalysisFinished += new Action<ISourceAnalyzerResults>(OnAnalysisFinished);
        }

        private void OnAnalysisFinished(ISourceAnalyzerResults obj)
        {
            // The cast assumes GetRule returns an instance of the type registered under this
            // cookie; any other type would throw InvalidCastException.
            IntellitraceRocksAchievementEvaluator rule = (IntellitraceRocksAchievementEvaluator)obj.GetRule(cookie);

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
