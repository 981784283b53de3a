/*
 * Runs a compiled instruction list as a stack machine. The constructor indexes every
 * BeginProc..EndProc range by name and every label by name. Run first runs each type body to
 * record its default var values, then runs the top-level statements against the global dictionary.
 * A proc runs its range with its own locals dictionary, and values pass between instructions on
 * the shared _stack, where each call leaves exactly one result above the depth it started at. Run,
 * TryInvokeProc and spawned tasks take the _hostCalls monitor because the stack, the globals and
 * src/usr are shared. Try/catch works through _tryStack frames tagged with the locals dictionary
 * that entered them, and for-in loops keep their state inside locals.
 */
using System.Data;
using System.Threading;
using System.Text;

namespace codelanguage;

/// <summary>
/// Executes a Craft IR module. Each DM 'call' or 'object entry' is represented by one or
/// more IR instructions that are executed sequentially in this VM.
///
/// IR Execution Model:
/// - Instructions are executed sequentially from the module's instruction list
/// - The VM maintains a global environment for variable storage
/// - Procedures are extracted from BeginProc/EndProc blocks
/// - Object hierarchy is preserved through type path prefixes
/// - Control flow uses labels and jump instructions
/// </summary>
public sealed class CraftIrVm {
    /// <summary>
    /// The instruction list is indexed directly by pc, so label offsets, proc Start/End values and
    /// try positions are all positions in this module's Instructions list.
    /// </summary>
    private readonly CraftIrModule _module;

    // Stack for expression evaluation
    private readonly Stack<object> _stack = new();

    // Global environment - all variables stored here
    private readonly Dictionary<string, object> _globals = new(StringComparer.Ordinal);

    // Registered procedures: name -> (startOffset, endOffset)
    private readonly Dictionary<string, CraftIrProc> _procs = new(StringComparer.Ordinal);

    // Registered types: path -> type definition (for type hierarchy)
    private readonly Dictionary<string, string> _typeParents = new(StringComparer.Ordinal);

    // Label to offset mapping
    private readonly Dictionary<string, int> _labelMap = new(StringComparer.Ordinal);

    // Try/catch/throw exception handling
    private readonly Stack<TryFrame> _tryStack = new();

    private CraftValue _null = CraftValue.Null();

    // Captured output
    private readonly StringBuilder _output = new();

    // Callback for output (allows integration with Interpreter.OnOutput)
    public Action<string>? OutputCallback { get; set; }

    // Callback for target << text with its target (the world, a mob, a client), besides OutputCallback
    public Action<CraftValue, string>? TargetOutputCallback { get; set; }

    // Callback for input prompts (text, title, default) -> user's response
    public Func<string, string, string, string>? InputCallback { get; set; }

    // Callback for alert prompts (message, title, button1, button2, button3) -> result string
    public Func<string, string, string, string, string, string>? AlertCallback { get; set; }

    // Seconds per tick for non-blocking world sleep.
    public double TickLag { get; set; } = 1.0;

    // Callback used by sleep(time) to advance one tick and run queued periodic procs.
    public Func<int, bool>? SleepAction { get; set; }

    // Optional host tracker that lets play_mode_stop cancel all VM-spawned tasks.
    public Action<Task>? SpawnTracker { get; set; }

    // Called by Run() once the type bodies have run, before the top-level statements.
    public Action? TypesDeclared { get; set; }

    // Debugger hooks: the source line each statement starts at, with the running proc's locals (null at top level);
    // a proc's entry (name, line) and its return.
    public Action<int, IReadOnlyDictionary<string, object>?>? LineCallback { get; set; }
    /// <summary>
    /// ExecuteBody calls CallCallback with the source line of the proc's BeginProc instruction, or
    /// 0 for a proc that starts at the first instruction. It calls ReturnCallback from a finally
    /// block, so every entry is paired with a return even when the body throws.
    /// </summary>
    public Action<string, int>? CallCallback { get; set; }
    public Action? ReturnCallback { get; set; }

    // Lock that guards spawned VM task registration/draining.
    private readonly object _spawnLock = new();
    /// <summary>
    /// Held by Run, TryInvokeProc, Main and each spawned body, so one thread at a time executes
    /// instructions. Monitor is reentrant, so a proc on the same thread can call back into
    /// TryInvokeProc without blocking. The sleep builtin exits it while waiting so that other
    /// threads can run.
    /// </summary>
    private readonly object _hostCalls = new();
    /// <summary>
    /// Every Spawn task is added here under _spawnLock. DrainSpawnedTasks reads it under the same
    /// lock and waits only for the entries that are not yet completed.
    /// </summary>
    private readonly List<Task> _spawnedTasks = new();

    // Shared runtime world time used by runtime objects during a VM execution slice.
    public double WorldTime { get; set; }
    public string WorldName { get; set; } = "Craft++ World";

    // Call stack for nested procedure calls
    private readonly Stack<(Dictionary<string, object> locals, int callerPc)> _callStack = new();

    // Active for-in loops live in the running proc's locals under "\0" + the loop's body label, so a
    // break or return out of a loop cannot leave its frame to an enclosing loop.
    private string ForInKey(string? bodyLabel) => "\0" + bodyLabel;

    /// <summary>
    /// Splits the captured text on '\n' and drops empty pieces, so a blank line written by
    /// OutputText shows in Output but not here.
    /// </summary>
    public IReadOnlyList<string> OutputLines {
        get {
            var buffer = _output.ToString();
            return buffer.Split('\n').Where(s => !string.IsNullOrEmpty(s)).ToList();
        }
    }

    /// <summary>
    /// The raw buffer, with each OutputText call ending in a line break.
    /// </summary>
    public string Output => _output.ToString();

    /// <summary>
    /// Creates a new VM for executing Craft IR.
    /// </summary>
    /// <param name="module">The compiled IR module</param>
    /// <exception cref="ArgumentNullException">Thrown when module is null</exception>
    public CraftIrVm(CraftIrModule module) {
        // The proc map and label map are built from the instruction list before any constant is
        // read, and a null module fails here before either is built.
        _module = module ?? throw new ArgumentNullException(nameof(module));
        _null = CraftValue.Null();
        BuildProcMap();
        BuildLabelMap();

        // Initialize globals with constant values
        foreach (var constStr in _module.Constants) {
            // Each constant string becomes a global keyed by its own text and decoded by
            // ParseConstant. For example, the constant 42 stores global "42" = 42.0, and a
            // constant written as a quote followed by abc stores the text abc under its quoted
            // key.
            _globals[constStr] = ParseConstant(constStr);
        }
    }

    private void BuildProcMap() {
        // Registers a proc's body as [index after BeginProc, index of the next EndProc). If no
        // EndProc follows, End is the instruction count. Setting i to End skips the body, so a
        // DeclareVar inside a proc is not made a global here, and a later proc with the same
        // operand replaces the earlier one.
        for (int i = 0; i < _module.Instructions.Count; i++) {
            var instr = _module.Instructions[i];
            if (instr.OpCode == CraftIrOpCode.BeginProc) {
                string procName = instr.Operand ?? "";
                int start = i + 1;
                int end = start;

                // Find matching EndProc
                while (end < _module.Instructions.Count &&
                       _module.Instructions[end].OpCode != CraftIrOpCode.EndProc) {
                    end++;
                }

                _procs[procName] = new CraftIrProc(procName, instr.Argument, start, end);
                i = end;
            } else if (instr.OpCode == CraftIrOpCode.DeclareVar) {
                // Also register global variables
                string[] parts = (instr.Operand ?? "").Split('/');
                // Outside proc bodies, type-body declarations count too, so "/mob/var/hp"
                // registers a global "hp". StoreVar later writes a name that is a global but not a
                // local to this global.
                string varName = parts.Last();
                if (!_globals.ContainsKey(varName)) {
                    _globals[varName] = null;
                }
            }
        }
    }

    /// <summary>
    /// Register user-defined types and their procs from the IR module into the TypeRegistry.
    /// Must be called after Init() has loaded the game data.
    /// </summary>
    public void RegisterTypes() {
        // Track which type we're currently inside
        var typeStack = new Stack<string>();
        ProcStmt? placeholder = null; // the type proc whose parameters are being bound
        // typeStack follows BeginType/EndType nesting so that an unqualified var or proc is
        // attached to the innermost enclosing type. placeholder stays set until the next
        // BeginProc, so the BindParameter instructions that follow a proc record its parameter
        // types.
        foreach (var instruction in _module.Instructions) {
            switch (instruction.OpCode) {
                case CraftIrOpCode.BeginType:
                    // An empty or blank type operand pushes nothing, so its EndType pops the
                    // enclosing type instead.
                    var typePath = NormalizeTypePath(instruction.Operand);
                    if (typePath.Length == 0) {
                        break;
                    }
                    typeStack.Push(typePath);
                    // Ensure the type exists in the registry (for user-defined types not in GameData)
                    EnsureType(typePath);
                    break;

                case CraftIrOpCode.EndType:
                    if (typeStack.Count > 0) typeStack.Pop();
                    break;

                case CraftIrOpCode.DeclareVar:
                    // Register variable declaration on the current enclosing type
                    if (typeStack.Count > 0) {
                        var varOperand = instruction.Operand ?? "";
                        var lastSlash = varOperand.LastIndexOf('/');
                        // An operand with a slash past position 0 names its own type:
                        // "/mob/player/hp" gives type "/mob/player" and var "hp". An operand such
                        // as "hp" or "/hp" uses the innermost enclosing type.
                        var typePrefix = lastSlash > 0 ? NormalizeTypePath(varOperand.Substring(0, lastSlash)) : typeStack.Peek();
                        var varName = lastSlash >= 0 ? varOperand[(lastSlash + 1)..] : varOperand;
                        // Default entries are added only for /mob and its subtypes. An existing
                        // default is not replaced, and the value stays null until RunTypeBody
                        // stores the initializer.
                        if (varName.Length > 0 && IsMobType(typePrefix)) {
                            var td = TypeRegistry.Get(typePrefix);
                            if (td != null && !td.DefaultVars.ContainsKey(varName)) {
                                td.DefaultVars[varName] = CraftValue.Null();
                            }
                        }
                    }
                    break;

                case CraftIrOpCode.BindParameter:
                    // The list pattern matches only when ArgumentNames holds exactly one entry,
                    // which is taken as the declared type of the parameter named by the operand.
                    if (placeholder != null && instruction.ArgumentNames is [var parameterType]) {
                        placeholder.ParameterTypes[instruction.Operand ?? ""] = parameterType;
                    }
                    break;

                case CraftIrOpCode.BeginProc: {
                    // Register proc on its owner type ("owner/name") or the current object type
                    placeholder = null;
                    var procOperand = instruction.Operand ?? "";
                    var ownerSlash = procOperand.LastIndexOf('/');
                    // A proc is placed on a type only when its operand names an owner or it sits
                    // inside a type body. A global proc such as "Main" outside any type gets no
                    // placeholder.
                    if (ownerSlash > 0 || typeStack.Count > 0) {
                        var ownerType = ownerSlash > 0 ? NormalizeTypePath(procOperand[..ownerSlash]) : typeStack.Peek();
                        // The registered name is the last path segment: "/mob/player/Login"
                        // becomes "Login" on "/mob/player". The full operand is still the key used
                        // to find the IR proc in _procs for its parameter names.
                        var procName = procOperand.Length == 0 ? "" : procOperand.Split('/').Last();
                        if (procName.Length > 0) {
                            var td = EnsureType(ownerType);
                            // A placeholder that delegates to the IR proc; it replaces a proc an earlier parse of the
                            // source left (a build in this process), so the module's code is what runs.
                            placeholder = td.Procs[procName] = new ProcStmt(
                                new Token(TokenType.Identifier, procName, 0, 0),
                                _procs.TryGetValue(procOperand, out var irProc)
                                    ? ParameterNames(irProc).Select(name => new Token(TokenType.Identifier, name, 0, 0)).ToList()
                                    : new List<Token>(),
                                new List<Stmt>(),
                                ownerType // OwnerType
                            ) { IsVerb = instruction.ArgumentNames?.Contains("verb") == true };
                            // A proc marked as a verb is stored in both Procs and Verbs under the
                            // same name, and the same ProcStmt object is used in both.
                            if (placeholder.IsVerb) td.Verbs[procName] = placeholder;
                            if (irProc != null) ReadSettings(irProc, placeholder);
                        }
                    }
                    break;
                }
            }
        }
    }

    /// <summary>A proc's constant settings (set name/category/hidden) hold before it first runs, as the parsed source's do.</summary>
    private void ReadSettings(CraftIrProc proc, ProcStmt placeholder) {
        // Starts at Start + 1 so that k - 1 is still inside the body. For each SetAttribute
        // directly preceded by a LoadConst, the constant is stored under the attribute name. For
        // example, LoadConst of the text Say followed by SetAttribute "name" stores
        // VerbMetadata["name"] = Say.
        for (int k = proc.Start + 1; k < proc.End && k < _module.Instructions.Count; k++) {
            var set = _module.Instructions[k];
            // A setting whose value is computed by anything other than a single LoadConst just
            // before it is skipped here, and it takes effect only when the proc body runs.
            if (set.OpCode != CraftIrOpCode.SetAttribute || _module.Instructions[k - 1] is not { OpCode: CraftIrOpCode.LoadConst } load) continue;
            placeholder.VerbMetadata[set.Operand ?? ""] = ToCraftValue(DecodeConstant(load.Argument));
        }
    }

