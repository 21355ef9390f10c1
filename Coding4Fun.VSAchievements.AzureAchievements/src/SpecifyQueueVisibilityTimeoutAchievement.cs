/*
 * Unlocks the achievement when FxCop analysis ends and SpecifyQueueVisibilityTimeoutRule has sent
 * at least one message whose data is true. The analyzer and service client come in through the
 * importing constructor. Initialize registers the rule type, keeps the cookie and subscribes to
 * AnalysisFinished. The cookie selects this rule's messages, and Dispose uses it to remove the
 * rule.
 */
using System;
using System.Linq;
using System.ComponentModel.Composition;
using Coding4Fun.VSAchievements.Core;
using Coding4Fun.VSAchievements.FxCopAchievements;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    [ExportAchievement("SpecifyQueueVisibilityTimeoutAchievement",
        "Coding4Fun.VSAchievements.AzureAchievements.Achievements.xml")]
    public class SpecifyQueueVisibilityTimeoutAchievement : IAchievementController, IDisposable
    {
        public const string AchievementId = "F5E97285-76B4-4704-A3A9-AAF9A8EE4021";
        private readonly IFxCopAnalyzer fxcop;
        private readonly IAchievementServiceClient manager;
        private IRegistrationCookie ruleCookie;

        [ImportingConstructor]
        public SpecifyQueueVisibilityTimeoutAchievement(IFxCopAnalyzer fxcop, IAchievementServiceClient manager)
        {
            this.fxcop = fxcop;
            this.manager = manager;
        }

        void IAchievementController.Initialize()
        {
            ruleCookie = fxcop.RegisterRule(typeof(SpecifyQueueVisibilityTimeoutRule));
            fxcop.AnalysisFinished += fxcop_AnalysisFinished;
        }

        void fxcop_AnalysisFinished(IFxCopAnalyzerContext obj)
        {
            var result = obj.GetMessage(ruleCookie);
            // Data must be a boxed bool equal to true; the rule sends one such message per member
            // with a match, so a single member is enough.
            if (result.Any(m => (m.Data is bool) && (bool)m.Data))
                manager.Unlock(this);
        }

        void IDisposable.Dispose()
        {
            fxcop.AnalysisFinished -= fxcop_AnalysisFinished;
            fxcop.RemoveRule(ruleCookie);
        }
    }
}
