/*
 * Finds the FxCop command-line tool and lets this process load FxCop's own assemblies from that
 * tool's folder, and converts FxCopMessage objects to and from Base64 text. GetFxCopPath tries up
 * to three places in turn, and InstallFxCopResolver uses the folder of the path it returns.
 * Serialize and Deserialize form a round trip: XML bytes are encoded as Base64, and Base64 is
 * decoded back to XML.
 */
namespace Coding4Fun.VSAchievements.FxCopAchievements
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;
    using Coding4Fun.VSAchievements.Core;
    using Microsoft.Win32;

    internal static class FxCopHelper
    {
        internal static void InstallFxCopResolver()
        {
            VsHelper.LogInformation("FxCopHelper", "Install FxCop Resolver");

            var fxCopRoot = string.Empty;
            var fxCopPath = GetFxCopPath();
            VsHelper.LogInformation("FxCopHelper", string.Format("FxCop Path:{0}", string.IsNullOrEmpty(fxCopPath) ? "not found" : fxCopPath));

            if (!string.IsNullOrEmpty(fxCopPath))
            {
                fxCopRoot = Path.GetDirectoryName(fxCopPath);
            }

            if (!string.IsNullOrEmpty(fxCopRoot))
            {
                var dom = AppDomain.CurrentDomain;
                // The handler is added only when a folder was found, and each call adds one more
                // handler. It answers only for fxcopsdk and microsoft.cci. For any other name it
                // returns null, so the runtime can still try its other resolution steps.
                dom.AssemblyResolve += (sender, args) =>
                    {
                        var shortName = new AssemblyName(args.Name).Name;
                        if (string.Equals("fxcopsdk", shortName, StringComparison.OrdinalIgnoreCase) || string.Equals("microsoft.cci", shortName, StringComparison.OrdinalIgnoreCase))
                        {
                            // For example, the simple name "Microsoft.Cci" with a folder of
                            // C:\Tools gives C:\Tools\Microsoft.Cci.dll. The file name keeps the
                            // casing of the request.
                            var assemblyPath = Path.Combine(fxCopRoot, shortName) + ".dll";
                            if (File.Exists(assemblyPath))
                            {
                                var a = Assembly.LoadFrom(assemblyPath);
                                if (a != null)
                                {
                                    VsHelper.LogInformation("FxCopHelper", string.Format("FxCop resolved. {0}", a.GetName().FullName));
                                    return a;
                                }
                            }

                            VsHelper.LogWarning("FxCopHelper", "Install FxCop Resolver failed.");
                        }

                        return null;
                    };
            }
        }

        public static string Serialize(FxCopMessage data)
        {
            using (var stream = new MemoryStream())
            {
                // XmlSerializer writes the public Data property and needs the public parameterless
                // constructor. It does not use the ISerializable members below.
                var formatter = new XmlSerializer(typeof(FxCopMessage));
                formatter.Serialize(stream, data);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        public static FxCopMessage Deserialize(string data)
        {
            // A null or empty string gives a new message whose Data is null, without touching the
            // serializer. Text that is not valid Base64 makes FromBase64String throw.
            if (string.IsNullOrEmpty(data))
            {
                return new FxCopMessage();
            }

            using (var stream = new MemoryStream(Convert.FromBase64String(data)))
            {
                var formatter = new XmlSerializer(typeof(FxCopMessage));
                return formatter.Deserialize(stream) as FxCopMessage;
            }
        }

        /// <summary>
        /// Sources in order: the Visual Studio install tree, the .fxcop file association, then
        /// Program Files. Each candidate is returned only if the file exists on disk. Returns null
        /// when none match.
        /// </summary>
        public static string GetFxCopPath()
        {
            var path = GetFxCopPathFromVisualStudioInstallationPath();
            if (!string.IsNullOrEmpty(path))
            {
                path = Path.Combine(path, "FxCopCmd.exe");
            }

            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                return path;
            }

            path = GetFxCopPathFromRegistry();
            if (!string.IsNullOrEmpty(path))
            {
                // The association points at the GUI FxCop.exe, so the same folder is used with
                // FxCopCmd.exe in its place.
                path = Path.Combine(Path.GetDirectoryName(path), "FxCopCmd.exe");
            }

            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                return path;
            }

            path = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"), "Microsoft Fxcop 10.0", "FxCopCmd.exe");
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                return path;
            }

            return null;
        }

        private static string GetFxCopPathFromRegistry()
        {
            try
            {
                using (var classesRoot = Registry.ClassesRoot)
                {
                    var keyName = string.Empty;
                    using (var fxcopKey = classesRoot.OpenSubKey(".fxcop"))
                    {
                        // The first value under .fxcop names the class key whose open command is
                        // read next. A missing key gives a null reference, which throws. The catch
                        // below turns that into an empty result.
                        keyName = fxcopKey.GetValue(fxcopKey.GetValueNames()[0], string.Empty) as string;
                    }

                    using (var openCommand = classesRoot.OpenSubKey(keyName + @"\shell\open\command"))
                    {
                        // For a command such as "C:\T\FxCop.exe" "%1", splitting on quotes gives
                        // an empty first piece. Index 1 is therefore the quoted executable path.
                        var command = ((string)openCommand.GetValue(openCommand.GetValueNames()[0], string.Empty)).Split('"')[1];
                        if (command.EndsWith("FxCop.exe", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return command;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                VsHelper.LogError("FxCopHelper", ex.ToString());
            }

            return string.Empty;
        }

        private static string GetFxCopPathFromVisualStudioInstallationPath()
        {
            string vsPath = null;
            var path = string.Empty;
            if (Environment.Is64BitOperatingSystem)
            {
                // On a 64-bit system the InstallDir value is read from the Wow6432Node view of the
                // registry.
                vsPath = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\VisualStudio\10.0\", "InstallDir", null);
            }
            else
            {
                vsPath = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\VisualStudio\10.0\", "InstallDir", null);
            }

            if (!string.IsNullOrEmpty(vsPath))
            {
                // An InstallDir of C:\VS\Common7\IDE\ becomes C:\VS\Common7\IDE once
                // GetDirectoryName drops the trailing separator. Two parents up then gives C:\VS.
                vsPath = Directory.GetParent(Directory.GetParent(Path.GetDirectoryName(vsPath)).ToString()).ToString();
                path = Path.Combine(vsPath, @"Team Tools", @"Static Analysis Tools", @"FxCop");
            }

            return path;
        }
    }

    [Serializable]
    public class FxCopMessage : ISerializable
    {
        public FxCopMessage()
        {
        }

        public FxCopMessage(object data)
        {
            this.Data = data;
        }

        public object Data { get; set; }

        /// <summary>
        /// Reads back the entry written by GetObjectData. The key names in the two methods must
        /// stay identical.
        /// </summary>
        protected FxCopMessage(SerializationInfo info, StreamingContext context)
        {
            this.Data = info.GetValue("helo", typeof(object));
        }

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("helo", this.Data);
        }
    }
}
