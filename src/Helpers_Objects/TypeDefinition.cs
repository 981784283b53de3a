/*
 * Holds one type's definition: its path, its parent's path, and name-keyed default values,
 * initializer expressions, constant and read-only variable names, procs and verbs.
 */
using System;
using System.Collections.Generic;

namespace codelanguage
{
    public class TypeDefinition
    {
        public string Path { get; set; }         // "/mob"
        public string ParentPath { get; set; }   // "/atom" | null
        public Dictionary<string, CraftValue> DefaultVars { get; } = new();
        public HashSet<string> Constants { get; } = new();
        /// <summary>
        /// Read-only names match regardless of case, while the other collections here compare names
        /// case-sensitively.
        /// </summary>
        public HashSet<string> ReadOnlyVars { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, ProcStmt> Procs { get; } = new();
        public Dictionary<string, ProcStmt>? Verbs { get; } = new();
        public Dictionary<string, Expr> DefaultInits { get; } = new();

        public TypeDefinition(string path, string? parentPath = null)
        {
            Path = path;
            ParentPath = parentPath;
        }
    }
}