    /// <summary>
    /// Uses the same decoding rules as ParseConstant, except that an index past the end of the
    /// constant table decodes as null.
    /// </summary>
    private object DecodeConstant(int index) {
        object value = _null;
        var constStr = _module.Constants.Count > index
            ? _module.Constants[index]
            : "null";

        // The leading quote marks text, and everything after it is the value; no closing quote is
        // read. Numbers are parsed with the invariant culture, so "1.5" is 1.5 under any locale
        // and "1e3" is 1000. Any other text, such as a type path, is kept as a raw string.
        if (constStr.StartsWith('"')) value = constStr[1..]; // a string constant (see CraftIrCompiler.AddConstant)
        else if (constStr == "null") value = _null;
        else if (constStr == "true") value = true;
        else if (constStr == "false") value = false;
        else if (double.TryParse(constStr, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var num)) value = num;
        else value = constStr;
        return value;
    }

    /// <summary>
    /// Case-insensitive. The "/mob/" prefix keeps a type such as "/mobile" from matching.
    /// </summary>
    private static bool IsMobType(string typePath) {
        return typePath.Equals("/mob", StringComparison.OrdinalIgnoreCase)
            || typePath.StartsWith("/mob/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Missing ancestors are registered first by recursion. For "/a/b/c" with nothing registered,
    /// "/a" is registered with no parent, then "/a/b", then "/a/b/c". A top-level path has its
    /// slash at index 0, so it gets a null parent.
    /// </summary>
    private static TypeDefinition EnsureType(string typePath) {
        var existing = TypeRegistry.Get(typePath);
        if (existing != null) {
            return existing;
        }

        var lastSlash = typePath.LastIndexOf('/');
        string? parentPath = lastSlash > 0 ? typePath.Substring(0, lastSlash) : null;
        if (parentPath != null && TypeRegistry.Get(parentPath) == null) {
            EnsureType(parentPath);
        }

        var td = new TypeDefinition(typePath, parentPath);
        TypeRegistry.Register(td);
        return td;
    }

    /// <summary>
    /// Trims the path and adds a leading slash: " mob/player " becomes "/mob/player". Null or
    /// whitespace gives "", which callers treat as having no type.
    /// </summary>
    private static string NormalizeTypePath(string? path) {
        var normalized = (path ?? "").Trim();
        if (normalized.Length == 0) {
            return "";
        }
        return normalized.StartsWith('/') ? normalized : "/" + normalized;
    }

    /// <summary>
    /// Invokes a Craft IR procedure from the host while the IR module remains loaded.
    /// Runtime objects use this path so later world ticks can see procs added by the current test program.
    /// </summary>
    public bool TryInvokeProc(string typePath, string procName, CraftValue src, CraftValue usr, IReadOnlyList<CraftValue> args, out CraftValue result, IReadOnlyDictionary<string, object>? namedArgs = null) {
        // Resolution happens before the lock is taken, so a proc the module lacks returns false
        // without blocking on a busy VM.
        result = CraftValue.Null();
        if (!TryResolveProc(typePath, procName, out var procKey)) {
            return false;
        }

        // One host call at a time (players' verbs, Login and Tick come on their own threads): the VM's stack and its
        // src/usr are shared.
        Monitor.Enter(_hostCalls);
        // src and usr are globals for the duration of the call. The earlier values are put back in
        // the finally block, or removed when there were none, so a nested host call does not
        // change the caller's src.
        var previousSrc = _globals.TryGetValue("src", out var existingSrc) ? existingSrc : null;
        var previousUsr = _globals.TryGetValue("usr", out var existingUsr) ? existingUsr : null;
        _globals["src"] = src;
        _globals["usr"] = usr;

        // The stack depth is recorded so that only the value this call produced is taken as its
        // result; anything else it left above that depth is discarded.
        var stackDepth = _stack.Count;
        try {
            // A type's proc knows its owner, so its ..() reaches the parent type's proc.
            var ownerSlash = procKey.LastIndexOf('/');
            // A type-owned key such as "/mob/Login" gets a frame holding src, usr, the method name
            // and the owner "/mob", which ..() uses to find the parent's proc. A bare key such as
            // "Login" has its slash at -1, so CallProc makes fresh locals and src is found through
            // the globals instead.
            CallProc(procKey, args.Cast<object>().ToArray(), namedArgs, frame: ownerSlash <= 0 ? null : new Dictionary<string, object>(StringComparer.Ordinal) {
                ["src"] = src, ["usr"] = usr, ["__method_name"] = procName, ["__method_owner"] = NormalizeTypePath(procKey[..ownerSlash]) });
            // CallProc finishes with CompleteCall, which leaves exactly one value above the
            // recorded depth, so the null fallback applies only if that value was consumed.
            var ranProc = _stack.Count > stackDepth ? _stack.Pop() : _null;
            while (_stack.Count > stackDepth) {
                _stack.Pop();
            }
            result = ToCraftValue(ranProc);
            return true;
        } finally {
            // A null previous value is treated as absent, so the name is removed rather than
            // stored as null.
            if (previousSrc != null) { _globals["src"] = previousSrc; } else { _globals.Remove("src"); }
            if (previousUsr != null) { _globals["usr"] = previousUsr; } else { _globals.Remove("usr"); }
            Monitor.Exit(_hostCalls);
        }
    }

    /// <summary>
    /// Walks from the most specific type upward and tries each level with and without a leading
    /// slash. For "/mob/player" and "Login" it tries "mob/player/Login", "/mob/player/Login",
    /// "mob/Login" and "/mob/Login", then the bare "Login". Only module procs in _procs are
    /// considered, not parents known only to the TypeRegistry.
    /// </summary>
    private bool TryResolveProc(string typePath, string procName, out string key) {
        var current = NormalizeTypePath(typePath).TrimStart('/');
        while (!string.IsNullOrEmpty(current)) {
            var candidate = current + "/" + procName;
            if (_procs.ContainsKey(candidate)) {
                key = candidate;
                return true;
            }
            if (_procs.ContainsKey("/" + candidate)) {
                key = "/" + candidate;
                return true;
            }
            var slash = current.LastIndexOf('/');
            if (slash < 0) {
                break;
            }
            current = current[..slash];
        }
        // The global proc of the same name is the last resort, so a type proc always wins over a
        // global one.
        if (_procs.ContainsKey(procName)) {
            key = procName;
            return true;
        }
        key = "";
        return false;
    }

    // The object whose var an unqualified name inside a method means, if any.
    private CraftValue? SourceWithVar(Dictionary<string, object> locals, string varName) =>
        !ReferenceEquals(locals, _globals)
        && (locals.TryGetValue("src", out var src) || _globals.TryGetValue("src", out src))
        && src is CraftValue self && self.Vars.ContainsKey(varName) ? self : null;

    /// <summary>
    /// Maps each label to the Offset stored on its Label instruction plus one, so a jump lands on
    /// the instruction after the label. pc values are list indexes, so this relies on each Offset
    /// equal to the label's index. A repeated label name keeps its last position.
    /// </summary>
    private void BuildLabelMap() {
        for (int i = 0; i < _module.Instructions.Count; i++) {
            var instr = _module.Instructions[i];
            if (instr.OpCode == CraftIrOpCode.Label && instr.Operand != null) {
                // Label instructions with a null operand are left out and cannot be jumped to.
                _labelMap[instr.Operand] = instr.Offset + 1;
            }
        }
    }

    /// <summary>
    /// Sets a global variable in the VM's environment.
    /// </summary>
    public void SetGlobal(string name, object value) {
        // A value set here is read by LoadVar only when no local of the same name exists and,
        // inside a proc, src has no var of that name.
        _globals[name] = value;
    }

    /// <summary>
    /// Executes the loaded IR module, running the Main procedure if present.
    /// </summary>
    public void Run() {
        // If Main is defined, call it. But also run any top-level initialization
        // (instructions outside of proc definitions)
        bool foundProcs = false;
        // foundProcs is set when any top-level instruction outside proc and type bodies is
        // executed, and Main is called only when none was. topLevelEnded is set by a top-level
        // Return and stops the statement loop.
        bool topLevelEnded = false;
        int pc = 0;

        // Top-level instructions run against the global environment, one thread at a time with host calls and spawns.
        Monitor.Enter(_hostCalls);
        // The globals act as the top-level frame, so _callStack is not empty while top-level code
        // runs. The frame is popped in the finally block before Main runs.
        _callStack.Push((_globals, 0));

        // First pass: execute non-proc top-level instructions
        try {
            // Type bodies are run first, so each type's default vars exist before any statement
            // creates an instance. RunTypeBody returns the index of the matching EndType, and the
            // loop's ++ moves past it; nested types are handled inside the recursion.
            for (int typePc = 0; typePc < _module.Instructions.Count; typePc++) {
                if (_module.Instructions[typePc].OpCode == CraftIrOpCode.BeginType) {
                    typePc = RunTypeBody(typePc);
                }
            }
            TypesDeclared?.Invoke();

            // Second pass: proc and type bodies are stepped over, and everything else runs in
            // order with the globals as its locals.
            while (pc < _module.Instructions.Count && !topLevelEnded) {
                var instr = _module.Instructions[pc];

                if (instr.OpCode == CraftIrOpCode.BeginProc) {
                    // Skip proc bodies during top-level execution
                    pc++;
                    while (pc < _module.Instructions.Count &&
                           _module.Instructions[pc].OpCode != CraftIrOpCode.EndProc) {
                        pc++;
                    }
                    pc++;
                } else if (instr.OpCode == CraftIrOpCode.BeginType) {
                    // Skip type bodies (already registered in TypeRegistry via Init)
                    int typeDepth = 1;
                    // Counts nested BeginType/EndType pairs so that an inner type's EndType does
                    // not end the skip early.
                    pc++;
                    while (pc < _module.Instructions.Count && typeDepth > 0) {
                        if (_module.Instructions[pc].OpCode == CraftIrOpCode.BeginType) {
                            typeDepth++;
                        } else if (_module.Instructions[pc].OpCode == CraftIrOpCode.EndType) {
                            typeDepth--;
                        }
                        pc++;
                    }
                } else {
                    foundProcs = true;
                    // A throw or runtime error is caught here only when the innermost try frame
                    // was entered at top level. CatchThrow then moves pc into the catch code, and
                    // any other error leaves Run after the finally block releases the lock.
                    try {
                        ReportLine(instr, _globals);
                        ExecuteInstruction(instr, _globals, ref pc, ref topLevelEnded);
                    } catch (DmThrowException thrown) when (CatchThrow(thrown.Value, _globals, ref pc)) {
                    } catch (RuntimeError error) when (CatchThrow(CraftValue.FromString(error.Message), _globals, ref pc)) {
                    }
                }
            }
        } finally {
            _callStack.Pop();
            Monitor.Exit(_hostCalls);
        }

        // If there's a Main proc, call it
        if (!foundProcs && _procs.ContainsKey("Main")) {
            // Main runs with no arguments and fresh locals, under the same lock as other host
            // calls.
            lock (_hostCalls) {
                CallProc("Main", Array.Empty<object>());
            }
        }

        // Wait for any Spawn threads to complete
        DrainSpawnedTasks();
    }

    /// <summary>
    /// Runs a type body's var declarations and stores their values as the type's initial values.
    /// Returns the offset of the matching EndType.
    /// </summary>
    private int RunTypeBody(int pc) {
        // The body runs with its own vars dictionary as locals. Its DeclareVar and StoreVar
        // instructions fill that dictionary, and the filled dictionary becomes the type's default
        // var values. ReportLine is not called, so the debugger hooks do not see type bodies.
        var typeDef = EnsureType(NormalizeTypePath(_module.Instructions[pc].Operand));
        var vars = new Dictionary<string, object>(StringComparer.Ordinal);
        bool ended = false;
        pc++;
        // Stops at this type's EndType, at the end of the list, or when a Return sets ended.
        while (pc < _module.Instructions.Count && _module.Instructions[pc].OpCode != CraftIrOpCode.EndType && !ended) {
            var instr = _module.Instructions[pc];
            if (instr.OpCode == CraftIrOpCode.BeginType) {
                // A nested type records its own defaults. Resuming one past its EndType keeps that
                // EndType from being taken as the end of this body.
                pc = RunTypeBody(pc) + 1;
            } else if (instr.OpCode == CraftIrOpCode.BeginProc) {
                while (pc < _module.Instructions.Count && _module.Instructions[pc].OpCode != CraftIrOpCode.EndProc) pc++;
                pc++;
            } else {
                ExecuteInstruction(instr, vars, ref pc, ref ended);
            }
        }
        // A declared var with no initializer stays null and is stored as a null CraftValue. A
        // later BeginType of the same path overwrites keys it shares with an earlier one.
        foreach (var declared in vars) {
            typeDef.DefaultVars[declared.Key] = ToCraftValue(declared.Value);
        }
        return pc;
    }

    /// <summary>
    /// Parses a constant string into its appropriate .NET type.
    /// </summary>
    private object? ParseConstant(string text) {
        // Same rules as DecodeConstant, used for the constant globals set up by the constructor.
        if (text.StartsWith('"')) return text[1..];
        if (text == "null") return _null;
        if (text == "true") return true;
        if (text == "false") return false;
        if (double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var num)) return num;
        return text;
    }

    /// <summary>
    /// frame, when given, becomes the proc's locals so that src, usr and the method keys set by the
    /// caller are present. Parameters are written into it as slots named param_0, param_1 and so
    /// on, and BindParameter later copies each slot to its parameter name.
    /// </summary>
    private void CallProc(string name, object?[] args, IReadOnlyDictionary<string, object>? namedArgs = null, object?[]? suppliedArguments = null, Dictionary<string, object>? frame = null) {
        if (!_procs.TryGetValue(name, out var proc)) {
            throw new CraftIrVmException($"Procedure '{name}' not found.");
        }

        // Build local environment with parameters
        var locals = frame ?? new Dictionary<string, object>(StringComparer.Ordinal);
        int argIndex = 0;
        var parameterNames = ParameterNames(proc);
        // Named arguments are checked case-insensitively against the proc's parameter names, and
        // an unknown name fails the whole call before anything is bound.
        if (namedArgs != null) {
            var parameterSet = new HashSet<string>(parameterNames, StringComparer.OrdinalIgnoreCase);
            var unknownName = namedArgs.Keys.FirstOrDefault(argumentName => !parameterSet.Contains(argumentName));
            if (unknownName != null) {
                throw new CraftIrVmException($"Procedure '{name}' has no argument named '{unknownName}'.");
            }
        }
        // Named values fill their own slots, and positional values fill the remaining slots in
        // order. For parameters (a, b, c) and the call f(1, c = 3), param_0 = 1 and param_2 = 3,
        // and param_1 is left unset, so JumpIfArgumentBound treats b as not passed.
        for (int i = 0; i < proc.ParameterCount; i++) {
            if (i < parameterNames.Length && namedArgs != null && namedArgs.TryGetValue(parameterNames[i], out var namedValue)) {
                locals[$"param_{i}"] = namedValue;
            } else if (argIndex < args.Length) {
                locals[$"param_{i}"] = args[argIndex++];
            }
        }

        // args holds what the caller wrote: the positional values followed by the named ones when
        // suppliedArguments is given, otherwise the positional array.
        locals["args"] = CraftValue.FromList((suppliedArguments ?? args).Select(ToCraftValue).ToList());
        // Execute the proc body
        int stackDepth = _stack.Count;
        // The stack depth recorded just before the body lets CompleteCall leave exactly one value,
        // the return value or ".", for the calling instruction.
        ExecuteBody(proc, locals);
        CompleteCall(stackDepth, locals);
    }

    /// <summary>
    /// Collects the BindParameter instructions inside the body and orders them by Argument, the
    /// slot index. BindParameter "b" with Argument 1 and "a" with Argument 0 give ["a", "b"].
    /// </summary>
    private string[] ParameterNames(CraftIrProc proc) =>
        Enumerable.Range(proc.Start, Math.Max(0, proc.End - proc.Start))
            .Select(index => _module.Instructions[index])
            .Where(instruction => instruction.OpCode == CraftIrOpCode.BindParameter)
            .OrderBy(instruction => instruction.Argument)
            .Select(instruction => instruction.Operand ?? "")
            .ToArray();

    /// <summary>
    /// Runs a lambda compiled as an IR proc, seeing the locals of the scope that made it.
    /// </summary>
    private CraftValue InvokeLambdaProc(CraftIrProc proc, Dictionary<string, object> captured, IReadOnlyList<CraftValue> args) {
        // A lambda made inside a proc starts from a copy of that proc's locals as they are at call
        // time. Values assigned in the defining proc before the call are seen, and the lambda's
        // own assignments do not flow back. A lambda made at top level starts empty and reaches
        // globals through the ordinary global fallback.
        var locals = ReferenceEquals(captured, _globals)
            ? new Dictionary<string, object>(StringComparer.Ordinal)
            : new Dictionary<string, object>(captured, StringComparer.Ordinal);
        // Only positional arguments are bound, one slot per argument in order, and extra arguments
        // just fill extra slots.
        for (int i = 0; i < args.Count; i++) {
            locals[$"param_{i}"] = args[i];
        }
        int stackDepth = _stack.Count;
        ExecuteBody(proc, locals);
        // CompleteCall is given no locals here, so a lambda body that ends without Return yields
        // null rather than its "." value.
        CompleteCall(stackDepth);
        return ToCraftValue(_stack.Pop());
    }

    // A proc that ends without returning a value hands back its `.`.
    private void CompleteCall(int stackDepth, Dictionary<string, object>? locals = null) {
        // A Return leaves its value on top, so the top value above the depth is the result. With
        // nothing pushed, "." is used when present and non-null, otherwise null. For depth 2 with
        // five values on the stack, the top value is kept, two more are dropped, and the stack
        // ends at depth 3.
        var result = _stack.Count > stackDepth ? _stack.Pop() : locals?.GetValueOrDefault(".") ?? _null;
        while (_stack.Count > stackDepth) {
            _stack.Pop();
        }
        _stack.Push(result);
    }

    private (object?[] positional, Dictionary<string, object?> named, object?[] supplied) ReadCallArguments(CraftIrInstruction instruction, int argumentCount) {
        // Arguments were pushed left to right, so they are popped into the array from the end. A
        // stack shorter than argumentCount fills the first slots with null.
        var evaluated = new object?[argumentCount];
        for (int i = argumentCount - 1; i >= 0; i--) {
            evaluated[i] = _stack.Count > 0 ? _stack.Pop() : _null;
        }

        var positional = new List<object?>();
        var named = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < evaluated.Length; i++) {
            var name = instruction.ArgumentNames is not null && i < instruction.ArgumentNames.Count
                ? instruction.ArgumentNames[i]
                : null;
            // A spread argument list: items that are also keys in its associative part become
            // named arguments, and the others stay positional. A value that is not a list adds
            // nothing.
            if (name == "\0arglist") {
                if (evaluated[i] is CraftValue value && value.Type == "list") {
                    foreach (var item in value.ListItems) {
                        var key = item.ToString(); // list("Email":"x") spreads as a named argument.
                        if (value.ListAssociative.TryGetValue(key, out var associated)) {
                            named[key] = associated;
                        } else {
                            positional.Add(item);
                        }
                    }
                }
            } else if (string.IsNullOrEmpty(name)) {
                positional.Add(evaluated[i]);
            } else {
                named[name] = evaluated[i];
            }
        }
        // supplied is the positional values followed by the named values, and it becomes the
        // callee's args list. For f(1, x = 2, 3) that is positional [1, 3], named {x: 2} and
        // supplied [1, 3, 2]. A repeated name keeps its last value, compared case-insensitively.
        return (positional.ToArray(), named, positional.Concat(named.Values).ToArray());
    }

