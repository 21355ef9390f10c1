/*
 * Source analyzer rule that becomes unlocked once it visits a .csdef file whose XML holds a Task
 * element directly under a Startup element with a commandLine attribute. The constructor sets the
 * file predicate, Visit filters paths with it, and Check parses the matching files. A match raises
 * a counter through Interlocked. After that, later visits return at once, and IsUnlocked stays
 * true.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Coding4Fun.VSAchievements.SrcAchievementsCommon;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    public class ItsMyPartyAchievementEvaluator : IDisposable, ISourceAnalyzerRule
    {
        private Predicate<string> codeFilePredicate;
        /// <summary>
        /// Count of matching files; above zero means unlocked. Nothing in this class lowers it.
        /// </summary>
        private int stateIndicator;

        public ItsMyPartyAchievementEvaluator()
        {
            SetCodeFileConstraints();
        }

        public bool IsUnlocked
        {
            get { return stateIndicator > 0; }
        }

        public void Visit(ProjectItemWrapper projectItemWrapper)
        {

            if(stateIndicator > 0)
                return;

            // The predicate runs first, so only .csdef paths are parsed; Check's parse errors are
            // not caught here and reach Visit's caller.
            if(codeFilePredicate(projectItemWrapper.FilePath) && Check(projectItemWrapper.FilePath))
                System.Threading.Interlocked.Increment(ref stateIndicator);
        }

        public bool Check(string filePath)
        {
            // DTDs are ignored and no resolver is set, so nothing external is fetched while the
            // file loads.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            XDocument doc;
            using (var reader = XmlReader.Create(filePath, settings))
                doc = XDocument.Load(reader);

            // check if there exist a task (startup) which should be a commandline executable, with arguments
            XName xNodeName = (doc.Root.GetDefaultNamespace() + "Task");
            // Both names use the root's default namespace, so a namespaced file matches: with root
            // xmlns "X" they become "{X}Task" and "{X}Startup".
            XName xNodeParentName = (doc.Root.GetDefaultNamespace() + "Startup");
            // Only the presence of commandLine is checked, not its value, and the Task must be a
            // direct child of Startup.
            return doc.Descendants().Where(node => node.Name == xNodeName
                && node.Parent.Name == xNodeParentName
                && node.Attribute("commandLine") != null)
                .Any();
        }

        private void SetCodeFileConstraints()
        {
            // EndsWith(string) is case-sensitive, so a path ending ".CSDEF" fails this test.
            codeFilePredicate = filePath => filePath.EndsWith(".csdef");
        }

        #region Finalizers

        ~ItsMyPartyAchievementEvaluator()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Prevent double finalization.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
