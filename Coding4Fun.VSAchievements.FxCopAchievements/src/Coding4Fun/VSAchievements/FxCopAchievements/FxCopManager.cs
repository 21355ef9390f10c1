/*
 * After each successful build, when the FxCop setting is on and no analysis is already running,
 * this class copies the solution's build outputs to a temporary folder, writes a rule set naming
 * every registered achievement rule, runs the external FxCop command line against the copies, and
 * parses its XML report. Issues in the achievements category are grouped by rule name and passed
 * to AnalysisFinished subscribers on the dispatcher captured at construction. Temporary files and
 * folders are registered with a Cleanup object and removed once the background task ends, whether
 * or not it succeeded. Disposing cancels a running analysis and unsubscribes from build events.
 */
using Microsoft.FxCop.Sdk;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Xml.Linq;
using Coding4Fun.VSAchievements.Core;
using System.Xml.XPath;

namespace Coding4Fun.VSAchievements.FxCopAchievements
{
    [Export(typeof(IFxCopAnalyzer)), Export(typeof(IAchievementManagerPlugin))]
    class FxCopManager : IAchievementManagerPlugin, IDisposable, IFxCopAnalyzer
    {
        private ISolutionEventPublisher solutionEvents;
        private IAchievementManagerSettings settings;
        private MultiKeyRegistry<Type> registry;
        /// <summary>
        /// Kept private and exposed only through the explicit IFxCopAnalyzer event; it is invoked
        /// through Raise, so handlers run on the captured dispatcher.
        /// </summary>
        private event Action<IFxCopAnalyzerContext> analysisFinished;
        private readonly object cancelSourceLock = new object();
        /// <summary>
        /// Results are posted here, so subscribers run on the constructing thread rather than the
        /// pool thread doing the analysis.
        /// </summary>
        private readonly Dispatcher dispatcher;
        /// <summary>
        /// Holds 0 or 1 and is changed only through Interlocked, allowing one analysis at a time;
        /// builds that finish during a run are ignored, not queued.
        /// </summary>
        private int isAnalysisInProgress;

        /// <summary>
        /// Created for each run under cancelSourceLock and null when no run is active; either the
        /// run's continuation or Dispose disposes it and sets it to null.
        /// </summary>
        private CancellationTokenSource cancelFxCop;

        [ImportingConstructor]
        public FxCopManager(ISolutionEventPublisher solutionEvents)
        {
            registry = new MultiKeyRegistry<Type>();
            this.solutionEvents = solutionEvents;
            dispatcher = Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// The caller stops only on null, which means no build outputs; when an exception occurs,
        /// an empty sequence is returned and the run continues with no files to analyse.
        /// </summary>
        private IEnumerable<string> PrepareAssembliesForAnalysis(Cleanup cleanup)
        {
            try
            {
                var targetsToParse
                    = CollectBuildOutputs();

                // NO BUILD, NO FXCOP RUN!!! Why?

                if (targetsToParse.Count == 0)
                {
                    return null;
                }
                // A fresh, randomly named folder under the temp path; its recursive deletion is
                // queued on cleanup before anything is copied into it.
                var tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(tempDir);
                cleanup.Register(() => Directory.Delete(tempDir, true));

                return CopyAssembliesOfSolution(tempDir, targetsToParse);
            }
            catch (Exception ex)
            {
                VsHelper.LogError(typeof(FxCopManager).Name, ex.ToString());
                return Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// Steps run in order: locate FxCop, write the rule set, create the log file, copy the
        /// assemblies, and run. Any early return still reaches the continuation, which logs errors
        /// and disposes cleanup, so the returned task finishes only after the temporary files are
        /// handled.
        /// </summary>
        private Task RunFxCop(CancellationToken cancellationToken)
        {
            var cleanup = new Cleanup();

            return Task.Factory
                .StartNew(() =>
                {
                    var fxCopPath = FxCopHelper.GetFxCopPath();

                    if (string.IsNullOrEmpty(fxCopPath))
                    {
                        return;
                    }

                    // Each registered rule type is instantiated; the same context both builds the
                    // rule set and later maps cookies back to rule instances in the results.
                    var rules = registry.GetRegistrationContext<BaseIntrospectionRule>(t => (BaseIntrospectionRule)Activator.CreateInstance(t));

                    var ruleFileName = SaveRuleSet(rules, cleanup);

                    if (ruleFileName == null)
                    {
                        return;
                    }

                    // GetTempFileName creates an empty file at once, so the path exists before
                    // FxCop writes its report there.
                    var logFileName = Path.GetTempFileName();
                    cleanup.Register(() => SafeDeleteFile(logFileName));

                    var assemblies = PrepareAssembliesForAnalysis(cleanup);

                    if (assemblies == null)
                    {
                        return;
                    }

                    var cmdLineArguments = GetFxCopArguments(assemblies, logFileName, ruleFileName);

                    try
                    {
                        var task = RunCommand(fxCopPath, cmdLineArguments, cancellationToken);
                        // On cancellation, Wait throws OperationCanceledException, which the catch
                        // below logs, so ProcessOutput is skipped; the token registration in
                        // RunCommand kills the process.
                        task.Wait(cancellationToken);

                        ProcessOutput(logFileName, rules);
                    }
                    catch (Exception ex)
                    {
                        VsHelper.LogError(typeof(FxCopManager).Name, ex.ToString());
                    }
                })
                .ContinueWith(t =>
                {
                    // Runs whether the task completed or faulted, so cleanup always follows the
                    // logging.
                    LogTaskErrors(t);
                    cleanup.Dispose();
                }
                );
        }

        /// <summary>
        /// Only waits for the process to exit; the exit code is never read, and results come solely
        /// from the report file.
        /// </summary>
        private static Task RunCommand(string command, string arguments, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() =>
            {
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo(command, arguments)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    }
                };
                // On cancellation the external process is killed and then disposed. Kill can throw
                // if the process has already exited or never started, so that exception is
                // swallowed. A run that ends without cancellation disposes the process itself.
                cancellationToken.Register(() =>
                {
                    using (process)
                        try
                        {
                            process.Kill();
                        }
                        catch { }
                });
                using (process)
                {
                    process.Start();
                    process.WaitForExit();
                }
            });
        }