    /// <summary>
    /// Executes a procedure body with the given local environment; the debugger hooks see its entry and return.
    /// </summary>
    private void ExecuteBody(CraftIrProc proc, Dictionary<string, object> locals) {
        // proc.Start - 1 is the BeginProc instruction, so the reported line is where the proc is
        // declared.
        CallCallback?.Invoke(proc.Name, proc.Start > 0 ? _module.Instructions[proc.Start - 1].Line : 0);
        try {
            RunBody(proc, locals);
        } finally {
            ReturnCallback?.Invoke();
        }
    }

    private void ReportLine(CraftIrInstruction instruction, Dictionary<string, object> locals) {
        // Instructions with no source line are not reported. At top level the hook gets null
        // instead of the globals dictionary.
        if (instruction.Line > 0) {
            LineCallback?.Invoke(instruction.Line, ReferenceEquals(locals, _globals) ? null : locals);
        }
    }

    private void RunBody(CraftIrProc proc, Dictionary<string, object> locals) {
        // The frame's callerPc is 0 here. CallMethod pushes its own frame with the real pc around
        // this call.
        _callStack.Push((locals, 0));
        int pc = proc.Start;
        bool procEnded = false;

        // Runs until pc leaves the body or a Return sets procEnded. A jump to a label outside
        // [Start, End) also ends the loop.
        while (pc < proc.End && !procEnded) {
            if (pc >= _module.Instructions.Count) {
                break;
            }

            var instr = _module.Instructions[pc];

            try {
                ReportLine(instr, locals);
                ExecuteInstruction(instr, locals, ref pc, ref procEnded);
            } catch (BreakException) {
                procEnded = true;
            } catch (ContinueException) {
                procEnded = false;
                pc = FindContinueTarget(pc, proc);
            } catch (DmThrowException thrown) when (CatchThrow(thrown.Value, locals, ref pc)) {
            } catch (RuntimeError error) when (CatchThrow(CraftValue.FromString(error.Message), locals, ref pc)) {
                // A runtime error is caught as its message, as the interpreter does.
            } catch (Exception error) when (error is DmThrowException or RuntimeError) {
                // Reached only for throws that no try in this run caught. Its try frames are
                // removed before the error goes to the caller, so the caller's CatchThrow sees its
                // own frame on top.
                DropTryFrames(locals);
                throw;
            }
        }
        // A return inside a try leaves its frame behind.
        DropTryFrames(locals);
        // Pairs the push made on entry. A throw that propagates out of the loop leaves before this
        // line.
        _callStack.Pop();
    }

