using System;
using System.IO;
using System.Linq;
using Coding4Fun.VSAchievements.Core;
using Microsoft.VisualStudio.ComponentModelHost;
using Xunit;

namespace AchievementTests
{
    /// <summary>
    /// Publishing, the achievement service and the login.
    /// </summary>
    public class ServiceTests
    {
        private const string Server = "PublishToAzureProductionServerAchievement";
        private const string Server10 = "PublishToAzureProductionServer10Achievement";

        private static string Publish(Workspace workspace, int succeeded, int failed = 0)
        {
            // All failed publishes are issued before the successful ones, after the solution is
            // opened.
            var commands = new[] { "open " + workspace.SolutionFile }
                .Concat(Enumerable.Repeat("publish Web fail", failed))
                .Concat(Enumerable.Repeat("publish Web", succeeded));
            return workspace.Run(commands.ToArray());
        }

        [Fact]
        public void InDeveloperModeOnePublishUnlocksServerAndTwoUnlockServer10()
        {
            using (var workspace = new Workspace())
            {
                workspace.AddProject("Web", Workspace.CSharp, "");
                // Three failed publishes and one successful publish: Server unlocks and Server10
                // does not, so the failed ones count for nothing.
                var once = Publish(workspace, 1, 3);
                Assert.Equal(1, Workspace.Unlocks(once, Server));
                Assert.Equal(0, Workspace.Unlocks(once, Server10));

                var twice = Publish(workspace, 2);
                Assert.Equal(1, Workspace.Unlocks(twice, Server10));
            }
        }

        [Fact]
        public void SignedInTheServiceCountsPublishesAcrossRunsUpToTen()
        {
            using (var workspace = new Workspace(false, false, "ann", "secret"))
            {
                workspace.AddProject("Web", Workspace.CSharp, "");
                // Six successes with two failures: Server unlocks; the counter reaches 6.
                var first = Publish(workspace, 6, 2);
                Assert.Equal(1, Workspace.Unlocks(first, Server));
                Assert.Equal(0, Workspace.Unlocks(first, Server10));
                // Three more successes bring the counter to 9, still short of ten.
                Assert.Equal(0, Workspace.Unlocks(Publish(workspace, 3), Server10));
                // The tenth success unlocks Server10, and Server, already earned, does not unlock
                // again.
                var last = Publish(workspace, 1);
                Assert.Equal(1, Workspace.Unlocks(last, Server10));
                Assert.Equal(0, Workspace.Unlocks(last, Server));

                // The service keeps the user's record under ConfigHome, and the counter stops at
                // 10 there.
                var user = File.ReadAllText(Path.Combine(workspace.ConfigHome, "AchievementService", "niners", "ann", "visualstudio.xml"));
                Assert.Contains("<Counter Name=\"" + Server10 + "\" Value=\"10\" />", user);
                Assert.Contains("<Earned Name=\"" + Server10 + "\"", user);
            }
        }

        /// <summary>
        /// In the test's own process: WPF cannot open here, so the test sets the credentials as
        /// the login window's button does.
        /// </summary>
        [Fact]
        public void WithoutCredentialsTheLoginWindowSignsInThroughTheSettings()
        {
            using (var workspace = new Workspace(developerMode: false))
            {
                // Both variables point at the workspace so that this process reads its settings
                // and service files under ConfigHome.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", workspace.ConfigHome);
                Environment.SetEnvironmentVariable("ProgramFiles", workspace.ConfigHome);
                using (var ide = new VisualStudio.Ide())
                {
                    // Start fails when it tries to open the login window, which needs
                    // PresentationFramework.
                    var window = Assert.ThrowsAny<Exception>(() => ide.Start());
                    Assert.Contains("PresentationFramework", window.ToString());
                    var manager = ((IComponentModel)ide.GetService(typeof(SComponentModel))).DefaultExportProvider.GetExportedValue<IAchievementManager>();
                    var settings = AchievementManagerSettings.Load();
                    // Without credentials Initialize throws, and the manager then has no
                    // achievements and no address for one.
                    Assert.ThrowsAny<Exception>(() => manager.Initialize(settings));
                    Assert.Empty(manager.GetAchievements());
                    Assert.Null(manager.GetUriForAchievement(Server));

                    // Setting UserAndToken stands in for the login button; the next Load sees
                    // "bob", so the change is saved through the settings.
                    settings.UserAndToken = Tuple.Create("bob", "token");

                    Assert.Equal("bob", AchievementManagerSettings.Load().UserAndToken.Item1);
                    // After sign-in all 17 achievements are listed, none of them earned.
                    Assert.Equal(17, manager.GetAchievements().Count(a => !a.IsEarned));
                    // The address is built from ConfigHome as a base folder: niners, then the
                    // user, then the achievement name.
                    Assert.Equal(new Uri(new Uri(workspace.ConfigHome + "/"), "AchievementService/niners/bob/achievements/visualstudio/" + Server), manager.GetUriForAchievement(Server));
                    var client = (IAchievementServiceClient)manager;
                    // The counter goes 1, then 1 + 5 = 6, and reading it gives 6.
                    Assert.Equal(1, client.IncrementProgressCounter(Server10));
                    Assert.Equal(6, client.IncrementProgressCounterByValue(Server10, 5));
                    Assert.Equal(6, client.GetProgressCounter(Server10));
                }
            }
        }
    }
}
