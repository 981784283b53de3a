/*
 * Compiles a list of statement nodes into one flat CraftIrModule of stack-machine instructions by
 * visiting each expression and statement node. Expression visits emit code that leaves one value
 * on the stack and return 1, while statement visits return null and discard what they push.
 * Control flow uses named labels: a jump names a label made up front, or carries "pending" until
 * PatchJump rewrites it once the label exists. Loops push their break and continue targets on two
 * stacks around the body, and a label statement just before a loop names those targets for
 * labelled break and continue. Lambdas are recorded during the walk and emitted as procs after all
 * top-level statements.
 */
using System.Collections.Generic;
using System.Globalization;

namespace codelanguage;

/// <summary>
/// Expression visits return how many values they leave on the stack, and every visit shown returns
/// 1. Statement visits return null.
/// </summary>
public sealed class CraftIrCompiler : IExprVisitor<int>, IStmtVisitor<object?>
{
    /// <summary>
    /// Filled by Emit and AddConstant and handed back by Compile.
    /// </summary>
    private readonly CraftIrModule _module = new();
    /// <summary>
    /// Maps a constant's key string to its slot in _module.Constants, so equal keys share one
    /// index.
    /// </summary>
    private readonly Dictionary<string, int> _constantMap = new();
    /// <summary>
    /// Innermost target on top. Loops and switch both push here, so an unlabelled break inside a
    /// switch leaves the switch.
    /// </summary>
    private readonly Stack<string> _breakLabels = new();
    /// <summary>
    /// Only loops push here, so a continue inside a switch reaches the enclosing loop's continue
    /// target.
    /// </summary>
    private readonly Stack<string> _continueLabels = new();
    /// <summary>
    /// Entries are never removed. Every generated label carries a unique counter, so an entry left
    /// by an earlier loop cannot match a later target.
    /// </summary>
    private readonly Dictionary<string, string> _loopNames = new(); // a labelled loop's break and continue targets → its label
    private (string Name, int At) _lastLabel; // the last label statement and the instruction after it
    /// <summary>
    /// Shared by every generated label, including those in lambda procs, which keeps label names
    /// unique across the whole module.
    /// </summary>
    private int _labelCounter;
    private int _line; // the line of the statement whose first instruction comes next
    /// <summary>
    /// Read by VisitVarStmt to tell a proc's global/static vars from top-level ones. Lambda procs
    /// are emitted while it is false.
    /// </summary>
    private bool _inProc;

    /// <summary>
    /// Each call uses a fresh compiler, so labels, constants and loop stacks are never shared
    /// between modules.
    /// </summary>
    public static CraftIrModule Compile(IEnumerable<Stmt> statements)
    {
        var compiler = new CraftIrCompiler();
        foreach (var statement in statements)
            compiler.EmitStatement(statement);
        // Lambda bodies are IR procs after the program, so a reloaded module can still run them.
        for (int i = 0; i < compiler._module.RuntimeLambdas.Count; i++)
            compiler.EmitLambdaProc($"lambda_{i}", compiler._module.RuntimeLambdas[$"lambda_{i}"]);

        return compiler._module;
    }

    /// <summary>
    /// An instruction's Offset is its index in the list. The meaning of operand, argument and
    /// argumentNames depends on the opcode.
    /// </summary>
    private void Emit(CraftIrOpCode opCode, string? operand = null, int argument = 0, List<string>? argumentNames = null)
    {
        _module.Instructions.Add(new CraftIrInstruction { Offset = _module.Instructions.Count, OpCode = opCode, Operand = operand, Argument = argument, ArgumentNames = argumentNames, Line = _line });
        // The line is cleared after one use, so only a statement's first instruction carries it
        // and later ones get 0.
        _line = 0;
    }

    // A statement of a statement list: its first instruction carries the statement's line.
    private void EmitStatement(Stmt statement)
    {
        // Nested statements reached by Accept instead of this method, such as an if's Then, set no
        // line of their own.
        _line = statement.Token?.Line ?? 0;
        statement.Accept(this);
    }

    /// <summary>
    /// The key is also the stored constant. true becomes "1", and int 1 and double 1.0 (round-trip
    /// "R" gives "1") also give "1", so all three share one slot. A string gets a leading quote, so
    /// the string "1" gets a slot of its own.
    /// </summary>
    private int AddConstant(object? value)
    {
        string key = value switch
        {
            null => "null",
            bool b => b ? "1" : "0",
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            string s => "\"" + s, // marks a string, so "5" stays text
            _ => value.ToString() ?? string.Empty
        };

        if (_constantMap.TryGetValue(key, out int existing))
            return existing;

        // Every new key gets the next index, so indices follow first use.
        int index = _module.Constants.Count;
        _module.Constants.Add(key);
        _constantMap[key] = index;
        return index;
    }

    /// <summary>
    /// For example, with the counter at 7, NewLabel("if_end") gives "if_end_7" and moves the
    /// counter to 8.
    /// </summary>
    private string NewLabel(string prefix) => $"{prefix}_{_labelCounter++}";

