// Stand-in for FxCop 10's FxCopSdk.dll: an assembly read into the introspection model with
// Mono.Cecil, with its types, their members and the calls and constructions in method bodies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Microsoft.FxCop.Sdk
{
    public class AssemblyNode : ModuleNode
    {
        internal AssemblyNode(string name) : base(NodeType.Assembly, name)
        {
            ContainingAssembly = this;
        }

        /// <summary>
        /// Reads the assembly; the types it references are looked for in its folder and in the
        /// given folders.
        /// </summary>
        public static AssemblyNode GetAssembly(string path, params string[] searchDirectories)
        {
            return new ModelReader(path, searchDirectories).Read();
        }
    }

    internal class ModelReader
    {
        private readonly DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
        private readonly ModuleDefinition module;
        private readonly Dictionary<string, AssemblyNode> assemblies = new Dictionary<string, AssemblyNode>();
        private readonly Dictionary<string, TypeNode> types = new Dictionary<string, TypeNode>();
        private readonly Dictionary<string, Member> members = new Dictionary<string, Member>();

        internal ModelReader(string path, IEnumerable<string> searchDirectories)
        {
            path = Path.GetFullPath(path);
            resolver.AddSearchDirectory(Path.GetDirectoryName(path));
            foreach (var directory in searchDirectories)
            {
                resolver.AddSearchDirectory(directory);
            }
            var parameters = new ReaderParameters { AssemblyResolver = resolver };
            if (File.Exists(Path.ChangeExtension(path, ".pdb")))
            {
                parameters.ReadSymbols = true;
                parameters.SymbolReaderProvider = new DefaultSymbolReaderProvider(false);
            }
            module = ModuleDefinition.ReadModule(path, parameters);
        }

        internal AssemblyNode Read()
        {
            var assembly = GetAssembly(module.Assembly.Name.Name);
            foreach (var type in module.GetTypes().Where(t => t.Name != "<Module>"))
            {
                assembly.Types.Add(GetType(type));
            }
            return assembly;
        }

        private AssemblyNode GetAssembly(string name)
        {
            AssemblyNode assembly;
            if (!assemblies.TryGetValue(name, out assembly))
            {
                assembly = new AssemblyNode(name);
                assemblies.Add(name, assembly);
            }
            return assembly;
        }

        private static string AssemblyNameOf(TypeReference reference)
        {
            var scope = reference.Scope;
            var moduleScope = scope as ModuleDefinition;
            return moduleScope != null ? moduleScope.Assembly.Name.Name : ((AssemblyNameReference)scope).Name;
        }

        private static string FullNameOf(TypeReference reference)
        {
            return reference.FullName.Replace('/', '+');
        }

        private TypeDefinition Resolve(TypeReference reference)
        {
            try
            {
                return reference.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }

        /// <summary>
        /// One node per type; a type whose assembly cannot be found keeps the name and the
        /// assembly that the reference gives, as a class.
        /// </summary>
        private TypeNode GetType(TypeReference reference)
        {
            // Generic instances are collapsed onto their generic definition, so List<int> and
            // List<string> share one node; FxCop gives each instantiation its own type node.
            if (reference is GenericInstanceType)
            {
                reference = reference.GetElementType();
            }
            var definition = reference as TypeDefinition ?? Resolve(reference);
            var assemblyName = definition != null ? definition.Module.Assembly.Name.Name : AssemblyNameOf(reference);
            var key = assemblyName + "|" + FullNameOf(reference);
            TypeNode node;
            if (types.TryGetValue(key, out node))
            {
                return node;
            }

            node = CreateTypeNode(definition);
            types.Add(key, node);
            var outermost = reference;
            while (outermost.DeclaringType != null)
            {
                outermost = outermost.DeclaringType;
            }
            node.Name = new Identifier(reference.Name);
            node.Namespace = new Identifier(outermost.Namespace);
            node.FullName = FullNameOf(reference);
            node.DeclaringModule = GetAssembly(assemblyName);
            if (reference.DeclaringType != null)
            {
                node.DeclaringType = GetType(reference.DeclaringType);
            }

            var classNode = node as ClassNode;
            if (classNode != null && definition != null && definition.BaseType != null)
            {
                var baseType = definition.BaseType;
                classNode.baseClass = new Lazy<ClassNode>(() => GetType(baseType) as ClassNode);
            }
            if (definition != null && definition.Module == module)
            {
                AddMembers(node, definition);
            }
            return node;
        }

        private static TypeNode CreateTypeNode(TypeDefinition definition)
        {
            if (definition == null)
            {
                return new ClassNode();
            }
            if (definition.IsEnum)
            {
                return new EnumNode();
            }
            if (definition.IsInterface)
            {
                return new TypeNode(NodeType.Interface);
            }
            if (definition.IsValueType)
            {
                return new TypeNode(NodeType.Struct);
            }
            if (definition.BaseType != null && definition.BaseType.FullName == "System.MulticastDelegate")
            {
                return new TypeNode(NodeType.DelegateNode);
            }
            return new ClassNode();
        }

        private void AddMembers(TypeNode node, TypeDefinition definition)
        {
            foreach (var field in definition.Fields)
            {
                node.Members.Add(new Field
                {
                    DeclaringType = node,
                    Name = new Identifier(field.Name),
                    FullName = node.FullName + "." + field.Name,
                    IsStatic = field.IsStatic
                });
            }
            foreach (var method in definition.Methods)
            {
                node.Members.Add(GetMethod(method));
            }
        }

        private Method GetMethod(MethodReference reference)
        {
            var key = reference.FullName;
            Member member;
            if (members.TryGetValue(key, out member))
            {
                return (Method)member;
            }

            // Reading a type of this module for the first time adds its methods, this one too.
            var declaringType = GetType(reference.DeclaringType);
            if (members.TryGetValue(key, out member))
            {
                return (Method)member;
            }
            var name = reference.Name.Replace('.', '#');
            var method = new Method
            {
                DeclaringType = declaringType,
                Name = new Identifier(name),
                FullName = string.Format("{0}.{1}({2})", declaringType.FullName, name, string.Join(",", reference.Parameters.Select(p => FullNameOf(p.ParameterType)))),
                IsStatic = !reference.HasThis
            };
            members.Add(key, method);

            var definition = reference as MethodDefinition;
            if (definition != null && definition.HasBody)
            {
                method.Definition = definition;
                AddStatements(method, definition.Body);
            }
            return method;
        }

        /// <summary>
        /// Each call and each construction, in IL order.
        /// </summary>
        private void AddStatements(Method method, MethodBody body)
        {
            foreach (var instruction in body.Instructions)
            {
                var callee = instruction.Operand as MethodReference;
                if (callee == null)
                {
                    continue;
                }
                if (instruction.OpCode.Code == Code.Call || instruction.OpCode.Code == Code.Callvirt)
                {
                    method.Body.Statements.Add(new ExpressionStatement(new MethodCall(new MemberBinding(GetMethod(Bind(callee))))));
                }
                else if (instruction.OpCode.Code == Code.Newobj)
                {
                    method.Body.Statements.Add(new ExpressionStatement(new Construct(new MemberBinding(GetMethod(Bind(callee))))));
                }
            }
        }

        /// <summary>
        /// A method of this module is bound to its definition, so it is the same node as the member.
        /// </summary>
        private static MethodReference Bind(MethodReference reference)
        {
            // Generic method instances are likewise reduced to their generic method, so each
            // instantiation binds to the same Method node rather than to a specialized one as in
            // FxCop.
            if (reference is GenericInstanceMethod)
            {
                reference = reference.GetElementMethod();
            }
            return reference.DeclaringType.Scope is ModuleDefinition ? (reference.Resolve() ?? reference) : reference;
        }
    }
}
