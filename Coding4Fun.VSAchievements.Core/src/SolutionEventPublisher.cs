/*
 * Subscribes to the IDE's solution and build callbacks and re-raises two of them as .NET events: a
 * project being opened and a solution build finishing. It is exported both as the publisher and as
 * a plugin. It only starts listening when the package calls its plugin Initialize, so handlers
 * attached before then receive nothing until that call. Every other callback returns S_OK and does
 * nothing.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace Coding4Fun.VSAchievements.Core
{
    /// <summary>
    /// Turns the IDE's solution and build events into <see cref="ISolutionEventPublisher"/> events.
    /// </summary>
    [Export(typeof(ISolutionEventPublisher)), Export(typeof(IAchievementManagerPlugin))]
    public class SolutionEventPublisher : ISolutionEventPublisher, IAchievementManagerPlugin, IVsSolutionEvents, IVsUpdateSolutionEvents
    {
        private uint solutionEventsCookie;
        private uint updateSolutionEventsCookie;

        public event EventHandler<BuildCompletedEventArgs> BuildCompleted;
        public event EventHandler<AfterOpenProjectEventArgs> AfterOpenProject;

        void IAchievementManagerPlugin.Initialize(IAchievementManagerSettings settings)
        {
            // This needs VsHelper.ServiceProvider to be set already, as
            // AchievementsPackage.Initialize does before it starts the plugins. Without a solution
            // service the cast gives null and the Advise call throws.
            var solution = (IVsSolution)VsHelper.ServiceProvider.GetService(typeof(SVsSolution));
            // The cookie identifies this subscription and is the value that an unadvise call would
            // take.
            solution.AdviseSolutionEvents(this, out solutionEventsCookie);

            var buildManager = (IVsSolutionBuildManager)VsHelper.ServiceProvider.GetService(typeof(SVsSolutionBuildManager));
            buildManager.AdviseUpdateSolutionEvents(this, out updateSolutionEventsCookie);
        }

        /// <summary>
        /// fAdded is ignored, so the event is raised for every project that is opened.
        /// </summary>
        int IVsSolutionEvents.OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            var handler = AfterOpenProject;
            if (handler != null)
            {
                handler(this, new AfterOpenProjectEventArgs(pHierarchy));
            }
            // S_OK is returned whether or not any handler is attached.
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Only fSucceeded is passed on; a nonzero value counts as success. fModified and
        /// fCancelCommand are ignored.
        /// </summary>
        int IVsUpdateSolutionEvents.UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
        {
            var handler = BuildCompleted;
            if (handler != null)
            {
                handler(this, new BuildCompletedEventArgs(fSucceeded != 0));
            }
            return VSConstants.S_OK;
        }

        #region Events not used

        /// <summary>
        /// These return S_OK without touching pfCancel or pfCancelUpdate, so closing, unloading and
        /// builds are never vetoed from here.
        /// </summary>
        int IVsSolutionEvents.OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel) { return VSConstants.S_OK; }
        int IVsSolutionEvents.OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved) { return VSConstants.S_OK; }
        int IVsSolutionEvents.OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy) { return VSConstants.S_OK; }
        int IVsSolutionEvents.OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel) { return VSConstants.S_OK; }
        int IVsSolutionEvents.OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy) { return VSConstants.S_OK; }
        int IVsSolutionEvents.OnAfterOpenSolution(object pUnkReserved, int fNewSolution) { return VSConstants.S_OK; }
        int IVsSolutionEvents.OnQueryCloseSolution(object pUnkReserved, ref int pfCancel) { return VSConstants.S_OK; }
        int IVsSolutionEvents.OnBeforeCloseSolution(object pUnkReserved) { return VSConstants.S_OK; }
        int IVsSolutionEvents.OnAfterCloseSolution(object pUnkReserved) { return VSConstants.S_OK; }
        int IVsUpdateSolutionEvents.UpdateSolution_Begin(ref int pfCancelUpdate) { return VSConstants.S_OK; }
        int IVsUpdateSolutionEvents.UpdateSolution_StartUpdate(ref int pfCancelUpdate) { return VSConstants.S_OK; }
        int IVsUpdateSolutionEvents.UpdateSolution_Cancel() { return VSConstants.S_OK; }
        int IVsUpdateSolutionEvents.OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy) { return VSConstants.S_OK; }

        #endregion
    }
}
