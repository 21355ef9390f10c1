// Part of the stand-in for the Visual Studio IDE: a project of the solution, read from the .sln
// and the project file, with the automation objects the extension reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudio
{
    /// <summary>
    /// Unlike Visual Studio, this stub's project exposes only the objects and values set in this
    /// constructor, taken from the .sln line and the project file.
    /// </summary>
    public class SolutionProject
    {
        private static readonly string[] LanguageKinds = { "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}", "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}" };

        public SolutionProject(string kind, string fileName)
        {
            Kind = kind;
            Name = Path.GetFileNameWithoutExtension(fileName);
            var directory = Path.GetDirectoryName(fileName) + Path.DirectorySeparatorChar;
            var elements = XDocument.Load(fileName).Root.Descendants().ToList();
            Func<string, string> property = name => elements.Where(e => e.Name.LocalName == name).Select(e => e.Value).FirstOrDefault();
            var items = elements.Where(e => e.Parent.Name.LocalName == "ItemGroup" && e.Attribute("Include") != null).ToList();

            ProjectItems = ComObject.Wrap(items.Select(e => ComObject.Wrap(new ProjectItem(Path.GetFullPath(directory + LocalPath((string)e.Attribute("Include")))), "EnvDTE.ProjectItem")).ToList(), "EnvDTE.ProjectItems");
            var references = items.Where(e => e.Name.LocalName == "Reference")
                .Select(e => ComObject.Wrap(new Dictionary<string, object> { { "Name", ((string)e.Attribute("Include")).Split(',')[0].Trim() } }, "VSLangProj.Reference"))
                .ToList();

            var outputType = property("OutputType") ?? "Library";
            var outputFileName = (property("AssemblyName") ?? Name) + (outputType == "Exe" || outputType == "WinExe" ? ".exe" : ".dll");
            Properties = ComObject.Wrap(new Properties { { "FullPath", directory }, { "OutputFileName", outputFileName } }, "EnvDTE.Properties");
            var outputPath = elements.Where(e => e.Name.LocalName == "OutputPath")
                .OrderByDescending(e => ((string)e.Parent.Attribute("Condition") ?? "").Contains("Debug"))
                .Select(e => LocalPath(e.Value)).FirstOrDefault() ?? LocalPath(@"bin\Debug\");
            var activeConfiguration = ComObject.Wrap(new Dictionary<string, object> { { "Properties", ComObject.Wrap(new Properties { { "OutputPath", outputPath } }, "EnvDTE.Properties") } }, "EnvDTE.Configuration");
            ConfigurationManager = ComObject.Wrap(new Dictionary<string, object> { { "ActiveConfiguration", activeConfiguration } }, "EnvDTE.ConfigurationManager");

            // Configurations are always just Debug and Release in this stub, whatever the project
            // file declares; in Visual Studio they come from the project's own configurations.
            Configurations = new[] { new ProjectConfiguration("Debug"), new ProjectConfiguration("Release") };
            var projectObject = new ProjectObject(this, ComObject.Wrap(references, "VSLangProj.References"));
            Object = LanguageKinds.Contains(kind, StringComparer.OrdinalIgnoreCase)
                ? ComObject.Wrap(projectObject, "VSLangProj.VSProject", typeof(IVsGetCfgProvider).FullName)
                : ComObject.Wrap(projectObject, typeof(IVsGetCfgProvider).FullName);
            Hierarchy = ComObject.Wrap(new Hierarchy(projectObject), typeof(IVsHierarchy).FullName);
            Automation = ComObject.Wrap(this, "EnvDTE.Project");
        }

        /// <summary>
        /// The projects of a .sln whose project file exists, with the project type GUID as the
        /// .sln writes it.
        /// </summary>
        public static List<SolutionProject> ReadSolution(string solutionFile)
        {
            var directory = Path.GetDirectoryName(solutionFile) + Path.DirectorySeparatorChar;
            return File.ReadAllLines(solutionFile)
                .Select(line => Regex.Match(line, "^Project\\(\"(?<kind>[^\"]+)\"\\)\\s*=\\s*\"[^\"]*\",\\s*\"(?<path>[^\"]+)\""))
                .Where(m => m.Success)
                .Select(m => new { Kind = m.Groups["kind"].Value, FileName = Path.GetFullPath(directory + LocalPath(m.Groups["path"].Value)) })
                .Where(p => File.Exists(p.FileName))
                .Select(p => new SolutionProject(p.Kind, p.FileName))
                .ToList();
        }

        private static string LocalPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        public string Name { get; private set; }
        public string Kind { get; private set; }
        public object Object { get; private set; }
        public object Properties { get; private set; }
        public object ConfigurationManager { get; private set; }
        public object ProjectItems { get; private set; }
        public ProjectConfiguration[] Configurations { get; private set; }
        public object Hierarchy { get; private set; }

        /// <summary>
        /// The EnvDTE.Project object of this project.
        /// </summary>
        public object Automation { get; private set; }
    }

    public class ProjectItem
    {
        private readonly string path;

        public ProjectItem(string path)
        {
            this.path = path;
        }

        public object ProjectItems
        {
            get { return null; }
        }

        /// <summary>
        /// The index is ignored in this stub, so every index gives the item's one full path; in
        /// Visual Studio the index picks among the files of the item.
        /// </summary>
        public string get_FileNames(short index)
        {
            return path;
        }
    }

    public class Properties : Dictionary<string, object>
    {
        public object Item(object index)
        {
            return ComObject.Wrap(new Dictionary<string, object> { { "Value", this[(string)index] } }, "EnvDTE.Property");
        }
    }

    /// <summary>
    /// The project's Object: its VSProject for C# and VB projects, and its configuration provider.
    /// Public, so that the extension's dynamic code can read Project.Object on it.
    /// </summary>
    public class ProjectObject : IVsCfgProvider
    {
        public ProjectObject(SolutionProject project, object references)
        {
            Project = project;
            References = references;
        }

        public SolutionProject Project { get; private set; }

        public object References { get; private set; }

        public int GetCfgProvider(out IVsCfgProvider ppCfgProvider)
        {
            ppCfgProvider = this;
            return 0;
        }

        public int GetCfgs(uint celt, IVsCfg[] rgpcfg, uint[] pcActual, uint[] prgfFlags)
        {
            var count = Math.Min((int)celt, Project.Configurations.Length);
            if (rgpcfg != null)
            {
                Array.Copy(Project.Configurations, rgpcfg, count);
            }
            if (pcActual != null)
            {
                pcActual[0] = (uint)Project.Configurations.Length;
            }
            return 0;
        }
    }

    public class Hierarchy
    {
        private readonly object extObject;

        public Hierarchy(object extObject)
        {
            this.extObject = extObject;
        }

        /// <summary>
        /// This stub ignores itemid and answers only VSHPROPID_ExtObject; any other property id
        /// gives null and NotImplemented, while Visual Studio hierarchies answer many properties
        /// for each item.
        /// </summary>
        public int GetProperty(uint itemid, int propid, out object pvar)
        {
            pvar = propid == (int)__VSHPROPID.VSHPROPID_ExtObject ? extObject : null;
            return pvar == null ? NotImplemented : 0;
        }

        public const int NotImplemented = unchecked((int)0x80004001);
    }

    /// <summary>
    /// A configuration (Debug, Release) that keeps the publish callbacks advised to it.
    /// </summary>
    public class ProjectConfiguration : IVsCfg, IVsPublishableProjectCfg
    {
        private readonly Dictionary<uint, IVsPublishableProjectStatusCallback> callbacks = new Dictionary<uint, IVsPublishableProjectStatusCallback>();
        private readonly string name;
        private uint lastCookie;

        public ProjectConfiguration(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Visual Studio has no such call: the stub raises PublishBegin and then PublishEnd on
        /// every advised callback, in place of a real publish.
        /// </summary>
        public void Publish(bool succeeded)
        {
            foreach (var callback in callbacks.Values.ToList())
            {
                var proceed = 1;
                callback.PublishBegin(ref proceed);
                callback.PublishEnd(succeeded ? 1 : 0);
            }
        }

        public int AdvisePublishStatusCallback(IVsPublishableProjectStatusCallback pIVsPublishStatusCallback, out uint pdwCookie)
        {
            pdwCookie = ++lastCookie;
            callbacks.Add(pdwCookie, pIVsPublishStatusCallback);
            return 0;
        }

        public int UnadvisePublishStatusCallback(uint dwCookie)
        {
            callbacks.Remove(dwCookie);
            return 0;
        }

        public int get_DisplayName(out string pbstrDisplayName)
        {
            pbstrDisplayName = name;
            return 0;
        }

        public int get_IsDebugOnly(out int pfIsDebugOnly)
        {
            pfIsDebugOnly = name == "Debug" ? 1 : 0;
            return 0;
        }

        public int get_IsReleaseOnly(out int pfIsReleaseOnly)
        {
            pfIsReleaseOnly = name == "Release" ? 1 : 0;
            return 0;
        }

        /// <summary>
        /// These publish operations do nothing in this stub and return NotImplemented, setting
        /// their out values to 0 or null.
        /// </summary>
        public int StartPublish(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions) { return Hierarchy.NotImplemented; }
        public int QueryStatusPublish(out int pfPublishDone) { pfPublishDone = 0; return Hierarchy.NotImplemented; }
        public int StopPublish(int fSync) { return Hierarchy.NotImplemented; }
        public int ShowPublishPrompt(out int pfContinue) { pfContinue = 0; return Hierarchy.NotImplemented; }
        public int QueryStartPublish(uint dwOptions, int[] pfSupported, int[] pfReady) { return Hierarchy.NotImplemented; }
        public int GetPublishProperty(uint propid, out object pvar) { pvar = null; return Hierarchy.NotImplemented; }
    }
}
