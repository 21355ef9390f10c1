using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Coding4Fun.VSAchievements.FxCopAchievements;
using Microsoft.CSharp;
using Microsoft.FxCop.Sdk;
using Xunit;

namespace AchievementTests
{
    /// <summary>
    /// The FxCop achievements, through the stand-in IDE and the FxCopCmd stand-in, on assemblies
    /// compiled here. The two libraries named like the Azure ones are test data.
    /// </summary>
    public class FxCopTests
    {
        /// <summary>
        /// Source of the storage library; CloudPageBlob inherits Delete from CloudBlob and declares
        /// only its constructor and Create, which the page blob tests tell apart.
        /// </summary>
        private const string Storage = "namespace Microsoft.WindowsAzure.StorageClient { public class CloudQueueClient { public System.TimeSpan Timeout { get; set; } }"
            + " public class CloudBlob { public void Delete() {} } public class CloudPageBlob : CloudBlob { public CloudPageBlob(string uri) {} public void Create(long size) {} } }";
        private const string Bus = "namespace Microsoft.ServiceBus { public static class ServiceBusEnvironment { public static string CreateServiceUri(string scheme) { return scheme; } }"
            + " public class Listener {} }";
        /// <summary>
        /// Prepended to every user snippet, so snippets can name the library types without
        /// namespaces.
        /// </summary>
        private const string Usings = "using Microsoft.WindowsAzure.StorageClient; using Microsoft.ServiceBus;\n";

        private static readonly string[] Achievements =
        {
            "SpecifyQueueVisibilityTimeoutAchievement", "UsingPageBlobAchievement", "UsingServiceBusAchievement",
            "MoreThan30EnumFieldsAchievement", "CountClassInheritanceLevelAchievement"
        };

        /// <summary>
        /// The assembly paths in references are passed to the compiler; on any compile error the
        /// assertion message lists every error, so a broken snippet shows why.
        /// </summary>
        private static void Compile(string path, string source, params string[] references)
        {
            var parameters = new CompilerParameters(references) { OutputAssembly = path };
            var results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            Assert.False(results.Errors.HasErrors, string.Join("\n", results.Errors.Cast<CompilerError>()));
        }

        /// <summary>
        /// Puts the user's assembly and the storage library where the project file says the build
        /// puts them (the service bus library stays elsewhere, so FxCop cannot find it), then
        /// opens, builds and waits for the analysis.
        /// </summary>
        private static string Build(Workspace workspace, string userCode, string build = "build")
        {
            // bin/Debug matches the stub SolutionProject's fallback output path when the project
            // file names no OutputPath.
            var output = Path.Combine(workspace.AddProject("Cloud", Workspace.CSharp, ""), "bin", "Debug");
            Directory.CreateDirectory(output);
            var storage = Path.Combine(output, "Microsoft.WindowsAzure.StorageClient.dll");
            // The service bus library sits at the workspace root, outside the output folder that
            // holds Cloud.dll.
            var bus = Path.Combine(workspace.Root, "Microsoft.ServiceBus.dll");
            Compile(storage, Storage);
            Compile(bus, Bus);
            // The name Cloud.dll matches what the stub derives for a library project called Cloud
            // with no AssemblyName: Name plus ".dll".
            Compile(Path.Combine(output, "Cloud.dll"), Usings + userCode, storage, bus);
            return workspace.Run("open " + workspace.SolutionFile, build, "wait 10");
        }

        private static string Classes(int ancestors)
        {
            // Builds a straight inheritance chain: Classes(2) gives C0, then C1 : C0, then C2 :
            // C1. Classes(10) is used where the inheritance achievement unlocks and Classes(9)
            // where it does not.
            return "public class C0 {}\n" + string.Concat(Enumerable.Range(1, ancestors).Select(i => string.Format("public class C{0} : C{1} {{}}\n", i, i - 1)));
        }

        private static string Enum(int values)
        {
            // Enum(3) gives "public enum Big { V0, V1, V2 }"; the tests use 31 values to unlock
            // the enum achievement and 30 to fall short.
            return "public enum Big { " + string.Join(", ", Enumerable.Range(0, values).Select(i => "V" + i)) + " }\n";
        }

