/*
 * Exposes one achievement to MEF composition, handing the base class the constant 1 plus the
 * client and solution-event services the container injects.
 */
using System.ComponentModel.Composition;

using Coding4Fun.VSAchievements.Core;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    [ExportAchievement("PublishToAzureProductionServerAchievement", "Coding4Fun.VSAchievements.AzureAchievements.Achievements.xml")]
    public class PublishToAzureProductionServerAchievement : PublishToAzureProductionServerAchievementBase
    {
        /// <summary>
        /// MEF builds the class through this constructor and must be able to supply both services.
        /// </summary>
        [ImportingConstructor]
        public PublishToAzureProductionServerAchievement(IAchievementServiceClient achievementServiceClient, ISolutionEventPublisher solutionEvents)
            : base(1, achievementServiceClient, solutionEvents)
        { }
    }
}