        /// <summary>
        /// If FxCop wrote no report file, nothing is raised and subscribers are not notified.
        /// </summary>
        private void ProcessOutput(string outputFileName, MultiKeyRegistry<Type>.RegistryContext<BaseIntrospectionRule> context)
        {
            if (!File.Exists(outputFileName))
            {
                return;
            }

            try
            {
                var xDoc = XDocument.Load(outputFileName);
                // Each Issue under a Message whose Category is "Visual Studio Achievements" is
                // keyed by its Name attribute, and its text is deserialized into a message. Issues
                // that deserialize to null are dropped, and two issues with the same Name give two
                // entries under one key.
                var data = (from issue in xDoc.XPathSelectElements("//Message[@Category='Visual Studio Achievements']/Issue")
                            let name = (string)issue.Attribute("Name")
                            select new { issue, name })
                            .Select(a => new { a.issue, a.name, data = FxCopHelper.Deserialize((string)a.issue) })
                            .Where(a => a.data != null)
                            .Select(a => Tuple.Create(a.name, a.data))
                            .ToLookup(a => a.Item1, a => a.Item2);

                IFxCopAnalyzerContext result = new FxCopResultContext(context, data);

                // BeginInvoke only queues the call, so exceptions thrown by handlers do not reach
                // the catch below.
                Raise(analysisFinished, result);
            }
            catch (Exception ex)
            {
                VsHelper.LogError(typeof(FxCopManager).Name, ex.ToString());
            }
        }

        /// <summary>
        /// For example, assemblies a.dll and b.dll give: /gac /f:"a.dll" /f:"b.dll" /o:"log"
        /// /rs:"=rules" /directory:"dir", where dir is the folder holding this assembly.
        /// </summary>
        private string GetFxCopArguments(IEnumerable<string> assemblyPaths, string outputFileName, string ruleSetFileName)
        {
            var arguments = new List<string>();

            arguments.Add("/gac");
            arguments.AddRange((from assemblyPath in assemblyPaths
                                select string.Format("/f:\"{0}\"", assemblyPath)).ToList());
            arguments.Add(string.Format("/o:\"{0}\"", outputFileName));
            arguments.Add(string.Format("/rs:\"={0}\"", ruleSetFileName));
            arguments.Add(string.Format("/directory:\"{0}\"", Path.GetDirectoryName(GetType().Assembly.Location)));

            return string.Join(" ", arguments);
        }

