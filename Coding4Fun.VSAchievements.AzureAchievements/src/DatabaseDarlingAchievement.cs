/*
 * Unlocks an achievement once source analysis finds the rule below satisfied. Initialize registers
 * DatabaseDarlingAchievementEvaluator with the source analyzer, keeps the returned cookie and
 * subscribes to AnalysisFinished. The handler then fetches the rule instance through that cookie
 * and asks the service client to unlock. Dispose undoes both steps, so Initialize has to run
 * before either the handler or Dispose.
 */
using System;
using System.ComponentModel.Composition;
using Coding4Fun.VSAchievements.SrcAchievementsCommon;
using Coding4Fun.VSAchievements.Core;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
	[ExportAchievement("DatabaseDarlingAchievement", Constants.AchievementsXmlResourceId)]
	public class DatabaseDarlingAchievement : IAchievementController, IDisposable
	{

		public const string AchievementId = "3A70A3D5-C08E-4DD8-B34A-2D6198382588";


		[Import(typeof(IAchievementServiceClient))]
		IAchievementServiceClient achievementManager;

		[Import(typeof(ISourceAnalyzer))]
		ISourceAnalyzer srcAnalyser;

		IRegistrationCookie cookie;

		void IAchievementController.Initialize()
		{

			cookie = srcAnalyser.RegisterRule(typeof(DatabaseDarlingAchievementEvaluator));
			srcAnalyser.AnalysisFinished += new Action<ISourceAnalyzerResults>(OnAnalysisFinished);
		}

		private void OnAnalysisFinished(ISourceAnalyzerResults obj)
		{
			// The cookie from Initialize identifies which registered rule instance in these
			// results belongs to this achievement.
			DatabaseDarlingAchievementEvaluator rule = (DatabaseDarlingAchievementEvaluator)obj.GetRule(cookie);

			if (rule.IsUnlocked)
			{
				achievementManager.Unlock(this);
			}
		}


		void IDisposable.Dispose()
		{
			srcAnalyser.RemoveRule(cookie);
			srcAnalyser.AnalysisFinished -= new Action<ISourceAnalyzerResults>(OnAnalysisFinished);
		}
	}
}
