/*
 * Turns source text into a token list in two passes. Tokenize moves a cursor (_start/_current with
 * _line/_column) over the normalized text, skips whitespace and comments, and hands each token to
 * ScanToken and its per-kind scanners. ProcessIndentation then regroups those tokens by source
 * line and inserts generated braces, marked IsIndentation, wherever leading indentation grows or
 * shrinks; source '{' blocks and open brackets suspend or adjust that check. Most scan problems
 * become Error tokens, but an unterminated block comment throws ParseError. The cursor is never
 * reset, so a second Tokenize call on the same instance yields only an end token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace codelanguage;

/// <summary>
/// Converts source text into a flat <see cref="Token"/> stream with synthetic <see cref="TokenType.LeftBrace"/>,
/// <see cref="TokenType.RightBrace"/>, and <see cref="TokenType.Error"/> tokens.
/// </summary>
/// <param name="source">Document text; line endings are normalized to LF.</param>
/// <param name="file">File path stamped on each token.</param>
public class Lexer(string source, string file = "")
{
    /// <summary>
    /// CRLF is replaced before lone CR, so "a\r\nb" becomes "a\nb" rather than "a\n\nb"; from here
    /// on only '\n' ends a line.
    /// </summary>
    private readonly string _source = source.Replace("\r\n", "\n").Replace('\r', '\n');
    private readonly string _file = file;
    /// <summary>
    /// _start and _current bound the current lexeme in _source; _startLine/_startColumn hold the
    /// 1-based position where it began, and _line/_column track the cursor through Advance.
    /// </summary>
    private int _start = 0;
    private int _current = 0;
    private int _startLine = 1, _startColumn = 1;
    private int _line = 1, _column = 1;
    /// <summary>Marks an escaped "\[" / "\]" in a string token's value: the parser keeps it out of embedded expressions.</summary>
    internal const char BracketEscape = '\uE000';

    /// <summary>
    /// Tokenizes the full source, then inserts synthetic brace pairs for offside indentation layout.
    /// </summary>
    /// <returns>Token list ending with <see cref="TokenType.Eof"/>.</returns>
    public List<Token> Tokenize()
    {
        var tokens = new List<Token>();
        while (!IsAtEnd())
        {
            // Start fields are captured before scanning so that MakeToken and ErrorToken stamp
            // each token with the position of its first character.
            _start = _current;
            _startLine = _line;
            _startColumn = _column;

            char c = Peek();
            // Newlines and indentation make no tokens; layout is rebuilt later from the raw text
            // through BuildLineIndentMap.
            if (char.IsWhiteSpace(c))
            {
                Advance();
                continue;
            }

            // Skip comments
            if (c == '/' && (PeekNext() == '/' || PeekNext() == '*'))
            {
                SkipComment();
                continue;
            }

            var t = ScanToken();
            // EndLine is later than Line for multi-line literals; ProcessIndentation uses it so
            // that code continuing on a literal's last line is not checked as a new layout line.
            t.EndLine = _line;
            tokens.Add(t);
        }
        tokens.Add(new(TokenType.Eof, "", _line, _column, _file));
        // The Eof added above is dropped during line grouping, and a new one is appended after the
        // generated closing braces.
        return ProcessIndentation(tokens);
    }

    /// <summary>
    /// Groups tokens by line and derives block structure from each line's leading indentation
    /// (0-based columns). Mixed tab/space leading whitespace produces an <see cref="TokenType.Error"/>.
    /// </summary>
    private List<Token> ProcessIndentation(List<Token> tokens)
    {
        var result = new List<Token>();
        // Keys are 1-based line numbers, matching token lines, with tabs already expanded to
        // widths.
        var lineIndentMap = BuildLineIndentMap();
        // Split from the same normalized text, so token line N is at index N-1; used only for the
        // mixed-whitespace check.
        var sourceLines = _source.Split('\n');

        // Active indentation widths; the bottom entry is the baseline, and every pop loop keeps at
        // least one entry.
        var indentStack = new Stack<int>();
        indentStack.Push(0);

        // Tracks declaration blocks opened with '{' that do not yet have a body baseline.
        // The first later line establishes that baseline even when it is not deeper than the
        // declaration header (for example, implicit properties such as `pub int x { 0 }`).
        // Multiple consecutive opening braces remain pending until one body line is available.
        var pendingExplicitBlocks = new Stack<ExplicitBlockIndent>();
        // While above zero, lines are continuations of a bracketed expression and get no
        // indentation check; braces are not counted here.
        int bracketDepth = 0;
        // Highest EndLine of tokens already emitted; a line is treated as a new layout line only
        // when it starts after it.
        int lastIndentedTokenLine = 0;

        // First, group tokens into lines
        int currentLine = -1;
        // Tokens arrive in scan order, so each line's tokens are contiguous and one pass can cut
        // the list at each change of Line.
        var lineTokens = new List<List<Token>>();
        var currentLineTokens = new List<Token>();

        foreach (var t in tokens)
        {
            if (t.Type == TokenType.Eof)
            {
                if (currentLineTokens.Count > 0)
                    lineTokens.Add(currentLineTokens);
                break;
            }

            if (t.Line != currentLine)
            {
                if (currentLineTokens.Count > 0)
                {
                    lineTokens.Add(currentLineTokens);
                    currentLineTokens = [];
                }
                currentLine = t.Line;
            }
            currentLineTokens.Add(t);
        }

        // Initialize baseline indentation from the first code line
        if (lineTokens.Count > 0 && lineTokens[0].Count > 0)
        {
            // The baseline becomes the first code line's indentation, so code that is indented as
            // a whole opens no block. Example: first line at width 4 gives a stack of [4], and
            // later lines at 4 emit nothing.
            indentStack.Pop();
            indentStack.Push(lineIndentMap[lineTokens[0][0].Line]);
        }

        foreach (var line in lineTokens)
        {
            var firstToken = line[0];
            // The fallback turns the 1-based token column into a 0-based width.
            int currentIndent = lineIndentMap.TryGetValue(firstToken.Line, out int val) ? val : firstToken.Column - 1; // Fallback to 0-indexed token column
            // This snapshot is only used when the indentation check runs, and that check never
            // runs on a line whose pops happen just below.
            int topIndent = indentStack.Peek();

            // Explicit closing braces are normally emitted in source order. Exception:
            // when an indentation block must be closed while the stream is expecting a
            // later explicit '}', the generated closer must come first, because that
            // explicit close belongs to the just-generated block whose indentation was
            // about to be restored.
            bool closeGeneratedBeforeExplicit = pendingExplicitBlocks.Count > 0 && line[0].Type == TokenType.RightBrace && !line[0].IsIndentation;
            // Skipped when the block has no body line yet, as with '{' followed directly by '}',
            // so nothing is closed early.
            if (closeGeneratedBeforeExplicit && pendingExplicitBlocks.Peek().Baseline is int addedBaseline)
            {
                // Closes the indentation levels opened inside the block before its source '}'.
                // Example: baseline 4 with nested body at 8 gives a stack of [0,4,8]; a line
                // starting with '}' emits one generated '}' and leaves [0,4].
                while (indentStack.Count > 1 && indentStack.Peek() > addedBaseline)
                {
                    indentStack.Pop();
                    result.Add(new Token(TokenType.RightBrace, "}", firstToken.Line, firstToken.Column, _file) { IsIndentation = true });
                }

                // A baseline that the block itself pushed is popped without emitting a brace,
                // because the source '}' closes that level.
                if (pendingExplicitBlocks.Peek().OwnsBaseline && indentStack.Count > 1 && indentStack.Peek() == addedBaseline)
                    indentStack.Pop();
            }

            // Outside explicit blocks and brackets, each new code line is checked
            // against the indentation stack.
            bool enforceTopLevelFileStart = pendingExplicitBlocks.Count == 0 && bracketDepth == 0 && firstToken.Line > lastIndentedTokenLine;

            // Pending explicit braces own the next body line even when that line starts
            // less indented or at the declaration's own indentation, as with one-line
            // indexed or property bodies in CraftScript.
            if (pendingExplicitBlocks.Count > 0 && !closeGeneratedBeforeExplicit && bracketDepth == 0 && firstToken.Line > lastIndentedTokenLine)
            {
                // The innermost open source block is the one the next body line belongs to.
                var pending = pendingExplicitBlocks.Peek();
                // The first body line fixes the baseline. Example: `x {` at width 0 then a body at
                // 4 pushes 4 and sets OwnsBaseline; a body at 0 records 0 and pushes nothing, so
                // no generated braces appear.
                if (pending.Baseline == null)
                {
                    pending.Baseline = currentIndent;
                    if (currentIndent > indentStack.Peek())
                    {
                        indentStack.Push(currentIndent);
                        pending.OwnsBaseline = true;
                    }
                }
                else
                {
                    // Once the baseline exists, later lines in the block get the normal check, so
                    // nested indentation inside source braces still yields generated braces.
                    enforceTopLevelFileStart = true;
                }
            }

            if (enforceTopLevelFileStart)
            {
                // Token lines are 1-based, and the array index is 0-based.
                string physicalLine = sourceLines[firstToken.Line - 1];
                // Reject a block whose source indentation mixes tabs and spaces
                string indentPrefix = new(physicalLine.TakeWhile(c => c == ' ' || c == '\t').ToArray());
                // Only checked lines are tested; the error is emitted ahead of the line's tokens
                // and processing continues. The width still counts, for example a tab plus two
                // spaces measures 6.
                if (indentPrefix.Contains(' ') && indentPrefix.Contains('\t'))
                    result.Add(new Token(TokenType.Error, "Mixed tabs and spaces in indentation. Use one indentation style.", firstToken.Line, 1, _file));

                // Any increase opens exactly one level; going from 0 to 8 pushes 8 and emits a
                // single '{'.
                if (currentIndent > topIndent)
                {
                    indentStack.Push(currentIndent);
                    result.Add(new Token(TokenType.LeftBrace, "{", firstToken.Line, firstToken.Column, _file) { IsIndentation = true });
                }
                else if (currentIndent < topIndent)
                {
                    // Each deeper level closes with its own '}'. Example: a stack of [0,4,8] and a
                    // line at 0 emit two. A line at 2 pops both, finds 0 on top and reports an
                    // error, and 2 is not pushed.
                    while (indentStack.Count > 1 && indentStack.Peek() > currentIndent)
                    {
                        indentStack.Pop();
                        result.Add(new Token(TokenType.RightBrace, "}", firstToken.Line, firstToken.Column, _file) { IsIndentation = true });
                    }
                    if (indentStack.Peek() != currentIndent)
                        result.Add(new Token(TokenType.Error, "Inconsistent indentation: dedent must match an enclosing indentation level.", firstToken.Line, 1, _file));
                }
            }

            // The line's own tokens follow any generated braces or error.
            result.AddRange(line);

            // Track explicit brace blocks and bracket nesting for the following lines
            if (line.Count > 0)
            {
                // Max over EndLine covers a multi-line literal that ends this line's token run.
                lastIndentedTokenLine = line.Max(t => t.EndLine);
                // Pending explicit braces own their body until their matching close.
                foreach (var tok in line)
                {
                    // Only source braces are tracked; generated ones carry IsIndentation. A source
                    // '}' with no open source block changes neither stack.
                    if (!tok.IsIndentation && tok.Type == TokenType.LeftBrace)
                        pendingExplicitBlocks.Push(new ExplicitBlockIndent());
                    else if (!tok.IsIndentation && tok.Type == TokenType.RightBrace && pendingExplicitBlocks.Count > 0)
                    {
                        var closed = pendingExplicitBlocks.Pop();
                        // Pops the block's own level when its '}' was not at the start of a line
                        // and so was not handled above.
                        if (closed.OwnsBaseline && indentStack.Count > 1 && indentStack.Peek() == closed.Baseline)
                            indentStack.Pop();
                    }

                    // '?[' opens like '[' and is closed by ']'. The depth is clamped at zero, so a
                    // stray closer cannot make later lines skip the check.
                    if (tok.Type is TokenType.LeftParen or TokenType.LeftBracket or TokenType.QuestionLeftBracket)
                        bracketDepth++;
                    else if (tok.Type is TokenType.RightParen or TokenType.RightBracket)
                        bracketDepth = Math.Max(0, bracketDepth - 1);
                }
            }
        }

        // Every level still open at the end closes at the last token's line, column 1.
        while (indentStack.Count > 1)
        {
            indentStack.Pop();
            result.Add(new Token(TokenType.RightBrace, "}", tokens.Count > 0 ? tokens[^1].Line : 1, 1, _file) { IsIndentation = true });
        }

        // tokens.Last() is the Eof from Tokenize, so the final Eof keeps the real end position.
        result.Add(new Token(TokenType.Eof, "", tokens.Last().Line, tokens.Last().Column, _file));
        return result;
    }

    /// <summary>
    /// For each 1-based source line, stores leading indentation width in columns (tab stops of 4).
    /// </summary>
    private Dictionary<int, int> BuildLineIndentMap()
    {
        var map = new Dictionary<int, int>();
        // Normalize CRLF/CR to LF, split into lines, and expand tabs to the next multiple of four.
        var sourceLines = _source.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (int i = 0; i < sourceLines.Length; i++)
        {
            string line = sourceLines[i];
            // Leading spaces add 1 and a tab moves to the next multiple of 4: "  \t" measures 4
            // and "\t\t" measures 8. Whitespace-only lines also get entries.
            int indent = 0;
            foreach (char c in line)
            {
                if (c == ' ') indent++;
                else if (c == '\t') indent += 4 - (indent % 4);
                else break;
            }
            map[i + 1] = indent;
        }
        return map;
    }

    /// <summary>Skips <c>//</c> to end-of-line or <c>/*</c> … <c>*/</c>.</summary>
    private void SkipComment()
    {
        // A line comment stops before '\n', leaving the newline for the whitespace skip in
        // Tokenize.
        if (Peek() == '/' && PeekNext() == '/')
        {
            while (Peek() != '\n' && Peek() != '\0') Advance();
        }
        else if (Peek() == '/' && PeekNext() == '*')
        {
            Advance();
            Advance();
            while (Peek() != '\0')
            {
                if (Peek() == '*' && PeekNext() == '/')
                {
                    Advance();
                    Advance();
                    return;
                }
                Advance();
            }
            // The error position is the comment's start, because Tokenize set the start fields
            // before calling here.
            throw new ParseError("Unterminated block comment. Expected '*/'.", _startLine, _startColumn, _file);
        }
    }

    /// <summary>Dispatches identifiers, literals, and punctuation.</summary>
    private Token ScanToken()
    {
        // The first character is consumed here, so each scanner continues from _start + 1 and
        // MakeToken takes the lexeme from _start.
        char c = Advance();
        if (char.IsLetter(c) || c == '_') return ScanIdentifier();
        if (char.IsDigit(c)) return ScanNumber();
        if (c == '"') return ScanString();
        if (c == '\'') return ScanPathString();
        return MatchSymbol(c);
    }

    /// <summary>Maps punctuation / operators to token types (maximal munch for compound operators).</summary>
    private Token MatchSymbol(char c)
    {
        // Longer operators are tried first. Examples: "**=" gives StarStarEqual, "<=>" gives
        // LessGreaterEqual, "<<=" gives LessLessEqual, and "^^=" gives CaretCaret followed by a
        // separate Assign.
        switch (c)
        {
            case '+': return Match('+') ? MakeToken(TokenType.PlusPlus) : (Match('=') ? MakeToken(TokenType.PlusEqual) : MakeToken(TokenType.Plus));
            case '-': return Match('-') ? MakeToken(TokenType.MinusMinus) : (Match('=') ? MakeToken(TokenType.MinusEqual) : MakeToken(TokenType.Minus));
            case '*':
                if (Match('*'))
                    return Match('=') ? MakeToken(TokenType.StarStarEqual) : MakeToken(TokenType.StarStar);
                return Match('=') ? MakeToken(TokenType.StarEqual) : MakeToken(TokenType.Star);
            case '/':
                if (Match('=')) return MakeToken(TokenType.SlashEqual);
                return MakeToken(TokenType.Slash);
            case '%':
                if (Match('='))
                    return MakeToken(TokenType.PercentEqual);
                if (Match('%'))
                    return Match('=') ? MakeToken(TokenType.PercentPercentEqual) : MakeToken(TokenType.PercentPercent);
                return MakeToken(TokenType.Percent);
            case '=':
                if (Match('=')) return MakeToken(TokenType.EqualEqual);
                if (Match('>')) return MakeToken(TokenType.Arrow);
                return MakeToken(TokenType.Assign);
            case '!': return Match('=') ? MakeToken(TokenType.NotEqual) : MakeToken(TokenType.Not);
            case '<':
                if (Match('='))
                    return Match('>') ? MakeToken(TokenType.LessGreaterEqual) : MakeToken(TokenType.LessEqual);
                if (Match('>')) return MakeToken(TokenType.LessGreater);
                if (Match('<')) return MakeToken(Match('=') ? TokenType.LessLessEqual : TokenType.LessLess);
                return MakeToken(TokenType.Less);
            case '>':
                if (Match('=')) return MakeToken(TokenType.GreaterEqual);
                if (Match('>')) return MakeToken(Match('=') ? TokenType.GreaterGreaterEqual : TokenType.GreaterGreater);
                return MakeToken(TokenType.Greater);
            case '&':
                if (Match('&'))
                    return Match('=') ? MakeToken(TokenType.AmpersandAmpersandEqual) : MakeToken(TokenType.AmpersandAmpersand);
                return Match('=') ? MakeToken(TokenType.AmpersandEqual) : MakeToken(TokenType.Ampersand);
            case '|':
                if (Match('|'))
                    return Match('=') ? MakeToken(TokenType.PipePipeEqual) : MakeToken(TokenType.PipePipe);
                return Match('=') ? MakeToken(TokenType.PipeEqual) : MakeToken(TokenType.Pipe);
            case '^':
                if (Match('^')) return MakeToken(TokenType.CaretCaret);
                return Match('=') ? MakeToken(TokenType.CaretEqual) : MakeToken(TokenType.Caret);
            case '~':
                if (Match('=')) return MakeToken(TokenType.TildeEqual);
                if (Match('!')) return MakeToken(TokenType.TildeExclaim);
                return MakeToken(TokenType.Tilde);
            case ':':
                return Match(':') ? MakeToken(TokenType.ColonColon) : (Match('=') ? MakeToken(TokenType.ColonEqual) : MakeToken(TokenType.Colon));
            case '?':
                if (Match('?')) return MakeToken(TokenType.Coalesce);
                if (Match('.')) return MakeToken(TokenType.QuestionDot);
                if (Match(':')) return MakeToken(TokenType.QuestionColon);
                if (Match('[')) return MakeToken(TokenType.QuestionLeftBracket);
                return MakeToken(TokenType.Question);
            case '.':
                // ".." gives DotDot, and "..." gives DotDot followed by Dot.
                if (Peek() == '.') { Advance(); return MakeToken(TokenType.DotDot); }
                return MakeToken(TokenType.Dot);
            case '@':
                // Raw string literal (starts with @)
                return ScanRawString();
            case '(': return MakeToken(TokenType.LeftParen);
            case ')': return MakeToken(TokenType.RightParen);
            case '{': 
                // Any '{' directly followed by '"' starts a document string; `{ "x" }` with a
                // space stays a brace, a string literal and a brace.
                if (Peek() == '"')
                {
                    Advance(); // consume '"'
                    return ScanDocumentString();
                }
                return MakeToken(TokenType.LeftBrace);
            case '}': return MakeToken(TokenType.RightBrace);
            case '[': return MakeToken(TokenType.LeftBracket);
            case ']': return MakeToken(TokenType.RightBracket);
            case ';': return MakeToken(TokenType.Semicolon);
            case ',': return MakeToken(TokenType.Comma);
            // Error
            case '#': return MakeToken(TokenType.Error);
            // The offending character stays consumed, so scanning resumes after it and only one
            // error is produced.
            default: return ErrorToken("Unexpected character"); 
        }
    }

    /// <summary>Scans <c>@"…"</c> or complex raw strings; error token on invalid input.</summary>
    private Token ScanRawString()
    {
        if (IsAtEnd()) return ErrorToken("Unexpected '@'");
        char next = Peek();
        // In the @"..." form there are no escapes, so the content cannot hold '"'; it can span
        // lines.
        if (next == '"')
        {
            Advance();
            int contentStart = _current;
            while (!IsAtEnd() && Peek() != '"') Advance();
            if (IsAtEnd()) 
                return ErrorToken("Unterminated raw string");
            Advance(); // consume closing quote
            // The length excludes the closing quote that was just consumed.
            string value = _source.Substring(contentStart, _current - contentStart - 1);
            return new Token(TokenType.StringLiteral, value, _startLine, _startColumn, _file);
        }
        else if (next == '{' && PeekNext() == '"')
        {
            Advance(); // consume '{'
            Advance(); // consume '"'
            // A newline right after the opener and one trailing newline are dropped, so
            // @{"\nabc\n"} yields "abc".
            if (Peek() == '\n') Advance(); // skip leading newline
            int contentStart = _current;
            while (!IsAtEnd())
            {
                if (Peek() == '"' && PeekNext() == '}')
                {
                    Advance(); // consume closing '"'
                    Advance(); // consume closing '}'
                    string value = _source.Substring(contentStart, _current - contentStart - 2);
                    if (value.EndsWith("\n"))
                        value = value.Substring(0, value.Length - 1);
                    return new Token(TokenType.StringLiteral, value, _startLine, _startColumn, _file);
                }
                Advance();
            }
            return ErrorToken("Unterminated complex raw string");
        }
        else if (next == '(')
        {
            Advance(); // consume '('
            // In the delimiter form, @(END) ... END, the delimiter is the text between the
            // parentheses, and the content ends at its first later occurrence.
            int delimStart = _current;
            while (!IsAtEnd() && Peek() != ')') Advance();
            if (IsAtEnd())
                return ErrorToken("Unterminated raw string delimiter");
            string delimiter = _source.Substring(delimStart, _current - delimStart);
            Advance(); // consume ')'
            if (Peek() == '\n') Advance(); // skip leading newline
            int contentStart = _current;
            while (!IsAtEnd())
            {
                // The bounds check keeps the comparison inside _source near the end of the text.
                if (_current + delimiter.Length <= _source.Length)
                {
                    bool matches = true;
                    for (int i = 0; i < delimiter.Length; i++)
                    {
                        if (_source[_current + i] != delimiter[i])
                        {
                            matches = false;
                            break;
                        }
                    }
                    if (matches)
                    {
                        string value = _source.Substring(contentStart, _current - contentStart);
                        if (value.EndsWith("\n"))
                            value = value.Substring(0, value.Length - 1);
                        // The cursor jumps past the delimiter directly, and the column is moved by
                        // hand to match.
                        _current += delimiter.Length;
                        _column += delimiter.Length;
                        return new Token(TokenType.StringLiteral, value, _startLine, _startColumn, _file);
                    }
                }
                Advance();
            }
            return ErrorToken("Unterminated complex raw string");
        }
        return ErrorToken("Unexpected character after '@'");
    }

    /// <summary>Scans <c>{"…"}</c> multiline string; processes escapes in content.</summary>
    private Token ScanDocumentString()
    {
        // Escapes are only skipped during the scan, so `\"}` does not end the string; they are
        // expanded after the closing pair is found.
        int contentStart = _current;
        while (!IsAtEnd())
        {
            if (Peek() == '"' && PeekNext() == '}')
            {
                Advance(); // consume '"'
                Advance(); // consume '}'
                string rawContent = _source.Substring(contentStart, _current - contentStart - 2);
                string value = ProcessEscapeSequences(rawContent);
                return new Token(TokenType.StringLiteral, value, _startLine, _startColumn, _file);
            }
            if (Peek() == '\\')
            {
                Advance();
                if (!IsAtEnd()) Advance();
            }
            else if (Peek() == '\n')
            {
                Advance();
            }
            else
            {
                Advance();
            }
        }
        return ErrorToken("Unterminated document string");
    }

    /// <summary>Scans identifier after first letter/underscore.</summary>
    private Token ScanIdentifier()
    {
        while (Peek() != '\0' && (char.IsLetterOrDigit(Peek()) || Peek() == '_')) Advance();
        string lexeme = _source.Substring(_start, _current - _start);
        // The token type comes from Keywords.GetKeyword, and MakeToken keeps the original lexeme.
        var type = Keywords.GetKeyword(lexeme);
        return MakeToken(type);
    }

    /// <summary>Scans decimal, hex, or binary integers, or floats.</summary>
    private Token ScanNumber()
    {
        // On entry only the first digit has been consumed, so this tests for a leading '0'. "0x1F"
        // becomes one Number, while "0b102" becomes "0b10" followed by a separate Number "2".
        if (_current == _start + 1 && _source.Length > _start && _source[_start] == '0')
        {
            char next = Peek();
            if (next == 'x' || next == 'X')
            {
                Advance(); // consume x
                while (Peek() != '\0' && (char.IsDigit(Peek()) || Peek() is 'A' or 'B' or 'C' or 'D' or 'E' or 'F' or 'a' or 'b' or 'c' or 'd' or 'e' or 'f')) Advance();
                return MakeToken(TokenType.Number);
            }
            else if (next == 'b' || next == 'B')
            {
                Advance(); // consume b
                while (Peek() != '\0' && (Peek() == '0' || Peek() == '1')) Advance();
                return MakeToken(TokenType.Number);
            }
        }

        while (Peek() != '\0' && char.IsDigit(Peek())) Advance();
        // A fraction needs a digit after the '.', so "1..5" gives 1, DotDot, 5 and "3.x" gives 3,
        // Dot, x. There is no exponent form.
        if (Peek() == '.' && char.IsDigit(PeekNext()))
        {
            Advance();
            while (Peek() != '\0' && char.IsDigit(Peek())) Advance();
        }
        var type = TokenType.Number;
        return MakeToken(type);
    }

    /// <summary>Scans standard <c>"…"</c> body content.</summary>
    private Token ScanString(bool plain = false)
    {
        // The start state is saved for a plain rescan. depth counts '[' nesting of embedded
        // expressions, and inner tracks quotes inside them.
        int from = _current, line = _line, column = _column, depth = 0;
        bool inner = false;
        // The loop stops at '"' only at depth 0 and stops at a newline only inside an expression,
        // so a depth-0 string can span lines.
        while (Peek() != '\0' && (Peek() != '"' || depth > 0) && !(depth > 0 && Peek() == '\n'))
        {
            if (Peek() == '\\')
            {
                Advance();
                if (!IsAtEnd()) Advance();
                continue;
            }
            // An embedded expression may hold quoted strings of its own: "[L["x"]]".
            char c = Advance();
            // In "a[L["x"]]b", depth goes 1, 2, 1, 0, the quotes around x only toggle inner, and
            // the loop ends at the final quote. A ']' at depth 0 is plain text.
            if (c == '"') inner = !inner;
            else if (!inner && !plain && (c == '[' || c == ']' && depth > 0)) depth += c == '[' ? 1 : -1;
        }
        // An unbalanced '[' is plain text: scan again to the first closing quote.
        if (!plain && Peek() != '"') { _current = from; _line = line; _column = column; return ScanString(true); }
        // Only reached in plain mode, because a non-plain scan that ends at the end of the text
        // rescans first.
        if (Peek() == '\0') return ErrorToken("Unterminated string");
        Advance(); // closing quote
        // The offsets skip the opening quote and drop the closing one; escapes are resolved only
        // afterwards.
        string raw = _source.Substring(_start + 1, _current - _start - 2);
        string value = ProcessEscapeSequences(raw);
        return new Token(TokenType.StringLiteral, value, _startLine, _startColumn, _file);
    }

    /// <summary>Expands C-style escapes in double-quoted and document string literals.</summary>
    private static string ProcessEscapeSequences(string raw)
    {
        // Without a backslash the input string itself is returned.
        if (!raw.Contains('\\')) return raw;
        var sb = new StringBuilder();
        for (int i = 0; i < raw.Length; i++)
        {
            // A trailing lone backslash fails the bound test and is copied as-is.
            if (raw[i] == '\\' && i + 1 < raw.Length)
            {
                char c = raw[i + 1];
                switch (c)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case '0': sb.Append('\0'); break;
                    case '\\': sb.Append('\\'); break;
                    case '"': sb.Append('"'); break;
                    case '\'': sb.Append('\''); break;
                    // "\[" becomes BracketEscape followed by '[', so the bracket survives but is
                    // marked as text.
                    case '[': case ']': sb.Append(BracketEscape).Append(c); break;
                    // An unknown escape drops the backslash: "\q" becomes "q".
                    default: sb.Append(c); break;
                }
                i++;
            }
            else
            {
                sb.Append(raw[i]);
            }
        }
        return sb.ToString();
    }

    /// <summary>Scans <c>'…'</c> path literal until closing quote.</summary>
    private Token ScanPathString()
    {
        while (Peek() != '\'' && Peek() != '\0') Advance();
        if (Peek() == '\0') return ErrorToken("Unterminated path string");
        Advance(); // closing '
        string value = _source.Substring(_start + 1, _current - _start - 2);
        return new Token(TokenType.PathLiteral, value, _startLine, _startColumn, _file);
    }

    private bool IsAtEnd() => _current >= _source.Length;
    /// <summary>
    /// Past the end both peeks return '\0', which the scanning loops use as their end test.
    /// </summary>
    private char Peek() => IsAtEnd() ? '\0' : _source[_current];
    private char PeekNext() => _current + 1 < _source.Length ? _source[_current + 1] : '\0';

    /// <summary>
    /// Indexes without a bounds check, so callers test IsAtEnd or Peek first; a newline moves to
    /// the next line at column 1.
    /// </summary>
    private char Advance()
    {
        char c = _source[_current++];
        if (c == '\n') { _line++; _column = 1; }
        else _column++;
        return c;
    }

    /// <summary>
    /// The column is bumped directly, which keeps line counts correct because no expected character
    /// here is a newline.
    /// </summary>
    private bool Match(char expected)
    {
        if (IsAtEnd() || _source[_current] != expected) return false;
        _current++;
        _column++;
        return true;
    }

    private Token MakeToken(TokenType type)
    {
        string lexeme = _source.Substring(_start, _current - _start);
        return new Token(type, lexeme, _startLine, _startColumn, _file);
    }

    private Token ErrorToken(string message)
    {
        // The message replaces the lexeme as the token text; the consumed characters are not
        // rewound.
        return new Token(TokenType.Error, message, _startLine, _startColumn, _file);
    }

    /// <summary>
    /// Baseline stays null until the block's first body line; OwnsBaseline is set when that line
    /// pushed a new level. As a class, changes made through Peek() update the stacked entry.
    /// </summary>
    private sealed class ExplicitBlockIndent
    {
        public int? Baseline { get; set; }
        public bool OwnsBaseline { get; set; }
    }
}
