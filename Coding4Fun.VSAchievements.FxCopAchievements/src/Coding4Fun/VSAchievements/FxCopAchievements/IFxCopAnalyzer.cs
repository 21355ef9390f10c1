/*
 * Rule types are registered with an analyzer in exchange for a cookie. After each analysis, the
 * AnalysisFinished context yields the FxCopMessage values recorded for that cookie, and RemoveRule
 * unregisters the rule by the same cookie.
 */
using System;
using System.Collections.Generic;
namespace Coding4Fun.VSAchievements.FxCopAchievements
{
    public interface IFxCopAnalyzer
    {
        Coding4Fun.VSAchievements.Core.IRegistrationCookie RegisterRule(Type ruleType);
        void RemoveRule(Coding4Fun.VSAchievements.Core.IRegistrationCookie cookie);
        event Action<IFxCopAnalyzerContext> AnalysisFinished;
    }

    public interface IFxCopAnalyzerContext
    {
        IEnumerable<FxCopMessage> GetMessage(Coding4Fun.VSAchievements.Core.IRegistrationCookie cookie);
    }
}
