/*
 * Keeps the developer-mode switch, the FxCop switch and the user name and token in an XML file
 * under the application-data folder, and creates that file with the defaults the first time it is
 * loaded. Load is the only way to get an instance. It fills the backing field directly, so reading
 * the file neither writes it back nor raises UserChanged. After loading, only the UserAndToken
 * setter writes to the file: it saves all the current values and then tells subscribers.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace Coding4Fun.VSAchievements.Core
{
    /// <summary>
    /// Settings kept in an XML file in the user's application-data folder. A missing file is
    /// written with the defaults, so the user can edit it.
    /// </summary>
    public class AchievementManagerSettings : IAchievementManagerSettings
    {
        private readonly string fileName;
        private Tuple<string, string> userAndToken;

        private AchievementManagerSettings(string fileName)
        {
            this.fileName = fileName;
        }

        public static string DefaultFileName
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Coding4Fun.VSAchievements", "Settings.xml"); }
        }

        public event Action UserChanged;

        public bool DeveloperMode { get; private set; }

        public bool EnableFxCop { get; private set; }

        /// <summary>
        /// Setting it saves the file, then raises UserChanged.
        /// </summary>
        public Tuple<string, string> UserAndToken
        {
            get { return userAndToken; }
            set
            {
                // The value is stored and written to the file before the event is raised, so
                // handlers that read the settings see the new user.
                userAndToken = value;
                Save();
                // The delegate is copied to a local so that an unsubscribe between the null check
                // and the call cannot leave a null to invoke.
                var changed = UserChanged;
                if (changed != null)
                {
                    changed();
                }
            }
        }

        public static AchievementManagerSettings Load()
        {
            // The defaults are developer mode off, FxCop on, and an empty user name and token. The
            // initializer sets the field rather than the property, so creating the object does not
            // save the file or raise the event.
            var settings = new AchievementManagerSettings(DefaultFileName) { EnableFxCop = true, userAndToken = Tuple.Create("", "") };
            if (!File.Exists(settings.fileName))
            {
                // On a first run the defaults are written out, so the user has a file to edit.
                settings.Save();
                return settings;
            }

            var root = XDocument.Load(settings.fileName).Root;
            // The explicit bool? conversion gives null when the element is missing, which falls
            // back to the default. Text in the element that is not a valid XML boolean throws
            // FormatException.
            settings.DeveloperMode = (bool?)root.Element("DeveloperMode") ?? false;
            settings.EnableFxCop = (bool?)root.Element("EnableFxCop") ?? true;
            // A missing UserName or Token becomes "", so Save can always read Item1 and Item2
            // after Load.
            settings.userAndToken = Tuple.Create((string)root.Element("UserName") ?? "", (string)root.Element("Token") ?? "");
            return settings;
        }

        private void Save()
        {
            // On a first run the folder may not exist yet. If it already exists, CreateDirectory
            // does nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            // The whole file is rewritten from the values in memory, so edits made to the file
            // after Load are overwritten.
            new XElement("Settings",
                new XElement("DeveloperMode", DeveloperMode),
                new XElement("EnableFxCop", EnableFxCop),
                new XElement("UserName", userAndToken.Item1),
                new XElement("Token", userAndToken.Item2)).Save(fileName);
        }
    }
}
