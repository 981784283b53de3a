/*
 * Statement nodes of a syntax tree, with a small highlight-span type alongside them. Each node
 * class takes its parts through its constructor and exposes them as properties. Its Accept
 * override calls the one visitor method for its own class, so a pass written as an IStmtVisitor
 * picks its behaviour by node type without casts and returns its own result type. The source Token
 * sits on the base class and defaults to null in every constructor. Loop labels, modifiers and
 * procedure flags are settable and are not covered by the constructors, so they are filled in
 * after a node is built. CaseClause and HighlightToken are plain data holders and take no part in
 * visiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace codelanguage
{
    /// <summary>
    /// Base of every statement node; Accept returns whatever the visitor's matching method returns,
    /// so one tree can serve passes with different result types.
    /// </summary>
    public abstract class Stmt {
        public abstract TResult Accept<TResult>(IStmtVisitor<TResult> visitor);
        /// <summary>
        /// Settable and left null when a constructor gets no token, so readers of Token must allow
        /// for null.
        /// </summary>
        public Token Token { get; set; }
    }

    public class ExpressionStmt : Stmt {
        public Expr Expression { get; }
        public ExpressionStmt(Expr expression, Token token = null) { Expression = expression; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> visitor) => visitor.VisitExpressionStmt(this);
    }

    public class VarStmt : Stmt {
        public Token Name { get; }
        public Expr Initializer { get; }
        public string TypePath { get; }
        /// <summary>
        /// No constructor parameter sets Modifier; it stays null unless assigned after
        /// construction.
        /// </summary>
        public string Modifier { get; set; }
        /// <summary>
        /// Arguments are stored exactly as given, with no checks, so a null initializer or type
        /// path passes straight through.
        /// </summary>
        public VarStmt(Token name, Expr initializer, string typePath = null, Token token = null) { Name = name; Initializer = initializer; TypePath = typePath; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v) => v.VisitVarStmt(this);
    }

    public class ProcStmt : Stmt {
        public Token Name { get; }
        public List<Token> Parameters { get; }
        public List<Expr> ParameterDefaults { get; }
        public List<Stmt> Body { get; }
        public string OwnerType { get; set; }
        /// <summary>
        /// Keys are compared with OrdinalIgnoreCase, so "Count" and "count" address the same entry
        /// in this map and in ParameterModifiers.
        /// </summary>
        public Dictionary<string, string> ParameterTypes { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> ParameterModifiers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public bool IsVerb { get; set; }
        public bool IsOverride { get; set; }
        /// <summary>
        /// Unlike the two maps above, this one uses the default comparer, so its keys are
        /// case-sensitive.
        /// </summary>
        public Dictionary<string, CraftValue> VerbMetadata { get; } = new Dictionary<string, CraftValue>();
        /// <summary>
        /// A null default list is replaced by one null per parameter so index i of
        /// ParameterDefaults lines up with Parameters[i]; for three parameters that gives [null,
        /// null, null]. This reads parameters.Count, so a null parameter list throws here, and a
        /// supplied default list is not checked against the parameter count.
        /// </summary>
        public ProcStmt(Token name,List<Token> parameters,List<Stmt> body,string ownerType = null,Token token = null,List<Expr> parameterDefaults = null){Name=name;Parameters=parameters;ParameterDefaults=parameterDefaults ?? Enumerable.ToList(Enumerable.Repeat((Expr)null, parameters.Count));Body=body;OwnerType=ownerType;this.Token=token;}
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v)=>v.VisitProcStmt(this);
    }

    public class ClassStmt : Stmt {
        public Token Name { get; }
        public Token Parent { get; }
        public List<Stmt> Methods { get; }
        public ClassStmt(Token name, Token parent, List<Stmt> methods, Token token = null) { Name = name; Parent = parent; Methods = methods; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v) => v.VisitClassStmt(this);
    }

    public class BlockStmt : Stmt {
        public List<Stmt> Statements { get; }
        public BlockStmt(List<Stmt> statements, Token token = null) { Statements = statements; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v) => v.VisitBlockStmt(this);
    }

    public class IfStmt : Stmt {
        public Expr Condition { get; }
        public Stmt Then { get; }
        public Stmt Else { get; }
        public IfStmt(Expr condition, Stmt then, Stmt @else, Token token = null) { Condition = condition; Then = then; Else = @else; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v) => v.VisitIfStmt(this);
    }

    public class WhileStmt : Stmt {
        public Expr Condition { get; }
        public Stmt Body { get; }
        /// <summary>
        /// Not set by the constructor; the same settable LoopLabel appears on each loop node so
        /// break and continue labels can be matched to it.
        /// </summary>
        public string LoopLabel { get; set; }
        public WhileStmt(Expr condition, Stmt body, Token token = null) { Condition = condition; Body = body; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v) => v.VisitWhileStmt(this);
    }
    public class ForStmt : Stmt {
        /// <summary>
        /// Init is a statement, so it can hold a declaration, while Condition and Increment are
        /// bare expressions.
        /// </summary>
        public Stmt Init { get; }
        public Expr Condition { get; }
        public Expr Increment { get; }
        public Stmt Body { get; }
        public string LoopLabel { get; set; }
        public ForStmt(Stmt init, Expr condition, Expr increment, Stmt body, Token token = null) { Init = init; Condition = condition; Increment = increment; Body = body; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v) => v.VisitForStmt(this);
    }
    public class ForInStmt : Stmt {
        public Token VariableName { get; }
        public string VarType { get; }
        public Expr Collection { get; }
        public Stmt Body { get; }
        public string LoopLabel { get; set; }
        public ForInStmt(Token variableName, string varType, Expr collection, Stmt body, Token token = null) { VariableName = variableName; VarType = varType; Collection = collection; Body = body; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v) => v.VisitForInStmt(this);
    }
    /// <summary>
    /// Iterates with two bound names, key and value, each carrying an optional type string.
    /// </summary>
    public class ForInKeyValueStmt : Stmt {
        public Token KeyName { get; }
        public Token ValueName { get; }
        public string KeyType { get; }
        public string ValueType { get; }
        public Expr Collection { get; }
        public Stmt Body { get; }
        public string LoopLabel { get; set; }
        public ForInKeyValueStmt(Token keyName, Token valueName, string keyType, string valueType, Expr collection, Stmt body, Token token = null) { KeyName = keyName; ValueName = valueName; KeyType = keyType; ValueType = valueType; Collection = collection; Body = body; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v) => v.VisitForInKeyValueStmt(this);
    }
    public class ReturnStmt : Stmt {
        public Expr Value { get; }
        public ReturnStmt(Expr value, Token token = null) { Value = value; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v) => v.VisitReturnStmt(this);
    }

    /// <summary>
    /// Label is null when the constructor gets no label; ContinueStmt follows the same rule.
    /// </summary>
    public class BreakStmt : Stmt { public string Label { get; }
        public BreakStmt(string label = null, Token token = null) { Label = label; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v) => v.VisitBreakStmt(this);
    }
    public class ContinueStmt : Stmt { public string Label { get; }
        public ContinueStmt(string label = null, Token token = null) { Label = label; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v) => v.VisitContinueStmt(this);
    }
    /// <summary>
    /// Pairs a Delay expression with the Body statement it applies to.
    /// </summary>
    public class SpawnStmt : Stmt {
        public Expr Delay { get; }
        public Stmt Body { get; }
        public SpawnStmt(Expr delay, Stmt body, Token token = null) { Delay = delay; Body = body; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v) => v.VisitSpawnStmt(this);
    }
    public class DelStmt : Stmt {
        public Expr Target { get; }
        public DelStmt(Expr target, Token token = null) { Target = target; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v) => v.VisitDelStmt(this);
    }
    public class SwitchStmt : Stmt {
        public Expr Discriminant { get; }
        public List<CaseClause> Cases { get; }
        /// <summary>
        /// The default branch is a plain statement list rather than a CaseClause, since it has no
        /// values to match.
        /// </summary>
        public List<Stmt> Default { get; }
        public SwitchStmt(Expr discriminant, List<CaseClause> cases, List<Stmt> @default, Token token = null) { Discriminant = discriminant; Cases = cases; Default = @default; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v) => v.VisitSwitchStmt(this);
    }
    public class SetStmt : Stmt {
        public Token Name { get; }
        public Expr Value { get; }
        public SetStmt(Token name, Expr value, Token token = null) { Name = name; Value = value; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v) => v.VisitSetStmt(this);
    }
    public class DoWhileStmt : Stmt {
        public Expr Condition { get; }
        public Stmt Body { get; }
        public string LoopLabel { get; set; }
        public DoWhileStmt(Expr condition, Stmt body, Token token = null) { Condition = condition; Body = body; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v) => v.VisitDoWhileStmt(this);
    }
    public class GotoStmt : Stmt {
        public Token Label { get; }
        public GotoStmt(Token label, Token token = null) { Label = label; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v) => v.VisitGotoStmt(this);
    }
    public class LabelStmt : Stmt {
        public Token Name { get; }
        public LabelStmt(Token name, Token token = null) { Name = name; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v) => v.VisitLabelStmt(this);
    }

    /// <summary>
    /// Not a Stmt and has no Accept; it is reached only through SwitchStmt.Cases.
    /// </summary>
    public class CaseClause
    {
        /// <summary>
        /// A list, so one clause can match several values before running the same Body.
        /// </summary>
        public List<Expr> Values { get; }
        public List<Stmt> Body { get; }
        public CaseClause(List<Expr> values, List<Stmt> body) { Values = values; Body = body; }
    }
    /// <summary>
    /// Catch variable name and type are kept as raw strings instead of tokens.
    /// </summary>
    public class TryStmt : Stmt {
        public List<Stmt> TryBody { get; }
        public string CatchVarName { get; }
        public string CatchVarType { get; }
        public List<Stmt> CatchBody { get; }
        public TryStmt(List<Stmt> tryBody, string catchVarName, string catchVarType, List<Stmt> catchBody, Token token = null)
        { TryBody = tryBody; CatchVarName = catchVarName; CatchVarType = catchVarType; CatchBody = catchBody; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v) => v.VisitTryStmt(this);
    }
    public class ThrowStmt : Stmt {
        public Expr Value { get; }
        public ThrowStmt(Expr value, Token token = null) { Value = value; this.Token = token; }
        public override TResult Accept<TResult>(IStmtVisitor<TResult> v) => v.VisitThrowStmt(this);
    }
    /// <summary>
    /// A positioned text span tagged with a HighlightTokenType; it is not a statement node.
    /// </summary>
    public class HighlightToken
    {
        public int StartLine { get; set; }
        public int StartColumn { get; set; }
        public int Length { get; set; }
        public HighlightTokenType Type { get; set; }
        public string Text { get; set; }

        /// <summary>
        /// The parameter order is line, column, length, type, text, and each maps to the property
        /// of the same position.
        /// </summary>
        public HighlightToken(int line, int col, int len, HighlightTokenType type, string text)
        {
            StartLine = line;
            StartColumn = col;
            Length = len;
            Type = type;
            Text = text;
        }

        public override string ToString()
        {
            return $"HighlightToken({Type}, Line {StartLine}:{StartColumn}, Len={Length}, \"{Text}\")";
        }
    }
}
