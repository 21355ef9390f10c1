// Stand-in for the Visual Studio IDE, which cannot run here: a console program that loads the
// extension's assemblies into MEF, offers the services the extension uses, starts the extension
// and plays the IDE's solution, build and publish events from commands read on standard input:
//   open <path.sln>          opens a solution (raises OnAfterOpenProject for each project)
//   build | build fail       a build that succeeded or failed (raises UpdateSolution_Done)
//   publish <project> [fail] a publish of the project's active configuration
//   wait <seconds>           lets background work finish
//   quit                     (or the end of input) disposes the extension and exits
// The activity log is printed on standard output.
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Threading;

namespace VisualStudio
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            var ide = new Ide();
            new Thread(() => ReadCommands(ide, dispatcher)) { IsBackground = true }.Start();
            Dispatcher.Run();
        }

        /// <summary>
        /// Each command runs on the UI thread, which goes on pumping while the reader waits.
        /// </summary>
        private static void ReadCommands(Ide ide, Dispatcher dispatcher)
        {
            RunOnUiThread(dispatcher, ide.Start);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = line.Trim().Split(' ');
                if (words[0] == "wait")
                {
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture)));
                }
                else if (words[0].Length > 0)
                {
                    RunOnUiThread(dispatcher, () => ide.Execute(words));
                }
            }
            // Shut down from the UI thread itself: Mono's dispatcher may miss a shutdown asked
            // from another thread while it goes back to waiting.
            RunOnUiThread(dispatcher, () =>
            {
                ide.Dispose();
                dispatcher.InvokeShutdown();
            });
        }

        private static void RunOnUiThread(Dispatcher dispatcher, Action action)
        {
            var done = new ManualResetEvent(false);
            dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action<Action>(a =>
            {
                try
                {
                    a();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
                finally
                {
                    done.Set();
                }
            }), action);
            done.WaitOne();
        }
    }
}
