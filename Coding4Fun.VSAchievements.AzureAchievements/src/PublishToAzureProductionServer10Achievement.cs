/*
 * Exports an achievement whose base class receives 10, or 2 when the service client is in
 * developer mode, together with the injected service client and solution event publisher.
 */
using System.ComponentModel.Composition;
using Coding4Fun.VSAchievements.Core;


namespace Coding4Fun.VSAchievements.AzureAchievements
{
    [ExportAchievement("PublishToAzureProductionServer10Achievement", Constants.AchievementsXmlResourceId)]
    public class PublishToAzureProductionServer10Achievement
        : PublishToAzureProductionServerAchievementBase
    {

        [ImportingConstructor]
        public PublishToAzureProductionServer10Achievement(IAchievementServiceClient achievementServiceClient,
                                                            ISolutionEventPublisher solutionEvents)
            : base(achievementServiceClient.DeveloperMode ? 2 : 10, achievementServiceClient, solutionEvents)
        {
        }
    }
}