    /// <summary>
    /// Writes a copy of the instruction that keeps every field except Operand, which becomes the
    /// label.
    /// </summary>
    private void PatchJump(int instructionOffset, string label)
    {
        var existing = _module.Instructions[instructionOffset];
        _module.Instructions[instructionOffset] = new CraftIrInstruction { Offset = existing.Offset, OpCode = existing.OpCode, Operand = label, Argument = existing.Argument, ArgumentNames = existing.ArgumentNames, Line = existing.Line };
    }

    private void EmitLabel(string label) => Emit(CraftIrOpCode.Label, label);

    // A label statement right before a loop names it for break/continue <label>.
    private string? LoopName() => _lastLabel.At == _module.Instructions.Count ? _lastLabel.Name : null;

    public int VisitLiteralExpr(LiteralExpr expr)
    {
        // The constant's index goes in Argument. Operand stays null.
        Emit(CraftIrOpCode.LoadConst, null, AddConstant(expr.Value));
        return 1;
    }

    public int VisitVariableExpr(VariableExpr expr)
    {
        Emit(CraftIrOpCode.LoadVar, expr.Name);
        return 1;
    }

    public int VisitPathExpr(PathExpr expr)
    {
        Emit(CraftIrOpCode.LoadPath, expr.Path);
        return 1;
    }

    public int VisitUnaryExpr(UnaryExpr expr)
    {
        // The operand is pushed first, and then Unary applies the operator text to it.
        expr.Right.Accept(this);
        Emit(CraftIrOpCode.Unary, expr.Operator.Value);
        return 1;
    }

    public int VisitBinaryExpr(BinaryExpr expr)
    {
        if (expr.Operator.Type is TokenType.AmpersandAmpersand or TokenType.PipePipe or TokenType.And or TokenType.Or)
        {
            // &&/|| short-circuit and yield the deciding operand: keep the left, or drop it for the right.
            bool and = expr.Operator.Type is TokenType.AmpersandAmpersand or TokenType.And;
            // For a && b: a, Dup, JumpIfFalse end. A false a stays as the result. Otherwise Pop
            // drops it and b becomes the result.
            string right = NewLabel("logic_right"), end = NewLabel("logic_end");
            expr.Left.Accept(this);
            Emit(CraftIrOpCode.Dup);
            Emit(CraftIrOpCode.JumpIfFalse, and ? end : right);
            // For a || b: a true a jumps straight to end and is kept. A false a falls to the right
            // label, where Pop drops it before b is evaluated.
            if (!and) { Emit(CraftIrOpCode.Jump, end); EmitLabel(right); }
            Emit(CraftIrOpCode.Pop);
            expr.Right.Accept(this);
            EmitLabel(end);
            return 1;
        }
        if (expr.Operator.Value == "<<" && expr.Left is IndexExpr stored)
        {
            // savefile[key] << value: the VM needs the savefile and key, not the value under the key
            stored.Target.Accept(this);
            // Stack order is savefile, key, value, which "[]<<" consumes.
            stored.Index.Accept(this);
            expr.Right.Accept(this);
            Emit(CraftIrOpCode.Binary, "[]<<");
            return 1;
        }
        if (expr.Operator.Value == "<<" && expr.Left is MemberAccessExpr { MemberName: "log" } logged)
        {
            // world.log << value: the VM needs the world as well as its log, to write to the world's output
            logged.Object.Accept(this);
            // The world stays beneath its log on the stack, so "log<<" gets the world, the log and
            // the value.
            Emit(CraftIrOpCode.Dup);
            Emit(CraftIrOpCode.LoadMember, "log");
            expr.Right.Accept(this);
            Emit(CraftIrOpCode.Binary, "log<<");
            return 1;
        }
        expr.Left.Accept(this);
        expr.Right.Accept(this);
        // Left is evaluated before right, and the operator text passes through unchanged.
        Emit(CraftIrOpCode.Binary, expr.Operator.Value);
        return 1;
    }

    public int VisitAssignExpr(AssignExpr expr)
    {
        // Stack order is the target's operands, if any, then the value, as EmitStoreTarget
        // expects.
        EmitStoreOperands(expr.Target);
        expr.Value.Accept(this);
        EmitStoreTarget(expr.Target);
        return 1;
    }

    public int VisitCompoundAssignExpr(CompoundAssignExpr expr)
    {
        EmitStoreOperands(expr.Target);
        // The operands pushed just before are copied, not evaluated again, so a.b += 1 evaluates a
        // once.
        EmitLoadTarget(expr.Target, operandsOnStack: true);
        expr.Value.Accept(this);
        // The compound operator's text goes to Binary as written.
        Emit(CraftIrOpCode.Binary, expr.Operator.Value);
        EmitStoreTarget(expr.Target);
        return 1;
    }