        /// <summary>
        /// Pairs each project's path combined with its active configuration's output path with its
        /// output file name. The HashSet drops duplicate pairs, and the lookup groups file names by
        /// directory, so a directory shared by several projects is copied only once.
        /// </summary>
        private ILookup<string, string> CollectBuildOutputs()
        {
            var dte = VsHelper.DTE;
            var visited = new HashSet<Tuple<string, string>>();

            foreach (EnvDTE.BuildDependency dep in dte.Solution.SolutionBuild.BuildDependencies)
            {
                try
                {
                    var project = dep.Project;

                    var projectPath = project.Properties.Item("FullPath").Value.ToString();
                    var outputPath = project.ConfigurationManager.ActiveConfiguration.Properties.Item("OutputPath").Value.ToString();
                    var fileName = project.Properties.Item("OutputFileName").Value.ToString();
                    visited.Add(Tuple.Create(Path.Combine(projectPath, outputPath), fileName));
                }
                catch
                {
                    // DirtyListed projects don't always have all the properties set.
                }
            }
            return visited.ToLookup(a => a.Item1, a => a.Item2);
        }

        /// <summary>
        /// Groups are copied into numbered subfolders (1, 2, …) so that files with the same name
        /// from different output directories don't overwrite each other. The returned paths point
        /// at the copies, for example temp\1\a.dll.
        /// </summary>
        private List<string> CopyAssembliesOfSolution(string targetPath, ILookup<string, string> assemblies)
        {
            var retval = new List<string>();
            var i = 1;

            foreach (var group in assemblies)
            {
                var projectDir = group.Key;
                var targetDir = Path.Combine(targetPath, i.ToString());

                i++;

                Directory.CreateDirectory(targetDir);

                CopyRecursive(projectDir, targetDir);

                foreach (var item in group)
                {
                    var fileName = Path.Combine(targetDir, item);
                    retval.Add(fileName);
                }
            }

            return retval;
        }

        /// <summary>
        /// Recreates the whole tree under the target folder and overwrites any file already there.
        /// </summary>
        private static void CopyRecursive(string from, string to)
        {
            from = Path.GetFullPath(from);
            to = Path.GetFullPath(to);

            var length = from.Length;
            foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            {
                var newFile = Path.Combine(to, file.Substring(length));
                Directory.CreateDirectory(Path.GetDirectoryName(newFile));
                File.Copy(file, newFile, true);
            }
        }

        /// <summary>
        /// Returns null when no rules are registered, which makes RunFxCop stop. Rules are grouped
        /// by their defining assembly, so each assembly location appears once as a hint path, and
        /// each rule is listed by its CheckId with the Warning action.
        /// </summary>
        private string SaveRuleSet(MultiKeyRegistry<Type>.RegistryContext<BaseIntrospectionRule> rules, Cleanup cleanup)
        {
            var groupAssemblyRules = rules.Values.ToLookup(v => v.GetType().Assembly);
            if (groupAssemblyRules.Count == 0)
            {
                return null;
            }

            var ruleSet = new XElement("RuleSet",
                new XAttribute(XName.Get("Name"), "VSAchievementRules"),
                new XAttribute(XName.Get("Description"), "Achievement rules that should be run."),
                new XAttribute(XName.Get("ToolsVersion"), "10.0"),
                new XElement(XName.Get("RuleHintPaths"),
                    from g in groupAssemblyRules
                    select new XElement(XName.Get("Path"), new XText(g.Key.Location))),

                new XElement("Rules",
                    new XAttribute("AnalyzerId", "Microsoft.Analyzers.ManagedCodeAnalysis"),
                    new XAttribute("RuleNamespace", "Microsoft.Rules.Managed"),
                    from r in groupAssemblyRules.SelectMany(g => g)
                    select new XElement("Rule",
                        new XAttribute(XName.Get("Id"), r.CheckId),
                        new XAttribute(XName.Get("Action"), "Warning")))
            );

            var retval = Path.GetTempFileName();
            cleanup.Register(() => SafeDeleteFile(retval));

            // The temp file was just created empty, so OpenWrite leaves no old content behind the
            // saved XML.
            using (var stream = File.OpenWrite(retval))
            {
                new XDocument(ruleSet).Save(stream);
            }

            return retval;
        }

        private void SafeDeleteFile(string fileName)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch (IOException ex)
            {
                VsHelper.LogError(ToString(), ex.ToString());
            }
        }

        /// <summary>
        /// Must run before any build completes, because the build handler reads settings.
        /// </summary>
        void IAchievementManagerPlugin.Initialize(IAchievementManagerSettings settings)
        {
            this.settings = settings;
            FxCopHelper.InstallFxCopResolver();
            solutionEvents.BuildCompleted += solutionEvents_BuildCompleted;
        }