        /// <summary>
        /// Each member meets one rule: it assigns Timeout rather than reading it, constructs a
        /// CloudPageBlob, and calls ServiceBusEnvironment.CreateServiceUri.
        /// </summary>
        private const string Uses = "public class User {\n"
            + " public void Queue(CloudQueueClient c) { c.Timeout = System.TimeSpan.FromSeconds(1); }\n"
            + " public object Blob() { return new CloudPageBlob(\"x\"); }\n"
            + " public string Bus() { return ServiceBusEnvironment.CreateServiceUri(\"sb\"); } }\n";

        [Fact]
        public void AllFiveUnlockAfterASuccessfulBuild()
        {
            using (var workspace = new Workspace(enableFxCop: true))
            {
                // BusListener derives from a type in the service bus library, which is not beside
                // Cloud.dll, so the inheritance rule cannot resolve its base.
                var output = Build(workspace, Uses + Enum(31) + Classes(10) + "public class BusListener : Microsoft.ServiceBus.Listener {}\n");
                foreach (var achievement in Achievements)
                {
                    Assert.Equal(1, Workspace.Unlocks(output, achievement));
                }
                // The base class of BusListener cannot be found: that check fails, the others go on.
                Assert.Contains("FxCopCmd: the rule MoreThan10ClassInheritanceLevelRule failed", output);
            }
        }

        [Fact]
        public void CodeJustShortOfEachRuleUnlocksNothing()
        {
            using (var workspace = new Workspace(enableFxCop: true))
            {
                // Each line falls one step short: Timeout is only read, only members and the
                // constructor of the base CloudBlob are used, the called class shares the name
                // ServiceBusEnvironment but lives in another namespace, and the sizes are 30 and
                // 9.
                var output = Build(workspace, "public class User {\n"
                    + " public System.TimeSpan Queue(CloudQueueClient c) { return c.Timeout; }\n"
                    + " public void Blob(CloudPageBlob b) { b.Delete(); new CloudBlob(); }\n"
                    + " public string Bus() { return Local.ServiceBusEnvironment.Create(); } }\n"
                    + "namespace Local { public static class ServiceBusEnvironment { public static string Create() { return null; } } }\n"
                    + Enum(30) + Classes(9));
                // This proves the rules did run, so the missing unlock lines are not caused by
                // FxCop being skipped.
                Assert.Contains("Coding4Fun.VSAchievements.FxCopAchievementRules.CountClassInheritanceLevelAchievement initialized.", output);
                Assert.DoesNotContain(Workspace.Prefix, output);
            }
        }

        [Fact]
        public void CallingAMemberDeclaredOnCloudPageBlobUnlocksUsingPageBlob()
        {
            using (var workspace = new Workspace(enableFxCop: true))
            {
                var output = Build(workspace, "public class User { public void Blob(CloudPageBlob b) { b.Create(512); } }\n");
                Assert.Equal(1, Workspace.Unlocks(output, "UsingPageBlobAchievement"));
                // Exactly one unlock line in the whole output, so calling Create unlocks page
                // blobs and nothing else.
                Assert.Equal(1, output.Split('\n').Count(line => line.Contains(Workspace.Prefix)));
            }
        }

        [Fact]
        public void NothingRunsWithFxCopOffOrAfterAFailedBuild()
        {
            using (var off = new Workspace(enableFxCop: false))
            using (var failed = new Workspace(enableFxCop: true))
            {
                Assert.DoesNotContain(Workspace.Prefix, Build(off, Uses + Enum(31) + Classes(10)));
                // The same code that unlocks all five above, with the build told to fail.
                Assert.DoesNotContain(Workspace.Prefix, Build(failed, Uses + Enum(31) + Classes(10), "build fail"));
            }
        }

        /// <summary>
        /// The field and FourLines are measured by the last test; reformatting FourLines changes
        /// the count it expects.
        /// </summary>
        private int field;

        private int FourLines()
        {
            var a = field;
            return a + 1;
        }

        [Fact]
        public void GetLocCountsTheSourceLinesOfAMethodAndNothingForAField()
        {
            // FxCop's AssemblyNode reads this test assembly from disk, and the test finds this
            // class by its full name.
            var type = AssemblyNode.GetAssembly(typeof(FxCopTests).Assembly.Location).Types.Single(t => t.FullName == typeof(FxCopTests).FullName);
            Assert.Equal(4, type.Members.OfType<Method>().Single(m => m.Name.Name == "FourLines").GetLoc());
            Assert.Equal(0, type.Members.Single(m => m.Name.Name == "field").GetLoc());
        }
    }
}