    public int VisitPostfixExpr(PostfixExpr expr)
    {
        EmitStoreOperands(expr.Target);
        EmitLoadTarget(expr.Target, operandsOnStack: true);
        Emit(CraftIrOpCode.Unary, expr.Operator.Value);
        EmitStoreTarget(expr.Target);
        // x++ yields the value before the step.
        Emit(CraftIrOpCode.LoadConst, null, AddConstant(1));
        Emit(CraftIrOpCode.Binary, expr.Operator.Value == "--" ? "+" : "-");
        return 1;
    }

    public int VisitPrefixExpr(PrefixExpr expr)
    {
        // Same sequence as postfix but without the correction, so ++x yields the stepped value.
        EmitStoreOperands(expr.Target);
        EmitLoadTarget(expr.Target, operandsOnStack: true);
        Emit(CraftIrOpCode.Unary, expr.Operator.Value);
        EmitStoreTarget(expr.Target);
        return 1;
    }

    public int VisitMemberAccessExpr(MemberAccessExpr expr)
    {
        expr.Object.Accept(this);
        Emit(CraftIrOpCode.LoadMember, expr.MemberName);
        return 1;
    }

    public int VisitMethodCallExpr(MethodCallExpr expr)
    {
        expr.Object.Accept(this);
        // The call is skipped by jumping to this label, which sits after CallMethod.
        var nullSkip = expr.NullConditional ? NewLabel("null_call") : null;
        if (nullSkip != null)
        {
            // object?.method(): a null object is the result, the call is skipped.
            Emit(CraftIrOpCode.Dup);
            // Dup keeps the object on the stack, so when the jump is taken the object itself is
            // the result.
            Emit(CraftIrOpCode.JumpIfFalse, nullSkip);
        }
        // Holds one entry per argument: null for a positional argument, the name for name = value,
        // and "\0arglist" for arglist(x).
        var names = new List<string>();
        foreach (var argument in expr.Arguments)
        {
            // Only a one-argument arglist(...) is marked for spreading. Any other arglist call is
            // an ordinary argument.
            if (argument is CallExpr { Callee: "arglist", Arguments.Count: 1 } arglist)
            {
                arglist.Arguments[0].Accept(this);
                names.Add("\0arglist");
            }
            else if (argument is AssignExpr { Target: VariableExpr namedVariable } namedAssign)
            {
                namedAssign.Value.Accept(this);
                names.Add(namedVariable.Name);
            }
            else
            {
                argument.Accept(this);
                names.Add(null!);
            }
        }

        // Argument carries the written argument count, which matches the number of pushed values
        // and names.
        Emit(CraftIrOpCode.CallMethod, expr.MethodName, expr.Arguments.Count, names);
        if (nullSkip != null)
            EmitLabel(nullSkip);
        return 1;
    }

    public int VisitIndexExpr(IndexExpr expr)
    {
        expr.Target.Accept(this);
        expr.Index.Accept(this);
        Emit(CraftIrOpCode.LoadIndex);
        return 1;
    }

    public int VisitCallExpr(CallExpr expr)
    {
        // Applies only when the single argument is a member access. Any other initial(...) becomes
        // an ordinary call.
        if (expr.Callee == "initial" && expr.Arguments is [MemberAccessExpr member])
        {
            // initial(O.v) reads v's initial value on O: the object and the var's name go to the builtin.
            member.Object.Accept(this);
            Emit(CraftIrOpCode.LoadConst, null, AddConstant(member.MemberName));
            Emit(CraftIrOpCode.Call, "initial", 2, new List<string> { null!, null! });
            return 1;
        }
        // Unlike the other callee checks, this match ignores case.
        if (expr.Callee.Equals("nameof", StringComparison.OrdinalIgnoreCase) && expr.Arguments is [VariableExpr or MemberAccessExpr or PathExpr])
        {
            // nameof(x) is the name written, not x's value, as the Interpreter reads it.
            Emit(CraftIrOpCode.LoadConst, null, AddConstant(expr.Arguments[0] switch
            {
                VariableExpr variable => variable.Name,
                MemberAccessExpr named => named.MemberName,
                _ => ((PathExpr)expr.Arguments[0]).Path.TrimEnd('/').Split('/')[^1]
            }));
            return 1;
        }
        var names = new List<string>();
        foreach (var argument in expr.Arguments)
        {
            if (argument is CallExpr { Callee: "arglist", Arguments.Count: 1 } arglist)
            {
                arglist.Arguments[0].Accept(this);
                names.Add("\0arglist");
            }
            else if (argument is AssignExpr { Target: VariableExpr or LiteralExpr { Value: string } } namedAssign)
            {
                namedAssign.Value.Accept(this);
                names.Add(namedAssign.Target is VariableExpr namedVariable ? namedVariable.Name : (string)((LiteralExpr)namedAssign.Target).Value); // list("key" = v) too
            }
            else
            {
                argument.Accept(this);
                names.Add(null!);
            }
        }

        Emit(CraftIrOpCode.Call, expr.Callee, expr.Arguments.Count, names);
        return 1;
    }

