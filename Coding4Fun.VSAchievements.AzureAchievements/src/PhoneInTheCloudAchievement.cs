/*
 * Unlocks an achievement after a build once a project in the open solution references one of two
 * named assemblies. Initialize subscribes to the solution publisher's BuildCompleted event. On
 * each build the handler walks the solution's projects through the Visual Studio automation model
 * and gathers their reference names. Dispose and the finalizer both detach the handler, and
 * Dispose clears the field so repeat calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using Coding4Fun.VSAchievements.Core;
using EnvDTE;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    [ExportAchievement("PhoneInTheCloudAchievement", Constants.AchievementsXmlResourceId)]
    public class PhoneInTheCloudAchievement : IAchievementController, IDisposable
    {

        public const string AchievementId = "A88B00AF-AB60-47D5-95C8-EC94E34333EC";


        [Import(typeof(IAchievementServiceClient))]
        IAchievementServiceClient achievementManager;

        [Import(typeof(ISolutionEventPublisher))]
        ISolutionEventPublisher solutionEvents = null;





        void IAchievementController.Initialize()
        {

            solutionEvents.BuildCompleted += OnBuildCompleted;

        }

        private void OnBuildCompleted(object sender, BuildCompletedEventArgs e)
        {
            try
            {
                // Project.Kind values are compared with ordinal string equality, so each entry
                // must match the exact casing of the Kind string.
                string[] projectKinds = new string[] { "{E24C65DC-7377-472b-9ABA-BC803B73C61A}",
                                                            "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}",
                                                            "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}",
                                                            "{cc5fd16d-436d-48ad-a40c-5a424c6e3e79}"};

                var solution = VsHelper.DTE.Solution;
                var projects = solution.Projects.Cast<Project>().Where(p => projectKinds.Contains(p.Kind));
                List<string> referencesList = new List<string>();
                // Projects whose Object is not a VSProject drop out here through OfType.
                foreach (var project in
                    (from Project project in projects
                     select project.Object)
                     .OfType<VSLangProj.VSProject>())
                {
                    // Names are lower-cased so that a reference named
                    // WindowsPhoneCloud.StorageClient matches the lower-case search list below;
                    // unnamed references are skipped.
                    referencesList.AddRange(project.References.OfType<VSLangProj.Reference>()
                                            .Where(r => !string.IsNullOrEmpty(r.Name))
                                            .Select(r => r.Name.ToLower()));
                }

                var references = referencesList.Distinct().ToArray();


                string[] referencesToSearch = new string[] { "windowsphonecloud.storageclient", "windowsphone.recipes.push.messages" };
                var result = references.Where(r => referencesToSearch.Contains(r));
                // One matching reference is enough, and the unlock is requested again on every
                // later build that still matches.
                if (result.Count() >= 1)
                {
                    achievementManager.Unlock(this);
                }
            }
            catch (Exception ex)
            {
                VsHelper.LogError(this.ToString(), ex.ToString());
            }
        }

        ~PhoneInTheCloudAchievement()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Suppressing finalization first means that an explicit Dispose keeps the finalizer
            // from running it again.
            GC.SuppressFinalize(this);
            if (solutionEvents != null)
            {
                solutionEvents.BuildCompleted -= OnBuildCompleted;
                solutionEvents = null;
            }
        }
    }
}
