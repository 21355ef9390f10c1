using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text.RegularExpressions;
using Coding4Fun.VSAchievements.Core;
using Coding4Fun.VSAchievements.FxCopAchievements;
using Microsoft.FxCop.Sdk;

namespace Coding4Fun.VSAchievements.FxCopAchievementRules
{
    /// <summary>
    /// MoreThan30EnumFieldsAchievement is an Achievement. WOW!
    /// </summary>
    /// <remarks>
    /// We use MEF to manage our achievements. In addition to the <see cref="ExportAchievementAttribute" /> 
    /// attribute, we need a constructor that takes two arguments: an <see cref="IFxCopAnalyzer" /> instance, 
    /// and an <see cref="IAchievementServiceClient" /> instance. These will be cached and saved for later use.
    /// The instances you're injected will always be the same across all Achievements.
    /// </remarks>
    [ExportAchievement("MoreThan30EnumFieldsAchievement", "Coding4Fun.VSAchievements.FxCopAchievementRules.Achievements.xml")]
    public class MoreThan30EnumFieldsAchievement : IAchievementController, IDisposable
    {
        /// <summary>
        /// A guid representing this achievement.
        /// </summary>
        /// <remarks>
        /// This const value will be referenced in the xml that describes a respective achievement, allowing 
        /// Visual Studio to find your achievement within its compiled DLL.
        /// </remarks>
        public const string AchievementId = "6B7165BC-E4E5-4444-A5F5-DDA5BEBC73DC";

        private IFxCopAnalyzer fxcop;
        private IAchievementServiceClient manager;
        private IRegistrationCookie ruleCookie;

        /// <summary>
        /// Constructs an instance of this class
        /// </summary>
        /// <param name="fxcop">An analyzer instance</param>
        /// <param name="manager">An achievement manager instance</param>
        [ImportingConstructor]
        public MoreThan30EnumFieldsAchievement(IFxCopAnalyzer fxcop, IAchievementServiceClient manager)
        {
            this.fxcop = fxcop;
            this.manager = manager;
        }

        /// <summary>
        /// Register a rule, hook up message handling
        /// </summary>
        void IAchievementController.Initialize()
        {
            // The cookie must be stored before subscribing, because the handler reads it to fetch
            // this rule's messages.
            this.ruleCookie = fxcop.RegisterRule(typeof(MoreThan30EnumFieldsRule));
            fxcop.AnalysisFinished += fxcop_AnalysisFinished;
        }

        #region FxCopMessages

        private void fxcop_AnalysisFinished(IFxCopAnalyzerContext obj)
        {
            IEnumerable<FxCopMessage> messages = obj.GetMessage(ruleCookie);

            // Messages with non-bool or false Data are ignored. If there are no messages, nothing
            // is unlocked.
            if (messages.Any(m => m.Data is bool && (bool)m.Data))
            {
                this.manager.Unlock(this);
            }
        }

        /// <summary>
        /// Release allocated resources and remove any hooks
        /// </summary>
        void IDisposable.Dispose()
        {
            // The handler is unsubscribed before the rule is removed, so it cannot query a rule
            // that is no longer registered.
            fxcop.AnalysisFinished -= fxcop_AnalysisFinished;
            fxcop.RemoveRule(ruleCookie);
        }

        #endregion
    }

    /// <summary>
    /// Rule to count the inheritance levels of classes
    /// </summary>
    public abstract class CountClassInheritanceLevelRule : FxCopAchievementIntrospectionRule
    {
        private readonly ConcurrentDictionary<ClassNode, int> countedILClassNodes;
        private readonly int minimumInheritanceLevelCount;

        /// <summary>
        /// Constructs an instance of this class
        /// </summary>
        protected CountClassInheritanceLevelRule(string ruleName, int minimumInheritanceLevelCount) : base(ruleName, "Coding4Fun.VSAchievements.FxCopAchievementRules.Rules.xml", RuleHelper.RulesXmlAssembly)
        {
            this.minimumInheritanceLevelCount = minimumInheritanceLevelCount;
            this.countedILClassNodes = new ConcurrentDictionary<ClassNode, int>();
        }

