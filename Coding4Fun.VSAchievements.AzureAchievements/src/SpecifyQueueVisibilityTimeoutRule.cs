/*
 * FxCop rule that sends true for each method whose body calls the CloudQueueClient.Timeout setter
 * from the Microsoft.WindowsAzure.StorageClient assembly. PerformCheck clears the found flag and
 * walks the method's statements. During that walk, VisitMethodCall sets the flag on a match, and
 * afterwards the flag decides whether a message is sent.
 */
using System;
using Microsoft.FxCop.Sdk;
using Coding4Fun.VSAchievements.Core;
using Coding4Fun.VSAchievements.FxCopAchievements;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    public class SpecifyQueueVisibilityTimeoutRule : FxCopAchievementIntrospectionRule
    {
        private bool found;

        /// <summary>
        /// The rule's name and resource are passed to the base, which reads rule data from
        /// RuleHelper.RulesXmlAssembly.
        /// </summary>
        public SpecifyQueueVisibilityTimeoutRule()
			: base("SpecifyQueueVisibilityTimeoutRule", "Coding4Fun.VSAchievements.AzureAchievements.Rules.xml", RuleHelper.RulesXmlAssembly)
		{}
		
		protected override void PerformCheck(Member member)
        {
            // Cleared per member, so a hit in one method is not reported again for the next.
            found = false;
            // Members other than methods are not walked, so found stays false and nothing is sent.
            if (member is Method)
                VisitStatements(((Method)member).Body.Statements);
            if (found)
                SendMessage(true);
        }

        public override void VisitMethodCall(MethodCall call)
        {
            var mb = call.Callee as MemberBinding;

            if (mb != null)
            {
                bool isStorageClient =
                    mb.BoundMember.DeclaringType.DeclaringModule.ContainingAssembly.Name ==
                    "Microsoft.WindowsAzure.StorageClient";
                // The full name must start with the setter's name at position 0, so any text after
                // it still matches.
                bool isQueueTimeout =
                    mb.BoundMember.FullName.IndexOf("Microsoft.WindowsAzure.StorageClient.CloudQueueClient.set_Timeout") == 0;

                if (isStorageClient && isQueueTimeout)
                    found = true;
            }
            // Calling the base keeps the walk going into the callee and operands, so nested calls
            // are checked too.
            base.VisitMethodCall(call);
        }
    }
}
