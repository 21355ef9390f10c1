// Stand-in for the contracts of the online achievement service (AchievementService.Contracts),
// which cannot be had: the achievement as the service describes it.
using System;

namespace AchievementService.Contracts
{
    public class Achievement
    {
        public string Name { get; set; }
        public string FriendlyName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public DateTime? EarnedTimestamp { get; set; }
        public bool IsEarned { get; set; }
    }
}
