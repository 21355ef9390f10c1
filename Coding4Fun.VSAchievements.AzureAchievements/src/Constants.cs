/*
 * Holds the manifest resource name that the achievement exports here pass to their attributes.
 */
namespace Coding4Fun.VSAchievements.AzureAchievements
{
    static class Constants
    {
        public const string AchievementsXmlResourceId = "Coding4Fun.VSAchievements.AzureAchievements.Achievements.xml";
    }
}
