/*
 * Turns DM source text into one expanded text, line by line: it joins backslash-continued lines,
 * tracks conditional blocks on parallel stacks, and expands object-like and function-like macros
 * outside string literals and inside the [ ] parts of double-quoted strings. Included files are
 * processed by child Preprocessor instances that share one PreprocessorContext, so macros, include
 * tracking and warnings flow between parent and child in both directions. Included map files are
 * instead turned into generated object-creation statements. Next to the output, a line map holds
 * one (file, line) entry per output line, merged from children, so MapLine can translate a
 * position in the expanded text back to its source. Process clears and rebuilds that map, so
 * LineMap and MapLine only hold data after Process has run.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace codelanguage;

/// <summary>
/// DM Preprocessor that handles #define, #undef, #include, #ifdef, #ifndef, #if, #elif, #else, #endif.
/// This is a simplified preprocessor suitable for IDE use without the full DreamMaker toolchain.
/// </summary>
public class Preprocessor
{
    /// <summary>
    /// State shared by a root preprocessor and every child it creates for includes: a #define
    /// inside an included file stays visible to the includer afterwards, and include tracking
    /// covers the whole include tree.
    /// </summary>
    internal sealed class PreprocessorContext
    {
        /// <summary>
        /// Object-like macros, mapping name to replacement text. Ordinal comparison makes names
        /// case sensitive. A #undef removes a name from both this table and ParamMacros.
        /// </summary>
        public Dictionary<string, string> Macros { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Function-like macros, mapping name to parameter names and body text. A #define with no
        /// parameters inside its parentheses stores an empty parameter list.
        /// </summary>
        public Dictionary<string, (List<string> Params, string Body)> ParamMacros { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Full paths of every file included so far, compared ignoring case. A path found here is
        /// skipped on a later include unless AllowMultipleIncludes is set.
        /// </summary>
        public HashSet<string> Included { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Full paths of the files still being processed along the current include chain. An
        /// include of a path already here is a cycle. The include step adds the path before
        /// processing the child and removes it in a finally block.
        /// </summary>
        public HashSet<string> Stack { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Warnings { get; } = new();
        public string ProjectRoot { get; }
        public Func<string, string?>? FileReader { get; }
        public bool AllowMultipleIncludes { get; set; } = false;
        /// <summary>
        /// Name of the first file whose Preprocessor was built on this context. Only a file with
        /// this name gets __MAIN__ defined as 1.
        /// </summary>
        public string? RootFileName { get; set; }

        public PreprocessorContext(string projectRoot, Func<string, string?>? fileReader)
        {
            ProjectRoot = projectRoot;
            FileReader = fileReader;
            Macros["DM_VERSION"] = "516";
            Macros["BYOND_VERSION"] = "516";
            Macros["BYOND_BUILD"] = "1688";
            Macros["DM_MATH"] = "accurate";
            Macros["DM_SYNTAX"] = "DM";
        }
    }

    private readonly string _source;
    private readonly string _baseDir;
    private readonly string _fileName;
    private readonly PreprocessorContext _context;
    
    /// <summary>
    /// One entry per output line, at the same index: the source file and its 1-based line.
    /// AddOutput and AddIncluded fill it in step with the output list.
    /// </summary>
    private readonly List<(string File, int Line)> _lineMap = new();
    public IReadOnlyList<(string File, int Line)> LineMap => _lineMap;

    /// <summary>
    /// Takes a 1-based output line. Lines past the end continue counting from the last entry: with
    /// 10 entries, the last being (a.dm, 40), MapLine(12) gives (a.dm, 42). Zero or negative input
    /// on a non-empty map gives the last entry unchanged. An empty map gives this file and the line
    /// clamped to at least 1.
    /// </summary>
    public (string File, int Line) MapLine(int processedLine)
    {
        if (processedLine >= 1 && processedLine <= _lineMap.Count) return _lineMap[processedLine - 1];
        if (_lineMap.Count > 0)
        {
            var last = _lineMap[^1];
            return (last.File, last.Line + Math.Max(0, processedLine - _lineMap.Count));
        }
        return (_fileName, Math.Max(1, processedLine));
    }

    public List<string> Warnings => _context.Warnings;
    public bool AllowsMultipleIncludes => _context.AllowMultipleIncludes;

    /// <summary>
    /// Builds a fresh context. Every path in includeChain is seeded into both Stack and Included,
    /// so including any of them again is reported as circular. The default file name "main.dm" also
    /// becomes RootFileName.
    /// </summary>
    public Preprocessor(
        string source,
        string baseDir,
        string? fileName = null,
        HashSet<string>? includeChain = null,
        Func<string, string?>? fileReader = null)
        : this(
            source,
            baseDir,
            fileName ?? "main.dm",
            CreateContext(baseDir, includeChain, fileReader))
    {
    }

    /// <summary>
    /// Used directly for included files with the parent's context. The ??= keeps the first file's
    /// name as the root, so children never replace it.
    /// </summary>
    private Preprocessor(string source, string baseDir, string fileName, PreprocessorContext context)
    {
        _source = source;
        _baseDir = baseDir;
        _fileName = fileName;
        _context = context;
        _context.RootFileName ??= fileName;
    }

    private static PreprocessorContext CreateContext(
        string baseDir,
        HashSet<string>? includeChain,
        Func<string, string?>? fileReader)
    {
        // The project root is the full path of baseDir, or of the current directory when baseDir
        // is blank. Every include must resolve beneath it.
        var projectRoot = Path.GetFullPath(string.IsNullOrWhiteSpace(baseDir)
            ? Directory.GetCurrentDirectory()
            : baseDir);
        var context = new PreprocessorContext(projectRoot, fileReader);
        if (includeChain != null)
        {
            foreach (var path in includeChain)
            {
                context.Stack.Add(path);
                context.Included.Add(path);
            }
        }
        return context;
    }

    /// <summary>
    /// Compares ignoring case. The trailing separator stops a sibling folder from matching by
    /// prefix: with root C:\proj, the path C:\project2\x.dm fails because it does not start with
    /// C:\proj\.
    /// </summary>
    private bool IsWithinProject(string fullPath)
    {
        var root = _context.ProjectRoot;
        if (string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase)) return true;
        var rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Evaluates a conditional expression against the given macros.</summary>
    internal static bool EvaluateConditionalExpression(
        string expr,
        IReadOnlyDictionary<string, string> macros)
    {
        // Copies the macros into a Dictionary because EvaluateConditional takes concrete
        // dictionaries. The parameterized table is empty, so defined() only sees the macros passed
        // in.
        var dict = macros.ToDictionary(
            static pair => pair.Key,
            static pair => pair.Value,
            StringComparer.Ordinal);
        return EvaluateConditional(expr, dict, new(StringComparer.Ordinal));
    }

    /// <summary>
    /// Processes a DM source file, expanding macros and handling directives.
    /// </summary>
    public string Process()
    {
        // Clearing the map first keeps a second call from appending to the first call's entries.
        _lineMap.Clear();
        // Splits on \n only and strips a trailing \r from each piece, so CRLF and LF input give
        // the same lines.
        var lines = _source.Split('\n');
        var rawLines = new List<string>();
        var startLines = new List<int>();
        for (int i = 0; i < lines.Length; i++)
        {
            // startLines holds the first physical line of each logical line, so a diagnostic for a
            // joined line points to the line where it began.
            startLines.Add(i + 1);
            var currentLine = lines[i];
            if (currentLine.EndsWith("\r")) currentLine = currentLine.Substring(0, currentLine.Length - 1);

            if (i == lines.Length - 1 && currentLine.Length == 0) break; // Avoid ghost line on trailing newline

            // A continued line is joined with a single space, and the next line's leading
            // whitespace is dropped: "a \" followed by "   b" becomes "a  b". A backslash on the
            // very last line stays in the text.
            while (currentLine.EndsWith("\\") && i + 1 < lines.Length)
            {
                i++;
                string nextLine = lines[i];
                if (nextLine.EndsWith("\r")) nextLine = nextLine.Substring(0, nextLine.Length - 1);
                currentLine = currentLine.Substring(0, currentLine.Length - 1) + " " + nextLine.TrimStart();
            }
            rawLines.Add(currentLine);
        }
        lines = rawLines.ToArray();

        // These are the shared context tables, so definitions made here persist into and out of
        // included files.
        var output = new List<string>();
        var macros = _context.Macros;
        var paramMacros = _context.ParamMacros;

        // Text holding newlines, such as generated map code, becomes several output lines that all
        // map to the same source line.
        void AddOutput(string text, int sourceLine)
        {
            foreach (string line in text.Split('\n'))
            {
                output.Add(line);
                _lineMap.Add((_fileName, Math.Max(1, sourceLine)));
            }
        }
        // __MAIN__ is removed while the child runs, so the included file does not see it, and
        // restored in finally even when the child throws.
        void AddIncluded(Preprocessor child, int sourceLine)
        {
            bool hasParentMain = macros.TryGetValue("__MAIN__", out string? parentValue);
            if (hasParentMain) macros.Remove("__MAIN__");

            string content;
            try
            {
                content = child.Process();
            }
            finally
            {
                if (hasParentMain) macros["__MAIN__"] = parentValue!;
            }

            // Without this check, splitting the empty output would add one blank line.
            if (content.Length == 0) return;
            var addedLines = content.Split('\n');
            for (int i = 0; i < addedLines.Length; i++)
            {
                output.Add(addedLines[i]);
                // Child output lines beyond the child's own map continue numbering from its last
                // entry. A child with no map entries points back to the #include line.
                if (i < child.LineMap.Count) _lineMap.Add(child.LineMap[i]);
                else if (child.LineMap.Count > 0)
                {
                    var last = child.LineMap[^1];
                    _lineMap.Add((last.File, last.Line + (i - child.LineMap.Count + 1)));
                }
                else
                {
                    _lineMap.Add((_fileName, Math.Max(1, sourceLine)));
                }
            }
        }

        // Only the root file defines __MAIN__. Children reach this line with __MAIN__ already
        // removed by AddIncluded.
        if (string.Equals(_fileName, _context.RootFileName, StringComparison.OrdinalIgnoreCase)) macros["__MAIN__"] = "1";

        // The four stacks are pushed together by #ifdef, #ifndef and #if, and popped together by
        // #endif. A line is dropped when any level is false, not only the innermost, so "#if 0 /
        // #if 1 / text" drops the text.
        var conditionalStack = new Stack<bool>();  // Is current block active?
        var hasElseStack = new Stack<bool>();     // Have we seen an else?
        var anyBranchTakenStack = new Stack<bool>(); // Has an if/elif branch been taken in this block?
        // Holds each open block's starting line, used to report an unclosed block at the end.
        var lineStack = new Stack<int>();
        var compatibilityStack = new Stack<(string Version, string Build, string Math, string Syntax, Dictionary<string, string> Warnings, bool Multiple)>();

        for (int idx = 0; idx < lines.Length; idx++)
        {
            string line = lines[idx];
            string trimmed = line.TrimStart();

            // Handle preprocessor directives
            if (trimmed.StartsWith("#"))
            {
                // "#  define X 1" gives cmd "define" and rest "X 1". Only a space, not a tab,
                // separates the command from the rest.
                var directive = trimmed.Substring(1).Trim();
                int spaceIdx = directive.IndexOf(' ');
                string cmd = spaceIdx >= 0 ? directive.Substring(0, spaceIdx) : directive;
                string rest = spaceIdx >= 0 ? directive.Substring(spaceIdx + 1).Trim() : "";

                switch (cmd)
                {
                    case "define":
                        if (IsConditionallySkipped(conditionalStack)) continue;
                        var rawRest = rest.Trim();
                        // A define is function-like only when the name is directly followed by
                        // "(". "#define F(a,b) a+b" stores F with parameters [a, b] and body
                        // "a+b". "#define X (1)" has a space before "(", so X becomes object-like
                        // with value "(1)". When no ")" follows the "(", nothing is defined.
                        int parenIdx = rawRest.IndexOf('(');
                        bool hasSpace = parenIdx >= 0 && rawRest.Substring(0, parenIdx).IndexOfAny(new[] { ' ', '\t' }) >= 0;
                        if (parenIdx > 0 && !hasSpace)
                        {
                            var name = rawRest.Substring(0, parenIdx).Trim();
                            int endParen = rawRest.IndexOf(')', parenIdx);
                            if (endParen > parenIdx)
                            {
                                var paramStr = rawRest.Substring(parenIdx + 1, endParen - parenIdx - 1);
                                // Empty entries are dropped, so "F()" has zero parameters and
                                // "F(a,)" has one.
                                var p = paramStr.Split(',').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToList();
                                var b = rawRest.Substring(endParen + 1).Trim();
                                paramMacros[name] = (p, b);
                            }
                        }
                        else
                        {
                            // The first token is the name and the rest of the line, trimmed, is
                            // the value. "#define DEBUG" stores an empty value, which still counts
                            // as defined for #ifdef.
                            var define_parts = rest.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                            if (define_parts.Length >= 1)
                            {
                                var name = define_parts[0];
                                var value = rest.Substring(name.Length).Trim();
                                macros[name] = value;
                            }
                        }
                        break;

                    case "undef":
                        if (IsConditionallySkipped(conditionalStack)) continue;
                        var undefParts = rest.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                        if (undefParts.Length == 0) break;
                        string undefName = undefParts[0];
                        macros.Remove(undefName);
                        paramMacros.Remove(undefName);
                        break;

                    // The whole remainder is the name being tested. A name in either table counts
                    // as defined.
                    case "ifdef":
                        conditionalStack.Push(macros.ContainsKey(rest) || paramMacros.ContainsKey(rest));
                        anyBranchTakenStack.Push(conditionalStack.Peek());
                        lineStack.Push(startLines[idx]);
                        hasElseStack.Push(false);
                        break;

                    case "ifndef":
                        conditionalStack.Push(!macros.ContainsKey(rest) && !paramMacros.ContainsKey(rest));
                        anyBranchTakenStack.Push(conditionalStack.Peek());
                        lineStack.Push(startLines[idx]);
                        hasElseStack.Push(false);
                        break;

                    // The expression is evaluated even in a skipped region. Its result does not
                    // matter there, because IsConditionallySkipped still sees the outer false
                    // level.
                    case "if":
                        conditionalStack.Push(EvaluateConditional(rest, macros, paramMacros));
                        anyBranchTakenStack.Push(conditionalStack.Peek());
                        lineStack.Push(startLines[idx]);
                        hasElseStack.Push(false);
                        break;

                    // Only the innermost level is popped, so the skip check below looks at the
                    // enclosing levels alone. With "#if 0 / #elif 1 / #elif 1", only the first
                    // #elif is taken, because anyBranchTaken is true after it.
                    case "elif":
                        if (conditionalStack.Count == 0) throw new ParseError($"Unexpected #elif without #if.", startLines[idx], 1, _fileName);
                        if (hasElseStack.Peek()) throw new ParseError($"#elif cannot follow #else.", startLines[idx], 1, _fileName);
                        var oldElif = conditionalStack.Pop();
                        var previousAnyTaken = anyBranchTakenStack.Pop();
                        var elifResult = !previousAnyTaken && !IsConditionallySkipped(conditionalStack) && EvaluateConditional(rest, macros, paramMacros);
                        conditionalStack.Push(elifResult);
                        anyBranchTakenStack.Push(previousAnyTaken || elifResult);
                        break;

                    case "else":
                        if (conditionalStack.Count == 0) throw new ParseError($"Unexpected #else without #if.", startLines[idx], 1, _fileName);
                        // Popping and then pushing true marks that this block now has its #else; a
                        // second #else, or an #elif after it, throws.
                        if (hasElseStack.Pop()) throw new ParseError($"Duplicate #else.", startLines[idx], 1, _fileName);
                        hasElseStack.Push(true);
                        conditionalStack.Pop();
                        var previousAnyTakenForElse = anyBranchTakenStack.Pop();
                        // #else is taken only when no earlier branch was taken and every enclosing
                        // level is active.
                        conditionalStack.Push(!previousAnyTakenForElse && !IsConditionallySkipped(conditionalStack));
                        anyBranchTakenStack.Push(true);
                        break;

                    // All four stacks are popped together, so they stay the same depth.
                    case "endif":
                        if (conditionalStack.Count == 0) throw new ParseError($"Unexpected #endif without #if.", startLines[idx], 1, _fileName);
                        conditionalStack.Pop();
                        anyBranchTakenStack.Pop();
                        hasElseStack.Pop();
                        lineStack.Pop();
                        break;

                    case "include":
                        if (IsConditionallySkipped(conditionalStack)) continue;
                        // Surrounding quotes or angle brackets are trimmed. The path resolves
                        // against this file's directory, so nested includes are relative to the
                        // file that includes them.
                        string includePath = rest.Trim().Trim('"', '\'', '<', '>');
                        string resolvedFull = Path.GetFullPath(Path.Combine(_baseDir, includePath));

                        if (!IsWithinProject(resolvedFull))
                        {
                            throw new ParseError($"Include path '{includePath}' escapes the project directory.", startLines[idx], 1, _fileName);
                        }

                        // The cycle check runs before the repeat check. Paths on the stack are
                        // also in Included, so a file including itself throws here instead of
                        // being silently skipped below.
                        if (_context.Stack.Contains(resolvedFull))
                        {
                            throw new ParseError($"Circular include detected: '{includePath}'.", startLines[idx], 1, _fileName);
                        }

                        // A repeat include is skipped with no output and no line map entry.
                        if (_context.Included.Contains(resolvedFull) && !_context.AllowMultipleIncludes)
                        {
                            continue;
                        }

                        // Text supplied by FileReader takes priority over the disk. A missing
                        // reader, or a null result from it, falls back to reading the file.
                        string? includeContent = _context.FileReader?.Invoke(resolvedFull);
                        if (includeContent == null && !File.Exists(resolvedFull))
                        {
                            throw new ParseError($"Include file not found: '{includePath}'.", startLines[idx], 1, _fileName);
                        }

                        // The path is marked as included before it is processed, so includes of it
                        // from inside the child are skipped rather than processed twice.
                        _context.Included.Add(resolvedFull);
                        _context.Stack.Add(resolvedFull);
                        try
                        {
                            // Map files are converted to atom creation statements
                            if (resolvedFull.EndsWith(".cpm", StringComparison.OrdinalIgnoreCase) ||
                               resolvedFull.EndsWith(".cmap", StringComparison.OrdinalIgnoreCase) ||
                               resolvedFull.EndsWith(".dmm", StringComparison.OrdinalIgnoreCase))
                            {
                                // The map is loaded through its path, not from FileReader's text.
                                // All of its generated lines map to the #include line.
                                var dmm = new CraftMapFile(resolvedFull);
                                if (!dmm.Load())
                                {
                                    throw new ParseError($"Failed to load map file '{includePath}'.", startLines[idx], 1, _fileName);
                                }
                                var dmContent = ConvertDmmToDm(dmm);
                                AddOutput(dmContent, startLines[idx]);
                            }
                            else
                            {
                                // The child shares the context, so its defines, warnings and
                                // include tracking apply here after it returns.
                                var child = new Preprocessor(includeContent ?? File.ReadAllText(resolvedFull), Path.GetDirectoryName(resolvedFull) ?? _baseDir, resolvedFull, _context);
                                AddIncluded(child, startLines[idx]);
                            }
                        }
                        catch (ParseError) { throw; }
                        catch (Exception ex)
                        {
                            throw new ParseError($"Could not process include '{includePath}': {ex.Message}", startLines[idx], 1, _fileName);
                        }
                        finally { _context.Stack.Remove(resolvedFull); }
                        break;

                    case "error":
                        if (IsConditionallySkipped(conditionalStack)) continue;
                        // Processing stops at the first active #error.
                        throw new ParseError($"#error: {rest}", startLines[idx], 1, _fileName);

                    case "warn":
                    case "warning":
                        if (IsConditionallySkipped(conditionalStack)) continue;
                        // The warning is recorded with the file name (no directory) and its line,
                        // and left as a comment line in the output.
                        _context.Warnings.Add($"{Path.GetFileName(_fileName)}:{startLines[idx]}: #warn: {rest}");
                        AddOutput($"// [warning] {rest}", startLines[idx]);
                        break;

                    case "pragma":
                        if (IsConditionallySkipped(conditionalStack)) continue;
                        var kv = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (kv.Length >= 2 && kv[0].Equals("compatibility", StringComparison.OrdinalIgnoreCase))
                        {
                            // A value that is not an integer leaves both version macros unchanged.
                            if (int.TryParse(kv[1], out int v))
                            {
                                macros["DM_VERSION"] = v.ToString();
                                macros["BYOND_VERSION"] = v.ToString();
                            }
                        }
                        else if (kv.Length >= 2 && kv[0].Equals("math", StringComparison.OrdinalIgnoreCase))
                        {
                            macros["DM_MATH"] = kv[1].ToLowerInvariant();
                        }
                        else if (kv.Length >= 2 && kv[0].Equals("syntax", StringComparison.OrdinalIgnoreCase))
                        {
                            macros["DM_SYNTAX"] = kv[1].ToUpperInvariant();
                        }
                        else if (kv.Length >= 2 && kv[0].Equals("warn", StringComparison.OrdinalIgnoreCase))
                        {
                            var code = kv[1];
                            var message = kv.Length > 2 ? string.Join(' ', kv.Skip(2)) : "requested warning";
                            var key = "DM_WARNING_" + code.ToUpperInvariant();
                            var severity = macros.GetValueOrDefault(key, "warn");
                            if (severity != "ignore")
                            {
                                if (severity == "error")
                                {
                                    throw new ParseError($"warning {code} treated as an error: {message}", startLines[idx], 1, _fileName);
                                }
                                _context.Warnings.Add($"{Path.GetFileName(_fileName)}:{startLines[idx]}: warning {code}: {message}");
                            }
                        }
                        else if (kv.Length >= 2 && (kv[0].Equals("ignore", StringComparison.OrdinalIgnoreCase) ||
                                                    kv[0].Equals("error", StringComparison.OrdinalIgnoreCase)))
                        {
                            macros["DM_WARNING_" + kv[1].ToUpperInvariant()] = kv[0].ToLowerInvariant();
                        }
                        else if (kv.Length >= 1 && kv[0].Equals("push", StringComparison.OrdinalIgnoreCase))
                        {
                            var warningOverrides = macros
                                .Where(pair => pair.Key.StartsWith("DM_WARNING_", StringComparison.Ordinal))
                                .ToDictionary(pair => pair.Key, pair => pair.Value);
                            compatibilityStack.Push((
                                macros.GetValueOrDefault("DM_VERSION", "516"),
                                macros.GetValueOrDefault("BYOND_BUILD", "1688"),
                                macros.GetValueOrDefault("DM_MATH", "accurate"),
                                macros.GetValueOrDefault("DM_SYNTAX", "DM"),
                                warningOverrides,
                                _context.AllowMultipleIncludes));
                        }
                        else if (kv.Length >= 1 && kv[0].Equals("pop", StringComparison.OrdinalIgnoreCase) && compatibilityStack.Count > 0)
                        {
                            var saved = compatibilityStack.Pop();
                            macros["DM_VERSION"] = saved.Version;
                            macros["BYOND_VERSION"] = saved.Version;
                            macros["BYOND_BUILD"] = saved.Build;
                            macros["DM_MATH"] = saved.Math;
                            macros["DM_SYNTAX"] = saved.Syntax;
                            _context.AllowMultipleIncludes = saved.Multiple;
                            // Every current warning override is removed before the saved ones are
                            // restored, so overrides made since the push are discarded.
                            foreach (var key in macros.Keys.Where(key => key.StartsWith("DM_WARNING_", StringComparison.Ordinal)).ToList())
                            {
                                macros.Remove(key);
                            }
                            foreach (var pair in saved.Warnings)
                            {
                                macros[pair.Key] = pair.Value;
                            }
                        }
                        else if (kv.Length >= 1 && kv[0].Equals("multiple", StringComparison.OrdinalIgnoreCase))
                        {
                            _context.AllowMultipleIncludes = true;
                        }
                        AddOutput($"// [pragma] {rest}", startLines[idx]);
                        break;

                    // An unrecognized directive stays in the output. SubstituteMacros returns
                    // lines that start with # unchanged while any macro is defined.
                    default:
                        if (IsConditionallySkipped(conditionalStack)) continue;
                        AddOutput(SubstituteMacros(line, macros, paramMacros, startLines[idx]), startLines[idx]);
                        break;
                }
                continue;
            }

            // Skip lines if we're in a conditional block that's not taken
            if (IsConditionallySkipped(conditionalStack))
            {
                continue;
            }

            // Expand macros in the line
            AddOutput(SubstituteMacros(line, macros, paramMacros, startLines[idx]), startLines[idx]);
        }

        // Reports the starting line of the innermost block that was never closed.
        if (lineStack.Count > 0)
        {
            throw new ParseError($"Unclosed conditional directive. Expected #endif.", lineStack.Peek(), 1, _fileName);
        }

        // Joined with \n, so the number of output lines equals the number of line map entries.
        return string.Join("\n", output);
    }

    /// <summary>
    /// Order of evaluation: defined(NAME) becomes 1 or 0, object macro names become their values,
    /// outer parentheses are stripped, then the expression splits at a top-level || before
    /// &amp;&amp;. After that come !, a plain number, and a numeric comparison. Example: with A
    /// defined and X = 3, "defined(A) &amp;&amp; X &gt;= 2" becomes "1 &amp;&amp; 3 &gt;= 2", and
    /// both halves are true.
    /// </summary>
    private static bool EvaluateConditional(
        string expr,
        Dictionary<string, string> macros,
        Dictionary<string, (List<string> Params, string Body)> paramMacros)
    {
        expr = expr.Trim();
        if (string.IsNullOrWhiteSpace(expr)) return false;

        // Runs before macro substitution, so the name inside defined() is tested rather than
        // replaced by its value.
        expr = Regex.Replace(expr, @"defined\s*\(\s*([A-Za-z0-9_]+)\s*\)", m =>
        {
            string key = m.Groups[1].Value;
            return macros.ContainsKey(key) || paramMacros.ContainsKey(key) ? "1" : "0";
        });

        // Replace macro names with their values
        foreach (var macro in macros)
        {
            // Whole-word replacement. Each recursive call on a sub-expression runs the replacement
            // again over text that has already been substituted.
            string pattern = $@"\b{Regex.Escape(macro.Key)}\b";
            expr = Regex.Replace(expr, pattern, macro.Value);
        }

        expr = StripOuterParentheses(expr);

        // Splitting at || first gives && the tighter binding: "0 && 1 || 1" is true.
        int orIdx = FindTopLevelOperator(expr, "||");
        if (orIdx >= 0)
        {
            return EvaluateConditional(expr[..orIdx], macros, paramMacros) ||
                   EvaluateConditional(expr[(orIdx + 2)..], macros, paramMacros);
        }

        int andIdx = FindTopLevelOperator(expr, "&&");
        if (andIdx >= 0)
        {
            return EvaluateConditional(expr[..andIdx], macros, paramMacros) &&
                   EvaluateConditional(expr[(andIdx + 2)..], macros, paramMacros);
        }

        // "!" applies to everything after it, so "!A && B" splits at && before the "!" check runs.
        if (expr.StartsWith("!", StringComparison.Ordinal))
        {
            return !EvaluateConditional(expr[1..], macros, paramMacros);
        }

        if (double.TryParse(expr, out double numVal)) return numVal != 0;

        try
        {
            // Only number-to-number comparisons are handled. A parse failure, such as "1.2.3", is
            // caught and falls through to the last rule.
            var compMatch = Regex.Match(expr, @"^\s*([0-9.]+)\s*(>=|<=|==|!=|>|<)\s*([0-9.]+)\s*$");
            if (compMatch.Success)
            {
                double left = double.Parse(compMatch.Groups[1].Value);
                string op = compMatch.Groups[2].Value;
                double right = double.Parse(compMatch.Groups[3].Value);
                return op switch
                {
                    ">=" => left >= right,
                    "<=" => left <= right,
                    "==" => left == right,
                    "!=" => left != right,
                    ">" => left > right,
                    "<" => left < right,
                    _ => false
                };
            }
        }
        catch { }

        // Any remaining text is true unless it is "0", "false" in any case, or blank.
        return expr != "0" && !expr.Equals("false", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(expr);
    }

    /// <summary>
    /// Removes only pairs of parentheses that wrap the whole text: "((a))" becomes "a", but
    /// "(a)&amp;&amp;(b)" stays as it is because depth returns to zero before the last character.
    /// </summary>
    private static string StripOuterParentheses(string value)
    {
        value = value.Trim();
        while (value.Length >= 2 && value[0] == '(' && value[^1] == ')')
        {
            int depth = 0;
            bool wraps = true;
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '(') depth++;
                else if (value[i] == ')') depth--;
                if (depth == 0 && i < value.Length - 1) { wraps = false; break; }
            }
            if (!wraps) break;
            value = value[1..^1].Trim();
        }
        return value;
    }

    /// <summary>
    /// Returns the leftmost position of op outside any parentheses, or -1 when there is none.
    /// </summary>
    private static int FindTopLevelOperator(string value, string op)
    {
        int depth = 0;
        for (int i = 0; i <= value.Length - op.Length; i++)
        {
            if (value[i] == '(') depth++;
            else if (value[i] == ')') depth--;
            else if (depth == 0 && value.AsSpan(i, op.Length).SequenceEqual(op)) return i;
        }
        return -1;
    }

    /// <summary>
    /// Returns the line untouched unless one of the five names appears. Only then are the version
    /// names also replaced with fixed text. Dates and times use the local clock at processing time,
    /// and __FILE__ gives the file name without its directory.
    /// </summary>
    private string ExpandBuiltinMacros(string line, int lineNumber)
    {
        if (!line.Contains("__LINE__") && !line.Contains("__FILE__") && !line.Contains("__DATE__") && !line.Contains("__TIME__") && !line.Contains("__TIMESTAMP__"))
        {
            return line;
        }
        line = Regex.Replace(line, @"\b__LINE__\b", lineNumber.ToString());
        line = Regex.Replace(line, @"\b__FILE__\b", "\"" + Path.GetFileName(_fileName) + "\"");
        line = Regex.Replace(line, @"\b__DATE__\b", $"\"{DateTime.Now:MMM dd yyyy}\"");
        line = Regex.Replace(line, @"\b__TIME__\b", $"\"{DateTime.Now:HH:mm:ss}\"");
        line = Regex.Replace(line, @"\b__TIMESTAMP__\b", $"\"{DateTime.Now:ddd MMM d HH:mm:ss yyyy}\"");
        line = Regex.Replace(line, @"\bDM_VERSION\b", "\"516\"");
        line = Regex.Replace(line, @"\bBYOND_VERSION\b", "\"516\"");
        line = Regex.Replace(line, @"\bBYOND_BUILD\b", "1688");
        return line;
    }

    /// <summary>
    /// Splits the line into runs outside quotes, which get full macro expansion, and quoted
    /// strings, which are copied except for their [ ] parts in double quotes. Built-in names are
    /// expanded afterwards over the whole line, including inside strings. A lineNumber of 0 skips
    /// built-in expansion.
    /// </summary>
    private string SubstituteMacros(
        string line,
        Dictionary<string, string> macros,
        Dictionary<string, (List<string> Params, string Body)> paramMacros,
        int lineNumber = 0)
    {
        // With both macro tables empty, only built-in names can change.
        if (macros.Count == 0 && paramMacros.Count == 0)
        {
            if (lineNumber > 0) line = ExpandBuiltinMacros(line, lineNumber);
            return line;
        }

        // Do not expand macros in preprocessor directive lines themselves
        if (line.TrimStart().StartsWith("#"))
        {    
            return line;
        }

        var result = new StringBuilder(line.Length);
        var outsideQuote = new StringBuilder();

        // Rescans each replacement for further macros, but never re-expands a macro inside its own expansion.
        string ExpandObjectMacros(string text, HashSet<string> active) =>
            Regex.Replace(text, @"(?<![A-Za-z0-9_])[A-Za-z_][A-Za-z0-9_]*", m =>
            {
                // The active set blocks recursion: with "#define A B" and "#define B A", the text
                // "A" expands to B, then back to A, where it stops. The lookbehind keeps a match
                // from starting in the middle of an identifier.
                if (!macros.TryGetValue(m.Value, out var value) || !active.Add(m.Value)) return m.Value;
                var expanded = ExpandObjectMacros(value, active);
                active.Remove(m.Value);
                return expanded;
            });

        void FlushOutside()
        {
            if (outsideQuote.Length > 0)
            {
                string outStr = outsideQuote.ToString();
                // Function-like macros run first. Text produced by object macros is never scanned
                // for calls.
                outStr = ExpandParamMacros(outStr, paramMacros);
                outStr = ExpandObjectMacros(outStr, new HashSet<string>());
                result.Append(outStr);
                outsideQuote.Clear();
            }
        }

        char inQuote = '\0';
        bool escaped = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (inQuote == '\0')
            {
                // A quote character closes the current outside run and starts a string. The quote
                // itself is copied as is.
                if (c == '"' || c == '\'') { FlushOutside(); inQuote = c; escaped = false; result.Append(c); }
                else outsideQuote.Append(c);
            }
            else
            {
                result.Append(c);
                // A backslash escapes the next character, so an escaped quote does not end the
                // string.
                if (escaped) escaped = false;
                else if (c == '\\') escaped = true;
                else if (c == inQuote) inQuote = '\0';
                else if (inQuote == '"' && c == '[')
                {
                    // Process text interpolation macros
                    int end = i + 1;
                    while (end < line.Length && line[end] != ']') end++;
                    if (end < line.Length)
                    {
                        var interpolateSeg = line.Substring(i + 1, end - i - 1);
                        interpolateSeg = ExpandParamMacros(interpolateSeg, paramMacros);
                        interpolateSeg = ExpandObjectMacros(interpolateSeg, new HashSet<string>());
                        result.Append(interpolateSeg);
                        result.Append(']');
                        i = end;
                    }
                }
            }
        }

        FlushOutside();

        string processed = result.ToString();
        if (lineNumber > 0) processed = ExpandBuiltinMacros(processed, lineNumber);

        return processed;
    }

    /// <summary>
    /// Repeats until no call is left: each pass replaces the first call found, in dictionary order,
    /// and starts over. The counter caps the total at 100 replacements, which stops a macro that
    /// expands to a call of itself. Calls whose parentheses never close, or whose argument count
    /// differs from the parameter count, are stepped over and left as written.
    /// </summary>
    private string ExpandParamMacros(string segment, Dictionary<string, (List<string> Params, string Body)> paramMacros)
    {
        bool changed = true;
        int iter = 100;
        while (changed && iter-- > 0)
        {
            changed = false;
            foreach (var pm in paramMacros)
            {
                string name = pm.Key;
                var (parameters, body) = pm.Value;

                int idx = 0;
                while ((idx = FindMacroCallIndex(segment, name, idx)) >= 0)
                {
                    int openParen = idx + name.Length;
                    int closeParen = FindMatchingParenthesis(segment, openParen);
                    if (closeParen < 0)
                    {
                        idx++;
                        continue;
                    }

                    string argsStr = segment.Substring(openParen + 1, closeParen - openParen - 1);
                    // ParseMacroArguments gives one empty argument for empty text, so a
                    // zero-parameter call "F()" is handled here instead.
                    var args = parameters.Count == 0 && argsStr.Trim().Length == 0 ? new List<string>() : ParseMacroArguments(argsStr);

                    if (args.Count != parameters.Count)
                    {
                        idx++;
                        continue;
                    }

                    string expanded = body;

                    // 1. Stringification
                    for (int i = 0; i < parameters.Count; i++)
                    {
                        string p = parameters[i];
                        string stringifyPat = @"(?<!#)#\s*\b" + Regex.Escape(p) + @"\b";
                        string escapedArg = args[i].Replace("\"", "\\\"");
                        expanded = Regex.Replace(expanded, stringifyPat, "\"" + escapedArg + "\"");
                    }

                    // 2. Token pasting
                    // Protect parameters followed by or preceded by ##
                    for (int i = 0; i < parameters.Count; i++)
                    {
                        string p = parameters[i];
                        string arg = args[i];

                        // Before ##
                        string beforePatch = @"\b" + Regex.Escape(p) + @"\b(?=\s*##)";
                        expanded = Regex.Replace(expanded, beforePatch, arg);

                        // After ##
                        string afterPatch = @"(?<=##\s*)\b" + Regex.Escape(p) + @"\b";
                        expanded = Regex.Replace(expanded, afterPatch, arg);
                    }

                    // Remove ##
                    expanded = Regex.Replace(expanded, @"\s*##\s*", "");

                    // 3. Standard replacement
                    if (parameters.Count > 0)
                    {
                        // Arguments are inserted without expansion. The next pass rescans the
                        // whole segment, so calls that came in through arguments are expanded
                        // then.
                        string pattern = @"\b(" + string.Join("|", parameters.Select(Regex.Escape)) + @")\b";
                        expanded = Regex.Replace(expanded, pattern, m => args[parameters.IndexOf(m.Value)]);
                    }

                    segment = segment.Substring(0, idx) + expanded + segment.Substring(closeParen + 1);
                    changed = true;
                    break;
                }
                if (changed) break;
            }
        }
        return segment;
    }

    /// <summary>
    /// Matches only name followed directly by "(", and only when the preceding character is not
    /// part of an identifier, so MYF( is not a call of F. "F (x)" with a space is never matched.
    /// </summary>
    private int FindMacroCallIndex(string text, string name, int startIdx)
    {
        int idx = startIdx;
        while ((idx = text.IndexOf(name + "(", idx, StringComparison.Ordinal)) >= 0)
        {
            if (idx > 0)
            {
                char prev = text[idx - 1];
                if (char.IsLetterOrDigit(prev) || prev == '_')
                {
                    idx += name.Length + 1;
                    continue;
                }
            }
            return idx;
        }
        return -1;
    }

    /// <summary>
    /// Starts at the "(" itself, so depth becomes 1 on the first character. Parentheses inside
    /// strings are counted too. Returns -1 when the text ends before the parentheses balance.
    /// </summary>
    private int FindMatchingParenthesis(string text, int openParenIdx)
    {
        int depth = 0;
        for (int i = openParenIdx; i < text.Length; i++)
        {
            if (text[i] == '(') depth++;
            else if (text[i] == ')')
            {
                depth--;
                if (depth == 0) return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Splits on commas outside strings and outside () and [] nesting. "a, f(b, c), [d, e]" gives
    /// three arguments. Escaped characters in strings are copied as a pair, so an escaped quote
    /// does not end the string.
    /// </summary>
    private List<string> ParseMacroArguments(string text)
    {
        var args = new List<string>();
        var current = new StringBuilder();
        int parenDepth = 0;
        int bracketDepth = 0;
        bool inString = false;
        char stringChar = '\0';

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (inString)
            {
                current.Append(c);
                if (c == '\\' && i + 1 < text.Length)
                {
                    current.Append(text[i + 1]);
                    i++;
                }
                else if (c == stringChar)
                {
                    inString = false;
                }
                continue;
            }
            if (c == '"' || c == '\'')
            {
                inString = true;
                stringChar = c;
                current.Append(c);
                continue;
            }
            if (c == '(') parenDepth++;
            else if (c == ')') parenDepth--;
            else if (c == '[') bracketDepth++;
            else if (c == ']') bracketDepth--;

            if (c == ',' && parenDepth == 0 && bracketDepth == 0)
            {
                args.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }
        args.Add(current.ToString().Trim());
        return args;
    }

    /// <summary>
    /// True when any level is false. An empty stack, outside every conditional, is never skipped.
    /// </summary>
    private bool IsConditionallySkipped(Stack<bool> stack)
    {
        bool isSkipped = false;
        foreach (bool v in stack)
        {
            if (!v)
            {
                isSkipped = true;
                break;
            }
        }
        return isSkipped;
    }

    /// <summary>
    /// Writes the world size, then walks every cell with z outermost and x innermost, from 1 up to
    /// each maximum. Cells that are missing, empty or "0" produce nothing. An atom with no
    /// properties, other than an area, becomes a bare new statement. Every other atom is assigned
    /// to a variable named by its coordinates and index, followed by one assignment per property.
    /// </summary>
    private static string ConvertDmmToDm(CraftMapFile dmm)
    {
        var sb = new StringBuilder();
        sb.AppendLine("// Auto-generated from map file");
        sb.AppendLine($"world.maxx = {dmm.MaxX};");
        sb.AppendLine($"world.maxy = {dmm.MaxY};");
        sb.AppendLine($"world.maxz = {dmm.MaxZ};");
        sb.AppendLine();

        var areas = new HashSet<string>();
        for (int z = 1; z <= dmm.MaxZ; z++)
        {
            for (int y = 1; y <= dmm.MaxY; y++)
            {
                for (int x = 1; x <= dmm.MaxX; x++)
                {
                    var pos = (x, y, z);
                    if (dmm.Tiles.TryGetValue(pos, out var tileId) && tileId != "0" && !string.IsNullOrEmpty(tileId))
                    {
                        // The map editor's reader: quoted values whole and unescaped; the cell's turf first, then its area and what stands on it.
                        var atoms = MapEditorControl.SplitAtoms(tileId).Select(MapEditorControl.ParseAtomDef)
                            .OrderBy(atom => MapEditorControl.GetAtomCategory(atom.typePath) != 1).ToList();
                        for (int i = 0; i < atoms.Count; i++)
                        {
                            var (typePath, props) = atoms[i];
                            string varName = $"__craft_map_atom_{x}_{y}_{z}_{i}";
                            // An obj or mob stands on its cell's turf; turfs and areas take the cell itself.
                            string place = MapEditorControl.GetAtomCategory(typePath) > 1 ? $"locate({x}, {y}, {z})" : $"{x}, {y}, {z}";
                            // The map holds one object of each area type, made at its first cell; its cells' turfs stand in it (their loc).
                            bool isArea = MapEditorControl.GetAtomCategory(typePath) == 0;
                            if (isArea)
                            {
                                varName = "__craft_map_area" + typePath.Replace('/', '_');
                                place = "";
                            }
                            if (props.Count == 0 && !isArea)
                            {
                                sb.AppendLine($"new {typePath}({place})");
                            }
                            else
                            {
                                // Each area type is declared only once, at the first cell the scan
                                // reaches. Every cell of that area then sets its turf's loc.
                                if (!isArea || areas.Add(typePath))
                                    sb.AppendLine($"var/{varName} = new {typePath}({place})");
                                if (isArea)
                                    sb.AppendLine($"locate({x}, {y}, {z}).loc = {varName}");
                                foreach (var p in props)
                                {
                                    // A number (the editor writes numbers bare, as dir=4) stays a number; other values, and quoted ones, are text.
                                    if (!Regex.IsMatch(tileId, $@"\b{Regex.Escape(p.Key)}\s*=\s*""") && double.TryParse(p.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) && double.IsFinite(number))
                                    {
                                        sb.AppendLine($"{varName}.{p.Key} = {number.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                                        continue;
                                    }
                                    // Backslashes are escaped first so the backslashes added
                                    // afterwards are not doubled. "[" is escaped so it is not read
                                    // as an embedded expression inside the string.
                                    string val = p.Value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\t", "\\t").Replace("[", "\\[");
                                    sb.AppendLine($"{varName}.{p.Key} = \"{val}\"");
                                }
                            }
                        }
                    }
                }
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Splits a cell's text at commas outside braces and drops empty pieces: "/obj/a{dir = 4; name
    /// = \"x\"},/turf/b" gives /obj/a with dir 4 and name x, then /turf/b with no properties.
    /// </summary>
    private static List<(string TypePath, Dictionary<string, string> Props)> ParseTileAtomsSimple(string tileId)
    {
        var atoms = new List<(string, Dictionary<string, string>)>();
        if (tileId == "0" || string.IsNullOrEmpty(tileId)) return atoms;

        // Simple split by top-level comma
        int braceDepth = 0;
        var current = new StringBuilder();
        foreach (char c in tileId)
        {
            if (c == '{') braceDepth++;
            else if (c == '}') braceDepth--;
            if (c == ',' && braceDepth <= 0)
            {
                string atomDef = current.ToString().Trim();
                if (atomDef.Length > 0) atoms.Add(ParseSingleAtom(atomDef));
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }
        string last = current.ToString().Trim();
        if (last.Length > 0) atoms.Add(ParseSingleAtom(last));
        return atoms;
    }

    /// <summary>
    /// The type is the text before the first "{". Properties come from between that "{" and the
    /// last "}", split on ";" into key=value pairs with surrounding quotes trimmed. Pairs with no
    /// "=", or starting with "=", are dropped. A repeated key keeps its last value.
    /// </summary>
    private static (string TypePath, Dictionary<string, string> Props) ParseSingleAtom(string atomDef)
    {
        var props = new Dictionary<string, string>();
        if (string.IsNullOrEmpty(atomDef)) return ("", props);

        int braceIdx = atomDef.IndexOf('{');
        string typePath = (braceIdx >= 0 ? atomDef.Substring(0, braceIdx) : atomDef).Trim();

        if (braceIdx >= 0)
        {
            int closeIdx = atomDef.LastIndexOf('}');
            if (closeIdx > braceIdx)
            {
                string propsStr = atomDef.Substring(braceIdx + 1, closeIdx - braceIdx - 1);
                foreach (var pair in propsStr.Split(';'))
                {
                    int eqIdx = pair.IndexOf('=');
                    if (eqIdx > 0)
                    {
                        string key = pair.Substring(0, eqIdx).Trim();
                        string val = pair.Substring(eqIdx + 1).Trim().Trim('"');
                        if (!string.IsNullOrEmpty(key)) props[key] = val;
                    }
                }
            }
        }
        return (typePath, props);
    }
}
