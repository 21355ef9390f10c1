using System;
using System.Collections.Generic;
using AchievementService.Contracts;

namespace Coding4Fun.VSAchievements.Core
{
    public interface IAchievementManager
    {
        event Action<Achievement> AchievementUnlocked;
        void Initialize(IAchievementManagerSettings settings);
        IEnumerable<Achievement> GetAchievements();
        Uri GetUriForAchievement(string shortName);
        bool DeveloperMode { get; }
    }

    /// <summary>
    /// What the achievement controllers call on the manager.
    /// </summary>
    public interface IAchievementServiceClient
    {
        void Unlock(IAchievementController controller);
        int GetProgressCounter(string achievementName);
        int IncrementProgressCounter(string achievementName);
        int IncrementProgressCounterByValue(string achievementName, int value);
        bool DeveloperMode { get; }
    }

    /// <summary>
    /// A part started with the settings before the manager itself.
    /// </summary>
    public interface IAchievementManagerPlugin
    {
        void Initialize(IAchievementManagerSettings settings);
    }

    public interface IAchievementManagerSettings
    {
        bool DeveloperMode { get; }
        bool EnableFxCop { get; }
        /// <summary>
        /// User name and token; setting it raises <see cref="UserChanged"/>.
        /// </summary>
        Tuple<string, string> UserAndToken { get; set; }
        event Action UserChanged;
    }

    /// <summary>
    /// Identifies one registration; see <see cref="MultiKeyRegistry{T}"/>.
    /// </summary>
    public interface IRegistrationCookie
    {
    }
}