    /// <summary>
    /// Executes a single IR instruction, modifying the program counter and stack as needed.
    /// </summary>
    private void ExecuteInstruction(CraftIrInstruction instruction, Dictionary<string, object> locals, ref int pc, ref bool procEnded) {
        switch (instruction.OpCode) {
            case CraftIrOpCode.DeclareVar: {
                // Declare variable in local scope if not already defined
                var varName = (instruction.Operand ?? "").Split('/').Last();
                // Argument 1 inside a proc marks a global or static var. The first time it is
                // reached, the global is created and the initializer that follows runs. Each later
                // time, the jump to the label in ArgumentNames[0] skips the initializer, so the
                // value persists between calls. At top level it is declared like any other var.
                if (instruction.Argument == 1 && !ReferenceEquals(locals, _globals)) {
                    // A proc's global/static var is made once and keeps its value between calls.
                    if (_globals.ContainsKey(varName)) {
                        pc = FindLabel(instruction.ArgumentNames![0]);
                        break;
                    }
                    _globals[varName] = null;
                } else if (!locals.ContainsKey(varName)) {
                    locals[varName] = null;
                }
                pc++;
                break;
            }
            case CraftIrOpCode.BindParameter: {
                // Keep DM's parameter name as its declared type ("/mob/Login", not "/mob" or "Login")
                var paramName = instruction.Operand ?? "";
                var indexKey = $"param_{instruction.Argument}";
                // Copies slot param_N to the parameter's name; a slot that was never bound gives
                // null. A slot that is present also makes JumpIfArgumentBound jump, so code for a
                // default value runs only when nothing was passed.
                locals[paramName] = locals.TryGetValue(indexKey, out var bound) ? bound : _null;
                pc++;
                break;
            }
            case CraftIrOpCode.JumpIfArgumentBound:
                // The jump is taken only when the slot exists and the label resolves; otherwise
                // execution falls into the next instruction, which handles the unpassed case.
                if (locals.ContainsKey($"param_{instruction.Argument}")
                    && FindLabel(instruction.Operand ?? "") is var boundLabel
                    && boundLabel >= 0) {
                    pc = boundLabel;
                } else {
                    pc++;
                }
                break;

            case CraftIrOpCode.LoadConst: {
                // Pushes a raw .NET double, string or bool, not a CraftValue (null decodes to the
                // shared null value). Later instructions convert with ToCraftValue when they need
                // one.
                _stack.Push(DecodeConstant(instruction.Argument));
                pc++;
                break;
            }

            case CraftIrOpCode.LoadVar: {
                var varName = instruction.Operand ?? "";
                object? loadedValue;
                // Lookup order: the proc's locals, then a var of src (never at top level), then
                // globals, then null. Inside a mob proc with no local hp, src.hp = 10 and a global
                // hp = 0, the result is 10.
                if (locals.TryGetValue(varName, out loadedValue)) {
                    _stack.Push(loadedValue);
                } else if (SourceWithVar(locals, varName) is CraftValue self) {
                    _stack.Push(self.GetVar(varName) ?? _null);
                } else if (_globals.TryGetValue(varName, out loadedValue)) {
                    _stack.Push(loadedValue);
                } else {
                    _stack.Push(_null);
                }
                pc++;
                break;
            }

            case CraftIrOpCode.StoreVar: {
                var varName = instruction.Operand ?? "";
                // Same order as LoadVar, except that an existing local always wins. A name found
                // nowhere becomes a new local, or a new global at top level where locals is the
                // globals dictionary. A value stored into src is converted to a CraftValue first.
                var val = _stack.Count > 0 ? _stack.Pop() : _null;

                // Store in local scope first, then src's vars, then globals
                if (!locals.ContainsKey(varName) && SourceWithVar(locals, varName) is CraftValue self) {
                    self.SetVar(varName, ToCraftValue(val));
                } else if (!locals.ContainsKey(varName) && _globals.ContainsKey(varName)) {
                    _globals[varName] = val;
                } else {
                    locals[varName] = val;
                }
                pc++;
                break;
            }

            case CraftIrOpCode.LoadPath:
                // The path is pushed as raw text; New, Cast and LoadScopeMember read type paths
                // from their own operands or values.
                _stack.Push(instruction.Operand ?? "");
                pc++;
                break;

            case CraftIrOpCode.Unary: {
                // An empty stack counts as 0. "++" and "--" push only the new value and leave the
                // variable unchanged, and an unknown operator pushes its operand back unchanged.
                var val = _stack.Count > 0 ? _stack.Pop() : 0;
                switch (instruction.Operand) {
                    case "-":
                        // Negating a vector gives a new vector with each of x, y and z negated and
                        // the same len, which is 2 when missing. The original vector is not
                        // changed.
                        if (val is CraftValue negVector && TypeRegistry.IsSubtypeOf(negVector.Type, "/vector")) {
                            var negative = new CraftValue("/vector");
                            negative.SetVar("x", CraftValue.FromNumber(-(negVector.GetVar("x")?.ToNumber() ?? 0)));
                            negative.SetVar("y", CraftValue.FromNumber(-(negVector.GetVar("y")?.ToNumber() ?? 0)));
                            negative.SetVar("z", CraftValue.FromNumber(-(negVector.GetVar("z")?.ToNumber() ?? 0)));
                            negative.SetVar("len", negVector.GetVar("len") ?? CraftValue.FromNumber(2));
                            _stack.Push(negative);
                        } else {
                            _stack.Push(CraftValue.FromNumber(-ToDouble(val)));
                        }
                        break;
                    case "!": _stack.Push(!IsTruthy(val)); break;
                    case "++": _stack.Push(CraftValue.FromNumber(ToDouble(val) + 1)); break;
                    case "--": _stack.Push(CraftValue.FromNumber(ToDouble(val) - 1)); break;
                    // A matrix is inverted into a copy. Anything else is converted to a number and
                    // handed to BitwiseNot24Bit.
                    case "~":
                        if (val is CraftValue matrixValue && TypeRegistry.IsSubtypeOf(matrixValue.Type, "/matrix")) {
                            _stack.Push(BuiltinProcs.InvertMatrixCopy(matrixValue));
                        } else {
                            _stack.Push(BuiltinProcs.BitwiseNot24Bit(ToDouble(val)));
                        }
                        break;
                    default: _stack.Push(val); break;
                }
                pc++;
                break;
            }

            case CraftIrOpCode.Binary: {
                // These forms take three stack values: the store (such as a savefile, file or
                // world), the key and, on top, the operand. If fewer than three are present, they
                // fall to the two-operand path, which gives null for these operators.
                if (instruction.Operand is "[]<<" or "[]>>" or ">>()" or "log<<" && _stack.Count >= 3) {
                    // savefile[key] << value; savefile[key] >> var and file >> var (the var's value on top: kept when nothing is read)
                    var operand = ToCraftValue(_stack.Pop());
                    var keyValue = ToCraftValue(_stack.Pop());
                    var store = ToCraftValue(_stack.Pop());
                    // ">>()" reads straight from the store, so its key value is ignored.
                    CraftValue? key = instruction.Operand == ">>()" ? null : keyValue;
                    // world.log << x goes to this VM's output only when the store is the world and
                    // the log (the key) is not a /file. Otherwise the operand is written to the
                    // log value with "<<".
                    if (instruction.Operand == "log<<") { // world.log << value: the world's output (not sent to players), unless its log is a file
                        bool toOutput = store.Type is "world" or "/world" && keyValue.Type != "/file";
                        if (toOutput) OutputText(ToString(operand));
                        _stack.Push(toOutput ? store : EvaluateBinary("<<", keyValue, operand));
                    }
                    else if (instruction.Operand == "[]<<")
                        _stack.Push(BuiltinProcs.TryStoreOutput(store, key, operand) ? store : EvaluateBinary("<<", store.GetIndex(keyValue), operand));
                    else if (BuiltinProcs.TryStoreInput(store, key, out var read))
                        _stack.Push(read);
                    else {
                        // When the input read fails, the operand, which is the target var's
                        // current value, is pushed back, so the assignment that follows keeps the
                        // var unchanged.
                        EvaluateBinary(">>", key == null ? store : store.GetIndex(keyValue), operand);
                        _stack.Push(operand);
                    }
                    pc++;
                    break;
                }
                // With fewer than two values nothing is popped or pushed.
                if (_stack.Count >= 2) {
                    var right = _stack.Pop();
                    var left = _stack.Pop();
                    _stack.Push(EvaluateBinary(instruction.Operand, left, right));
                }
                pc++;
                break;
            }

            case CraftIrOpCode.AssignMember: {
                // Stack order is object, then value. A value that is not a CraftValue is not
                // changed, and the assigned value is pushed back as the expression's result so
                // that chained assignments work.
                var value = _stack.Count > 0 ? _stack.Pop() : _null;
                var memberName = instruction.Operand ?? "";
                var obj = _stack.Count > 0 ? _stack.Pop() : _null;
                if (obj is CraftValue cv) {
                    cv.SetVar(memberName, ToCraftValue(value));
                }
                _stack.Push(value);
                pc++;
                break;
            }

            case CraftIrOpCode.LoadMember: {
                var memberName = instruction.Operand ?? "";
                // Reading a member of a raw .NET value gives null.
                var obj = _stack.Count > 0 ? _stack.Pop() : _null;
                if (obj is CraftValue cv) {
                    _stack.Push(cv.GetVar(memberName) ?? _null);
                } else {
                    _stack.Push(_null);
                }
                pc++;
                break;
            }

            case CraftIrOpCode.AssignIndex: {
                // Stack order is list, index, value, with the value on top. The value is pushed
                // back as the result, as in AssignMember.
                var value = _stack.Count > 0 ? _stack.Pop() : _null;
                var index = _stack.Count > 0 ? _stack.Pop() : _null;
                var arr = _stack.Count > 0 ? _stack.Pop() : _null;
                if (arr is CraftValue cv) {
                    cv.SetIndex(ToCraftValue(index), ToCraftValue(value));
                }
                _stack.Push(value);
                pc++;
                break;
            }

            case CraftIrOpCode.LoadIndex: {
                var index = _stack.Count > 0 ? _stack.Pop() : _null;
                var arr = _stack.Count > 0 ? _stack.Pop() : _null;
                if (arr is CraftValue cv) {
                    _stack.Push(cv.GetIndex(ToCraftValue(index)) ?? _null);
                } else {
                    _stack.Push(_null);
                }
                pc++;
                break;
            }

            case CraftIrOpCode.LoadScopeMember: {
                var name = instruction.Operand ?? "";
                var objVal = _stack.Count > 0 ? _stack.Pop() : _null;
                // The pushed value's text is taken as a type path, and a leading slash is added:
                // "mob" resolves as "/mob".
                var typePath = (objVal as CraftValue)?.ToString() ?? objVal?.ToString() ?? "";
                if (!typePath.StartsWith("/")) {
                    typePath = "/" + typePath;
                }
                // The var's value comes from the TypeRegistry's type defaults rather than from any
                // instance.
                var scopedVal = TypeRegistry.ResolveVar(typePath, name);
                _stack.Push(scopedVal ?? _null);
                pc++;
                break;
            }

            case CraftIrOpCode.LoadNullConditionalMember: {
                var memberName = instruction.Operand ?? "";
                var obj = _stack.Count > 0 ? _stack.Pop() : _null;
                // A null value or a raw .NET value gives null without reading, so a?.b does not
                // reach the null value's members.
                if (obj is CraftValue cv && cv.Type != "null") {
                    _stack.Push(cv.GetVar(memberName) ?? _null);
                } else {
                    _stack.Push(_null);
                }
                pc++;
                break;
            }

            case CraftIrOpCode.LoadNullConditionalIndex: {
                var index = _stack.Count > 0 ? _stack.Pop() : _null;
                var arr = _stack.Count > 0 ? _stack.Pop() : _null;
                if (arr is CraftValue cv && cv.Type != "null") {
                    _stack.Push(cv.GetIndex(ToCraftValue(index)) ?? _null);
                } else {
                    _stack.Push(_null);
                }
                pc++;
                break;
            }

            case CraftIrOpCode.LoadLambda: {
                // Two forms exist. A module with the lambda's syntax tree builds an interpreter
                // lambda with a snapshot scope. A module without it uses the IR proc of the same
                // name, invoked through InvokeLambdaProc. If neither is found, null is pushed.
                if (!_module.RuntimeLambdas.TryGetValue(instruction.Operand ?? "", out var lambda)) {
                    // A reloaded module has no AST: the lambda is the IR proc of the same name.
                    if (_procs.TryGetValue(instruction.Operand ?? "", out var lambdaProc)) {
                        // The dictionary itself is captured, not a copy. Each call copies it at
                        // that moment, so the lambda sees the defining scope's later changes.
                        var captured = locals;
                        _stack.Push(new CraftValue("/proc") {
                            IsLambda = true,
                            LambdaParameters = ParameterNames(lambdaProc).ToList(),
                            RawValue = (Func<IReadOnlyList<CraftValue>, CraftValue>)(args => InvokeLambdaProc(lambdaProc, captured, args))
                        });
                    } else {
                        _stack.Push(_null);
                    }
                    pc++;
                    break;
                }
                // Delegates are copyable runtime snapshots: retain the defining scope values
                // needed for closures without sharing the mutable VM environment dictionary.
                var capturedEnv = new Environment();
                // Globals are defined before locals, so the snapshot is filled from the outer
                // scope first and then the defining proc's own values.
                foreach (var globalValue in _globals) {
                    capturedEnv.Define(globalValue.Key, ToCraftValue(globalValue.Value));
                }
                foreach (var localValue in locals) {
                    capturedEnv.Define(localValue.Key, ToCraftValue(localValue.Value));
                }
                // An expression-bodied lambda is wrapped as a single return statement, so both
                // forms run as a statement list.
                var lambdaValue = new CraftValue("/proc") {
                    IsLambda = true,
                    LambdaParameters = lambda.Parameters.Select(p => p.Value).ToList(),
                    LambdaBody = lambda.IsExpressionBody
                        ? new List<Stmt> { new ReturnStmt(lambda.ExpressionBody!, lambda.Token) }
                        : lambda.Body,
                    LambdaEnv = capturedEnv,
                    LambdaToken = lambda.Token
                };
                _stack.Push(lambdaValue);
                pc++;
                break;
            }

            case CraftIrOpCode.CallLambda: {
                // The lambda is on top, above its arguments, which are popped last to first so
                // that they end up in call order.
                var target = _stack.Count > 0 ? _stack.Pop() : _null;
                var argumentCount = instruction.Argument;
                // Pop in reverse so calling order (evaluation order) is preserved.
                var lambdaArgs = new object?[argumentCount];
                for (int i = argumentCount - 1; i >= 0; i--) {
                    lambdaArgs[i] = _stack.Count > 0 ? _stack.Pop() : _null;
                }
                // The lambda runs in a new Interpreter with its captured scope; a target that is
                // not a lambda yields null.
                if (target is CraftValue lambdaCallable && lambdaCallable.IsLambda) {
                    var interpreter = new Interpreter();
                    _stack.Push(interpreter.ExecuteLambdaForVm(lambdaCallable,
                        lambdaArgs.Select(ToCraftValue).ToList(),
                        lambdaCallable.LambdaEnv));
                } else {
                    _stack.Push(_null);
                }
                pc++;
                break;
            }

            case CraftIrOpCode.Call: {
                var procName = instruction.Operand ?? "";
                var argCount = instruction.Argument;
                // All arguments are popped before the target is chosen, so every branch below sees
                // the same positional, named and supplied lists.
                var (evaluatedArgs, evaluatedNamedArgs, suppliedArgs) = ReadCallArguments(instruction, argCount);

                // Resolution order: a builtin unless the module defines a proc of that name,
                // "stat", ..() to a parent type's module proc, ..() to a built-in Move or Click,
                // .(), a module proc by name, one of src's procs, then null for an unmatched ".."
                // or ".", and an error for anything else.
                if (BuiltinProcs.IsBuiltin(procName) && !_procs.ContainsKey(procName)) { // a proc of the world's own comes first
                    // list or alist with named arguments builds an associative list: positional
                    // values become items, and each name is set as a text key. For example,
                    // list(1, a = 2) has item 1 and key "a" mapped to 2.
                    if ((procName.Equals("list", StringComparison.OrdinalIgnoreCase) || procName.Equals("alist", StringComparison.OrdinalIgnoreCase)) && evaluatedNamedArgs.Count > 0) {
                        var associativeList = CraftValue.FromList(evaluatedArgs.Select(ToCraftValue).ToList());
                        associativeList.IsAlist = procName.Equals("alist", StringComparison.OrdinalIgnoreCase);
                        foreach (var entry in evaluatedNamedArgs) {
                            associativeList.SetIndex(CraftValue.FromString(entry.Key), ToCraftValue(entry.Value));
                        }
                        _stack.Push(associativeList);
                    } else {
                    // A global proc's /proc/name path is run as a lambda by map, filter, reduce, sort and call().
                    var builtinArgs = evaluatedArgs.Select(a => ToCraftValue(a) is { Type: "text" } path && procName is "map" or "filter" or "reduce" or "sort" or "call"
                        && path.ToString() is ['/', 'p', 'r', 'o', 'c', '/', .. var pathProc] && _procs.ContainsKey(pathProc)
                        ? new CraftValue("/proc") { IsLambda = true, RawValue = (Func<IReadOnlyList<CraftValue>, CraftValue>)(args => { CallProc(pathProc, args.ToArray<object?>()); return ToCraftValue(_stack.Pop()); }) }
                        : ToCraftValue(a)).ToList();
                    // Named arguments are converted case-insensitively. In map(L, "/proc/double")
                    // with a module proc "double", the path has already been wrapped above as a
                    // lambda that runs CallProc("double") and pops its result.
                    var namedArgs = evaluatedNamedArgs.ToDictionary(
                        pair => pair.Key,
                        pair => ToCraftValue(pair.Value),
                        StringComparer.OrdinalIgnoreCase);
                    // sleep lets spawned threads and host calls run while this one waits
                    bool yieldLock = procName == "sleep" && Monitor.IsEntered(_hostCalls);
                    // The lock is released only when this thread holds it, and it is taken again
                    // in the finally block even if the builtin throws, so the caller resumes
                    // holding it.
                    if (yieldLock) Monitor.Exit(_hostCalls);
                    CraftValue builtinResult;
                    try { builtinResult = BuiltinProcs.Execute(procName, builtinArgs, namedArgs); }
                    finally { if (yieldLock) Monitor.Enter(_hostCalls); }
                    _stack.Push(builtinResult);
                    }
                } else if (procName == "stat") {
                    // stat() has no result
                    _stack.Push(_null);
                } else if (procName == ".." && locals.TryGetValue("__method_owner", out var owner) && locals.TryGetValue("__method_name", out var method)
                    && TryResolveProc(TypeRegistry.Get(ToString(owner))?.ParentPath ?? "", ToString(method), out var parentKey) && parentKey.Contains('/')) {
                    // ..() runs the parent type's proc on the same src; without arguments it gets this call's.
                    var frame = locals.Where(local => local.Key is "src" or "usr" or "__method_name").ToDictionary(local => local.Key, local => local.Value, StringComparer.Ordinal);
                    // The new owner is the type part of the resolved key, so a ..() inside the
                    // parent climbs one more level. From owner "/mob/player" with method "Login",
                    // the parent key "/mob/Login" gives owner "/mob". Contains('/') leaves out a
                    // global proc of the same name.
                    frame["__method_owner"] = parentKey[..parentKey.LastIndexOf('/')];
                    // ..() with no arguments passes on the caller's own args list, as both its
                    // positional and its supplied arguments.
                    if (argCount == 0 && locals.TryGetValue("args", out var callerArgs)) evaluatedArgs = suppliedArgs = ToCraftValue(callerArgs).ListItems.ToArray<object?>();
                    CallProc(parentKey, evaluatedArgs, evaluatedNamedArgs, suppliedArgs, frame);
                } else if (procName == ".." && locals.TryGetValue("src", out var mover) && mover is CraftValue moverObj && locals.TryGetValue("__method_name", out var moveName)
                    && (argCount == 0 && locals.TryGetValue("args", out var moveArgs) ? ToCraftValue(moveArgs).ListItems : evaluatedArgs.Select(ToCraftValue)).ToList() is var defaultArgs
                    && (BuiltinProcs.TryMovableMethod(moverObj, ToString(moveName), defaultArgs, out var moved, invokeDefault: true)
                        || ToString(moveName) is "Click" or "DblClick" && BuiltinProcs.TryClientMethod(moverObj, ToString(moveName), defaultArgs, out moved, invokeDefault: true))) {
                    // ..() from a Move() with no parent proc is the built-in Move, from a client's Click() the built-in Click, as from source
                    _stack.Push(moved);
                } else if (procName == "." && pc is var at && _procs.FirstOrDefault(entry => entry.Value.Start <= at && at < entry.Value.End) is { Key: { } currentProc }) {
                    // .() runs the current proc again on the same src; without arguments it gets this call's.
                    var frame = locals.Where(local => local.Key is "src" or "usr" or "__method_name" or "__method_owner").ToDictionary(local => local.Key, local => local.Value, StringComparer.Ordinal);
                    // The running proc is the first whose [Start, End) range holds pc. The frame
                    // keeps the current owner, so the rerun resolves ..() the same way.
                    if (argCount == 0 && locals.TryGetValue("args", out var ownArgs)) evaluatedArgs = suppliedArgs = ToCraftValue(ownArgs).ListItems.ToArray<object?>();
                    // Like ..(), an empty argument list reuses this call's args.
                    CallProc(currentProc, evaluatedArgs, evaluatedNamedArgs, suppliedArgs, frame);
                } else if (_procs.ContainsKey(procName)) {
                    // A plain module proc gets fresh locals. src is not copied in, so inside it
                    // src and usr come from the globals.
                    CallProc(procName, evaluatedArgs, evaluatedNamedArgs, suppliedArgs);
                } else if ((locals.TryGetValue("src", out var self) || _globals.TryGetValue("src", out self)) && self is CraftValue selfObj
                    && TryInvokeProc(selfObj.Type, procName, selfObj, ToCraftValue(_globals.GetValueOrDefault("usr")), evaluatedArgs.Select(ToCraftValue).ToList(), out var ownResult)) {
                    // One of src's own procs called without "src."
                    _stack.Push(ownResult);
                } else if (procName is ".." or ".") {
                    _stack.Push(_null);
                } else {
                    // This error can still be caught by a try in the running proc through
                    // RunBody's filter.
                    throw new RuntimeError($"'{procName}' is not a callable procedure.");
                }
                pc++;
                break;
            }

            case CraftIrOpCode.CallMethod: {
                var methodName = instruction.Operand ?? "";
                var argCount = instruction.Argument;
                var (evaluatedArgs, evaluatedNamedArgs, suppliedArgs) = ReadCallArguments(instruction, argCount);
                // The receiver was pushed before its arguments, so it is popped only after
                // ReadCallArguments has taken them.
                var receiver = _stack.Count > 0 ? _stack.Pop() : _null;

                if (receiver is CraftValue obj) {
                    var args = evaluatedArgs.Select(a => ToCraftValue(a)).ToList();
                    // Built-in intrinsics (list.Add/Insert, Database.Open/Execute, Team.AddMember)
                    // operate on the runtime value/world and are not ordinary IR procs.
                    // A proc of this module's own (a Move() override) runs ahead of the built-in of its name, as from source.
                    var method = obj.GetProc(methodName);
                    // A built-in intrinsic of the same name runs unless the method's owner type
                    // has a module proc of that name. A module Move() override therefore runs,
                    // while a list's Add reaches the intrinsic.
                    if (!(method?.OwnerType is { } own && _procs.ContainsKey(own + "/" + methodName))
                        && BuiltinProcs.TryInvokeObjectMethod(obj, methodName, args, out var intrinsicResult)) {
                        _stack.Push(intrinsicResult);
                        pc++;
                        break;
                    }
                    if (method != null) {
                        // Named arguments are checked against the method's declared parameters,
                        // case-insensitively, before any local is made.
                        var parameterNames = new HashSet<string>(method.Parameters.Select(parameter => parameter.Value), StringComparer.OrdinalIgnoreCase);
                        var unknownName = evaluatedNamedArgs.Keys.FirstOrDefault(name => !parameterNames.Contains(name));
                        if (unknownName != null) {
                            throw new CraftIrVmException($"Procedure '{methodName}' has no argument named '{unknownName}'.");
                        }
                        // The module proc key is the owner type plus the name: a method "Say"
                        // owned by "/mob" looks up "/mob/Say", or the object's own type when the
                        // method records no owner. The key must match _procs exactly, leading
                        // slash included.
                        var ownerType = !string.IsNullOrEmpty(method.OwnerType) ? method.OwnerType + "/" + methodName : obj.Type + "/" + methodName;
                        var methodLocals = new Dictionary<string, object>(StringComparer.Ordinal);
                        methodLocals["."] = _null;  // "." starts null; a method that ends without return hands it back
                        methodLocals["src"] = obj;
                        methodLocals["usr"] = _globals.TryGetValue("usr", out var usr) ? usr : _null;
                        methodLocals["__method_name"] = methodName;
                        methodLocals["__method_owner"] = method.OwnerType ?? obj.Type;
                        methodLocals["args"] = CraftValue.FromList(suppliedArgs.Select(ToCraftValue).ToList());
                        // A named value wins over position for its parameter. A parameter given no
                        // value becomes null but gets no param_N slot, so JumpIfArgumentBound does
                        // not jump and its default code runs.
                        int suppliedIndex = 0;
                        for (int i = 0; i < method.Parameters.Count; i++) {
                            var parameterName = method.Parameters[i].Value;
                            object? arg;
                            if (evaluatedNamedArgs.TryGetValue(parameterName, out var namedArg)) {
                                arg = namedArg;
                                methodLocals[$"param_{i}"] = arg;
                            } else if (suppliedIndex < evaluatedArgs.Length) {
                                arg = evaluatedArgs[suppliedIndex++];
                                methodLocals[$"param_{i}"] = arg;
                            } else {
                                arg = _null;
                            }
                            methodLocals[parameterName] = arg;
                        }

                        // A method known only to the TypeRegistry with no module proc under that
                        // key yields null, and its body does not run.
                        if (_procs.TryGetValue(ownerType, out var methodProc)) {
                            var returnPc = pc;
                            var methodStackDepth = _stack.Count;
                            // The caller's frame and pc are kept around the body, and pc is
                            // restored before CompleteCall leaves the method's single result.
                            _callStack.Push((locals, pc));
                            ExecuteBody(methodProc, methodLocals);
                            _callStack.Pop();
                            pc = returnPc;
                            CompleteCall(methodStackDepth, methodLocals);
                        } else {
                            _stack.Push(_null);
                        }
                    } else if (obj.Type != "null" && BuiltinProcs.IsBuiltin(methodName)) { // null.Add() is a runtime error
                        var builtinNamedArgs = evaluatedNamedArgs.ToDictionary(
                            pair => pair.Key,
                            pair => ToCraftValue(pair.Value),
                            StringComparer.OrdinalIgnoreCase);
                        // Builtins called as methods get only the arguments, without the receiver.
                        _stack.Push(BuiltinProcs.Execute(methodName, args, builtinNamedArgs));
                    } else {
                        throw new RuntimeError($"Procedure '{methodName}' not found on {obj.Type}.");
                    }
                } else {
                    throw new RuntimeError($"Procedure '{methodName}' not found on {ToCraftValue(receiver).Type}.");
                }
                pc++;
                break;
            }

            case CraftIrOpCode.New: {
                var typePath = instruction.Operand ?? "/datum";
                // A bare name with no slash that names a local, or a var of src, holding a type
                // path is replaced by that path. For example, T = /obj/sword followed by new T
                // makes /obj/sword.
                if (!typePath.Contains('/') && (locals.TryGetValue(typePath, out var heldType) ? heldType : SourceWithVar(locals, typePath)?.GetVar(typePath)) is { } typeValue) {
                    typePath = ToString(typeValue); // new T, where T is a var holding a type path, makes that type
                }
                // A negative argument count reads nothing.
                var (args, namedNewArgs, _) = ReadCallArguments(instruction, Math.Max(0, instruction.Argument));

                // The instance is made before the list check; for a list it is not used.
                var newVal = TypeRegistry.Instantiate(typePath, null, null);

                // list(...) may be constructed with either repeated arguments or a
                // single source list: new /list(existingList).
                if (typePath.TrimStart('/').Equals("list", StringComparison.OrdinalIgnoreCase)) {
                    // A single numeric argument gives that many null slots (new /list(3) gives
                    // three, and 2.7 truncates to 2). Any other arguments become the list's items.
                    _stack.Push(args is [var one] && ToCraftValue(one) is { Type: "num" } size // new /list(3): three empty slots
                        ? CraftValue.FromList(Enumerable.Range(0, (int)size.ToNumber()).Select(_ => CraftValue.Null()).ToList())
                        : CraftValue.FromList(args.Select(ToCraftValue).ToList()));
                    pc++;
                    break;
                }

                // Call the New proc if defined (before datum placement — mirrors DM semantics)
                var newProc = newVal.GetProc("New");
                // Database types try their native constructor first; when that succeeds, no New
                // proc runs. Otherwise New runs only when the object has a New proc and an
                // interpreter context exists. With named arguments the module's IR New is tried
                // first, and the interpreter's InvokeProcOnObject runs otherwise, blocking until
                // it completes.
                var ctorArgs = args.Select(ToCraftValue).ToList();
                // Database types first try their native constructor.
                if (!(TypeRegistry.IsSubtypeOf(newVal.Type, "/database") &&
                      BuiltinProcs.TryInvokeObjectMethod(newVal, "New", ctorArgs, out _)) &&
                    newProc != null &&
                    BuiltinProcs.CurrentContext?.Interpreter is { } interpreter) {
                    // Named arguments (new /datum/shape(h = 3)) bind by name in the module's New().
                    if (namedNewArgs.Count == 0 || !TryInvokeProc(newVal.Type, "New", newVal, ToCraftValue(_globals.GetValueOrDefault("usr")), ctorArgs, out _, namedNewArgs!))
                        interpreter.InvokeProcOnObject(newVal, "New", args.Select(ToCraftValue).ToList()).GetAwaiter().GetResult();
                }

                // Check if the type inherits from /atom — if so, set x/y/z before placement
                bool isAtomType = false;
                // Walks ParentPath upward through the TypeRegistry. The walk stops at /atom or at
                // the first type that is not registered.
                string? checkType = newVal.Type;
                while (checkType != null) {
                    if (checkType == "/atom") { isAtomType = true; break; }
                    var typeDef = TypeRegistry.Get(checkType);
                    if (typeDef == null) break;
                    checkType = typeDef.ParentPath;
                }

                if (isAtomType) {
                    // New has already run when the placement is applied. A new turf given a turf
                    // takes its place. Any other object given as the first argument becomes loc. A
                    // plain first value becomes x, and the second and third become y and z, so new
                    // /obj(3, 4, 1) sets x = 3, y = 4 and z = 1.
                    if (args.Length >= 1 && ToCraftValue(args[0]) is { Type: ['/', ..] } turf && TypeRegistry.IsSubtypeOf(newVal.Type, "/turf")
                        && TypeRegistry.IsSubtypeOf(turf.Type, "/turf")) { WorldRegistry.TakeTurfPlace(newVal, turf); } // new /turf/T(turf)
                    else if (args.Length >= 1 && ToCraftValue(args[0]) is { Type: ['/', ..] } location) { newVal.SetVar("loc", location); } // new /obj(loc)
                    else if (args.Length >= 1 && args[0] != null) { newVal.SetVar("x", ToCraftValue(args[0])); }
                    if (args.Length >= 2 && args[1] != null) { newVal.SetVar("y", ToCraftValue(args[1])); }
                    if (args.Length >= 3 && args[2] != null) { newVal.SetVar("z", ToCraftValue(args[2])); }
                }

                // Register runtime object if it's not a special builtin type
                // World, client, savefile etc. have their own IDs and are not objects in the world
                if (newVal.Type != "world" && newVal.Type != "client" &&
                    newVal.Type != "savefile" && newVal.Type != "matrix" && newVal.Type != "color" &&
                    newVal.Type != "icon"   && newVal.Type != "sound"    && newVal.Type != "image" &&
                    newVal.Type != "screen" &&
                    newVal.Type != "list" && newVal.Type != "null" && newVal.Type != "num" &&
                    newVal.Type != "text" && newVal.Type != "bool" && newVal.Type != "proc") {
                    // Registration is what makes an instance visible to for-in loops over the
                    // world and to "in" tests against an atom's contents.
                    WorldRegistry.Register(newVal);
                }

                _stack.Push(newVal);
                pc++;
                break;
            }

            case CraftIrOpCode.Cast: {
                var val = _stack.Count > 0 ? _stack.Pop() : _null;
                var targetType = instruction.Operand ?? "/datum";
                var craftVal = val is CraftValue cv ? cv : ToCraftValue(val);
                // The text, num and bool casts convert the value. Any other target returns the
                // value only when it is of that type or a descendant, and null otherwise.
                if (targetType == "num" || targetType == "/num") {
                    _stack.Push(CraftValue.FromNumber(craftVal.ToNumber()));
                } else if (targetType == "text" || targetType == "/text") {
                    _stack.Push(CraftValue.FromString(craftVal.ToString()));
                } else if (targetType == "bool" || targetType == "/bool") {
                    _stack.Push(CraftValue.FromBool(craftVal.IsTruthy()));
                } else if (CheckTypeHierarchy(craftVal, targetType)) {
                    // The original pushed value is returned, not its CraftValue conversion.
                    _stack.Push(val);
                } else {
                    _stack.Push(_null);
                }
                pc++;
                break;
            }

            case CraftIrOpCode.Concat: {
                var count = instruction.Argument;
                // The parts are popped into order and joined as text, and a raw string is pushed.
                // With a count of 0 or too few values, nothing is popped and nothing is pushed.
                if (count > 0 && _stack.Count >= count) {
                    var parts = new object[count];
                    for (int i = count - 1; i >= 0; i--) {
                        parts[i] = _stack.Pop();
                    }
                    _stack.Push(string.Concat(parts.Select(part => ToCraftValue(part).ToText())));
                }
                pc++;
                break;
            }

            case CraftIrOpCode.Pop:
                // Popping an empty stack does nothing.
                if (_stack.Count > 0) _stack.Pop();
                pc++;
                break;

            case CraftIrOpCode.Dup: // Dup [2] copies the top two (an indexed target's list and index)
                // With [.., list, index], the top two are copied in the same order: [.., list,
                // index, list, index]. One copy feeds the read and the other the later
                // AssignIndex.
                if (instruction.Argument == 2 && _stack.Count > 1) { var top = _stack.Pop(); var under = _stack.Peek(); _stack.Push(top); _stack.Push(under); _stack.Push(top); }
                else if (_stack.Count > 0) _stack.Push(_stack.Peek());
                pc++;
                break;

            case CraftIrOpCode.Return:
                // The return value, if any, stays on the stack for CompleteCall. At top level it
                // ends Run's statement loop, and in a type body it ends RunTypeBody.
                procEnded = true;
                pc++;
                break;

            // Structural markers do nothing when reached: Run and RunTypeBody step over proc and
            // type bodies themselves.
            case CraftIrOpCode.BeginProc:
            case CraftIrOpCode.EndProc:
            case CraftIrOpCode.BeginType:
            case CraftIrOpCode.EndType:
            case CraftIrOpCode.BeginBlock:
            case CraftIrOpCode.EndBlock:
                pc++;
                break;

            case CraftIrOpCode.Jump: {
                var labelName = instruction.Operand ?? "";
                // A label that cannot be found falls through to the next instruction.
                if (FindLabel(labelName) is var jumpTarget && jumpTarget >= 0) {
                    pc = jumpTarget;
                } else {
                    pc++;
                }
                break;
            }

            case CraftIrOpCode.JumpIfFalse: {
                // An empty stack counts as false, so the jump is taken.
                var cond = _stack.Count > 0 ? _stack.Pop() : false;
                if (!IsTruthy(cond)) {
                    var labelName = instruction.Operand ?? "";
                    if (FindLabel(labelName) is var jumpTarget && jumpTarget >= 0) {
                        pc = jumpTarget;
                    } else {
                        pc++;
                    }
                } else {
                    pc++;
                }
                break;
            }

            case CraftIrOpCode.Label:
                pc++;
                break;

            case CraftIrOpCode.Spawn: {
                // The delay is popped before the task starts. The task waits delaySeconds * 100
                // ms, so a delay of 2 waits 200 ms, and a delay of 0 or less runs without waiting.
                var delayVal = _stack.Count > 0 ? _stack.Pop() : 0;
                double delaySeconds = ToDouble(delayVal);

                // The operand is "start|end", and the body runs from the start label's position up
                // to the end label's position. A body that resolves to an empty or reversed range
                // is not run.
                var spawnTargets = (instruction.Operand ?? "|").Split('|', 2);
                int spawnStart = spawnTargets.Length > 0 ? FindLabel(spawnTargets[0]) : -1;
                int spawnEnd = spawnTargets.Length > 1 ? FindLabel(spawnTargets[1]) : -1;

                // The spawned body gets its own copy of the locals dictionary, so it does not see
                // the spawner's later reassignments of locals. Objects held in them are the same
                // objects.
                var spawnedLocals = new Dictionary<string, object>(locals, StringComparer.Ordinal);
                var threadTask = Task.Run(async () => {
                    try {
                        if (delaySeconds > 0) {
                            int delayMs = (int)(delaySeconds * 100);
                            if (delayMs > 0) await Task.Delay(delayMs);
                        }
                        // The body waits for _hostCalls, so it runs only after the current host
                        // call, Run, or a sleep that releases the lock.
                        if (spawnStart >= 0 && spawnEnd > spawnStart) {
                            lock (_hostCalls) {
                                ExecuteSpawnedRange(spawnStart, spawnEnd, spawnedLocals);
                            }
                        }
                    } catch {
                        // Thread exceptions are silently swallowed, matching DM behavior.
                    }
                });
                // Every task is recorded for DrainSpawnedTasks and handed to the host tracker.
                // Execution continues at the next instruction without waiting.
                lock (_spawnLock) {
                    _spawnedTasks.Add(threadTask);
                }
                SpawnTracker?.Invoke(threadTask);

                pc++;
                break;
            }

            case CraftIrOpCode.Delete: {
                // `del expr` deletes an instance and drops it from the resolution
                // registry; deleting a list clears the list in place (cross-vm shape).
                var deleteTarget = _stack.Count > 0 ? _stack.Pop() : _null;
                // Only CraftValues are deleted; raw numbers or text are popped and ignored.
                if (deleteTarget is CraftValue deleteValue) {
                    BuiltinProcs.Execute("del", new List<CraftValue> { deleteValue });
                }
                pc++;
                break;
            }

            case CraftIrOpCode.Switch:
                // The switch value is kept under its end label until the clauses' Case tests.
                locals["\0" + instruction.Operand] = _stack.Count > 0 ? _stack.Pop() : _null;
                pc++;
                break;

            case CraftIrOpCode.Case: {
                // The operand is "next|end": the last part finds the stored switch value, and the
                // first is where to go when no value of this clause matches.
                var caseLabels = (instruction.Operand ?? "|").Split('|', 2);
                locals.TryGetValue("\0" + caseLabels[^1], out var switchVal);
                bool matched = false;
                // Values are popped last to first. A "to" entry pops its high bound, then its low
                // one, and tests inclusively. For "case 1 to 5, 9" with switch value 3, 9 fails,
                // then 5 and 1 bound the range, and the clause matches.
                for (int i = instruction.Argument - 1; i >= 0; i--) {
                    if (instruction.ArgumentNames?[i] == "to") {
                        var high = ToCraftValue(_stack.Count > 0 ? _stack.Pop() : _null);
                        var low = ToCraftValue(_stack.Count > 0 ? _stack.Pop() : _null);
                        matched |= Rules.CompareValues(ToCraftValue(switchVal), low) >= 0 && Rules.CompareValues(ToCraftValue(switchVal), high) <= 0;
                    } else {
                        matched |= IsEqual(switchVal, _stack.Count > 0 ? _stack.Pop() : _null);
                    }
                }
                // A match falls into the clause body, and a miss jumps to the next clause's label.
                var nextClause = matched ? -1 : FindLabel(caseLabels[0]);
                pc = nextClause >= 0 ? nextClause : pc + 1;
                break;
            }

            case CraftIrOpCode.ForInBegin: {

                // The operand is "var|type|end"; a type filter and end label that are absent read
                // as "".
                var forParts = (instruction.Operand ?? "||").Split('|', 3);
                var varName = forParts[0];
                var typeFilter = forParts.Length > 1 ? forParts[1] : "";
                var endLabel = forParts.Length > 2 ? forParts[2] : "";

                var collection = _stack.Count > 0 ? _stack.Pop() : _null;
                List<CraftValue> items;
                // A list's items are copied, so adding or removing items during the loop does not
                // change what it visits.
                if (collection is CraftValue cv && cv.Type == "list") {
                    items = cv.ListItems.ToList();
                } else if (collection is CraftValue vector && TypeRegistry.IsSubtypeOf(vector.Type, "/vector")) {
                    // A vector yields its components by index 1 to len, with len 2 when unset.
                    int length = (int)(vector.GetVar("len")?.ToNumber() ?? 2);
                    items = Enumerable.Range(1, length).Select(index => vector.GetIndex(CraftValue.FromNumber(index))).ToList();
                } else if (collection is CraftValue worldValue && (worldValue.Type == "world" || worldValue.Type == "/world")) {
                    // Looping over the world asks the registry for objects of the filter type; the
                    // filter is applied again below.
                    items = WorldRegistry.GetAllOfType(typeFilter).ToList();
                } else if (collection is CraftValue objVal && objVal.Vars.ContainsKey("contents")) {
                    items = WorldRegistry.ContentsOf(objVal);
                } else {
                    items = new List<CraftValue>();
                }

                // Filter by type if specified
                if (!string.IsNullOrEmpty(typeFilter)) {
                    // A filter without a slash gets one: "obj" matches "/obj" and any type whose
                    // ParentPath chain reaches it, such as "/obj/sword". An item whose chain
                    // leaves the registry fails.
                    var expected = typeFilter.StartsWith('/') ? typeFilter : "/" + typeFilter;
                    items = items.Where(item => {
                        var t = item.Type;
                        while (!string.IsNullOrEmpty(t)) {
                            if (t == expected) return true;
                            t = TypeRegistry.Get(t)?.ParentPath;
                        }
                        return false;
                    }).ToList();
                }

                // An empty loop jumps straight to its end label and leaves no frame in locals.
                if (items.Count == 0) {
                    // Skip loop if no items
                    var endPc = FindLabel(endLabel);
                    pc = endPc >= 0 ? endPc : pc + 1;
                    break;
                }

                // Push frame and start first iteration
                var frame = new ForInFrame(varName, items);
                // The frame is keyed by the operand of the next instruction, the body label, which
                // ForInNext names too, so the instruction after ForInBegin must be that label.
                // Index starts at 0 with the first item already assigned.
                locals[ForInKey(_module.Instructions[pc + 1].Operand)] = frame;
                locals[varName] = frame.Items[0];
                pc++;
                break;
            }

            case CraftIrOpCode.ForInNext: {
                // With no frame for this loop, execution falls out of the loop.
                if (!(locals.TryGetValue(ForInKey(instruction.Operand), out var state) && state is ForInFrame frame)) { pc++; break; }
                // For items [a, b], ForInBegin sets the var to a. The first ForInNext moves to
                // index 1, sets b and jumps to the body. The second reaches index 2, removes the
                // frame and falls out.
                frame.Index++;
                if (frame.Index < frame.Items.Count) {
                    // More items - jump to body
                    locals[frame.Variable] = frame.Items[frame.Index];
                    var bodyLabel = instruction.Operand ?? "";
                    var bodyPc = FindLabel(bodyLabel);
                    pc = bodyPc >= 0 ? bodyPc : pc + 1;
                } else {
                    // No more items - pop frame
                    locals.Remove(ForInKey(instruction.Operand));
                    pc++;
                }
                break;
            }

            case CraftIrOpCode.ForInKeyValueBegin: {
                // The operand is "key|value|end", so the second part is the value variable and
                // there is no type filter here.
                var forParts = (instruction.Operand ?? "||").Split('|', 3);
                var keyVarName = forParts[0];
                var valueVarName = forParts.Length > 1 ? forParts[1] : "";
                var endLabel = forParts.Length > 2 ? forParts[2] : "";

                var collection = _stack.Count > 0 ? _stack.Pop() : _null;
                var items = new List<(CraftValue key, CraftValue value)>();

                // Associative entries are visited with their text keys. Only a list with none is
                // visited by position, so list("a", "b") gives (1, "a") and (2, "b").
                if (collection is CraftValue cv && cv.Type == "list") {
                    foreach (var entry in cv.ListAssociative) {
                        items.Add((CraftValue.FromString(entry.Key), entry.Value));
                    }

                    // A list that has any associative entry yields only those entries, not its
                    // plain items.
                    if (items.Count == 0) {
                        for (int i = 0; i < cv.ListItems.Count; i++) {
                            items.Add((CraftValue.FromNumber(i + 1), cv.ListItems[i]));
                        }
                    }
                } else if (collection is CraftValue vector && TypeRegistry.IsSubtypeOf(vector.Type, "/vector")) {
                    int length = (int)(vector.GetVar("len")?.ToNumber() ?? 2);
                    for (int i = 1; i <= length; i++) {
                        items.Add((CraftValue.FromNumber(i), vector.GetIndex(CraftValue.FromNumber(i))));
                    }
                } else if (collection is CraftValue worldValue && (worldValue.Type == "world" || worldValue.Type == "/world")) {
                    // Every registered object is visited, keyed by its 1-based position.
                    var worldItems = WorldRegistry.GetAll();
                    for (int i = 0; i < worldItems.Count; i++) {
                        items.Add((CraftValue.FromNumber(i + 1), worldItems[i]));
                    }
                } else if (collection is CraftValue objVal && objVal.Vars.ContainsKey("contents")) {
                    // The contents var's own list is read, not the registry's ContentsOf used by
                    // the single-variable loop.
                    var contents = objVal.GetVar("contents")?.ListItems;
                    if (contents != null) {
                        for (int i = 0; i < contents.Count; i++) {
                            items.Add((CraftValue.FromNumber(i + 1), contents[i]));
                        }
                    }
                }

                if (items.Count == 0) {
                    var endPc = FindLabel(endLabel);
                    pc = endPc >= 0 ? endPc : pc + 1;
                    break;
                }

                // The frame is stored under the body label, as for the single-variable loop, and
                // the first pair is assigned before entering the body.
                var frame = new ForInKeyValueFrame(keyVarName, valueVarName, items);
                locals[ForInKey(_module.Instructions[pc + 1].Operand)] = frame;
                locals[keyVarName] = frame.Items[0].key;
                locals[valueVarName] = frame.Items[0].value;
                pc++;
                break;
            }

            case CraftIrOpCode.ForInKeyValueNext: {
                if (!(locals.TryGetValue(ForInKey(instruction.Operand), out var state) && state is ForInKeyValueFrame frame)) { pc++; break; }
                frame.Index++;
                if (frame.Index < frame.Items.Count) {
                    var entry = frame.Items[frame.Index];
                    locals[frame.KeyVariable] = entry.key;
                    locals[frame.ValueVariable] = entry.value;
                    var bodyLabel = instruction.Operand ?? "";
                    var bodyPc = FindLabel(bodyLabel);
                    pc = bodyPc >= 0 ? bodyPc : pc + 1;
                } else {
                    locals.Remove(ForInKey(instruction.Operand));
                    pc++;
                }
                break;
            }

            case CraftIrOpCode.SetAttribute:
                // Argument 1 means the setting's value is on the stack; it is popped so the proc
                // does not hand it back as its result through CompleteCall.
                if (_stack.Count > 0 && instruction.Argument == 1) _stack.Pop(); // the setting's value, which the proc would otherwise return
                pc++;
                break;

            case CraftIrOpCode.Goto: {
                // Same as Jump: an unknown label falls through.
                var gotoLabel = instruction.Operand ?? "";
                var gotoPc = FindLabel(gotoLabel);
                if (gotoPc >= 0) {
                    pc = gotoPc;
                } else {
                    pc++;
                }
                break;
            }

            case CraftIrOpCode.TryBegin:
                // TryPc - 1 is this TryBegin's index, from which CatchThrow finds the matching
                // TryEnd. StackDepth lets the catch drop whatever a half-finished expression left,
                // and Locals ties the frame to this proc run.
                _tryStack.Push(new TryFrame {
                    TryPc = pc + 1,
                    CatchVar = instruction.Operand,
                    Locals = locals,
                    StackDepth = _stack.Count
                });
                pc++;
                break;

            case CraftIrOpCode.TryEnd: {
                // Remove the frame if the try body completed without a throw, and skip the catch block.
                if (_tryStack.Count > 0) _tryStack.Pop();
                // A try body that finishes normally pops its frame and jumps past the catch code
                // to the operand's label.
                var tryEnd = FindLabel(instruction.Operand ?? "");
                pc = tryEnd >= 0 ? tryEnd : pc + 1;
                break;
            }

            case CraftIrOpCode.CatchBegin:
                pc++;
                break;

            case CraftIrOpCode.CatchEnd:
                // End of catch body: continue normally.
                pc++;
                break;

            case CraftIrOpCode.Throw: {
                // An empty stack throws null.
                var thrown = _stack.Count > 0 ? _stack.Pop() : _null;
                // A try in this same proc run takes the throw directly. Otherwise the exception
                // carries the value out to RunBody, whose caller may catch it through its own
                // filter.
                if (CatchThrow(ToCraftValue(thrown), locals, ref pc)) break;
                // Not caught in this proc: propagate as host exception to the caller that entered the try
                throw new DmThrowException(ToCraftValue(thrown));
            }

            default:
                pc++;
                break;
        }
    }

