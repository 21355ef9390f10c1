/*
 * Keeps the rule types that achievement controllers register and, after every completed build,
 * runs fresh instances of them over every file item in the solution. Registrations go through a
 * MultiKeyRegistry, so a rule type that several controllers register is created once per analysis
 * and shared by all of them. Each controller then finds that instance in the results by its
 * cookie. Nothing runs until the package calls the plugin Initialize, which subscribes to
 * BuildCompleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Coding4Fun.VSAchievements.Core;
using EnvDTE;

namespace Coding4Fun.VSAchievements.SrcAchievementsCommon
{
    /// <summary>
    /// After each build, visits every file item of the solution's projects with one instance of
    /// each registered rule type, then reports the instances.
    /// </summary>
    [Export(typeof(ISourceAnalyzer)), Export(typeof(IAchievementManagerPlugin))]
    public class SourceAnalyzer : ISourceAnalyzer, IAchievementManagerPlugin
    {
        private readonly ISolutionEventPublisher solutionEvents;
        private readonly MultiKeyRegistry<Type> registry = new MultiKeyRegistry<Type>();

        [ImportingConstructor]
        public SourceAnalyzer(ISolutionEventPublisher solutionEvents)
        {
            this.solutionEvents = solutionEvents;
        }

        public event Action<ISourceAnalyzerResults> AnalysisFinished;

        public IRegistrationCookie RegisterRule(Type ruleType)
        {
            return registry.Register(ruleType);
        }

        public void RemoveRule(IRegistrationCookie cookie)
        {
            registry.Remove(cookie);
        }

        void IAchievementManagerPlugin.Initialize(IAchievementManagerSettings settings)
        {
            solutionEvents.BuildCompleted += OnBuildCompleted;
        }

        private void OnBuildCompleted(object sender, BuildCompletedEventArgs e)
        {
            // The registrations are snapshotted at the start of the analysis, and new rule
            // instances are made every time, so rule state does not carry over from one build to
            // the next. A rule type without a public parameterless constructor, or one that does
            // not implement ISourceAnalyzerRule, throws here, outside the per-rule try.
            var rules = registry.GetRegistrationContext<ISourceAnalyzerRule>(t => (ISourceAnalyzerRule)Activator.CreateInstance(t));

            // The analysis runs whether or not the build succeeded.
            foreach (Project project in VsHelper.DTE.Solution.Projects)
            {
                Visit(project.ProjectItems, rules.Values);
            }

            var finished = AnalysisFinished;
            if (finished != null)
            {
                // The results wrap the context of this run, so GetRule returns the very instances
                // that visited the files.
                finished(new Results(rules));
            }
        }

        /// <summary>
        /// A rule that throws is logged, and the others go on.
        /// </summary>
        private void Visit(ProjectItems items, IEnumerable<ISourceAnalyzerRule> rules)
        {
            // This is the base case of the recursion: an item with no children can give null
            // ProjectItems.
            if (items == null)
            {
                return;
            }

            foreach (ProjectItem item in items)
            {
                // EnvDTE's FileNames is indexed from 1. Folders get a wrapper too, with the
                // folder's path.
                var wrapper = new ProjectItemWrapper(item.FileNames[1]);
                foreach (var rule in rules)
                {
                    try
                    {
                        rule.Visit(wrapper);
                    }
                    catch (Exception ex)
                    {
                        // The type name from ToString() becomes the log entry's source.
                        VsHelper.LogError(ToString(), ex.ToString());
                    }
                }
                // The walk is depth-first, with a parent visited before its children.
                Visit(item.ProjectItems, rules);
            }
        }

        private class Results : ISourceAnalyzerResults
        {
            private readonly MultiKeyRegistry<Type>.RegistryContext<ISourceAnalyzerRule> rules;

            public Results(MultiKeyRegistry<Type>.RegistryContext<ISourceAnalyzerRule> rules)
            {
                this.rules = rules;
            }

            public ISourceAnalyzerRule GetRule(IRegistrationCookie cookie)
            {
                // A cookie registered after this analysis started gives null.
                return rules.GetItem(cookie);
            }
        }
    }
}
