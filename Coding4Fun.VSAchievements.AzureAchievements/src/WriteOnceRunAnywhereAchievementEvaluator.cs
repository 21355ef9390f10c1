/*
 * A source-analysis rule that unlocks once a .csdef file declares two or more Site elements. Visit
 * passes only .csdef paths to Check. Check counts Site elements in the root's default namespace. A
 * positive result increments stateIndicator, which IsUnlocked reads.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Coding4Fun.VSAchievements.Core;
using Coding4Fun.VSAchievements.SrcAchievementsCommon;
using System.Threading;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    public class WriteOnceRunAnywhereAchievementEvaluator : ISourceAnalyzerRule, IDisposable
    {

        Predicate<string> codeFilePredicate;
        int stateIndicator;


        public WriteOnceRunAnywhereAchievementEvaluator()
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
            // Once unlocked, later files are skipped, and Interlocked guards the increment when
            // visits run concurrently.
            if (stateIndicator > 0)
                return;
            // The predicate is case-sensitive, so a file ending in .CSDEF is never checked.
            if (codeFilePredicate(projectItemWrapper.FilePath))
            {
                if (Check(projectItemWrapper.FilePath))
                    Interlocked.Increment(ref stateIndicator);

            }

        }

        public bool Check(string filePath)
        {
            XDocument dom = XDocument.Load(filePath);
            XName xNodeName = dom.Root.GetDefaultNamespace() + "Site";


            // All depths are counted, so Sites spread across several roles add up: one Site
            // returns false, and two return true.
            int counter = dom.Descendants().Where(node => node.Name == xNodeName).Count();
            if (counter > 1)
                return true;

            return false;


        }

        private void SetCodeFileConstraints()
        {
            codeFilePredicate = (filePath => filePath.EndsWith(".csdef"));

        }

        ~WriteOnceRunAnywhereAchievementEvaluator()
        {
            Dispose();
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
