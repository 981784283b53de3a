/*
 * Loads, queries and rewrites a project description file. Load reads it line by line, evaluates
 * #if/#ifdef/#ifndef/#elif/#else/#endif against a macro table, and records #define and #undef
 * lines, key = value settings and world, client and map blocks. It turns #include lines and map
 * entries into CraftFile objects through AddIncludedFile. Failures set LoadError and return false
 * instead of throwing, so each step that can fail is followed by a LoadError check. Save writes
 * names, defines, settings and the file list back in a layout Load can read again, while AddFile,
 * RemoveFile and the lookups edit or query Files in between.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace codelanguage
{
    /// <summary>
    /// Load clears Files, Defines, Undefs, PreprocessorDirectives and Settings before parsing, but
    /// Version, AppType, Icon, IconState, MaxX/MaxY/MaxZ and TickLag keep earlier values unless the
    /// file sets them again.
    /// </summary>
    public class CraftEnvironment
    {
        /// <summary>
        /// One entry per open #if-style directive. ParentActive is whether the enclosing region was
        /// active when the directive opened, BranchTaken is whether any branch of this chain has
        /// already matched, and ElseSeen blocks a second #else or a later #elif.
        /// </summary>
        private sealed class ConditionalFrame(bool parentActive)
        {
            public bool ParentActive { get; } = parentActive;
            public bool BranchTaken { get; set; }
            public bool Active { get; set; }
            public bool ElseSeen { get; set; }
        }

        public string DmePath { get; set; }
        public string Name { get; set; } = "";
        public string ProjectPath { get; set; } = "";
        public List<string> Defines { get; set; } = new List<string>();
        public List<string> Undefs { get; set; } = new List<string>();
        public List<string> PreprocessorDirectives { get; } = new List<string>();
        public List<CraftFile> Files { get; set; } = new List<CraftFile>();
        public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();
        public string Version { get; set; }
        public string AppType { get; set; }
        public string Icon { get; set; }
        public string IconState { get; set; }
        public int? MaxX { get; set; }
        public int? MaxY { get; set; }
        public int? MaxZ { get; set; }
        public double? TickLag { get; set; }
        /// <summary>
        /// Null after a successful Load; otherwise the message from the first failure, including
        /// failures raised inside ProcessBlock and AddIncludedFile.
        /// </summary>
        public string LoadError { get; private set; }

        public CraftEnvironment(string name, string path)
        {
            Name = name;
            ProjectPath = path;
            // The default project file sits in the given folder and is named after the project
            // with a .cpe extension; Load(string) later overwrites all three values from the path
            // it is given.
            DmePath = Path.Combine(path, name + ".cpe");
        }

        public bool Load(string dmePath)
        {
            LoadError = null;
            try
            {
                DmePath = dmePath;
                // ProjectPath is the base that AddIncludedFile and GetRelativePath resolve
                // against, so it must be set before any include is processed.
                ProjectPath = Path.GetDirectoryName(dmePath) ?? "";
                Name = Path.GetFileNameWithoutExtension(dmePath);
                
                // Clear existing state
                Files.Clear();
                Defines.Clear();
                Undefs.Clear();
                PreprocessorDirectives.Clear();
                Settings.Clear();
                
                if (!File.Exists(dmePath))
                {
                    LoadError = "Project file does not exist: " + dmePath;
                    return false;
                }
                
                string[] lines = File.ReadAllLines(dmePath);
                List<string> currentBlock = new List<string>();
                string currentBlockType = null;

                // Ordinal keys make macro names case-sensitive. Three version macros are
                // predefined so that #ifdef and #if tests on them work before the file defines
                // anything.
                Dictionary<string, string> macroContext = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["DM_VERSION"] = "516",
                    ["BYOND_VERSION"] = "516",
                    ["BYOND_BUILD"] = "1688"
                };

                Stack<ConditionalFrame> conditionalStack = new Stack<ConditionalFrame>();
                // True when lines at the current nesting level should be processed. Directives
                // that open, switch or close a conditional are always handled, even inside an
                // inactive region, so nesting stays balanced.
                bool isCurrentlyActive = true;

                foreach (string rawLine in lines)
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("//"))
                        continue;

                    // Each directive needs its trailing space, so a bare "#ifdef" with no name
                    // falls through to the later checks.
                    if (line.StartsWith("#ifdef ", StringComparison.Ordinal) || line.StartsWith("#ifndef ", StringComparison.Ordinal) || line.StartsWith("#if ", StringComparison.Ordinal))
                    {
                        bool parentActive = isCurrentlyActive;
                        bool condition;
                        if (line.StartsWith("#ifdef ", StringComparison.Ordinal))
                        {
                            condition = macroContext.ContainsKey(line[7..].Trim());
                        }
                        else if (line.StartsWith("#ifndef ", StringComparison.Ordinal))
                        {
                            condition = !macroContext.ContainsKey(line[8..].Trim());
                        }
                        else
                        {
                            condition = Preprocessor.EvaluateConditionalExpression(line[4..], macroContext);
                        }

                        // A branch is active only if its parent is active too. With an inactive
                        // parent, Active stays false whatever the condition is, but BranchTaken
                        // still records the result.
                        var frame = new ConditionalFrame(parentActive)
                        {
                            BranchTaken = condition,
                            Active = parentActive && condition
                        };
                        conditionalStack.Push(frame);
                        isCurrentlyActive = frame.Active;
                        continue;
                    }

                    if (line.StartsWith("#elif ", StringComparison.Ordinal))
                    {
                        // An #elif after #else of the same chain is rejected, just as an #elif
                        // with no open #if is.
                        if (conditionalStack.Count == 0 || conditionalStack.Peek().ElseSeen)
                        {
                            LoadError = "Unexpected #elif in project file '" + dmePath + "'.";
                            return false;
                        }

                        var frame = conditionalStack.Peek();
                        // Once a branch has matched, later #elif expressions are not evaluated.
                        // Trace for "#if A" false, "#elif B" true, "#else": after #if,
                        // BranchTaken=false and Active=false; the #elif sets both true when the
                        // parent is active; #else then gets Active = parent && !true = false.
                        bool elifCondition = !frame.BranchTaken && Preprocessor.EvaluateConditionalExpression(line[6..], macroContext);
                        frame.Active = frame.ParentActive && elifCondition;
                        frame.BranchTaken |= elifCondition;
                        isCurrentlyActive = frame.Active;
                        continue;
                    }

                    if (line.Equals("#else", StringComparison.Ordinal))
                    {
                        if (conditionalStack.Count == 0 || conditionalStack.Peek().ElseSeen)
                        {
                            LoadError = "Unexpected or duplicate #else in project file '" + dmePath + "'.";
                            return false;
                        }

                        var frame = conditionalStack.Peek();
                        frame.ElseSeen = true;
                        // #else is active only when no earlier branch matched. BranchTaken is then
                        // forced true, which has no further effect because ElseSeen blocks any
                        // later #elif.
                        frame.Active = frame.ParentActive && !frame.BranchTaken;
                        frame.BranchTaken = true;
                        isCurrentlyActive = frame.Active;
                        continue;
                    }

                    if (line.Equals("#endif", StringComparison.Ordinal))
                    {
                        if (conditionalStack.Count == 0)
                        {
                            LoadError = "Unexpected #endif in project file '" + dmePath + "'.";
                            return false;
                        }

                        // Popping restores the activity of the enclosing level, which the frame
                        // captured when it was pushed.
                        isCurrentlyActive = conditionalStack.Pop().ParentActive;
                        continue;
                    }

                    // Everything below, including defines, settings, blocks and includes, is
                    // skipped inside inactive conditional regions.
                    if (!isCurrentlyActive)
                        continue;

                    // #define
                    if (line.StartsWith("#define "))
                    {
                        // Defines keeps the text after "#define " so Save can write it back, and
                        // PreprocessorDirectives keeps the full directive.
                        string defineContent = line["#define ".Length..].Trim();
                        Defines.Add(defineContent);
                        PreprocessorDirectives.Add("#define " + defineContent);

                        // The first word is the macro name and the rest is its value. "#define FOO
                        // 2" maps FOO to "2", and "#define BAR" maps BAR to "1", so later #ifdef
                        // and #if lines can see them.
                        var parts = defineContent.Split([' ', '\t'], 2, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length > 0)
                        {
                            macroContext[parts[0]] = parts.Length > 1 ? parts[1] : "1";
                        }
                        continue;
                    }

                    // #undef
                    if (line.StartsWith("#undef "))
                    {
                        string undefContent = line["#undef ".Length..].Trim();
                        Undefs.Add(undefContent);
                        PreprocessorDirectives.Add("#undef " + undefContent);

                        var parts = undefContent.Split([' ', '\t'], 2, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length > 0)
                        {
                            // Removing the name makes later #ifdef tests fail and #ifndef tests
                            // succeed; a name that was never defined is ignored.
                            macroContext.Remove(parts[0]);
                        }
                        continue;
                    }

                    // Block start
                    if (line.Contains('{'))
                    {
                        // The block type is whatever precedes the first '{', so "world {" gives
                        // "world". Any text after the brace on that line is discarded, and block
                        // lines are collected from the following lines.
                        int braceIdx = line.IndexOf('{');
                        currentBlockType = line[..braceIdx].Trim();
                        continue;
                    }

                    // Block end
                    if (line.Contains('}'))
                    {
                        // Empty blocks are not passed to ProcessBlock. Clearing the type
                        // afterwards is what ends block mode, so lines after the '}' are parsed as
                        // top-level lines again.
                        if (currentBlockType != null && currentBlock.Count > 0)
                        {
                            ProcessBlock(currentBlockType, currentBlock);
                            if (LoadError != null)
                                return false;
                        }
                        currentBlockType = null;
                        currentBlock.Clear();
                        continue;
                    }

                    // Inside block
                    if (currentBlockType != null)
                    {
                        // Surrounding quotes are removed from each block line, so a map entry
                        // written as "maps/a.cpm" becomes a bare relative path.
                        currentBlock.Add(line.Trim('"', '\''));
                        continue;
                    }

                    // Global settings
                    if (line.Contains('=') && !line.Contains("#include"))
                    {
                        int eqIdx = line.IndexOf('=');
                        string key = line[..eqIdx].Trim();
                        string val = line[(eqIdx + 1)..].Trim().Trim('"', '\'');
                        
                        if (!string.IsNullOrEmpty(key) && !key.StartsWith("#"))
                        {
                            // The Settings dictionary uses the default case-sensitive comparer,
                            // but the five well-known keys are also copied into properties with a
                            // case-insensitive match, and the last assignment in the file wins.
                            Settings[key] = val;
                            if (key.Equals("name", StringComparison.OrdinalIgnoreCase)) Name = val;
                            else if (key.Equals("version", StringComparison.OrdinalIgnoreCase)) Version = val;
                            else if (key.Equals("apptype", StringComparison.OrdinalIgnoreCase)) AppType = val;
                            else if (key.Equals("icon", StringComparison.OrdinalIgnoreCase)) Icon = val;
                            else if (key.Equals("icon_state", StringComparison.OrdinalIgnoreCase)) IconState = val;
                            continue;
                        }
                    }

                    // Direct file includes
                    if (line.StartsWith("#include"))
                    {
                        string includePart = line["#include".Length..].Trim();
                        // Both <path> and "path" forms are accepted. For example, #include
                        // <code/a.cp> and #include "code/a.cp" both yield code/a.cp.
                        if (includePart.StartsWith("<") && includePart.EndsWith(">"))
                        {
                            includePart = includePart[1..^1].Trim();
                        }
                        else
                        {
                            includePart = includePart.Trim().Trim('"', '\'');
                        }

                        if (!string.IsNullOrWhiteSpace(includePart))
                        {
                            AddIncludedFile(includePart);
                            if (LoadError != null)
                                return false;
                        }
                    }
                }

                // Any frame still on the stack at end of file means an #if was never closed, and
                // this makes the whole load fail.
                if (conditionalStack.Count > 0)
                {
                    LoadError = "Missing #endif in project file '" + dmePath + "'.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions thrown while reading the file or parsing its lines end up here. The
                // state already cleared or partly filled by this call is left as it is.
                LoadError = "Could not read project file '" + dmePath + "': " + ex.Message;
                return false;
            }
        }

        public bool Load()
        {
            // Without a stored path this returns false and leaves LoadError unchanged.
            if (string.IsNullOrEmpty(DmePath))
                return false;
            return Load(DmePath);
        }

        public CraftFile GetFile(string fileName)
        {
            // Matches on file name only, ignoring case and folder, and returns the first such file
            // in include order, or null if none matches.
            return Files.FirstOrDefault(f => Path.GetFileName(f.Path).Equals(fileName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Block types are compared case-insensitively; any type other than map, world or client is
        /// ignored without setting an error.
        /// </summary>
        private void ProcessBlock(string blockType, List<string> lines)
        {
            if (blockType.Equals("map", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string l in lines)
                {
                    // Each map line is treated as a relative path. An error from AddIncludedFile
                    // does not stop this loop, and Load checks LoadError once the block has been
                    // processed.
                    AddIncludedFile(l);
                }
            }
            else if (blockType.Equals("world", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string l in lines)
                {
                    string trLine = l.Trim();
                    if (trLine.Contains('='))
                    {
                        int eqIdx = trLine.IndexOf('=');
                        string key = trLine[..eqIdx].Trim();
                        string val = trLine[(eqIdx + 1)..].Trim().Trim('"', '\'');
                        if (!string.IsNullOrEmpty(key))
                        {
                            // World keys go into Settings without a prefix. Only maxx, maxy and
                            // maxz parsed as integers, and tick_lag parsed as a double, also fill
                            // the typed properties; a value that fails to parse stays in Settings
                            // only.
                            Settings[key] = val;
                            if (int.TryParse(val, out int intVal))
                            {
                                if (key.Equals("maxx", StringComparison.OrdinalIgnoreCase)) MaxX = intVal;
                                else if (key.Equals("maxy", StringComparison.OrdinalIgnoreCase)) MaxY = intVal;
                                else if (key.Equals("maxz", StringComparison.OrdinalIgnoreCase)) MaxZ = intVal;
                            }
                            // double.TryParse uses the current culture here, so the expected
                            // decimal separator depends on the machine running the load.
                            if (key.Equals("tick_lag", StringComparison.OrdinalIgnoreCase) && double.TryParse(val, out double tl))
                            {
                                TickLag = tl;
                            }
                        }
                    }
                }
            }
            else if (blockType.Equals("client", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string l in lines)
                {
                    string trLine = l.Trim();
                    if (trLine.Contains('='))
                    {
                        int eqIdx = trLine.IndexOf('=');
                        string key = trLine[..eqIdx].Trim();
                        string val = trLine[(eqIdx + 1)..].Trim().Trim('"', '\'');
                        if (!string.IsNullOrEmpty(key))
                        {
                            // The "client." prefix keeps client keys apart from globals in the
                            // shared Settings dictionary, and Save relies on that prefix to write
                            // them back inside a client block.
                            Settings["client." + key] = val;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides which unprefixed Settings keys Save places inside the world block; every other
        /// world key is written back as a top-level setting.
        /// </summary>
        private static bool IsWorldBlockKey(string key)
        {
            return key.Equals("maxx", StringComparison.OrdinalIgnoreCase)
                || key.Equals("maxy", StringComparison.OrdinalIgnoreCase)
                || key.Equals("maxz", StringComparison.OrdinalIgnoreCase)
                || key.Equals("tick_lag", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reports problems through LoadError instead of returning a value. Paths are resolved
        /// against ProjectPath, so the project path must already be set.
        /// </summary>
        private void AddIncludedFile(string relativePath)
        {
            string fullPath;
            if (string.IsNullOrWhiteSpace(relativePath))
                return;

            try
            {
                fullPath = Path.GetFullPath(Path.Combine(ProjectPath, relativePath));
            }
            catch (Exception ex)
            {
                LoadError = $"Invalid included path '{relativePath}' in '{DmePath}': {ex.Message}";
                return;
            }

            if (!File.Exists(fullPath))
            {
                LoadError = $"Included project file '{relativePath}' was not found (referenced by '{DmePath}').";
                return;
            }
            
            // Two includes that resolve to the same full path, compared without regard to case,
            // produce only one entry in Files.
            if (Files.Any(f => Path.GetFullPath(f.Path).Equals(fullPath, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            string ext = Path.GetExtension(fullPath).ToLower();
            // The extension, lower-cased, picks the file type. A file with any other extension is
            // skipped without an error even though it exists.
            CraftFile file = ext switch
            {
                ".cp" or ".cc" or ".dm" or ".craft" => new CraftCodeFile(fullPath),
                ".cicon" or ".cpi" => new CraftIconFile(fullPath),
                ".cpm" or ".dmm" or ".cmap" => new CraftMapFile(fullPath),
                ".cskin" or ".cpf" or ".dmf" or ".dmsk" => new CraftTextFile(fullPath),
                _ => null
            };

            if (file != null)
            {
                // Each file is loaded as soon as it is included, before it is added to Files.
                file.Load();
                Files.Add(file);
            }
        }

        public bool Save()
        {
            try
            {
                if (string.IsNullOrEmpty(DmePath))
                    return false;

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Load ignores this line, because it has no '=' and is not an #include.
                sb.AppendLine("#pragma once");
                sb.AppendLine();

                // PROJECT_NAME and PROJECT_VERSION are written from the properties, and a reload
                // then reads them back as ordinary defines.
                if (!string.IsNullOrEmpty(Name))
                    sb.AppendLine($"#define PROJECT_NAME \"{Name}\"");
                if (!string.IsNullOrEmpty(Version))
                    sb.AppendLine($"#define PROJECT_VERSION \"{Version}\"");
                sb.AppendLine();

                foreach (string def in Defines)
                {
                    // Written above; a loaded project lists them among its defines too.
                    if ((def.StartsWith("PROJECT_NAME ") && !string.IsNullOrEmpty(Name)) || (def.StartsWith("PROJECT_VERSION ") && !string.IsNullOrEmpty(Version)))
                        continue;
                    sb.AppendLine($"#define {def}");
                }
                foreach (string undef in Undefs)
                {
                    sb.AppendLine($"#undef {undef}");
                }
                sb.AppendLine();

                // Settings are written in key order and every value is wrapped in double quotes,
                // which Load strips again when it reads the file back.
                foreach (var kvp in Settings.OrderBy(k => k.Key))
                {
                    if (IsWorldBlockKey(kvp.Key) || kvp.Key.StartsWith("client.", StringComparison.Ordinal))
                        continue;
                    sb.AppendLine($"{kvp.Key} = \"{kvp.Value}\"");
                }
                sb.AppendLine();

                var worldSettings = Settings.Where(k => IsWorldBlockKey(k.Key)).OrderBy(k => k.Key).ToList();
                if (worldSettings.Count > 0)
                {
                    sb.AppendLine("world {");
                    foreach (var kvp in worldSettings)
                        sb.AppendLine($"    {kvp.Key} = \"{kvp.Value}\"");
                    sb.AppendLine("}");
                    sb.AppendLine();
                }

                var clientSettings = Settings.Where(k => k.Key.StartsWith("client.", StringComparison.Ordinal)).OrderBy(k => k.Key).ToList();
                if (clientSettings.Count > 0)
                {
                    sb.AppendLine("client {");
                    foreach (var kvp in clientSettings)
                        sb.AppendLine($"    {kvp.Key["client.".Length..]} = \"{kvp.Value}\"");
                    sb.AppendLine("}");
                    sb.AppendLine();
                }

                foreach (var file in Files)
                {
                    // Files under ProjectPath are written relative to it; any other file keeps its
                    // full path.
                    string relativePath = GetRelativePath(file.Path);
                    sb.AppendLine($"#include \"{relativePath}\"");
                }

                File.WriteAllText(DmePath, sb.ToString());
                return true;
            }
            catch
            {
                // Any exception during writing turns into false with no message; LoadError is not
                // updated by Save.
                return false;
            }
        }

        public string GetRelativePath(string fullPath)
        {
            // The prefix test ignores case, and the separators left after the cut are trimmed. For
            // a project path C:\p, C:\p\code\a.cp becomes code\a.cp.
            if (fullPath.StartsWith(ProjectPath, StringComparison.OrdinalIgnoreCase))
            {
                return fullPath[ProjectPath.Length..].TrimStart('\\', '/');
            }
            return fullPath;
        }

        public CraftFile GetFileByPath(string fullPath)
        {
            // The stored path is normalised with GetFullPath, but the argument is compared as
            // given, so callers should pass a full path.
            return Files.FirstOrDefault(f => Path.GetFullPath(f.Path).Equals(fullPath, StringComparison.OrdinalIgnoreCase));
        }

        public bool RemoveFile(string path)
        {
            var file = GetFileByPath(path);
            if (file == null)
                return false;

            // Only the in-memory list changes; the file on disk stays, and the project file drops
            // the entry on the next Save.
            Files.Remove(file);
            return true;
        }

        public void AddFile(string path)
        {
            // A missing file, a duplicate or an unsupported extension is ignored silently. Unlike
            // AddIncludedFile, this sets no LoadError and uses the path as given.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return;

            if (GetFileByPath(path) != null)
                return;

            string ext = Path.GetExtension(path).ToLower();
            CraftFile file = ext switch
            {
                ".cp" or ".cc" or ".dm" or ".craft" => new CraftCodeFile(path),
                ".cicon" or ".cpi" => new CraftIconFile(path),
                ".cpm" or ".dmm" or ".cmap" => new CraftMapFile(path),
                ".cskin" or ".cpf" or ".dmf" or ".dmsk" => new CraftTextFile(path),
                _ => null
            };

            if (file != null)
            {
                file.Load();
                Files.Add(file);
            }
        }
    }

    public abstract class CraftFile
    {
        public string Path { get; set; }
        public string Extension { get; set; }
        public DateTime LastModified { get; set; }

        protected CraftFile(string path)
        {
            Path = path;
            // Path here is this class's own string property, not System.IO.Path. Split always
            // returns at least one element, so "dir/a.cp" gives "cp", without a dot, and a path
            // with no dot yields the whole path.
            Extension = Path.Split('.').LastOrDefault() ?? "";
        }

        public abstract bool Load();
        public abstract bool Save();
    }
}
