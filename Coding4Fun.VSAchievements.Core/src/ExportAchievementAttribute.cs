using System;
using System.ComponentModel.Composition;

namespace Coding4Fun.VSAchievements.Core
{
    /// <summary>
    /// Exports a class as an <see cref="IAchievementController"/>; the short name is matched
    /// against the service list and the manifest named by the resource name.
    /// </summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ExportAchievementAttribute : ExportAttribute, IAchievementControllerMetadata
    {
        public ExportAchievementAttribute(string shortName, string resourceName)
            : base(typeof(IAchievementController))
        {
            ShortName = shortName;
            ResourceName = resourceName;
        }

        public string ShortName { get; private set; }
        public string ResourceName { get; private set; }
    }
}
