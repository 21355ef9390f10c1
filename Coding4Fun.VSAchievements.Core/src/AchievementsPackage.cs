using System;

namespace Coding4Fun.VSAchievements.Core
{
    /// <summary>
    /// The start of the extension, called by the IDE once its services are up.
    /// </summary>
    public class AchievementsPackage
    {
        /// <summary>
        /// Hands the services to VsHelper, loads the settings, then starts every plugin and, last,
        /// the achievement manager.
        /// </summary>
        public void Initialize(IServiceProvider services)
        {
            VsHelper.ServiceProvider = services;
            var settings = AchievementManagerSettings.Load();
            var exports = VsHelper.ComponentModel.DefaultExportProvider;

            foreach (var plugin in exports.GetExportedValues<IAchievementManagerPlugin>())
            {
                plugin.Initialize(settings);
            }

            exports.GetExportedValue<IAchievementManager>().Initialize(settings);
        }
    }
}