    /// <summary>
    /// Only variable-named assignments are named here. An arglist(...) argument gets no spread
    /// marker.
    /// </summary>
    public int VisitNewExpr(NewExpr expr)
    {
        var names = new List<string>(); // new /datum/shape(h = 3) names its argument
        foreach (var arg in expr.Arguments)
        {
            (arg is AssignExpr { Target: VariableExpr } named ? named.Value : arg).Accept(this);
            names.Add(arg is AssignExpr { Target: VariableExpr name } ? name.Name : null!);
        }
        Emit(CraftIrOpCode.New, expr.TypePath, expr.Arguments.Count, names);
        return 1;
    }

    public int VisitInterpolatedStringExpr(InterpolatedStringExpr expr)
    {
        foreach (var part in expr.Parts)
            part.Accept(this);
        // Parts are pushed in order, and Concat's argument is how many to join, e.g. 3 for
        // "a[b]c".
        Emit(CraftIrOpCode.Concat, argument: expr.Parts.Count);
        return 1;
    }

    public int VisitAsExpr(AsExpr expr)
    {
        // input's own arguments are all positional here, even if written as name = value.
        if (expr.Operand is CallExpr { Callee: "input" } input)
        {
            // input() as T in L: the builtin asks for a T among L's items, so it takes both as its "as" and "in"
            foreach (var argument in input.Arguments)
                argument.Accept(this);
            Emit(CraftIrOpCode.LoadConst, null, AddConstant(expr.TypePath));
            (expr.InputChoices ?? new LiteralExpr(null)).Accept(this);
            // For example, input("Name?") as text passes 3 values, with names [null, "as", "in"].
            Emit(CraftIrOpCode.Call, "input", input.Arguments.Count + 2, [.. input.Arguments.Select(_ => (string)null!), "as", "in"]);
            return 1;
        }
        expr.Operand.Accept(this);
        Emit(CraftIrOpCode.Cast, expr.TypePath);
        return 1;
    }

    public int VisitTernaryExpr(TernaryExpr expr)
    {
        // Both jumps start as "pending". The labels are made after each branch is visited, and
        // then both jumps are patched.
        expr.Condition.Accept(this);
        int jumpIfFalse = _module.Instructions.Count;
        Emit(CraftIrOpCode.JumpIfFalse, "pending");
        expr.ThenBranch.Accept(this);
        int jumpToEnd = _module.Instructions.Count;
        Emit(CraftIrOpCode.Jump, "pending");
        string elseLabel = NewLabel("ternary_else");
        EmitLabel(elseLabel);
        expr.ElseBranch.Accept(this);
        string endLabel = NewLabel("ternary_end");
        EmitLabel(endLabel);
        PatchJump(jumpIfFalse, elseLabel);
        PatchJump(jumpToEnd, endLabel);
        return 1;
    }

    public int VisitCoalesceExpr(CoalesceExpr expr)
    {
        expr.Left.Accept(this);
        // If JumpIfFalse treats the left value as false, the copy is popped and the right value
        // replaces it. Otherwise the Jump to end keeps the left value.
        Emit(CraftIrOpCode.Dup);
        int jumpIfFalse = _module.Instructions.Count;
        Emit(CraftIrOpCode.JumpIfFalse, "pending");
        int jumpToEnd = _module.Instructions.Count;
        Emit(CraftIrOpCode.Jump, "pending");
        string elseLabel = NewLabel("coalesce_else");
        EmitLabel(elseLabel);
        Emit(CraftIrOpCode.Pop);
        expr.Right.Accept(this);
        string endLabel = NewLabel("coalesce_end");
        EmitLabel(endLabel);
        PatchJump(jumpIfFalse, elseLabel);
        PatchJump(jumpToEnd, endLabel);
        return 1;
    }

    public int VisitThisExpr(ThisExpr expr)
    {
        // this is loaded as the variable named src.
        Emit(CraftIrOpCode.LoadVar, "src");
        return 1;
    }

    // With operandsOnStack, EmitStoreOperands has just pushed the target's object (and index): they are copied, not evaluated again.
    private void EmitLoadTarget(Expr target, bool operandsOnStack = false)
    {
        switch (target)
        {
            case VariableExpr variable:
                Emit(CraftIrOpCode.LoadVar, variable.Name);
                break;
            case MemberAccessExpr member:
                if (operandsOnStack) Emit(CraftIrOpCode.Dup);
                else member.Object.Accept(this);
                Emit(CraftIrOpCode.LoadMember, member.MemberName);
                break;
            case IndexExpr index:
                if (operandsOnStack) Emit(CraftIrOpCode.Dup, null, 2);
                else { index.Target.Accept(this); index.Index.Accept(this); }
                Emit(CraftIrOpCode.LoadIndex);
                break;
            default:
                Emit(CraftIrOpCode.LoadVar, "<invalid-target>");
                break;
        }
    }

