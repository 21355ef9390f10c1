/*
 * Looks up the IDE's services through a static service provider that is set once at startup, and
 * writes entries to the IDE activity log. Every lookup reads ServiceProvider at call time, so
 * until it is set, DTE and ComponentModel are null and the log calls do nothing. ToProject is an
 * extension method that turns a project hierarchy, such as the one in AfterOpenProjectEventArgs,
 * into its automation object.
 */
using System;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell.Interop;

namespace Coding4Fun.VSAchievements.Core
{
    /// <summary>
    /// The IDE's services, from the service provider that the start hands over.
    /// </summary>
    public static class VsHelper
    {
        public static IServiceProvider ServiceProvider { get; set; }

        public static DTE2 DTE
        {
            // The service is looked up on every access; nothing is cached.
            get { return (DTE2)GetService(typeof(SDTE)); }
        }

        public static IComponentModel ComponentModel
        {
            get { return (IComponentModel)GetService(typeof(SComponentModel)); }
        }

        public static void LogError(string source, string message)
        {
            Log(__ACTIVITYLOG_ENTRYTYPE.ALE_ERROR, source, message);
        }

        public static void LogWarning(string source, string message)
        {
            Log(__ACTIVITYLOG_ENTRYTYPE.ALE_WARNING, source, message);
        }

        public static void LogInformation(string source, string message)
        {
            Log(__ACTIVITYLOG_ENTRYTYPE.ALE_INFORMATION, source, message);
        }

        /// <summary>
        /// The automation object (VSHPROPID_ExtObject) of the hierarchy's root.
        /// </summary>
        public static object ToProject(this IVsHierarchy hierarchy)
        {
            object project;
            // VSITEMID_ROOT asks for the property of the hierarchy itself rather than of an item
            // inside it.
            hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out project);
            return project;
        }

        private static object GetService(Type serviceType)
        {
            var provider = ServiceProvider;
            // A provider that is not set yet gives null instead of throwing.
            return provider == null ? null : provider.GetService(serviceType);
        }

        /// <summary>
        /// Without an activity log (no IDE) the entry is dropped.
        /// </summary>
        private static void Log(__ACTIVITYLOG_ENTRYTYPE type, string source, string message)
        {
            var log = GetService(typeof(SVsActivityLog)) as IVsActivityLog;
            if (log != null)
            {
                // The enum is cast to uint because that is what LogEntry takes.
                log.LogEntry((uint)type, source, message);
            }
        }
    }
}
