/*
 * Reads a .dme project file into two de-duplicated lists: the values of its FILE_DIR defines and
 * its include paths, both normalized to forward slashes with any leading "./" removed. Include
 * paths stay relative to the project file's folder, and Resolve, MakeRelative and Contains convert
 * between those and absolute paths. AddInclude extends the in-memory list and calls Save, which
 * rewrites the file by dropping every existing #include line and writing the list back out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace codelanguage
{
    /// <summary>
    /// Parsed representation of a classic BYOND/BSE .dme project file.
    /// Preserves directory declarations while treating include entries as the
    /// editable project membership list.
    /// </summary>
    public sealed class DmeProject
    {
        private readonly List<string> _directories = new List<string>();
        private readonly List<string> _includes = new List<string>();

        private DmeProject(string filePath)
        {
            FilePath = Path.GetFullPath(filePath);
            // Falls back to "." when GetDirectoryName returns null, as it does for a filesystem
            // root.
            RootDirectory = Path.GetDirectoryName(FilePath) ?? ".";
        }

        public string FilePath { get; }
        public string RootDirectory { get; }
        public IReadOnlyList<string> Directories => _directories;
        public IReadOnlyList<string> Includes => _includes;
        public bool HasIncludes => _includes.Count > 0;

        public static DmeProject Load(string filePath)
        {
            DmeProject project = new DmeProject(filePath);
            // A missing file yields an empty project with HasIncludes false, and a later Save
            // creates the file.
            if (!File.Exists(project.FilePath))
                return project;

            foreach (string raw in File.ReadLines(project.FilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("//", StringComparison.Ordinal))
                    continue;

                if (line.StartsWith("#define", StringComparison.Ordinal))
                {
                    string rest = line["#define".Length..].Trim();
                    if (!rest.StartsWith("FILE_DIR", StringComparison.Ordinal))
                        continue;
                    // For example, #define FILE_DIR "icons\mobs" becomes "icons/mobs".
                    string value = Normalize(rest["FILE_DIR".Length..].Trim().Trim('"', '\''));
                    // The duplicate check is case-sensitive here, while Contains matches includes
                    // case-insensitively.
                    if (value.Length > 0 && !project._directories.Contains(value))
                        project._directories.Add(value);
                    continue;
                }

                if (line.StartsWith("#include", StringComparison.Ordinal))
                {
                    // For example, #include <./code\mob.dm> is stored as "code/mob.dm".
                    string include = Normalize(line["#include".Length..].Trim()
                        .Trim('"', '\'', '<', '>'));
                    if (include.Length > 0 && !project._includes.Contains(include))
                        project._includes.Add(include);
                }
            }

            return project;
        }

        public IReadOnlyList<string> GetCompileOrder()
        {
            // Keeps the include order from the file, followed by any entries added through
            // AddInclude.
            return _includes.Select(Resolve).ToList();
        }

        public IReadOnlyList<string> GetMissingFiles()
        {
            return GetCompileOrder().Where(path => !File.Exists(path)).ToList();
        }

        public string Resolve(string relative)
        {
            return Path.GetFullPath(Path.Combine(RootDirectory, relative.Replace('/', Path.DirectorySeparatorChar)));
        }

        public string MakeRelative(string fullPath)
        {
            // A file outside RootDirectory gets a path starting with "../".
            return Path.GetRelativePath(RootDirectory, fullPath)
                .Replace(Path.DirectorySeparatorChar, '/');
        }

        public bool Contains(string fullPath)
        {
            string relative = MakeRelative(fullPath);
            // Because the comparison ignores case, "Code/Mob.dm" matches an existing "code/mob.dm"
            // entry.
            return _includes.Any(include =>
                string.Equals(include, relative, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Adds a document to .dme membership and writes the project file.
        /// </summary>
        public bool AddInclude(string fullPath)
        {
            // A file that is already included returns true without rewriting the project file.
            if (Contains(fullPath))
                return true;
            _includes.Add(MakeRelative(fullPath));
            return Save();
        }

        public bool Save()
        {
            var lines = new List<string>();
            bool replaced = false;
            if (File.Exists(FilePath))
            {
                foreach (string raw in File.ReadLines(FilePath))
                {
                    string line = raw.Trim();
                    // Include lines are dropped wherever they appear, while defines, comments and
                    // other lines keep their positions.
                    if (line.StartsWith("#include", StringComparison.Ordinal))
                        continue;
                    if (string.Equals(line, "// END_INCLUDE", StringComparison.OrdinalIgnoreCase))
                    {
                        // The current list goes directly above the END_INCLUDE marker, and the
                        // marker line itself is kept.
                        foreach (string include in _includes)
                            lines.Add($"#include \"{include}\"");
                        replaced = true;
                    }
                    lines.Add(raw);
                }
            }

            if (!replaced)
            {
                // A blank separator line is added only when the last line is not already blank.
                if (lines.Count > 0 && lines[^1].Trim().Length > 0)
                    lines.Add(string.Empty);
                foreach (string include in _includes)
                    lines.Add($"#include \"{include}\"");
            }

            // Only happens when the file does not exist and there are no includes, so no empty
            // file is created.
            if (lines.Count == 0)
                return true;
            File.WriteAllLines(FilePath, lines);
            return true;
        }

        private static string Normalize(string value)
        {
            // Backslashes are converted first, so ".\code\a.dm" and "././code/a.dm" both become
            // "code/a.dm".
            string result = value.Replace('\\', '/').Trim();
            while (result.StartsWith("./", StringComparison.Ordinal))
                result = result[2..];
            return result;
        }
    }
}