        /// <summary>
        /// Perform the rule's logic. If a message should be emitted by the FxCop host, 
        /// call <see cref="FxCopAchievementIntrospectionRule.SendMessage" />
        /// </summary>
        protected override void PerformCheck(TypeNode type)
        {
            // Structs, interfaces, enums and delegates are skipped. Only class nodes have a
            // BaseClass to walk.
            if (type.NodeType == NodeType.Class)
            {
                var node = (ClassNode) type;
                int count = CountInheritanceLevel(node);

                // The threshold is inclusive, so a depth exactly equal to the minimum already
                // sends a message.
                if (count >= this.minimumInheritanceLevelCount)
                {
                    // The achievement controllers unlock only on a message whose Data is the boxed
                    // value true, so this must stay a bool.
                    SendMessage(true);
                }
            }
        }

        private int CountInheritanceLevel(ClassNode classNode)
        {
            // Any base class whose namespace is "System" or starts with "System" followed by a
            // non-word character, such as "System.Windows.Forms", ends the chain at depth 0. A
            // namespace like "SystemTools" does not match and is counted as user-defined.
            if (Regex.IsMatch(classNode.BaseClass.Namespace.Name, "^System(?=$|\\W)"))
            {
                countedILClassNodes[classNode] = 0;
                return 0;
            }

            // A base class's depth is kept in the cache across calls on this rule instance, so a
            // shared base is worked out only once.
            if (countedILClassNodes.ContainsKey(classNode.BaseClass))
            {
                return countedILClassNodes[classNode.BaseClass] + 1;
            }

            // The count is the number of user-defined ancestors. For example, A derives from
            // System.Object and gets 0, B : A gets 1, and C : B gets 2.
            var count = CountInheritanceLevel(classNode.BaseClass) + 1;
            countedILClassNodes[classNode] = count;

            return count;
        }
    }

    /// <summary>
    /// CountClassInheritanceLevelAchievement is an <see cref="IAchievementController" /> implementation that 
    /// gets triggered when a class is encountered that has a user defined base class with an
    /// inheritance hierarchy that is greater or equal to ten.
    /// </summary>
    [ExportAchievement("CountClassInheritanceLevelAchievement", "Coding4Fun.VSAchievements.FxCopAchievementRules.Achievements.xml")]
    public class CountClassInheritanceLevelAchievement : IAchievementController, IDisposable
    {
        /// <summary>
        /// A guid representing this achievement.
        /// </summary>
        /// <remarks>
        /// This const value will be referenced in the xml that describes a respective achievement, allowing 
        /// Visual Studio to find your achievement within its compiled DLL.
        /// </remarks>
        public const string AchievementId = "0ADD4EC5-0335-4436-ABA0-D697357D14A4";

        private readonly IFxCopAnalyzer fxcop;
        private readonly IAchievementServiceClient manager;
        private IRegistrationCookie ruleCookie;

        /// <summary>
        /// Constructs an instance of this class
        /// </summary>
        /// <param name="fxcop">An analyzer instance</param>
        /// <param name="manager">An achievement manager instance</param>
        [ImportingConstructor]
        public CountClassInheritanceLevelAchievement(IFxCopAnalyzer fxcop, IAchievementServiceClient manager)
        {
            this.fxcop = fxcop;
            this.manager = manager;
        }

        void IAchievementController.Initialize()
        {
            this.ruleCookie = fxcop.RegisterRule(typeof(MoreThan10ClassInheritanceLevelRule));
            fxcop.AnalysisFinished += OnFxcopAnalysisFinished;
        }

        private void OnFxcopAnalysisFinished(IFxCopAnalyzerContext obj)
        {
            IEnumerable<FxCopMessage> messages = obj.GetMessage(ruleCookie);

            if (messages.Any(m => m.Data is bool && (bool) m.Data))
            {
                this.manager.Unlock(this);
            }
        }

        void IDisposable.Dispose()
        {
            fxcop.AnalysisFinished -= OnFxcopAnalysisFinished;
            fxcop.RemoveRule(ruleCookie);
        }
    }

    public class MoreThan10ClassInheritanceLevelRule : CountClassInheritanceLevelRule
    {
        /// <summary>
        /// A threshold of 10 means a class needs ten user-defined ancestor classes above it.
        /// </summary>
        public MoreThan10ClassInheritanceLevelRule() : base("MoreThan10ClassInheritanceLevelRule", 10)
        {
        }
    }
}
