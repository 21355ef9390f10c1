/*
 * Scans project items for an app.config or web.config whose connection strings contain the text
 * .database.windows.net; one matching file unlocks the rule.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Coding4Fun.VSAchievements.Core;
using Coding4Fun.VSAchievements.SrcAchievementsCommon;
using System.Threading;
using System.IO;
using System.Xml.XPath;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
	public class DatabaseDarlingAchievementEvaluator : ISourceAnalyzerRule
	{
		const string DatabaseWindowsNet = ".database.windows.net";
		int count;

		public bool IsUnlocked
		{
			get { return count > 0; }
		}

		public void Visit(ProjectItemWrapper projectItemWrapper)
		{
			// Once unlocked, later items are skipped, and Interlocked keeps concurrent visits from
			// losing an increment.
			if (IsUnlocked)
				return;

			string fileName = Path.GetFileName(projectItemWrapper.FilePath);
			if (fileName.Equals("app.config", StringComparison.OrdinalIgnoreCase) ||
				fileName.Equals("web.config", StringComparison.OrdinalIgnoreCase))
			{
				if (ContainsSpecString(projectItemWrapper.FilePath))
					Interlocked.Increment(ref count);
			}
		}

		private bool ContainsSpecString(string filePath)
		{
			try
			{
				XDocument dom = XDocument.Load(filePath);

				// Only add elements directly under /configuration/connectionStrings count, and the
				// test is case-sensitive: Server=tcp:x.database.windows.net matches, but an
				// upper-case host does not.
				var matches = from e
								in dom.XPathSelectElements("/configuration/connectionStrings/add")
							  let a = e.Attribute("connectionString")
							  where a != null && a.Value.Contains(DatabaseWindowsNet)
							  select a;

				return matches
						.Any();
			}
			catch (Exception ex)
			{
				VsHelper.LogError("DatabaseDarlingAchievementEvaluator", ex.ToString());
				return false;
			}
		}
	}
}
