using System;

namespace Coding4Fun.VSAchievements.Core
{
    /// <summary>
    /// One achievement's logic. Initialize starts it; Dispose stops it once it is unlocked or the
    /// user logs out.
    /// </summary>
    public interface IAchievementController : IDisposable
    {
        void Initialize();
    }

    /// <summary>
    /// Metadata view of an <see cref="ExportAchievementAttribute"/> export.
    /// </summary>
    public interface IAchievementControllerMetadata
    {
        string ShortName { get; }
        string ResourceName { get; }
    }
}