    // Enters the catch block of the innermost try if this proc run (locals) entered it.
    private bool CatchThrow(CraftValue thrown, Dictionary<string, object> locals, ref int pc) {
        // Only the innermost frame is considered, and only when this proc run entered it. A try in
        // a caller is found once the callee's RunBody has dropped its frames and rethrown.
        if (_tryStack.Count == 0 || !ReferenceEquals(_tryStack.Peek().Locals, locals)) return false;
        // The frame is removed before the catch code runs, so a throw inside the catch goes to an
        // enclosing try.
        var frame = _tryStack.Pop();
        while (_stack.Count > frame.StackDepth) _stack.Pop();
        // The thrown value is bound to the catch variable as a local; a try without a catch
        // variable keeps only the jump.
        if (!string.IsNullOrEmpty(frame.CatchVar)) {
            locals[frame.CatchVar!] = thrown;
        }
        // Jump to the matching CatchBegin (or past TryEnd)
        int catchEndPc = FindCatchEnd(frame.TryPc - 1);
        // Execution resumes right after the matching TryEnd, which is where the catch code begins.
        // Without a matching TryEnd the throw is reported as uncaught.
        if (catchEndPc >= 0) pc = catchEndPc;
        return catchEndPc >= 0;
    }

    /// <summary>
    /// Only frames on top that belong to this run are removed; an enclosing run's frames below them
    /// stay.
    /// </summary>
    private void DropTryFrames(Dictionary<string, object> locals) {
        while (_tryStack.Count > 0 && ReferenceEquals(_tryStack.Peek().Locals, locals)) _tryStack.Pop();
    }

