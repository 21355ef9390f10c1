/*
 * Counts successful project publishes and unlocks the derived achievement once the count reaches
 * the publishMax passed to the constructor. Initialize subscribes to AfterOpenProject and creates
 * the shared PublishCallback. For each project opened afterwards, GetIVsCfgs reads its
 * configurations, each one is advised to that callback, and the cookies are stored. The callback
 * counts successful PublishEnd calls, either locally in developer mode or through the service's
 * progress counter, and unlocks once. Dispose unsubscribes, unadvises every stored cookie and
 * empties the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Coding4Fun.VSAchievements.Core;
using Microsoft.VisualStudio.Shell.Interop;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    public abstract class PublishToAzureProductionServerAchievementBase : IAchievementController, IDisposable
    {
        /// <summary>
        /// Successful publishes required; compared with &gt;=, so a value of 3 unlocks on the third
        /// success.
        /// </summary>
        readonly int publishMax;
        private ISolutionEventPublisher solutionEvents;
        private readonly IAchievementServiceClient client;
        /// <summary>
        /// Unadvising needs both the configuration and the cookie its advise returned, so each pair
        /// is kept until Dispose.
        /// </summary>
        private readonly List<Tuple<IVsPublishableProjectCfg, uint>> adviseCookies = new List<Tuple<IVsPublishableProjectCfg, uint>>();

        protected PublishToAzureProductionServerAchievementBase(int publishMax, IAchievementServiceClient achievementServiceClient, ISolutionEventPublisher solutionEvents)
        {
            this.publishMax = publishMax;
            client = achievementServiceClient;
            this.solutionEvents = solutionEvents;
        }

        public void Initialize()
        {
            solutionEvents.AfterOpenProject += solutionEvents_AfterOpenProject;
            // method to advise the call back
            publishCallback = new PublishCallback(this, client, publishMax);
        }

        /// <summary>
        /// Returns the project's configurations as publishable ones, or null when the project has
        /// no configuration provider or any step throws; a throw is logged.
        /// </summary>
        private IVsPublishableProjectCfg[] GetIVsCfgs(IVsHierarchy hierarchy)
        {
            try
            {
                // dynamic reaches Project.Object without static types, so a missing member shows
                // up as a runtime exception that the catch below handles.
                dynamic dynProj = hierarchy.ToProject();
                var cfgProvider = dynProj.Project.Object as IVsGetCfgProvider;
                if (cfgProvider != null)
                {
                    IVsCfgProvider ppCfgMgr;
                    cfgProvider.GetCfgProvider(out ppCfgMgr);
                    IVsCfg[] cfgs = new IVsCfg[100];
                    // At most 100 configurations fill the buffer, and unused slots stay null and
                    // are filtered out; Cast throws if one isn't publishable, and that project
                    // then gets null.
                    ppCfgMgr.GetCfgs(100, cfgs, null, null);

                    // there could be more than 1 configs, e.g release/debug
                    return cfgs.Where(c => c != null).Cast<IVsPublishableProjectCfg>().ToArray();
                }
            }
            catch (Exception ex)
            {
                VsHelper.LogError(ToString(), ex.ToString());
            }

            return null;
        }

        private void solutionEvents_AfterOpenProject(object sender, AfterOpenProjectEventArgs e)
        {
            var cfgsPublishable = GetIVsCfgs(e.pHierarchy);
            // Null means the configurations couldn't be read, and the opened project is then not
            // watched.
            if (cfgsPublishable == null)
                return;
            uint cookie;
            // Every configuration shares one callback, so publishes from all of them add to one
            // count. The advise cookies are kept, so Dispose can unadvise them.
            foreach (IVsPublishableProjectCfg cfg in cfgsPublishable)
            {
                cfg.AdvisePublishStatusCallback(publishCallback, out cookie);
                adviseCookies.Add(Tuple.Create(cfg, cookie));
            }
        }

        #region Publish callback

        /// <summary>
        /// Created in Initialize, so advises made before Initialize would pass null.
        /// </summary>
        private PublishCallback publishCallback;

        /// <summary>
        /// Receives publish progress from Visual Studio; only PublishEnd does anything beyond
        /// returning success.
        /// </summary>
        private class PublishCallback : IVsPublishableProjectStatusCallback
        {
            /// <summary>
            /// Standard COM success HRESULT, returned from every method.
            /// </summary>
            private const int S_OK = 0;
            private IAchievementController owner;
            private IAchievementServiceClient achievementServiceClient;
            private readonly int publishMax;
            /// <summary>
            /// Counter used only in developer mode; it starts at zero for each callback instance
            /// and is not saved by the service.
            /// </summary>
            private int debugCounter;
            /// <summary>
            /// Once true, later successes are ignored, so this instance calls Unlock at most once.
            /// </summary>
            private bool isUnlocked;
            public PublishCallback(IAchievementController owner, IAchievementServiceClient achievementServiceClient, int publishMax)
            {
                this.owner = owner;
                this.achievementServiceClient = achievementServiceClient;
                this.publishMax = publishMax;
            }

            /// <summary>
            /// pfContinue is left unchanged, so the publish is not cancelled here.
            /// </summary>
            public int PublishBegin(ref int pfContinue)
            {
                return S_OK;
            }

            public int PublishEnd(int fSuccess)
            {
                // fSuccess must equal exactly 1 to count as a success.
                if (!isUnlocked && fSuccess == 1)
                {
                    // Outside developer mode, the service counter is keyed by the owner's runtime
                    // type name, so each derived achievement keeps its own count. With publishMax
                    // 5 and returns of 4 then 5, the second of those unlocks.
                    int publishCounter = achievementServiceClient.DeveloperMode ? 
                        ++debugCounter : 
                        achievementServiceClient.IncrementProgressCounter(owner.GetType().Name);
                    if (publishCounter >= publishMax)
                    {
                        isUnlocked = true;
                        achievementServiceClient.Unlock(owner);
                    }
                }
                return S_OK;
            }

            public int Tick(ref int pfContinue)
            {
                return S_OK;
            }
        }
        #endregion

        #region Finalizers
        ~PublishToAzureProductionServerAchievementBase()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Prevent double finalization.
            GC.SuppressFinalize(this);

            // solutionEvents is nulled on the first pass, so a later Dispose, such as from the
            // finalizer, neither unsubscribes nor unadvises twice.
            if (solutionEvents != null)
            {
                solutionEvents.AfterOpenProject -= solutionEvents_AfterOpenProject;
                solutionEvents = null;
                adviseCookies.ForEach(c => c.Item1.UnadvisePublishStatusCallback(c.Item2));
                adviseCookies.Clear();
            }
        }
        #endregion
    }
}
