/*
 * A source-analysis rule that unlocks once a .csdef file declares at least one WorkerRole element.
 * Visit filters items by path and parses matching files with LINQ to XML. A hit increments
 * stateIndicator, which IsUnlocked reads.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Coding4Fun.VSAchievements.Core;
using Coding4Fun.VSAchievements.SrcAchievementsCommon;
using System.Threading;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    public class UnionJackAchievementEvaluator : ISourceAnalyzerRule, IDisposable
    {

        /// <summary>
        /// Set in the constructor. It matches paths ending in .csdef with exact, culture-sensitive
        /// casing, so .CSDEF is ignored.
        /// </summary>
        Predicate<string> codeFilePredicate;
        int stateIndicator;


        public UnionJackAchievementEvaluator()
        {
            //Initial setup on the first call
            SetCodeFileConstraints();
        }

        public bool IsUnlocked
        {
            get { return stateIndicator > 0; }
        }

        public void Visit(ProjectItemWrapper projectItemWrapper)
        {
            // After the first hit, later files are not parsed.
            if (stateIndicator > 0)
                return;
            if (codeFilePredicate(projectItemWrapper.FilePath))
            {
                if (Check(projectItemWrapper.FilePath))
                    Interlocked.Increment(ref stateIndicator);

            }

        }

        public bool Check(string filePath)
        {

            XDocument dom = XDocument.Load(filePath);
            // Combining the name with the root's default namespace lets it match elements in that
            // namespace; an unqualified name would not match them.
            XName xNodeName = dom.Root.GetDefaultNamespace() + "WorkerRole";


            // Descendants searches at any depth, so a nested WorkerRole also counts. Parse errors
            // are not caught here and propagate out of Visit.
            var workerRoles = from node in dom.Descendants()
                          where node.Name == xNodeName
                          select node;

            return workerRoles.Any();


        }

        private void SetCodeFileConstraints()
        {
            codeFilePredicate = (filePath => filePath.EndsWith(".csdef"));

        }

        ~UnionJackAchievementEvaluator()
        {
            Dispose();
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
