using System.IO;
using System.Linq;
using Xunit;

namespace AchievementTests
{
    /// <summary>
    /// The start, the source and the reference achievements, through the stand-in IDE.
    /// </summary>
    public class SolutionAchievementTests
    {
        private static readonly string[] SourceAchievements =
        {
            "DatabaseDarlingAchievement", "DesktopDebutanteAchievement", "IntellitraceRocksAchievement", "PerformancePowerAchievement",
            "ShowMeTheCacheAchievement", "ItsMyPartyAchievement", "UnionJackAchievement", "WriteOnceRunAnywhereAchievement"
        };

        /// <summary>
        /// Items with an Include attribute, which the stub SolutionProject turns into project items
        /// under the project folder; its LocalPath converts the backslash in
        /// Profiles\Cloud.azurepubxml.
        /// </summary>
        private const string Items = "<Content Include='Web.config' /><None Include='Profiles\\Cloud.azurepubxml' /><None Include='ServiceDefinition.csdef' />";

        /// <summary>
        /// The database host goes after Server=tcp: and the cache host into dataCacheClient, so one
        /// call sets both hosts the config rules look for.
        /// </summary>
        private static string Config(string database, string cache)
        {
            return "<configuration><connectionStrings><add name='db' connectionString='Server=tcp:" + database + ";' /></connectionStrings>"
                + "<dataCacheClient><hosts><host name='" + cache + "' /></hosts></dataCacheClient></configuration>";
        }

        /// <summary>
        /// One flag value sets remote desktop, IntelliTrace and profiling alike, so "true"
        /// satisfies all three profile rules and "false" satisfies none.
        /// </summary>
        private static string Profile(string flag)
        {
            return "<Project xmlns='http://schemas.microsoft.com/developer/msbuild/2003'><PropertyGroup><AzureEnableRemoteDesktop>" + flag
                + "</AzureEnableRemoteDesktop><AzureEnableIntelliTrace>" + flag + "</AzureEnableIntelliTrace><AzureEnableProfiling>" + flag
                + "</AzureEnableProfiling></PropertyGroup></Project>";
        }

        private const string Roles = "<ServiceDefinition xmlns='http://schemas.microsoft.com/ServiceHosting/2008/10/ServiceDefinition'>{0}</ServiceDefinition>";

        /// <summary>
        /// Web.config and the .csdef are written through AddProject's name and content pairs; the
        /// profile is written here, so its Profiles folder must be created first.
        /// </summary>
        private static string AddSources(Workspace workspace, string config, string profile, string definition)
        {
            var folder = workspace.AddProject("Web", Workspace.CSharp, Items, "Web.config", config, "ServiceDefinition.csdef", definition);
            Directory.CreateDirectory(Path.Combine(folder, "Profiles"));
            File.WriteAllText(Path.Combine(folder, "Profiles", "Cloud.azurepubxml"), profile);
            return folder;
        }

        private static int Started(string output)
        {
            // A controller counts as started for each output line ending in " initialized.",
            // trailing whitespace ignored.
            return output.Split('\n').Count(line => line.TrimEnd().EndsWith(" initialized."));
        }

        [Fact]
        public void DeveloperModeStartsEveryControllerFromTheManifests()
        {
            using (var workspace = new Workspace())
            {
                // No commands: the run only starts the controllers.
                var output = workspace.Run();
                Assert.Equal(17, Started(output));
                Assert.Contains("Developer mode is enabled, trying to load from the manifest.", output);
            }
        }

        [Fact]
        public void SignedInTheServiceRecordsUnlocksAndEarnedOnesDoNotStart()
        {
            using (var workspace = new Workspace(false, false, "ann", "secret"))
            {
                workspace.AddProject("Game", Workspace.CSharp, "<Reference Include='SocialGames.Core' />");
                // First run: all 17 start, and the SocialGames.Core reference unlocks
                // GameInTheCloud.
                var first = workspace.Run("open " + workspace.SolutionFile, "build");
                Assert.Equal(17, Started(first));
                Assert.Equal(1, Workspace.Unlocks(first, "GameInTheCloudAchievement"));
                Assert.DoesNotContain("Developer mode", first);

                var second = workspace.Run("open " + workspace.SolutionFile, "build");
                // Second run: the earned achievement is no longer started, 17 − 1 = 16, and
                // nothing new unlocks.
                Assert.Equal(16, Started(second));
                Assert.DoesNotContain("GameInTheCloudAchievement initialized.", second);
                Assert.DoesNotContain(Workspace.Prefix, second);
                Assert.Contains("GameInTheCloudAchievement", File.ReadAllText(Path.Combine(workspace.ConfigHome, "AchievementService", "niners", "ann", "visualstudio.xml")));
            }
        }

