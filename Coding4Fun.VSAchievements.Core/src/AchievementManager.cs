/*
 * Connects achievement controllers found through MEF exports with achievement records, and unlocks
 * and reports them through an online achievement client when one is signed in. Initialize stores
 * the settings and hooks UserChanged to Login. Login ends any earlier session, builds the client
 * from the stored user and token, matches each exported controller to an achievement by short
 * name, and initializes the ones not yet earned. When a controller calls Unlock, the manager
 * disposes it, tells the client and raises AchievementUnlocked. In developer mode no client is
 * built, and achievement details come from XML manifests embedded in controller assemblies, cached
 * in static dictionaries shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Xml.Serialization;
using AchievementService.Client;
using AchievementService.Contracts;
using Coding4Fun.VSAchievements.Core.UI;
using Microsoft.Internal.VisualStudio.PlatformUI;
using Coding4Fun.VSAchievements.Core.Internal;

namespace Coding4Fun.VSAchievements.Core
{


    [Export(typeof(IAchievementServiceClient))]
    [Export(typeof (IAchievementManager))]
    public class AchievementManager : IAchievementManager, IAchievementServiceClient, IDisposable
    {
        /// <summary>
        /// Null when nobody is signed in, in developer mode, or when building the client failed;
        /// every member that uses it checks for null and falls back to a local answer.
        /// </summary>
        AchievementClient achievementClient;

        static readonly Guid ApplicationId = new Guid("00000000-0000-0000-0000-000000000000");
        /// <summary>
        /// Holds only controllers matched to an achievement in the current session; Unlock removes
        /// entries from it.
        /// </summary>
        Dictionary<string, Tuple<Achievement, IAchievementController>> controllersByShortName;
        /// <summary>
        /// Built once per Login from controllersByShortName and null until then and after Logout,
        /// so Logout treats null as "no session".
        /// </summary>
        Dictionary<IAchievementController, Achievement> acByController;
        IAchievementManagerSettings settings;

        /// <summary>
        /// Static and shared by all instances; maps a short name to its manifest achievement, and a
        /// null value marks a name that was looked up but not found.
        /// </summary>
        private static Dictionary<string, Achievement> resourceCache = new Dictionary<string, Achievement>();
        /// <summary>
        /// Used as a set of "assembly::resource" keys already parsed; its values are always null.
        /// </summary>
        private static Dictionary<string, object> cachedResources = new Dictionary<string, object>();
        #region Events

        public event Action<Achievement> AchievementUnlocked;

        #endregion Events

        #region Helper Methods
        void LoadControllers()
        {
            controllersByShortName = new Dictionary<string, Tuple<Achievement, IAchievementController>>();

            // In developer mode the client is null, so this dictionary is empty and every
            // controller falls through to its manifest.
            var achievementsInCentral = achievementClient != null ? achievementClient.GetAchievements().ToDictionary(a => a.Name) : new Dictionary<string, Achievement>();

            var supported = VsHelper.ComponentModel.DefaultExportProvider.GetExports<IAchievementController, IAchievementControllerMetadata>();
            foreach (var ac in supported)
            {
                var shortName = ac.Metadata.ShortName;

                var controller = ac.Value;
                Achievement achievement;
                if (!achievementsInCentral.TryGetValue(shortName, out achievement))
                {
                    VsHelper.LogInformation(ToString(), string.Format("The achievement {0} is not in the central list.", shortName));
                    if (settings.DeveloperMode)
                    {
                        VsHelper.LogInformation(ToString(), "Developer mode is enabled, trying to load from the manifest.");
                        // A missing resource throws InvalidOperationException, which is not caught
                        // here and leaves LoadControllers and Login.
                        achievement = LoadAchievementInfoFromResource(shortName, controller.GetType().Assembly, ac.Metadata.ResourceName);
                    }
                }

                if (achievement == null)
                {
                    VsHelper.LogInformation(ToString(), "Skipping the controller (associated achievement not found).");
                } else
                {
                    try
                    {
                        // Add throws on a repeated short name, so the first controller registered
                        // wins and later ones are only logged, never initialized or disposed.
                        controllersByShortName.Add(shortName, Tuple.Create(achievement, ac.Value));
                    } catch (ArgumentException)
                    {
                        VsHelper.LogInformation(ToString(), "A controller is already registered for achievement " + shortName);
                    }
                }
            }
        }

        void InitializeControllers()
        {
            // Copied to an array so the loop does not depend on controllersByShortName, which
            // Unlock edits.
            var toInitialize = (from kvp in controllersByShortName
                                where !kvp.Value.Item1.IsEarned
                                select kvp.Value.Item2).ToArray();

            foreach (var controller in toInitialize)
            {
                // A controller whose Initialize throws is logged and stays registered, and the
                // remaining controllers are still initialized.
                try
                {
                    controller.Initialize();
                    VsHelper.LogInformation(ToString(), controller.GetType() + " initialized.");
                }
                catch (Exception ex)
                {
                    VsHelper.LogError(ToString(), ex.ToString());
                }
            }
        }

        Tuple<Achievement, IAchievementController> FindAchievement(string shortName)
        {
            Tuple<Achievement, IAchievementController> retVal;
            if (!controllersByShortName.TryGetValue(shortName, out retVal))
            {
                return null;
            }

            return retVal;
        }

        Achievement FindAchievement(IAchievementController ac)
        {
            Achievement retVal;
            if (!acByController.TryGetValue(ac, out retVal))
            {
                return null;
            }

            return retVal;
        }

        /// <summary>
        /// The controller must belong to the current session's acByController, or ArgumentException
        /// is thrown. The controller is disposed and dropped before the server is told and
        /// listeners run; any failure is logged and rethrown to the caller.
        /// </summary>
        public void Unlock(IAchievementController controller)
        {
            var ac = FindAchievement(controller);
            if (ac == null)
            {
                throw new ArgumentException("Invalid controller: " + controller, "controller");
            }

            VsHelper.LogInformation(ToString(), "Unlocking achievement: " + controller);

            try
            {
                controller.Dispose();
                controllersByShortName.Remove(ac.Name);
                if (achievementClient != null)
                {
                    achievementClient.UnlockAchievement(ac.Name);
                }

                // Copied to a local so a handler removed between the null check and the call
                // cannot leave a null delegate to invoke.
                var unlocked = AchievementUnlocked;
                if (unlocked != null)
                {
                    unlocked(ac);
                }
            }
            catch (Exception e)
            {
                VsHelper.LogError(ToString(), e.ToString());
                throw;
            }
        }
        #endregion Helper Methods

        /// <summary>
        /// The interface event forwards to the public event, so subscribers through either see the
        /// same unlocks.
        /// </summary>
        event Action<Achievement> IAchievementManager.AchievementUnlocked
        {
            add { AchievementUnlocked += value; }
            remove { AchievementUnlocked -= value; }
        }

        void IAchievementServiceClient.Unlock(IAchievementController controller)
        {
            Unlock(controller);
        }
        IEnumerable<Achievement> IAchievementManager.GetAchievements()
        {
            // Developer mode returns only achievements matched to a loaded controller, as a list
            // copied at call time.
            if (settings.DeveloperMode)
            {
                // developer mode is on, return the matched ones that we have.
                return controllersByShortName.Values.Select(t => t.Item1).ToList();
            }

            if (achievementClient == null)
            {
                return Enumerable.Empty<Achievement>();
            }

            return achievementClient.GetAchievements();
        }

        void Login()
        {
            // Ends the previous session first, so a change of user disposes the old controllers
            // before new ones are created.
            Logout();

            if (!settings.DeveloperMode)
            {
                if (string.IsNullOrEmpty(settings.UserAndToken.Item1) || string.IsNullOrEmpty(settings.UserAndToken.Item2))
                {
                    if (!settings.DeveloperMode)
                    {
                        // Without both user and token, Login stops here with no controllers loaded
                        // and acByController still null.
                        return;
                    }
                }

                try
                {
                    achievementClient = new AchievementClient("visualstudio", settings.UserAndToken.Item1, settings.UserAndToken.Item2);
                }
                catch (Exception ex)
                {
                    VsHelper.LogError(ToString(), ex.ToString());
                    // Login continues without a client, so the central list is empty; outside
                    // developer mode no manifest is read, and every controller is skipped.
                    achievementClient = null;
                }
            }

            LoadControllers();
            acByController = controllersByShortName.ToDictionary(kvp => kvp.Value.Item2, kvp => kvp.Value.Item1);

            VsHelper.LogInformation(ToString(), "Starting");

            InitializeControllers();
        }

        void Logout()
        {
            if (acByController == null)
            {
                return;
            }
            // Only unearned achievements had their controllers initialized, so only those are
            // disposed.
            acByController.Where(kv => !kv.Value.IsEarned).ToList().ForEach(kv => kv.Key.Dispose());
            controllersByShortName.Clear();
            acByController = null;
            achievementClient = null; 
        }

        void IDisposable.Dispose()
        {
            // Only detaches the UserChanged handler; controllers still running are not disposed
            // here.
            settings.UserChanged -= Login;
        }

        void IAchievementManager.Initialize(IAchievementManagerSettings settings)
        {
            this.settings = settings;
            settings.UserChanged += Login;

            if (settings.DeveloperMode)
            {
                Login();
                return;
            }

            // With credentials missing, a modal login window is shown; Login then runs only if the
            // settings raise UserChanged.
            if (string.IsNullOrEmpty(settings.UserAndToken.Item1) || string.IsNullOrEmpty(settings.UserAndToken.Item2))
            {
                ShowLoginWindow();
            }
            else
            {
                Login();
            }
        }

        /// <summary>
        /// A method of its own, so that Mono needs the WPF assemblies only when the window opens.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ShowLoginWindow()
        {
            WindowHelper.ShowModal(new LoginWindow(settings));
        }

        bool IAchievementManager.DeveloperMode
        {
            get { return settings.DeveloperMode; }
        }

        Uri IAchievementManager.GetUriForAchievement(string shortName)
        {
            if (achievementClient != null)
            {
                // Builds "{ServiceUrl}/niners/{user}/achievements/visualstudio/{shortName}" from
                // the client's service URL, the stored user name and the short name; with no
                // client the result is null.
                return new Uri(string.Format("{0}/niners/{1}/achievements/visualstudio/{2}", achievementClient.ServiceUrl, settings.UserAndToken.Item1, shortName), UriKind.RelativeOrAbsolute);
            }
            return null;
        }

        int IAchievementServiceClient.GetProgressCounter(string achievementName)
        {
            if(achievementClient != null)
                return achievementClient.GetProgressCounter(achievementName);
            // Without a client every counter reads as 0.
            return 0;
        }
        
        int IAchievementServiceClient.IncrementProgressCounter(string achievementName)
        {
            if (achievementClient != null)
                return achievementClient.IncrementProgressCounter(achievementName);
            return 0;
        }

        int IAchievementServiceClient.IncrementProgressCounterByValue(string achievementName, int value)
        {
            if (achievementClient != null)
                return achievementClient.IncrementProgressCounterByValue(achievementName, value);
            // Without a client the increment is echoed back, so a call with value 5 returns 5.
            return value;
        }

        bool IAchievementServiceClient.DeveloperMode
        {
            get { return settings.DeveloperMode; }
        }

        private static Achievement LoadAchievementInfoFromResource(string name, Assembly assembly, string resourceName)
        {
            // The key joins the assembly's display name and the resource name, so each manifest is
            // parsed once per process, however many controllers share it.
            var lookupKey = assembly.ToString() + "::" + resourceName;
            if (!cachedResources.ContainsKey(lookupKey))
            {
                using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (resourceStream == null)
                    {
                        throw new InvalidOperationException("Could not load the manifest xml");
                    }

                    var ser = new XmlSerializer(typeof(XmlAchievements));
                    var achievements = ser.Deserialize(resourceStream) as XmlAchievements;

                    // If the requested name is absent, it is recorded as null; every entry of the
                    // manifest is cached either way, so later lookups for its other names find them.
                    if (achievements == null || achievements.Achievements.Where(a => a.Name == name).Count() == 0)
                    {
                        // Example: a manifest with entries A and B, asked for C, records C as null
                        // and caches A and B, so a later request for A from the same resource
                        // finds it without parsing again.
                        resourceCache[name] = null;
                    }
                    if (achievements != null)
                    {
                        foreach (var achievement in achievements.Achievements)
                        {
                            try
                            {
                                // Add throws when the name is already cached, for instance from
                                // another manifest or as an earlier null marker; the error is
                                // traced and the first value is kept.
                                resourceCache.Add(achievement.Name, achievement.ConvertToAchievement());
                            }catch(Exception e)
                            {
                                Trace.TraceError("Could not cache achievement metadata. {0} {1}", achievement.Id, e);
                            }
                        }
                    }
                }
                // Marked loaded, so the resource is not parsed again.
                cachedResources[lookupKey] = null;
            } 

            Achievement result;
            // Returns null both for names never cached and for names recorded as absent.
            if (!resourceCache.TryGetValue(name, out result))
            {
                return null;
            }
            return result;

        }
    }
}
