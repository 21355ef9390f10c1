// Stand-in for FxCop 10's FxCopSdk.dll (Microsoft.FxCop.Sdk), which no registry serves: the
// introspection model of an assembly, its types and members, that the rules read.
using System;
using System.Collections.ObjectModel;

namespace Microsoft.FxCop.Sdk
{
    /// <summary>
    /// Only the kinds this model builds are listed, so the numeric values differ from those of
    /// FxCop's much larger NodeType enum.
    /// </summary>
    public enum NodeType
    {
        Assembly,
        Module,
        Class,
        Struct,
        Interface,
        EnumNode,
        DelegateNode,
        Field,
        Method,
        Parameter,
        Block,
        ExpressionStatement,
        MemberBinding,
        Call,
        Construct
    }

    public abstract class Node
    {
        protected Node(NodeType nodeType)
        {
            NodeType = nodeType;
        }

        public NodeType NodeType { get; private set; }
    }

    public class Identifier
    {
        public Identifier(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }

    public class ModuleNode : Node
    {
        internal ModuleNode(NodeType nodeType, string name) : base(nodeType)
        {
            Name = name;
            Types = new TypeNodeCollection();
        }

        /// <summary>
        /// The simple name of the assembly.
        /// </summary>
        public string Name { get; private set; }

        public AssemblyNode ContainingAssembly { get; internal set; }

        public TypeNodeCollection Types { get; private set; }
    }

    public abstract class Member : Node
    {
        protected Member(NodeType nodeType) : base(nodeType)
        {
        }

        public TypeNode DeclaringType { get; internal set; }

        public Identifier Name { get; internal set; }

        /// <summary>
        /// In FxCop's form: Namespace.Type.Member(ParameterType,...) for methods, "#ctor" for
        /// constructors and "+" between nested types.
        /// </summary>
        public string FullName { get; internal set; }

        public bool IsStatic { get; internal set; }

        public override string ToString()
        {
            return FullName;
        }
    }

    public class TypeNode : Member
    {
        internal TypeNode(NodeType nodeType) : base(nodeType)
        {
            Members = new MemberCollection();
        }

        public ModuleNode DeclaringModule { get; internal set; }

        public Identifier Namespace { get; internal set; }

        public MemberCollection Members { get; private set; }
    }

    public class ClassNode : TypeNode
    {
        internal Lazy<ClassNode> baseClass = new Lazy<ClassNode>(() => null);

        internal ClassNode() : base(NodeType.Class)
        {
        }

        /// <summary>
        /// Null for System.Object and for a base class that cannot be found.
        /// </summary>
        public ClassNode BaseClass
        {
            get { return baseClass.Value; }
        }
    }

    public class EnumNode : TypeNode
    {
        internal EnumNode() : base(NodeType.EnumNode)
        {
        }
    }

    public class Field : Member
    {
        internal Field() : base(NodeType.Field)
        {
        }
    }

    public class Method : Member
    {
        internal Method() : base(NodeType.Method)
        {
            Body = new Block();
        }

        public Block Body { get; private set; }

        internal Mono.Cecil.MethodDefinition Definition { get; set; }
    }

    public class Parameter : Node
    {
        internal Parameter() : base(NodeType.Parameter)
        {
        }
    }

    public class Resource
    {
        public string Name { get; internal set; }
    }

    public class TypeNodeCollection : Collection<TypeNode>
    {
    }

    public class MemberCollection : Collection<Member>
    {
    }
}
