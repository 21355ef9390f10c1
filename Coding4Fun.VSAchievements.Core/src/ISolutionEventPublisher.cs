/*
 * Declares the two IDE events that the achievement code listens to, and their arguments: whether a
 * solution build succeeded, and the hierarchy of a project that was just opened.
 */
using System;
using Microsoft.VisualStudio.Shell.Interop;

namespace Coding4Fun.VSAchievements.Core
{
    public interface ISolutionEventPublisher
    {
        event EventHandler<BuildCompletedEventArgs> BuildCompleted;
        event EventHandler<AfterOpenProjectEventArgs> AfterOpenProject;
    }

    public class BuildCompletedEventArgs : EventArgs
    {
        public BuildCompletedEventArgs(bool buildSucceeded)
        {
            BuildSucceeded = buildSucceeded;
        }

        public bool BuildSucceeded { get; private set; }
    }

    public class AfterOpenProjectEventArgs : EventArgs
    {
        public AfterOpenProjectEventArgs(IVsHierarchy hierarchy)
        {
            pHierarchy = hierarchy;
        }

        /// <summary>
        /// VsHelper.ToProject turns this hierarchy into the project's automation object.
        /// </summary>
        public IVsHierarchy pHierarchy { get; private set; }
    }
}