        private void solutionEvents_BuildCompleted(object sender, BuildCompletedEventArgs e)
        {
            // Both cheap checks come first, so a disabled setting or failed build never claims the
            // in-progress flag; the atomic exchange lets only one caller start a run.
            if (settings.EnableFxCop && e.BuildSucceeded
                && Interlocked.CompareExchange(ref isAnalysisInProgress, 1, 0) == 0)
            {
                lock (cancelSourceLock)
                {
                    cancelFxCop = new CancellationTokenSource();
                }
                var analysisTask = RunFxCop(cancelFxCop.Token);

                // Releases the cancellation source and clears the flag after the run ends so that
                // a later build can start an analysis. The null check covers the case where
                // Dispose already released the source.
                analysisTask.ContinueWith(t =>
                {
                    lock (cancelSourceLock)
                    {
                        if (cancelFxCop != null)
                        {
                            cancelFxCop.Dispose();
                            cancelFxCop = null;
                        }
                    }
                    Interlocked.CompareExchange(ref isAnalysisInProgress, 0, 1);
                });
            }
        }

        /// <summary>
        /// Flatten merges nested AggregateExceptions, and returning true from Handle marks each one
        /// handled, so nothing is rethrown after logging.
        /// </summary>
        private void LogTaskErrors(Task t)
        {
            if (t.Exception != null)
            {
                t.Exception.Flatten().Handle(e =>
                {
                    VsHelper.LogError(typeof(FxCopManager).Name, e.ToString());
                    return true;
                });
            }
        }

        /// <summary>
        /// Cancelling triggers the token registration in RunCommand, which kills a running FxCop
        /// process before the source is disposed.
        /// </summary>
        void IDisposable.Dispose()
        {
            lock (cancelSourceLock)
            {
                if (cancelFxCop != null)
                {
                    cancelFxCop.Cancel();
                    cancelFxCop.Dispose();
                    cancelFxCop = null;
                }
            }
            solutionEvents.BuildCompleted -= solutionEvents_BuildCompleted;
        }

        /// <summary>
        /// The returned cookie is later used to remove the rule and to look up its messages in the
        /// analysis results.
        /// </summary>
        IRegistrationCookie IFxCopAnalyzer.RegisterRule(Type ruleType)
        {
            return registry.Register(ruleType);
        }

        void IFxCopAnalyzer.RemoveRule(IRegistrationCookie cookie)
        {
            registry.Remove(cookie);
        }

        event Action<IFxCopAnalyzerContext> IFxCopAnalyzer.AnalysisFinished
        {
            add
            {
                analysisFinished += value;
            }
            remove
            {
                analysisFinished -= value;
            }
        }

        /// <summary>
        /// The delegate is passed in as a value, so the null check and the queued call use the same
        /// set of handlers; BeginInvoke returns without waiting for them.
        /// </summary>
        private void Raise<T>(Action<T> handler, T arg)
        {
            if (handler != null)
            {
                dispatcher.BeginInvoke(DispatcherPriority.Normal, handler, arg);
            }
        }

        /// <summary>
        /// Maps a cookie to its rule instance, then uses that instance's type full name to find the
        /// messages, so issue Names must match rule type full names. A lookup key that isn't
        /// present gives an empty sequence.
        /// </summary>
        class FxCopResultContext : IFxCopAnalyzerContext
        {
            private ILookup<string, FxCopMessage> nameDataMap;
            private MultiKeyRegistry<Type>.RegistryContext<BaseIntrospectionRule> context;

            public FxCopResultContext(MultiKeyRegistry<Type>.RegistryContext<BaseIntrospectionRule> context, ILookup<string, FxCopMessage> nameDataMap)
            {
                this.context = context;
                this.nameDataMap = nameDataMap;
            }

            IEnumerable<FxCopMessage> IFxCopAnalyzerContext.GetMessage(IRegistrationCookie cookie)
            {
                var rule = context.GetItem(cookie);
                return nameDataMap[rule.GetType().FullName];
            }
        }

        /// <summary>
        /// Runs the registered actions in the order they were registered; an action that throws is
        /// logged, and the remaining actions still run.
        /// </summary>
        class Cleanup : IDisposable
        {
            private List<Action> actions = new List<Action>();

            public void Register(Action a)
            {
                actions.Add(a);
            }

            [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Shouldn't do termente of a finalizer in a Dispose.")]
            public void Dispose()
            {
                foreach (var action in actions)
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        VsHelper.LogError(typeof(Cleanup).Name, ex.ToString());
                    }
                }
            }
        }
    }
}
