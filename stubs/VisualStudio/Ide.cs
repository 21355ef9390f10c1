// Part of the stand-in for the Visual Studio IDE: its services, its MEF container and its commands.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using Coding4Fun.VSAchievements.Core;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudio
{
    /// <summary>
    /// The service provider handed to the extension; it is also the target of the solution, build
    /// manager and activity log services.
    /// </summary>
    public class Ide : IServiceProvider, IDisposable
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
        private readonly List<IVsSolutionEvents> solutionEvents = new List<IVsSolutionEvents>();
        private readonly List<IVsUpdateSolutionEvents> updateSolutionEvents = new List<IVsUpdateSolutionEvents>();
        private readonly List<object> projectObjects = new List<object>();
        private readonly List<object> buildDependencies = new List<object>();
        private readonly CompositionContainer container;
        private List<SolutionProject> projects = new List<SolutionProject>();

        public Ide()
        {
            container = new CompositionContainer(CreateCatalog());
            var solution = new Dictionary<string, object>
            {
                { "Projects", ComObject.Wrap(projectObjects, "EnvDTE.Projects") },
                { "SolutionBuild", ComObject.Wrap(new Dictionary<string, object> { { "BuildDependencies", ComObject.Wrap(buildDependencies, "EnvDTE.BuildDependencies") } }, "EnvDTE.SolutionBuild") }
            };
            services.Add(typeof(SDTE), ComObject.Wrap(new Dictionary<string, object> { { "Solution", ComObject.Wrap(solution, "EnvDTE.Solution", "EnvDTE._Solution") } }, "EnvDTE80.DTE2", "EnvDTE._DTE"));
            services.Add(typeof(SComponentModel), ComObject.Wrap(new Dictionary<string, object> { { "DefaultExportProvider", container } }, typeof(IComponentModel).FullName));
            services.Add(typeof(SVsSolution), ComObject.Wrap(this, typeof(IVsSolution).FullName));
            services.Add(typeof(SVsSolutionBuildManager), ComObject.Wrap(this, typeof(IVsSolutionBuildManager).FullName));
            services.Add(typeof(SVsActivityLog), ComObject.Wrap(this, typeof(IVsActivityLog).FullName));
        }

        /// <summary>
        /// The extension's assemblies beside the program; like the IDE's MEF, types that cannot
        /// load (the WPF window on Mono) are left out.
        /// </summary>
        private static AggregateCatalog CreateCatalog()
        {
            var catalog = new AggregateCatalog();
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "Coding4Fun.VSAchievements.*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                catalog.Catalogs.Add(new TypeCatalog(types));
            }
            return catalog;
        }

        public object GetService(Type serviceType)
        {
            object service;
            services.TryGetValue(serviceType, out service);
            return service;
        }

        public void Start()
        {
            new AchievementsPackage().Initialize(this);
        }

        public void Execute(string[] command)
        {
            switch (command[0])
            {
                case "open":
                    Open(string.Join(" ", command.Skip(1)));
                    break;
                case "build":
                    var succeeded = command.Length == 1 ? 1 : 0;
                    // Every build reports the solution as modified and not cancelled; Visual
                    // Studio passes the actual values of both flags to UpdateSolution_Done.
                    updateSolutionEvents.ToList().ForEach(sink => sink.UpdateSolution_Done(succeeded, 1, 0));
                    break;
                case "publish":
                    projects.Single(p => p.Name == command[1]).Configurations[0].Publish(command.Length == 2);
                    break;
                default:
                    Console.WriteLine("Unknown command: " + command[0]);
                    break;
            }
        }

        private void Open(string solutionFile)
        {
            projects = SolutionProject.ReadSolution(Path.GetFullPath(solutionFile));
            projectObjects.Clear();
            projectObjects.AddRange(projects.Select(p => p.Automation));
            buildDependencies.Clear();
            buildDependencies.AddRange(projects.Select(p => ComObject.Wrap(new Dictionary<string, object> { { "Project", p.Automation } }, "EnvDTE.BuildDependency")));
            foreach (var project in projects)
            {
                // Each project is reported with fAdded set to 1, and no OnAfterOpenSolution
                // follows; Visual Studio passes 0 for projects loaded as part of opening a
                // solution and then raises OnAfterOpenSolution.
                solutionEvents.ToList().ForEach(sink => sink.OnAfterOpenProject((IVsHierarchy)project.Hierarchy, 1));
            }
        }

        public int AdviseSolutionEvents(IVsSolutionEvents sink, out uint cookie)
        {
            solutionEvents.Add(sink);
            cookie = (uint)solutionEvents.Count;
            return 0;
        }

        public int AdviseUpdateSolutionEvents(IVsUpdateSolutionEvents sink, out uint cookie)
        {
            updateSolutionEvents.Add(sink);
            cookie = (uint)updateSolutionEvents.Count;
            return 0;
        }

        public int LogEntry(uint actType, string pszSource, string pszDescription)
        {
            // Entries go to standard output rather than to Visual Studio's ActivityLog.xml; the
            // entry type drops its four-letter prefix, so ALE_ERROR prints as ERROR.
            Console.WriteLine("[{0}] {1}: {2}", ((__ACTIVITYLOG_ENTRYTYPE)actType).ToString().Substring(4), pszSource, pszDescription);
            return 0;
        }

        public void Dispose()
        {
            container.Dispose();
        }
    }
}
