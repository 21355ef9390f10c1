// Stand-in for the client of the online achievement service (AchievementService.Client), a
// sign-in and profile service that cannot be had. It does the service's work on local files: the
// achievements it offers come from Catalogue.xml beside this assembly; each user's earned
// achievements and progress counters are kept in <ApplicationData>/AchievementService/niners/
// <user>/<application>.xml, under the folder that ServiceUrl names. Any user name and token are
// accepted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AchievementService.Contracts;

namespace AchievementService.Client
{
    public class AchievementClient
    {
        private readonly string userFile;

        public AchievementClient(string application, string userName, string token)
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AchievementService");
            ServiceUrl = new Uri(root).AbsoluteUri;
            userFile = Path.Combine(root, "niners", userName, application + ".xml");
        }

        public string ServiceUrl { get; private set; }

        public IEnumerable<Achievement> GetAchievements()
        {
            var earned = LoadUser().Elements("Earned").ToDictionary(e => (string)e.Attribute("Name"), e => (DateTime)e.Attribute("Timestamp"));
            var catalogue = XDocument.Load(Path.Combine(Path.GetDirectoryName(new Uri(typeof(AchievementClient).Assembly.CodeBase).LocalPath), "Catalogue.xml"));
            return catalogue.Root.Elements("Achievement").Select(e =>
            {
                var name = (string)e.Attribute("Name");
                DateTime timestamp;
                var isEarned = earned.TryGetValue(name, out timestamp);
                return new Achievement
                {
                    Name = name,
                    FriendlyName = (string)e.Attribute("FriendlyName"),
                    Description = (string)e.Attribute("Description"),
                    Category = (string)e.Attribute("Category"),
                    IsEarned = isEarned,
                    EarnedTimestamp = isEarned ? timestamp : (DateTime?)null
                };
            }).ToList();
        }

        public void UnlockAchievement(string name)
        {
            var user = LoadUser();
            if (!user.Elements("Earned").Any(e => (string)e.Attribute("Name") == name))
            {
                user.Add(new XElement("Earned", new XAttribute("Name", name), new XAttribute("Timestamp", DateTime.UtcNow)));
                Save(user);
            }
        }

        public int GetProgressCounter(string name)
        {
            var counter = FindCounter(LoadUser(), name);
            return counter == null ? 0 : (int)counter.Attribute("Value");
        }

        public int IncrementProgressCounter(string name)
        {
            return IncrementProgressCounterByValue(name, 1);
        }

        public int IncrementProgressCounterByValue(string name, int value)
        {
            var user = LoadUser();
            var counter = FindCounter(user, name);
            if (counter == null)
            {
                counter = new XElement("Counter", new XAttribute("Name", name), new XAttribute("Value", 0));
                user.Add(counter);
            }
            var result = (int)counter.Attribute("Value") + value;
            counter.SetAttributeValue("Value", result);
            Save(user);
            return result;
        }

        private static XElement FindCounter(XElement user, string name)
        {
            return user.Elements("Counter").FirstOrDefault(e => (string)e.Attribute("Name") == name);
        }

        private XElement LoadUser()
        {
            return File.Exists(userFile) ? XDocument.Load(userFile).Root : new XElement("User");
        }

        private void Save(XElement user)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(userFile));
            user.Save(userFile);
        }
    }
}
