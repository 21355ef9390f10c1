/*
 * Runs the Azure source evaluators directly: Write puts each file in its own random subfolder of a
 * temporary folder and wraps it as a ProjectItemWrapper, and Visit is then called on it. Each test
 * first visits near misses and checks that nothing unlocks, then visits one matching file on the
 * same evaluators, so the state kept between Visit calls is part of what is tested. The last test
 * checks that a malformed service definition throws out of Visit.
 */
using System;
using System.IO;
using System.Xml;
using Coding4Fun.VSAchievements.AzureAchievements;
using Coding4Fun.VSAchievements.SrcAchievementsCommon;
using Xunit;

namespace AchievementTests
{
    /// <summary>
    /// The source rules of the Azure achievements, on files written to a temporary folder.
    /// </summary>
    public class SourceEvaluatorTests : IDisposable
    {
        /// <summary>
        /// A new folder for each test instance, removed with all its contents in Dispose.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public SourceEvaluatorTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private ProjectItemWrapper Write(string name, string text)
        {
            // A random subfolder for every file, so the same name, such as
            // ServiceDefinition.csdef, can be written more than once in one test.
            var path = Path.Combine(folder, Path.GetRandomFileName(), name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return new ProjectItemWrapper(path);
        }

        /// <summary>
        /// {0} is the connection string and {1} the cache host.
        /// </summary>
        private const string Config = "<configuration><connectionStrings><add name='db' connectionString='{0}' /></connectionStrings>"
            + "<dataCacheClient><hosts><host name='{1}' /></hosts></dataCacheClient></configuration>";

        [Fact]
        public void ConfigRulesMatchTheirHostsInAppOrWebConfigOnly()
        {
            var database = new DatabaseDarlingAchievementEvaluator();
            var cache = new ShowMeTheCacheAchievementEvaluator();
            var hosts = string.Format(Config, "Server=tcp:x.database.windows.net;", "x.vo.msecnd.net");
            // Near misses: a malformed App.config, which must not throw from Visit for this test
            // to pass; the right hosts in other.config; and web.config with .com hosts and no tcp:
            // prefix.
            foreach (var item in new[] { Write("App.config", "<configuration>"), Write("other.config", hosts), Write("web.config", string.Format(Config, "Server=x.database.windows.com", "x.vo.msecnd.com")) })
            {
                database.Visit(item);
                cache.Visit(item);
            }
            Assert.False(database.IsUnlocked);
            Assert.False(cache.IsUnlocked);

            var match = Write("Web.config", hosts);
            database.Visit(match);
            cache.Visit(match);
            Assert.True(database.IsUnlocked);
            Assert.True(cache.IsUnlocked);
        }

        private const string Profile = "<Project xmlns='http://schemas.microsoft.com/developer/msbuild/2003'><PropertyGroup>{0}</PropertyGroup></Project>";

        [Fact]
        public void PublishProfileRulesNeedTheirFlagTrue()
        {
            var desktop = new DesktopDebutanteAchievementEvaluator();
            var intellitrace = new IntellitraceRocksAchievementEvaluator();
            var performance = new PerformancePowerAchievementEvaluator();
            // RemoteDesktop is "True" with a capital letter and IntelliTrace "true"; there is no
            // profiling flag.
            var flags = "<AzureEnableRemoteDesktop>True</AzureEnableRemoteDesktop><AzureEnableIntelliTrace>true</AzureEnableIntelliTrace>";
            // Malformed XML, the .pubxml extension, and a mixed-case .azurePubXml whose profiling
            // flag is false; the IntelliTrace evaluator is not visited here.
            foreach (var item in new[] { Write("a.azurepubxml", "<Project"), Write("a.pubxml", string.Format(Profile, flags)), Write("b.azurePubXml", string.Format(Profile, "<AzureEnableProfiling>false</AzureEnableProfiling>")) })
            {
                desktop.Visit(item);
                performance.Visit(item);
            }
            Assert.False(desktop.IsUnlocked);
            Assert.False(performance.IsUnlocked);

            var match = Write("c.azurepubxml", string.Format(Profile, flags));
            desktop.Visit(match);
            intellitrace.Visit(match);
            performance.Visit(match);
            Assert.True(desktop.IsUnlocked);
            Assert.True(intellitrace.IsUnlocked);
            // Performance stays locked because the matching profile has no AzureEnableProfiling.
            Assert.False(performance.IsUnlocked);
        }

        private const string Definition = "<ServiceDefinition xmlns='http://schemas.microsoft.com/ServiceHosting/2008/10/ServiceDefinition'>{0}</ServiceDefinition>";

        [Fact]
        public void ServiceDefinitionRulesMatchTheirElements()
        {
            var party = new ItsMyPartyAchievementEvaluator();
            var unionJack = new UnionJackAchievementEvaluator();
            var anywhere = new WriteOnceRunAnywhereAchievementEvaluator();
            // An elevated startup task with no command line, a single site, and a task with a
            // command line placed outside any role.
            var nearMiss = Write("ServiceDefinition.csdef", string.Format(Definition,
                "<WebRole name='w'><Startup><Task executionContext='elevated' /></Startup><Sites><Site name='a' /></Sites></WebRole>"
                + "<Task commandLine='run.cmd' />"));
            // A matching command line and two sites, but the file name ends in .xml instead of
            // .csdef.
            var otherName = Write("ServiceDefinition.xml", string.Format(Definition,
                "<WorkerRole name='r'><Startup><Task commandLine='run.cmd' /></Startup></WorkerRole><Site name='a' /><Site name='b' />"));
            foreach (var item in new[] { nearMiss, otherName })
            {
                party.Visit(item);
                unionJack.Visit(item);
                anywhere.Visit(item);
            }
            Assert.False(party.IsUnlocked);
            Assert.False(unionJack.IsUnlocked);
            Assert.False(anywhere.IsUnlocked);

            // Two sites spread over two roles, and a worker role startup task with a command line.
            var match = Write("ServiceDefinition.csdef", string.Format(Definition,
                "<WebRole name='w'><Sites><Site name='a' /></Sites></WebRole><WorkerRole name='r'><Startup><Task commandLine='run.cmd' /></Startup><Sites><Site name='b' /></Sites></WorkerRole>"));
            party.Visit(match);
            unionJack.Visit(match);
            anywhere.Visit(match);
            Assert.True(party.IsUnlocked);
            Assert.True(unionJack.IsUnlocked);
            Assert.True(anywhere.IsUnlocked);
        }

        [Fact]
        public void MalformedServiceDefinitionReachesTheCaller()
        {
            var malformed = Write("ServiceDefinition.csdef", "<ServiceDefinition>");
            // Unlike the config case above, a malformed service definition throws XmlException out
            // of each of the three evaluators' Visit.
            Assert.Throws<XmlException>(() => new ItsMyPartyAchievementEvaluator().Visit(malformed));
            Assert.Throws<XmlException>(() => new UnionJackAchievementEvaluator().Visit(malformed));
            Assert.Throws<XmlException>(() => new WriteOnceRunAnywhereAchievementEvaluator().Visit(malformed));
        }
    }
}
