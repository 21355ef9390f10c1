/*
 * After each build, collects the references of every solution project whose Kind is one of three
 * listed identifiers and unlocks the achievement when any of them references one of two named
 * assemblies. Initialize attaches OnBuildCompleted to the imported solution event publisher.
 * Dispose detaches it and clears the field, so a second call, such as the one from the finalizer,
 * does nothing more. Any exception thrown while reading the projects is logged instead of thrown.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using Coding4Fun.VSAchievements.Core;
using VSLangProj;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    [ExportAchievement("GameInTheCloudAchievement",
        "Coding4Fun.VSAchievements.AzureAchievements.Achievements.xml")]
    public class GameInTheCloudAchievement : IAchievementController, IDisposable
    {
        /// <summary>
        /// Public identifier constant; nothing in this class reads it.
        /// </summary>
        public const string AchievementId = "05CF375D-9ABC-41D3-9F20-3CFCB00238AB";

        [Import(typeof(IAchievementServiceClient))]
        private IAchievementServiceClient achievementManager;
        [Import(typeof(ISolutionEventPublisher))]
        private ISolutionEventPublisher solutionEvents;

        void IAchievementController.Initialize()
        {
            solutionEvents.BuildCompleted += OnBuildCompleted;
        }

        private void OnBuildCompleted(object sender, BuildCompletedEventArgs e)
        {
            try
            {
                // load reference from projects
                var kinds = new[]{"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}", "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}", "{cc5fd16d-436d-48ad-a40c-5a424c6e3e79}"};
                var dte2 = VsHelper.DTE;
                // Kind is compared by exact, case-sensitive string equality against the three
                // identifiers, and projects of any other kind are not scanned.
                var projects = dte2.Solution.Projects.Cast<EnvDTE.Project>().Where(p => kinds.Contains(p.Kind));
                // Only project objects that are VSProject give references; empty names are
                // dropped, and the rest are lowercased and de-duplicated, so the match below
                // ignores case.
                var references = projects.Select(project => project.Object).OfType<VSProject>().SelectMany(proj => proj.References.OfType<Reference>()).Where(r => !String.IsNullOrEmpty(r.Name)).Select(r => r.Name.ToLower()).Distinct().ToArray();
                
                // filter out, only take what interest us
                var targets = new[] { "microsoft.samples.socialgames.core", "socialgames.core" }; // dedicated references
                // Targets are written in lower case to match the lowered names; for example, a
                // reference named "SocialGames.Core" becomes "socialgames.core" and matches.
                var commonReferences = references.Where(r => targets.Contains(r));
                if (commonReferences.Count() >= 1)
                    achievementManager.Unlock(this);
            }
            catch (Exception exception)
            {
                // The achievement object's ToString is passed as the source of the logged error.
                VsHelper.LogError(ToString(), exception.ToString());
            }
        }

        #region Finalizers

        ~GameInTheCloudAchievement()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Prevent double finalization.
            GC.SuppressFinalize(this);

            // The field is nulled after detaching, so repeated Dispose calls skip the unsubscribe.
            if (solutionEvents != null)
            {
                solutionEvents.BuildCompleted -= OnBuildCompleted;
                solutionEvents = null;
            }
        }

        #endregion
    }
}
