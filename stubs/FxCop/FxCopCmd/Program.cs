// Stand-in for FxCop 10's FxCopCmd.exe, which no registry serves. It takes the arguments that
// FxCopManager passes (/gac /f:<assembly> /o:<report> /rs:=<rule set> /directory:<folder>), loads
// the rules that the rule set names (by CheckId) from its RuleHintPaths assemblies, checks every
// type and member of every /f assembly with each rule, and writes the report: one Message per
// problem, carrying the rule's Category, with an Issue whose Name is the resolution's name and
// whose text is the resolution's formatted text. A rule that throws is reported on standard error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.FxCop.Sdk;

namespace FxCopCmd
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var targets = args.Where(a => a.StartsWith("/f:")).Select(a => a.Substring(3)).ToList();
            var report = args.Where(a => a.StartsWith("/o:")).Select(a => a.Substring(3)).Single();
            var ruleSet = XDocument.Load(args.Where(a => a.StartsWith("/rs:=")).Select(a => a.Substring(5)).Single());
            var directories = args.Where(a => a.StartsWith("/directory:")).Select(a => a.Substring(11)).ToArray();

            var messages = new XElement("Messages");
            var rules = LoadRules(ruleSet);
            foreach (var target in targets)
            {
                var assembly = AssemblyNode.GetAssembly(target, directories);
                foreach (var type in assembly.Types)
                {
                    foreach (var rule in rules)
                    {
                        Check(rule, r => r.Check(type), messages);
                        foreach (var member in type.Members)
                        {
                            Check(rule, r => r.Check(member), messages);
                        }
                    }
                }
            }
            new XDocument(new XElement("FxCopReport", new XAttribute("Version", "10.0"), messages)).Save(report);
            return 0;
        }

        /// <summary>
        /// The rules of the hint-path assemblies whose CheckId the rule set names; what those
        /// assemblies need is looked for beside them.
        /// </summary>
        private static List<BaseIntrospectionRule> LoadRules(XDocument ruleSet)
        {
            var checkIds = ruleSet.Descendants("Rule").Select(r => (string)r.Attribute("Id")).ToList();
            var paths = ruleSet.Descendants("RuleHintPaths").Elements("Path").Select(p => p.Value).ToList();
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                var file = paths.Select(p => Path.Combine(Path.GetDirectoryName(p), new AssemblyName(e.Name).Name + ".dll")).FirstOrDefault(File.Exists);
                return file == null ? null : Assembly.LoadFrom(file);
            };

            var rules = new List<BaseIntrospectionRule>();
            foreach (var path in paths)
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(path).GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                foreach (var type in types.Where(t => !t.IsAbstract && typeof(BaseIntrospectionRule).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null))
                {
                    var rule = (BaseIntrospectionRule)Activator.CreateInstance(type);
                    if (checkIds.Contains(rule.CheckId))
                    {
                        rules.Add(rule);
                    }
                }
            }
            return rules;
        }

        private static void Check(BaseIntrospectionRule rule, Func<BaseIntrospectionRule, ProblemCollection> check, XElement messages)
        {
            rule.Problems.Clear();
            try
            {
                foreach (var problem in check(rule) ?? new ProblemCollection())
                {
                    messages.Add(new XElement("Message",
                        new XAttribute("TypeName", rule.Name),
                        new XAttribute("CheckId", rule.CheckId),
                        new XAttribute("Category", rule.Category),
                        new XElement("Issue", new XAttribute("Name", problem.Resolution.Name), problem.Resolution.ToString())));
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("FxCopCmd: the rule {0} failed: {1}", rule.Name, ex);
            }
        }
    }
}