    /// <summary>
    /// A variable target needs no operands, so nothing is pushed for it.
    /// </summary>
    private void EmitStoreOperands(Expr target)
    {
        if (target is MemberAccessExpr member)
            member.Object.Accept(this);
        else if (target is IndexExpr index)
        {
            index.Target.Accept(this);
            index.Index.Accept(this);
        }
    }

    /// <summary>
    /// Expects the target's operands beneath the value. The variable case duplicates the value
    /// before StoreVar, so the assignment still yields one value.
    /// </summary>
    private void EmitStoreTarget(Expr target)
    {
        switch (target)
        {
            case VariableExpr variable:
                Emit(CraftIrOpCode.Dup);
                Emit(CraftIrOpCode.StoreVar, variable.Name);
                break;
            case MemberAccessExpr member:
                Emit(CraftIrOpCode.AssignMember, member.MemberName);
                break;
            case IndexExpr _:
                Emit(CraftIrOpCode.AssignIndex);
                break;
            default:
                Emit(CraftIrOpCode.Dup);
                Emit(CraftIrOpCode.StoreVar, "<invalid-target>");
                break;
        }
    }

    public object? VisitExpressionStmt(ExpressionStmt stmt)
    {
        // The special path runs only when the right side is a storable target. Any other >> is an
        // ordinary binary expression.
        if (stmt.Expression is BinaryExpr { Operator.Value: ">>" } read && read.Right is VariableExpr or MemberAccessExpr or IndexExpr)
        {
            // savefile[key] >> var, file >> var: source, key (or null), the var's value; the VM hands back what to store in the var
            EmitStoreOperands(read.Right);
            if (read.Left is IndexExpr keyed) { keyed.Target.Accept(this); keyed.Index.Accept(this); }
            else { read.Left.Accept(this); Emit(CraftIrOpCode.LoadConst, null, AddConstant(null)); }
            // Called without operandsOnStack, so a member or index target's operands are evaluated
            // again here rather than copied.
            EmitLoadTarget(read.Right);
            Emit(CraftIrOpCode.Binary, read.Left is IndexExpr ? "[]>>" : ">>()");
            EmitStoreTarget(read.Right);
            // Drops the value the store left, as every expression statement does.
            Emit(CraftIrOpCode.Pop);
            return null;
        }
        stmt.Expression.Accept(this);
        // Every expression leaves exactly one value, and a statement discards it.
        Emit(CraftIrOpCode.Pop);
        return null;
    }

    public object? VisitVarStmt(VarStmt stmt)
    {
        // A proc's global/static var (argument 1) skips to its label once it is made.
        string? made = _inProc && stmt.Modifier is "global" or "static" ? NewLabel("var_made") : null;
        // The name is TypePath + "/" + name with the leading slash trimmed: "/obj" and "x" give
        // "obj/x", and a null TypePath gives "x".
        Emit(CraftIrOpCode.DeclareVar, (stmt.TypePath + "/" + stmt.Name.Value).TrimStart('/'), made == null ? 0 : 1, made == null ? null : new List<string> { made });
        if (stmt.Initializer != null)
        {
            stmt.Initializer.Accept(this);
            // StoreVar without Dup, so a declaration leaves nothing on the stack.
            Emit(CraftIrOpCode.StoreVar, stmt.Name.Value);
        }
        // Without an initializer the label sits right after DeclareVar, so the skip has nothing to
        // pass over.
        if (made != null)
            EmitLabel(made);
        return null;
    }

    public object? VisitProcStmt(ProcStmt stmt)
    {
        // A verb's BeginProc says "verb"; a parameter's declared type ("as text", mob/M) rides on its BindParameter.
        Emit(CraftIrOpCode.BeginProc, stmt.OwnerType == null ? stmt.Name.Value : stmt.OwnerType + "/" + stmt.Name.Value, stmt.Parameters.Count,
            stmt.IsVerb ? new List<string> { "verb" } : null);
        for (int i = 0; i < stmt.Parameters.Count; i++)
        {
            Emit(CraftIrOpCode.BindParameter, stmt.Parameters[i].Value, i,
                stmt.ParameterTypes.TryGetValue(stmt.Parameters[i].Value, out var parameterType) ? new List<string> { parameterType } : null);
            // ParameterDefaults may be shorter than Parameters. Missing or null entries mean that
            // parameter has no default.
            if (i < stmt.ParameterDefaults.Count && stmt.ParameterDefaults[i] != null)
            {
                Expr defaultValue = stmt.ParameterDefaults[i]!;
                string providedLabel = NewLabel("parameter_provided");
                int jumpIndex = _module.Instructions.Count;
                // Argument i names the parameter. When the caller supplied it, the default is not
                // evaluated.
                Emit(CraftIrOpCode.JumpIfArgumentBound, "pending", i);
                defaultValue.Accept(this);
                Emit(CraftIrOpCode.StoreVar, stmt.Parameters[i].Value);
                PatchJump(jumpIndex, providedLabel);
                EmitLabel(providedLabel);
            }
        }

