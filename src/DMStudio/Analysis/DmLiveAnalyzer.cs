/*
 * Scans DM source text line by line with regular expressions to collect user proc signatures,
 * per-type var and proc names, and declared var types. It also emits warnings for duplicate procs,
 * bare calls to a few built-ins and unbalanced double quotes. Analyze is the only method that
 * fills the instance state: it clears every collection, normalizes line endings, then runs four
 * passes over the same line array in a fixed order. The query methods read whatever the last
 * Analyze call left behind, so they are meaningful only after it. A static, case-insensitive table
 * of built-in signatures is built once and is consulted before user procs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace codelanguage
{
    /// <summary>
    /// Semantic lane: analyzes DM code to provide type-aware completions,
    /// signature help, and diagnostics beyond what tree-sitter can do.
    /// </summary>
    public class DmLiveAnalyzer
    {
        /// <summary>
        /// One finding from a pass; Line and Column are 1-based as filled in here (i + 1 and
        /// IndexOf + 1), and Code is one of DM0010, DM0020 or DM0030.
        /// </summary>
        public class Diagnostic
        {
            public int Line { get; init; }
            public int Column { get; init; }
            /// <summary>
            /// Number of characters the finding covers, counted from Column; for DM0030 it is the
            /// whole trimmed line.
            /// </summary>
            public int Length { get; init; }
            public DiagSeverity Severity { get; init; }
            public string Message { get; init; } = "";
            public string Code { get; init; } = "";
        }

        /// <summary>
        /// The passes in this class emit only Warning; the other levels exist for consumers that
        /// build their own diagnostics.
        /// </summary>
        public enum DiagSeverity
        {
            Error,
            Warning,
            Info,
            Hint,
        }

        /// <summary>
        /// Describes either a built-in from the static table or a user proc found by
        /// AnalyzeProcDeclarations; user entries get only OwnerType, Name, Parameters and IsVerb,
        /// so their ReturnType stays "null" and Documentation stays empty.
        /// </summary>
        public class ProcSignature
        {
            /// <summary>
            /// Empty string for built-ins and for procs declared outside any type; otherwise a
            /// slash-led path such as "/mob".
            /// </summary>
            public string OwnerType { get; init; } = "";
            public string Name { get; init; } = "";
            /// <summary>
            /// Bare parameter names in declaration order; "..." marks a variadic built-in, and
            /// optional arguments are not marked here, only in Documentation.
            /// </summary>
            public List<string> Parameters { get; init; } = new();
            /// <summary>
            /// The DM keyword as text, not a C# null; built-ins override it with values such as
            /// "num", "text" or a type path.
            /// </summary>
            public string ReturnType { get; init; } = "null";
            public string Documentation { get; init; } = "";
            public bool IsVerb { get; init; }
            public bool IsOverride { get; init; }
        }

        /// <summary>
        /// User procs keyed by full name, e.g. "/mob/say" for an owned proc or just "say" for a
        /// global one; keys compare case-insensitively and a later declaration replaces an earlier
        /// one.
        /// </summary>
        private readonly Dictionary<string, ProcSignature> _procSignatures = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Type path to the names of vars declared inside it; keys ignore case but the sets use the
        /// default case-sensitive comparer.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _typeVars = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Owner type path to proc names declared on it; global procs are never added here.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _typeProcs = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by bare var name with case-sensitive matching, so the last
        /// "var/&lt;type&gt;/&lt;name&gt;" seen anywhere in the source wins regardless of scope.
        /// </summary>
        private readonly Dictionary<string, string> _varTypes = new(); // var/mob/M → M: /mob, for member completion
        /// <summary>
        /// Analyze returns this same list instance, so a caller holding the result sees it cleared
        /// and refilled by the next Analyze call.
        /// </summary>
        private readonly List<Diagnostic> _diagnostics = new();

        // Regex for extracting proc defs
        private static readonly Regex _procDeclRegex = new(@"^(\s*)(proc|verb)\s*/(\w+)\s*\(([^)]*)\)", RegexOptions.Compiled | RegexOptions.Multiline);
        private static readonly Regex _typeDeclRegex = new(@"^(\s*)(/\w[\w/]*)\s*\{", RegexOptions.Compiled | RegexOptions.Multiline);
        private static readonly Regex _varDeclRegex = new(@"^\s*var(/\w+)?\s+(\w+)", RegexOptions.Compiled | RegexOptions.Multiline);
        private static readonly Regex _undefinedVarRegex = new(@"\b([a-z_][a-zA-Z_0-9]*)\b", RegexOptions.Compiled);

        /// <summary>
        /// Runs a full re-analysis of one source text and returns the diagnostics; all state from
        /// the previous call is discarded first.
        /// </summary>
        public IReadOnlyList<Diagnostic> Analyze(string source)
        {
            // Clearing every collection before the empty check means a blank source also wipes
            // previously found procs, vars and types.
            _diagnostics.Clear();
            _procSignatures.Clear();
            _typeVars.Clear();
            _typeProcs.Clear();
            _varTypes.Clear();

            // Null, empty or whitespace-only input yields the empty diagnostics list without
            // running any pass.
            if (string.IsNullOrWhiteSpace(source))
                return _diagnostics;

            // Only "\r\n" is normalized; each element of the array is one line and its index plus
            // one is the reported line number.
            var lines = source.Replace("\r\n", "\n").Split('\n');
            // Each pass appends to _diagnostics, so duplicate-proc warnings always precede the
            // bare-call and quote warnings in the result.
            AnalyzeProcDeclarations(lines);
            AnalyzeTypeDeclarations(lines);
            AnalyzeVarDeclarations(lines);
            AnalyzeCommonPatterns(lines);

            return _diagnostics;
        }

        /// <summary>Get signature help for a built-in proc.</summary>
        public ProcSignature? GetSignature(string procName)
        {
            // Built-ins are checked first, so a user proc named like a built-in is shadowed here;
            // user lookups use the full key, so an owned proc needs "/mob/say" rather than "say".
            if (_builtinSignatures.TryGetValue(procName, out var sig))
                return sig;
            if (_procSignatures.TryGetValue(procName, out var userSig))
                return userSig;
            return null;
        }

        /// <summary>Get all known proc names (built-in + user-defined).</summary>
        public IEnumerable<string> GetAllProcNames()
        {
            // Union of both key sets with duplicates removed ignoring case; user names appear in
            // their full "/type/name" form when they have an owner.
            return _builtinSignatures.Keys
                .Concat(_procSignatures.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The type path a var was declared with (var/mob/M gives /mob for M), or null.</summary>
        public string? GetVarType(string varName) => _varTypes.TryGetValue(varName, out var type) ? type : null;

        /// <summary>Get user-defined proc signatures.</summary>
        public IReadOnlyDictionary<string, ProcSignature> GetUserProcs() => _procSignatures;

        /// <summary>Get documentation for a built-in proc by name.</summary>
        public static string? GetBuiltinDoc(string procName)
        {
            // Static, so it works without an instance or an Analyze call; returns null for names
            // not in the built-in table, and the lookup ignores case.
            return _builtinSignatures.TryGetValue(procName, out var sig) ? sig.Documentation : null;
        }

        /// <summary>
        /// Read-only view of the shared built-in table; AnalyzeCommonPatterns uses it to recognise
        /// built-in names.
        /// </summary>
        public static IReadOnlyDictionary<string, ProcSignature> BuiltinSignatures => _builtinSignatures;

        /// <summary>
        /// Finds proc and verb declarations, records each signature under its full name, and warns
        /// on repeats. The owner comes either from an explicit prefix on the line or from the
        /// enclosing type block tracked through braces.
        /// </summary>
        private void AnalyzeProcDeclarations(string[] lines)
        {
            // Path of the type block the scan is inside, or null at top level.
            string? currentType = null;
            // Full names already declared in this pass; used only to decide whether to warn, and
            // compared ignoring case.
            var seenProcs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Counts brace blocks opened inside the current type so that their closing "}" does
            // not end the type. Example: "/mob {" sets the type, "if(x) {" makes this 1, the first
            // "}" brings it back to 0 and the second "}" clears the type.
            int nested = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                var trimmed = line.TrimStart();

                // Track type context
                if (trimmed.StartsWith("/") && !trimmed.StartsWith("//") && trimmed.EndsWith("{"))
                {
                    // Drops the brace and spaces, e.g. "/mob/player {" gives "/mob/player".
                    currentType = trimmed.TrimEnd('{').Trim();
                }
                else if (trimmed == "}")
                {
                    // Only a line that is exactly "}" closes a block; a line like "} else {"
                    // neither opens nor closes, which matches its net zero braces.
                    if (nested > 0) nested--; else currentType = null;
                }
                else if (currentType != null && trimmed.EndsWith("{") && !trimmed.StartsWith("}"))
                {
                    // Any other line ending in "{" while inside a type opens a nested block; lines
                    // starting with "}" are excluded so "} else {" is not counted.
                    nested++;
                }

                // proc/verb declaration
                var match = Regex.Match(trimmed, @"^/?(?<owner>\w[\w/]*?/)?(proc|verb)\s*/?(\w+)\s*\(([^)]*)\)"); // proc/f(), /proc/f(), mob/verb/f()
                // Remembered because the fallback pattern numbers its groups differently, so the
                // indices below depend on which pattern matched.
                bool isDeclMatch = match.Success;
                if (!match.Success)
                {
                    // Alternative: /proc/name() {}
                    match = Regex.Match(trimmed, @"^/?(?!(?:if|while|for|switch|spawn|catch)\b)(\w+)\s*\(([^)]*)\)\s*\{");
                }

                if (match.Success)
                {
                    // Name sits in group 2 for the declaration pattern and group 1 for the
                    // fallback.
                    string procName = isDeclMatch ? match.Groups[2].Value : match.Groups[1].Value;
                    string paramList = isDeclMatch ? match.Groups[3].Value : match.Groups[2].Value;
                    var parameters = ParseParamList(paramList);
                    // Fallback matches never count as verbs because they carry no keyword.
                    bool isVerb = isDeclMatch && match.Groups[1].Value == "verb";
                    // An explicit prefix wins over the enclosing block; the fallback pattern has
                    // no "owner" group, so that lookup reports no success and the enclosing type
                    // is used. Example: owner "mob/" becomes "/mob".
                    var ownerType = match.Groups["owner"].Success ? "/" + match.Groups["owner"].Value.TrimEnd('/') : currentType;

                    // Example: "/mob" plus "say" gives "/mob/say"; a proc with no owner keeps its
                    // bare name, e.g. "f".
                    string fullName = ownerType != null ? $"{ownerType}/{procName}" : procName;

                    // Duplicate proc definition check
                    if (seenProcs.Contains(fullName))
                    {
                        // Column is the first occurrence of the name in the untrimmed line, plus
                        // one for 1-based counting.
                        _diagnostics.Add(new Diagnostic
                        {
                            Line = i + 1,
                            Column = line.IndexOf(procName) + 1,
                            Length = procName.Length,
                            Message = $"Duplicate procedure '{procName}' in type '{ownerType ?? "global"}'.",
                            Severity = DiagSeverity.Warning,
                            Code = "DM0010"
                        });
                    }
                    else
                    {
                        seenProcs.Add(fullName);
                    }

                    // Assigned after the duplicate check, so the last declaration with a given
                    // full name is the one kept for signature help.
                    _procSignatures[fullName] = new ProcSignature
                    {
                        OwnerType = ownerType ?? "",
                        Name = procName,
                        Parameters = parameters,
                        IsVerb = isVerb
                    };

                    // Only owned procs are listed per type; global procs live solely in
                    // _procSignatures.
                    if (ownerType != null)
                    {
                        if (!_typeProcs.ContainsKey(ownerType))
                            _typeProcs[ownerType] = new HashSet<string>();
                        // The per-type set uses the default comparer, so names differing only in
                        // case are stored separately.
                        _typeProcs[ownerType].Add(procName);
                    }
                }
            }
        }

        /// <summary>
        /// Registers every type path that stands alone on a line or is followed by "{" with an
        /// empty var set, keeping any set already present.
        /// </summary>
        private void AnalyzeTypeDeclarations(string[] lines)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                var trimmed = lines[i].TrimStart();
                // The path must be followed only by optional spaces and then "{" or line end, so
                // "/mob/player {" and "/obj" match while a proc line like "/mob/proc/f() {" fails
                // at the "(".
                var match = Regex.Match(trimmed, @"^(/\w[\w/]*)\s*(\{|$)");
                if (match.Success && !trimmed.StartsWith("//"))
                {
                    var typePath = match.Groups[1].Value;
                    if (!_typeVars.ContainsKey(typePath))
                        _typeVars[typePath] = new HashSet<string>();
                }
            }
        }

        /// <summary>
        /// Records the declared type of typed vars for member completion and adds var names to the
        /// enclosing type's member set.
        /// </summary>
        private void AnalyzeVarDeclarations(string[] lines)
        {
            // Type context for member vars; unlike the proc pass, this one keeps no nesting depth.
            string? currentType = null;
            for (int i = 0; i < lines.Length; i++)
            {
                var trimmed = lines[i].TrimStart();

                // Track type context
                if (trimmed.StartsWith("/") && !trimmed.StartsWith("//"))
                {
                    // Any non-comment line starting with "/" sets the context, including proc
                    // lines, e.g. "/mob/proc/f()" sets "/mob/proc/f".
                    var m = Regex.Match(trimmed, @"^(/\w[\w/]*)");
                    if (m.Success)
                        currentType = m.Groups[1].Value;
                }
                else if (trimmed == "}")
                {
                    // Any lone "}" clears the context, whichever block it closes.
                    currentType = null;
                }

                // Scans the whole line rather than only its start, so loop heads such as
                // "for(var/obj/O in L)" also record O. The greedy path backtracks to leave the
                // last segment as the name: "var/global/list/L" gives path "global/list" and name
                // "L".
                foreach (Match typed in Regex.Matches(trimmed, @"\bvar/([\w/]+)/(\w+)"))
                {
                    // Drops declaration modifiers so only type segments remain, e.g. "global/list"
                    // becomes ["list"] and the stored type is "/list".
                    var path = typed.Groups[1].Value.Split('/').Where(p => p is not ("global" or "tmp" or "static" or "const")).ToArray();
                    // A var whose path holds only modifiers, e.g. "var/tmp/x", has no type and is
                    // not recorded.
                    if (path.Length > 0)
                        _varTypes[typed.Groups[2].Value] = "/" + string.Join("/", path);
                }

                // Needs whitespace between "var" or its path and the name, so "var health = 10"
                // and "var/list L" match but "var/mob/M" does not and is recorded only in
                // _varTypes.
                var varMatch = Regex.Match(trimmed, @"^var(/[\w/]+)?\s+(\w+)");
                // Vars outside any tracked type are ignored here.
                if (varMatch.Success && currentType != null)
                {
                    var varName = varMatch.Groups[2].Value;
                    if (!_typeVars.ContainsKey(currentType))
                        _typeVars[currentType] = new HashSet<string>();
                    _typeVars[currentType].Add(varName);
                }
            }
        }

        /// <summary>
        /// Per-line heuristics that need no declaration context: bare built-in names on their own
        /// line and odd counts of double quotes.
        /// </summary>
        private void AnalyzeCommonPatterns(string[] lines)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                var trimmed = line.TrimStart();
                if (trimmed.StartsWith("//") || trimmed.StartsWith("/*")) continue;

                // Check for common common misuse: calling a proc without parentheses when it needs args
                var procMatch = Regex.Match(trimmed, @"^\s*(\w+)\s*$");
                // The dictionary lookup ignores case, but the name check below uses exact
                // equality, so "Sleep" alone on a line passes this test yet raises no warning.
                if (procMatch.Success && BuiltinSignatures.ContainsKey(procMatch.Groups[1].Value))
                {
                    string name = procMatch.Groups[1].Value;
                    // Only these four built-ins are flagged when written as a bare word on their
                    // own line.
                    if (name == "sleep" || name == "del" || name == "spawn" || name == "CRASH")
                    {
                        // Example: a line containing just "sleep" yields DM0020 at the column
                        // where "sleep" starts.
                        _diagnostics.Add(new Diagnostic
                        {
                            Line = i + 1,
                            Column = line.IndexOf(name) + 1,
                            Length = name.Length,
                            Message = $"'{name}' called without arguments — did you mean {name}()?",
                            Severity = DiagSeverity.Warning,
                            Code = "DM0020"
                        });
                    }
                }

                // Check for missing closing quotes
                int quotes = 0;
                // Set by a backslash so that the next character, such as an escaped quote, is not
                // counted.
                bool escaped = false;
                // Example: `world << "say \"hi\""` counts 2 quotes because the escaped ones are
                // skipped, so no warning; `src << "oops` counts 1 and is flagged.
                for (int j = 0; j < trimmed.Length; j++)
                {
                    if (escaped) { escaped = false; continue; }
                    if (trimmed[j] == '\\') { escaped = true; continue; }
                    if (trimmed[j] == '"') quotes++;
                }
                // An odd count means a quote opened on this line is not closed on it; each line is
                // judged on its own.
                if (quotes % 2 != 0 && !trimmed.StartsWith("//"))
                {
                    // Column is fixed at 1 and Length is the trimmed length of the line.
                    _diagnostics.Add(new Diagnostic
                    {
                        Line = i + 1,
                        Column = 1,
                        Length = trimmed.Length,
                        Message = "Possible unterminated string literal.",
                        Severity = DiagSeverity.Warning,
                        Code = "DM0030"
                    });
                }
            }
        }

        /// <summary>
        /// Reduces a declaration's parameter text to bare names, used for signature help.
        /// </summary>
        private static List<string> ParseParamList(string paramText)
        {
            // "()" or whitespace-only parameter text gives an empty list rather than one empty
            // name.
            if (string.IsNullOrWhiteSpace(paramText)) return new List<string>();
            // Per comma-separated piece: strip a default value or an "as" clause, trim, then keep
            // the last word or path segment. Example: "var/mob/M as mob, b = 2" gives ["M", "b"].
            // Pieces that end up empty are dropped.
            return paramText.Split(',')
                .Select(p => Regex.Replace(p, @"=.*|\bas\b.*", "").Trim().Split(' ', '/').Last()) // b = 2, msg as text, mob/M: the name
                .Where(p => !string.IsNullOrEmpty(p))
                .ToList();
        }

        // Hardcoded DM Built-in Procedure Signatures
        private static readonly Dictionary<string, ProcSignature> _builtinSignatures;

        /// <summary>
        /// Builds the shared built-in table once per process; keys ignore case, and every entry
        /// leaves OwnerType empty and IsVerb false.
        /// </summary>
        static DmLiveAnalyzer()
        {
            _builtinSignatures = new Dictionary<string, ProcSignature>(StringComparer.OrdinalIgnoreCase)
            {
                //  Math 
                ["rand"]      = new() { Name = "rand", Parameters = new() { "low", "high" }, ReturnType = "num", Documentation = "rand(low?, high?) — Returns a random number between low and high (inclusive). If no args, returns 0.0 to 1.0." },
                ["abs"] = new() { Name = "abs", Parameters = new() { "n" }, ReturnType = "num", Documentation = "abs(n) — Returns the absolute value of n." },
                ["max"]       = new() { Name = "max", Parameters = new() { "..." }, ReturnType = "num", Documentation = "max(...) — Returns the maximum of all arguments." },
                ["min"]       = new() { Name = "min", Parameters = new() { "..." }, ReturnType = "num", Documentation = "min(...) — Returns the minimum of all arguments." },
                ["round"]     = new() { Name = "round", Parameters = new() { "n", "step" }, ReturnType = "num", Documentation = "round(n, step?) — Rounds n to the nearest step (or integer if no step)." },
                ["floor"]     = new() { Name = "floor", Parameters = new() { "n" }, ReturnType = "num", Documentation = "floor(n) — Returns the largest integer <= n." },
                ["ceil"]      = new() { Name = "ceil", Parameters = new() { "n" }, ReturnType = "num", Documentation = "ceil(n) — Returns the smallest integer >= n." },
                ["sqrt"]      = new() { Name = "sqrt", Parameters = new() { "n" }, ReturnType = "num", Documentation = "sqrt(n) — Returns the square root of n." },
                ["sin"]       = new() { Name = "sin", Parameters = new() { "angle" }, ReturnType = "num", Documentation = "sin(angle) — Returns the sine of angle (in degrees)." },
                ["cos"]       = new() { Name = "cos", Parameters = new() { "angle" }, ReturnType = "num", Documentation = "cos(angle) — Returns the cosine of angle (in degrees)." },
                ["tan"]       = new() { Name = "tan", Parameters = new() { "angle" }, ReturnType = "num", Documentation = "tan(angle) — Returns the tangent of angle (in degrees)." },
                ["log"]       = new() { Name = "log", Parameters = new() { "n", "base" }, ReturnType = "num", Documentation = "log(n, base?) — Returns the logarithm of n. Default base is e." },
                ["exp"]       = new() { Name = "exp", Parameters = new() { "n" }, ReturnType = "num", Documentation = "exp(n) — Returns e raised to the power n." },

                //  Text & Lists 
                ["length"] = new() { Name = "length", Parameters = new() { "E" }, ReturnType = "num", Documentation = "length(E) — Returns the length of a string or list." },
                ["copytext"]  = new() { Name = "copytext", Parameters = new() { "T", "Start", "End" }, ReturnType = "text", Documentation = "copytext(T, Start, End?) — Returns a copy of T from Start to End." },
                ["findtext"]  = new() { Name = "findtext", Parameters = new() { "Haystack", "Needle", "Start", "End" }, ReturnType = "num", Documentation = "findtext(Haystack, Needle, Start?, End?) — Finds Needle in Haystack, returns position or 0." },
                ["uppertext"] = new() { Name = "uppertext", Parameters = new() { "T" }, ReturnType = "text", Documentation = "uppertext(T) — Returns T converted to uppercase." },
                ["lowertext"] = new() { Name = "lowertext", Parameters = new() { "T" }, ReturnType = "text", Documentation = "lowertext(T) — Returns T converted to lowercase." },
                ["sorttext"]  = new() { Name = "sorttext", Parameters = new() { "T1", "T2" }, ReturnType = "num", Documentation = "sorttext(T1, T2) — Compares T1 and T2 lexicographically. Returns -1, 0, or 1." },
                ["cmptext"]   = new() { Name = "cmptext", Parameters = new() { "T1", "T2" }, ReturnType = "num", Documentation = "cmptext(T1, T2) — Case-insensitive comparison. Returns -1, 0, or 1." },
                ["replacetext"] = new() { Name = "replacetext", Parameters = new() { "Haystack", "Needle", "Replacement", "Start", "End" }, ReturnType = "text", Documentation = "replacetext(Haystack, Needle, Replacement, Start?, End?) — Replaces occurrences of Needle with Replacement." },
                ["splittext"] = new() { Name = "splittext", Parameters = new() { "T", "Delimiter" }, ReturnType = "list", Documentation = "splittext(T, Delimiter) — Splits T by Delimiter, returns a list." },
                ["jointext"]  = new() { Name = "jointext", Parameters = new() { "L", "Glue", "Start", "End" }, ReturnType = "text", Documentation = "jointext(L, Glue, Start?, End?) — Joins list items with Glue." },
                ["text2num"]  = new() { Name = "text2num", Parameters = new() { "T", "Radix" }, ReturnType = "num", Documentation = "text2num(T, Radix?) — Converts string T to a number." },
                ["num2text"]  = new() { Name = "num2text", Parameters = new() { "N", "Digits" }, ReturnType = "text", Documentation = "num2text(N, Digits?) — Converts number N to a string." },
                ["time2text"] = new() { Name = "time2text", Parameters = new() { "time", "format" }, ReturnType = "text", Documentation = "time2text(time, format?) — Converts a time value to a formatted string." },
                ["html_encode"] = new() { Name = "html_encode", Parameters = new() { "T" }, ReturnType = "text", Documentation = "html_encode(T) — Encodes T for safe HTML display (escapes <, >, &, etc.)." },
                ["html_decode"] = new() { Name = "html_decode", Parameters = new() { "T" }, ReturnType = "text", Documentation = "html_decode(T) — Decodes HTML entities in T." },
                ["url_encode"]  = new() { Name = "url_encode", Parameters = new() { "T" }, ReturnType = "text", Documentation = "url_encode(T) — URL-encodes string T." },
                ["url_decode"]  = new() { Name = "url_decode", Parameters = new() { "T" }, ReturnType = "text", Documentation = "url_decode(T) — URL-decodes string T." },
                ["ckey"]      = new() { Name = "ckey", Parameters = new() { "key" }, ReturnType = "text", Documentation = "ckey(key) — Returns the canonical key form of a player key (lowercase, no spaces)." },
                ["proper"]    = new() { Name = "proper", Parameters = new() { "T" }, ReturnType = "text", Documentation = "proper(T) — Returns T with words capitalized (proper case)." },
                ["istype"]    = new() { Name = "istype", Parameters = new() { "Var", "Type" }, ReturnType = "num", Documentation = "istype(Var, Type?) — Returns 1 if Var is an instance of Type (or any type if no Type)." },
                ["isnull"]    = new() { Name = "isnull", Parameters = new() { "Var" }, ReturnType = "num", Documentation = "isnull(Var) — Returns 1 if Var is null." },
                ["isnum"]     = new() { Name = "isnum", Parameters = new() { "Var" }, ReturnType = "num", Documentation = "isnum(Var) — Returns 1 if Var is a number." },
                ["istext"]    = new() { Name = "istext", Parameters = new() { "Var" }, ReturnType = "num", Documentation = "istext(Var) — Returns 1 if Var is a string." },
                ["ismob"]     = new() { Name = "ismob", Parameters = new() { "Var" }, ReturnType = "num", Documentation = "ismob(Var) — Returns 1 if Var is a /mob." },
                ["isobj"]     = new() { Name = "isobj", Parameters = new() { "Var" }, ReturnType = "num", Documentation = "isobj(Var) — Returns 1 if Var is an /obj." },
                ["isturf"]    = new() { Name = "isturf", Parameters = new() { "Var" }, ReturnType = "num", Documentation = "isturf(Var) — Returns 1 if Var is a /turf." },
                ["isarea"]    = new() { Name = "isarea", Parameters = new() { "Var" }, ReturnType = "num", Documentation = "isarea(Var) — Returns 1 if Var is an /area." },
                ["isclient"]  = new() { Name = "isclient", Parameters = new() { "Var" }, ReturnType = "num", Documentation = "isclient(Var) — Returns 1 if Var is a /client." },
                ["isloc"]     = new() { Name = "isloc", Parameters = new() { "Var" }, ReturnType = "num", Documentation = "isloc(Var) — Returns 1 if Var is an /atom (any locatable object)." },
                ["ispath"]    = new() { Name = "ispath", Parameters = new() { "Var", "Type" }, ReturnType = "num", Documentation = "ispath(Var, Type?) — Returns 1 if Var is a type path." },

                //  World & Search 
                ["locate"]    = new() { Name = "locate", Parameters = new() { "Type", "In" }, ReturnType = "/atom", Documentation = "locate(Type?, In?) — Locates an object of the given type in the world or a container." },
                ["view"]      = new() { Name = "view", Parameters = new() { "Dist", "Center" }, ReturnType = "list", Documentation = "view(Dist?, Center?) — Returns a list of atoms within Dist tiles of Center (or usr)." },
                ["range"]     = new() { Name = "range", Parameters = new() { "Dist", "Center" }, ReturnType = "list", Documentation = "range(Dist?, Center?) — Returns all atoms in a square range around Center." },
                ["hearers"]   = new() { Name = "hearers", Parameters = new() { "Dist", "Center" }, ReturnType = "list", Documentation = "hearers(Dist?, Center?) — Returns mobs that can hear (within range) of Center." },
                ["ohearers"]  = new() { Name = "ohearers", Parameters = new() { "Dist", "Center" }, ReturnType = "list", Documentation = "ohearers(Dist?, Center?) — Returns hearers excluding src." },
                ["pick"]      = new() { Name = "pick", Parameters = new() { "..." }, ReturnType = "null", Documentation = "pick(...) — Picks a random item from the arguments (or from a list if one arg)." },
                ["prob"]      = new() { Name = "prob", Parameters = new() { "P" }, ReturnType = "num", Documentation = "prob(P) — Returns 1 with probability P% (0–100)." },
                ["sleep"]     = new() { Name = "sleep", Parameters = new() { "N" }, ReturnType = "null", Documentation = "sleep(N) — Pauses the current proc for N ticks (world.tick_lag * 100ms each)." },
                ["spawn"]     = new() { Name = "spawn", Parameters = new() { "Delay" }, ReturnType = "null", Documentation = "spawn(Delay?) — Runs the following block asynchronously after Delay ticks." },

                //  I/O & UI 
                ["alert"]     = new() { Name = "alert", Parameters = new() { "Usr", "Message", "Title", "Button1", "Button2", "Button3" }, ReturnType = "text", Documentation = "alert(Usr?, Message, Title?, Button1?, Button2?, Button3?) — Shows a dialog box to Usr." },
                ["prompt"]    = new() { Name = "prompt", Parameters = new() { "Usr", "Message", "Title", "Default" }, ReturnType = "text", Documentation = "prompt(Usr?, Message, Title?, Default?) — Shows a text input prompt." },
                ["input"]     = new() { Name = "input", Parameters = new() { "Usr", "Message", "Title", "Default" }, ReturnType = "text", Documentation = "input(Usr?, Message, Title?, Default?) in typelist — Modal input prompt with type constraint." },
                ["output"]    = new() { Name = "output", Parameters = new() { "Msg", "Control" }, ReturnType = "null", Documentation = "output(Msg, Control) — Sends a message to a specific browser panel." },
                ["browse"]    = new() { Name = "browse", Parameters = new() { "Body", "Options" }, ReturnType = "null", Documentation = "browse(Body, Options?) — Opens an HTML browser window for usr." },
                ["browse_rsc"] = new() { Name = "browse_rsc", Parameters = new() { "File", "FileName" }, ReturnType = "null", Documentation = "browse_rsc(File, FileName?) — Sends a resource file to the client." },
                ["winset"]    = new() { Name = "winset", Parameters = new() { "Player", "ControlId", "Params" }, ReturnType = "null", Documentation = "winset(Player, ControlId, Params) — Sets skin control parameters for Player." },
                ["winget"]    = new() { Name = "winget", Parameters = new() { "Player", "ControlId", "Params" }, ReturnType = "text", Documentation = "winget(Player, ControlId, Params) — Gets a skin control parameter for Player." },
                ["winexists"] = new() { Name = "winexists", Parameters = new() { "Player", "ControlId" }, ReturnType = "num", Documentation = "winexists(Player, ControlId) — Returns 1 if the control exists in Player's skin." },
                ["winshow"]   = new() { Name = "winshow", Parameters = new() { "Player", "Window", "Show" }, ReturnType = "null", Documentation = "winshow(Player, Window, Show) — Shows or hides a window in Player's skin." },
                ["stat"]      = new() { Name = "stat", Parameters = new() { "Name", "Value" }, ReturnType = "null", Documentation = "stat(Name, Value?) — Adds a stat entry to the current stat panel." },
                ["statpanel"] = new() { Name = "statpanel", Parameters = new() { "Panel", "Name", "Value" }, ReturnType = "null", Documentation = "statpanel(Panel, Name?, Value?) — Sets the current stat panel or adds a stat entry." },
                ["sound"]     = new() { Name = "sound", Parameters = new() { "File", "Repeat", "Wait", "Channel", "Volume" }, ReturnType = "/sound", Documentation = "sound(File?, Repeat?, Wait?, Channel?, Volume?) — Creates a /sound datum." },
                ["image"]     = new() { Name = "image", Parameters = new() { "Icon", "Loc", "IconState", "Layer", "Dir" }, ReturnType = "/image", Documentation = "image(Icon?, Loc?, IconState?, Layer?, Dir?) — Creates a /image datum." },
                ["icon"]      = new() { Name = "icon", Parameters = new() { "Icon", "IconState", "Dir", "Frame" }, ReturnType = "/icon", Documentation = "icon(Icon?, IconState?, Dir?, Frame?) — Creates an /icon datum." },
                ["rgb"]       = new() { Name = "rgb", Parameters = new() { "R", "G", "B", "A" }, ReturnType = "text", Documentation = "rgb(R, G, B, A?) — Returns an RGB(A) color string like #RRGGBB." },
                ["rgb2num"]   = new() { Name = "rgb2num", Parameters = new() { "rgb", "channel" }, ReturnType = "num", Documentation = "rgb2num(rgb, channel?) — Converts a color string to a numeric channel value." },
                ["animate"]   = new() { Name = "animate", Parameters = new() { "Object", "..." }, ReturnType = "null", Documentation = "animate(Object, ...) — Animates an object's visual properties over time." },
                ["flick"]     = new() { Name = "flick", Parameters = new() { "Icon", "Object" }, ReturnType = "null", Documentation = "flick(Icon, Object) — Briefly changes an object's icon state." },

                //  Movement & Directions 
                ["get_dir"]   = new() { Name = "get_dir", Parameters = new() { "Loc1", "Loc2" }, ReturnType = "num", Documentation = "get_dir(Loc1, Loc2) — Returns the direction from Loc1 to Loc2." },
                ["get_dist"]  = new() { Name = "get_dist", Parameters = new() { "Loc1", "Loc2" }, ReturnType = "num", Documentation = "get_dist(Loc1, Loc2) — Returns the distance in steps between Loc1 and Loc2." },
                ["get_step"]  = new() { Name = "get_step", Parameters = new() { "Ref", "Dir" }, ReturnType = "/turf", Documentation = "get_step(Ref, Dir) — Returns the turf one step from Ref in direction Dir." },
                ["step"]      = new() { Name = "step", Parameters = new() { "Ref", "Dir", "Speed" }, ReturnType = "num", Documentation = "step(Ref, Dir, Speed?) — Moves Ref one step in direction Dir. Returns 1 on success." },
                ["walk"]      = new() { Name = "walk", Parameters = new() { "Ref", "Dir", "Lag", "Speed" }, ReturnType = "null", Documentation = "walk(Ref, Dir, Lag?, Speed?) — Continuously walks Ref in direction Dir." },
                ["walk_to"]   = new() { Name = "walk_to", Parameters = new() { "Ref", "Goal", "Min", "Lag", "Speed" }, ReturnType = "null", Documentation = "walk_to(Ref, Goal, Min?, Lag?, Speed?) — Walks Ref toward Goal." },
                ["walk_away"] = new() { Name = "walk_away", Parameters = new() { "Ref", "Goal", "Max", "Lag", "Speed" }, ReturnType = "null", Documentation = "walk_away(Ref, Goal, Max?, Lag?, Speed?) — Walks Ref away from Goal." },
                ["turn"]      = new() { Name = "turn", Parameters = new() { "Dir", "Angle" }, ReturnType = "num", Documentation = "turn(Dir, Angle) — Rotates Dir by Angle degrees." },

                //  Lists & Misc 
                ["list2params"] = new() { Name = "list2params", Parameters = new() { "List" }, ReturnType = "text", Documentation = "list2params(List) — Converts a list to a URL parameter string (key=val&key2=val2)." },
                ["params2list"] = new() { Name = "params2list", Parameters = new() { "Params" }, ReturnType = "list", Documentation = "params2list(Params) — Parses a URL parameter string into an associative list." },
                ["sort"]      = new() { Name = "sort", Parameters = new() { "List", "Proc" }, ReturnType = "list", Documentation = "sort(List, Proc?) — Sorts List in place. Proc is an optional comparator." },
                ["shuffle"]   = new() { Name = "shuffle", Parameters = new() { "List" }, ReturnType = "list", Documentation = "shuffle(List) — Shuffles List randomly in place." },

                //  File I/O 
                ["fexists"]   = new() { Name = "fexists", Parameters = new() { "File" }, ReturnType = "num", Documentation = "fexists(File) — Returns 1 if the file exists." },
                ["file"]      = new() { Name = "file", Parameters = new() { "Path" }, ReturnType = "/file", Documentation = "file(Path) — Returns a file reference to Path." },
                ["file2text"] = new() { Name = "file2text", Parameters = new() { "File" }, ReturnType = "text", Documentation = "file2text(File) — Reads a file and returns its contents as a string." },
                ["text2file"] = new() { Name = "text2file", Parameters = new() { "Text", "File" }, ReturnType = "null", Documentation = "text2file(Text, File) — Writes Text to File." },
                ["shell"]     = new() { Name = "shell", Parameters = new() { "Command" }, ReturnType = "num", Documentation = "shell(Command) — Executes a shell command. Returns exit code." },

                //  Errors & Debugging 
                ["CRASH"]     = new() { Name = "CRASH", Parameters = new() { "Message" }, ReturnType = "null", Documentation = "CRASH(Message) — Terminates execution immediately with a runtime error. Cannot be caught." },
                ["EXCEPTION"] = new() { Name = "EXCEPTION", Parameters = new() { "Message", "Line" }, ReturnType = "/exception", Documentation = "EXCEPTION(Message, Line?) — Creates a new /exception datum." },

                //  Misc 
                ["new"]       = new() { Name = "new", Parameters = new() { "Type", "..." }, ReturnType = "null", Documentation = "new /TypePath(args...) — Creates a new instance of TypePath and calls New()." },
                ["del"]       = new() { Name = "del", Parameters = new() { "Object" }, ReturnType = "null", Documentation = "del(Object) — Deletes Object, removing it from the world and freeing memory." },
            };
        }
    }
}
