/*
 * Turns a token list into statement and expression trees for a DM-style scripting language, and
 * registers type definitions, procs, verbs and field defaults in TypeRegistry as declarations are
 * parsed. Parse calls Declaration repeatedly; Declaration sorts input into var declarations, path
 * and type declarations, naked procs and plain statements, and type bodies recurse back into
 * Declaration with _currentClassPath and _inVerb saved and restored around them. Expressions
 * descend through one method per precedence level, from Assignment down to Primary. Several fields
 * (_declaredType, _forHeader, _stopAtRangeTo, _ternaryThenDepth) are set around a nested parse to
 * change how inner methods read tokens, then reset. ParseErrors are collected in Errors and
 * Synchronize skips ahead, so a parse returns every statement it could build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace codelanguage
{
    /// <summary>
    /// A single-use cursor over one token list: _current only moves forward, except for explicit
    /// rewinds in TypeCheck and Primary, so each instance is meant for one Parse or one Expression
    /// call.
    /// </summary>
    public class Parser
    {
        /// <summary>
        /// Read by index through Peek, Previous and the lookahead helpers. IsAtEnd accepts either
        /// an Eof token or running past the list, which matters for the sub-parsers in
        /// ParseInterpolatedString that are built over lists with the trailing Eof removed.
        /// </summary>
        private readonly List<Token> _tokens;
        /// <summary>
        /// Index of the next unread token. Previous reads the token before it, so Previous only
        /// gives a real token after at least one token has been consumed.
        /// </summary>
        private int _current;
        /// <summary>
        /// Every recovery site (Parse, ParseVarBlock, type bodies and Block) appends here, so a
        /// caller has to inspect this list to learn whether the returned statements are complete.
        /// </summary>
        public List<ParseError> Errors { get; } = new List<ParseError>();
        /// <summary>
        /// Counts the Block bodies currently open. Bare field declarations and naked procs are
        /// recognized only at depth 0, so `x = 1` inside a proc body stays an assignment statement
        /// rather than becoming a field.
        /// </summary>
        private int _blockDepth;
        /// <summary>
        /// Full path of the type body being parsed, or null at top level and inside a top-level
        /// `proc { }` block. Relative paths in ParseTypePath, relative nested type paths and
        /// `name(...)` procs inside a body resolve against it.
        /// </summary>
        private string _currentClassPath;
        /// <summary>
        /// True while parsing the body of a `verb { }` block; naked procs declared there get IsVerb
        /// and are stored in the owning type's Verbs as well as its Procs.
        /// </summary>
        private bool _inVerb;
        /// <summary>
        /// Scratch map filled while one parameter list is read and copied into the resulting
        /// ProcStmt; FinishProcDeclaration clears it first so types from an earlier proc do not
        /// carry over.
        /// </summary>
        private readonly Dictionary<string, string> _paramTypes = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _paramModifiers = new Dictionary<string, string>();
        /// <summary>
        /// Greater than zero while a ternary's then-branch is being parsed. Call checks it so that
        /// `c ? a : b` is not misread as the inline dereference `a:b`.
        /// </summary>
        private int _ternaryThenDepth;
        /// <summary>
        /// Path of the var whose initializer is being parsed, for example /obj/item for
        /// `var/obj/item/I = ...`. Primary gives a bare `new` this type, and Comparison adds it as
        /// the argument of a bare `locate()`; it is null outside an initializer and for vars
        /// declared without a type path.
        /// </summary>
        private string? _declaredType;
        /// <summary>
        /// Set only while the init clause of a C-style for header is parsed, so
        /// ConsumeOptionalSemicolon accepts a comma as the terminator in the comma-separated form
        /// `for(i = 0, i &lt; 3, i++)`.
        /// </summary>
        private bool _forHeader;
        /// <summary>
        /// Set only while the start expression of `for(i = a to b)` is parsed, so TypeCheck leaves
        /// the `to` for ForStatement instead of building a range expression.
        /// </summary>
        private bool _stopAtRangeTo;
        /// <summary>
        /// Token index where the most recent Synchronize began; -1 means no synchronization has
        /// happened since Parse started.
        /// </summary>
        private int _syncPosition = -1;

        public Parser(List<Token> tokens)
        {
            _tokens = tokens;
        }

        /// <summary>
        /// Parses until the end of input, one declaration per loop pass, and returns the statements
        /// in source order. ParseErrors thrown while parsing a declaration are recorded in Errors
        /// rather than stopping the parse.
        /// </summary>
        public List<Stmt> Parse()
        {
            var statements = new List<Stmt>();
            // Reset for each run, so _syncPosition only describes synchronization within this
            // call.
            _syncPosition = -1;
            while (!IsAtEnd())
            {
                int before = _current;
                try
                {
                    var decl = Declaration();
                    // A top-level `proc { }` block comes back as a BlockStmt of ProcStmts, and its
                    // procs are spread into the top-level list. An empty block also passes the All
                    // test and contributes nothing; a `var { }` block holds VarStmts and is kept
                    // as one BlockStmt.
                    if (decl is BlockStmt { Statements: var procs } && procs.All(s => s is ProcStmt)) statements.AddRange(procs); // top-level proc block
                    else statements.Add(decl);
                }
                catch (ParseError err)
                {
                    Errors.Add(err);
                    // Recovery is wrapped in its own try so a ParseError raised while skipping
                    // tokens is recorded too, instead of escaping Parse.
                    try { Synchronize(); } catch (ParseError syncErr) { Errors.Add(syncErr); }
                }
                // Safety valve: if an error left the parser on a token that can't
                // begin a new declaration, synchronization refuses to advance and
                // the loop would spin forever. Log the stuck token and move on so
                // the rest of the file still parses.
                if (_current == before && !IsAtEnd())
                {
                    var stuck = Peek();
                    Errors.Add(new ParseError("Parser could not recover; skipping token.", stuck.Line, stuck.Column));
                    Advance();
                }
            }
            return statements;
        }

        /// <summary>
        /// Chooses the kind of declaration from one or two tokens of lookahead, in this order:
        /// modifier and var declarations, bare fields in a type body, slash or keyword paths,
        /// `name/` and `name {` paths, naked procs, type-keyword paths at depth 0, and finally
        /// ordinary statements.
        /// </summary>
        private Stmt Declaration()
        {
            // Global/Local/Tmp/Static/Const can prefix var declarations and type path assignments
            string modifier = null;
            // Only one prefix keyword is read. After `global`, a second modifier such as `const`
            // is neither `var` nor a slash and ends in the error below.
            if (Match(TokenType.Global)) modifier = "global";
            else if (Match(TokenType.Local)) modifier = "local";
            else if (Match(TokenType.Tmp)) modifier = "tmp";
            else if (Match(TokenType.Static)) modifier = "static";
            else if (Match(TokenType.Const)) modifier = "const";
            if (Match(TokenType.Var))
            {
                var stmt = VarDeclaration();
                // The prefix is applied only when the result is a single VarStmt. A braced `var {
                // }` block returns a BlockStmt, and its entries keep whatever modifier each entry
                // spelled itself.
                if (modifier != null && stmt is VarStmt vs) vs.Modifier = modifier;
                return stmt;
            }
            if (modifier != null)
            {
                // For `global/x = 1` the slash is still unread, so VarDeclaration takes the path
                // branch, just as it does after `var`.
                if (Check(TokenType.Slash))
                {
                    var stmt = VarDeclaration();
                    if (stmt is VarStmt vs) vs.Modifier = modifier;
                    return stmt;
                }
                throw new ParseError("Expected 'var' or path after '" + modifier + "' modifier.", Peek().Line, Peek().Column);
            }
            // Bare field declaration inside class body: NAME = value
            if (_currentClassPath != null && _blockDepth == 0
                && IsFieldNameToken(Peek().Type)
                && PeekNextIs(TokenType.Assign))
            {
                // Reached for `NAME = value` directly inside a type body. IsFieldNameToken admits
                // type keywords, so a field named `icon` or `list` is recognized here too.
                return FieldDeclaration();
            }
            // Path declaration: /type/name or /type/var/name or /type/proc/name
            // type keywords (mob, turf, etc.) can start a path: mob/var/speed = 5
            if (Check(TokenType.Slash) || Check(TokenType.Proc) || Check(TokenType.Verb) || Check(TokenType.Topic) || Check(TokenType.Override))
            {
                // Any leading slash, `proc`, `verb`, `topic` or `override` starts a path, which
                // PathOrClassDeclaration then resolves to a field, a proc, a type body or a bare
                // type.
                return PathOrClassDeclaration();
            }
            // Naked proc: name(params) { body } within a type body
            // Only treat as declaration if it's followed by ( AND it's within a type body and at block depth 0
            if (IsFieldNameToken(Peek().Type))
            {
                // `player/var/hp = 1` and `turf/floor/Enter()` both begin with a name followed by
                // a slash, so they go to the path parser.
                if (PeekNextIs(TokenType.Slash))
                {
                    return PathOrClassDeclaration();
                }
                // `name {` opens a type body, relative to _currentClassPath when inside one.
                if (PeekNextIs(TokenType.LeftBrace))
                {
                    return PathOrClassDeclaration();
                }
                // `name(args)` counts as a proc declaration only directly inside a type body;
                // anywhere else, including inside a proc body where _blockDepth is above zero, it
                // is parsed as a call statement.
                if (PeekNextIs(TokenType.LeftParen) && _currentClassPath != null && _blockDepth == 0)
                {
                    return NakedProcDeclaration();
                }
            }
            // Staged overrides: override datum/proc/name(...) or
            // override /datum/proc/name(...) followed by a block
            if (_currentClassPath != null && Check(TokenType.Override))
            {
                int lookahead = _current + 1;
                if (lookahead < _tokens.Count)
                {
                    var t = _tokens[lookahead].Type;
                    if (t == TokenType.Proc || t == TokenType.Slash ||
                        t == TokenType.Identifier || t == TokenType.Verb || t == TokenType.Topic)
                    {
                        return PathOrClassDeclaration();
                    }
                }
            }
            // Top-level type keyword path: area/x { }, datum { }
            if (_blockDepth == 0)
            {
                // At depth 0 a type keyword followed by `/` or `{`, as in `datum { }` or `area/x {
                // }`, starts a type declaration; without that follower, `world << x` for instance,
                // it falls through to Statement.
                if (IsTypeKeyword(Peek().Type) || Peek().Type == TokenType.Verb || Peek().Type == TokenType.Topic)
                {
                    if (PeekNextIs(TokenType.Slash) || PeekNextIs(TokenType.LeftBrace))
                    {
                        return PathOrClassDeclaration();
                    }
                }
            }
            // Everything else, from control flow to expression statements, is handled by
            // Statement.
            return Statement();
        }

        /// <summary>
        /// Accepts the same token types as IsFieldNameToken, so the two lists must change together
        /// or a field that passes the check would fail to be consumed.
        /// </summary>
        private Token ConsumeFieldName()
        {
            if (Check(TokenType.Identifier) || Check(TokenType.Mob) || Check(TokenType.Turf) ||
                Check(TokenType.Obj) || Check(TokenType.Datum) || Check(TokenType.Area) || Check(TokenType.World) ||
                Check(TokenType.Matrix) || Check(TokenType.Color) || Check(TokenType.Savefile) ||
                Check(TokenType.List) ||
                Check(TokenType.Icon) || Check(TokenType.Sound) || Check(TokenType.Image) ||
                Check(TokenType.Client) || Check(TokenType.Regex) ||
                Check(TokenType.Num) || Check(TokenType.Text))
                return Advance();
            // The error is positioned on the token that could not serve as a name.
            throw new ParseError("Expected field name.", Peek().Line, Peek().Column);
        }

        /// <summary>
        /// Parses `name(params) body` inside a type body or a global proc block, with the name
        /// token still unread. The owner is _currentClassPath, and a later proc with the same name
        /// in the same type replaces the earlier entry in Procs.
        /// </summary>
        private ProcStmt NakedProcDeclaration()
        {
            Advance(); // consume procedure name
            string procName = Previous().Value;
            // The name is rebuilt as an Identifier so keyword-named procs such as `icon()` become
            // ordinary names; its position comes from the `(` that Peek now returns.
            var nameToken = new Token(TokenType.Identifier, procName, Peek().Line, Peek().Column);
            // FinishProcDeclaration needs the parser positioned on the `(`, which the single
            // Advance above leaves it on.
            var proc = FinishProcDeclaration(nameToken);
            proc.OwnerType = _currentClassPath;
            proc.IsVerb = _inVerb;
            // Register in current type if inside class body
            if (_currentClassPath != null)
            {
                var typeDef = TypeRegistry.GetOrCreate(_currentClassPath); // a new path gets its parent from the path
                // Registration keys on the proc name, so a duplicate name overwrites; verbs are
                // registered in both Procs and Verbs.
                typeDef.Procs[procName] = proc;
                if (_inVerb) typeDef.Verbs[procName] = proc;
            }
            return proc;
        }

        /// <summary>
        /// Tokens allowed as one segment of a type path: identifiers, the type keywords and `null`.
        /// `proc`, `verb` and `topic` are not segments here; the path parsers test for them
        /// separately.
        /// </summary>
        private static bool IsPathSegment(TokenType type)
        {
            switch (type)
            {
                case TokenType.Null:
                case TokenType.Turf:
                case TokenType.Mob:
                case TokenType.Obj:
                case TokenType.Datum:
                case TokenType.Area:
                case TokenType.World:
                case TokenType.Matrix:
                case TokenType.Color:
                case TokenType.Savefile:
                case TokenType.Num:
                case TokenType.Text:
                case TokenType.List:
                case TokenType.Icon:
                case TokenType.Sound:
                case TokenType.Image:
                case TokenType.Client:
                case TokenType.Regex:
                case TokenType.Identifier:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Tokens that can name a field or start a naked proc: identifiers plus the type keywords,
        /// but not `null`. Must stay in step with ConsumeFieldName.
        /// </summary>
        private static bool IsFieldNameToken(TokenType type)
        {
            return type == TokenType.Identifier || type == TokenType.Mob || type == TokenType.Turf ||
                   type == TokenType.Obj || type == TokenType.Datum || type == TokenType.Area || type == TokenType.World ||
                   type == TokenType.Matrix || type == TokenType.Color || type == TokenType.Savefile ||
                   type == TokenType.List ||
                   type == TokenType.Icon || type == TokenType.Sound || type == TokenType.Image ||
                   type == TokenType.Client || type == TokenType.Regex ||
                   type == TokenType.Num || type == TokenType.Text;
        }

        /// <summary>
        /// Compares case-insensitively and decides whether a path written inside a type body is
        /// absolute. Inside /mob/player, `obj/sword { }` becomes /obj/sword, while `sword { }`
        /// becomes /mob/player/sword. Some names here, such as atom, screen and exception, have no
        /// keyword token and can only arrive as identifier text.
        /// </summary>
        private static bool IsBuiltinRootSegment(string segment)
        {
            switch (segment.ToLowerInvariant())
            {
                case "datum":
                case "world":
                case "color":
                case "sound":
                case "image":
                case "regex":
                case "atom":
                case "turf":
                case "area":
                case "icon":
                case "list":
                case "text":
                case "mob":
                case "obj":
                case "num":
                case "client":
                case "matrix":
                case "screen":
                case "savefile":
                case "exception":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The type keywords alone, without Identifier; Declaration uses it to accept `datum {
        /// }`-style headers at depth 0.
        /// </summary>
        private static bool IsTypeKeyword(TokenType type)
        {
            return type == TokenType.Turf || type == TokenType.Mob || type == TokenType.Obj ||
                   type == TokenType.Datum || type == TokenType.Area || type == TokenType.World ||
                   type == TokenType.Matrix || type == TokenType.Color || type == TokenType.Savefile ||
                   type == TokenType.List || type == TokenType.Icon || type == TokenType.Sound ||
                   type == TokenType.Image || type == TokenType.Client || type == TokenType.Regex ||
                   type == TokenType.Num || type == TokenType.Text;
        }

        /// <summary>
        /// One token past Peek; returns false past the end of the list instead of throwing.
        /// </summary>
        private bool PeekNextIs(TokenType type)
        {
            int next = _current + 1;
            return next < _tokens.Count && _tokens[next].Type == type;
        }

        /// <summary>
        /// Reports Eof past the end of the list, so callers can compare without a bounds check.
        /// </summary>
        private TokenType PeekNextType()
        {
            int next = _current + 1;
            return next < _tokens.Count ? _tokens[next].Type : TokenType.Eof;
        }

        /// <summary>
        /// Offset 0 is the current token and 1 is the next; any position past the list reads as
        /// Eof.
        /// </summary>
        private TokenType PeekAtType(int offset)
        {
            int pos = _current + offset;
            return pos < _tokens.Count ? _tokens[pos].Type : TokenType.Eof;
        }

        /// <summary>
        /// `:` followed on the same line by a member-name token is BYOND's inline
        /// dereference (`obj:x = 2`), so this colon must never begin a label.
        /// </summary>
        private bool IsInlineColonDereference()
        {
            // Called with an identifier at Peek and the colon just after it. Only the colon and
            // the token after it are compared, so `Step_1:` followed by a statement on the next
            // line is still a label, while `obj:x` on one line is not.
            int next = _current + 1, o = _current + 2;
            if (next >= _tokens.Count || o >= _tokens.Count) return false;
            if (!IsMemberNameToken(_tokens[o].Type)) return false;
            return _tokens[next].Line == _tokens[o].Line;
        }

        /// <summary>
        /// Includes Proc, so `..proc` and `a.proc` are member names, but excludes `null`;
        /// ConsumeMemberName accepts exactly this set.
        /// </summary>
        private static bool IsMemberNameToken(TokenType t) =>
            t == TokenType.Identifier || t == TokenType.Proc || t == TokenType.Mob || t == TokenType.Turf || t == TokenType.Obj ||
            t == TokenType.Datum || t == TokenType.Area || t == TokenType.World || t == TokenType.Matrix ||
            t == TokenType.Color || t == TokenType.Savefile || t == TokenType.List ||
            t == TokenType.Icon || t == TokenType.Sound || t == TokenType.Image || t == TokenType.Client ||
            t == TokenType.Regex || t == TokenType.Num || t == TokenType.Text;

        /// <summary>
        /// Parses `NAME = value` in a type body. The value is required, and both `=` token kinds
        /// are accepted.
        /// </summary>
        private Stmt FieldDeclaration()
        {
            var name = ConsumeFieldName();
            // A bare `NAME` without `=` inside a body never reaches here, since Declaration checks
            // for the `=` before calling.
            if (!Match(TokenType.Equal) && !Match(TokenType.Assign)) throw new ParseError("Expected '=' after field name.", Peek().Line, Peek().Column);
            var initializer = Expression();
            ConsumeOptionalSemicolon();
            // _currentClassPath goes into the path argument of VarStmt, and Previous() is the last
            // token consumed, which serves as the statement's position.
            return new VarStmt(name, initializer, _currentClassPath, Previous());
        }

        /// <summary>
        /// Called with `var` already consumed, or after a modifier prefix with the slash unread.
        /// For `var/global/obj/item/I = new`, the modifier becomes global, the segments are [obj,
        /// item, I], the name is I, the path is /obj/item, and the bare `new` takes /obj/item as
        /// its type.
        /// </summary>
        private Stmt VarDeclaration()
        {
            string pathOverride = null;
            string modifier = null;
            // `var { ... }` declares several vars at once; the local modifier is still null here.
            if (Match(TokenType.LeftBrace))
                return ParseVarBlock(modifier);
            Token name;
            // Only the first segment may be a modifier word: `var/obj/tmp/x` keeps tmp as an
            // ordinary path segment, giving path /obj/tmp.
            if (Match(TokenType.Slash))
            {
                var segments = new List<string>();
                bool firstSeg = true;
                do
                {
                    if (Match(TokenType.Identifier, TokenType.Mob, TokenType.Turf, TokenType.Obj, TokenType.Datum,
                        TokenType.Area, TokenType.World, TokenType.Matrix, TokenType.Color, TokenType.Savefile,
                        TokenType.List, TokenType.Icon, TokenType.Sound, TokenType.Image, TokenType.Client,
                        TokenType.Regex, TokenType.Num, TokenType.Text,
                        TokenType.Global, TokenType.Local, TokenType.Tmp, TokenType.Static, TokenType.Const))
                    {
                        string segVal = Previous().Value;
                        // Type keyword tokens pass the Match above, so `var/list/L` yields segment
                        // "list" from the token's value.
                        if (firstSeg && (segVal == "global" || segVal == "local" || segVal == "tmp" || segVal == "static" || segVal == "const"))
                        {
                            modifier = segVal;
                            firstSeg = false;
                        }
                        else
                        {
                            firstSeg = false;
                            segments.Add(segVal);
                        }
                    }
                    else
                        throw new ParseError("Expected identifier in var declaration path.", Peek().Line, Peek().Column);
                } while (Match(TokenType.Slash));
                // Reached for `var/global` with nothing after it, where the only segment was taken
                // as the modifier.
                if (segments.Count == 0) throw new ParseError("Expected variable name.", Peek().Line, Peek().Column);
                var varName = segments[segments.Count - 1];
                name = new Token(TokenType.Identifier, varName, Previous().Line, Previous().Column);
                // A single segment such as `var/x` leaves pathOverride null, so a bare `new` in
                // its initializer falls back to /datum in Primary.
                if (segments.Count > 1)
                    pathOverride = "/" + string.Join("/", segments.GetRange(0, segments.Count - 1));
            }
            else
            {
                // Without a slash the name must be a plain Identifier, so `var list` is rejected
                // here even though `var/list` is accepted.
                name = Consume(TokenType.Identifier, "Expected variable name.");
            }
            Expr? initializer = null;
            if (Match(TokenType.Equal) || Match(TokenType.Assign))
            {
                _declaredType = pathOverride; // a bare `new` makes the declared type
                initializer = Expression();
                _declaredType = null;
            }
            ConsumeOptionalSemicolon();
            // The Modifier set here can be replaced by the caller when the var was written with a
            // prefix keyword.
            var vs = new VarStmt(name, initializer, pathOverride, Previous()) { Modifier = modifier };
            return vs;
        }

        /// <summary>
        /// Parses the entries of `var { ... }` after the opening brace until the closing brace.
        /// Each entry may start with a slash and may begin with its own modifier, which does not
        /// carry over to the next entry.
        /// </summary>
        private Stmt ParseVarBlock(string modifier)
        {
            var decls = new List<Stmt>();
            var start = Previous();
            while (!Check(TokenType.RightBrace) && !IsAtEnd())
            {
                int before = _current;
                try
                {
                    // The leading slash is optional, so both `/x = 1` and `x = 1` are entries.
                    Match(TokenType.Slash);
                    var segments = new List<string>();
                    string entryModifier = modifier;
                    do
                    {
                        if (!Match(TokenType.Identifier, TokenType.Mob, TokenType.Turf, TokenType.Obj, TokenType.Datum,
                            TokenType.Area, TokenType.World, TokenType.Matrix, TokenType.Color, TokenType.Savefile,
                            TokenType.List, TokenType.Icon, TokenType.Sound, TokenType.Image, TokenType.Client,
                            TokenType.Regex, TokenType.Num, TokenType.Text,
                            TokenType.Global, TokenType.Local, TokenType.Tmp, TokenType.Static, TokenType.Const))
                            break;
                        // A modifier word counts only as the very first word of an entry; later,
                        // it is kept as a path segment.
                        if (segments.Count == 0 && Previous().Type is TokenType.Global or TokenType.Local or TokenType.Tmp or TokenType.Static or TokenType.Const)
                            entryModifier = Previous().Value;
                        else
                            segments.Add(Previous().Value);
                    } while (Match(TokenType.Slash));
                    // An entry that begins with a token outside the name set, such as a stray `=`,
                    // leaves the loop with no segments and is reported here.
                    if (segments.Count == 0) throw new ParseError("Expected variable name in var block.", Peek().Line, Peek().Column);
                    var name = new Token(TokenType.Identifier, segments[segments.Count - 1], Previous().Line, Previous().Column);
                    // For the entry `obj/item/I` the path is /obj/item and the name is I; a
                    // one-word entry gets no path.
                    string pathOverride = segments.Count > 1 ? "/" + string.Join("/", segments.GetRange(0, segments.Count - 1)) : null;
                    Expr initializer = null;
                    if (Match(TokenType.Equal, TokenType.Assign))
                        initializer = Expression();
                    ConsumeOptionalSemicolon();
                    var vs = new VarStmt(name, initializer, pathOverride, Previous());
                    vs.Modifier = entryModifier;
                    decls.Add(vs);
                }
                catch (ParseError err)
                {
                    Errors.Add(err);
                    Synchronize();
                }
                // If neither the entry nor recovery consumed anything, one token is skipped so the
                // loop always moves forward.
                if (_current == before && !IsAtEnd()) Advance();
            }
            // The `}` is required even when recovery stopped at end of input, so an unterminated
            // block adds one more error.
            Consume(TokenType.RightBrace, "Expected '}' after var block.");
            return new BlockStmt(decls, start);
        }

        /// <summary>
        /// Reads a path made of segments and the words override, proc, verb and topic, then looks
        /// at the next token: `/var` makes field declarations, `(` a proc, `{` a type body, and
        /// anything else a bare type declaration.
        /// </summary>
        private Stmt PathOrClassDeclaration()
        {
            // Segment text is collected as strings; "override" is recorded as a word and filtered
            // out later whenever the path is turned into a type path.
            var tokens = new List<string>();
            // Whether the path was written with a leading slash decides later whether it resolves
            // against _currentClassPath.
            bool startsWithSlash = Match(TokenType.Slash);
            while (IsPathSegment(Peek().Type) ||
                   Check(TokenType.Proc) || Check(TokenType.Verb) || Check(TokenType.Topic) || Check(TokenType.Override))
            {
                // After `override`, a slash is optional; if nothing path-like follows, the path
                // ends there.
                if (Check(TokenType.Override))
                {
                    Advance();
                    tokens.Add("override");
                    // Optional slash before next segment
                    if (!Check(TokenType.Slash) && !Check(TokenType.Proc) && !Check(TokenType.Verb) && !Check(TokenType.Topic) && !IsPathSegment(Peek().Type))
                        break;
                    Match(TokenType.Slash);
                    continue;
                }
                // `proc/name` continues through the slash, `proc name` continues without one, and
                // `proc {` ends the path so a proc block can be recognized.
                if (Check(TokenType.Proc))
                {
                    tokens.Add(Advance().Value);
                    // The slash is consumed here with Match, regardless of line, so `proc/` at the
                    // end of a line continues onto the next one.
                    if (Check(TokenType.Slash))
                    {
                        Match(TokenType.Slash);
                        continue;
                    }
                    else if (!IsPathSegment(Peek().Type))
                        break;
                    continue;
                }
                // `verb` and `topic` continue only through a slash; `verb {` ends the path and
                // becomes a verb block.
                if (Check(TokenType.Verb) || Check(TokenType.Topic))
                {
                    tokens.Add(Advance().Value);
                    if (Check(TokenType.Slash)) { Match(TokenType.Slash); continue; }
                    break;
                }
                // For example `/mob/player` collects [mob, player], with the slash between them
                // consumed by MatchInfix.
                tokens.Add(Advance().Value);
                if (MatchInfix(TokenType.Slash)) // a path ends with its line
                    continue;
                break;
            }
            // Reached when the opening slash or keyword is followed by nothing usable as a
            // segment.
            if (tokens.Count == 0) throw new ParseError("Expected path.", Peek().Line, Peek().Column);

            // Type-prefixed field declaration: mob/var/speed = 5
            if (Check(TokenType.Var) && Previous().Type == TokenType.Slash)
            {
                Advance();
                var fieldParts = tokens.Where(p => p != "override").ToList();
                // Resolved like a type body path. Inside /mob, `player/var/hp = 3` registers hp on
                // /mob/player, while `obj/var/w = 1` registers on /obj.
                string fieldPath = !startsWithSlash && _currentClassPath != null && fieldParts.Count > 0 && !IsBuiltinRootSegment(fieldParts[0])
                    ? _currentClassPath.TrimEnd('/') + "/" + string.Join("/", fieldParts)
                    : "/" + string.Join("/", fieldParts);
                // With `var` consumed, VarDeclaration handles `mob/var/x`, `mob/var/obj/O` and
                // `mob/var { ... }`; a block result is unwrapped so every entry is registered.
                var fieldDecl = VarDeclaration();
                var fieldBody = fieldDecl is BlockStmt fieldBlock ? new List<Stmt>(fieldBlock.Statements) : new List<Stmt> { fieldDecl };
                var fieldType = TypeRegistry.GetOrCreate(fieldPath);
                foreach (var fs in fieldBody.OfType<VarStmt>())
                {
                    // DefaultVars holds the folded value, or Null when the initializer cannot be
                    // evaluated now, such as a call. The expression itself is kept in
                    // DefaultInits, so `var/x = 10 / 0` stores Null here with the division in
                    // DefaultInits.
                    fieldType.DefaultVars[fs.Name.Value] = EvaluateStaticDefaultInitializer(fs.Initializer) ?? CraftValue.Null();
                    if (fs.Initializer != null) fieldType.DefaultInits[fs.Name.Value] = fs.Initializer;
                    if (fs.Modifier == "const") fieldType.Constants.Add(fs.Name.Value);
                }
                // The field's ClassStmt is named by the full owner path; its parent is the path up
                // to the last slash, so /mob/player gets parent /mob and /mob gets none.
                var fieldSlash = fieldPath.LastIndexOf('/');
                var fieldName = new Token(TokenType.Identifier, fieldPath, Previous().Line, Previous().Column);
                // A slash only at index 0 means a root type such as /mob, which gets no parent
                // token.
                var fieldParent = fieldSlash > 0 ? new Token(TokenType.Identifier, fieldPath.Substring(0, fieldSlash), fieldName.Line, fieldName.Column) : null;
                return new ClassStmt(fieldName, fieldParent, fieldBody, Previous());
            }

            // Parse optional parent reference: :parent/path
            List<string> parentPath = null;
            bool parentAbsolute = false;
            // `:parent/path` after the path names the parent explicitly, replacing the parent
            // inferred from the path.
            if (Match(TokenType.Colon))
            {
                parentPath = new List<string>();
                // The leading slash is optional; a relative parent such as `:mob` still gets one
                // added when the token is built.
                parentAbsolute = Match(TokenType.Slash);
                while (IsPathSegment(Peek().Type))
                {
                    parentPath.Add(Advance().Value);
                    if (!Match(TokenType.Slash)) break;
                }
                if (parentPath.Count == 0)
                    throw new ParseError("Expected parent type path after ':'.", Peek().Line, Peek().Column);
            }

            // A `(` right after the path makes a proc declaration when the path has proc, verb or
            // topic in it, has more than one segment, or sits inside a type body.
            if (Check(TokenType.LeftParen))
            {
                // Position of the first proc, verb or topic word in the collected list, or -1 if
                // there is none.
                int procIdx = tokens.IndexOf("proc");
                if (procIdx < 0) procIdx = tokens.IndexOf("verb");
                if (procIdx < 0) procIdx = tokens.IndexOf("topic");
                // Examples of the owner rules below: `/mob/proc/attack()` gives /mob, `proc/f()`
                // inside /mob gives /mob, `turf/floor/Enter()` gives /turf/floor, and top-level
                // `proc/helper()` gives null, a global proc.
                if (procIdx >= 0 || tokens.Count > 1 || _currentClassPath != null)
                {
                    var procName = tokens[tokens.Count - 1];
                    var nameToken = new Token(TokenType.Identifier, procName, Peek().Line, Peek().Column);
                    string ownerType;
                    // `override/proc/name()` inside a body belongs to the enclosing type.
                    if (tokens.Count >= 2 && tokens[0] == "override" &&
                        (tokens[1] == "proc" || tokens[1] == "verb" || tokens[1] == "topic"))
                    {
                        ownerType = _currentClassPath;
                    }
                    else if (procIdx > 0)
                    {
                        // Words before the proc word form the owner: [mob, proc, attack] has
                        // procIdx 1, which yields /mob.
                        var ownerParts = tokens.Where(p => p != "override").Take(procIdx).ToList();
                        ownerType = (startsWithSlash ? "/" : "") + string.Join("/", ownerParts);
                    }
                    else if (procIdx == 0 && tokens.Count > 2)
                    {
                        // With the proc word first and more than two words, the words between it
                        // and the name form the owner, so `proc/a/f()` belongs to /a.
                        var ownerParts = tokens.Where(p => p != "override").Skip(1).Take(tokens.Count - 2).ToList();
                        ownerType = (startsWithSlash ? "/" : "") + string.Join("/", ownerParts);
                    }
                    else if (procIdx < 0 && tokens.Count >= 2)
                    {
                        // No proc word: every word but the last is the owner, so [turf, floor,
                        // Enter] belongs to /turf/floor.
                        var ownerParts = tokens.Where(p => p != "override").Take(tokens.Count - 1).ToList();
                        ownerType = (startsWithSlash ? "/" : "") + string.Join("/", ownerParts);
                    }
                    else if (procIdx == 0 && _currentClassPath != null)
                    {
                        // `proc/f()` written inside a type body, or inside a proc block, takes the
                        // enclosing type as owner.
                        ownerType = _currentClassPath;
                    }
                    else if (tokens.Contains("override") && _currentClassPath != null)
                    {
                        ownerType = _currentClassPath;
                    }
                    else if (procIdx < 0 && tokens.Count == 1 && _currentClassPath != null)
                    {
                        ownerType = _currentClassPath;
                    }
                    else
                    {
                        ownerType = null;
                    }
                    // Owner paths built from a path without a leading slash are normalized to
                    // start with one.
                    if (!string.IsNullOrEmpty(ownerType) && !ownerType.StartsWith("/"))
                        ownerType = "/" + ownerType;
                    var proc = FinishProcDeclaration(nameToken);
                    proc.OwnerType = ownerType;
                    // Only the word verb marks a verb; topic procs are registered as ordinary
                    // procs.
                    proc.IsVerb = procIdx >= 0 && tokens[procIdx] == "verb";
                    // This assignment replaces the IsOverride value that FinishProcDeclaration
                    // took from an `override` keyword after the parameter list.
                    proc.IsOverride = tokens.Contains("override");
                    if (ownerType != null)
                    {
                        var typeDef = TypeRegistry.GetOrCreate(ownerType); // turf/floor/Enter() makes /turf/floor a /turf
                        typeDef.Procs[procName] = proc;
                        if (proc.IsVerb) typeDef.Verbs[procName] = proc;
                    }
                    return proc;
                }
            }
            // Type body: `/path {`, `name {`, or a `proc`/`verb` block whose procs belong to the
            // enclosing type.
            if (Check(TokenType.LeftBrace))
            {
                // Path with indented block: /path/subpath { ... }
                var pathForBlock = tokens.Where(p => p != "override").ToList();
                string fullPath;
                // Same rule as field paths: inside /mob, `player {` becomes /mob/player, while
                // `obj/sword {` or `/x {` stays absolute.
                if (!startsWithSlash && _currentClassPath != null && pathForBlock.Count > 0 && !IsBuiltinRootSegment(pathForBlock[0]))
                    fullPath = _currentClassPath.TrimEnd('/') + "/" + string.Join("/", pathForBlock);
                else
                    fullPath = (startsWithSlash ? "/" : "") + string.Join("/", pathForBlock);
                if (!fullPath.StartsWith("/"))
                    fullPath = "/" + fullPath;
                // A 'proc' / 'verb' block declares procs of the enclosing type, not a type of its own.
                var blockKind = pathForBlock.Count > 0 && pathForBlock[^1] is "proc" or "verb" ? pathForBlock[^1] : null;
                // Inside /mob, `proc {` gives /mob/proc, trimmed to /mob; at top level it gives
                // /proc, whose only slash is at index 0, so the path becomes null.
                if (blockKind != null) fullPath = fullPath.LastIndexOf('/') > 0 ? fullPath[..fullPath.LastIndexOf('/')] : null; // null: global procs
                var name = new Token(TokenType.Identifier, fullPath, Peek().Line, Peek().Column);

                // The brace may come from indentation; the message wording reflects that layout.
                Consume(TokenType.LeftBrace, "Expected an indented type body.");
                var body = new List<Stmt>();
                // Context is saved so that nested type bodies can set their own path and verb flag
                // and the outer ones are restored afterwards.
                var savedClass = _currentClassPath;
                var savedVerb = _inVerb;
                _currentClassPath = fullPath;
                _inVerb = blockKind == "verb";
                // Errors in one body statement are recorded and skipped. Synchronize consumes at
                // least one token whenever input remains, so this loop keeps moving forward.
                while (!Check(TokenType.RightBrace) && !IsAtEnd())
                {
                    try
                    {
                        // With a null path (a global proc block), `name(` is parsed directly as a
                        // naked proc, because Declaration only recognizes naked procs when
                        // _currentClassPath is set.
                        var bodyStmt = fullPath == null && IsFieldNameToken(Peek().Type) && PeekNextIs(TokenType.LeftParen) ? NakedProcDeclaration() : Declaration();
                        // Nested blocks such as a `var { }` block or a `proc { }` block are
                        // flattened, so their vars and procs register on this type in the loop
                        // further down.
                        if (bodyStmt is BlockStmt bodyBs)
                            body.AddRange(bodyBs.Statements);
                        else
                            body.Add(bodyStmt);
                    }
                    catch (ParseError err)
                    {
                        Errors.Add(err);
                        Synchronize();
                    }
                }
                // Restored before the closing brace is consumed, so an error on a missing `}` is
                // raised with the outer context already back in place.
                _currentClassPath = savedClass;
                _inVerb = savedVerb;
                Consume(TokenType.RightBrace, "Expected the end of the type body.");
                if (fullPath == null) return new BlockStmt(body, Previous()); // Parse() lays these procs out at top level

                // Parent from :parent/path, otherwise from the path itself (e.g. /mob/player -> parent /mob)
                Token parent = null;
                // An explicit `:parent` wins; otherwise the parent is the path up to its last
                // slash, and a root path such as /mob gets no parent.
                if (parentPath != null && parentPath.Count > 0)
                {
                    string parentPathStr = (parentAbsolute ? "/" : "") + string.Join("/", parentPath);
                    if (!parentPathStr.StartsWith("/")) parentPathStr = "/" + parentPathStr;
                    parent = new Token(TokenType.Identifier, parentPathStr, name.Line, name.Column);
                }
                else
                {
                    // For /mob/player this is /mob; for /mob the only slash is at index 0, so no
                    // parent is set.
                    var lastSlash = fullPath.LastIndexOf('/');
                    if (lastSlash > 0)
                        parent = new Token(TokenType.Identifier, fullPath.Substring(0, lastSlash), name.Line, name.Column);
                }
                var classStmt = new ClassStmt(name, parent, body, Previous());
                // A type already created, for example by a proc like `turf/floor/Enter()` before
                // its body, keeps its existing parent unless it had none.
                var typeDef = TypeRegistry.Get(fullPath);
                if (typeDef == null)
                {
                    string parentTypePath = parent?.Value;
                    if (!string.IsNullOrEmpty(parentTypePath))
                        TypeRegistry.GetOrCreate(parentTypePath);
                    typeDef = new TypeDefinition(fullPath, parentTypePath);
                    TypeRegistry.Register(typeDef);
                }
                else if (typeDef.ParentPath == null && parent != null)
                    typeDef.ParentPath = parent.Value;
                // Ensures the parent exists in the registry even when this type was already
                // registered.
                if (parent != null) TypeRegistry.GetOrCreate(parent.Value);
                // Direct procs and vars of the body are registered on the type; a later entry with
                // the same name overwrites an earlier one. Nested ClassStmts registered themselves
                // while they were parsed.
                foreach (var bodyStmt in body)
                {
                    if (bodyStmt is ProcStmt p) typeDef.Procs[p.Name.Value] = p;
                    else if (bodyStmt is VarStmt vs)
                    {
                        typeDef.DefaultVars[vs.Name.Value] = EvaluateStaticDefaultInitializer(vs.Initializer) ?? CraftValue.Null();
                        if (vs.Initializer != null)
                            typeDef.DefaultInits[vs.Name.Value] = vs.Initializer;
                        if (vs.Modifier == "const") typeDef.Constants.Add(vs.Name.Value);
                    }
                }
                return classStmt;
            }

            // A path with no body, no `(` and no `/var`, such as `/obj/sword` on its own line,
            // declares the type with an empty body.
            var parts = tokens.Where(p => p != "override");
            string pathStr = (startsWithSlash ? "/" : "") + string.Join("/", parts);
            if (!pathStr.StartsWith("/")) pathStr = "/" + pathStr;
            var clsName = new Token(TokenType.Identifier, pathStr, Peek().Line, Peek().Column);

            // Construct parent token from :parent/path syntax or from the path structure
            Token clsParent = null;
            if (parentPath != null && parentPath.Count > 0)
            {
                string pStr = (parentAbsolute ? "/" : "") + string.Join("/", parentPath);
                if (!pStr.StartsWith("/")) pStr = "/" + pStr;
                clsParent = new Token(TokenType.Identifier, pStr, clsName.Line, clsName.Column);
            }
            else
            {
                // Infer parent from path: /mob/player -> parent /mob
                var lastSlash = pathStr.LastIndexOf('/');
                if (lastSlash > 0)
                    clsParent = new Token(TokenType.Identifier, pathStr.Substring(0, lastSlash), clsName.Line, clsName.Column);
            }
            // An existing registry entry is left untouched here, including its parent.
            var cls = new ClassStmt(clsName, clsParent, new List<Stmt>(), Previous());
            // Only an unknown path is registered, with the inferred or explicit parent.
            if (TypeRegistry.Get(pathStr) == null)
                TypeRegistry.Register(new TypeDefinition(pathStr, clsParent?.Value));
            return cls;
        }

        /// <summary>
        /// Expects the parser on `(` and parses parameters, the closing `)`, an optional trailing
        /// `override`, and then a block or a one-line body. Parameter types and in/out modifiers
        /// are gathered in the scratch maps and copied onto the ProcStmt at the end.
        /// </summary>
        private ProcStmt FinishProcDeclaration(Token name)
        {
            // Cleared first so types and modifiers from the previously parsed proc do not leak
            // into this one.
            _paramTypes.Clear();
            _paramModifiers.Clear();
            var paramTokens = new List<Token>();
            var paramDefaults = new List<Expr>();
            Consume(TokenType.LeftParen, "Expected '(' after proc name '" + name.Value + "'.");
            // An empty list `()` skips the loop, leaving both parameter lists empty.
            if (!Check(TokenType.RightParen))
                do
                {
                    string paramModifier = null;
                    // At most one of `in` or `out` is read per parameter, before any type path.
                    if (Match(TokenType.In)) paramModifier = "in";
                    else if (Match(TokenType.Out)) paramModifier = "out";
                    // BYOND/DM type hints: [/path] name, [var,/turf] name, or name [as /path]
                    bool hasSlashBefore = Match(TokenType.Slash);
                    // Reads `a/b/c` segments. For `mob/M` the segments are [mob, M]; for `/turf T`
                    // they are [turf], and T is read separately below.
                    var typeSegments = new List<string>();
                    while (IsPathSegment(Peek().Type))
                    {
                        typeSegments.Add(Advance().Value);
                        if (!Match(TokenType.Slash)) break;
                    }

                    Token paramName;
                    string paramType = null;
                    // A parameter list entry must contain at least one segment; a parameter
                    // written only as `/` or as a non-segment token stops here.
                    if (typeSegments.Count == 0)
                        throw new ParseError("Expected parameter name.", Peek().Line, Peek().Column);

                    // `/turf T` form: a name on the same line right after the path makes the whole
                    // path the type.
                    if (Check(TokenType.Identifier) && Peek().Line == Previous().EndLine)
                    {
                        // [path] name
                        paramType = "/" + string.Join("/", typeSegments);
                        paramName = Advance();
                    }
                    else
                    {
                        // Otherwise the last segment is the name and the rest is the type: `mob/M`
                        // types M as /mob, `x` has no type, and `/x` leaves an empty type that
                        // becomes "datum".
                        paramName = new Token(TokenType.Identifier, typeSegments[typeSegments.Count - 1], Previous().Line, Previous().Column);
                        if (typeSegments.Count > 1 || hasSlashBefore)
                        {
                            var typeSegs = typeSegments.GetRange(0, typeSegments.Count - 1);
                            string pt = "/" + string.Join("/", typeSegs);
                            paramType = pt == "/" ? "datum" : pt;
                        }
                    }
                    // A type from the path is recorded first; a later `as` or `[]` overwrites it.
                    if (paramType != null) _paramTypes[paramName.Value] = paramType;

                    // BYOND allows optional parameters to be omitted by the caller.
                    Expr paramDefault = null;
                    // The default value is kept in a list parallel to paramTokens, holding null
                    // for parameters without one.
                    if (Match(TokenType.Equal, TokenType.Assign))
                    {
                        paramDefault = Expression();
                    }

                    // `as` accepts a single keyword or identifier, stored as the bare word rather
                    // than a path, for example `num`.
                    if (Match(TokenType.As))
                    {
                        if (Match(TokenType.Identifier, TokenType.Mob, TokenType.Turf, TokenType.Obj,
                            TokenType.Datum, TokenType.Area, TokenType.World, TokenType.List, TokenType.Icon,
                            TokenType.Sound, TokenType.Image, TokenType.Client, TokenType.Regex,
                            TokenType.Num, TokenType.Text, TokenType.Null))
                        {
                            // Previous().Value is the matched token's text, so `as Mob` and `as
                            // mob` are stored as written.
                            _paramTypes[paramName.Value] = Previous().Value;
                        }
                        else
                        {
                            throw new ParseError("Expected a type after 'as'.", Peek().Line, Peek().Column);
                        }
                    }
                    else if (Match(TokenType.LeftBracket) && Match(TokenType.RightBracket))
                    {
                        // `L[]` marks the parameter type as "list".
                        _paramTypes[paramName.Value] = "list";
                    }
                    // Only parameters with a modifier appear in ParameterModifiers.
                    if (!string.IsNullOrEmpty(paramModifier)) _paramModifiers[paramName.Value] = paramModifier;
                    paramTokens.Add(paramName);
                    paramDefaults.Add(paramDefault);
                }
                while (Match(TokenType.Comma));
            // Every entry must be separated by a comma; anything else before `)` is reported here.
            Consume(TokenType.RightParen, "Expected ')' after parameters.");
            // The trailing `override` is read before the body, so `f() override { }` is accepted.
            bool isOverride = Match(TokenType.Override);

            List<Stmt> body;
            // A body not starting with `{` must be a single statement on the same line as the `)`,
            // which ParseBody enforces.
            if (Match(TokenType.LeftBrace))
                body = Block();
            else
                body = new List<Stmt> { ParseBody() };

            var proc = new ProcStmt(name, paramTokens, body, null, Previous(), paramDefaults);
            // A `set` with no value counts as true; a value that cannot be folded statically is
            // left out of VerbMetadata. Only top-level statements of the body are searched.
            foreach (var set in body.OfType<SetStmt>()) // set name/category/hidden hold before the verb first runs
                if ((set.Value == null ? CraftValue.FromBool(true) : EvaluateStaticDefaultInitializer(set.Value)) is { } setting)
                    proc.VerbMetadata[set.Name.Value] = setting;
            // Copied after the body is parsed; that is possible because bodies never call
            // FinishProcDeclaration, and anonymous `proc(...)` expressions in Primary do not touch
            // these maps.
            foreach (var kv in _paramTypes) proc.ParameterTypes[kv.Key] = kv.Value;
            foreach (var kv in _paramModifiers) proc.ParameterModifiers[kv.Key] = kv.Value;
            proc.IsOverride = isOverride;
            return proc;
        }

        /// <summary>
        /// Keyword statements are tried first; labels next, then a standalone block, and everything
        /// else is an expression statement.
        /// </summary>
        private Stmt Statement()
        {
            // The lexer reports bad input as an Error token, which becomes a ParseError here so
            // normal recovery applies.
            if (Match(TokenType.Error))
                throw new ParseError("Lexer error: " + Previous().Value, Previous().Line, Previous().Column);
            if (Match(TokenType.Set))
                return SetStatement();
            if (Match(TokenType.Switch))
                return SwitchStatement();
            if (Match(TokenType.If))
                return IfStatement();
            if (Match(TokenType.While))
                return WhileStatement();
            if (Match(TokenType.For))
                return ForStatement();
            if (Match(TokenType.Do))
                return DoWhileStatement();
            if (Match(TokenType.Return))
                return ReturnStatement();
            if (Match(TokenType.Break))
            {
                string label = null;
                // A label after `break` or `continue` must be on the same line; if it is followed
                // by `:`, it is left alone so it can be parsed as a label statement.
                if (Check(TokenType.Identifier) && Peek().Line == Previous().Line && !PeekNextIs(TokenType.Colon))
                    label = Advance().Value;
                return new BreakStmt(label, Previous());
            }
            if (Match(TokenType.Continue))
            {
                string label = null;
                if (Check(TokenType.Identifier) && Peek().Line == Previous().Line && !PeekNextIs(TokenType.Colon))
                    label = Advance().Value;
                return new ContinueStmt(label, Previous());
            }
            if (Match(TokenType.Spawn))
                return SpawnStatement();
            if (Match(TokenType.Del))
                return DelStatement();
            if (Match(TokenType.Try))
                return TryStatement();
            if (Match(TokenType.Throw))
                return ThrowStatement();
            if (Match(TokenType.Goto))
                return GotoStatement();
            // A Label token starts the explicit label forms parsed in LabelStatement.
            if (Check(TokenType.Label))
                return LabelStatement();
            // Canonical BYOND labels look like Step_1: at statement head.
            if (Check(TokenType.Identifier) && PeekNextIs(TokenType.Colon) && !IsInlineColonDereference())
                return LabelStatement();
            if (Match(TokenType.LeftBrace))
            {
                // A '{' that begins a new statement cannot be an indented block: BYOND block bodies
                // always hang off a header token like if/while/else/try, never stand alone. Reject
                // stray indentation after a statement rather than claiming the following token.
                if (Previous().IsIndentation)
                    throw new ParseError("Unexpected indentation: this statement does not start a block.",
                        Previous().Line, Previous().Column);
                var blockStmts = Block();
                return new BlockStmt(blockStmts, Previous());
            }
            return ExpressionStatement();
        }

        /// <summary>
        /// Parses a brace-delimited block body.
        /// </summary>
        private Stmt ParseBody()
        {
            // The header is the token just before the body, for example the `)` of `if(x)`, and
            // gives the line a one-line body must be on.
            var header = Previous();
            if (Match(TokenType.LeftBrace))
                return new BlockStmt(Block(), Previous());
            // An indented body arrives as a `{` from the lexer; anything else must start on the
            // header's line. A closing `}` or the end of input is never taken as a body, so it
            // produces the error below.
            if (!IsAtEnd() && !Check(TokenType.RightBrace) && Peek().Line == header.Line)
                return Statement(); // one-line body: if(x) world << "y"
            throw new ParseError("Expected an indented block after this header.", header.Line, header.Column);
        }

        /// <summary>
        /// Called with `if` consumed; the parentheses are required.
        /// </summary>
        private Stmt IfStatement()
        {
            var keyword = Previous(); // a statement stands on its keyword's line (breakpoints, errors)
            Consume(TokenType.LeftParen, "Expected '(' after 'if'.");
            var condition = Expression();
            Consume(TokenType.RightParen, "Expected ')' after if condition.");
            var thenBranch = ParseBody();
            Stmt elseBranch = null;
            // `else if` recurses, so a chain becomes nested IfStmts, each else-branch holding the
            // next if.
            if (Match(TokenType.Else))
            {
                elseBranch = Match(TokenType.If) ? IfStatement() : ParseBody();
            }
            return new IfStmt(condition, thenBranch, elseBranch, keyword);
        }

        private Stmt WhileStatement()
        {
            var keyword = Previous(); // a statement stands on its keyword's line (breakpoints, errors)
            Consume(TokenType.LeftParen, "Expected '(' after 'while'.");
            var condition = Expression();
            Consume(TokenType.RightParen, "Expected ')' after while condition.");
            var body = ParseBody();
            return new WhileStmt(condition, body, keyword);
        }

        private Stmt DoWhileStatement()
        {
            var keyword = Previous(); // a statement stands on its keyword's line (breakpoints, errors)
            var body = ParseBody();
            Consume(TokenType.While, "Expected 'while' after do body.");
            Consume(TokenType.LeftParen, "Expected '(' after 'while'.");
            var condition = Expression();
            Consume(TokenType.RightParen, "Expected ')' after do-while condition.");
            return new DoWhileStmt(condition, body, keyword);
        }

        /// <summary>
        /// Scans ahead from the `(` without consuming tokens to choose the loop form: it stops at
        /// the first `in` or `to` at parenthesis depth 1, or at the matching `)`. `for(var/i = 1 to
        /// 10)` becomes a range loop, `for(var/k, v in L)` a for-in loop, and `for(i = 0; i &lt; 3;
        /// i++)` a C-style loop.
        /// </summary>
        private Stmt ForStatement()
        {
            var keyword = Previous(); // a statement stands on its keyword's line (breakpoints, errors)
            Consume(TokenType.LeftParen, "Expected '(' after 'for'.");
            // Starts at 1 to account for the `(` just consumed; nested calls in the header raise
            // it, so an `in` inside `f(a in b)` is not seen as the loop's `in`.
            int parenDepth = 1;
            int scanIdx = _current;
            bool isForIn = false, isForTo = false;
            while (scanIdx < _tokens.Count && _tokens[scanIdx].Type != TokenType.Eof)
            {
                if (_tokens[scanIdx].Type == TokenType.LeftParen) parenDepth++;
                if (_tokens[scanIdx].Type == TokenType.RightParen)
                {
                    parenDepth--;
                    if (parenDepth == 0) break;
                }
                // The first `in` or `to` found wins, so in `for(var/i in 1 to 5)` the `in` is
                // found first and the loop is parsed as for-in.
                if (parenDepth == 1 && _tokens[scanIdx].Type == TokenType.In) { isForIn = true; break; }
                if (parenDepth == 1 && _tokens[scanIdx].Type == TokenType.To) { isForTo = true; break; }
                scanIdx++;
            }
            // for(var/mob/M) loops as for(var/mob/M in world)
            bool inWorld = !isForIn && !isForTo && Check(TokenType.Var)
                && _tokens.Skip(_current).Take(scanIdx - _current).All(t => t.Type is not (TokenType.Equal or TokenType.Assign or TokenType.Semicolon or TokenType.Comma));
            // inWorld is set for `for(var/mob/M)`, where the header has `var` and contains no `=`,
            // `;` or `,` before the closing parenthesis.
            if (isForIn || inWorld)
            {
                // A comma before the `in` means the key/value form `for(k, v in L)`. This scan
                // does not track parentheses and runs only for a real `in`.
                int commaScan = _current;
                bool isKeyValue = false;
                while (isForIn && commaScan < _tokens.Count && _tokens[commaScan].Type != TokenType.Eof && _tokens[commaScan].Type != TokenType.In)
                {
                    if (_tokens[commaScan].Type == TokenType.Comma) { isKeyValue = true; break; }
                    commaScan++;
                }
                // Key and value each accept `name`, `var/name` or `var/path/name`; a path before
                // the name becomes keyPath or valuePath.
                if (isKeyValue)
                {
                    string? keyPath = null;
                    string? valuePath = null;
                    Token keyName;
                    // Without a slash after `var`, the name must be a plain Identifier.
                    if (Match(TokenType.Var))
                    {
                        if (Match(TokenType.Slash))
                        {
                            var keySegs = new List<string>();
                            do
                            {
                                if (!Match(TokenType.Identifier, TokenType.Mob, TokenType.Turf, TokenType.Obj, TokenType.Datum,
                                    TokenType.Area, TokenType.World, TokenType.Matrix, TokenType.Color, TokenType.Savefile,
                                    TokenType.List, TokenType.Icon, TokenType.Sound, TokenType.Image, TokenType.Client,
                                    TokenType.Regex, TokenType.Num, TokenType.Text))
                                    break;
                                keySegs.Add(Previous().Value);
                            } while (Match(TokenType.Slash));
                            if (keySegs.Count == 0) throw new ParseError("Expected key variable name in for-in loop.", Peek().Line, Peek().Column);
                            string keyVar = keySegs[keySegs.Count - 1];
                            keyName = new Token(TokenType.Identifier, keyVar, Previous().Line, Previous().Column);
                            if (keySegs.Count > 1)
                                keyPath = "/" + string.Join("/", keySegs.GetRange(0, keySegs.Count - 1));
                        }
                        else
                        {
                            keyName = Consume(TokenType.Identifier, "Expected key variable name.");
                        }
                    }
                    else
                    {
                        keyName = Consume(TokenType.Identifier, "Expected key variable name.");
                    }
                    Consume(TokenType.Comma, "Expected ',' between key and value variables.");
                    Token valueName;
                    if (Match(TokenType.Var))
                    {
                        if (Match(TokenType.Slash))
                        {
                            var valSegs = new List<string>();
                            do
                            {
                                if (!Match(TokenType.Identifier, TokenType.Mob, TokenType.Turf, TokenType.Obj, TokenType.Datum,
                                    TokenType.Area, TokenType.World, TokenType.Matrix, TokenType.Color, TokenType.Savefile,
                                    TokenType.List, TokenType.Icon, TokenType.Sound, TokenType.Image, TokenType.Client,
                                    TokenType.Regex, TokenType.Num, TokenType.Text))
                                    break;
                                valSegs.Add(Previous().Value);
                            } while (Match(TokenType.Slash));
                            if (valSegs.Count == 0) throw new ParseError("Expected value variable name in for-in loop.", Peek().Line, Peek().Column);
                            string valVar = valSegs[valSegs.Count - 1];
                            valueName = new Token(TokenType.Identifier, valVar, Previous().Line, Previous().Column);
                            if (valSegs.Count > 1)
                                valuePath = "/" + string.Join("/", valSegs.GetRange(0, valSegs.Count - 1));
                        }
                        else
                        {
                            valueName = Consume(TokenType.Identifier, "Expected value variable name.");
                        }
                    }
                    else
                    {
                        valueName = Consume(TokenType.Identifier, "Expected value variable name.");
                    }
                    // The collection is a full expression parsed after the `in`.
                    Consume(TokenType.In, "Expected 'in'.");
                    var collection = Expression();
                    Consume(TokenType.RightParen, "Expected ')' after collection.");
                    var pairBody = ParseBody();
                    return new ForInKeyValueStmt(keyName, valueName, keyPath, valuePath, collection, pairBody, keyword);
                }
                // Single-variable for-in: `var/obj/O` gives name O with iterPath /obj.
                string? iterPath = null;
                Token varName;
                // Whether the loop declares its variable; RangeFor emits a declaration when true
                // and a plain assignment otherwise.
                bool declared = Check(TokenType.Var);
                if (Match(TokenType.Var))
                {
                    if (Match(TokenType.Slash))
                    {
                        var varSegs = new List<string>();
                        do
                        {
                            if (!Match(TokenType.Identifier, TokenType.Mob, TokenType.Turf, TokenType.Obj, TokenType.Datum,
                                TokenType.Area, TokenType.World, TokenType.Matrix, TokenType.Color, TokenType.Savefile,
                                TokenType.List, TokenType.Icon, TokenType.Sound, TokenType.Image, TokenType.Client,
                                TokenType.Regex, TokenType.Num, TokenType.Text))
                                break;
                            varSegs.Add(Previous().Value);
                        } while (Match(TokenType.Slash));
                        if (varSegs.Count == 0) throw new ParseError("Expected variable name in for-in loop.", Peek().Line, Peek().Column);
                        string varName2 = varSegs[varSegs.Count - 1];
                        varName = new Token(TokenType.Identifier, varName2, Previous().Line, Previous().Column);
                        if (varSegs.Count > 1)
                            iterPath = "/" + string.Join("/", varSegs.GetRange(0, varSegs.Count - 1));
                    }
                    else
                    {
                        varName = Consume(TokenType.Identifier, "Expected loop variable name.");
                    }
                }
                else
                {
                    varName = Consume(TokenType.Identifier, "Expected loop variable name.");
                }
                // The implicit-world form has no `in` to consume.
                if (!inWorld) Consume(TokenType.In, "Expected 'in'.");
                // `for(var/mob/M)` iterates the variable `world`, exactly as if `in world` had
                // been written.
                var col = inWorld ? new VariableExpr("world") : Expression();
                // `for(var/i in 1 to 5 step 2)` arrives as a BinaryExpr with the `to` operator,
                // and the optional `step` is read afterwards by RangeFor.
                if (col is BinaryExpr { Operator.Type: TokenType.To } range)
                {
                    return RangeFor(varName, declared, iterPath, range.Left, range.Right, keyword); // for(var/i in 1 to 5 step 2) counts as for(var/i = 1 to 5 step 2)
                }
                // Parsing the collection ended before any `step`, so the next token must be the
                // `)`.
                Consume(TokenType.RightParen, "Expected ')' after collection.");
                var body = ParseBody();
                return new ForInStmt(varName, iterPath, col, body, keyword);
            }
            // Range header: `for(i = a to b)`, `for(var/i = a to b step s)` or `for(var/i to b)`.
            if (isForTo)
            {
                // Without `var`, the loop variable must be a plain Identifier and is assigned
                // instead of declared.
                bool hadDecl = Match(TokenType.Var);
                string? path = null;
                Token varName;
                if (hadDecl && Match(TokenType.Slash))
                {
                    var pathSegs = new List<string>();
                    do
                    {
                        if (!Match(TokenType.Identifier, TokenType.Mob, TokenType.Turf, TokenType.Obj, TokenType.Datum,
                            TokenType.Area, TokenType.World, TokenType.Matrix, TokenType.Color, TokenType.Savefile,
                            TokenType.List, TokenType.Icon, TokenType.Sound, TokenType.Image, TokenType.Client,
                            TokenType.Regex, TokenType.Num, TokenType.Text))
                            break;
                        pathSegs.Add(Previous().Value);
                    } while (Match(TokenType.Slash));
                    if (pathSegs.Count == 0) throw new ParseError("Expected loop variable name in for range.", Peek().Line, Peek().Column);
                    varName = new Token(TokenType.Identifier, pathSegs[pathSegs.Count - 1], Previous().Line, Previous().Column);
                    if (pathSegs.Count > 1)
                        path = "/" + string.Join("/", pathSegs.GetRange(0, pathSegs.Count - 1));
                }
                else
                {
                    varName = Consume(TokenType.Identifier, "Expected loop variable name in for range.");
                }
                // The flag is cleared in finally so a ParseError in the start expression cannot
                // leave TypeCheck refusing every later `to`.
                _stopAtRangeTo = true;
                // With no `=`, as in `for(var/i to 5)`, counting starts at 1.
                Expr start = new LiteralExpr(1);
                try
                {
                    if (Match(TokenType.Equal, TokenType.Assign))
                        start = Expression();
                }
                finally
                {
                    _stopAtRangeTo = false;
                }
                // TypeCheck stopped just before this `to`, which is why it can be consumed here.
                Consume(TokenType.To, "Expected 'to' in for range.");
                // The end expression is parsed with the flag off, so it is a full expression;
                // RangeFor then handles `step` and the `)`.
                return RangeFor(varName, hadDecl, path, start, Expression(), keyword);
            }
            // for(Init; Test; Inc) or DM's for(Init, Test, Inc)
            Stmt init = null;
            // C-style header. An init clause consumes its own terminator through
            // ConsumeOptionalSemicolon; an empty init leaves a `;` to consume here.
            if (!Check(TokenType.Semicolon))
            {
                // Reset in finally, so a failed init does not leave commas acting as statement
                // terminators elsewhere.
                _forHeader = true;
                try { init = Match(TokenType.Var) ? VarDeclaration() : ExpressionStatement(); }
                finally { _forHeader = false; }
            }
            else
                Consume(TokenType.Semicolon, "Expected ';'.");
            // An empty condition leaves it null, as in `for(;;)`.
            Expr condition = null;
            if (!Check(TokenType.Semicolon))
                condition = Expression();
            // The separator after the condition may be `,` or `;`.
            if (!Match(TokenType.Comma))
                Consume(TokenType.Semicolon, "Expected ';' after for condition.");
            Expr increment = null;
            // An empty increment is allowed: `for(i = 0; i < 3;)`.
            if (!Check(TokenType.RightParen))
                increment = Expression();
            Consume(TokenType.RightParen, "Expected ')' after for clauses.");
            var cBody = ParseBody();
            return new ForStmt(init, condition, increment, cBody, keyword);
        }

        /// <summary>
        /// A return value is parsed only when something other than `;` or `}` follows on the same
        /// line, so `return` at the end of a line returns nothing.
        /// </summary>
        private Stmt ReturnStatement()
        {
            Expr value = null;
            // Prevents `return` followed by a newline from swallowing the next statement as its
            // value.
            if (!Check(TokenType.RightBrace) && !IsAtEnd() && !Check(TokenType.Semicolon) && Peek().Line == Previous().Line)
            {
                value = Expression();
            }
            ConsumeOptionalSemicolon();
            return new ReturnStmt(value, Previous());
        }

        /// <summary>
        /// Parses `spawn`, `spawn()` or `spawn(delay)` followed by a same-line statement or an
        /// indented block; a missing delay becomes the literal 0.
        /// </summary>
        private Stmt SpawnStatement()
        {
            Expr delay = null;
            // The parentheses are optional, and `spawn()` with nothing inside gets the same 0
            // delay.
            if (Match(TokenType.LeftParen))
            {
                if (!Check(TokenType.RightParen))
                    delay = Expression();
                Consume(TokenType.RightParen, "Expected ')' after delay.");
            }
            // A statement on the same line as the spawn keyword or its `)` becomes the body;
            // otherwise ParseBody requires an indented block.
            var body = !IsAtEnd() && Peek().Line == Previous().Line
                ? Statement()
                : ParseBody();
            // The statement's position token is the last token of the body, because Previous() is
            // read only after the body is parsed.
            return new SpawnStmt(delay ?? new LiteralExpr(0), body, Previous());
        }

        /// <summary>
        /// Accepts both `del(x)` and `del x`; the closing parenthesis is required only when an
        /// opening one was consumed.
        /// </summary>
        private Stmt DelStatement()
        {
            // With parentheses the target is parsed inside them, so `del(a)` ends at the `)` and
            // nothing after it joins the target.
            bool hadParen = Match(TokenType.LeftParen);
            var target = Expression();
            if (hadParen)
                Consume(TokenType.RightParen, "Expected ')' after target.");
            ConsumeOptionalSemicolon();
            return new DelStmt(target, Previous());
        }

        /// <summary>
        /// Body helper for try/catch and switch clauses: an indented or braced block, or a single
        /// statement on the header's line.
        /// </summary>
        private List<Stmt> StatementBlock()
        {
            // The `{` is tested here, so ParseBody's own `{` check cannot match and its one-line
            // rule decides the remaining cases.
            if (Match(TokenType.LeftBrace))
                return Block();
            // The single statement is wrapped in a list to match the block case.
            return new List<Stmt> { ParseBody() };
        }

        /// <summary>
        /// Parses `try` followed by a body, then an optional `catch`, `catch()`, `catch(e)` or
        /// `catch(var/path/e)`. Without a catch, the catch body is an empty list.
        /// </summary>
        private Stmt TryStatement()
        {
            var keyword = Previous(); // a statement stands on its keyword's line (breakpoints, errors)
            var tryBody = StatementBlock();
            string catchVar = null;
            string catchPath = null;
            var catchBody = new List<Stmt>();
            if (Match(TokenType.Catch))
            {
                // Parentheses after `catch` are optional; `catch` with no parentheses leaves both
                // the variable and the path null.
                if (Match(TokenType.LeftParen))
                {
                    if (!Check(TokenType.RightParen))
                    {
                        // `var` and a leading slash are both optional and skipped.
                        Match(TokenType.Var);
                        Match(TokenType.Slash);
                        var pathSegs = new List<string>();
                        // Only Identifier tokens are collected, so a segment that lexes as a type
                        // keyword, such as datum, stops the path.
                        while (Check(TokenType.Identifier))
                        {
                            pathSegs.Add(Advance().Value);
                            if (!Match(TokenType.Slash)) break;
                        }
                        // `catch(e)` binds e with no type; `catch(var/exception/e)` binds e with
                        // path /exception.
                        if (pathSegs.Count == 1)
                            catchVar = pathSegs[0];
                        else if (pathSegs.Count > 1)
                        {
                            catchVar = pathSegs[pathSegs.Count - 1];
                            catchPath = "/" + string.Join("/", pathSegs.GetRange(0, pathSegs.Count - 1));
                        }
                    }
                    Consume(TokenType.RightParen, "Expected ')' after catch variable.");
                }
                // The catch body follows the same block or one-line rules as the try body.
                catchBody = StatementBlock();
            }
            return new TryStmt(tryBody, catchVar, catchPath, catchBody, keyword);
        }

        /// <summary>
        /// The thrown value is required and is parsed as a full expression.
        /// </summary>
        private Stmt ThrowStatement()
        {
            var value = Expression();
            ConsumeOptionalSemicolon();
            return new ThrowStmt(value, Previous());
        }

        /// <summary>
        /// Only a plain Identifier can be a goto target.
        /// </summary>
        private Stmt GotoStatement()
        {
            var label = Consume(TokenType.Identifier, "Expected label name after 'goto'.");
            ConsumeOptionalSemicolon();
            return new GotoStmt(label, Previous());
        }

        /// <summary>
        /// Handles the Label keyword forms, `label: name` and `label name:`, and the bare `Name:`
        /// form that Statement detects.
        /// </summary>
        private Stmt LabelStatement()
        {
            // After the Label token, a colon selects `label: name`; otherwise the form is `label
            // name:`.
            if (Match(TokenType.Label))
            {
                if (Match(TokenType.Colon))
                {
                    return new LabelStmt(Consume(TokenType.Identifier, "Expected label name after ':'."), Previous());
                }
                // The name must be followed by a colon in this form.
                var label = Consume(TokenType.Identifier, "Expected label name.");
                Consume(TokenType.Colon, "Expected ':' after label name.");
                return new LabelStmt(label, Previous());
            }
            // Bare form: the identifier and its colon are both consumed.
            if (Check(TokenType.Identifier) && PeekNextIs(TokenType.Colon))
            {
                var label = Advance();
                Advance();
                // The label token doubles as the statement's position token.
                return new LabelStmt(label, label);
            }
            throw new ParseError("Expected label name.", Peek().Line, Peek().Column);
        }

        /// <summary>
        /// Parses `set name`, `set name = value` and `set name in value`. A missing value stays
        /// null, which FinishProcDeclaration turns into true in VerbMetadata.
        /// </summary>
        private Stmt SetStatement()
        {
            // The setting name must be a plain Identifier.
            var name = Consume(TokenType.Identifier, "Expected identifier after 'set'.");
            Expr value = null;
            if (MatchInfix(TokenType.Equal, TokenType.Assign) || Match(TokenType.In)) // set src in view(1) is set src = view(1)
            {
                value = Expression();
            }
            ConsumeOptionalSemicolon();
            return new SetStmt(name, value, Previous());
        }

        /// <summary>
        /// Parses `switch(expr)` and its body of `case` lists, `default`, `if(values)` clauses and
        /// `else`. Colons after case values and after default are optional.
        /// </summary>
        private Stmt SwitchStatement()
        {
            var keyword = Previous(); // a statement stands on its keyword's line (breakpoints, errors)
            Consume(TokenType.LeftParen, "Expected '(' after 'switch'.");
            Expr subject = Expression();
            Consume(TokenType.RightParen, "Expected ')' after switch expression.");
            // The body must open with a `{`, normally produced by indentation.
            Consume(TokenType.LeftBrace, "Expected an indented switch body.");

            var cases = new List<CaseClause>();
            List<Stmt> defaultBody = null;

            while (!Check(TokenType.RightBrace) && !IsAtEnd())
            {
                // When both `default` and `else` appear, the one parsed last becomes the default
                // body.
                if (Match(TokenType.Default))
                {
                    Match(TokenType.Colon);
                    // `default` shares the one-line-or-block rule of StatementBlock.
                    defaultBody = StatementBlock();
                }
                else if (Match(TokenType.Case))
                {
                    // `case 1, 2, 3:` collects every comma-separated value into one clause.
                    var values = new List<Expr>();
                    do
                    {
                        values.Add(Expression());
                    }
                    while (Match(TokenType.Comma));
                    // The colon is optional, so `case 1` followed by an indented block also works.
                    Match(TokenType.Colon);
                    var body = StatementBlock();
                    cases.Add(new CaseClause(values, body));
                }
                else if (Match(TokenType.If))
                {
                    // Switch-if syntax: if (value) { body }
                    Consume(TokenType.LeftParen, "Expected '(' after switch-if.");
                    // `if(1 to 5)` stores a single BinaryExpr with the `to` operator as the value;
                    // the comma list works as for `case`.
                    var values = new List<Expr>();
                    do
                    {
                        values.Add(Expression());
                    }
                    while (Match(TokenType.Comma));
                    Consume(TokenType.RightParen, "Expected ')' after switch-if values.");
                    List<Stmt> body;
                    if (Match(TokenType.LeftBrace))
                    {
                        body = Block();
                    }
                    else
                    {
                        body = new List<Stmt> { ParseBody() };
                    }
                    cases.Add(new CaseClause(values, body));
                }
                else if (Match(TokenType.Else))
                {
                    // Switch-else syntax: else { body }
                    List<Stmt> body;
                    if (Match(TokenType.LeftBrace))
                    {
                        body = Block();
                    }
                    else
                    {
                        body = new List<Stmt> { ParseBody() };
                    }
                    // An `else` clause becomes the default body.
                    defaultBody = body;
                }
                else
                {
                    // Any other token inside the switch body is an error; the enclosing recovery
                    // then skips ahead.
                    throw new ParseError("Expected 'case', 'default', 'if', or 'else' in switch body.", Peek().Line, Peek().Column);
                }
            }

            Consume(TokenType.RightBrace, "Expected the end of the switch body.");
            return new SwitchStmt(subject, cases, defaultBody, keyword);
        }

        /// <summary>
        /// Parses statements until the closing `}`, with the opening `{` already consumed. Each
        /// statement is parsed through Declaration, so nested var blocks and procs are accepted,
        /// and errors are recorded per statement.
        /// </summary>
        private List<Stmt> Block()
        {
            var statements = new List<Stmt>();
            // True when the consumed `{` was written in the source and the next token is an
            // indentation `{`. That extra indentation brace is skipped, and its matching
            // indentation `}` is skipped too, so the block ends at the next closing brace.
            bool braceStyle = !Previous().IsIndentation
                              && Check(TokenType.LeftBrace)
                              && Peek().IsIndentation;
            if (braceStyle)
                Advance(); // Consume the wrapped-block indentation token.
            // Raised for the duration of the block so Declaration stops treating `x = 1` and `f()`
            // as field or proc declarations.
            _blockDepth++;
            while (!IsAtEnd())
            {
                if (Check(TokenType.RightBrace))
                {
                    // Brace-style blocks also close on a dedented brace.
                    if (!braceStyle || !Peek().IsIndentation)
                        break;
                    Advance(); // Consume the wrapped-block dedentation token.
                    braceStyle = false;
                    continue;
                }
                // A failed statement is recorded, and Synchronize skips at least one token so the
                // loop moves on.
                try { statements.Add(Declaration()); }
                catch (ParseError err) { Errors.Add(err); Synchronize(); }
            }
            // Lowered before the closing brace is consumed, so an error on a missing `}` leaves
            // the depth balanced.
            _blockDepth--;
            Consume(TokenType.RightBrace, "Expected the end of the indented block.");
            return statements;
        }

        /// <summary>
        /// Wraps any expression as a statement; ConsumeOptionalSemicolon requires it to end at a
        /// `;`, a new line, a `}` or the end of input.
        /// </summary>
        private Stmt ExpressionStatement()
        {
            Expr expr = Expression();
            ConsumeOptionalSemicolon();
            return new ExpressionStmt(expr, Previous());
        }

        // Precedence (loosest to tightest):
        //   assignment -> ternary -> ?? -> or/|| -> | -> ^ -> and/&/&& -> as
        //   -> to (range) -> == != <> ~= ~! -> < > <= >= <=> in
        //   -> << >> -> + - -> * / % %% -> ** -> unary -> postfix -> call
        public Expr Expression()
        {
            // Public entry point, also used on its own by the sub-parsers in
            // ParseInterpolatedString; it does not require the input to end after the expression.
            return Assignment();
        }

        /// <summary>
        /// Right-associative: `a = b = c` parses as a = (b = c). Any expression is accepted on the
        /// left side here.
        /// </summary>
        private Expr Assignment()
        {
            Expr expr = Ternary();
            // Plain `=` is matched even on a later line, while the compound operators below must
            // be on the same line as the left side.
            if (Match(TokenType.Equal, TokenType.Assign))
            {
                var value = Assignment();
                return new AssignExpr(expr, value);
            }
            // Compound operators, including `:=`, keep the operator token so the node records
            // which one was used.
            if (MatchInfix(TokenType.PlusEqual, TokenType.MinusEqual, TokenType.StarEqual,
                TokenType.StarStarEqual, TokenType.SlashEqual,
                TokenType.PercentEqual, TokenType.PercentPercentEqual,
                TokenType.AmpersandEqual, TokenType.PipeEqual, TokenType.CaretEqual,
                TokenType.LessLessEqual, TokenType.GreaterGreaterEqual,
                TokenType.AmpersandAmpersandEqual, TokenType.PipePipeEqual,
                TokenType.ColonEqual))
            {
                var op = Previous();
                var value = Assignment();
                return new CompoundAssignExpr(expr, op, value);
            }
            return expr;
        }

        /// <summary>
        /// The then-branch and else-branch are parsed at assignment level, so `c ? x = 1 : 2` is
        /// accepted.
        /// </summary>
        private Expr Ternary()
        {
            var condition = Coalesce();
            // A `?` on a later line does not continue the expression.
            if (MatchInfix(TokenType.Question))
            {
                // Counted rather than flagged so nested ternaries in a then-branch restore the
                // right state; the finally keeps the count balanced when parsing fails.
                _ternaryThenDepth++;
                Expr thenBr;
                try { thenBr = Assignment(); }
                finally { _ternaryThenDepth--; }
                // The branch-separating colon is consumed with Consume, so it may stand on a later
                // line.
                Consume(TokenType.Colon, "Expected ':' in ternary expression.");
                var elseBr = Assignment();
                return new TernaryExpr(condition, thenBr, elseBr);
            }
            return condition;
        }

        /// <summary>
        /// Left-associative: `a ?? b ?? c` becomes (a ?? b) ?? c.
        /// </summary>
        private Expr Coalesce()
        {
            var expr = Or();
            // Null-coalesce chains: `a ?? b ?? c`
            while (MatchInfix(TokenType.Coalesce))
            {
                var right = Or();
                expr = new CoalesceExpr(expr, right);
            }
            return expr;
        }

        /// <summary>
        /// Reads a chain of the `or` keyword first, then a chain of `||` and `^^`; both kinds
        /// combine operands parsed at BitwiseOr level and build left-associative nodes.
        /// </summary>
        private Expr Or()
        {
            // The left operand of every logical operator here is a complete bitwise-or expression.
            var expr = BitwiseOr();
            while (MatchInfix(TokenType.Or))
            {
                var op = Previous();
                var right = BitwiseOr();
                expr = new BinaryExpr(expr, op, right);
            }
            // Because this loop runs after the `or` loop, `a or b || c` groups as (a or b) || c.
            while (MatchInfix(TokenType.PipePipe, TokenType.CaretCaret))
            {
                var op = Previous();
                var right = BitwiseOr();
                expr = new BinaryExpr(expr, op, right);
            }
            return expr;
        }

        /// <summary>
        /// Single `|`, left-associative, binding tighter than `||` and looser than `^`.
        /// </summary>
        private Expr BitwiseOr()
        {
            var expr = BitwiseXor();
            while (MatchInfix(TokenType.Pipe))
            {
                var op = Previous();
                var right = BitwiseXor();
                expr = new BinaryExpr(expr, op, right);
            }
            return expr;
        }

        /// <summary>
        /// Single `^`, between `|` and the `and` level.
        /// </summary>
        private Expr BitwiseXor()
        {
            var expr = And();
            while (MatchInfix(TokenType.Caret))
            {
                var op = Previous();
                var right = And();
                expr = new BinaryExpr(expr, op, right);
            }
            return expr;
        }

        /// <summary>
        /// `and`, `&amp;` and `&amp;&amp;` share one precedence level, so bitwise and logical AND
        /// group left to right together.
        /// </summary>
        private Expr And()
        {
            var expr = AsCheck();
            // MatchInfix keeps an `&` on a new line from joining the previous expression; there it
            // can begin a unary expression instead.
            while (MatchInfix(TokenType.And, TokenType.Ampersand, TokenType.AmpersandAmpersand))
            {
                var op = Previous();
                var right = AsCheck();
                expr = new BinaryExpr(expr, op, right);
            }
            return expr;
        }

        /// <summary>
        /// Parses `x as path`. For `input(...)` the type may be a union and may be followed by `in
        /// list`: `input("Pick") as text|num in L` gives type "text|num" with L as the choices.
        /// </summary>
        private Expr AsCheck()
        {
            // DM spells a type assertion `x as /datum`.
            var expr = TypeCheck();
            // A loop, so `x as a as b` nests, with the innermost AsExpr on the left.
            while (MatchInfix(TokenType.As))
            {
                var as_ = Previous();
                // The path may be absolute, relative to the current type (`./x`, `../x`) or a bare
                // word like `num`.
                var typePath = ParseTypePath();
                // The callee name is compared case-insensitively, so `Input()` takes the same
                // path.
                bool isInputCall = expr is CallExpr c && c.Callee.Equals("input", StringComparison.OrdinalIgnoreCase);
                // Unions are accepted only after an input call; elsewhere a `|` after the type is
                // left for BitwiseOr, which sees it later.
                if (isInputCall)
                {
                    while (MatchInfix(TokenType.Pipe))
                        typePath = typePath + "|" + ParseTypePath();
                }
                // The `as` token is kept as the node's position.
                var asExpr = new AsExpr(expr, typePath, as_);
                // `input() as a|b|c in list(...)` constrains the choice list directly;
                // the list is parsed at shift precedence.
                if (isInputCall && MatchInfix(TokenType.In))
                    asExpr.InputChoices = Shift();
                expr = asExpr;
            }
            return expr;
        }

        /// <summary>
        /// Returns a type path string: `/a/b` gives "/a/b"; a bare `obj/item` gives "obj/item"
        /// without a leading slash; relative forms are resolved against _currentClassPath. When
        /// nothing path-like follows, the result is an empty string.
        /// </summary>
        private string ParseTypePath()
        {
            var segments = new List<string>();
            // An absolute path with no segments after the slash yields "/".
            if (Match(TokenType.Slash))
            {
                while (IsPathSegment(Peek().Type))
                {
                    segments.Add(Advance().Value);
                    if (!Match(TokenType.Slash)) break;
                }
                return "/" + string.Join("/", segments);
            }

            // Each `..` removes one trailing segment of the current type, and `.` refers to the
            // current type itself.
            int parentSteps = 0;
            bool isRelative = false;
            // `./x` inside /mob gives /mob/x; the slash after the dot is optional.
            if (Match(TokenType.Dot))
            {
                isRelative = true;
                Match(TokenType.Slash);
            }
            else
            {
                // `../../x` inside /mob/player/ghost removes two segments and gives /mob/x.
                while (Match(TokenType.DotDot))
                {
                    isRelative = true;
                    parentSteps++;
                    if (!Match(TokenType.Slash)) break;
                }
            }
            // With no current type, the list starts empty, so `../x` gives "/x" and `.` alone
            // gives "/".
            if (isRelative)
            {
                while (IsPathSegment(Peek().Type))
                {
                    segments.Add(Advance().Value);
                    if (!Match(TokenType.Slash)) break;
                }
                var cp = new List<string>();
                if (!string.IsNullOrEmpty(_currentClassPath))
                    foreach (var seg in _currentClassPath.Split('/'))
                        if (!string.IsNullOrWhiteSpace(seg)) cp.Add(seg);
                // Stops once the list is empty, so extra `..` steps cannot remove more segments
                // than exist.
                for (int i = 0; i < parentSteps && cp.Count > 0; i++)
                    cp.RemoveAt(cp.Count - 1);
                cp.AddRange(segments);
                return "/" + string.Join("/", cp);
            }
            // A bare path keeps its relative spelling; callers such as Declaration and NewExpr
            // handling decide what it means.
            while (IsPathSegment(Peek().Type))
            {
                segments.Add(Advance().Value);
                if (!Match(TokenType.Slash)) break;
            }
            // No leading slash is added here, unlike the absolute and relative forms.
            return string.Join("/", segments);
        }

        /// <summary>
        /// The `to` range operator, left-associative, sits between equality and the as-check in
        /// precedence.
        /// </summary>
        private Expr TypeCheck()
        {
            var expr = Equality();
            // MatchInfix has already consumed the `to` when the flag is tested below.
            while (MatchInfix(TokenType.To))
            {
                // Inside a for-range start expression, leave 'to' for the loop header.
                if (_stopAtRangeTo)
                {
                    // Steps back over the `to` just matched, so ForStatement's Consume finds it.
                    _current--;
                    break;
                }
                var op = Previous();
                var right = Equality();
                expr = new BinaryExpr(expr, op, right);
            }
            return expr;
        }

        /// <summary>
        /// Equality family: `==`, `!=`, `&lt;&gt;`, `~=` and `~!`, all left-associative at one
        /// level.
        /// </summary>
        private Expr Equality()
        {
            var expr = Comparison();
            // Operands are comparison expressions, so `a < b == c < d` compares the two results.
            while (MatchInfix(TokenType.EqualEqual, TokenType.NotEqual, TokenType.LessGreater, TokenType.TildeEqual, TokenType.TildeExclaim))
            {
                var op = Previous();
                var right = Comparison();
                expr = new BinaryExpr(expr, op, right);
            }
            return expr;
        }

        /// <summary>
        /// Relational operators and `in`, left-associative, with special handling of `locate()` and
        /// `input()` on the left of `in`.
        /// </summary>
        private Expr Comparison()
        {
            var expr = Shift();
            // In `var/obj/item/I = locate() in L`, the empty locate() first gains /obj/item as its
            // argument, and the `in` branch below then appends L, giving locate(/obj/item, L).
            if (expr is CallExpr { Arguments.Count: 0 } bare && _declaredType != null && bare.Callee.Equals("locate", StringComparison.OrdinalIgnoreCase))
                bare.Arguments.Add(new PathExpr(_declaredType)); // var/obj/item/I = locate() in L finds the declared type
            // The right side of each operator is parsed at Shift level, so `a in b + c` tests
            // membership in b + c.
            while (MatchInfix(TokenType.Less, TokenType.Greater, TokenType.LessEqual, TokenType.GreaterEqual, TokenType.LessGreaterEqual, TokenType.In))
            {
                var op = Previous();
                var right = Shift();
                // Applies only when locate has exactly one argument; `locate() in L` with no
                // declared type stays an ordinary `in` expression.
                if (op.Type == TokenType.In && expr is CallExpr ce && ce.Callee.Equals("locate", StringComparison.OrdinalIgnoreCase) && ce.Arguments.Count == 1)
                {
                    ce.Arguments.Add(right);
                    continue;
                }
                // `input("Name") in L` becomes an AsExpr of type "anything" with L as the choices.
                if (op.Type == TokenType.In && expr is CallExpr input && input.Callee.Equals("input", StringComparison.OrdinalIgnoreCase))
                {
                    expr = new AsExpr(expr, "anything", op) { InputChoices = right }; // input() in L asks for one of L's items
                    continue;
                }
                // Every other operator, including `in` on any other left side, builds a plain
                // BinaryExpr.
                expr = new BinaryExpr(expr, op, right);
            }
            return expr;
        }

        /// <summary>
        /// `&lt;&lt;` and `&gt;&gt;` bind tighter than comparisons and looser than `+` and `-`, so
        /// `world &lt;&lt; "a" + b` sends the sum.
        /// </summary>
        private Expr Shift()
        {
            var expr = Term();
            while (MatchInfix(TokenType.LessLess, TokenType.GreaterGreater))
            {
                var op = Previous();
                var right = Term();
                expr = new BinaryExpr(expr, op, right);
            }
            return expr;
        }

        /// <summary>
        /// Addition and subtraction, left-associative: `5 - 2 - 1` is (5 - 2) - 1 = 2.
        /// </summary>
        private Expr Term()
        {
            var expr = Factor();
            while (MatchInfix(TokenType.Plus, TokenType.Minus))
            {
                var op = Previous();
                var right = Factor();
                expr = new BinaryExpr(expr, op, right);
            }
            return expr;
        }

        /// <summary>
        /// Multiplicative operators. `/` goes through MatchInfix, so a path such as `/obj` at the
        /// start of the next line is never read as a division of the previous expression.
        /// </summary>
        private Expr Factor()
        {
            var expr = Power();
            // `%%` is parsed at the same level as `%`.
            while (MatchInfix(TokenType.Star, TokenType.Slash, TokenType.Percent, TokenType.PercentPercent))
            {
                var op = Previous();
                var right = Power();
                expr = new BinaryExpr(expr, op, right);
            }
            return expr;
        }

        /// <summary>
        /// Recursing for the right operand makes the chain group to the right; the left operand is
        /// a unary expression.
        /// </summary>
        private Expr Power()
        {
            // `**` is right-associative (`2**3**2` = 2**(3**2)).
            var expr = Unary();
            while (MatchInfix(TokenType.StarStar))
            {
                var op = Previous();
                // Because the left side comes from Unary, `-2 ** 2` parses as (-2) ** 2, which is
                // 4.
                var right = Power();
                expr = new BinaryExpr(expr, op, right);
            }
            return expr;
        }

        /// <summary>
        /// Prefix operators recurse on themselves, so `!-x` nests; `++` and `--` build PrefixExpr
        /// instead of UnaryExpr.
        /// </summary>
        private Expr Unary()
        {
            // `&` and `*` as prefixes are only reached where an operand is expected, because the
            // binary loops test for those tokens after a complete operand.
            if (Match(TokenType.Not, TokenType.Minus, TokenType.Tilde, TokenType.Ampersand, TokenType.Star))
            {
                var op = Previous();
                var right = Unary();
                return new UnaryExpr(op, right);
            }
            // Prefix increment and decrement wrap the operand that follows, parsed at unary level.
            if (Match(TokenType.PlusPlus, TokenType.MinusMinus))
            {
                var op = Previous();
                var right = Unary();
                return new PrefixExpr(right, op);
            }
            return Postfix();
        }

        // for(var/i = start to end step S) counts from start to end, up or down by the step's sign.
        private Stmt RangeFor(Token varName, bool hadDecl, string? path, Expr start, Expr end, Token keyword)
        {
            // Builds a C-style ForStmt. Without `step` the test is `i <= end` with `i++`, so
            // `for(i = 5 to 1)` runs zero times. With a step, `for(var/i = 10 to 1 step -2)` tests
            // `step > 0 ? i <= 1 : i >= 1` and adds -2 each pass, giving 10, 8, 6, 4, 2.
            Expr step = new LiteralExpr(1);
            bool hasStep = false;
            // `step` is an ordinary identifier matched case-insensitively by its text, not a
            // keyword token.
            if (Check(TokenType.Identifier) && Peek().Value.Equals("step", StringComparison.OrdinalIgnoreCase))
            {
                hasStep = true;
                Consume(TokenType.Identifier, "Expected 'step' identifier.");
                step = Expression();
            }
            Consume(TokenType.RightParen, "Expected ')' after for range.");
            var varExpr = new VariableExpr(varName.Value);
            // The start value becomes a declaration when the header had `var` and an assignment
            // otherwise.
            Stmt init = hadDecl
                ? new VarStmt(varName, start, path, varName)
                : new ExpressionStmt(new AssignExpr(varExpr, start), varName);
            // The step expression object appears in both the test and the increment, so it is
            // evaluated anew on every pass.
            var condition = hasStep
                ? (Expr)new TernaryExpr(
                    new BinaryExpr(step, new Token(TokenType.Greater, ">", varName.Line, varName.Column), new LiteralExpr(0)),
                    new BinaryExpr(varExpr, new Token(TokenType.LessEqual, "<=", varName.Line, varName.Column), end),
                    new BinaryExpr(varExpr, new Token(TokenType.GreaterEqual, ">=", varName.Line, varName.Column), end))
                : new BinaryExpr(varExpr, new Token(TokenType.LessEqual, "<=", varName.Line, varName.Column), end);
            // The synthesized operator tokens borrow the loop variable's position, so errors and
            // breakpoints point at it.
            var increment = hasStep
                ? (Expr)new CompoundAssignExpr(varExpr, new Token(TokenType.PlusEqual, "+=", varName.Line, varName.Column), step)
                : new PostfixExpr(varExpr, new Token(TokenType.PlusPlus, "++", varName.Line, varName.Column));
            // The body follows the `)`, under the usual indented or one-line rule.
            var body = ParseBody();
            return new ForStmt(init, condition, increment, body, keyword);
        }

        /// <summary>
        /// `++` and `--` apply as postfix only on the same line as the end of the operand, so `x`
        /// followed by `++y` on the next line stays two statements.
        /// </summary>
        private Expr Postfix()
        {
            var expr = Call();
            // A loop, so `x++ ++` nests two postfix nodes.
            while (!IsAtEnd() && Peek().Line == Previous().EndLine && Match(TokenType.PlusPlus, TokenType.MinusMinus))
            {
                var op = Previous();
                expr = new PostfixExpr(expr, op);
            }
            return expr;
        }

        /// <summary>
        /// Applies suffixes repeatedly to a primary: calls, member access by `.` or inline `:`,
        /// indexing, `::`, `?.`, `?:` and `?[`. Each pass wraps the expression built so far.
        /// </summary>
        private Expr Call()
        {
            var expr = Primary();
            while (true)
            {
                // A `(` is matched with Match, so it attaches even from the next line.
                if (Match(TokenType.LeftParen))
                {
                    var args = new List<Expr>();
                    if (!Check(TokenType.RightParen))
                    {
                        do { args.Add(Expression()); } while (Match(TokenType.Comma));
                    }
                    Consume(TokenType.RightParen, "Expected ')' after arguments.");
                    // The callee decides the node: `a.b(x)` becomes a method call, `a?.b(x)` a
                    // null-conditional method call, `f(x)` a named call, `T::f(x)` a call named
                    // "T::f", and `call(a, b)(x, y)` becomes call(a, b, list(x, y)).
                    if (expr is MemberAccessExpr m)
                        expr = new MethodCallExpr(m.Object, m.MemberName, args);
                    else if (expr is NullConditionalMemberExpr { IsLax: false } n)
                        expr = new MethodCallExpr(n.Object, n.MemberName, args) { NullConditional = true };
                    else if (expr is VariableExpr v)
                        expr = new CallExpr(v.Name, args);
                    else if (expr is ScopeAccessExpr s)
                        expr = new CallExpr(s.TypePath + "::" + s.MemberName, args);
                    else if (expr is CallExpr { Callee: "call" } c)
                        expr = new CallExpr("call", new List<Expr>(c.Arguments) { new CallExpr("list", args) }); // call(target, name)(args) is call(target, name, list(args))
                    else
                        throw new ParseError("Invalid function call target.", Peek().Line, Peek().Column);
                }
                else if (expr is VariableExpr ve && ve.Name == ".." && IsMemberNameToken(Peek().Type))
                {
                    // `..` directly followed by a member name, with no dot, becomes member access
                    // on the parent call.
                    string memberName = ConsumeMemberName();
                    expr = new MemberAccessExpr(expr, memberName);
                }
                else if (!IsAtEnd() && Peek().Line == Previous().EndLine && Match(TokenType.Dot))
                {
                    // `.` member access is accepted only on the same line as the previous token.
                    string memberName = ConsumeMemberName();
                    expr = new MemberAccessExpr(expr, memberName);
                }
                else if (_ternaryThenDepth == 0 && Check(TokenType.Colon) && IsMemberNameToken(PeekNextType()) &&
                         Peek().Line == _tokens[_current + 1].Line)
                {
                    // BYOND inline dereference: `obj:contents += item` is read as
                    // `obj.contents += item`. Not applied inside a ternary's then-branch,
                    // where the `:` separates the branches.
                    Advance(); // consume ':'
                    string memberName = ConsumeMemberName();
                    expr = new MemberAccessExpr(expr, memberName);
                }
                else if (Match(TokenType.LeftBracket))
                {
                    var index = Expression();
                    Consume(TokenType.RightBracket, "Expected ']' after index.");
                    expr = new IndexExpr(expr, index);
                }
                else if (Match(TokenType.ColonColon))
                {
                    // `::` reads a member name and builds a scope access from a variable name, a
                    // path, or otherwise the expression's ToString text.
                    string memberName = ConsumeMemberName();
                    // `/mob::f` keeps the path text "/mob" as the scope.
                    if (expr is VariableExpr varExpr)
                        expr = new ScopeAccessExpr(varExpr.Name, memberName);
                    else if (expr is PathExpr pe)
                        expr = new ScopeAccessExpr(pe.Path, memberName);
                    else
                        expr = new ScopeAccessExpr(expr.ToString() ?? "", memberName);
                }
                else if (Match(TokenType.QuestionDot))
                {
                    // `?.` builds a non-lax null-conditional access, which a following `(` turns
                    // into a method call.
                    string memberName = ConsumeMemberName();
                    expr = new NullConditionalMemberExpr(expr, memberName, false);
                }
                else if (Match(TokenType.QuestionColon))
                {
                    // `?:` builds the lax form; Call's method-call rule skips lax accesses, so
                    // `a?:b(x)` reaches the invalid-call-target error.
                    string memberName = ConsumeMemberName();
                    expr = new NullConditionalMemberExpr(expr, memberName, true);
                }
                else if (Match(TokenType.QuestionLeftBracket))
                {
                    // `?[` null-conditional indexing requires the same `]` as plain indexing.
                    var index = Expression();
                    Consume(TokenType.RightBracket, "Expected ']' after index.");
                    expr = new NullConditionalIndexExpr(expr, index);
                }
                else
                    break;
            }
            return expr;
        }

        /// <summary>
        /// Parses one operand: literals, `.` and `..`, identifiers and type keywords as variables,
        /// paths, `new`, parenthesized expressions and arrow lambdas, and anonymous `proc(...)`
        /// bodies.
        /// </summary>
        private Expr Primary()
        {
            // A lexer Error token met at expression level is reported here as well as at statement
            // level.
            if (Match(TokenType.Error))
                throw new ParseError("Lexer error: " + Previous().Value, Previous().Line, Previous().Column);
            if (Match(TokenType.True))
                return new LiteralExpr(true);
            if (Match(TokenType.False))
                return new LiteralExpr(false);
            if (Match(TokenType.Null))
                return new LiteralExpr(null);
            if (Match(TokenType.This))
                return new ThisExpr();
            // Hex is tried first, then binary, then an invariant-culture decimal, so `0x1F` is 31,
            // `0b101` is 5 and `1.5` is read with a dot under any machine locale.
            if (Match(TokenType.Number))
            {
                string s = Previous().Value;
                // A malformed hex or binary literal fails these checks and then fails the decimal
                // parse, producing the error below.
                if (TryParseHex(s, out double hv))
                    return new LiteralExpr(hv);
                if (TryParseBinary(s, out double bv))
                    return new LiteralExpr(bv);
                // NumberStyles.Float accepts exponents such as `1e3`.
                if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double dv))
                    throw new ParseError("Invalid numeric literal '" + s + "'.", Previous().Line, Previous().Column);
                return new LiteralExpr(dv);
            }
            // Text that contains both `[` and `]` is parsed for embedded expressions; otherwise
            // only the lexer's bracket-escape marker is removed.
            if (Match(TokenType.StringLiteral))
            {
                string val = Previous().Value;
                // Both characters only need to appear somewhere in the string;
                // ParseInterpolatedString keeps unbalanced or escaped brackets as text.
                if (val.Contains("[") && val.Contains("]"))
                {
                    return ParseInterpolatedString(val, Previous().Line, Previous().Column);
                }
                // Removing the marker turns an escaped bracket back into plain text.
                return new LiteralExpr(val.Replace(Lexer.BracketEscape.ToString(), ""));
            }
            // The lexer's path literal token becomes a literal holding its raw text.
            if (Match(TokenType.PathLiteral))
                return new LiteralExpr(Previous().Value);
            // Relative path in expression context: ../ or ./
            if ((Check(TokenType.Dot) || Check(TokenType.DotDot)) && PeekNextIs(TokenType.Slash))
            {
                // `./x` and `../x` in an expression are resolved against the current type by
                // ParseTypePath.
                return new PathExpr(ParseTypePath());
            }
            // A `..` not followed by a slash is the variable "..", which Call can follow with a
            // member name.
            if (Match(TokenType.DotDot))
                return new VariableExpr("..");
            if (Match(TokenType.Dot))
                return new VariableExpr(".");
            // Identifiers keep their own text; each keyword below maps to its fixed lowercase
            // name.
            if (Match(TokenType.Identifier))
                return new VariableExpr(Previous().Value);
            // Type keywords used as values become variables named after the keyword, so `world <<
            // x` reads the variable world.
            if (Match(TokenType.Mob))
                return new VariableExpr("mob");
            if (Match(TokenType.Turf))
                return new VariableExpr("turf");
            if (Match(TokenType.Obj))
                return new VariableExpr("obj");
            if (Match(TokenType.Datum))
                return new VariableExpr("datum");
            if (Match(TokenType.Area))
                return new VariableExpr("area");
            if (Match(TokenType.World))
                return new VariableExpr("world");
            if (Match(TokenType.Matrix))
                return new VariableExpr("matrix");
            if (Match(TokenType.Color))
                return new VariableExpr("color");
            if (Match(TokenType.Savefile))
                return new VariableExpr("savefile");
            if (Match(TokenType.Num))
                return new VariableExpr("num");
            if (Match(TokenType.Text))
                return new VariableExpr("text");
            if (Match(TokenType.List))
                return new VariableExpr("list");
            if (Match(TokenType.Icon))
                return new VariableExpr("icon");
            if (Match(TokenType.Sound))
                return new VariableExpr("sound");
            if (Match(TokenType.Image))
                return new VariableExpr("image");
            if (Match(TokenType.Client))
                return new VariableExpr("client");
            if (Match(TokenType.Regex))
                return new VariableExpr("regex");
            // Path expression: /obj/item or /area/squareleft, or a proc's /proc/name
            if (Match(TokenType.Slash))
            {
                // `/proc/name` is allowed here because Proc is accepted as a segment in
                // expressions; a lone `/` yields "/".
                var segments = new List<string>();
                while (IsPathSegment(Peek().Type) || Check(TokenType.Proc))
                {
                    segments.Add(Advance().Value);
                    if (!Match(TokenType.Slash)) break;
                }
                return new PathExpr("/" + string.Join("/", segments));
            }
            // `new` uses the type that follows on the same line; otherwise it uses the declared
            // type of the var being initialized, or /datum when there is none. Arguments in
            // parentheses are optional.
            if (Match(TokenType.New))
            {
                var keyword = Previous();
                // For `var/obj/O = new` this is /obj; for `x = new` with no declared type it is
                // /datum.
                string type = _declaredType ?? "/datum";
                // `new` at the end of a line keeps the default type and takes no arguments from
                // the next line.
                if (IsAtEnd() || Peek().Line != keyword.EndLine) { }
                else if (Check(TokenType.Slash) || IsPathSegment(Peek().Type) ||
                    ((Check(TokenType.Dot) || Check(TokenType.DotDot)) && PeekNextIs(TokenType.Slash)))
                {
                    // A bare keyword path stays relative: `new obj` gives "obj" and `new list()`
                    // gives "list", because list counts as a path segment.
                    type = ParseTypePath();
                }
                else if (Match(TokenType.List))
                    type = "list";
                var args = new List<Expr>();
                // `new(loc)` keeps the default type and passes loc.
                if (Match(TokenType.LeftParen))
                {
                    if (!Check(TokenType.RightParen))
                    {
                        do { args.Add(Expression()); } while (Match(TokenType.Comma));
                    }
                    Consume(TokenType.RightParen, "Expected ')' after arguments.");
                }
                return new NewExpr(type, args, keyword);
            }
            // Tries an arrow lambda first: `(a, b) => a + b`. If identifiers are not followed by
            // `) =>`, the position is rewound to just after the `(` and the contents are parsed as
            // an ordinary expression.
            if (Match(TokenType.LeftParen))
            {
                // Position just after the `(`, restored when the tentative lambda read fails.
                int savedCurrent = _current;
                var lambdaParams = new List<Token>();
                bool isLambdaParens = false;
                if (!Check(TokenType.RightParen))
                {
                    do
                    {
                        if (Check(TokenType.Identifier))
                        {
                            lambdaParams.Add(Advance());
                        }
                        else
                        {
                            break;
                        }
                    }
                    while (Match(TokenType.Comma));
                }
                // `() => x` has no parameters and reaches this test directly.
                if (Check(TokenType.RightParen) && PeekNextIs(TokenType.Arrow))
                    isLambdaParens = true;
                if (isLambdaParens)
                {
                    Consume(TokenType.RightParen, "Expected ')' after lambda parameters.");
                    Consume(TokenType.Arrow, "Expected '=>' after lambda parameters.");
                    var arrow = Previous();
                    var body = Expression();
                    return new LambdaExpr(lambdaParams, body, arrow);
                }
                // Discards the tokens consumed while trying the lambda form, so `(a + b)` parses
                // normally.
                _current = savedCurrent;
                var expr = Expression();
                Consume(TokenType.RightParen, "Expected ')' after expression.");
                return expr;
            }
            // `proc(a, b)` followed by a block or a one-line body makes an anonymous proc;
            // parameters are plain identifiers without types or defaults.
            if (Match(TokenType.Proc))
            {
                var keyword = Previous();
                var procParams = new List<Token>();
                Consume(TokenType.LeftParen, "Expected '(' after 'proc'.");
                if (!Check(TokenType.RightParen))
                {
                    do
                    {
                        if (Check(TokenType.Identifier))
                        {
                            procParams.Add(Advance());
                        }
                        else
                        {
                            throw new ParseError("Expected parameter name.", Peek().Line, Peek().Column);
                        }
                    }
                    while (Match(TokenType.Comma));
                }
                Consume(TokenType.RightParen, "Expected ')' after parameters.");
                List<Stmt> procBody;
                // The body follows the same indented or one-line rules as a named proc.
                if (Match(TokenType.LeftBrace))
                {
                    procBody = Block();
                }
                else
                {
                    procBody = new List<Stmt> { ParseBody() };
                }
                return new LambdaExpr(procParams, procBody, keyword);
            }
            // Any token that cannot begin an operand ends here, including a `)` or an operator in
            // operand position.
            throw new ParseError("Unexpected token '" + Peek().Value + "'.", Peek().Line, Peek().Column);
        }

        /// <summary>
        /// Accepts `0x` or `0X` followed by digits that Convert.ToInt64 can read in base 16; any
        /// failure, including overflow, returns false so the caller falls through to the decimal
        /// parse.
        /// </summary>
        private static bool TryParseHex(string s, out double result)
        {
            result = 0;
            s = s.Trim();
            if (!s.StartsWith("0x") && !s.StartsWith("0X")) return false;
            string hex = s.Substring(2);
            if (hex.Length == 0) return false;
            // The integer result is widened to double.
            try { result = Convert.ToInt64(hex, 16); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Same scheme as TryParseHex in base 2: `0b101` gives 5, and `0b` alone or a digit other
        /// than 0 or 1 returns false.
        /// </summary>
        private static bool TryParseBinary(string s, out double result)
        {
            result = 0;
            s = s.Trim();
            if (!s.StartsWith("0b") && !s.StartsWith("0B")) return false;
            string bin = s.Substring(2);
            if (bin.Length == 0) return false;
            try { result = Convert.ToInt64(bin, 2); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Splits the text at bracketed expressions and parses each one with a separate parser. For
        /// "Hi [name]!" the parts are the text "Hi ", a variable named name, and the text "!".
        /// </summary>
        private Expr ParseInterpolatedString(string text, int line, int col)
        {
            var parts = new List<Expr>();
            int i = 0;
            while (true)
            {
                // Search resumes after each embedded expression, so later brackets are found in
                // order.
                int bracketStart = text.IndexOf('[', i);
                // An escaped "\[" is text, not an embedded expression.
                while (bracketStart > 0 && text[bracketStart - 1] == Lexer.BracketEscape) bracketStart = text.IndexOf('[', bracketStart + 1);
                if (bracketStart < 0)
                {
                    parts.Add(new LiteralExpr(Unescape(text.Substring(i))));
                    break;
                }
                if (bracketStart > i)
                    parts.Add(new LiteralExpr(Unescape(text.Substring(i, bracketStart - i))));
                // The embedded expression ends at the ']' that balances its '[' (it may index: "[L[k]]").
                int bracketEnd = -1;
                // Depth counting lets `"[L[k]]"` take the whole `L[k]` as one expression.
                for (int j = bracketStart + 1, depth = 1; j < text.Length && bracketEnd < 0; j++)
                    if (text[j] == '[') depth++;
                    else if (text[j] == ']' && --depth == 0) bracketEnd = j;
                // A `[` with no balancing `]` keeps the remainder, bracket included, as plain
                // text.
                if (bracketEnd < 0)
                {
                    parts.Add(new LiteralExpr(Unescape(text.Substring(bracketStart))));
                    break;
                }
                string exprText = text.Substring(bracketStart + 1, bracketEnd - bracketStart - 1);
                // The embedded text is tokenized on its own, so its tokens carry positions
                // relative to the embedded text.
                var subLexer = new Lexer(exprText, "");
                var subTokens = subLexer.Tokenize();
                // Remove the trailing Eof token from the sub-lexer
                if (subTokens.Count > 0 && subTokens[subTokens.Count - 1].Type == TokenType.Eof)
                    subTokens.RemoveAt(subTokens.Count - 1);
                // The sub-parser has no current type or declared type, and its Errors list is
                // never read; only its return value or exception matters.
                var subParser = new Parser(subTokens);
                try
                {
                    // Only one expression is read; tokens left over after it inside the brackets
                    // are ignored.
                    var subExpr = subParser.Expression();
                    parts.Add(subExpr);
                }
                catch
                {
                    // Any exception from the sub-parse keeps the bracketed text literally, so an
                    // empty `[]` also ends up as text.
                    parts.Add(new LiteralExpr("[" + exprText + "]"));
                }
                // Continues after the closing bracket.
                i = bracketEnd + 1;
            }
            return new InterpolatedStringExpr(parts);
            // Drops the bracket-escape marker from literal pieces so escaped brackets appear as
            // plain brackets.
            static string Unescape(string s) => s.Replace(Lexer.BracketEscape.ToString(), "");
        }

        /// <summary>
        /// Evaluates a simple constant value for static initializers.
        /// Returns null if the expression is too dynamic to evaluate at parse time.
        /// </summary>
        private static CraftValue EvaluateStaticDefaultInitializer(Expr expr)
        {
            // Returns null whenever a value cannot be computed without running code. For example
            // `-(2 * 3)` folds to -6, `60 % 7` to 4, while `10 / 0` and calls stay null.
            if (expr == null) return null;
            switch (expr)
            {
                case LiteralExpr lit:
                    // Literal values are mapped by their runtime type; any other type is stored as
                    // its ToString text.
                    switch (lit.Value)
                    {
                        case null: return CraftValue.Null();
                        case bool b: return CraftValue.FromBool(b);
                        case int i: return CraftValue.FromNumber(i);
                        case long l: return CraftValue.FromNumber(l);
                        case float f: return CraftValue.FromNumber(f);
                        case double d: return CraftValue.FromNumber(d);
                        case string s: return CraftValue.FromString(s);
                        // Falls back to text, using an empty string when ToString returns null.
                        default: return CraftValue.FromString(lit.Value.ToString() ?? "");
                    }
                // A path is stored as its text, for example "/obj/item".
                case PathExpr pe:
                    return CraftValue.FromString(pe.Path);
                case VariableExpr ve:
                    // Only the names listed here fold to a value; matching is case-sensitive, and
                    // any other name makes the initializer non-static.
                    switch (ve.Name)
                    {
                        case "NORTH": return CraftValue.FromNumber(1);
                        case "SOUTH": return CraftValue.FromNumber(2);
                        case "EAST": return CraftValue.FromNumber(4);
                        case "WEST": return CraftValue.FromNumber(8);
                        case "NORTHEAST": return CraftValue.FromNumber(5);
                        case "NORTHWEST": return CraftValue.FromNumber(9);
                        case "SOUTHEAST": return CraftValue.FromNumber(6);
                        case "SOUTHWEST": return CraftValue.FromNumber(10);
                        case "TRUE": return CraftValue.FromBool(true);
                        case "FALSE": return CraftValue.FromBool(false);
                        case "COLORSPACE_RGB": return CraftValue.FromNumber(0);
                        case "COLORSPACE_HSL": return CraftValue.FromNumber(1);
                        case "COLORSPACE_HSV": return CraftValue.FromNumber(2);
                        case "COLORSPACE_HCY": return CraftValue.FromNumber(3);
                        case "null": return CraftValue.Null();
                        default: return null;
                    }
                // Only unary minus folds, and only over a numeric operand; any other prefix
                // operator reaches the final return null.
                case UnaryExpr ue when ue.Operator.Type == TokenType.Minus:
                    var operandValue = EvaluateStaticDefaultInitializer(ue.Right);
                    if (operandValue?.Type == "num")
                        return CraftValue.FromNumber(-operandValue.ToNumber());
                    return null;
                // Both operands must fold first; one unfoldable side makes the whole expression
                // unfoldable.
                case BinaryExpr be:
                    var lv = EvaluateStaticDefaultInitializer(be.Left);
                    var rv = EvaluateStaticDefaultInitializer(be.Right);
                    // Checked before the operator switch, so an unfoldable operand never reaches
                    // it.
                    if (lv == null || rv == null) return null;
                    switch (be.Operator.Type)
                    {
                        case TokenType.Plus:
                            // If either side is text, `+` concatenates the text forms of both
                            // sides.
                            if (lv.Type == "text" || rv.Type == "text")
                                return CraftValue.FromString(lv.ToText() + rv.ToText());
                            if (lv.Type == "num" && rv.Type == "num")
                                return CraftValue.FromNumber(lv.ToNumber() + rv.ToNumber());
                            break;
                        case TokenType.Minus:
                            if (lv.Type == "num" && rv.Type == "num")
                                return CraftValue.FromNumber(lv.ToNumber() - rv.ToNumber());
                            break;
                        case TokenType.Star:
                            if (lv.Type == "num" && rv.Type == "num")
                                return CraftValue.FromNumber(lv.ToNumber() * rv.ToNumber());
                            break;
                        case TokenType.Slash:
                            // Division and modulo by zero are not folded, so the initializer is
                            // left for later evaluation through DefaultInits.
                            if (lv.Type == "num" && rv.Type == "num" && rv.ToNumber() != 0)
                                return CraftValue.FromNumber(lv.ToNumber() / rv.ToNumber());
                            break;
                        case TokenType.Percent:
                            if (lv.Type == "num" && rv.Type == "num" && rv.ToNumber() != 0)
                                return CraftValue.FromNumber(lv.ToNumber() % rv.ToNumber());
                            break;
                    }
                    // Operators outside the five listed, or operand types they do not accept,
                    // produce null.
                    return null;
            }
            return null;
        }

        #region Helpers

        /// <summary>
        /// Tries the types in order and consumes one token on the first match; Check makes it fail
        /// at the end of input.
        /// </summary>
        private bool Match(params TokenType[] types)
        {
            // At most one token is consumed, however many types are listed.
            foreach (var t in types)
            {
                if (Check(t))
                {
                    _current++;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Like Match, but rejects a match at end of input or one whose operator
        /// starts on a later source line than the end of the previous token.
        /// </summary>
        private bool MatchInfix(params TokenType[] types)
        {
            // A binary operator on a later line than the previous token's end does not continue
            // the expression, so the next line starts a new statement.
            if (IsAtEnd() || Peek().Line > Previous().EndLine) return false;
            return Match(types);
        }

        /// <summary>
        /// False at the end of input, including on the Eof token itself, so Check(Eof) is never
        /// true.
        /// </summary>
        private bool Check(TokenType type)
        {
            if (IsAtEnd()) return false;
            return Peek().Type == type;
        }

        /// <summary>
        /// Never moves past the end, so repeated calls at the end keep returning the last consumed
        /// token.
        /// </summary>
        private Token Advance()
        {
            if (!IsAtEnd()) _current++;
            return Previous();
        }

        /// <summary>
        /// True past the list or on an Eof token; sub-parsers whose lists lack Eof depend on the
        /// count test.
        /// </summary>
        private bool IsAtEnd()
        {
            return _current >= _tokens.Count || Peek().Type == TokenType.Eof;
        }

        /// <summary>
        /// No bounds check: callers test IsAtEnd first, or rely on the trailing Eof token, which
        /// Advance never steps past.
        /// </summary>
        private Token Peek()
        {
            return _tokens[_current];
        }

        /// <summary>
        /// Requires _current to be at least 1.
        /// </summary>
        private Token Previous()
        {
            return _tokens[_current - 1];
        }

        /// <summary>
        /// The error is positioned on the token actually found, not on the previous one.
        /// </summary>
        private Token Consume(TokenType type, string message)
        {
            if (Check(type)) return Advance();
            throw new ParseError(message, Peek().Line, Peek().Column);
        }

        /// <summary>
        /// Accepts exactly the IsMemberNameToken set; keyword tokens map to fixed lowercase names,
        /// while identifiers keep their own text.
        /// </summary>
        private string ConsumeMemberName()
        {
            // Identifiers return the source text unchanged, so member names are case-sensitive as
            // written.
            if (Check(TokenType.Identifier)) return Advance().Value;
            if (Check(TokenType.Mob)) { Advance(); return "mob"; }
            if (Check(TokenType.Turf)) { Advance(); return "turf"; }
            if (Check(TokenType.Obj)) { Advance(); return "obj"; }
            if (Check(TokenType.Datum)) { Advance(); return "datum"; }
            if (Check(TokenType.Area)) { Advance(); return "area"; }
            if (Check(TokenType.World)) { Advance(); return "world"; }
            if (Check(TokenType.Matrix)) { Advance(); return "matrix"; }
            if (Check(TokenType.Color)) { Advance(); return "color"; }
            if (Check(TokenType.Savefile)) { Advance(); return "savefile"; }
            if (Check(TokenType.List)) { Advance(); return "list"; }
            if (Check(TokenType.Num)) { Advance(); return "num"; }
            if (Check(TokenType.Text)) { Advance(); return "text"; }
            if (Check(TokenType.Icon)) { Advance(); return "icon"; }
            if (Check(TokenType.Sound)) { Advance(); return "sound"; }
            if (Check(TokenType.Image)) { Advance(); return "image"; }
            if (Check(TokenType.Client)) { Advance(); return "client"; }
            if (Check(TokenType.Regex)) { Advance(); return "regex"; }
            if (Check(TokenType.Proc)) { Advance(); return "proc"; }
            throw new ParseError("Expected member name.", Peek().Line, Peek().Column);
        }

        /// <summary>
        /// Consumes an optional semicolon. Otherwise a statement must end at a new line,
        /// a closing brace or the end of input.
        /// </summary>
        private void ConsumeOptionalSemicolon()
        {
            // A `;` always ends a statement and is consumed.
            if (Match(TokenType.Semicolon)) return;
            // Inside a C-style for header a comma also ends the init clause.
            if (_forHeader && Match(TokenType.Comma)) return;
            if (IsAtEnd()) return;
            if (Check(TokenType.RightBrace)) return;

            // Compares with the previous token's end line, so `x = 1 y = 2` on one line is an
            // error, while a statement that ends on one line and another starting on the next is
            // fine.
            if (Peek().Line == Previous().EndLine)
                throw new ParseError("Expected a new line or ';' after the statement.", Peek().Line, Peek().Column);
        }

        /// <summary>
        /// Error recovery: skips at least one token, then stops just after a `;` or before a token
        /// in the listed set that starts a new declaration or statement. It gives up after 1000
        /// skipped tokens and returns at the end of input.
        /// </summary>
        private void Synchronize()
        {
            if (IsAtEnd()) return;

            // Records where recovery began before anything is skipped.
            _syncPosition = _current;
            // The first skip happens unconditionally, so the token that caused the error is never
            // retried.
            Advance();
            int guard = 0;
            // The guard caps how far one recovery can skip before handing control back.
            while (!IsAtEnd() && guard < 1000)
            {
                // Tested after each advance, so recovery stops just past a `;` and the next parse
                // begins at the following token.
                if (Previous().Type == TokenType.Semicolon) return;
                // Only these keywords stop the skip; others such as `switch` or `datum` are
                // skipped like ordinary tokens.
                switch (Peek().Type)
                {
                    case TokenType.Var:
                    case TokenType.If:
                    case TokenType.For:
                    case TokenType.While:
                    case TokenType.Return:
                    case TokenType.Proc:
                    case TokenType.Turf:
                    case TokenType.Mob:
                    case TokenType.Obj:
                    case TokenType.Area:
                    case TokenType.Del:
                    case TokenType.Spawn:
                        return;
                }
                Advance();
                guard++;
            }
        }

        #endregion
    }
}
