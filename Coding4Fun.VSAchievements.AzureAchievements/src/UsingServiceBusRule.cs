/*
 * FxCop rule that sends true for each method whose body calls any member of ServiceBusEnvironment
 * from the Microsoft.ServiceBus assembly. PerformCheck clears the found flag and walks the
 * method's statements. VisitMethodCall sets the flag on a match, and afterwards the flag decides
 * whether a message is sent.
 */
using Coding4Fun.VSAchievements.Core;
using Coding4Fun.VSAchievements.FxCopAchievements;
using Microsoft.FxCop.Sdk;
using System;

namespace Coding4Fun.VSAchievements.AzureAchievements
{
    public class UsingServiceBusRule : FxCopAchievementIntrospectionRule
    {
        private Boolean found;

        public UsingServiceBusRule()
            : base("UsingServiceBusRule", "Coding4Fun.VSAchievements.AzureAchievements.Rules.xml", RuleHelper.RulesXmlAssembly)
        { }

        public override void VisitMethodCall(MethodCall call)
        {
            if (call.Callee is MemberBinding)
            {
                // The type test above means this cast always succeeds.
                var mb = call.Callee as MemberBinding;

                // Calls with no bound member are skipped, but the walk still continues below.
                if (mb.BoundMember != null)
                {
                    var isServiceBusEnv =
                        mb.BoundMember.DeclaringType.DeclaringModule.ContainingAssembly.Name ==
                            "Microsoft.ServiceBus";
                    // The prefix ends with a dot, so any member of the type matches, such as
                    // "Microsoft.ServiceBus.ServiceBusEnvironment.CreateServiceUri(...)".
                    var usingServiceBusEnv =
                        mb.BoundMember.FullName.IndexOf("Microsoft.ServiceBus.ServiceBusEnvironment.") ==
                        0;

                    if (isServiceBusEnv && usingServiceBusEnv)
                        found = true;
                }
            }

            // The base call continues the walk into the callee and operands, so nested calls are
            // also checked.
            base.VisitMethodCall(call);
        }

        protected override void PerformCheck(Member member)
        {
            // Cleared per member, so a hit is reported only for the method that contains it.
            found = false;
            if (member is Method)
                VisitStatements(((Method)member).Body.Statements);
            if (found)
                SendMessage(true);
        }
    }
}
