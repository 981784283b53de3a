/*
 * Checks a parsed program in two passes and returns the errors as a list instead of throwing. The
 * first pass collects every declared type path, from class names and proc owner types, along with
 * each parent prefix. The second walks the tree with a Scope per function: the top-level
 * statements, each proc and each lambda get their own, so loop depth and labels never leak between
 * them. Child nodes are found by reflection over node properties, cached per node type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace codelanguage
{
    /// <summary>
    /// Checks a parsed program before it runs (the errors the IDE explains): unknown parent types and unknown
    /// types in <c>new</c>, procs defined twice in one scope, duplicate parameters, break/continue outside of a
    /// loop, and goto statements whose target label does not exist in their proc.
    /// </summary>
    public static class SemanticAnalyzer
    {
        /// <summary>
        /// Per-function state: loop nesting depth, the labels seen, and goto target tokens that are
        /// checked once the whole function has been walked.
        /// </summary>
        private sealed class Scope
        {
            public int Loops;
            public readonly HashSet<string> Labels = new HashSet<string>(StringComparer.Ordinal);
            public readonly List<Token> Gotos = new List<Token>();
        }

        /// <summary>
        /// Static and shared by every call, hence the lock in Children.
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfo[]> ChildProperties = new Dictionary<Type, PropertyInfo[]>();

        public static List<ParseError> Analyze(List<Stmt> statements)
        {
            var errors = new List<ParseError>();
            // Holds each declared path and its ancestors, so "/mob/player" also makes "/mob"
            // known; comparison is case-sensitive.
            var declared = new HashSet<string>(StringComparer.Ordinal);
            // Keys are owner and proc name joined by a newline, so the same name under two owners
            // does not clash.
            var procs = new HashSet<string>(StringComparer.Ordinal);
            foreach (var node in Descendants(statements))
            {
                if (node is ClassStmt cls) AddWithPrefixes(declared, cls.Name.Value);
                else if (node is ProcStmt proc && !string.IsNullOrEmpty(proc.OwnerType)) AddWithPrefixes(declared, proc.OwnerType);
            }
            // A path is known if the program declares it or the TypeRegistry lists it as built-in.
            bool Known(string path) => declared.Contains(path) || TypeRegistry.IsBuiltinType(path);
            void Error(string message, Token? at) => errors.Add(new ParseError(message, at?.Line ?? 0, at?.Column ?? 0));

            void Walk(object node, Scope scope)
            {
                switch (node)
                {
                    // A case whose when clause fails lets the following cases be tried; any case
                    // that breaks still walks the node's children below.
                    case ClassStmt cls when cls.Parent != null && !Known(cls.Parent.Value):
                        Error($"Unknown parent type '{cls.Parent.Value}' for '{cls.Name.Value}'.", cls.Name);
                        break;
                    // Procs and lambdas return after WalkFunction so their bodies are walked once,
                    // in their own scope, not again in the outer one.
                    case ProcStmt proc:
                        var owner = string.IsNullOrEmpty(proc.OwnerType) ? "global scope" : proc.OwnerType;
                        // Override procs are neither recorded nor checked, so an override never
                        // counts as a duplicate.
                        if (!proc.IsOverride && !procs.Add(owner + "\n" + proc.Name.Value))
                            Error($"Proc '{proc.Name.Value}' is already defined in {owner}.", proc.Name);
                        var parameters = new HashSet<string>(StringComparer.Ordinal);
                        // Add returns false for a repeated name, so parameters (a, b, a) report
                        // only the third.
                        foreach (var parameter in proc.Parameters.Where(p => !parameters.Add(p.Value)))
                            Error($"Duplicate parameter '{parameter.Value}' in proc '{proc.Name.Value}'.", parameter);
                        WalkFunction(proc);
                        return;
                    case LambdaExpr lambda:
                        WalkFunction(lambda);
                        return;
                    // Only paths beginning with "/" are checked; any other type path passes.
                    case NewExpr created when created.TypePath.StartsWith("/") && !Known(created.TypePath):
                        Error($"Unknown type '{created.TypePath}'.", created.Token);
                        break;
                    case BreakStmt or ContinueStmt when scope.Loops == 0:
                        Error($"'{(node is BreakStmt ? "break" : "continue")}' is used outside of a loop.", ((Stmt)node).Token);
                        break;
                    case LabelStmt label:
                        scope.Labels.Add(label.Name.Value);
                        break;
                    case GotoStmt jump:
                        scope.Gotos.Add(jump.Label);
                        break;
                }
                // Switch counts as a loop here, so a break inside a switch is accepted.
                bool loop = node is WhileStmt or ForStmt or ForInStmt or ForInKeyValueStmt or DoWhileStmt or SwitchStmt;
                if (loop) scope.Loops++;
                foreach (var child in Children(node)) Walk(child, scope);
                if (loop) scope.Loops--;
            }

            // A proc or lambda body is its own scope for loops and labels.
            void WalkFunction(object function)
            {
                var scope = new Scope();
                foreach (var child in Children(function)) Walk(child, scope);
                // Checking after the full walk lets a goto jump forward to a label defined later
                // in the same proc.
                foreach (var jump in scope.Gotos.Where(g => !scope.Labels.Contains(g.Value)))
                    Error($"Missing goto target '{jump.Value}': no such label in this proc.", jump);
            }

            // Top-level statements are walked as their own function, so a break there outside a
            // loop is reported and top-level gotos need top-level labels.
            WalkFunction(new BlockStmt(statements));
            return errors;
        }

        private static void AddWithPrefixes(HashSet<string> paths, string path)
        {
            // Trims one segment per step: "/mob/player" adds itself and "/mob", then stops at the
            // empty string; with no slash left, Math.Max turns -1 into 0, which also ends the
            // loop.
            for (var p = path; !string.IsNullOrEmpty(p) && p != "/"; p = p.Substring(0, Math.Max(0, p.LastIndexOf('/'))))
                paths.Add(p);
        }

        private static IEnumerable<object> Descendants(object node)
        {
            // A list is enumerated directly; any other node gives its children through Children.
            foreach (var child in node is IEnumerable list ? list.Cast<object>() : Children(node))
            {
                yield return child;
                foreach (var grandchild in Descendants(child)) yield return grandchild;
            }
        }

        /// <summary>The statements, expressions and case clauses a node holds, read from its properties.</summary>
        private static IEnumerable<object> Children(object node)
        {
            PropertyInfo[] properties;
            lock (ChildProperties)
            {
                var type = node.GetType();
                if (!ChildProperties.TryGetValue(type, out properties))
                    ChildProperties[type] = properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                        .Where(p => p.GetIndexParameters().Length == 0 && (IsNode(p.PropertyType)
                            || p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(List<>) && IsNode(p.PropertyType.GetGenericArguments()[0])))
                        .ToArray();
            }
            foreach (var property in properties)
            {
                var value = property.GetValue(node);
                // Null properties and null list items are skipped, so optional parts such as an
                // absent else branch are simply missing.
                if (value is IEnumerable items)
                {
                    foreach (var item in items)
                        if (item != null) yield return item;
                }
                else if (value != null) yield return value;
            }
        }

        /// <summary>
        /// CaseClause counts as a node so switch case bodies are reached.
        /// </summary>
        private static bool IsNode(Type type) =>
            typeof(Stmt).IsAssignableFrom(type) || typeof(Expr).IsAssignableFrom(type) || type == typeof(CaseClause);
    }
}