        // Set only after the parameters, so the flag covers the body alone.
        _inProc = true;
        foreach (var body in stmt.Body)
            EmitStatement(body);
        _inProc = false;
        // EndProc carries only the bare name, without the owner type.
        Emit(CraftIrOpCode.EndProc, stmt.Name.Value);
        return null;
    }

    public object? VisitClassStmt(ClassStmt stmt)
    {
        // Only the class's methods are emitted between BeginType and EndType.
        Emit(CraftIrOpCode.BeginType, stmt.Name.Value);
        foreach (var method in stmt.Methods)
            method.Accept(this);
        Emit(CraftIrOpCode.EndType, stmt.Name.Value);
        return null;
    }

    public object? VisitBlockStmt(BlockStmt stmt)
    {
        // Inner statements go through EmitStatement, so each one's first instruction gets its
        // line.
        Emit(CraftIrOpCode.BeginBlock);
        foreach (var inner in stmt.Statements)
            EmitStatement(inner);
        Emit(CraftIrOpCode.EndBlock);
        return null;
    }

    public object? VisitIfStmt(IfStmt stmt)
    {
        stmt.Condition.Accept(this);
        int jumpIfFalse = _module.Instructions.Count;
        Emit(CraftIrOpCode.JumpIfFalse, "pending");
        stmt.Then.Accept(this);
        // Made before the else label, so its number is lower even though it is placed last.
        string endLabel = NewLabel("if_end");
        if (stmt.Else != null)
        {
            int jumpToEnd = _module.Instructions.Count;
            Emit(CraftIrOpCode.Jump, "pending");
            string elseLabel = NewLabel("if_else");
            EmitLabel(elseLabel);
            stmt.Else.Accept(this);
            // The false jump goes to the else branch. The then branch jumps over it to the end.
            PatchJump(jumpIfFalse, elseLabel);
            PatchJump(jumpToEnd, endLabel);
        }
        else
        {
            // With no else, a false condition jumps straight past the then branch.
            PatchJump(jumpIfFalse, endLabel);
        }

        EmitLabel(endLabel);
        return null;
    }

    public object? VisitWhileStmt(WhileStmt stmt)
    {
        // Must be read before the start label is emitted, or the label statement would no longer
        // be the last instruction.
        string? name = LoopName();
        string start = NewLabel("while_start");
        string end = NewLabel("while_end");
        EmitLabel(start);
        stmt.Condition.Accept(this);
        Emit(CraftIrOpCode.JumpIfFalse, end);
        // Both targets map to the name, so break and continue with that label each find their own
        // target.
        if (name != null) _loopNames[end] = _loopNames[start] = name;
        _breakLabels.Push(end);
        // continue re-tests the condition by jumping to start.
        _continueLabels.Push(start);
        stmt.Body.Accept(this);
        _continueLabels.Pop();
        _breakLabels.Pop();
        Emit(CraftIrOpCode.Jump, start);
        EmitLabel(end);
        return null;
    }

    public object? VisitForStmt(ForStmt stmt)
    {
        // Read before Init, since Init emits instructions.
        string? name = LoopName();
        stmt.Init?.Accept(this);
        string start = NewLabel("for_start");
        string increment = NewLabel("for_increment");
        string end = NewLabel("for_end");
        EmitLabel(start);
        if (stmt.Condition != null)
        {
            stmt.Condition.Accept(this);
            Emit(CraftIrOpCode.JumpIfFalse, end);
        }
        if (name != null) _loopNames[end] = _loopNames[increment] = name;
        _breakLabels.Push(end);
        // continue goes to the increment, not the condition, so the step still runs.
        _continueLabels.Push(increment);
        stmt.Body.Accept(this);
        _continueLabels.Pop();
        _breakLabels.Pop();
        EmitLabel(increment);
        // A missing increment gives null, and null > 0 is false, so no Pop is emitted.
        if (stmt.Increment?.Accept(this) > 0)
            Emit(CraftIrOpCode.Pop);
        Emit(CraftIrOpCode.Jump, start);
        EmitLabel(end);
        return null;
    }

    public object? VisitForInStmt(ForInStmt stmt)
    {
        string? name = LoopName();
        // The collection is pushed before the loop's labels, so it is evaluated once.
        stmt.Collection.Accept(this);
        string start = NewLabel("forin_start");
        string body = NewLabel("forin_body");
        string end = NewLabel("forin_end");
        string next = NewLabel("forin_next");

        EmitLabel(start);
        // The operand is "name|type|end", and an empty type when VarType is null, e.g.
        // "i||forin_end_2".
        Emit(CraftIrOpCode.ForInBegin, $"{stmt.VariableName.Value}|{stmt.VarType ?? ""}|{end}");
        if (name != null) _loopNames[end] = _loopNames[next] = name;
        _breakLabels.Push(end);
        _continueLabels.Push(next);

        EmitLabel(body);
        stmt.Body.Accept(this);
        _continueLabels.Pop();
        _breakLabels.Pop();

        EmitLabel(next);
        // ForInNext names the body label as its target for the next item.
        Emit(CraftIrOpCode.ForInNext, body);
        EmitLabel(end);
        return null;
    }

