/*
 * Source analyzer rule that becomes unlocked once a visited app.config or web.config lists a
 * dataCacheClient host whose name contains ".vo.msecnd.net". Visit compares the file name without
 * regard to case, then parses the file in ContainsSpecString. A match raises the counter through
 * Interlocked. Once the counter is above zero, every later visit returns at once.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Threading;
using System.IO;
using Coding4Fun.VSAchievements.Core;
using Coding4Fun.VSAchievements.SrcAchievementsCommon;
using System.Xml.XPath;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    public class ShowMeTheCacheAchievementEvaluator : ISourceAnalyzerRule
    {
        private const String VoMsecndNet = ".vo.msecnd.net";
        private Int32 count;
        
        public Boolean IsUnlocked {
            get
            {
                return count > 0;
            }
        }

        public void Visit(ProjectItemWrapper projectItemWrapper)
        {
            if (IsUnlocked)
                return;

            // Only the file name is compared, so a config in any folder of the project counts.
            var fileName = Path.GetFileName(projectItemWrapper.FilePath);

            if (fileName.Equals("app.config", StringComparison.OrdinalIgnoreCase)
                || fileName.Equals("web.config", StringComparison.OrdinalIgnoreCase))
            {
                if (ContainsSpecString(projectItemWrapper.FilePath))
                    Interlocked.Increment(ref count);
            }
        }

        private Boolean ContainsSpecString(string filePath)
        {
            try
            {
                // DTDs are ignored and no resolver is set, so no external content is loaded.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                XDocument document;
                using (var reader = XmlReader.Create(filePath, settings))
                    document = XDocument.Load(reader);
                // The path is absolute and unprefixed, so only elements in no namespace match. The
                // Contains check is ordinal and case-sensitive; for example, a host named
                // "x.vo.msecnd.net" matches.
                return document.XPathSelectElements("/configuration/dataCacheClient/hosts/host")
                    .Any(e => { 
                        var attr = e.Attribute("name");
                        // A host without a name attribute doesn't match.
                        return attr != null && attr.Value.Contains(VoMsecndNet);
                    });
            }
            catch (Exception ex)
            {
                // Any read or parse failure is logged and counted as no match, so Visit never
                // throws from here.
                Core.VsHelper.LogError("DatabaseDarlingAchievementEvaluator", ex.ToString());
                return false;
            }
        }
    }
}
