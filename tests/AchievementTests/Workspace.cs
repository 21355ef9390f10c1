/*
 * Builds a throwaway folder under the temp path with a settings XML and a solution that grows one
 * project at a time, then runs VisualStudio.exe under mono, feeding it commands on standard input
 * and capturing what it prints. The constructor sets Root and writes the settings, and AddProject
 * and Run both depend on that. Unlocks counts achievement lines in captured text, and Dispose
 * removes the whole tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace AchievementTests
{
    /// <summary>
    /// A temporary folder with the user's settings and a solution, and runs of the stand-in IDE
    /// (VisualStudio.exe beside the tests) over it, as a user runs it.
    /// </summary>
    public class Workspace : IDisposable
    {
        public const string CSharp = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
        /// <summary>
        /// Unlocks looks for this text anywhere inside a line.
        /// </summary>
        public const string Prefix = "Unlocking achievement: Coding4Fun.VSAchievements.";

        /// <summary>
        /// Holds every project entry added so far, because each AddProject call rewrites the
        /// solution file from all of them.
        /// </summary>
        private readonly List<string> solutionLines = new List<string>();

        public Workspace(bool developerMode = true, bool enableFxCop = false, string userName = "", string token = "")
        {
            // A random name per instance keeps separate workspaces from sharing settings or
            // projects.
            Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The settings sit under ConfigHome, and Run passes that folder to the IDE as
            // XDG_CONFIG_HOME.
            var settings = Path.Combine(Root, "config", "Coding4Fun.VSAchievements", "Settings.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            new XElement("Settings",
                new XElement("DeveloperMode", developerMode),
                new XElement("EnableFxCop", enableFxCop),
                new XElement("UserName", userName),
                new XElement("Token", token)).Save(settings);
        }

        public string Root { get; private set; }

        public string ConfigHome
        {
            get { return Path.Combine(Root, "config"); }
        }

        public string SolutionFile
        {
            get { return Path.Combine(Root, "Solution.sln"); }
        }

        /// <summary>
        /// Writes a project file with the given items and files, and adds it to the solution.
        /// </summary>
        public string AddProject(string name, string kind, string items, params string[] fileNamesAndTexts)
        {
            var folder = Path.Combine(Root, name);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name + ".csproj"),
                "<Project xmlns='http://schemas.microsoft.com/developer/msbuild/2003'><PropertyGroup><AssemblyName>" + name
                + "</AssemblyName><OutputPath>bin\\Debug\\</OutputPath></PropertyGroup><ItemGroup>" + items + "</ItemGroup></Project>");
            // Arguments come in name and text pairs, so ("A.cs", "class A {}") writes a single
            // file; an odd count makes i + 1 run past the end.
            for (var i = 0; i < fileNamesAndTexts.Length; i += 2)
            {
                File.WriteAllText(Path.Combine(folder, fileNamesAndTexts[i]), fileNamesAndTexts[i + 1]);
            }
            // {1} repeats the name, so project Lib gets the path Lib\Lib.csproj; the tripled
            // braces put a new GUID in braces each call.
            solutionLines.Add(string.Format("Project(\"{0}\") = \"{1}\", \"{1}\\{1}.csproj\", \"{{{2}}}\"\nEndProject", kind, name, Guid.NewGuid()));
            File.WriteAllText(SolutionFile, "Microsoft Visual Studio Solution File, Format Version 11.00\n" + string.Join("\n", solutionLines) + "\n");
            return folder;
        }

        /// <summary>
        /// Starts the stand-in IDE, sends the commands and gives what it printed.
        /// </summary>
        public string Run(params string[] commands)
        {
            var ide = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VisualStudio.exe");
            var start = new ProcessStartInfo("mono", "\"" + ide + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = ConfigHome;
            start.EnvironmentVariables["ProgramFiles"] = Path.Combine(FindRepositoryRoot(), "stubs", "FxCop", "bin");
            using (var process = Process.Start(start))
            {
                // Both streams start reading before any input is written, so the child cannot
                // block on a full output pipe.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                // quit is appended after the commands so the IDE ends its loop; closing input then
                // marks end of stream.
                process.StandardInput.Write(string.Join("\n", commands.Concat(new[] { "quit" })) + "\n");
                process.StandardInput.Close();
                // Waits up to 180000 ms, which is three minutes, then kills the process; the text
                // read so far is still returned.
                if (!process.WaitForExit(180000))
                {
                    process.Kill();
                }
                // Error text follows all of the output text rather than being interleaved with it.
                return output.Result + error.Result;
            }
        }

        private static string FindRepositoryRoot()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the test binaries folder to the first ancestor holding the repository
            // solution.
            while (!File.Exists(Path.Combine(folder, "Coding4Fun.VSAchievements.sln")))
            {
                // TrimEnd drops the trailing separator, so GetDirectoryName yields the parent and
                // not the same folder.
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            }
            return folder;
        }

        public static int Unlocks(string output, string achievement)
        {
            // A line ending ".BigFoo" does not count for Foo, because the match needs ".Foo";
            // TrimEnd removes a trailing \r from CRLF output.
            return output.Split('\n').Count(line => line.Contains(Prefix) && line.TrimEnd().EndsWith("." + achievement));
        }

        public void Dispose()
        {
            // The recursive delete removes the settings, the project folders and the solution
            // together.
            Directory.Delete(Root, true);
        }
    }
}
