/*
 * Detects code that creates CloudPageBlob objects or calls CloudPageBlob members from
 * Microsoft.WindowsAzure.StorageClient, and unlocks an achievement for it. UsingPageBlobRule is an
 * FxCop introspection rule: PerformCheck resets a flag for each member and walks a method body,
 * and the VisitConstruct and VisitMethodCall overrides set the flag. A hit is reported with
 * SendMessage(true). UsingPageBlobAchievement registers the rule type with the injected FxCop
 * analyzer. When analysis finishes, it unlocks if any message for its cookie carries true.
 */
using System;
using System.Linq;
using System.ComponentModel.Composition;
using Coding4Fun.VSAchievements.Core;
using Microsoft.FxCop.Sdk;
using Coding4Fun.VSAchievements.FxCopAchievements;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    public class UsingPageBlobRule : FxCopAchievementIntrospectionRule
    {
        /// <summary>
        /// A per-member flag: PerformCheck clears it before each walk, so a hit in one member does
        /// not carry into the next.
        /// </summary>
        bool found;

        public UsingPageBlobRule()
            : base("UsingPageBlobRule", RuleHelper.RulesXmlResourceId, RuleHelper.RulesXmlAssembly)
        {
        }

        public override void VisitConstruct(Construct construct)
        {

            MemberBinding mb = construct.Constructor as MemberBinding;
            if (mb != null && mb.BoundMember != null)
            {
                bool assemblyMatch = mb.BoundMember.DeclaringType.DeclaringModule.ContainingAssembly.Name == "Microsoft.WindowsAzure.StorageClient";
                // IndexOf equal to 0 is a prefix test, so the full name of any CloudPageBlob
                // constructor overload matches, whatever its parameters.
                bool memberNameMatch = mb.BoundMember.FullName.IndexOf("Microsoft.WindowsAzure.StorageClient.CloudPageBlob.#ctor(") == 0;

                if (assemblyMatch && memberNameMatch)
                {
                    found = true;
                }
            }

            // Calling the base continues the walk into the construct's operands, so nested
            // constructions and calls are still seen.
            base.VisitConstruct(construct);
        }

        public override void VisitMethodCall(MethodCall call)
        {
            MemberBinding mb = call.Callee as MemberBinding;
            if (mb != null && mb.BoundMember != null)
            {
                // Matches on the assembly name and the exact full name of the called member's
                // declaring type.
                bool assemblyMatch = (mb.BoundMember.DeclaringType.DeclaringModule.ContainingAssembly.Name == "Microsoft.WindowsAzure.StorageClient");
                bool typeNameMatch = mb.BoundMember.DeclaringType.FullName == "Microsoft.WindowsAzure.StorageClient.CloudPageBlob";

                if (assemblyMatch && typeNameMatch)
                {
                    found = true;
                }
            }

            base.VisitMethodCall(call);
        }

        protected override void PerformCheck(Member member)
        {
            found = false;

            if (member is Method)
                VisitStatements(((Method)member).Body.Statements);

            if (found)
                SendMessage(true);
        }
    }

    [ExportAchievement("UsingPageBlobAchievement", Constants.AchievementsXmlResourceId)]
    public class UsingPageBlobAchievement
        : IAchievementController, IDisposable
    {
        public const string AchievementId = "0203D7FE-B36C-4B79-A580-5FE5E58C4C55";

        private IFxCopAnalyzer fxcop;
        private IAchievementServiceClient manager;
        private IRegistrationCookie ruleCookie;

        [ImportingConstructor]
        public UsingPageBlobAchievement(IFxCopAnalyzer fxcop, IAchievementServiceClient manager)
        {
            this.fxcop = fxcop;
            this.manager = manager;
        }

        void IAchievementController.Initialize()
        {
            // ruleCookie stays null until Initialize runs, and both the handler and Dispose use
            // it.
            ruleCookie = fxcop.RegisterRule(typeof(UsingPageBlobRule));
            fxcop.AnalysisFinished += new Action<IFxCopAnalyzerContext>(fxcop_AnalysisFinished);
        }

        private void fxcop_AnalysisFinished(IFxCopAnalyzerContext obj)
        {
            var results = obj.GetMessage(ruleCookie);
            // Messages whose Data is not a boolean are ignored, and a single true is enough to
            // unlock.
            if (results.Any(m => (m.Data is bool) && (bool)m.Data))
            {
                manager.Unlock(this);
            }
        }

        void IDisposable.Dispose()
        {
            fxcop.AnalysisFinished -= new Action<IFxCopAnalyzerContext>(fxcop_AnalysisFinished);
            fxcop.RemoveRule(ruleCookie);
        }
    }
}
