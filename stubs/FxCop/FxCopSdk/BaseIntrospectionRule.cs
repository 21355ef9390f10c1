// Stand-in for FxCop 10's FxCopSdk.dll: the base of an introspection rule, its metadata read from
// the rule assembly's embedded Rules.xml, the visitor over method bodies, and its problems.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Microsoft.FxCop.Sdk
{
    public abstract class BaseIntrospectionRule
    {
        /// <summary>
        /// Reads CheckId and Category of the Rule whose TypeName is the given name from the
        /// resource (with or without its ".xml").
        /// </summary>
        protected BaseIntrospectionRule(string name, string resourceName, Assembly resourceAssembly)
        {
            Name = name;
            Problems = new ProblemCollection();

            using (var stream = resourceAssembly.GetManifestResourceStream(resourceName) ?? resourceAssembly.GetManifestResourceStream(resourceName + ".xml"))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("The rule resource " + resourceName + " is not in " + resourceAssembly.FullName);
                }
                // Only CheckId and Category are read here; FxCop's rule also takes its friendly
                // name, description and resolution texts from the same Rules.xml entry.
                var rule = XDocument.Load(stream).Root.Elements("Rule").FirstOrDefault(r => (string)r.Attribute("TypeName") == name);
                if (rule == null)
                {
                    throw new InvalidOperationException("The rule " + name + " is not in " + resourceName);
                }
                CheckId = (string)rule.Attribute("CheckId");
                Category = (string)rule.Attribute("Category");
            }
        }

        public string Name { get; private set; }

        public string CheckId { get; private set; }

        public string Category { get; private set; }

        public ProblemCollection Problems { get; private set; }

        public virtual ProblemCollection Check(Member member)
        {
            return null;
        }

        public virtual ProblemCollection Check(ModuleNode module)
        {
            return null;
        }

        public virtual ProblemCollection Check(Parameter parameter)
        {
            return null;
        }

        public virtual ProblemCollection Check(Resource resource)
        {
            return null;
        }

        public virtual ProblemCollection Check(string namespaceName, TypeNodeCollection types)
        {
            return null;
        }

        public virtual ProblemCollection Check(TypeNode type)
        {
            return null;
        }

        public virtual void VisitStatements(StatementCollection statements)
        {
            // Only ExpressionStatement and Block are descended into here, and only calls and
            // constructions reach the visit methods; FxCop's visitor walks every statement and
            // expression kind and their operands.
            foreach (var statement in statements)
            {
                var expressionStatement = statement as ExpressionStatement;
                if (expressionStatement != null)
                {
                    VisitExpression(expressionStatement.Expression);
                }
                var block = statement as Block;
                if (block != null)
                {
                    VisitStatements(block.Statements);
                }
            }
        }

        public virtual void VisitExpression(Node expression)
        {
            if (expression is MethodCall)
            {
                VisitMethodCall((MethodCall)expression);
            }
            else if (expression is Construct)
            {
                VisitConstruct((Construct)expression);
            }
        }

        public virtual void VisitMethodCall(MethodCall call)
        {
        }

        public virtual void VisitConstruct(Construct construct)
        {
        }
    }

    public class Problem
    {
        public Problem(Resolution resolution)
        {
            Resolution = resolution;
        }

        public Resolution Resolution { get; private set; }
    }

    public class Resolution
    {
        private readonly string templateString;
        private readonly string[] items;

        public Resolution(string name, string templateString, params string[] items)
        {
            Name = name;
            this.templateString = templateString;
            this.items = items;
        }

        public string Name { get; private set; }

        /// <summary>
        /// The template with its items filled in.
        /// </summary>
        public override string ToString()
        {
            return items.Length == 0 ? templateString : string.Format(templateString, items);
        }
    }

    public class ProblemCollection : Collection<Problem>
    {
    }
}