    private int FindCatchEnd(int tryBeginPc) {
        // depth counts nested tries between the TryBegin and its own TryEnd. With TryBegin at 10,
        // TryBegin at 12, TryEnd at 15 and TryEnd at 20, the result is 21.
        int depth = 0;
        for (int i = tryBeginPc + 1; i < _module.Instructions.Count; i++) {
            var op = _module.Instructions[i].OpCode;
            if (op == CraftIrOpCode.TryBegin) { depth++; continue; }
            if (op == CraftIrOpCode.TryEnd) {
                if (depth == 0) return i + 1; // skip TryEnd, execution resumes after
                depth--;
                continue;
            }
        }
        return -1;
    }

    private int FindContinueTarget(int pc, CraftIrProc proc) {
        // The search starts at pc and does not stop at the proc's End, so it returns the first
        // Label at or after pc anywhere later in the list.
        for (int i = pc; i < _module.Instructions.Count; i++) {
            var instr = _module.Instructions[i];
            if (instr.OpCode == CraftIrOpCode.JumpIfFalse || instr.OpCode == CraftIrOpCode.Jump) {
                continue;
            }
            if (instr.OpCode == CraftIrOpCode.Label) {
                return i;
            }
        }
        // With no label ahead, execution moves to the next instruction.
        return pc + 1;
    }

