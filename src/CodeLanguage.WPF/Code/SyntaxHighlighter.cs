/*
 * Scans source text one line at a time with a hand-written character scanner and records each
 * recognised piece as a highlight token holding its zero-based line, start column, length,
 * category and text. HighlightCode clears and refills one shared list, and GetTokenCount,
 * GetTokensForLine and GetTokensByType only read that list, so they reflect the most recent
 * HighlightCode call. Within a line the checks run in a fixed order and the first match wins. No
 * state carries from one line to the next. Words are sorted into categories by three
 * case-insensitive sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace codelanguage
{
/// <summary>
/// Provides syntax-coloring data for source code used by editor display.
/// Tracks token count, per-line token retrieval, and type-based filtering.
/// </summary>
/// <remarks>
/// Internal editor utility — not part of the DM language itself.
/// Keyword and builtin-proc categories are hardcoded.
/// </remarks>
public class SyntaxHighlighter
    {
        /// <summary>
        /// Produces a list of syntax highlighting tokens for the given source code text.
        /// Each token carries its character position, length, and color category.
        /// </summary>
        /// <param name="sourceCode">The source code text to highlight.</param>
        /// <returns>A list of highlight tokens sorted by position.</returns>
        public List<HighlightToken> HighlightCode(string sourceCode)
        {
            // The returned list is this same instance, so a caller still holding an earlier result
            // sees it emptied and refilled by this call.
            _tokens.Clear();

            // Null or empty input returns the list just cleared, with no tokens.
            if (string.IsNullOrEmpty(sourceCode))
                return _tokens;

            // Splitting on both separators keeps '\r' out of line text for CRLF input, and
            // StringSplitOptions.None keeps empty lines so line numbers still match the source.
            string[] lines = sourceCode.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            for (int lineNum = 0; lineNum < lines.Length; lineNum++)
            {
                HighlightLine(lines[lineNum], lineNum);
            }

            return _tokens;
        }

        private void HighlightLine(string line, int lineNum)
        {
            // pos is a column within the line, and every branch below moves it forward by at least
            // one, so the loop always ends.
            int pos = 0;
            while (pos < line.Length)
            {
                char ch = line[pos];

                // Skip whitespace
                if (char.IsWhiteSpace(ch))
                {
                    pos++;
                    continue;
                }

                // Comments
                if (ch == '/' && pos + 1 < line.Length)
                {
                    // A line comment takes the rest of the line as one token and ends the scan of
                    // this line.
                    if (line[pos + 1] == '/')
                    {
                        _tokens.Add(new HighlightToken(lineNum, pos, line.Length - pos,
                            HighlightTokenType.Comment, line.Substring(pos)));
                        return;
                    }
                    // The comment token runs to the end of the line whether or not a closing
                    // marker appears, and the next line is scanned with no comment state.
                    if (line[pos + 1] == '*')
                    {
                        _tokens.Add(new HighlightToken(lineNum, pos, line.Length - pos,
                            HighlightTokenType.Comment, line.Substring(pos)));
                        return;
                    }
                }

                // Strings
                if (ch == '"')
                {
                    // The inner loop skips the character after a backslash, so for "a\"b" starting
                    // at column 0 the escaped quote is passed over and the closing quote at column
                    // 5 gives a token of length 6.
                    int endPos = pos + 1;
                    while (endPos < line.Length && line[endPos] != '"')
                    {
                        if (line[endPos] == '\\' && endPos + 1 < line.Length) endPos++;
                        endPos++;
                    }
                    // A string with no closing quote runs to the end of the line.
                    if (endPos < line.Length) endPos++; // include closing quote

                    string str = line.Substring(pos, endPos - pos);
                    _tokens.Add(new HighlightToken(lineNum, pos, str.Length,
                        HighlightTokenType.String, str));
                    pos = endPos;
                    continue;
                }

                // Numbers
                if (char.IsDigit(ch) || (ch == '0' && pos + 1 < line.Length && char.ToLower(line[pos + 1]) == 'x'))
                {
                    int endPos = pos + 1;

                    // Hex
                    if (ch == '0' && pos + 1 < line.Length && char.ToLower(line[pos + 1]) == 'x')
                    {
                        // Skips the 'x' and then takes hex digits, so "0x1F" becomes one token of
                        // length 4, and a bare "0x" becomes one of length 2.
                        endPos++;
                        while (endPos < line.Length && (char.IsDigit(line[endPos]) || "abcdefABCDEF".Contains(line[endPos])))
                            endPos++;
                    }
                    else
                    {
                        // Regular number
                        while (endPos < line.Length && char.IsDigit(line[endPos]))
                            endPos++;
                        // A dot is taken only when a digit follows, so "3.14" is one number while
                        // "3." gives the number "3" and then a punctuation token for the dot.
                        if (endPos < line.Length && line[endPos] == '.' &&
                            endPos + 1 < line.Length && char.IsDigit(line[endPos + 1]))
                        {
                            endPos++;
                            while (endPos < line.Length && char.IsDigit(line[endPos]))
                                endPos++;
                        }
                    }

                    string num = line.Substring(pos, endPos - pos);
                    _tokens.Add(new HighlightToken(lineNum, pos, num.Length,
                        HighlightTokenType.Number, num));
                    pos = endPos;
                    continue;
                }

                // Keywords and identifiers
                if (char.IsLetter(ch) || ch == '_')
                {
                    // Words start with a letter or underscore and continue through letters, digits
                    // and underscores.
                    int endPos = pos + 1;
                    while (endPos < line.Length && (char.IsLetterOrDigit(line[endPos]) || line[endPos] == '_'))
                        endPos++;

                    string word = line.Substring(pos, endPos - pos);
                    var tokenType = HighlightTokenType.Identifier;

                    // Keywords are checked before Types, so "null", which is in both sets, is
                    // always classed as a keyword.
                    if (Keywords.Contains(word))
                        tokenType = HighlightTokenType.Keyword;
                    else if (Types.Contains(word))
                        tokenType = HighlightTokenType.Type;
                    else if (BuiltinProcs.Contains(word))
                        tokenType = HighlightTokenType.BuiltinProc;

                    _tokens.Add(new HighlightToken(lineNum, pos, word.Length, tokenType, word));
                    pos = endPos;
                    continue;
                }

                // Slash-prefixed paths (types)
                if (ch == '/')
                {
                    // This branch also catches a '/' that ends the line. Because it comes before
                    // the operator check, a '/' that does not start a comment is always classed as
                    // a Type, for example "/obj/item" as one token.
                    int endPos = pos + 1;
                    while (endPos < line.Length && (char.IsLetterOrDigit(line[endPos]) || line[endPos] == '/' || line[endPos] == '_'))
                        endPos++;

                    string path = line.Substring(pos, endPos - pos);
                    _tokens.Add(new HighlightToken(lineNum, pos, path.Length, HighlightTokenType.Type, path));
                    pos = endPos;
                    continue;
                }

                // Preprocessor
                if (ch == '#')
                {
                    // Only the directive word is taken, for example "#define" with length 7;
                    // whatever follows is scanned as ordinary tokens.
                    int endPos = pos + 1;
                    while (endPos < line.Length && char.IsLetterOrDigit(line[endPos]))
                        endPos++;
                    string directive = line.Substring(pos, endPos - pos);
                    _tokens.Add(new HighlightToken(lineNum, pos, directive.Length,
                        HighlightTokenType.Preprocessor, directive));
                    pos = endPos;
                    continue;
                }

                // Operators
                if (IsOperatorStart(ch))
                {
                    int endPos = pos + 1;
                    if (endPos < line.Length)
                    {
                        // Reading two characters is in range because endPos < line.Length
                        // guarantees the next character exists.
                        string op2 = line.Substring(pos, 2);
                        if (IsTwoCharOperator(op2))
                            endPos++;
                    }

                    string op = line.Substring(pos, endPos - pos);
                    _tokens.Add(new HighlightToken(lineNum, pos, op.Length,
                        HighlightTokenType.Operator, op));
                    pos = endPos;
                    continue;
                }

                // Punctuation
                if (IsPunctuation(ch))
                {
                    // Each punctuation character becomes its own one-character token.
                    _tokens.Add(new HighlightToken(lineNum, pos, 1,
                        HighlightTokenType.Punctuation, ch.ToString()));
                    pos++;
                    continue;
                }

                // Unknown - skip
                pos++;
            }
        }

        private bool IsOperatorStart(char ch)
        {
            return "+-*/%<>=!&|^~?:".Contains(ch);
        }

        /// <summary>
        /// Only these pairs are merged, so "+=" becomes two tokens, "+" and "=".
        /// </summary>
        private bool IsTwoCharOperator(string op)
        {
            return new[] { "++", "--", "==", "!=", "<=", ">=", "&&", "||", "<<", ">>", "**" }.Contains(op);
        }

        private bool IsPunctuation(char ch)
        {
            return "()[]{},.;".Contains(ch);
        }

        public int GetTokenCount()
        {
            return _tokens.Count;
        }

        public List<HighlightToken> GetTokensForLine(int lineNum)
        {
            // Compares against the zero-based line numbers that HighlightCode assigns, scanning
            // every stored token on each call.
            return _tokens.Where(t => t.StartLine == lineNum).ToList();
        }

        public List<HighlightToken> GetTokensByType(HighlightTokenType type)
        {
            // Results keep the scan order, which is by line and then by column.
            return _tokens.Where(t => t.Type == type).ToList();
        }

        /// <summary>
        /// Shared by all methods and replaced in place by each HighlightCode call.
        /// </summary>
        private List<HighlightToken> _tokens = new();

        /// <summary>
        /// The ordinal ignore-case comparer makes "IF" and "If" count as keywords too.
        /// </summary>
        private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
        {
            "if", "else", "for", "while", "do", "switch", "case", "default",
            "break", "continue", "return", "spawn", "sleep", "var", "static",
            "const", "global", "tmp", "local", "proc", "verb", "set", "topic",
            "new", "del", "true", "false", "null", "in", "as", "to", "try",
            "catch", "throw", "goto", "label", "step"
        };

        /// <summary>
        /// "null" appears here as well, but the keyword check comes first, so it never gets this
        /// category.
        /// </summary>
        private static readonly HashSet<string> Types = new(StringComparer.OrdinalIgnoreCase)
        {
            "null", "num", "text", "path", "list", "icon", "matrix", "color",
            "savefile", "datum", "obj", "mob", "turf", "area", "sound", "image",
            "client", "regex", "world"
        };

        /// <summary>
        /// Matching ignores case, so "FindTextEx" and "findtextex" are both treated as built-in
        /// procs.
        /// </summary>
        private static readonly HashSet<string> BuiltinProcs = new(StringComparer.OrdinalIgnoreCase)
        {
            "alert", "output", "input", "rand", "sqrt", "sin", "cos", "abs",
            "length", "copytext", "findtext", "findtextEx", "ckey", "capitalize",
            "turn", "get_dir", "icon_states", "view", "oview", "range", "getx",
            "gety", "getz", "setx", "sety", "setz"
        };
    }
}