        [Fact]
        public void SourceAchievementsUnlockAfterABuild()
        {
            using (var workspace = new Workspace())
            {
                // Worker role with a startup task that has a command line, and two sites.
                AddSources(workspace, Config("x.database.windows.net", "x.vo.msecnd.net"), Profile("true"),
                    string.Format(Roles, "<WorkerRole name='r'><Startup><Task commandLine='setup.cmd' /></Startup><Sites><Site name='a' /><Site name='b' /></Sites></WorkerRole>"));
                var output = workspace.Run("open " + workspace.SolutionFile, "build");
                foreach (var achievement in SourceAchievements)
                {
                    Assert.Equal(1, Workspace.Unlocks(output, achievement));
                }
            }
        }

        [Fact]
        public void SourcesThatFallJustShortUnlockNothing()
        {
            using (var workspace = new Workspace())
            {
                // Each part falls short: .com hosts, false flags, an elevated task with no command
                // line, a single site in a web role.
                AddSources(workspace, Config("x.database.windows.com", "x.vo.msecnd.com"), Profile("false"),
                    string.Format(Roles, "<WebRole name='w'><Startup><Task executionContext='elevated' /></Startup><Sites><Site name='a' /></Sites></WebRole>"));
                var output = workspace.Run("open " + workspace.SolutionFile, "build");
                Assert.DoesNotContain(Workspace.Prefix, output);
            }
        }

        [Fact]
        public void MalformedFilesAreLoggedAndSkipped()
        {
            using (var workspace = new Workspace())
            {
                // Web.config and the .csdef are malformed, but the profile is valid, so its
                // desktop rule still unlocks while the errors are logged.
                AddSources(workspace, "<configuration>", Profile("true"), "<ServiceDefinition>");
                var output = workspace.Run("open " + workspace.SolutionFile, "build");
                Assert.Contains("[ERROR] DatabaseDarlingAchievementEvaluator: System.Xml.XmlException", output);
                Assert.Contains("[ERROR] Coding4Fun.VSAchievements.SrcAchievementsCommon.SourceAnalyzer: System.Xml.XmlException", output);
                Assert.Equal(1, Workspace.Unlocks(output, "DesktopDebutanteAchievement"));
                Assert.Equal(0, Workspace.Unlocks(output, "UnionJackAchievement"));
            }
        }

        [Fact]
        public void ReferenceAchievementsUnlockForListedKindsAndNames()
        {
            using (var workspace = new Workspace())
            {
                // The stub keeps the text before the first comma of Include, trimmed, so the
                // version is dropped and the name is SocialGames.Core.
                workspace.AddProject("Game", Workspace.CSharp, "<Reference Include='SocialGames.Core, Version=1.0.0.0' />");
                // The Phone project's kind is the second GUID in the stub's LanguageKinds, so its
                // Object is wrapped as a VSProject with references.
                workspace.AddProject("Phone", "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}", "<Reference Include='WindowsPhoneCloud.StorageClient' />");
                // The build is told to fail, and the reference achievements unlock all the same.
                var output = workspace.Run("open " + workspace.SolutionFile, "build fail");
                Assert.Equal(1, Workspace.Unlocks(output, "GameInTheCloudAchievement"));
                Assert.Equal(1, Workspace.Unlocks(output, "PhoneInTheCloudAchievement"));
            }
        }

        [Fact]
        public void ReferencesOfOtherNamesOrInUnlistedKindsUnlockNothing()
        {
            using (var workspace = new Workspace())
            {
                // Names that only start with or cut short the listed ones.
                workspace.AddProject("Game", Workspace.CSharp, "<Reference Include='SocialGames.Core.Extras' /><Reference Include='WindowsPhoneCloud' />");
                // The right names, but this kind is not in the stub's LanguageKinds, so its Object
                // is not wrapped as a VSProject.
                workspace.AddProject("Script", "{F2A71F9B-5D33-465A-A702-920D77279786}", "<Reference Include='SocialGames.Core' /><Reference Include='WindowsPhoneCloud.StorageClient' />");
                var output = workspace.Run("open " + workspace.SolutionFile, "build");
                Assert.DoesNotContain(Workspace.Prefix, output);
            }
        }
    }
}
