using System;
using Coding4Fun.VSAchievements.Core;

namespace Coding4Fun.VSAchievements.SrcAchievementsCommon
{
    /// <summary>
    /// Runs the registered rules over the files of the solution after each build.
    /// </summary>
    public interface ISourceAnalyzer
    {
        IRegistrationCookie RegisterRule(Type ruleType);
        void RemoveRule(IRegistrationCookie cookie);
        event Action<ISourceAnalyzerResults> AnalysisFinished;
    }

    public interface ISourceAnalyzerResults
    {
        /// <summary>
        /// The rule instance that visited the files for the given registration.
        /// </summary>
        ISourceAnalyzerRule GetRule(IRegistrationCookie cookie);
    }

    public interface ISourceAnalyzerRule
    {
        void Visit(ProjectItemWrapper projectItemWrapper);
    }

    /// <summary>
    /// One file item of a project of the solution.
    /// </summary>
    public class ProjectItemWrapper
    {
        public ProjectItemWrapper(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; private set; }
    }
}