    public object? VisitReturnStmt(ReturnStmt stmt)
    {
        // With no value, Return is emitted with nothing pushed for it.
        stmt.Value?.Accept(this);
        Emit(CraftIrOpCode.Return);
        return null;
    }

    public object? VisitBreakStmt(BreakStmt stmt)
    {
        // Stack enumeration runs from the top, so FirstOrDefault finds the innermost target. A
        // labelled break takes the innermost target mapped to that name, and a switch end is never
        // named.
        Emit(CraftIrOpCode.Jump, (stmt.Label == null ? _breakLabels.FirstOrDefault() : _breakLabels.FirstOrDefault(target => _loopNames.GetValueOrDefault(target) == stmt.Label)) ?? "<invalid-break>");
        return null;
    }

    public object? VisitContinueStmt(ContinueStmt stmt)
    {
        // Follows the same lookup as break, over the continue targets only.
        Emit(CraftIrOpCode.Jump, (stmt.Label == null ? _continueLabels.FirstOrDefault() : _continueLabels.FirstOrDefault(target => _loopNames.GetValueOrDefault(target) == stmt.Label)) ?? "<invalid-continue>");
        return null;
    }

    public object? VisitSpawnStmt(SpawnStmt stmt)
    {
        // The delay is pushed before Spawn. Spawn's operand is "body|end", and the spawning code
        // jumps over the body to the after label.
        stmt.Delay.Accept(this);
        string bodyLabel = NewLabel("spawn_body");
        string endLabel = NewLabel("spawn_end");
        string afterLabel = NewLabel("spawn_after");
        Emit(CraftIrOpCode.Spawn, bodyLabel + "|" + endLabel);
        Emit(CraftIrOpCode.Jump, afterLabel);
        EmitLabel(bodyLabel);
        stmt.Body.Accept(this);
        // The end and after labels are adjacent, so the spawned body finishing and the jump over
        // it land at the same place.
        EmitLabel(endLabel);
        EmitLabel(afterLabel);
        return null;
    }

    public object? VisitDelStmt(DelStmt stmt)
    {
        stmt.Target.Accept(this);
        Emit(CraftIrOpCode.Delete);
        return null;
    }

    public object? VisitSwitchStmt(SwitchStmt stmt)
    {
        stmt.Discriminant.Accept(this);
        string end = NewLabel("switch_end");
        // Argument carries the number of case clauses.
        Emit(CraftIrOpCode.Switch, end, stmt.Cases.Count);
        _breakLabels.Push(end);
        foreach (var clause in stmt.Cases)
        {
            // Case pops the clause's values and jumps to the next clause when none matches.
            string next = NewLabel("switch_next");
            // For if (1, 3 to 5) the values 1, 3, 5 are pushed, Case's argument is 2, and this
            // list is [null, "to"].
            var ranges = new List<string>(); // "to" marks a range value (its two ends on the stack)
            foreach (var value in clause.Values)
            {
                if (value is BinaryExpr { Operator.Type: TokenType.To } range)
                {
                    range.Left.Accept(this);
                    range.Right.Accept(this);
                    ranges.Add("to");
                }
                else
                {
                    value.Accept(this);
                    ranges.Add(null!);
                }
            }
            // The operand is "next|end". The argument counts values as written, so a range counts
            // once even though it pushed two.
            Emit(CraftIrOpCode.Case, next + "|" + end, clause.Values.Count, ranges);
            foreach (var bodyStmt in clause.Body)
                EmitStatement(bodyStmt);
            // Each clause ends by jumping to the end, so clauses never fall through.
            Emit(CraftIrOpCode.Jump, end);
            EmitLabel(next);
        }

        // The default runs when control falls through the last clause's next label.
        if (stmt.Default != null)
        {
            foreach (var bodyStmt in stmt.Default)
                EmitStatement(bodyStmt);
        }

        _breakLabels.Pop();
        EmitLabel(end);
        return null;
    }

    public object? VisitSetStmt(SetStmt stmt)
    {
        stmt.Value?.Accept(this);
        // The attribute name is the operand, and the flag goes in Argument.
        Emit(CraftIrOpCode.SetAttribute, stmt.Name.Value, stmt.Value != null ? 1 : 0); // 1: the value stands on the stack
        return null;
    }

    public object? VisitDoWhileStmt(DoWhileStmt stmt)
    {
        string? name = LoopName();
        string start = NewLabel("do_start");
        string condition = NewLabel("do_condition");
        string end = NewLabel("do_end");
        EmitLabel(start);
        if (name != null) _loopNames[end] = _loopNames[condition] = name;
        _breakLabels.Push(end);
        // continue goes to the condition, so the condition is still tested.
        _continueLabels.Push(condition);
        stmt.Body.Accept(this);
        _continueLabels.Pop();
        _breakLabels.Pop();
        EmitLabel(condition);
        stmt.Condition.Accept(this);
        // A false condition leaves the loop, and otherwise control jumps back to start.
        Emit(CraftIrOpCode.JumpIfFalse, end);
        Emit(CraftIrOpCode.Jump, start);
        EmitLabel(end);
        return null;
    }

