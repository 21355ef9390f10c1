// Stand-in for FxCop 10's FxCopSdk.dll: the statements and expressions of a method body. There
// is no Expression base type here, since MethodLocExtension also imports System.Linq.Expressions.
using System.Collections.ObjectModel;

namespace Microsoft.FxCop.Sdk
{
    public abstract class Statement : Node
    {
        protected Statement(NodeType nodeType) : base(nodeType)
        {
        }
    }

    public class Block : Statement
    {
        internal Block() : base(NodeType.Block)
        {
            Statements = new StatementCollection();
        }

        public StatementCollection Statements { get; private set; }
    }

    public class ExpressionStatement : Statement
    {
        internal ExpressionStatement(Node expression) : base(NodeType.ExpressionStatement)
        {
            Expression = expression;
        }

        public Node Expression { get; private set; }
    }

    public class MemberBinding : Node
    {
        internal MemberBinding(Member boundMember) : base(NodeType.MemberBinding)
        {
            BoundMember = boundMember;
        }

        public Member BoundMember { get; private set; }
    }

    /// <summary>
    /// MethodCall and Construct hold only their target here; FxCop's versions also carry the
    /// operands of the call, which this model never fills in.
    /// </summary>
    public class MethodCall : Node
    {
        internal MethodCall(Node callee) : base(NodeType.Call)
        {
            Callee = callee;
        }

        public Node Callee { get; private set; }
    }

    public class Construct : Node
    {
        internal Construct(Node constructor) : base(NodeType.Construct)
        {
            Constructor = constructor;
        }

        public Node Constructor { get; private set; }
    }

    public class StatementCollection : Collection<Statement>
    {
    }
}
