/*
 * Unlocks the achievement when FxCop analysis ends and UsingServiceBusRule has sent at least one
 * message whose data is true. The analyzer and service client come in through the importing
 * constructor. Initialize registers the rule type, keeps the cookie and subscribes to
 * AnalysisFinished. The cookie selects this rule's messages and is passed to RemoveRule in
 * Dispose.
 */
using System;
using System.Linq;
using System.ComponentModel.Composition;
using Coding4Fun.VSAchievements.Core;
using Coding4Fun.VSAchievements.FxCopAchievements;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    [ExportAchievement("UsingServiceBusAchievement",
        "Coding4Fun.VSAchievements.AzureAchievements.Achievements.xml")]
    public class UsingServiceBusAchievement : IAchievementController, IDisposable
    {
        public const string AchievementId = "650328BE-8009-48DD-8FC8-6211AF050669";
        private readonly IFxCopAnalyzer fxcop;
        private readonly IAchievementServiceClient manager;
        private IRegistrationCookie ruleCookie;

        [ImportingConstructor]
        public UsingServiceBusAchievement(IFxCopAnalyzer fxcop, IAchievementServiceClient manager)
        {
            this.fxcop = fxcop;
            this.manager = manager;
        }

        void IAchievementController.Initialize()
        {
            ruleCookie = fxcop.RegisterRule(typeof(UsingServiceBusRule));
            fxcop.AnalysisFinished += fxcop_AnalysisFinished;
        }

        void fxcop_AnalysisFinished(IFxCopAnalyzerContext obj)
        {
            var result = obj.GetMessage(ruleCookie);
            // Data must be a boxed bool equal to true; one matching member in any analyzed method
            // is enough.
            if (result.Any(m => (m.Data is bool) && (bool)m.Data))
                manager.Unlock(this);
        }

        void IDisposable.Dispose()
        {
            // Detaching before removal means this handler no longer reads a cookie that has been
            // removed.
            fxcop.AnalysisFinished -= fxcop_AnalysisFinished;
            fxcop.RemoveRule(ruleCookie);
        }
    }
}
