using System.Linq;
using Coding4Fun.VSAchievements.FxCopAchievements;
using Microsoft.FxCop.Sdk;

namespace Coding4Fun.VSAchievements.FxCopAchievementRules
{
    /// <summary>
    /// Rule to find enums with more than 30 values
    /// </summary>
    public class MoreThan30EnumFieldsRule : FxCopAchievementIntrospectionRule
    {
        /// <summary>
        /// Constructs an instance of this class
        /// </summary>
        public MoreThan30EnumFieldsRule() : base("MoreThan30EnumFieldsRule", "Coding4Fun.VSAchievements.FxCopAchievementRules.Rules.xml", RuleHelper.RulesXmlAssembly)
        {
        }

        /// <summary>
        /// Sends true for an enum type with more than 30 values.
        /// </summary>
        protected override void PerformCheck(TypeNode type)
        {
            if (type.NodeType == NodeType.EnumNode)
            {
                // The values are the static fields; the instance field value__ holds the value.
                var count = type.Members.OfType<Field>().Count(f => f.IsStatic);

                if (count > 30)
                {
                    SendMessage(true);
                }
            }
        }
    }
}