    private int FindLabel(string label) {
        // Label-map hits are already one past the Label instruction, and jump targets are used as
        // given.
        if (_labelMap.TryGetValue(label, out int offset)) {
            return offset;
        }

        // Look for the label in procedures
        if (label.StartsWith("while_") || label.StartsWith("for_") || label.StartsWith("if_") ||
            label.StartsWith("ternary_") || label.StartsWith("coalesce_") || label.StartsWith("do_")) {
            // A label that is not in the map but starts with a listed prefix is matched by its
            // last "_" segment against proc names. "while_7" returns the Start of the first proc
            // whose name ends in "_7", in dictionary order.
            var parts = label.Split('_');
            var id = parts.Last();
            foreach (var proc in _procs) {
                if (proc.Key.EndsWith("_" + id, StringComparison.Ordinal)) {
                    return proc.Value.Start;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Comparison, equality and list rules come from the interpreter of the current builtin
    /// context. A new Interpreter is made on each access when there is no context.
    /// </summary>
    private static Interpreter Rules => BuiltinProcs.CurrentContext?.Interpreter ?? new Interpreter();

    private object EvaluateBinary(string? op, object left, object right) {
        // Two lists under "&", "|" or "^" give their intersection, union or symmetric difference
        // instead of bitwise results.
        if (op is "&" or "|" or "^" && left is CraftValue { Type: "list" } leftList && right is CraftValue { Type: "list" } rightList) {
            // Intersection, union and symmetric difference, by the Interpreter's rule.
            return op == "&" ? Rules.IntersectLists(leftList, rightList) : op == "|" ? Rules.UnionLists(leftList, rightList) : Rules.SymmetricDifferenceLists(leftList, rightList);
        }

        // The final flag tells the list rule whether the plain operator or its compound form was
        // used.
        if (op is "+" or "+=" && left is CraftValue { Type: "list" } augend) {
            // Adding to a list (its keys too), by the Interpreter's rule.
            return Rules.AddToList(augend, ToCraftValue(right), op == "+");
        }

        if (op is "-" or "-=" && left is CraftValue { Type: "list" } minuend) {
            // Removal from a list, by the Interpreter's rule.
            return Rules.SubtractFromList(minuend, ToCraftValue(right), op == "-");
        }

        // Compound operators are reduced to their base operator by dropping the trailing "=".
        // "%%=" becomes "%%" and "+=" becomes "+", and the value is then computed like the plain
        // form.
        if (op is "+=" or "-=" or "*=" or "/=" or "%=" or "%%=") {
            // Lists under "+=" and "-=" were handled above, so this reduction applies to the other
            // operand types.
            var arithmeticOperator = op[..^1];
            if (left is CraftValue leftVector
                && TypeRegistry.IsSubtypeOf(leftVector.Type, "/vector")
                && EvaluateVectorBinary(arithmeticOperator, leftVector, right) is CraftValue vectorResult
                && TypeRegistry.IsSubtypeOf(vectorResult.Type, "/vector")) {
                // Match DM: vector `+=` mutates the destination rather than rebinding
                // the variable to a third vector.
                leftVector.SetVar("x", vectorResult.GetVar("x") ?? CraftValue.FromNumber(0));
                leftVector.SetVar("y", vectorResult.GetVar("y") ?? CraftValue.FromNumber(0));
                leftVector.SetVar("z", vectorResult.GetVar("z") ?? CraftValue.FromNumber(0));
                leftVector.SetVar("len", vectorResult.GetVar("len") ?? CraftValue.FromNumber(2));
                return leftVector;
            }
            op = arithmeticOperator;
        } else if (op is "||=" or "&&=") {
            // Returns the value that decides the result, as && and || do. For "||=" a truthy left
            // is kept, and otherwise right is used; for "&&=" a falsy left is kept, and otherwise
            // right is used.
            return IsTruthy(left) == (op == "||=") ? left : right; // as && and ||, the deciding value
        } else if (op is "|=" or "&=" or "^=" or "<<=" or ">>=" or "**=") {
            op = op[..^1];
        }

        // Arithmetic with a vector on the left goes to the vector rules, with the right side
        // converted first.
        if ((op == "+" || op == "-" || op == "*" || op == "/" || op == "%" || op == "%%")
            && left is CraftValue vectorLeft
            && TypeRegistry.IsSubtypeOf(vectorLeft.Type, "/vector")) {
            return EvaluateVectorBinary(op, vectorLeft, right);
        }
        // A non-null result means the matrix or vector rule took the operation; null falls through
        // to plain arithmetic.
        if (left is CraftValue matrixLeft && BuiltinProcs.MatrixOrVectorArithmetic(op, matrixLeft, ToCraftValue(right)) is CraftValue matrixResult) {
            return matrixResult;
        }

        switch (op) {
            case "+": return Add(left, right);
            case "-": return CraftValue.FromNumber(ToDouble(left) - ToDouble(right));
            case "*": return CraftValue.FromNumber(ToDouble(left) * ToDouble(right));
            // Division by zero gives null instead of an infinity.
            case "/": return ToDouble(right) != 0 ? CraftValue.FromNumber(ToDouble(left) / ToDouble(right)) : _null;
            case "%": return CraftValue.FromNumber(ToDouble(left) % ToDouble(right));
            // "%" keeps the sign of the left operand, as C# does; "%%" uses the interpreter's
            // MathMod rule.
            case "%%": return CraftValue.FromNumber(Rules.MathMod(ToDouble(left), ToDouble(right)));
            case "**": return CraftValue.FromNumber(Math.Pow(ToDouble(left), ToDouble(right)));
            case "==": return IsEqual(left, right);
            case "!=": return !IsEqual(left, right);
            case "<>": return !IsEqual(left, right);  // DM uses <> as != synonym
            // For a list, the left value matches an item or, as text, one of its associative keys.
            // For an object, it is looked for in the registry's contents of that object, and
            // anything else gives false.
            case "in": return right is CraftValue { Type: "list" } inList
                ? inList.ListItems.Any(item => IsEqual(left, item)) || inList.ListAssociative.ContainsKey(ToString(left))
                : right is CraftValue { Type: ['/', ..] } holder && WorldRegistry.ContentsOf(holder).Any(item => IsEqual(left, item)); // X in an atom: in its contents
            // Text compares as text, by the Interpreter's rule; ~= ~! <=> as it reads them.
            case "<": return Rules.CompareValues(ToCraftValue(left), ToCraftValue(right)) < 0;
            case ">": return Rules.CompareValues(ToCraftValue(left), ToCraftValue(right)) > 0;
            case "<=": return Rules.CompareValues(ToCraftValue(left), ToCraftValue(right)) <= 0;
            case ">=": return Rules.CompareValues(ToCraftValue(left), ToCraftValue(right)) >= 0;
            case "<=>": return CraftValue.FromNumber(Rules.CompareValues(ToCraftValue(left), ToCraftValue(right)));
            case "~=": return Rules.ApproxEqual(ToCraftValue(left), ToCraftValue(right));
            case "~!": return !Rules.ApproxEqual(ToCraftValue(left), ToCraftValue(right));
            // Bitwise operators truncate both sides to whole numbers first, so 5.9 & 3 is 5 & 3 =
            // 1.
            case "&": return CraftValue.FromNumber((long)ToDouble(left) & (long)ToDouble(right));
            case "&&": return IsTruthy(left) && IsTruthy(right);  // Both sides always evaluated for RHS side effects
            case "||":
                // A list on the left is always truthy, so only the item count decides. An empty
                // list gives the right value, while a non-empty one is returned as it is.
                if (left is CraftValue emptyList && emptyList.Type == "list") {
                    // An empty left list becomes right; a non-empty left list is
                    // returned unchanged.
                    return emptyList.ListItems.Count > 0 ? emptyList : ToCraftValue(right);
                }
                return IsTruthy(left) || IsTruthy(right);  // Both sides always evaluated for RHS side effects
            case "^^": return IsTruthy(left) != IsTruthy(right);
            case "|": return CraftValue.FromNumber((long)ToDouble(left) | (long)ToDouble(right));
            case "^": return CraftValue.FromNumber((long)ToDouble(left) ^ (long)ToDouble(right));
            case "<<":
                // Text sent to a list goes to each item that is a client or has a client var of
                // type /client, and the list itself is returned.
                if (left is CraftValue lstVal && lstVal.Type == "list") { // view() << "text": sent to each client and each mob a client plays
                    foreach (var item in lstVal.ListItems.ToList())
                        if (TypeRegistry.IsSubtypeOf(item.Type, "/client") || TypeRegistry.IsSubtypeOf(item.GetVar("client")?.Type ?? "", "/client"))
                            EvaluateBinary("<<", item, right);
                    return lstVal;
                }
                // A file or savefile that accepts the value is written to, and the expression's
                // value is the file.
                if (left is CraftValue fileVal && BuiltinProcs.TryStoreOutput(fileVal, null, ToCraftValue(right))) {
                    return left;
                }
                // Handle output redirection: left << right
                if (left is CraftValue mobVal && (mobVal.Type == "world" || mobVal.Type.StartsWith("/"))) {
                    OutputText(ToString(right));
                    TargetOutputCallback?.Invoke(mobVal, ToString(right));
                    return left;
                }
                // With plain numbers, "<<" is a left shift: 1 << 3 = 8.
                return CraftValue.FromNumber((long)ToDouble(left) << (int)ToDouble(right));
            case ">>":
                // Handle user input redirection: target >> prompt_text
                if (left is CraftValue inputTarget && (inputTarget.Type == "world" || inputTarget.Type.StartsWith("/") || inputTarget.Type == "usr" || inputTarget.Type == "src")) {
                    return PromptUser(ToString(right));
                }
                return CraftValue.FromNumber((long)ToDouble(left) >> (int)ToDouble(right));
            case "to":
                // Range semantics are consumed by for loops; `to` remains a containment
                // relationship elsewhere.
                return CheckTypeHierarchy(ToCraftValue(left), ToString(right));
            case "??":
                // Truthiness decides, so 0 and "" fall through to the right value as null does.
                return IsTruthy(left) ? left : right;
            default: return _null;
        }
    }

    private object EvaluateVectorBinary(string op, CraftValue left, object right) => BuiltinProcs.EvaluateVectorBinary(op, left, ToCraftValue(right));

    /// <summary>
    /// Lists are joined into a new list, and neither operand is changed: list(1) + 2 is list(1, 2).
    /// </summary>
    private object Add(object a, object b) {
        var left = ToCraftValue(a);
        var right = ToCraftValue(b);
        // A non-list operand is added as a single item.
        if (left.Type == "list" || right.Type == "list") {
            var combined = CraftValue.FromList();
            if (left.Type == "list") combined.ListItems.AddRange(left.ListItems);
            else combined.ListItems.Add(left);
            if (right.Type == "list") combined.ListItems.AddRange(right.ListItems);
            else combined.ListItems.Add(right);
            return combined;
        }
        bool leftScalar = left.Type is "num" or "bool" or "null";
        bool rightScalar = right.Type is "num" or "bool" or "null";
        // When text is involved, the result is a sum only if one side is a num, bool or null and
        // both sides parse as numbers. "2" + 3 is 5, while "2" + "3" is "23" because neither side
        // is scalar, and "a" + 1 is concatenated as text.
        if (left.Type == "text" || right.Type == "text") {
            bool leftNumeric = leftScalar || (left.Type == "text" && double.TryParse(left.RawValue as string, out _));
            bool rightNumeric = rightScalar || (right.Type == "text" && double.TryParse(right.RawValue as string, out _));
            if ((leftScalar || rightScalar) && leftNumeric && rightNumeric) {
                return CraftValue.FromNumber(left.ToNumber() + right.ToNumber());
            }
            return CraftValue.FromString(left.ToString() + right.ToString());
        }
        return CraftValue.FromNumber(left.ToNumber() + right.ToNumber());
    }

    private string ToString(object? obj) {
        return ToCraftValue(obj).ToString();
    }

    /// <summary>
    /// Numeric text is parsed with the invariant culture. Unparseable text and unknown objects
    /// count as 0.
    /// </summary>
    private double ToDouble(object? obj) {
        return obj switch {
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            bool b => b ? 1 : 0,
            CraftValue cv => cv.ToNumber(),
            string s when double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
            _ => 0
        };
    }

    private bool IsTruthy(object? obj) {
        // Any list CraftValue is true, even an empty one. Raw values follow .NET meanings: 0.0,
        // false, "" and null are false.
        if (obj is CraftValue cv) return cv.Type == "list" || cv.IsTruthy();
        if (obj is bool b) return b;
        if (obj is double d) return d != 0;
        if (obj is string s) return !string.IsNullOrEmpty(s);
        return obj != null;
    }

    // By the Interpreter's rule: a comparison's true/false is 1/0, and null is not "".
    private bool IsEqual(object? a, object? b) => Rules.IsEqual(ToCraftValue(a), ToCraftValue(b));

    /// <summary>
    /// Matches the exact type or any ancestor on the ParentPath chain. The walk ends at the first
    /// type that is not in the TypeRegistry.
    /// </summary>
    private static bool CheckTypeHierarchy(CraftValue value, string targetPath) {
        if (value.Type == targetPath) return true;
        var current = value.Type;
        while (current != null) {
            var typeDef = TypeRegistry.Get(current);
            if (typeDef == null) break;
            if (typeDef.ParentPath == targetPath) return true;
            current = typeDef.ParentPath;
        }
        return false;
    }

    /// <summary>
    /// Any other .NET value becomes text of its ToString, so a value of an unexpected type is not
    /// lost.
    /// </summary>
    private static CraftValue ToCraftValue(object? obj) {
        return obj switch {
            CraftValue cv => cv,
            double d => CraftValue.FromNumber(d),
            float f => CraftValue.FromNumber(f),
            long l => CraftValue.FromNumber(l),
            int i => CraftValue.FromNumber(i),
            string s => CraftValue.FromString(s),
            bool b => CraftValue.FromBool(b),
            null => CraftValue.Null(),
            _ => CraftValue.FromString(obj.ToString() ?? "")
        };
    }

    /// <summary>
    /// Text goes both into the buffer read by Output and OutputLines and to the host callback. A
    /// targeted send reports its target separately in EvaluateBinary.
    /// </summary>
    private void OutputText(string text) {
        _output.AppendLine(text);
        OutputCallback?.Invoke(text);
    }

    /// <summary>
    /// Index 0 means the first item has already been assigned by ForInBegin, and each ForInNext
    /// moves it forward by one.
    /// </summary>
    private sealed class ForInFrame {
        public string Variable { get; }
        public List<CraftValue> Items { get; }
        public int Index { get; set; }
        public ForInFrame(string variable, List<CraftValue> items) {
            Variable = variable;
            Items = items;
        }
    }

    private sealed class ForInKeyValueFrame {
        public string KeyVariable { get; }
        public string ValueVariable { get; }
        public List<(CraftValue key, CraftValue value)> Items { get; }
        public int Index { get; set; }
        public ForInKeyValueFrame(string keyVariable, string valueVariable, List<(CraftValue key, CraftValue value)> items) {
            KeyVariable = keyVariable;
            ValueVariable = valueVariable;
            Items = items;
        }
    }

    /// <summary>
    /// With no input callback the response is "", not null.
    /// </summary>
    private string PromptUser(string prompt) {
        // Call the input callback to show a modal dialog and return the user's response
        return InputCallback?.Invoke(prompt, "Input", "") ?? "";
    }

    /// <summary>
    /// Runs [start, end) with the spawn's copied locals. It has no try handling and pushes no
    /// _callStack frame, so an uncaught throw ends the task and is swallowed by the task's catch,
    /// and a Return ends the spawned body early.
    /// </summary>
    private void ExecuteSpawnedRange(int start, int end, Dictionary<string, object> locals) {
        int pc = start;
        bool procEnded = false;
        while (pc < end && !procEnded) {
            if (pc >= _module.Instructions.Count) break;
            var instr = _module.Instructions[pc];
            ReportLine(instr, locals);
            ExecuteInstruction(instr, locals, ref pc, ref procEnded);
        }
    }

    /// <summary>
    /// The five-second deadline covers the whole drain, not each pass. Tasks spawned while waiting
    /// are picked up on the next pass, and tasks still running after the deadline are left running.
    /// </summary>
    private void DrainSpawnedTasks() {
        // Keep draining until all currently available tasks finish, with a guard
        // so a detached infinite loop cannot freeze the IDE.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (true) {
            Task[] activeTasks;
            lock (_spawnLock) {
                activeTasks = _spawnedTasks.Where(t => !t.IsCompleted).ToArray();
            }
            // The loop ends when no recorded task is still running or when time is up.
            if (activeTasks.Length == 0 || DateTime.UtcNow >= deadline) break;

            try {
                // Waits for all current tasks or the remaining time, whichever comes first. Their
                // exceptions are not rethrown here.
                var timeout = Task.Delay((int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds));
                Task.WhenAny(Task.WhenAll(activeTasks), timeout).GetAwaiter().GetResult();
            } catch {
                // Spawned task exceptions are swallowed, matching DM spawn semantics.
            }
        }
    }
}