    public object? VisitGotoStmt(GotoStmt stmt)
    {
        // The label name is used as written. Label statements are not numbered by NewLabel.
        Emit(CraftIrOpCode.Goto, stmt.Label.Value);
        return null;
    }

    public object? VisitLabelStmt(LabelStmt stmt)
    {
        EmitLabel(stmt.Name.Value);
        // Recorded after the label is emitted, so a loop emitted next sees At equal to Count.
        _lastLabel = (stmt.Name.Value, _module.Instructions.Count);
        return null;
    }

    public object? VisitTryStmt(TryStmt stmt)
    {
        string end = NewLabel("try_end");
        // TryEnd names the end label. The catch block is emitted only when it has statements.
        Emit(CraftIrOpCode.TryBegin, stmt.CatchVarName);
        foreach (var inner in stmt.TryBody)
            EmitStatement(inner);
        Emit(CraftIrOpCode.TryEnd, end);

        if (stmt.CatchBody.Count > 0)
        {
            Emit(CraftIrOpCode.CatchBegin, stmt.CatchVarName);
            foreach (var inner in stmt.CatchBody)
                EmitStatement(inner);
            Emit(CraftIrOpCode.CatchEnd);
        }

        EmitLabel(end);
        return null;
    }

    public object? VisitThrowStmt(ThrowStmt stmt)
    {
        stmt.Value.Accept(this);
        Emit(CraftIrOpCode.Throw);
        return null;
    }

    public int VisitScopeAccessExpr(ScopeAccessExpr expr)
    {
        // A leading slash is added when missing, so "datum/x" becomes "/datum/x". It is loaded as
        // a string constant.
        string qualifiedType = expr.TypePath.StartsWith("/") ? expr.TypePath : "/" + expr.TypePath;
        Emit(CraftIrOpCode.LoadConst, null, AddConstant(qualifiedType));
        Emit(CraftIrOpCode.LoadScopeMember, expr.MemberName);
        return 1;
    }

    public int VisitNullConditionalMemberExpr(NullConditionalMemberExpr expr)
    {
        expr.Object.Accept(this);
        Emit(CraftIrOpCode.LoadNullConditionalMember, expr.MemberName);
        return 1;
    }

    public int VisitNullConditionalIndexExpr(NullConditionalIndexExpr expr)
    {
        expr.Object.Accept(this);
        // The object is pushed first, then the index.
        expr.Index.Accept(this);
        Emit(CraftIrOpCode.LoadNullConditionalIndex);
        return 1;
    }

    public int VisitLambdaExpr(LambdaExpr expr)
    {
        // Built from the count before adding, so keys run lambda_0, lambda_1, … and match
        // Compile's loop. The body is compiled later, in EmitLambdaProc.
        string key = $"lambda_{_module.RuntimeLambdas.Count}";
        _module.RuntimeLambdas[key] = expr;
        Emit(CraftIrOpCode.LoadLambda, key);
        return 1;
    }

    private void EmitLambdaProc(string key, LambdaExpr lambda)
    {
        // Parameters bind by position, and no defaults or types are passed.
        Emit(CraftIrOpCode.BeginProc, key, lambda.Parameters.Count);
        for (int i = 0; i < lambda.Parameters.Count; i++)
            Emit(CraftIrOpCode.BindParameter, lambda.Parameters[i].Value, i);
        if (lambda.IsExpressionBody)
        {
            // An expression body becomes a Return of its value. A statement body gets no Return
            // added.
            lambda.ExpressionBody!.Accept(this);
            Emit(CraftIrOpCode.Return);
        }
        else
        {
            foreach (var body in lambda.Body)
                EmitStatement(body);
        }
        Emit(CraftIrOpCode.EndProc, key);
    }

    public object? VisitForInKeyValueStmt(ForInKeyValueStmt stmt)
    {
        string? name = LoopName();
        stmt.Collection.Accept(this);

        // Unlike the plain for-in loop, no start label is made. The collection is pushed once,
        // before the loop.
        string body = NewLabel("forinkv_body");
        string end = NewLabel("forinkv_end");
        string next = NewLabel("forinkv_next");

        // The operand is "key|value|end".
        Emit(CraftIrOpCode.ForInKeyValueBegin,
             $"{stmt.KeyName.Value}|{stmt.ValueName.Value}|{end}");

        if (name != null) _loopNames[end] = _loopNames[next] = name;
        _breakLabels.Push(end);
        _continueLabels.Push(next);

        EmitLabel(body);
        stmt.Body.Accept(this);

        _continueLabels.Pop();
        _breakLabels.Pop();

        EmitLabel(next);
        // ForInKeyValueNext names the body label as its target for the next entry.
        Emit(CraftIrOpCode.ForInKeyValueNext, body);
        EmitLabel(end);

        return null;
    }
}
