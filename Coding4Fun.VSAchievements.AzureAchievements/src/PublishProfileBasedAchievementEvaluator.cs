/*
 * Base for rules that unlock when a .azurepubxml publish profile sets one property to true.
 * Subclasses pick the property by assigning xmlTagToCheck in their constructors. Visit parses the
 * matching files and records a hit that IsUnlocked reads.
 */
using System;
using System.Threading;
using System.Xml.Linq;
using Coding4Fun.VSAchievements.Core;
using Coding4Fun.VSAchievements.SrcAchievementsCommon;
using System.IO;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    public abstract class PublishProfileBasedAchievementEvaluator : ISourceAnalyzerRule
    {
        int stateIndicator;
        /// <summary>
        /// Must be set before Visit runs; it names an element inside the profile's first
        /// PropertyGroup.
        /// </summary>
        protected string xmlTagToCheck;

        public bool IsUnlocked
        {
            get { return stateIndicator > 0; }
        }

        public void Visit(ProjectItemWrapper projectItemWrapper)
        {
            if (stateIndicator > 0)
                return;
            // The extension test ignores case, so Site.AzurePubXml is also read.
            if (Path.GetExtension(projectItemWrapper.FilePath).Equals(".azurepubxml", StringComparison.OrdinalIgnoreCase))
            {

                if (ContainsSpecString(projectItemWrapper.FilePath))
                    Interlocked.Increment(ref stateIndicator);
            }

        }

        public bool ContainsSpecString(string filePath)
        {
            try
            {
                XDocument dom = XDocument.Load(filePath);
                // Both names use the root's default namespace, so elements in a namespaced profile
                // still resolve.
                XName tagName = XName.Get(xmlTagToCheck, dom.Root.GetDefaultNamespace().NamespaceName);
                XName propertyGroupName = XName.Get("PropertyGroup", dom.Root.GetDefaultNamespace().NamespaceName);

                // Only the first PropertyGroup is read. A missing group or element throws, and the
                // catch logs it and returns false. True and TRUE both count.
                return dom.Root.Element(propertyGroupName).Element(tagName).Value.ToLower() == "true";
            }
            catch (Exception ex)
            {
                VsHelper.LogError(this.ToString(), ex.ToString());
            }
            return false;

        }


    }
}
