/*
 * Interprets a parsed world program and hosts a loaded IR module. Compile and LoadFromDmb turn
 * source into statements (preprocess, lex, validate, parse, analyse) or install an IR VM. Execute
 * then runs either the VM or the top-level statements, waits up to five seconds for spawned tasks,
 * calls world/New() and logs a local guest in. Statements are visited asynchronously and
 * expressions synchronously. Every proc call builds a fresh Environment chained to the global one
 * and binds src, usr, ., args and the __method_* names. The current environment and proc live in
 * AsyncLocal slots, so spawned tasks and walks keep their own scope.
 */
using System.Text;

namespace codelanguage
{
    /// <summary>
    /// Serves both visitor interfaces. Statements return Task&lt;ExecResult&gt; and may await,
    /// while expressions return object synchronously. Any proc called from inside an expression is
    /// therefore run to completion with GetAwaiter().GetResult() before the expression goes on.
    /// </summary>
    public class Interpreter : IStmtVisitor<Task<ExecResult>>, IExprVisitor<object>
    {
        /// <summary>
        /// True once there is something Execute may run. Set by a successful Compile or
        /// LoadFromDmb, by LoadIrModule and by Execute(List&lt;Stmt&gt;); cleared when a compile or
        /// load fails its checks.
        /// </summary>
        private bool _hasCompiledCode;
        /// <summary>
        /// The loaded IR module and its VM. Compile and a source-only load set both back to null,
        /// so a later Execute takes the tree-walking path.
        /// </summary>
        private CraftIrModule? _irModule;
        private CraftIrVm? _irVm;
        /// <summary>
        /// Selects the IR path in Execute and lets InvokeProcOnObject hand procs to the VM. True
        /// only between LoadIrModule and the next successful Compile or source load.
        /// </summary>
        private bool _hasIrCode;
        /// <summary>
        /// Top-level statements of the last parse, run in order by Execute. Prepare also compares
        /// this list by reference to decide whether a recompile is needed.
        /// </summary>
        private List<Stmt> _statements = new List<Stmt>();
        /// <summary>
        /// Root of every environment chain: proc, method and lambda environments are created over
        /// it, and global/static vars are defined on it from any scope.
        /// </summary>
        private readonly Environment _globalEnv = new Environment();
        /// <summary>
        /// Holds the current scope per async flow, so a spawned task or walk that sets it does not
        /// change the scope its parent sees. An unset slot reads as the global environment.
        /// </summary>
        private readonly AsyncLocal<Environment?> _currentEnvSlot = new AsyncLocal<Environment?>();
        /// <summary>
        /// The proc whose body is running in this async flow. Read by the . call, by set statements
        /// inside verbs, and by ExecuteBlock to recognise a proc call for the debugger.
        /// </summary>
        private readonly AsyncLocal<ProcStmt?> _currentProcSlot = new AsyncLocal<ProcStmt?>();
        internal BuiltinProcsContext RuntimeContext { get; private set; } = new BuiltinProcsContext();
        /// <summary>
        /// Tasks started by spawn, spawn(-1) tails and the IR VM. Every add and the drain's
        /// snapshot take _spawnLock; DrainSpawnedTasks polls the list after the program body.
        /// </summary>
        private readonly List<Task> _spawnedTasks = new List<Task>();
        private readonly object _spawnLock = new object();
        /// <summary>
        /// Maps each walking atom to the token object of its current walk, keyed by reference
        /// identity, so two equal-looking atoms never share an entry. Replacing the token is what
        /// ends an older walk's loop.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<CraftValue, object> _walks = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Stat panels filled by stat(panel, name, value) with three or more arguments: panel name
        /// to its rows in call order, guarded by _statPanelsLock.
        /// </summary>
        private readonly Dictionary<string, List<(string Name, CraftValue Value)>> _statPanels = new Dictionary<string, List<(string Name, CraftValue Value)>>();
        private readonly object _statPanelsLock = new object();
        /// <summary>
        /// HTML last set for each mob id by SetBrowseWindow, guarded by _browseWindowsLock together
        /// with the href lists that call creates.
        /// </summary>
        private readonly Dictionary<string, string> _browseWindows = new Dictionary<string, string>();
        private readonly object _browseWindowsLock = new object();
        private readonly Dictionary<string, Dictionary<string, CraftValue>> _topicHrefLists = new Dictionary<string, Dictionary<string, CraftValue>>();
        /// <summary>
        /// Topic procs keyed by the owner type path VisitProcStmt registers them under; InvokeTopic
        /// looks a proc up here by the id it is given.
        /// </summary>
        private readonly Dictionary<string, ProcStmt> _topicProcs = new Dictionary<string, ProcStmt>();

        /// <summary>
        /// Names Execute copies from the global environment into the IR VM before it runs; each
        /// name here is defined by InitializeBuiltins.
        /// </summary>
        private static readonly string[] IrKeyAndDirectionGlobals =
        {
            "KEY_0", "KEY_1", "KEY_ENTER", "KEY_ESCAPE", "KEY_SPACE",
            "NORTH", "SOUTH", "EAST", "WEST", "NORTHEAST", "NORTHWEST", "SOUTHEAST", "SOUTHWEST"
        };

        /// <summary>
        /// Short direction aliases, copied into the VM one by one inside a try, so a failure for
        /// any of them skips that name and the rest are still copied.
        /// </summary>
        private static readonly string[] IrOptionalDirectionGlobals = { "NE", "NW", "SE", "SW" };

        /// <summary>
        /// Numeric and string constants the VM also receives from the global environment; each one
        /// is defined in InitializeBuiltins.
        /// </summary>
        private static readonly string[] IrConstantGlobals =
        {
            "ICON_ADD", "ICON_SUBTRACT", "ICON_MULTIPLY", "ICON_OVERLAY", "ICON_AND", "ICON_OR", "ICON_UNDERLAY",
            "COLORSPACE_RGB", "COLORSPACE_HSL", "COLORSPACE_HSLA", "COLORSPACE_HSV", "COLORSPACE_HCY",
            "UNIFORM_RAND", "NORMAL_RAND", "LINEAR_RAND", "SQUARE_RAND",
            "MATRIX_SCALE", "MATRIX_ROTATE", "MATRIX_TRANSLATE",
            "LEGACY_MOVEMENT_MODE", "TILE_MOVEMENT_MODE", "PIXEL_MOVEMENT_MODE", "TILE_MOVER",
            "TOPDOWN_MAP", "ISOMETRIC_MAP", "SIDE_MAP", "TILED_ICON_MAP"
        };

        /// <summary>
        /// Raised by RequestReboot with a reason text; the subscriber decides what a reboot does.
        /// </summary>
        public event Action<string>? RebootRequested;

        /// <summary>
        /// A null reason is passed on as an empty string, so handlers get a non-null text.
        /// </summary>
        public void RequestReboot(string reason = "") => RebootRequested?.Invoke(reason ?? string.Empty);

        public List<Stmt> Statements => _statements;

        /// <summary>
        /// Reads fall back to the global environment when this flow has not set a scope. Blocks,
        /// loops and proc calls set it and put the previous one back afterwards.
        /// </summary>
        private Environment _currentEnv
        {
            get => _currentEnvSlot.Value ?? _globalEnv;
            set => _currentEnvSlot.Value = value;
        }

        private ProcStmt? _currentProc
        {
            get => _currentProcSlot.Value;
            set => _currentProcSlot.Value = value;
        }

        /// <summary>
        /// Receives each line of program output. During Execute it is wrapped, so the same text is
        /// also collected into Execute's returned string.
        /// </summary>
        public Action<string>? OutputCallback { get; set; }
        /// <summary>Text sent with world, mob or client &lt;&lt; text, with its target (besides OutputCallback): a host sends it to the players it reaches.</summary>
        public Action<CraftValue, string>? TargetOutputCallback { get; set; }
        /// <summary>
        /// Asked for text input with message, title and default text, and returns the answer.
        /// Builtins, the IR VM and the &gt;&gt; prompt all go through it.
        /// </summary>
        public Func<string, string, string, string>? InputCallback { get; set; }

        /// <summary>
        /// Asked to show an alert with a message, a title and three button labels; whatever text it
        /// returns goes back to the builtin.
        /// </summary>
        public Func<string, string, string, string, string, string>? AlertCallback { get; set; }
        public bool HasCompiledCode => _hasCompiledCode;

        /// <summary>Execute logs the local player ("Guest") in after world/New(); false for a server with no one at it.</summary>
        public bool LocalPlayer { get; set; } = true;

        /// <summary>
        /// Builds the world, client, usr and constants before any program is compiled, so Globals
        /// and GetWorld are usable at once, and installs the replication service.
        /// </summary>
        public Interpreter()
        {
            _currentEnv = _globalEnv;
            InitializeBuiltins();
            ReplicationService.Initialize(new ObjectReplicator(null, null));
        }

        /// <summary>
        /// Runs a lambda value synchronously. IR lambdas are plain delegates and are called
        /// directly. Otherwise parameters are bound by position in a new scope over the captured
        /// (or global) environment, with missing ones null and extra arguments ignored. E.g. a
        /// lambda (a, b) called with [7] binds a=7, b=null. The result is the block's return value,
        /// a ReturnException's value, or null.
        /// </summary>
        internal CraftValue ExecuteLambdaForVm(CraftValue lambda, IReadOnlyList<CraftValue> args, Environment? captured = null)
        {
            if (lambda.RawValue is Func<IReadOnlyList<CraftValue>, CraftValue> irLambda)
                return irLambda(args); // a lambda of a loaded IR module (CraftIrVm)
            var env = new Environment(captured ?? _globalEnv, null);
            for (int i = 0; i < lambda.LambdaParameters.Count; i++)
                env.Define(lambda.LambdaParameters[i], i < args.Count ? args[i] : CraftValue.Null());
            try
            {
                var result = ExecuteBlock(lambda.LambdaBody, env).GetAwaiter().GetResult();
                return result.ReturnValue ?? CraftValue.Null();
            }
            catch (ReturnException ex)
            {
                return ex.Value;
            }
        }

        /// <summary>
        /// Calls a proc value for builtins (ProcInvoker) and for call(/proc/name). A lambda runs in
        /// its captured scope. A ProcStmt gets a fresh scope over the globals that carries the
        /// caller's src and usr and binds parameters by position.
        /// </summary>
        internal CraftValue InvokeProcValue(CraftValue callable, IReadOnlyList<CraftValue> args)
        {
            if (callable.IsLambda)
                return ExecuteLambdaForVm(callable, args, callable.LambdaEnv);

            if (callable.RawValue is not ProcStmt proc)
                throw new RuntimeError("Replacement callback is not a callable proc value.");

            var env = new Environment(_globalEnv, null);
            if (_currentEnv.Has("src")) env.Define("src", _currentEnv.Get("src"));
            if (_currentEnv.Has("usr")) env.Define("usr", _currentEnv.Get("usr"));
            env.Define(".", CraftValue.Null());
            for (int i = 0; i < proc.Parameters.Count; i++)
            {
                var value = i < args.Count ? args[i] : CraftValue.Null();
                // Defaults are evaluated here, before the scope switch below, so a default
                // expression sees the caller's scope rather than the new one. They apply only to
                // positions past the supplied arguments.
                if (i >= args.Count && i < proc.ParameterDefaults.Count && proc.ParameterDefaults[i] != null)
                    value = ToCraftValue(Evaluate(proc.ParameterDefaults[i]!));
                env.Define(proc.Parameters[i].Value, value);
            }
            // args holds exactly the supplied arguments, not the defaults filled in above.
            env.Define("args", CraftValue.FromList(args.ToList()));

            // The caller's scope and proc are restored in finally, so an exception inside the proc
            // still leaves the caller where it was.
            var previousEnv = _currentEnv;
            var previousProc = _currentProc;
            _currentEnv = env;
            _currentProc = proc;
            try
            {
                var result = ExecuteBlock(proc.Body, env).GetAwaiter().GetResult();
                // A proc without a return statement yields its . value, which starts as null.
                return result.ReturnValue ?? env.Get(".");
            }
            finally
            {
                _currentProc = previousProc;
                _currentEnv = previousEnv;
            }
        }

        private void RegisterTopicProc(string mobId, ProcStmt proc)
        {
            _topicProcs[mobId] = proc;
        }

        /// <summary>
        /// Records a mob's browse HTML and makes sure the mob has an href list, so later Topic
        /// calls for that mob find one.
        /// </summary>
        public void SetBrowseWindow(string mobId, string html, string window)
        {
            lock (_browseWindowsLock)
            {
                _browseWindows[mobId] = html;
                if (!_topicHrefLists.ContainsKey(mobId))
                    _topicHrefLists[mobId] = new Dictionary<string, CraftValue>();
            }
        }

        /// <summary>
        /// Invokes the registered Topic proc on a mob with the given href string and href_list dict.
        /// </summary>
        public async Task InvokeTopic(string mobId, string href, Dictionary<string, string> hrefList)
        {
            // Without a registered Topic proc nothing runs; a notice goes to the output instead.
            if (!_topicProcs.TryGetValue(mobId, out var proc))
            {
                OutputCallback?.Invoke($"[topic] No Topic proc registered for {mobId}");
                return;
            }
            // The Topic scope is built over the globals and binds only href and href_list; no src
            // or usr is defined in it.
            var env = new Environment(_globalEnv, null);
            env.Define("href", CraftValue.FromString(href));
            // href_list keeps each key as an item and maps it to its value, so pairs a=1 and b=2
            // give items a and b, with a mapped to 1 and b to 2.
            var hrefListCv = CraftValue.FromList(null);
            foreach (var kv in hrefList)
            {
                hrefListCv.ListAssociative[kv.Key] = CraftValue.FromString(kv.Value);
                hrefListCv.ListItems.Add(CraftValue.FromString(kv.Key));
            }
            env.Define("href_list", hrefListCv);
            try
            {
                // The proc slot is set for this flow only while the body runs, and set to null
                // afterwards.
                _currentProc = proc;
                await ExecuteBlock(proc.Body, env);
            }
            finally
            {
                _currentProc = null;
            }
        }

        // ─── Debugger Integration ───

        private DebuggerService? _debugger;

        /// <summary>
        /// One debugger at a time. NotifyLine and ExecuteBlock read this field on each use, so
        /// attaching or clearing takes effect at the next line.
        /// </summary>
        public void SetDebugger(DebuggerService debugger) => _debugger = debugger;
        public void ClearDebugger() => _debugger = null;

        private Preprocessor? _lineSource; // maps preprocessed lines back to source file:line for breakpoints

        /// <summary>Tells an attached debugger the line about to run and the locals it sees (by default the current scope's).</summary>
        internal void NotifyLine(string? file, int line, Dictionary<string, CraftValue>? locals = null)
        {
            // Copied to a local so a concurrent ClearDebugger cannot null it between the check and
            // the calls below.
            var debugger = _debugger;
            if (debugger == null) return;
            (file, line) = SourceLine(file, line);
            // Unless the caller passes locals, the debugger is given the variables of the current
            // scope chain down to the global environment.
            debugger.UpdateLocals(locals ?? _currentEnv.LocalsUntil(_globalEnv));
            debugger.NotifyLine(file, line);
        }

        /// <summary>
        /// Only lines without a file name are remapped, and only after a Compile has stored its
        /// preprocessor. Otherwise the file and line are returned as given.
        /// </summary>
        private (string? File, int Line) SourceLine(string? file, int line) =>
            string.IsNullOrEmpty(file) && _lineSource != null ? _lineSource.MapLine(line) : (file, line);

        // The IR VM's debugger hooks: its lines, locals, calls and returns reach the attached debugger as the tree-walker's do.
        private void HookIrDebugger(CraftIrVm vm)
        {
            // Forwards VM line events only while a debugger is attached. The VM's locals are
            // converted to CraftValues, leaving out names that start with param_, a NUL character
            // or two underscores.
            vm.LineCallback = (line, locals) =>
            {
                if (_debugger != null)
                    NotifyLine(null, line, (locals ?? new Dictionary<string, object>())
                        .Where(kv => !kv.Key.StartsWith("param_", StringComparison.Ordinal) && !kv.Key.StartsWith('\0') && !kv.Key.StartsWith("__", StringComparison.Ordinal))
                        .ToDictionary(kv => kv.Key, kv => ToCraftValue(kv.Value)));
            };
            // Call lines from the VM are mapped like tree-walker lines; an unmapped file becomes
            // an empty string.
            vm.CallCallback = (name, line) =>
            {
                var (file, sourceLine) = SourceLine(null, line);
                _debugger?.NotifyCall(name, file ?? "", sourceLine);
            };
            vm.ReturnCallback = () => _debugger?.NotifyReturn();
        }

        /// <summary>
        /// Points the static BuiltinProcs hooks at this instance and builds the global state. The
        /// accessors read _currentEnv when called, so a builtin sees the scope of whichever flow
        /// calls it, not the one that ran this method.
        /// </summary>
        private void InitializeBuiltins()
        {
            RuntimeContext = new BuiltinProcsContext();
            BuiltinProcs.CurrentContext = RuntimeContext;
            BuiltinProcs.CurrentContext.Interpreter = this;
            BuiltinProcs.CurrentContext.ProcInvoker = InvokeProcValue;
            BuiltinProcs.CurrentContext.InputCallback = (message, title, defaultText) =>
                InputCallback?.Invoke(message, title, defaultText);
            BuiltinProcs.CurrentContext.AlertCallback = (message, title, button1, button2, button3) =>
                AlertCallback?.Invoke(message, title, button1, button2, button3);
            BuiltinProcs.CurrentContext.OutputCallback = text => OutputCallback?.Invoke(text);
            BuiltinProcs.CurrentContext.SrcAccessor = () =>
                _currentEnv.Has("src") ? _currentEnv.Get("src") : null;
            BuiltinProcs.CurrentContext.UsrAccessor = () => _usr;
            // __proc_args is the list of bound parameter values a proc call defines; where the
            // scope has none the accessor returns null.
            BuiltinProcs.CurrentContext.ArgumentsAccessor = () =>
                _currentEnv.Has("__proc_args") ? _currentEnv.Get("__proc_args").ListItems : null;
            // Ensure TypeRegistry has standard types
            TypeRegistry.EnsureInitialized();

            // Instantiate world from TypeRegistry — lives only in global env
            var world = TypeRegistry.Instantiate("/world", null, null);
            // The world is created from the registry's /world type; later runs and ApplyWorldTypes
            // reuse this same object.
            _world = world;

            // Set initial world values
            world.SetVar("maxx", CraftValue.FromNumber(255));
            // Defaults before any program runs: a 255 by 255 map with one level, 20 fps and a
            // tick_lag of 1. ApplyWorldTypes later overwrites maxx, maxy, view and turf from the
            // world type's declared values.
            world.SetVar("maxy", CraftValue.FromNumber(255));
            world.SetVar("maxz", CraftValue.FromNumber(1));
            world.SetVar("name", CraftValue.FromString("Craft++ World"));
            world.SetVar("time", CraftValue.FromNumber(0));
            world.SetVar("tick_lag", CraftValue.FromNumber(1));
            world.SetVar("fps", CraftValue.FromNumber(20));
            // realtime is the Unix time in seconds when the interpreter was built, and is not
            // advanced here.
            world.SetVar("realtime", CraftValue.FromNumber(DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
            world.SetVar("tod", CraftValue.FromString("0:00"));

            // Create default area
            var defaultArea = TypeRegistry.Instantiate("/area", null, null);
            // world.area starts as one default /area instance.
            world.SetVar("area", defaultArea);

            // Register world in environment
            _globalEnv.Define("world", world);

            // Create usr — default mob
            _usr = new CraftValue("mob");
            // The initial usr is a bare value typed mob, not a registry instance of /mob;
            // AutoLogin replaces it with a guest mob.
            _globalEnv.Define("usr", _usr);

            // Built-in constants: directions, key codes, layers, colors
            _globalEnv.Define("src", CraftValue.Null());
            // null, TRUE and FALSE are ordinary global names here, so they resolve through the
            // environment like any variable.
            _globalEnv.Define("null", CraftValue.Null());
            _globalEnv.Define("TRUE", CraftValue.FromBool(true));
            _globalEnv.Define("FALSE", CraftValue.FromBool(false));
            _globalEnv.Define("KEY_0", CraftValue.FromString("0"));
            _globalEnv.Define("KEY_1", CraftValue.FromString("1"));
            _globalEnv.Define("KEY_ENTER", CraftValue.FromString("Enter"));
            _globalEnv.Define("KEY_ESCAPE", CraftValue.FromString("Escape"));
            _globalEnv.Define("KEY_SPACE", CraftValue.FromString(" "));
            // Directions are bit flags: NORTH 1, SOUTH 2, EAST 4, WEST 8. Each diagonal is the sum
            // of its two parts, e.g. NORTHEAST 5 = 1 | 4 and SOUTHWEST 10 = 2 | 8.
            _globalEnv.Define("NORTH", CraftValue.FromNumber(1));
            _globalEnv.Define("SOUTH", CraftValue.FromNumber(2));
            _globalEnv.Define("EAST", CraftValue.FromNumber(4));
            _globalEnv.Define("WEST", CraftValue.FromNumber(8));
            _globalEnv.Define("NORTHEAST", CraftValue.FromNumber(5));
            _globalEnv.Define("NORTHWEST", CraftValue.FromNumber(9));
            _globalEnv.Define("SOUTHEAST", CraftValue.FromNumber(6));
            _globalEnv.Define("SOUTHWEST", CraftValue.FromNumber(10));
            // The short names share the diagonal values, so NE == NORTHEAST holds.
            _globalEnv.Define("NE", CraftValue.FromNumber(5));
            _globalEnv.Define("NW", CraftValue.FromNumber(9));
            _globalEnv.Define("SE", CraftValue.FromNumber(6));
            _globalEnv.Define("SW", CraftValue.FromNumber(10));
            _globalEnv.Define("ICON_ADD", CraftValue.FromNumber(0));
            _globalEnv.Define("ICON_SUBTRACT", CraftValue.FromNumber(1));
            _globalEnv.Define("ICON_MULTIPLY", CraftValue.FromNumber(2));
            _globalEnv.Define("ICON_OVERLAY", CraftValue.FromNumber(3));
            _globalEnv.Define("ICON_AND", CraftValue.FromNumber(4));
            _globalEnv.Define("ICON_OR", CraftValue.FromNumber(5));
            _globalEnv.Define("ICON_UNDERLAY", CraftValue.FromNumber(6));
            // UP and DOWN continue the same flag series with 16 and 32.
            _globalEnv.Define("UP", CraftValue.FromNumber(16));
            _globalEnv.Define("DOWN", CraftValue.FromNumber(32));
            _globalEnv.Define("COLORSPACE_RGB", CraftValue.FromNumber(0));
            _globalEnv.Define("COLORSPACE_HSL", CraftValue.FromNumber(1));
            // COLORSPACE_HSLA is given the same number as COLORSPACE_HSL.
            _globalEnv.Define("COLORSPACE_HSLA", CraftValue.FromNumber(1));
            _globalEnv.Define("COLORSPACE_HSV", CraftValue.FromNumber(2));
            _globalEnv.Define("COLORSPACE_HCY", CraftValue.FromNumber(3));
            _globalEnv.Define("UNIFORM_RAND", CraftValue.FromNumber(0));
            _globalEnv.Define("NORMAL_RAND", CraftValue.FromNumber(1));
            _globalEnv.Define("LINEAR_RAND", CraftValue.FromNumber(2));
            _globalEnv.Define("SQUARE_RAND", CraftValue.FromNumber(3));
            _globalEnv.Define("MATRIX_SCALE", CraftValue.FromNumber(1));
            _globalEnv.Define("MATRIX_ROTATE", CraftValue.FromNumber(2));
            _globalEnv.Define("MATRIX_TRANSLATE", CraftValue.FromNumber(3));
            _globalEnv.Define("AREA_LAYER", CraftValue.FromNumber(1));
            _globalEnv.Define("TURF_LAYER", CraftValue.FromNumber(2));
            _globalEnv.Define("OBJ_LAYER", CraftValue.FromNumber(3));
            _globalEnv.Define("MOB_LAYER", CraftValue.FromNumber(4));
            _globalEnv.Define("FLY_LAYER", CraftValue.FromNumber(5));
            _globalEnv.Define("EFFECTS_LAYER", CraftValue.FromNumber(5000));
            _globalEnv.Define("ALPHA_OPAQUE", CraftValue.FromNumber(255));
            _globalEnv.Define("ALPHA_INVISIBLE", CraftValue.FromNumber(0));
            _globalEnv.Define("ALPHA_TRANSPARENT", CraftValue.FromNumber(128));
            _globalEnv.Define("MOUSE_INACTIVE", CraftValue.FromNumber(0));
            _globalEnv.Define("MOUSE_ACTIVE", CraftValue.FromNumber(1));
            _globalEnv.Define("MOUSE_OPACITY_UNDERLAY", CraftValue.FromNumber(2));
            // Movement modes and map formats are strings equal to their own names, unlike the
            // numeric constants around them.
            _globalEnv.Define("LEGACY_MOVEMENT_MODE", CraftValue.FromString("LEGACY_MOVEMENT_MODE"));
            _globalEnv.Define("TILE_MOVEMENT_MODE", CraftValue.FromString("TILE_MOVEMENT_MODE"));
            _globalEnv.Define("PIXEL_MOVEMENT_MODE", CraftValue.FromString("PIXEL_MOVEMENT_MODE"));
            // TILE_MOVER takes its number from CraftValue's appearance flag constant.
            _globalEnv.Define("TILE_MOVER", CraftValue.FromNumber(CraftValue.TileMoverAppearanceFlag));
            _globalEnv.Define("TOPDOWN_MAP", CraftValue.FromString("TOPDOWN_MAP"));
            _globalEnv.Define("ISOMETRIC_MAP", CraftValue.FromString("ISOMETRIC_MAP"));
            _globalEnv.Define("SIDE_MAP", CraftValue.FromString("SIDE_MAP"));
            _globalEnv.Define("TILED_ICON_MAP", CraftValue.FromString("TILED_ICON_MAP"));
            _globalEnv.Define("TILE_MOVEMENT", CraftValue.FromNumber(1));
            _globalEnv.Define("PIXEL_MOVEMENT", CraftValue.FromNumber(2));
            _globalEnv.Define("MOVEMENT_STEP", CraftValue.FromNumber(0));
            _globalEnv.Define("MOVEMENT_SLIDE", CraftValue.FromNumber(1));

            // Create client object
            _client = TypeRegistry.Instantiate("/client", null, null);
            // The client starts with an empty screen list, view 5 and a numeric eye of 15.
            // AutoLogin later sets eye to the guest mob, and view to world.view when that is a
            // number.
            _client.SetVar("screen", CraftValue.FromList());
            _client.SetVar("view", CraftValue.FromNumber(5)); // a view radius, world.view's default
            _client.SetVar("eye", CraftValue.FromNumber(15));
            _globalEnv.Define("client", _client);

            // sleep(delay) counts delay in ticks of 100 ms: sleep(2.5) blocks the thread for 250
            // ms and adds 2.5 to world.time.
            BuiltinProcs.SleepAction = delay =>
            {
                // sleep(-1) only yields the thread and leaves world.time unchanged.
                if (delay == -1)
                {
                    try { Thread.Sleep(0); }
                    catch (ThreadInterruptedException) { }
                    return;
                }

                // Negative delays other than -1 count as 0, and the clamp keeps huge delays inside
                // int range. sleep(0) does not block but still runs the time update below, adding
                // 0.
                var milliseconds = (int)Math.Clamp(Math.Ceiling(Math.Max(0, delay) * 100), 0, int.MaxValue);
                if (milliseconds > 0)
                {
                    try { Thread.Sleep(milliseconds); }
                    catch (ThreadInterruptedException) { }
                }
                // world.time is read and then written as two steps, and advances by the requested
                // delay rather than the time actually slept.
                var currentTime = world.GetVar("time")?.ToNumber() ?? 0;
                world.SetVar("time", CraftValue.FromNumber(currentTime + Math.Max(0, delay)));
            };
            // Both registries get the world object captured at construction.
            BuiltinProcs.WorldAccessor = () => world;
            WorldRegistry.WorldAccessor = () => world;
            // Bumps go through TriggerBump, which prefers a world-defined Bump().
            BuiltinProcs.BumpTrigger = (mover, bumped) => TriggerBump(mover, bumped);
            // A step onto another area's turf also asks the old area's Exit() and the new area's Enter().
            BuiltinProcs.EnterCheck = (entering, oldLoc, newLoc) => CanEnter(entering, oldLoc, newLoc)
                && (AreaOf(newLoc) is not { } area || ReferenceEquals(area, AreaOf(oldLoc)) || CanEnter(entering, oldLoc, area));
            // Exit mirrors it: the old turf's Exit() first, then the old area's Exit() when the
            // area changes.
            BuiltinProcs.ExitCheck = (exiting, oldLoc, newLoc) => CanExit(exiting, oldLoc, newLoc)
                && (AreaOf(oldLoc) is not { } area || ReferenceEquals(area, AreaOf(newLoc)) || CanExit(exiting, area, newLoc));
            // Overlap procs and object procs asked for by builtins run to completion on the
            // calling thread.
            BuiltinProcs.MovementOverlapProcAction = (obstacle, procName, mover) =>
                InvokeProcOnObject(obstacle, procName, new List<CraftValue> { mover }).GetAwaiter().GetResult();
            BuiltinProcs.ObjectProcInvoker = (target, procName, args) =>
                InvokeProcOnObject(target, procName, args).GetAwaiter().GetResult();
            // After a completed move the notifications run in a fixed order: the old location's
            // Exited, the old area's Exited, Uncrossed for overlaps left behind, the new
            // location's Entered, the new area's Entered, then Crossed for overlaps gained. Each
            // finishes before the next starts.
            BuiltinProcs.MovementCompletedAction = (mover, oldLoc, newLoc, oldOverlaps, newOverlaps) =>
            {
                // Exited is skipped when the atom stayed put or came from a null location; area
                // notices fire only when the area actually changes.
                if (!ReferenceEquals(oldLoc, newLoc) && oldLoc.Type != "null")
                    InvokeProcOnObject(oldLoc, "Exited", new List<CraftValue>
                    {
                        mover, newLoc
                    }).GetAwaiter().GetResult();
                if (AreaOf(oldLoc) is { } oldArea && !ReferenceEquals(oldArea, AreaOf(newLoc)))
                    InvokeProcOnObject(oldArea, "Exited", new List<CraftValue> { mover, newLoc }).GetAwaiter().GetResult();

                // Overlap lists are compared with Contains, so an object in both lists gets
                // neither Uncrossed nor Crossed.
                foreach (var overlapPart in oldOverlaps.Where(candidate => !newOverlaps.Contains(candidate)))
                    InvokeProcOnObject(overlapPart, "Uncrossed", new List<CraftValue>
                    {
                        mover
                    }).GetAwaiter().GetResult();

                if (!ReferenceEquals(oldLoc, newLoc))
                    InvokeProcOnObject(newLoc, "Entered", new List<CraftValue>
                    {
                        mover, oldLoc
                    }).GetAwaiter().GetResult();
                if (AreaOf(newLoc) is { } newArea && !ReferenceEquals(newArea, AreaOf(oldLoc)))
                    InvokeProcOnObject(newArea, "Entered", new List<CraftValue> { mover, oldLoc }).GetAwaiter().GetResult();

                foreach (var overlapPart in newOverlaps.Where(candidate => !oldOverlaps.Contains(candidate)))
                    InvokeProcOnObject(overlapPart, "Crossed", new List<CraftValue>
                    {
                        mover
                    }).GetAwaiter().GetResult();
            };
            // Each walk form hands Walk a closure that recomputes the next Move() arguments on
            // every tick. A direction of 0 or a null vector passes null, which only cancels the
            // atom's current walk.
            BuiltinProcs.WalkCommandAction = (atom, dir, lag, speed) => Walk(atom, lag, dir == 0 ? null
                : () => BuiltinProcs.TryGetWalkMoveArguments(atom, dir, speed, out var step) ? step : null);
            BuiltinProcs.VectorWalkCommandAction = (atom, vector, lag) => Walk(atom, lag, vector.Type == "null" ? null
                : () => BuiltinProcs.TryGetVectorWalkMoveArguments(atom, vector, out var step) ? step : null);
            BuiltinProcs.TargetWalkCommandAction = (atom, target, path, lag, min, speed) => Walk(atom, lag,
                () => BuiltinProcs.TryGetTargetWalkMoveArguments(atom, target, path, min, speed, out var step) ? step : null);
            BuiltinProcs.AwayWalkCommandAction = (atom, target, max, lag, speed) => Walk(atom, lag,
                () => BuiltinProcs.TryGetWalkAwayMoveArguments(atom, target, max, speed, out var step) ? step : null);
            BuiltinProcs.RandomWalkCommandAction = (atom, lag, speed) => Walk(atom, lag,
                () => BuiltinProcs.TryGetRandomWalkMoveArguments(atom, speed, out var step) ? step : null);
        }

        // walk() and its kin: every Lag ticks the atom takes the next step through its Move(), until a new walk of it,
        // walk(Ref, 0), its deletion or the program's stop ends the walk.
        private void Walk(CraftValue atom, int lag, Func<List<CraftValue>?>? nextStep)
        {
            var walk = new object();
            _walks[atom] = walk;
            if (nextStep == null)
            {
                _walks.TryRemove(atom, out _);
                return;
            }
            // A walk continues while no stop is requested, its token is still the atom's current
            // one, and the atom is still registered in the world.
            bool Walking() => !_stopRequested && _walks.TryGetValue(atom, out var current) && current == walk && WorldRegistry.GetAll().Contains(atom);
            _ = Task.Run(async () =>
            {
                try
                {
                    while (Walking())
                    {
                        // The wait is lag ticks times world.tick_lag in units of 100 ms, with lag
                        // at least 1 and tick_lag at least 0.1. E.g. lag 2 with tick_lag 1 waits
                        // 200 ms; lag 0 with tick_lag 0.5 waits 1 * 0.5 * 100 = 50 ms.
                        await Task.Delay((int)Math.Ceiling(Math.Max(1, lag) * Math.Max(0.1, _world?.GetVar("tick_lag")?.ToNumber() ?? 1) * 100));
                        // Checked again after the wait, so a walk replaced or cancelled during the
                        // delay takes no further step. A null step skips this tick but keeps
                        // walking.
                        if (Walking() && nextStep() is { } step)
                            await InvokeProcOnObject(atom, "Move", step);
                    }
                }
                catch (Exception ex)
                {
                    OutputCallback?.Invoke($"Walk error: {ex.Message}"); // as a spawned proc's error is reported
                }
                finally
                {
                    // This overload removes the entry only while it still holds this walk's token,
                    // so a newer walk's entry survives.
                    _walks.TryRemove(new KeyValuePair<CraftValue, object>(atom, walk)); // a walk that ended holds its atom no longer
                }
            });
        }

        // ─── Statpanel Methods ───

        private void AddStat(string panel, string name, CraftValue value)
        {
            // Rows are appended, not replaced, so stat called twice with the same name adds two
            // rows to the panel.
            lock (_statPanelsLock)
            {
                if (!_statPanels.TryGetValue(panel, out var items))
                {
                    items = new List<(string, CraftValue)>();
                    _statPanels[panel] = items;
                }
                items.Add((name, value));
            }
        }

        /// <summary>
        /// Returns a copy of each panel's list, taken under the lock, so callers can read it while
        /// the program keeps adding rows.
        /// </summary>
        public Dictionary<string, List<(string Name, CraftValue Value)>> GetStatPanels()
        {
            lock (_statPanelsLock)
            {
                var result = new Dictionary<string, List<(string, CraftValue)>>();
                foreach (var kvp in _statPanels)
                    result[kvp.Key] = new List<(string, CraftValue)>(kvp.Value);
                return result;
            }
        }

        /// <summary>
        /// Set by InitializeBuiltins. AutoLogin creates the client if it is null and replaces usr
        /// with the guest mob.
        /// </summary>
        private CraftValue? _client;
        private CraftValue? _world;
        private CraftValue? _usr;

        // Expose globals/user/client so the GUI can bind Variables/Output panels.
        public CraftValue? GetClient() => _client;
        public CraftValue? GetWorld() => _world;
        public CraftValue? GetUsr() => _usr;
        public Environment Globals => _globalEnv;

        // ─── Compile Only ───

        public async Task Execute(List<Stmt> stmts)
        {
            _statements = stmts;
            _hasCompiledCode = true;
            await Execute();
        }

        /// <summary>
        /// Static, so it names the stage of the latest compile or load across all interpreters; it
        /// is not reset to idle afterwards.
        /// </summary>
        public static string CompileStage { get; private set; } = "idle";

        /// <summary>
        /// Volatile because walk tasks and spawned flows read it on other threads; Prepare and
        /// Execute clear it at their start.
        /// </summary>
        private volatile bool _stopRequested;
        /// <summary>
        /// Input of the last successful Compile: source, base directory, virtual file map, root
        /// name and the statement list produced. Tuple == compares the strings by value and the map
        /// and list by reference.
        /// </summary>
        private (string, string?, IReadOnlyDictionary<string, string>?, string?, List<Stmt>)? _compiledInput;

        /// <summary>Stops a running program (the IDE's Stop): the statement now running is the last one.</summary>
        public void RequestStop() => _stopRequested = true;

        /// <summary>
        /// Readies a fresh run of a program (the IDE calls it after a successful Compile): clears a pending stop and
        /// compiles the source unless the last successful compile was of this same input.
        /// </summary>
        public InterpreterResult Prepare(string source, string baseDir, IReadOnlyDictionary<string, string> virtualFiles, string rootFileName)
        {
            _stopRequested = false;
            if (_hasCompiledCode && _compiledInput == (source, baseDir, virtualFiles, rootFileName, _statements))
                return new InterpreterResult { Success = true, Output = "Compiled successfully." };
            return Compile(source, baseDir, virtualFiles, rootFileName);
        }

        /// <summary>
        /// Runs the compile pipeline: preprocess, tokenize, syntax validation, parse and semantic
        /// analysis. Each failing stage returns every error it found, mapped back to source files
        /// and lines, with the preprocessor's warnings, and leaves the interpreter with nothing to
        /// run.
        /// </summary>
        public InterpreterResult Compile(string source, string? baseDir = null,
            IReadOnlyDictionary<string, string>? virtualFiles = null, string? rootFileName = null)
        {
            BuiltinProcs.CurrentContext = RuntimeContext; // this flow may not be the one that built the interpreter
            if (BuiltinProcs.CurrentContext != null && !string.IsNullOrWhiteSpace(baseDir))
                BuiltinProcs.CurrentContext.ResourceRoot = Path.GetFullPath(baseDir);
            Preprocessor? preprocessor = null;
            try
            {
                CompileStage = "preprocessor";
                Func<string, string?>? readVirtualFile = null;
                if (virtualFiles != null)
                    readVirtualFile = path => virtualFiles.TryGetValue(path, out var content) ? content : null;
                preprocessor = new Preprocessor(source, baseDir ?? "", rootFileName ?? "main.dm", null, readVirtualFile);
                var processed = preprocessor.Process();
                // Kept for the debugger and IR line hooks, which map preprocessed lines through
                // it. It is stored before tokenizing, so later failures still leave it in place.
                _lineSource = preprocessor;

                // Check for unclosed braces and missing semicolons
                CompileStage = "lexer";
                var lexer = new Lexer(processed);
                var tokens = lexer.Tokenize();
                // Token-level checks find unclosed braces and missing semicolons before the parser
                // runs.
                var syntaxErrors = SyntaxValidation.ValidateTokens(tokens);

                if (syntaxErrors.Count > 0)
                {
                    // Errors are mapped from preprocessed lines to file and line before
                    // formatting.
                    syntaxErrors = syntaxErrors.Select(e => MapError(e, preprocessor)).ToList();
                    _hasCompiledCode = false;
                    return new InterpreterResult
                    {
                        Success = false,
                        Output = $"Compile failed — {syntaxErrors.Count} syntax error(s):\n" +
                                 string.Join("\n", syntaxErrors.Select(FormatError)),
                        Error = syntaxErrors[0],
                        ParseErrors = syntaxErrors.AsReadOnly(),
                        Warnings = preprocessor.Warnings.ToList().AsReadOnly()
                    };
                }

                CompileStage = "parser";
                var parser = new Parser(tokens);
                // Parse replaces the previous statement list before its collected errors are
                // checked.
                _statements = parser.Parse();

                // Runs before the error check, so the world and client pick up the /world and
                // /client definitions even from a parse that then fails.
                ApplyWorldTypes(false);

                if (parser.Errors.Count > 0)
                {
                    // Return ALL errors, not just the first one
                    var mappedParserErrors = parser.Errors.Select(e => MapError(e, preprocessor)).ToList();
                    _hasCompiledCode = false;
                    return new InterpreterResult
                    {
                        Success = false,
                        Output = $"Compile failed — {mappedParserErrors.Count} error(s):\n" +
                                 string.Join("\n", mappedParserErrors.Select(FormatError)),
                        Error = mappedParserErrors[0],
                        ParseErrors = mappedParserErrors.AsReadOnly(),
                        Warnings = preprocessor.Warnings.ToList().AsReadOnly()
                    };
                }

                // Run semantic analysis
                CompileStage = "semantic";
                // Semantic analysis only runs on a parse without errors.
                var semanticErrors = SemanticAnalyzer.Analyze(_statements).Select(e => MapError(e, preprocessor)).ToList();
                if (semanticErrors.Count > 0)
                {
                    _hasCompiledCode = false;
                    return new InterpreterResult
                    {
                        Success = false,
                        Output = $"Compile failed — {semanticErrors.Count} semantic error(s):\n" +
                                 string.Join("\n", semanticErrors.Select(FormatError)),
                        Error = semanticErrors[0],
                        ParseErrors = semanticErrors,
                        Warnings = preprocessor.Warnings.ToList().AsReadOnly()
                    };
                }

                // Success switches the interpreter to the tree-walking path by dropping any loaded
                // IR module.
                _hasCompiledCode = true;
                _irModule = null;
                _irVm = null;
                _hasIrCode = false;
                // Recorded only on success, so Prepare recompiles after any failed compile.
                _compiledInput = (source, baseDir, virtualFiles, rootFileName, _statements);

                return new InterpreterResult
                {
                    Success = true,
                    Output = "Compiled successfully.",
                    Warnings = preprocessor.Warnings.ToList().AsReadOnly()
                };
            }
            catch (ParseError pe)
            {
                _hasCompiledCode = false;
                var error = preprocessor is null ? pe : MapError(pe, preprocessor);
                return new InterpreterResult
                {
                    Success = false,
                    Error = error,
                    Output = FormatError(error).TrimStart(),
                    ParseErrors = new[] { error },
                    Warnings = preprocessor == null
                        ? Array.Empty<string>()
                        : preprocessor.Warnings.ToList().AsReadOnly()
                };
            }
            catch (Exception ex)
            {
                _hasCompiledCode = false;
                return new InterpreterResult
                {
                    Success = false,
                    Error = ex,
                    Output = $"Internal error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Token errors carry their message in the token's Value. The token's line is mapped to the
        /// source file and line, and the column is kept.
        /// </summary>
        private static ParseError MapTokenError(Token token, Preprocessor preprocessor)
        {
            var (file, line) = preprocessor.MapLine(token.Line);
            return new ParseError(token.Value, line, token.Column, file);
        }

        // ─── File & Line Tracking helpers ───

        private static ParseError MapError(ParseError error, Preprocessor preprocessor)
        {
            if (!string.IsNullOrEmpty(error.FileName))
                return error; // already mapped (e.g. token errors)
            var (file, line) = preprocessor.MapLine(error.Line);
            return new ParseError(error.ErrorMessage, line, error.Column, file);
        }

        public static string FormatError(ParseError error)
        {
            var location = string.IsNullOrEmpty(error.FileName)
                ? $"Line {error.Line},{error.Column}"
                : $"{Path.GetFileName(error.FileName)}:{error.Line},{error.Column}";
            return $"  {location}: {error.ErrorMessage}";
        }

        // Apply TypeRegistry world defaults: the world and client objects take the procs and settings their types
        // declare (a loaded IR module's procs are placeholders without a body that run in the IR VM).
        private void ApplyWorldTypes(bool irPlaceholders)
        {
            var worldTypeDef = TypeRegistry.Get("/world");
            var world = GetWorld();
            if (worldTypeDef != null && world != null)
            {
                foreach (var proc in worldTypeDef.Procs)
                    if (proc.Value.Body.Count > 0 || irPlaceholders)
                        world.SetProc(proc.Key, proc.Value);
                // world.mob, hub and hub_password are copied whenever declared; name only when it
                // is a non-empty text.
                if (worldTypeDef.DefaultVars.TryGetValue("mob", out var wmob))
                    world.SetVar("mob", wmob);
                if (worldTypeDef.DefaultVars.TryGetValue("name", out var wname) && wname.ToString() is { Length: > 0 })
                    world.SetVar("name", wname);
                if (worldTypeDef.DefaultVars.TryGetValue("hub", out var whub))
                    world.SetVar("hub", whub);
                if (worldTypeDef.DefaultVars.TryGetValue("hub_password", out var whubpwd))
                    world.SetVar("hub_password", whubpwd);
                foreach (var setting in new[] { "maxx", "maxy", "view", "turf" }) // a map's size, set as it loads, comes after
                    if (worldTypeDef.DefaultVars.TryGetValue(setting, out var wsetting))
                        world.SetVar(setting, wsetting);
            }

            var clientTypeDef = TypeRegistry.Get("/client");
            if (clientTypeDef != null && _client != null)
            {
                foreach (var proc in clientTypeDef.Procs)
                    if (proc.Value.Body.Count > 0 || irPlaceholders)
                        _client.SetProc(proc.Key, proc.Value);
            }
        }

        /// <summary>
        /// Installs a VM for the module and lets it register its types, then marks the code as IR
        /// and runnable. Execute reuses the VM created here.
        /// </summary>
        public void LoadIrModule(CraftIrModule module)
        {
            _irModule = module;
            _irVm = new CraftIrVm(module);
            _irVm.RegisterTypes();
            _hasIrCode = true;
            _hasCompiledCode = true;
        }

        /// <summary>
        /// Opens a built world artifact. An IR module in it is loaded directly. Otherwise the
        /// embedded source goes through the same stages as Compile, with its own brace, parenthesis
        /// and bracket count in place of the syntax validator.
        /// </summary>
        public InterpreterResult LoadFromDmb(string dmbPath)
        {
            try
            {
                CompileStage = "load-dmb";
                TypeRegistry.Reset(); // an opened world starts from the standard types, as in a new process
                var irModule = CraftBuild.ReadIrModule(dmbPath);
                if (irModule != null)
                {
                    LoadIrModule(irModule);
                    _statements = new List<Stmt>();
                    return new InterpreterResult { Success = true, Output = $"Loaded compiled Craft++ world artifact: {Path.GetFileName(dmbPath)}" };
                }

                // No IR and no source means the file is not a usable artifact.
                var source = CraftBuild.ReadWorldSource(dmbPath);
                if (source == null)
                    return new InterpreterResult { Success = false, Output = "Invalid Craft++ world artifact." };

                var baseDir = Path.GetDirectoryName(dmbPath) ?? "";
                // Includes resolve relative to the artifact's directory; no virtual files are used
                // here.
                var preprocessor = new Preprocessor(source, baseDir);
                var lexer = new Lexer(preprocessor.Process());
                var tokens = lexer.Tokenize();

                // Brace/paren/bracket balance check
                int braceDepth = 0, parenDepth = 0, bracketDepth = 0;
                foreach (var t in tokens)
                {
                    switch (t.Type)
                    {
                        case TokenType.LeftBrace: braceDepth++; break;
                        case TokenType.RightBrace: braceDepth--; break;
                        case TokenType.LeftParen: parenDepth++; break;
                        case TokenType.RightParen: parenDepth--; break;
                        case TokenType.LeftBracket: bracketDepth++; break;
                        case TokenType.RightBracket: bracketDepth--; break;
                    }
                }

                // Lexer error tokens come first in the list, each mapped to its source file and
                // line; the balance errors after them keep preprocessed line numbers.
                var syntaxErrors = tokens.Where(t => t.Type == TokenType.Error).Select(t => MapTokenError(t, preprocessor)).ToList();
                if (braceDepth != 0)
                    syntaxErrors.Add(new ParseError("Unclosed or unmatched brace '{' / '}'.", tokens.Count > 0 ? tokens[^1].Line : 1, 1));
                if (parenDepth != 0)
                    syntaxErrors.Add(new ParseError("Unclosed or unmatched parenthesis '(' / ')'.", tokens.Count > 0 ? tokens[^1].Line : 1, 1));
                if (bracketDepth != 0)
                    syntaxErrors.Add(new ParseError("Unclosed or unmatched bracket '[' / ']'.", tokens.Count > 0 ? tokens[^1].Line : 1, 1));

                if (syntaxErrors.Count > 0)
                {
                    _hasCompiledCode = false;
                    return new InterpreterResult
                    {
                        Success = false,
                        Output = $"Load failed — {syntaxErrors.Count} syntax error(s):\n" +
                                 string.Join("\n", syntaxErrors.Select(FormatError)),
                        Error = syntaxErrors[0],
                        ParseErrors = syntaxErrors.AsReadOnly(),
                        Warnings = preprocessor.Warnings.ToList().AsReadOnly()
                    };
                }

                var parser = new Parser(tokens);
                // As in Compile, the new statements and world types are applied before parser
                // errors are checked.
                _statements = parser.Parse();

                ApplyWorldTypes(false);

                if (parser.Errors.Count > 0)
                {
                    var mappedErrors = parser.Errors.Select(e => MapError(e, preprocessor)).ToList();
                    return new InterpreterResult
                    {
                        Success = false,
                        Output = $"Load failed — {mappedErrors.Count} error(s):\n" +
                                 string.Join("\n", mappedErrors.Select(FormatError)),
                        Error = mappedErrors[0],
                        ParseErrors = mappedErrors.AsReadOnly(),
                        Warnings = preprocessor.Warnings.ToList().AsReadOnly()
                    };
                }

                // Semantic analysis
                var semanticErrors = SemanticAnalyzer.Analyze(_statements).Select(e => MapError(e, preprocessor)).ToList();
                if (semanticErrors.Count > 0)
                {
                    return new InterpreterResult
                    {
                        Success = false,
                        Output = $"Load failed — {semanticErrors.Count} semantic error(s):\n" +
                                 string.Join("\n", semanticErrors.Select(FormatError)),
                        Error = semanticErrors[0],
                        ParseErrors = semanticErrors,
                        Warnings = preprocessor.Warnings.ToList().AsReadOnly()
                    };
                }

                // Success drops any IR state, so Execute walks the parsed statements.
                _hasCompiledCode = true;
                _irModule = null;
                _irVm = null;
                _hasIrCode = false;
                return new InterpreterResult { Success = true, Output = $"Loaded source from artifact (no IR): {Path.GetFileName(dmbPath)}" };
            }
            catch (Exception ex)
            {
                return new InterpreterResult { Success = false, Output = $"Failed to load world: {ex.Message}" };
            }
        }

        // ─── Runner ───

        // Execute expects that 'statements' have already been parsed by a prior Compile call.
        public async Task<string> Execute()
        {
            // Nothing runs until Compile, a load or LoadIrModule has succeeded.
            if (!_hasCompiledCode)
                return "No compiled code. Compile first.\n";
            BuiltinProcs.CurrentContext = RuntimeContext; // run with this interpreter's builtins from any async flow
            // A stop requested during a previous run does not carry over.
            _stopRequested = false;

            // Reset environment to globals only — no transient stack leaking
            _currentEnv = _globalEnv;

            // The world registry starts empty for each run, so objects from an earlier run are not
            // seen.
            WorldRegistry.Reset();
            // Wire WorldRegistry accessor so /world methods can reference our world object
            WorldRegistry.WorldAccessor = () => _world;

            var sb = new StringBuilder();
            var prevCallback = OutputCallback;
            // During the run OutputCallback is a wrapper that collects each line into the result
            // and forwards it to the host's callback. The original is put back in finally, even
            // after an error.
            OutputCallback = text =>
            {
                sb.AppendLine(text);
                prevCallback?.Invoke(text);
            };

            try
            {
                if (_hasIrCode && _irModule != null)
                {
                    // A VM created by LoadIrModule is reused; a new one is made only if it was
                    // dropped.
                    var vm = _irVm ??= new CraftIrVm(_irModule);
                    vm.SetGlobal("world", _globalEnv.Get("world"));
                    vm.SetGlobal("usr", _globalEnv.Get("usr"));
                    vm.SetGlobal("src", _globalEnv.Get("src"));
                    vm.SetGlobal("null", CraftValue.Null());
                    // TRUE and FALSE go to the VM as C# booleans rather than the CraftValues the
                    // tree-walker uses.
                    vm.SetGlobal("TRUE", true);
                    vm.SetGlobal("FALSE", false);
                    foreach (var name in IrKeyAndDirectionGlobals)
                        vm.SetGlobal(name, _globalEnv.Get(name));
                    foreach (var name in IrOptionalDirectionGlobals)
                    {
                        try { vm.SetGlobal(name, _globalEnv.Get(name)); }
                        catch { }
                    }
                    foreach (var name in IrConstantGlobals)
                        vm.SetGlobal(name, _globalEnv.Get(name));
                    vm.SetGlobal("client", _client);
                    vm.OutputCallback = text => OutputCallback?.Invoke(text);
                    vm.TargetOutputCallback = (target, text) => TargetOutputCallback?.Invoke(target, text);
                    vm.InputCallback = (message, title, defaultText) =>
                        InputCallback?.Invoke(message, title, defaultText) ?? "";
                    // Tasks the VM spawns join the same list, so DrainSpawnedTasks waits for them
                    // as well.
                    vm.SpawnTracker = task =>
                    {
                        lock (_spawnLock) { _spawnedTasks.Add(task); }
                    };
                    HookIrDebugger(vm);
                    // world/New(), world.mob and the like, as the module and its type bodies declare them (before the
                    // top-level statements, such as a map's size, run)
                    vm.TypesDeclared = () => ApplyWorldTypes(true);
                    // The VM runs to the end of its top-level code before spawned tasks are
                    // drained.
                    vm.Run();
                }
                else
                {
                    // Top-level statements run in order; a return, break or continue at top level
                    // ends the program body early.
                    foreach (var stmt in _statements)
                    {
                        var result = await ExecuteStmt(stmt);
                        if (!result.IsNormal)
                            break;
                    }
                }

                // Spawned work gets up to five seconds before world/New(); anything still running
                // then continues in the background.
                await DrainSpawnedTasks(sb);
                WorldRegistry.CaptureInitialPopulation(); // the map's atoms, which world.Repop() restores
                // world/New() is called only when the world has a New proc, after the map
                // population is captured; its errors surface through the catches below.
                if (_world?.GetProc("New") != null)
                    await InvokeProcOnObject(_world, "New", new List<CraftValue>()); // world/New() starts the world
                // LocalPlayer false, as for a server, skips the guest login.
                if (LocalPlayer)
                    await AutoLogin();
            }
            catch (DmCrashException dc)
            {
                sb.AppendLine($"runtime error: {dc.Message}");
            }
            catch (DmThrowException dt)
            {
                // A thrown datum is reported by its name var when that is non-empty, otherwise by
                // its text.
                var thrownName = dt.Value?.GetVar("name")?.ToString();
                sb.AppendLine($"runtime error: {(string.IsNullOrEmpty(thrownName) ? dt.Value?.ToString() : thrownName)}");
            }
            catch (RuntimeError ex)
            {
                sb.AppendLine($"Runtime error: {ex.Message}");
            }
            catch (GotoException ex)
            {
                // A goto whose label was not found in any enclosing block ends up here.
                sb.AppendLine($"Runtime error: Label '{ex.Label}' not found.");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Unexpected error: {ex.Message}");
            }
            finally
            {
                OutputCallback = prevCallback;
            }

            return sb.ToString();
        }
        /// <summary>
        /// Double dispatch: the statement calls back the matching Visit method on this interpreter.
        /// </summary>
        private async Task<ExecResult> ExecuteStmt(Stmt stmt)
        {
            return await stmt.Accept(this);
        }

        /// <summary>
        /// Waits for spawned tasks until none are pending or five seconds have passed in total. It
        /// loops because tasks may spawn more tasks while it waits. Task failures are swallowed
        /// here.
        /// </summary>
        private async Task DrainSpawnedTasks(StringBuilder sb)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (true)
            {
                Task[] pending;
                lock (_spawnLock)
                    pending = _spawnedTasks.Where(t => !t.IsCompleted).ToArray();

                if (pending.Length == 0 || DateTime.UtcNow >= deadline)
                    break;

                try
                {
                    var remaining = deadline - DateTime.UtcNow;
                    // Wakes when all currently pending tasks finish or the remaining time runs
                    // out, then takes a fresh snapshot of the list.
                    var completed = await Task.WhenAny(
                        Task.WhenAll(pending),
                        Task.Delay((int)Math.Max(0, remaining.TotalMilliseconds)));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Connects the local guest. It reuses a registered guest mob or creates one, binds it to
        /// the client and runs the new mob's New(). Then client/New() runs, which may switch the
        /// connection to another mob, and finally the mob's Login().
        /// </summary>
        private async Task AutoLogin()
        {
            // A client that already has a mob is left alone, and nothing else runs, not even
            // Login().
            var existingMob = _client?.GetVar("mob");
            if (existingMob != null && TypeRegistry.IsSubtypeOf(existingMob.Type, "/mob"))
                return;

            // Reuse a registered guest mob, or create one of the world's default mob type.
            var mob = WorldRegistry.Contents.FirstOrDefault(candidate =>
                TypeRegistry.IsSubtypeOf(candidate.Type, "/mob")
                && (string.Equals(candidate.GetVar("key")?.ToString(), "Guest", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(candidate.GetVar("ckey")?.ToString(), "Guest".ToLowerInvariant(), StringComparison.Ordinal)));
            // A guest is a registered /mob whose key is 'Guest' in any case, or whose ckey is
            // exactly 'guest'. Only a mob created here runs New() and is registered.
            var createdNewGuest = mob == null;
            if (mob == null)
            {
                // world.mob names the guest's type: 'mob/player' becomes '/mob/player', and a name
                // the registry does not know falls back to /mob.
                var worldMobName = GetWorld()?.GetVar("mob")?.ToString() ?? "/mob";
                if (!worldMobName.StartsWith('/'))
                    worldMobName = "/" + worldMobName;
                var defaultMobType = TypeRegistry.Get(worldMobName) != null ? worldMobName : "/mob";
                // Instance var initializers are evaluated in the current scope through the
                // evaluator passed here.
                mob = TypeRegistry.Instantiate(defaultMobType, _currentEnv, expr => ToCraftValue(Evaluate(expr)));
                // The new guest is placed at x 5, y 5, z 1 and put on the turf there when the map
                // has one.
                mob.SetVar("x", CraftValue.FromNumber(5));
                mob.SetVar("y", CraftValue.FromNumber(5));
                mob.SetVar("z", CraftValue.FromNumber(1));
                if (WorldRegistry.GetTurfAt(5, 5, 1) is { } turf)
                    mob.SetVar("loc", turf); // it stands on that turf: usr.loc, its contents
                mob.SetVar("name", CraftValue.FromString("Guest"));
            }
            // The client is recreated only if it is missing; it then gets the guest's key and
            // ckey.
            if (_client == null)
                _client = TypeRegistry.Instantiate("/client", null, null);
            _client!.SetVar("key", CraftValue.FromString("Guest"));
            _client.SetVar("ckey", CraftValue.FromString("Guest".ToLowerInvariant()));
            _client.SetVar("mob", mob);
            _client.SetVar("eye", mob);
            // world.view is copied only when it is a number, so a text view leaves client.view at
            // its default.
            if (GetWorld()?.GetVar("view") is { Type: "num" } worldView)
                _client.SetVar("view", worldView); // client.view starts as world.view
            mob.SetVar("key", CraftValue.FromString("Guest"));
            mob.SetVar("ckey", CraftValue.FromString("Guest".ToLowerInvariant()));
            mob.SetVar("client", _client);
            // usr is rebound in the global environment too, so code that reads usr at top level
            // sees the guest.
            _usr = mob;
            _globalEnv.Define("usr", mob);
            _globalEnv.Define("client", _client);
            if (createdNewGuest)
                WorldRegistry.Register(mob);

            // An existing guest mob does not run New() again. Errors in a new guest's New() are
            // discarded so login continues.
            var mobNewProc = createdNewGuest ? mob.GetProc("New") : null;
            if (mobNewProc != null)
            {
                // New() runs directly in a scope owned by the mob, with src and usr both the mob
                // and the method names set, so ..() inside it works.
                var newEnv = new Environment(_globalEnv, mob);
                newEnv.Define("src", mob);
                newEnv.Define("usr", mob);
                newEnv.Define("__method_name", CraftValue.FromString("New"));
                newEnv.Define("__method_owner", CraftValue.FromString(mobNewProc.OwnerType ?? mob.Type));
                try
                {
                    await ExecuteBlock(mobNewProc.Body, newEnv);
                }
                catch
                {
                }
            }

            try
            {
                var clientNewProc = _client.GetProc("New");
                // client/New() is called only when it has a body, and it receives one empty-text
                // argument.
                if (clientNewProc != null && clientNewProc.Body.Count > 0)
                {
                    var returnedMob = await InvokeProcOnObject(_client, "New", new List<CraftValue> { CraftValue.FromString("") });
                    // A non-mob return value, null included, ends the login here before Login()
                    // runs.
                    if (!TypeRegistry.IsSubtypeOf(returnedMob.Type, "/mob"))
                        return;
                    // client/New() returned a different mob: switch the connection over to it.
                    mob.SetVar("client", CraftValue.Null());
                    // The returned mob gets the client, the guest key and ckey, and becomes usr;
                    // it is registered if not already in the world.
                    mob = returnedMob;
                    _client.SetVar("mob", mob);
                    _client.SetVar("eye", mob);
                    mob.SetVar("client", _client);
                    mob.SetVar("key", CraftValue.FromString("Guest"));
                    mob.SetVar("ckey", CraftValue.FromString("Guest".ToLowerInvariant()));
                    _usr = mob;
                    _globalEnv.Define("usr", mob);
                    if (!WorldRegistry.Contents.Contains(mob))
                        WorldRegistry.Register(mob);
                }
            }
            catch (Exception ex)
            {
                // A failing client/New() is reported and login stops without Login().
                OutputCallback?.Invoke($"runtime error: {ex.Message}");
                return;
            }

            try
            {
                // Login() runs only when the mob has one; its error is reported rather than
                // thrown.
                var loginProc = mob.GetProc("Login");
                if (loginProc != null)
                    await InvokeProcOnObject(mob, "Login", new List<CraftValue>());
            }
            catch (Exception ex)
            {
                OutputCallback?.Invoke($"runtime error: {ex.Message}");
            }
        }

        // ─── Code Execution ───

        private static CraftValue ToCraftValue(object? obj)
        {
            // Normalises any evaluator result to a CraftValue. Numbers of any of these C# types
            // become numbers, null becomes the null value and other objects become their text,
            // e.g. the char 'a' becomes the text 'a'.
            return obj switch
            {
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

        private CraftValue EvaluateValue(Expr expr)
        {
            return ToCraftValue(Evaluate(expr));
        }

        /// <summary>
        /// Runs a statement list in the given scope and puts the previous scope back afterwards,
        /// also on exceptions.
        /// </summary>
        private async Task<ExecResult> ExecuteBlock(List<Stmt> statements, Environment env)
        {
            var previous = _currentEnv;
            var proc = _currentProc;
            // Only the current proc's own body list counts as a call. Nested blocks, loops and
            // spawned tails share the proc but not its body list, so they report no call or
            // return.
            var debugger = proc != null && ReferenceEquals(statements, proc.Body) ? _debugger : null; // a proc call
            try
            {
                _currentEnv = env;
                if (debugger != null)
                {
                    // The call is reported as Owner/Name, or just Name for a global proc, at the
                    // proc's declaration line.
                    var (file, line) = SourceLine(proc!.Token?.File, proc.Token?.Line ?? 0);
                    debugger.NotifyCall(proc.OwnerType == null ? proc.Name.Value : proc.OwnerType + "/" + proc.Name.Value, file ?? "", line);
                }
                return await ExecuteStatements(statements);
            }
            finally
            {
                _currentEnv = previous;
                debugger?.NotifyReturn();
            }
        }

        /// <summary>
        /// Runs one block's statements, resolving goto within it and handling spawn(-1). Labels are
        /// indexed first, so a goto can jump forward or backward within the block.
        /// </summary>
        private async Task<ExecResult> ExecuteStatements(List<Stmt> statements)
        {
            // Map labels to the statement after them and tag labeled loops
            var labelMap = new Dictionary<string, int>();
            for (int i = 0; i < statements.Count; i++)
            {
                if (statements[i] is LabelStmt label)
                {
                    // A label maps to the index after it; a label at the end maps to Count, so
                    // jumping to it ends the block.
                    labelMap[label.Name.Value] = i + 1;
                    if (i + 1 < statements.Count)
                    {
                        var next = statements[i + 1];
                        // The loop right after a label takes that label's name, which is how
                        // labeled break and continue find it. The tag is written into the syntax
                        // tree each time the block runs.
                        if (next is WhileStmt wh) wh.LoopLabel = label.Name.Value;
                        else if (next is ForStmt f) f.LoopLabel = label.Name.Value;
                        else if (next is ForInStmt fi) fi.LoopLabel = label.Name.Value;
                        else if (next is ForInKeyValueStmt fkv) fkv.LoopLabel = label.Name.Value;
                        else if (next is DoWhileStmt dw) dw.LoopLabel = label.Name.Value;
                    }
                }
            }

            int idx = 0;
            while (idx < statements.Count)
            {
                var stmt = statements[idx];

                // spawn -1: defer the rest of this block past the surrounding proc.
                // We bind by VALUE: the spawned task needs the env chain as it exists
                // *now*, not as it looks after the parent has unwound and freed its
                // frames. Without snapshotting, top-level variables (and proc locals)
                // get truncated when the parent proc returns.
                if (stmt is SpawnStmt spawnStmt)
                {
                    double delay;
                    // An unevaluable or non-finite delay counts as 0. Such a spawn falls through
                    // to VisitSpawnStmt like any other, where its delay is evaluated again.
                    try { delay = ToCraftValue(Evaluate(spawnStmt.Delay)).ToNumber(); }
                    catch { delay = 0.0; }
                    if (!double.IsFinite(delay)) delay = 0.0;

                    // spawn(-1) splits the block: the statements after the spawn go to a new task
                    // with a snapshot of the scope, the spawn body runs now, and this block then
                    // ends. E.g. for [a, spawn(-1) B, c, d], c and d run in the task while B runs
                    // here.
                    if (delay == -1)
                    {
                        var tailEnv = _currentEnv.CopyFramesForSpawn(_globalEnv);
                        var tailProc = _currentProc;
                        var remaining = idx + 1;
                        if (remaining < statements.Count)
                        {
                            // GetRange copies the tail into a new list, so the task reports no
                            // proc call to the debugger.
                            var tailStatements = statements.GetRange(remaining, statements.Count - remaining);
                            var t = Task.Run(async () =>
                            {
                                // The task's flow sets its own current proc; the AsyncLocal slot
                                // keeps this from changing the parent's.
                                _currentProc = tailProc;
                                await ExecuteBlock(tailStatements, tailEnv).ConfigureAwait(false);
                            });
                            lock (_spawnLock) { _spawnedTasks.Add(t); }
                        }
                        var spawnResult = await ExecuteBlock(new List<Stmt> { spawnStmt.Body }, _currentEnv);
                        // A return, break or continue from the spawn body passes up to the caller;
                        // anything else ends the block as if it had run to its end.
                        if (spawnResult.IsReturn || spawnResult.IsBreak || spawnResult.IsContinue)
                            return spawnResult;
                        idx = statements.Count;
                        continue;
                    }
                }

                // Label statements are no-ops at runtime (just used for goto resolution)
                if (stmt is LabelStmt) { idx++; continue; }
                // The stop flag is checked before each statement, so a stop ends the run at the
                // next statement boundary with a crash exception.
                if (_stopRequested)
                    throw new DmCrashException("Execution stopped by request.");

                try
                {
                    NotifyLine(stmt.Token.File, stmt.Token.Line);
                    var result = await ExecuteStmt(stmt);
                    if (result.IsReturn || result.IsBreak || result.IsContinue)
                        return result;
                }
                catch (GotoException ge)
                {
                    // Only labels of this block are tried; an unknown label is rethrown so an
                    // enclosing block can resolve it.
                    if (labelMap.TryGetValue(ge.Label, out int target))
                    {
                        idx = target;
                        continue;
                    }
                    throw;
                }
                idx++;
            }
            return ExecResult.Normal;
        }

        // ─── Expression Evaluation ───

        public object Evaluate(Expr expr)
        {
            return expr.Accept(this);
        }

        /// <summary>
        /// Literal values become CraftValues. Ints and longs turn into numbers, so integer and
        /// decimal literals end up as the same kind of value.
        /// </summary>
        public object VisitLiteralExpr(LiteralExpr expr)
        {
            return expr.Value switch
            {
                double d => CraftValue.FromNumber(d),
                string s => CraftValue.FromString(s),
                bool b => CraftValue.FromBool(b),
                long l => CraftValue.FromNumber(l),
                int i => CraftValue.FromNumber(i),
                CraftValue cv => cv,
                null => CraftValue.Null(),
                _ => CraftValue.FromString(expr.Value.ToString() ?? "")
            };
        }

        /// <summary>
        /// Reads '0x1F' or ' 0X1f ' as 31. A bare prefix or any non-hex digit gives false and
        /// leaves result at 0.
        /// </summary>
        private static bool TryParseHex(string s, out double result)
        {
            result = 0;
            s = s.Trim();
            if (!s.StartsWith("0x") && !s.StartsWith("0X")) return false;
            var hex = s.Substring(2);
            if (hex.Length == 0) return false;

            try
            {
                long lv = Convert.ToInt64(hex, 16);
                result = lv;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads '0b101' as 5, under the same rules as TryParseHex.
        /// </summary>
        private static bool TryParseBinary(string s, out double result)
        {
            result = 0;
            s = s.Trim();
            if (!s.StartsWith("0b") && !s.StartsWith("0B")) return false;
            var bin = s.Substring(2);
            if (bin.Length == 0) return false;

            try
            {
                long lv = Convert.ToInt64(bin, 2);
                result = lv;
                return true;
            }
            catch { return false; }
        }

        public object VisitVariableExpr(VariableExpr expr)
        {
            // A bare .. evaluates to a marker value of type super_call instead of a variable
            // lookup.
            if (expr.Name == "..")
                return new CraftValue("super_call");
            return _currentEnv.Get(expr.Name);
        }

        public object VisitThisExpr(ThisExpr expr)
        {
            // this is src of the current scope.
            return _currentEnv.Get("src");
        }

        public object VisitPathExpr(PathExpr expr)
        {
            // At runtime, a path expression is just a constant string value.
            return CraftValue.FromString(expr.Path);
        }

        public object VisitUnaryExpr(UnaryExpr expr)
        {
            // & must not evaluate its operand: it builds a pointer to the place itself.
            if (expr.Operator.Type == TokenType.Ampersand)
                return CreatePointer(expr.Right);

            var right = ToCraftValue(Evaluate(expr.Right));
            // ~ inverts a matrix into a copy and otherwise applies a 24-bit NOT to the number. *
            // on a non-pointer, and any other operator, yields null.
            return expr.Operator.Type switch
            {
                TokenType.Minus => CraftValue.FromNumber(-right.ToNumber()),
                TokenType.Not => CraftValue.FromBool(!right.IsTruthy()),
                TokenType.Tilde => TypeRegistry.IsSubtypeOf(right.Type, "/matrix")
                    ? BuiltinProcs.InvertMatrixCopy(right)
                    : BuiltinProcs.BitwiseNot24Bit(right.ToNumber()),
                TokenType.Star when right.RawValue is CraftPointer pointer => pointer.Read(),
                _ => CraftValue.Null()
            };
        }

        private CraftValue CreatePointer(Expr expr)
        {
            // A variable pointer resolves the name each time it is read or written, against the
            // scope current at that moment rather than the scope where & ran.
            if (expr is VariableExpr variable)
            {
                return CraftValue.FromPointer(
                    () => _currentEnv.Get(variable.Name),
                    value => _currentEnv.Set(variable.Name, value));
            }

            if (expr is MemberAccessExpr member)
            {
                // Member and index pointers evaluate the object and key once, here, and hold on to
                // them.
                var target = ToCraftValue(Evaluate(member.Object));
                return CraftValue.FromPointer(
                    () => target.GetVar(member.MemberName) ?? CraftValue.Null(),
                    value => target.SetVar(member.MemberName, value));
            }

            if (expr is IndexExpr index)
            {
                var target = ToCraftValue(Evaluate(index.Target));
                var key = ToCraftValue(Evaluate(index.Index));
                return CraftValue.FromPointer(
                    () => target.GetIndex(key),
                    value => target.SetIndex(key, value));
            }

            throw new RuntimeError("The address-of operator requires an assignable value.");
        }

        /// <summary>
        /// True only for *expr whose operand evaluates to a pointer; the operand is evaluated as
        /// part of the test.
        /// </summary>
        private bool TryPointerTarget(Expr expr, out CraftPointer? pointer)
        {
            pointer = null;
            if (expr is UnaryExpr { Operator.Type: TokenType.Star } unary
                && ToCraftValue(Evaluate(unary.Right)).RawValue is CraftPointer typedPointer)
            {
                pointer = typedPointer;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Evaluates a binary operator. Logical, savefile-store and world.log forms are decided
        /// before both operands are evaluated; the rest evaluate left, then right.
        /// </summary>
        public object VisitBinaryExpr(BinaryExpr expr)
        {
            // &&/|| short-circuit and yield the deciding operand.
            if (expr.Operator.Type is TokenType.AmpersandAmpersand or TokenType.PipePipe or TokenType.And or TokenType.Or)
            {
                var first = ToCraftValue(Evaluate(expr.Left));
                // Returns the first operand when it already decides the result, else the second: 0
                // && f() gives 0 without calling f, 3 || f() gives 3, and 0 || 'x' gives 'x'.
                return first.IsTruthy() != (expr.Operator.Type is TokenType.AmpersandAmpersand or TokenType.And) ? first : ToCraftValue(Evaluate(expr.Right));
            }
            // S[key] << value stores into a savefile, and the savefile is the result.
            if (expr.Operator.Type == TokenType.LessLess && expr.Left is IndexExpr stored
                && ToCraftValue(Evaluate(stored.Target)) is var store && TypeRegistry.IsSubtypeOf(store.Type, "/savefile"))
            {
                BuiltinProcs.TryStoreOutput(store, ToCraftValue(Evaluate(stored.Index)), ToCraftValue(Evaluate(expr.Right)));
                return store;
            }
            // world.log << value goes to the world's log: the output, unless a file was set as the log
            if (expr.Operator.Type == TokenType.LessLess && expr.Left is MemberAccessExpr { MemberName: "log" } logged
                && ToCraftValue(Evaluate(logged.Object)) is { Type: "world" or "/world" } loggingWorld && loggingWorld.GetVar("log")?.Type != "/file")
            {
                OutputCallback?.Invoke(ToCraftValue(Evaluate(expr.Right)).ToString()); // the log is not sent to players
                return loggingWorld;
            }
            var left = ToCraftValue(Evaluate(expr.Left));
            var right = ToCraftValue(Evaluate(expr.Right));

            // Special handling for 'x to number' and 'x to /type'
            if (expr.Operator.Type == TokenType.To)
            {
                // x to y here tests whether x's type is y or descends from it
                // (CheckTypeHierarchy).
                return CraftValue.FromBool(CheckTypeHierarchy(left, right));
            }

            // Matrix and vector operands go to the builtin arithmetic first; a null result means
            // the operator falls through to the cases below.
            if (BuiltinProcs.MatrixOrVectorArithmetic(expr.Operator.Value, left, right) is { } shaped)
                return shaped;
            // Arithmetic uses doubles: x / 0 gives null, -7 % 3 is the C# remainder -1 while -7 %%
            // 3 is 2, and bitwise operators truncate to long, so 5.9 & 3 = 5 & 3 = 1. in tests
            // list items with IsEqual or list keys by text, and otherwise an atom's contents.
            return expr.Operator.Type switch
            {
                TokenType.LessLess => HandleShiftLeft(left, right),
                TokenType.GreaterGreater => HandleShiftRight(left, right),
                TokenType.Plus => Add(left, right),
                TokenType.Minus => left.Type == "list"
                    ? SubtractFromList(left, right, true)
                    : CraftValue.FromNumber(left.ToNumber() - right.ToNumber()),
                TokenType.Star => CraftValue.FromNumber(left.ToNumber() * right.ToNumber()),
                TokenType.StarStar => CraftValue.FromNumber(Math.Pow(left.ToNumber(), right.ToNumber())),
                TokenType.Slash => right.ToNumber() == 0 ? CraftValue.Null() : CraftValue.FromNumber(left.ToNumber() / right.ToNumber()), // as /= and built worlds
                TokenType.Percent => CraftValue.FromNumber(left.ToNumber() % right.ToNumber()),
                TokenType.PercentPercent => CraftValue.FromNumber(MathMod(left.ToNumber(), right.ToNumber())),
                TokenType.EqualEqual => CraftValue.FromBool(IsEqual(left, right)),
                TokenType.NotEqual => CraftValue.FromBool(!IsEqual(left, right)),
                TokenType.LessGreater => CraftValue.FromBool(!IsEqual(left, right)),
                TokenType.TildeEqual => CraftValue.FromBool(ApproxEqual(left, right)),
                TokenType.TildeExclaim => CraftValue.FromBool(!ApproxEqual(left, right)),
                TokenType.LessGreaterEqual => CraftValue.FromNumber(CompareValues(left, right)),
                TokenType.Less => CraftValue.FromBool(CompareValues(left, right) < 0),
                TokenType.Greater => CraftValue.FromBool(CompareValues(left, right) > 0),
                TokenType.LessEqual => CraftValue.FromBool(CompareValues(left, right) <= 0),
                TokenType.GreaterEqual => CraftValue.FromBool(CompareValues(left, right) >= 0),
                TokenType.In => CraftValue.FromBool(right.Type == "list"
                    ? right.ListItems.Any(item => IsEqual(left, item)) || right.ListAssociative.ContainsKey(left.ToString())
                    : WorldRegistry.ContentsOf(right).Any(item => IsEqual(left, item))), // X in an atom: in its contents
                TokenType.And => CraftValue.FromBool(left.IsTruthy() && right.IsTruthy()),
                TokenType.Or => CraftValue.FromBool(left.IsTruthy() || right.IsTruthy()),
                TokenType.Ampersand => left.Type == "list" && right.Type == "list"
                    ? IntersectLists(left, right)
                    : CraftValue.FromNumber((long)left.ToNumber() & (long)right.ToNumber()),
                TokenType.Pipe => left.Type == "list" && right.Type == "list"
                    ? UnionLists(left, right)
                    : CraftValue.FromNumber((long)left.ToNumber() | (long)right.ToNumber()),
                TokenType.Caret => left.Type == "list" && right.Type == "list"
                    ? SymmetricDifferenceLists(left, right)
                    : CraftValue.FromNumber((long)left.ToNumber() ^ (long)right.ToNumber()),
                TokenType.AmpersandAmpersand => CraftValue.FromBool(left.IsTruthy() && right.IsTruthy()),
                TokenType.PipePipe => CraftValue.FromBool(left.IsTruthy() || right.IsTruthy()),
                TokenType.CaretCaret => CraftValue.FromBool(left.IsTruthy() ^ right.IsTruthy()),
                TokenType.Coalesce => left.IsTruthy() ? left : right,
                _ => CraftValue.Null()
            };
        }

        /// <summary>
        /// Only the chosen branch is evaluated, and its result is returned unconverted.
        /// </summary>
        public object VisitTernaryExpr(TernaryExpr expr)
        {
            var condition = ToCraftValue(Evaluate(expr.Condition));
            return condition.IsTruthy()
                ? Evaluate(expr.ThenBranch)
                : Evaluate(expr.ElseBranch);
        }

        public object VisitCoalesceExpr(CoalesceExpr expr)
        {
            // x ?: y → if x is numeric null (0) or empty string, use y
            var left = ToCraftValue(Evaluate(expr.Left));
            // A falsy left value selects the right side, which is evaluated only then.
            if (!left.IsTruthy())
                return Evaluate(expr.Right);
            return left;
        }

        /// <summary>
        /// True when the value's type equals the target path or has it as an ancestor; a bare
        /// target gains a leading slash. E.g. a /mob/player value against 'mob' walks /mob/player
        /// to its parent /mob and matches. The walk stops at a type the registry does not know.
        /// </summary>
        private bool CheckTypeHierarchy(CraftValue value, CraftValue typePath)
        {
            var targetType = typePath.ToString();
            if (!targetType.StartsWith("/")) targetType = "/" + targetType;

            var current = value.Type;
            if (current == targetType) return true;

            // Walk up the value's type chain
            var walker = current;
            while (walker != null)
            {
                var typeDef = TypeRegistry.Get(walker);
                if (typeDef == null)
                    break;
                if (typeDef.ParentPath == targetType)
                    return true;
                walker = typeDef.ParentPath;
            }
            return false;
        }

        /// <summary>
        /// The value is evaluated before any part of the target, so in L[i] = f() the call f() runs
        /// before L and i are read.
        /// </summary>
        public object VisitAssignExpr(AssignExpr expr)
        {
            var value = ToCraftValue(Evaluate(expr.Value));

            // *ptr = value writes through the pointer instead of assigning to a dereferenced copy.
            if (expr.Target is UnaryExpr { Operator.Type: TokenType.Star } derefTarget)
            {
                var ptrVal = ToCraftValue(Evaluate(derefTarget.Right));
                if (ptrVal.RawValue is CraftPointer ptr)
                {
                    ptr.Write(value);
                    return value;
                }
                else
                {
                    // A dereference target that is not a pointer is an error, not a silent no-op.
                    throw new RuntimeError($"Cannot assign through '*': expected a pointer, got {ptrVal.Type}.");
                }
            }

            if (TryPointerTarget(expr.Target, out var pointer))
            {
                pointer!.Write(value);
            }
            else if (expr.Target is VariableExpr target)
            {
                // Set works on the environment chain; whether an undeclared name is created or
                // rejected is up to Environment.Set.
                _currentEnv.Set(target.Name, value);
            }
            else if (expr.Target is MemberAccessExpr member)
            {
                var obj = ToCraftValue(Evaluate(member.Object));
                obj.SetVar(member.MemberName, value); // setting loc moves without asking Exit() or Enter(), as in the built world
            }
            else if (expr.Target is IndexExpr idx)
            {
                var obj = ToCraftValue(Evaluate(idx.Target));
                var key = ToCraftValue(Evaluate(idx.Index));
                obj.SetIndex(key, value);
            }
            else
            {
                // The error names the target's node kind and operators, so the odd left side a
                // parse produced can be traced.
                var description = expr.Target switch
                {
                    UnaryExpr unary => $"unary {unary.Operator.Type} ('{unary.Operator.Value}')",
                    BinaryExpr binary => $"binary {binary.Operator.Type} ('{binary.Operator.Value}') with {DescribeTarget(binary.Left)} left operand and {DescribeTarget(binary.Right)} right operand",
                    Expr unknown => unknown.GetType().Name,
                    _ => expr.Target?.GetType().Name ?? "unknown"
                };
                throw new RuntimeError($"Invalid assignment target: {description}.");
            }

            return value;
        }

        private static string DescribeTarget(Expr expression)
        {
            return expression switch
            {
                UnaryExpr unary => $"unary {unary.Operator.Type} ('{unary.Operator.Value}')/{DescribeTarget(unary.Right)}",
                VariableExpr variable => $"variable '{variable.Name}'",
                BinaryExpr binary => $"binary {binary.Operator.Type} ('{binary.Operator.Value}')",
                Expr unknown => unknown.GetType().Name,
                _ => "null expression"
            };
        }

        /// <summary>
        /// Reads the value a type path declares for a member; a path without a leading slash gains
        /// one, and an unknown var gives null.
        /// </summary>
        public object VisitScopeAccessExpr(ScopeAccessExpr expr)
        {
            // Resolve var from type definition
            var value = TypeRegistry.ResolveVar(expr.TypePath.StartsWith("/") ? expr.TypePath : "/" + expr.TypePath, expr.MemberName);
            return value ?? CraftValue.Null();
        }

        public object VisitNullConditionalMemberExpr(NullConditionalMemberExpr expr)
        {
            // A non-CraftValue result or the null value short-circuits to null; the member lookup
            // runs only on a real object.
            var obj = Evaluate(expr.Object) as CraftValue;
            if (obj == null || obj.Type == "null")
                return CraftValue.Null();
            return obj.GetVar(expr.MemberName) ?? CraftValue.Null();
        }

        public object VisitNullConditionalIndexExpr(NullConditionalIndexExpr expr)
        {
            // The index is evaluated only when the object is not null.
            var obj = Evaluate(expr.Object) as CraftValue;
            if (obj == null || obj.Type == "null")
                return CraftValue.Null();
            var index = ToCraftValue(Evaluate(expr.Index));
            return obj.GetIndex(index);
        }

        /// <summary>
        /// Builds a callable /proc value. An expression body is wrapped in a single return
        /// statement, and the scope current now is stored as the closure scope ExecuteLambdaForVm
        /// runs it in.
        /// </summary>
        public object VisitLambdaExpr(LambdaExpr expr)
        {
            var lambdaVal = new CraftValue("/proc") { IsLambda = true };
            lambdaVal.LambdaParameters = expr.Parameters.Select(p => p.Value).ToList();
            lambdaVal.LambdaBody = expr.IsExpressionBody
                ? new List<Stmt> { new ReturnStmt(expr.ExpressionBody!, expr.Token) }
                : expr.Body!;
            lambdaVal.LambdaEnv = _currentEnv; // closure capture
            lambdaVal.LambdaToken = expr.Token;
            return lambdaVal;
        }

        /// <summary>
        /// Reads the target, combines it with the value and stores the result back. A member's
        /// object, or an index's list and key, is evaluated once for both steps.
        /// </summary>
        public object VisitCompoundAssignExpr(CompoundAssignExpr expr)
        {
            var value = ToCraftValue(Evaluate(expr.Value));
            CraftValue oldValue;
            CraftValue? obj = null, key = null; // a member's object or an index's list and key, evaluated once for the read and the store

            if (TryPointerTarget(expr.Target, out var pointer))
            {
                oldValue = pointer!.Read();
            }
            else if (expr.Target is VariableExpr target)
            {
                oldValue = _currentEnv.Get(target.Name);
            }
            else if (expr.Target is MemberAccessExpr member)
            {
                oldValue = (obj = ToCraftValue(Evaluate(member.Object))).GetVar(member.MemberName) ?? CraftValue.Null();
            }
            else if (expr.Target is IndexExpr idx)
            {
                obj = ToCraftValue(Evaluate(idx.Target));
                key = ToCraftValue(Evaluate(idx.Index));
                oldValue = obj.GetIndex(key);
            }
            else
            {
                throw new RuntimeError("Invalid compound assignment target.");
            }

            // The operator minus its '=' goes to the matrix/vector arithmetic first, so '+='
            // becomes '+' and '**=' becomes '**'. Lists change in place: L += x appends x, L += L2
            // appends L2's items and keys, and L -= x removes it. x /= 0 stores null; a &&= b
            // keeps a when falsy and otherwise takes b.
            var result = BuiltinProcs.MatrixOrVectorArithmetic(expr.Operator.Value[..^1], oldValue, value) ?? expr.Operator.Type switch
            {
                TokenType.PlusEqual => oldValue.Type == "list"
                    ? value.Type == "list" ? AddList(oldValue, value) : AddItemToList(oldValue, value)
                    : Add(oldValue, value),
                TokenType.MinusEqual => oldValue.Type == "list"
                    ? SubtractFromList(oldValue, value, false)
                    : CraftValue.FromNumber(oldValue.ToNumber() - value.ToNumber()),
                TokenType.StarEqual => CraftValue.FromNumber(oldValue.ToNumber() * value.ToNumber()),
                TokenType.StarStarEqual => CraftValue.FromNumber(Math.Pow(oldValue.ToNumber(), value.ToNumber())),
                TokenType.SlashEqual => value.ToNumber() == 0 ? CraftValue.Null() : CraftValue.FromNumber(oldValue.ToNumber() / value.ToNumber()),
                TokenType.PercentEqual => CraftValue.FromNumber(oldValue.ToNumber() % value.ToNumber()),
                TokenType.PercentPercentEqual => CraftValue.FromNumber(MathMod(oldValue.ToNumber(), value.ToNumber())),
                TokenType.AmpersandEqual => CraftValue.FromNumber((long)oldValue.ToNumber() & (long)value.ToNumber()),
                TokenType.PipeEqual => CraftValue.FromNumber((long)oldValue.ToNumber() | (long)value.ToNumber()),
                TokenType.CaretEqual => CraftValue.FromNumber((long)oldValue.ToNumber() ^ (long)value.ToNumber()),
                TokenType.LessLessEqual => HandleShiftLeft(oldValue, value),
                TokenType.GreaterGreaterEqual => HandleShiftRight(oldValue, value),
                TokenType.AmpersandAmpersandEqual => oldValue.IsTruthy() ? value : oldValue, // as && and ||, the deciding value
                TokenType.PipePipeEqual => oldValue.IsTruthy() ? oldValue : value,
                // := assignment (used with statpanel val) — just assignment, no compound
                TokenType.ColonEqual => value,
                _ => throw new RuntimeError("Unknown compound operator " + expr.Operator.Value)
            };
            // When both sides are vectors, the result's x, y, z and len are copied into the
            // original vector (missing axes as 0, a missing len as 2), and the original is what
            // gets stored back.
            if (TypeRegistry.IsSubtypeOf(oldValue.Type, "/vector") && TypeRegistry.IsSubtypeOf(result.Type, "/vector"))
            {
                // As in built worlds (and DM): a vector's += and the like change the vector itself, not make a third one.
                foreach (var axis in new[] { "x", "y", "z", "len" })
                    oldValue.SetVar(axis, result.GetVar(axis) ?? CraftValue.FromNumber(axis == "len" ? 2 : 0));
                result = oldValue;
            }

            // The store mirrors the read; unknown targets have already thrown above.
            if (TryPointerTarget(expr.Target, out var updatePointer))
            {
                updatePointer!.Write(result);
            }
            else if (expr.Target is VariableExpr updateTarget)
            {
                _currentEnv.Set(updateTarget.Name, result);
            }
            else if (expr.Target is MemberAccessExpr updateMember)
            {
                obj!.SetVar(updateMember.MemberName, result);
            }
            else if (expr.Target is IndexExpr)
            {
                obj!.SetIndex(key!, result);
            }

            return result;
        }

        /// <summary>
        /// x++ and x-- on variables and members, yielding the number before the change. E.g. with x
        /// = 4, x++ stores 5 and yields 4.
        /// </summary>
        public object VisitPostfixExpr(PostfixExpr expr)
        {
            // Get current value
            CraftValue currentValue;
            CraftValue? owner = null; // a member's object, evaluated once for the read and the store
            if (expr.Target is VariableExpr target)
                currentValue = _currentEnv.Get(target.Name);
            else if (expr.Target is MemberAccessExpr member)
                currentValue = (owner = ToCraftValue(Evaluate(member.Object))).GetVar(member.MemberName) ?? CraftValue.Null();
            else throw new RuntimeError("Invalid postfix target.");

            var original = currentValue.ToNumber();

            // For alist/list types: ++ appends, -- removes last
            CraftValue? newValue = null;
            // On a list, ++ duplicates the last item and -- removes it, changing the list in
            // place; an empty list is left as it is.
            if (currentValue.Type == "list")
            {
                if (expr.Operator.Type == TokenType.MinusMinus)
                {
                    if (currentValue.ListItems.Count > 0)
                        currentValue.ListItems.RemoveAt(currentValue.ListItems.Count - 1);
                    newValue = currentValue;
                }
                else if (expr.Operator.Type == TokenType.PlusPlus)
                {
                    if (currentValue.ListItems.Count > 0)
                    {
                        var last = currentValue.ListItems[^1];
                        currentValue.ListItems.Add(last); // duplicate last element
                    }
                    newValue = currentValue;
                }
            }
            else
            {
                // Regular numeric increment/decrement
                var updated = expr.Operator.Type == TokenType.PlusPlus
                    ? original + 1
                    : original - 1;
                newValue = CraftValue.FromNumber(updated);
            }

            var resultValue = newValue ?? currentValue;

            // Store back
            if (expr.Target is VariableExpr t)
                _currentEnv.Set(t.Name, resultValue);
            else if (expr.Target is MemberAccessExpr m)
                owner!.SetVar(m.MemberName, resultValue);

            // For a list the result is the list's number conversion, not the list.
            return CraftValue.FromNumber(original);
        }

        /// <summary>
        /// Prefix form: the same update as postfix, but it yields the new value. With x = 4, ++x
        /// stores and yields 5, and ++L yields the list itself.
        /// </summary>
        public object VisitPrefixExpr(PrefixExpr expr)
        {
            // Same logic as postfix but returns new value
            CraftValue currentValue;
            CraftValue? owner = null;
            if (expr.Target is VariableExpr target)
                currentValue = _currentEnv.Get(target.Name);
            else if (expr.Target is MemberAccessExpr member)
                currentValue = (owner = ToCraftValue(Evaluate(member.Object))).GetVar(member.MemberName) ?? CraftValue.Null();
            else throw new RuntimeError("Invalid prefix target.");

            var original = currentValue.ToNumber();
            CraftValue? newValue = null;

            if (currentValue.Type == "list")
            {
                if (expr.Operator.Type == TokenType.MinusMinus)
                {
                    if (currentValue.ListItems.Count > 0)
                        currentValue.ListItems.RemoveAt(currentValue.ListItems.Count - 1);
                    newValue = currentValue;
                }
                else if (expr.Operator.Type == TokenType.PlusPlus)
                {
                    if (currentValue.ListItems.Count > 0)
                    {
                        var last = currentValue.ListItems[^1];
                        currentValue.ListItems.Add(last);
                    }
                    newValue = currentValue;
                }
            }
            else
            {
                var updated = expr.Operator.Type == TokenType.PlusPlus
                    ? original + 1
                    : original - 1;
                newValue = CraftValue.FromNumber(updated);
            }

            var result = newValue ?? currentValue;

            if (expr.Target is VariableExpr t)
                _currentEnv.Set(t.Name, result);
            else if (expr.Target is MemberAccessExpr m)
                owner!.SetVar(m.MemberName, result);

            return result;
        }

        public object VisitMemberAccessExpr(MemberAccessExpr expr)
        {
            var obj = ToCraftValue(Evaluate(expr.Object));
            return obj.GetVar(expr.MemberName) ?? CraftValue.Null();
        }

        /// <summary>
        /// Calls obj.Method(args). Arguments are split into positional and named ones. A builtin
        /// object method of that name takes precedence over a proc; otherwise the proc runs
        /// synchronously in a fresh scope owned by obj.
        /// </summary>
        public object VisitMethodCallExpr(MethodCallExpr expr)
        {
            var obj = ToCraftValue(Evaluate(expr.Object));
            // With ?. a null receiver yields null before any argument is evaluated.
            if (expr.NullConditional && obj.Type == "null")
                return obj;
            var args = new List<CraftValue>();
            var namedArguments = new Dictionary<string, CraftValue>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in expr.Arguments)
            {
                // arglist(L) spreads a list: items with an associated value become named
                // arguments, the rest positional. E.g. an item 'b' associated with 2 is passed as
                // b=2, while a plain item 1 is passed by position.
                if (a is CallExpr { Callee: "arglist", Arguments: { Count: 1 } } arglistCall)
                {
                    var packedArguments = ToCraftValue(Evaluate(arglistCall.Arguments[0]));
                    // A non-list arglist contributes nothing.
                    if (packedArguments.Type != "list")
                        continue;
                    foreach (var packedArgument in packedArguments.ListItems)
                    {
                        var key = packedArgument.ToString();
                        if (packedArguments.ListAssociative.TryGetValue(key, out var namedArg))
                            namedArguments[key] = namedArg;
                        else
                            args.Add(packedArgument);
                    }
                    continue;
                }

                if (a is AssignExpr { Target: VariableExpr argName } namedArgument)
                {
                    namedArguments[argName.Name] = ToCraftValue(Evaluate(namedArgument.Value));
                    continue;
                }

                args.Add(ToCraftValue(Evaluate(a)));
            }

            // list Copy and Cut accept Start and End by name: L.Copy(End=3) becomes L.Copy(1, 3),
            // and L.Cut(Start=2) becomes L.Cut(2).
            if (obj.Type == "list" && namedArguments.Count > 0
                && (expr.MethodName.Equals("Copy", StringComparison.OrdinalIgnoreCase)
                    || expr.MethodName.Equals("Cut", StringComparison.OrdinalIgnoreCase)))
            {
                var adjusted = new List<CraftValue>(args);
                if (namedArguments.TryGetValue("Start", out var start))
                {
                    if (adjusted.Count == 0) adjusted.Add(start);
                    else adjusted[0] = start;
                }
                if (namedArguments.TryGetValue("End", out var end))
                {
                    while (adjusted.Count < 1) adjusted.Add(CraftValue.FromNumber(1));
                    if (adjusted.Count == 1) adjusted.Add(end);
                    else adjusted[1] = end;
                }
                args = adjusted;
            }
            else if (namedArguments.Count > 0 && BuiltinProcs.IsInstanceOfType(obj, "/matrix"))
            {
                if (expr.MethodName.Equals("Scale", StringComparison.OrdinalIgnoreCase)
                    || expr.MethodName.Equals("Translate", StringComparison.OrdinalIgnoreCase))
                {
                    args = new List<CraftValue>();
                    if (namedArguments.TryGetValue("x", out var x)) args.Add(x);
                    if (namedArguments.TryGetValue("y", out var y)) args.Add(y);
                }
                else if (expr.MethodName.Equals("Turn", StringComparison.OrdinalIgnoreCase)
                    && namedArguments.TryGetValue("angle", out var angle))
                {
                    args = new List<CraftValue> { angle };
                }
            }
            else if (namedArguments.Count > 0 && BuiltinProcs.IsInstanceOfType(obj, "/vector")
                && expr.MethodName.Equals("Interpolate", StringComparison.OrdinalIgnoreCase))
            {
                args = new List<CraftValue>();
                if (namedArguments.TryGetValue("vector", out var vector)
                    || namedArguments.TryGetValue("other", out vector))
                    args.Add(vector);
                if (namedArguments.TryGetValue("amount", out var amount)) args.Add(amount);
            }

            // Built-in object methods (no proc definition)
            if (BuiltinProcs.TryInvokeObjectMethod(obj, expr.MethodName, args, out var builtinResult))
                return builtinResult;

            // A receiver without the proc is a runtime error naming its type.
            var proc = obj.GetProc(expr.MethodName);
            if (proc == null)
            {
                throw new RuntimeError(
                    $"Procedure '{expr.MethodName}' not found on {obj.Type}.");
            }

            // Named arguments must match declared parameters, compared case-insensitively.
            ValidateNamedArguments(proc, namedArguments);

            // Set up environment — NO proc locals on obj! Procs are like functions.
            var env = new Environment(_globalEnv, obj);
            env.Define("src", obj);
            env.Define(".", CraftValue.Null());
            var currentUsr = _currentEnv.Has("usr") ? _currentEnv.Get("usr") : CraftValue.Null();
            env.Define("usr", currentUsr);
            env.Define("__method_name", CraftValue.FromString(expr.MethodName));
            env.Define("__method_owner", CraftValue.FromString(proc.OwnerType ?? obj.Type)); // ..() goes above the proc's own type
            // callee describes this call: name, owner type, args, a proc value wrapping the
            // ProcStmt, src, usr, and caller, the callee of the calling scope. callee.caller
            // therefore chains back through nested calls.
            var calleeDatum = TypeRegistry.Instantiate("/callee", null, null);
            calleeDatum.SetVar("name", CraftValue.FromString(expr.MethodName));
            calleeDatum.SetVar("owner", CraftValue.FromString(obj.Type));
            calleeDatum.SetVar("args", CraftValue.FromList(args));
            var calleeProc = new CraftValue("/proc") { RawValue = proc };
            calleeProc.SetVar("name", CraftValue.FromString(expr.MethodName));
            calleeProc.SetVar("type", CraftValue.FromString(obj.Type));
            calleeDatum.SetVar("proc", calleeProc);
            calleeDatum.SetVar("src", obj);
            calleeDatum.SetVar("usr", _currentEnv.Has("usr") ? _currentEnv.Get("usr") : CraftValue.Null());
            calleeDatum.SetVar("caller", _currentEnv.Has("callee") ? _currentEnv.Get("callee") : CraftValue.Null());
            calleeDatum.SetVar("type", CraftValue.FromString("/callee"));
            env.Define("callee", calleeDatum);
            env.Define("caller", _currentEnv.Has("callee") ? _currentEnv.Get("callee") : CraftValue.Null());

            // Bind positional and named arguments. Missing parameters use their declared default expression.
            var namedBoundArgs = new List<CraftValue>();
            int positionalIdx = 0;
            // Each parameter takes a named argument of its name, else the next unused positional
            // one, else its default evaluated in the caller's scope, else null. E.g. proc(x, y, z)
            // called as f(1, 2, y = 9) binds x=1, y=9, z=2.
            for (int i = 0; i < proc.Parameters.Count; i++)
            {
                var paramName = proc.Parameters[i].Value;
                CraftValue val;
                if (namedArguments.TryGetValue(paramName, out var namedValue))
                    val = namedValue;
                else if (positionalIdx < args.Count)
                    val = args[positionalIdx++];
                else if (i < proc.ParameterDefaults.Count && proc.ParameterDefaults[i] != null)
                    val = ToCraftValue(Evaluate(proc.ParameterDefaults[i]!));
                else
                    val = CraftValue.Null();
                env.Define(paramName, val);
                namedBoundArgs.Add(val);
            }
            // args lists the positional arguments followed by the named values; __proc_args lists
            // the bound parameter values in parameter order, which a bare . call reuses.
            var combinedArgs = new List<CraftValue>(args);
            combinedArgs.AddRange(namedArguments.Values);
            env.Define("args", CraftValue.FromList(combinedArgs));
            env.Define("__proc_args", CraftValue.FromList(namedBoundArgs));

            var callerProc = _currentProc;
            _currentProc = proc;
            // Runs the body to completion on this thread, since expression evaluation cannot
            // await.
            var result = ExecuteBlock(proc.Body, env).GetAwaiter().GetResult();
            _currentProc = callerProc;

            if (result.IsReturn)
                return result.ReturnValue!;
            // Without a return the result is the proc's . variable.
            return env.Get(".");
        }

        public object VisitIndexExpr(IndexExpr expr)
        {
            var obj = ToCraftValue(Evaluate(expr.Target));
            var index = ToCraftValue(Evaluate(expr.Index));
            return obj.GetIndex(index);
        }

        /// <summary>
        /// Creates an instance for new T(args). Named and positional arguments are collected as for
        /// calls, then New() runs, then init(), then atoms are placed from the arguments and the
        /// instance is registered in the world.
        /// </summary>
        public object VisitNewExpr(NewExpr expr)
        {
            var args = new List<CraftValue>();
            var namedArguments = new Dictionary<string, CraftValue>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in expr.Arguments)
            {
                if (a is AssignExpr { Target: VariableExpr argName } namedArgument)
                {
                    namedArguments[argName.Name] = ToCraftValue(Evaluate(namedArgument.Value));
                    continue;
                }

                args.Add(ToCraftValue(Evaluate(a)));
            }

            // new T, where T is a var holding a type path, makes that type
            var typePath = !expr.TypePath.Contains('/') && _currentEnv.Has(expr.TypePath) ? _currentEnv.Get(expr.TypePath).ToString() : expr.TypePath;
            // /list is not made through the registry: new /list(3) gives three nulls, and other
            // forms give a list of the arguments. T may also be a variable holding a path, when
            // its name has no slash and the scope defines it.
            if (typePath.TrimStart('/') == "list")
                return args is [{ Type: "num" } size] // new /list(3): three empty slots
                    ? CraftValue.FromList(Enumerable.Range(0, (int)size.ToNumber()).Select(_ => CraftValue.Null()).ToList())
                    : CraftValue.FromList(args);

            // Create a new instance from TypeRegistry
            var datum = TypeRegistry.Instantiate(typePath, null, initExpr => ToCraftValue(Evaluate(initExpr)));

            // Call .New() proc if defined
            var newProc = datum.GetProc("New");
            // Parameters bind named first, then positional, then defaults, as for method calls;
            // here __proc_args and args both hold only the positional arguments.
            if (newProc != null)
            {
                var env = new Environment(_globalEnv, datum);
                env.Define("src", datum);
                var currentUsr = _currentEnv.Has("usr") ? _currentEnv.Get("usr") : CraftValue.Null();
                env.Define("usr", currentUsr);
                env.Define("__method_name", CraftValue.FromString("New"));
                env.Define("__method_owner", CraftValue.FromString(newProc.OwnerType ?? datum.Type));

                // Parameters first (named, positional, then declared defaults), then args alias
                for (int i = 0, positional = 0; i < newProc.Parameters.Count; i++)
                {
                    var paramName = newProc.Parameters[i].Value;
                    var val = namedArguments.TryGetValue(paramName, out var named) ? named
                        : positional < args.Count ? args[positional++]
                        : i < newProc.ParameterDefaults.Count && newProc.ParameterDefaults[i] != null ? ToCraftValue(Evaluate(newProc.ParameterDefaults[i]!))
                        : CraftValue.Null();
                    env.Define(paramName, val);
                }
                var argsList = args.ToList();
                env.Define("__proc_args", CraftValue.FromList(argsList));
                env.Define("args", CraftValue.FromList(argsList));

                // Database, regex and savefile instances try their builtin New first; when it
                // handles the call, the user-defined New body does not run.
                if (!((TypeRegistry.IsSubtypeOf(datum.Type, "/database") || TypeRegistry.IsSubtypeOf(datum.Type, "/regex") || TypeRegistry.IsSubtypeOf(datum.Type, "/savefile"))
                    && BuiltinProcs.TryInvokeObjectMethod(datum, "New", args, out _)))
                    ExecuteBlock(newProc.Body, env).GetAwaiter().GetResult();

                // Call init() proc if defined
                var initProc = datum.GetProc("init");
                // init() runs only for types that also have New(), right after it. It takes
                // positional arguments only, with no defaults.
                if (initProc != null)
                {
                    var initEnv = new Environment(_globalEnv, datum);
                    initEnv.Define("src", datum);
                    var initUsr = _currentEnv.Has("usr") ? _currentEnv.Get("usr") : CraftValue.Null();
                    initEnv.Define("usr", initUsr);
                    initEnv.Define("__method_name", CraftValue.FromString("init"));
                    initEnv.Define("__method_owner", CraftValue.FromString(initProc.OwnerType ?? datum.Type));

                    for (int i = 0; i < initProc.Parameters.Count; i++)
                    {
                        var paramName = initProc.Parameters[i].Value;
                        var val = i < args.Count ? args[i] : CraftValue.Null();
                        initEnv.Define(paramName, val);
                    }
                    var initArgs = new List<CraftValue>();
                    for (int i = 0; i < initProc.Parameters.Count; i++)
                        initArgs.Add(i < args.Count ? args[i] : CraftValue.Null());
                    initEnv.Define("__proc_args", CraftValue.FromList(initArgs));

                    ExecuteBlock(initProc.Body, initEnv).GetAwaiter().GetResult();
                }
            }

            // Set x/y/z from arguments for /atom defaults
            if (args.Count >= 1 && datum.Type != null)
            {
                // Check if this type extends /atom
                string? checkType = datum.Type;
                // Atoms are found by walking the parent chain up to /atom. A turf given a turf
                // takes its place; an object argument becomes loc; otherwise the arguments are x,
                // y and z, e.g. new /obj(3, 4, 1) sets x=3, y=4, z=1.
                bool isAtomType = false;
                while (checkType != null)
                {
                    if (checkType == "/atom") { isAtomType = true; break; }
                    var ti = TypeRegistry.Get(checkType);
                    if (ti == null) break;
                    checkType = ti.ParentPath;
                }
                if (isAtomType && TypeRegistry.IsSubtypeOf(datum.Type, "/turf") && TypeRegistry.IsSubtypeOf(args[0].Type, "/turf"))
                    WorldRegistry.TakeTurfPlace(datum, args[0]); // new /turf/T(turf)
                else if (isAtomType && args[0].Type.StartsWith("/", StringComparison.Ordinal)) datum.SetVar("loc", args[0]); // new /obj(loc)
                else if (isAtomType && args.Count >= 1) datum.SetVar("x", args[0]);
                if (isAtomType && args.Count >= 2 && !args[0].Type.StartsWith("/", StringComparison.Ordinal)) datum.SetVar("y", args[1]);
                if (isAtomType && args.Count >= 3 && !args[0].Type.StartsWith("/", StringComparison.Ordinal)) datum.SetVar("z", args[2]);
            }

            // Register in world contents
            if (datum.Type != "world" && datum.Type != "client"
                && datum.Type != "savefile" && datum.Type != "matrix"
                && datum.Type != "color" && datum.Type != "icon" && datum.Type != "sound" && datum.Type != "image" && datum.Type != "screen"
                && datum.Type != "list"
                && datum.Type != "null" && datum.Type != "num" && datum.Type != "text" && datum.Type != "bool"
                && datum.Type != "proc")
            {
                // Everything except the listed plain type names is registered, so datums become
                // world contents too.
                WorldRegistry.Register(datum);
            }

            return datum;
        }

        /// <summary>
        /// Each part is converted with ToText, the form a value takes inside a string.
        /// </summary>
        public object VisitInterpolatedStringExpr(InterpolatedStringExpr expr)
        {
            var sb = new StringBuilder();
            foreach (var part in expr.Parts)
            {
                var val = ToCraftValue(Evaluate(part));
                sb.Append(val.ToText());
            }
            return CraftValue.FromString(sb.ToString());
        }

        public object VisitAsExpr(AsExpr expr)
        {
            // x as T on input(...) filters the input by type and optional choices instead of
            // converting the answer afterwards; named arguments are rejected.
            if (expr.Operand is CallExpr { Callee: var builtinName, Arguments: var builtinArguments }
                && builtinName.Equals("input", StringComparison.OrdinalIgnoreCase))
            {
                var evaluatedArguments = EvaluateExpandedArguments(builtinArguments, out var namedArguments);
                if (namedArguments.Count > 0)
                    throw new RuntimeError("input() does not accept named arguments.");
                var choices = expr.InputChoices == null ? null : ToCraftValue(Evaluate(expr.InputChoices));
                return BuiltinProcs.ExecuteInputFiltered(evaluatedArguments, expr.TypePath, choices);
            }

            var value = ToCraftValue(Evaluate(expr.Operand));
            var type = expr.TypePath;

            // num, text and bool convert. Any other path returns the value when its type is or
            // descends from that path, and null otherwise.
            if (type == "num" || type == "/num")
                return CraftValue.FromNumber(value.ToNumber());
            if (type == "text" || type == "/text")
                return CraftValue.FromString(value.ToString());
            if (type == "bool" || type == "/bool")
                return CraftValue.FromBool(value.IsTruthy());

            return CheckTypeHierarchy(value, CraftValue.FromString(type)) ? value : CraftValue.Null();
        }

        /// <summary>
        /// Resolves a call by name in this order: . and .. calls, stat, the list-proc builtins,
        /// call(), nameof, initial, general builtins unless a user proc shadows them, interpreter
        /// builtins, then user procs and finally src's own procs.
        /// </summary>
        public object VisitCallExpr(CallExpr expr)
        {
            // . proc (call current proc)
            if (expr.Callee == ".")
            {
                // . outside any proc returns null. With no arguments it reuses the current call's
                // bound parameter values; otherwise it binds only the given ones, with null for
                // the rest and no defaults.
                if (_currentProc == null) return CraftValue.Null();
                var args = expr.Arguments.Count == 0
                    ? (_currentEnv.Has("__proc_args") ? _currentEnv.Get("__proc_args").ListItems.ToList() : new List<CraftValue>())
                    : expr.Arguments.Select(a => ToCraftValue(Evaluate(a))).ToList();
                // The new call keeps src, usr and the method names, so ..() still works inside the
                // recursive call.
                var env = new Environment(_globalEnv, _currentEnv.Has("src") ? _currentEnv.Get("src") : null);
                if (_currentEnv.Has("src")) env.Define("src", _currentEnv.Get("src"));
                if (_currentEnv.Has("usr")) env.Define("usr", _currentEnv.Get("usr"));
                if (_currentEnv.Has("__method_name"))
                    env.Define("__method_name", _currentEnv.Get("__method_name"));
                if (_currentEnv.Has("__method_owner"))
                    env.Define("__method_owner", _currentEnv.Get("__method_owner"));
                env.Define(".", CraftValue.Null());
                for (int i = 0; i < _currentProc.Parameters.Count; i++)
                    env.Define(_currentProc.Parameters[i].Value, i < args.Count ? args[i] : CraftValue.Null());
                env.Define("args", CraftValue.FromList(args));
                env.Define("__proc_args", CraftValue.FromList(args));
                var callingProc = _currentProc;
                var previousProc = _currentProc;
                ExecResult subResult;
                try
                {
                    _currentProc = callingProc;
                    subResult = ExecuteBlock(callingProc.Body, env).GetAwaiter().GetResult();
                }
                finally
                {
                    _currentProc = previousProc;
                }
                return subResult.IsReturn ? subResult.ReturnValue! : env.Get(".");
            }

            // .. super call
            if (expr.Callee == "..")
            {
                // ..() needs the method name and owner type a method call defines; reading them
                // outside a method fails as a runtime error.
                string currentMethod, ownerTypePath;
                try
                {
                    currentMethod = _currentEnv.Get("__method_name").ToString();
                    ownerTypePath = _currentEnv.Get("__method_owner").ToString();
                }
                catch
                {
                    throw new RuntimeError("Cannot call ..() outside of a class method.");
                }

                // The search starts at the owner type's parent and climbs until a type declares
                // the method, leaving parentWalker on that type.
                var ownerTypeDef = TypeRegistry.Get(ownerTypePath);
                if (ownerTypeDef == null || ownerTypeDef.ParentPath == null)
                    return CraftValue.Null();

                ProcStmt? superProc = null;
                var parentWalker = ownerTypeDef.ParentPath;
                while (parentWalker != null)
                {
                    var typeDef = TypeRegistry.Get(parentWalker);
                    if (typeDef != null && typeDef.Procs.TryGetValue(currentMethod, out var found))
                    {
                        superProc = found;
                        break;
                    }
                    parentWalker = typeDef?.ParentPath;
                }
                // With no parent proc, Move, Click and DblClick on a client fall back to the
                // built-in client behaviour with the explicit or current arguments.
                if (superProc == null && (currentMethod.Equals("Move", StringComparison.OrdinalIgnoreCase) || currentMethod is "Click" or "DblClick")
                    && TypeRegistry.IsSubtypeOf(ownerTypePath, "/client") && _currentEnv.Has("src"))
                {
                    var moveArgs = expr.Arguments.Count > 0
                        ? expr.Arguments.Select(argument => ToCraftValue(Evaluate(argument))).ToList()
                        : _currentEnv.Has("args") // the arguments this call was given
                            ? _currentEnv.Get("args").ListItems.ToList()
                            : new List<CraftValue>();
                    if (BuiltinProcs.TryClientMethod(_currentEnv.Get("src"), currentMethod, moveArgs, out var clientMoveResult, invokeDefault: true))
                        return clientMoveResult;
                }
                // Parent procs with empty bodies stand for built-in behaviour: client New returns
                // src.mob, Bump with no arguments applies the default mob bump to the first bound
                // argument, and Move tries the movable and then the client default.
                if (superProc == null)
                    return CraftValue.Null();

                // Match BYOND's default proc bodies for common mob actions.
                if (currentMethod == "New" && TypeRegistry.IsSubtypeOf(ownerTypePath, "/client")
                    && superProc.Body.Count == 0 && _currentEnv.Has("src"))
                    return _currentEnv.Get("src").GetVar("mob") ?? CraftValue.Null();
                if (currentMethod == "Bump" && superProc.Body.Count == 0 && _currentEnv.Has("src")
                    && expr.Arguments.Count == 0)
                {
                    var bumped = _currentEnv.Has("__proc_args")
                        ? _currentEnv.Get("__proc_args").ListItems.FirstOrDefault() ?? CraftValue.Null()
                        : CraftValue.Null();
                    BuiltinProcs.TryApplyDefaultMobBump(_currentEnv.Get("src"), bumped);
                    return CraftValue.Null();
                }
                if (currentMethod.Equals("Move", StringComparison.OrdinalIgnoreCase)
                    && superProc.Body.Count == 0 && _currentEnv.Has("src"))
                {
                    var moveArgs = expr.Arguments.Count > 0
                        ? expr.Arguments.Select(argument => ToCraftValue(Evaluate(argument))).ToList()
                        : _currentEnv.Has("args") // the arguments this call was given
                            ? _currentEnv.Get("args").ListItems.ToList()
                            : new List<CraftValue>();
                    if (BuiltinProcs.TryMovableMethod(_currentEnv.Get("src"), currentMethod, moveArgs,
                        out var moveResult, invokeDefault: true))
                        return moveResult;
                    if (BuiltinProcs.TryClientMethod(_currentEnv.Get("src"), currentMethod, moveArgs,
                        out var clientResult, invokeDefault: true))
                        return clientResult;
                }

                // Explicit arguments replace the current ones entirely; ..() with none passes on
                // this call's args.
                List<CraftValue> args;
                if (expr.Arguments.Count > 0)
                    args = expr.Arguments.Select(a => ToCraftValue(Evaluate(a))).ToList();
                else // the arguments this call was given, so the parent's defaults fill the rest
                    args = _currentEnv.Has("args") ? _currentEnv.Get("args").ListItems.ToList() : new List<CraftValue>();

                // Bound built-in signatures mean BYOND has no executable proc body to run.
                if (superProc.Body.Count == 0 && _currentEnv.Has("src")
                    && TypeRegistry.IsSubtypeOf(parentWalker ?? "", "/database")
                    && DatabaseRuntime.TryInvokeProc(_currentEnv.Get("src"), currentMethod, args, out var dbResult))
                    return dbResult;

                // The parent runs with its method owner set to the type it was found on, so a
                // further ..() inside it climbs from there.
                var superEnv = new Environment(_globalEnv, _currentEnv.Has("src") ? _currentEnv.Get("src") : null);
                if (_currentEnv.Has("src")) superEnv.Define("src", _currentEnv.Get("src"));
                if (_currentEnv.Has("usr")) superEnv.Define("usr", _currentEnv.Get("usr"));
                superEnv.Define("args", CraftValue.FromList(args));
                superEnv.Define("__proc_args", CraftValue.FromList(args));
                superEnv.Define(".", CraftValue.Null());
                superEnv.Define("__method_name", CraftValue.FromString(currentMethod));
                superEnv.Define("__method_owner", CraftValue.FromString(parentWalker ?? ""));

                // Parameters bind by position, with defaults for the missing ones; named arguments
                // are not bound on this path.
                for (int i = 0; i < superProc.Parameters.Count; i++)
                {
                    var paramName = superProc.Parameters[i].Value;
                    var val = i < args.Count ? args[i]
                        : i < superProc.ParameterDefaults.Count && superProc.ParameterDefaults[i] != null ? ToCraftValue(Evaluate(superProc.ParameterDefaults[i]!)) : CraftValue.Null();
                    superEnv.Define(paramName, val);
                }

                var superResult = ExecuteBlock(superProc.Body, superEnv).GetAwaiter().GetResult();
                return superResult.IsReturn ? superResult.ReturnValue! : superEnv.Get(".");
            }

            // stat() builtin
            if (expr.Callee == "stat")
            {
                // stat(panel, name, value) with three or more arguments also fills this
                // interpreter's own stat panels.
                var args = expr.Arguments.Select(a => ToCraftValue(Evaluate(a))).ToList();
                if (args.Count >= 3)
                    AddStat(args[0].ToString(), args[1].ToString(), args[2]);
                BuiltinProcs.Execute("stat", args); // the stat panels the Seeker reads (BuiltinProcs.GetStatPanels): stat(name, value) adds to the current statpanel("X")
                return CraftValue.Null();
            }

            // filter/map/reduce/sort builtins - these operate on lists with procs
            if (expr.Callee is "filter" or "map" or "reduce" or "sort")
            {
                // Native filter(type=value...) object builder — keyword args, not positional list.
                // Must NOT be intercepted by ExecuteProcBasedBuiltin.
                if (expr.Callee == "filter" && expr.Arguments.All(argument => argument is AssignExpr))
                {
                    // filter(x = 1, y = 2), with every argument named, builds a /filter object
                    // with those vars; assignments whose target is not a plain name are skipped.
                    var filterObject = TypeRegistry.Instantiate("/filter", null, null);
                    foreach (var argument in expr.Arguments)
                    {
                        if (argument is AssignExpr { Target: VariableExpr property } assignment)
                            filterObject.SetVar(property.Name, ToCraftValue(Evaluate(assignment.Value)));
                    }
                    return filterObject;
                }
                // BYOND form: filter(list) → copy
                if (expr.Callee == "filter" && expr.Arguments.Count == 1)
                {
                    // filter with one argument copies a list's items, not its keys; a non-list
                    // gives an empty list.
                    var listVal = ToCraftValue(Evaluate(expr.Arguments[0]));
                    if (listVal.Type != "list") return CraftValue.FromList();
                    return CraftValue.FromList(listVal.ListItems.ToList());
                }
                // sort(list) falls through to the builtin; every other form runs with its proc.
                if (expr.Callee != "sort" || expr.Arguments.Count > 1)
                    return ExecuteProcBasedBuiltin(expr.Callee, expr.Arguments);
            }

            // call() builtin: call(target, proc_name)(args), call(target, proc_name, args...) or call(/proc/name)(args)
            if (expr.Callee == "call")
            {
                // call(target, name, ...) evaluates every argument first; with fewer than two it
                // yields null.
                var args = expr.Arguments.Select(a => ToCraftValue(Evaluate(a))).ToList();
                if (args.Count < 2) return CraftValue.Null();
                // A target such as '/proc/heal' names the global proc heal, and the second
                // argument's list items become its arguments.
                var target = args[0];
                // call(/proc/name)(args): the path names a global proc
                if (target.ToString() is ['/', 'p', 'r', 'o', 'c', '/', ..] path && _globalEnv.Has(path[6..]) && _globalEnv.Get(path[6..]) is { RawValue: ProcStmt } pathProc)
                    return InvokeProcValue(pathProc, args[1].ListItems);
                var procName = args[1].ToString();
                var callArgs = new List<CraftValue>();
                // A list as the third argument is spread, so call(O, 'f', list(1, 2)) and call(O,
                // 'f', 1, 2) pass the same arguments.
                for (int i = 2; i < args.Count; i++)
                {
                    if (i == 2 && args[i].Type == "list")
                        callArgs.AddRange(args[i].ListItems);
                    else
                        callArgs.Add(args[i]);
                }
                // A null target yields null without calling anything.
                if (target.Type == "null") return CraftValue.Null();
                return InvokeProcOnObject(target, procName, callArgs).GetAwaiter().GetResult();
            }

            // nameof(identifier) returns the source identifier without evaluating it.
            if (expr.Callee.Equals("nameof", StringComparison.OrdinalIgnoreCase)
                && expr.Arguments.Count == 1)
            {
                // nameof reads names from the syntax tree: nameof(x) is 'x', nameof(a.b) is 'b',
                // and nameof(/obj/sword/) is 'sword'. Other argument kinds fall through to the
                // ordinary call handling below.
                switch (expr.Arguments[0])
                {
                    case VariableExpr nameVariable:
                        return CraftValue.FromString(nameVariable.Name);
                    case MemberAccessExpr nameMember:
                        return CraftValue.FromString(nameMember.MemberName);
                    case PathExpr namePath:
                        var segments = namePath.Path.TrimEnd('/').Split('/');
                        return CraftValue.FromString(segments.Length == 0 ? "" : segments[^1]);
                }
            }

            // initial(expression) returns a variable's compile-time initializer.
            if (expr.Callee == "initial" && expr.Arguments.Count == 1
                && expr.Arguments[0] is MemberAccessExpr member)
            {
                // initial(O.v) prefers the object's recorded initial value and falls back to its
                // current one; initial(v) asks the scope the same way.
                var target = ToCraftValue(Evaluate(member.Object));
                return target.GetInitialVar(member.MemberName) ?? target.GetVar(member.MemberName) ?? CraftValue.Null();
            }
            if (expr.Callee == "initial" && expr.Arguments.Count == 1
                && expr.Arguments[0] is VariableExpr variable)
                return _currentEnv.GetInitial(variable.Name) ?? _currentEnv.Get(variable.Name);

            // Built-in functions (global console-style output)
            // If the user has defined their own proc with the same name as a builtin,
            // prefer the user-defined proc.
            bool hasUserProc = _currentEnv.Has(expr.Callee) && _currentEnv.Get(expr.Callee).RawValue is ProcStmt;
            // A user-defined global proc of the same name wins over a builtin.
            if (BuiltinProcs.IsBuiltin(expr.Callee) && !hasUserProc)
            {
                // list() with named args creates an assoc list: list(name="Alice", age=30); alist() alike
                if ((expr.Callee.Equals("list", StringComparison.OrdinalIgnoreCase) || expr.Callee.Equals("alist", StringComparison.OrdinalIgnoreCase))
                    && expr.Arguments.Any(argument => argument is AssignExpr))
                {
                    // list(name = v) and alist(...) build keyed lists: a plain variable name is
                    // used as the key text, any other target is evaluated as the key, and unnamed
                    // arguments are appended as items.
                    var list = CraftValue.FromList();
                    list.IsAlist = expr.Callee.Equals("alist", StringComparison.OrdinalIgnoreCase);
                    foreach (var argument in expr.Arguments)
                    {
                        if (argument is AssignExpr assignment)
                        {
                            var key = assignment.Target is VariableExpr named
                                ? CraftValue.FromString(named.Name)
                                : ToCraftValue(Evaluate(assignment.Target));
                            list.SetIndex(key, ToCraftValue(Evaluate(assignment.Value)));
                        }
                        else
                        {
                            list.ListItems.Add(ToCraftValue(Evaluate(argument)));
                        }
                    }
                    return list;
                }

                // Other builtins get arglist-expanded positional and named arguments.
                var arguments = EvaluateExpandedArguments(expr.Arguments, out var namedArguments);
                return BuiltinProcs.Execute(expr.Callee, arguments, namedArguments);
            }

            // Interpreter-level builtins (need async or direct callbacks)
            if (expr.Callee is "trigger_event" or "show_overlays" or "simulate_bump"
                or "simulate_exit" or "apply_overlays" or "simulate_click"
                or "simulate_enter" or "update_overlays")
            {
                // These builtins print notices or invoke procs on the given atoms through
                // ExecuteInterpreterBuiltin.
                var args = expr.Arguments.Select(a => ToCraftValue(Evaluate(a))).ToList();
                return ExecuteInterpreterBuiltin(expr.Callee, args);
            }

            // Load function from user-defined procs
            var funcVal = _currentEnv.Has(expr.Callee) ? _currentEnv.Get(expr.Callee) : null;
            // A name that is not a proc value may still be one of src's procs, called as if
            // written src.name(); otherwise the call is an error.
            if (funcVal?.RawValue is not ProcStmt proc)
                return _currentEnv.Has("src") && _currentEnv.Get("src").GetProc(expr.Callee) != null // one of src's own procs, without "src."
                    ? InvokeProcOnObject(_currentEnv.Get("src"), expr.Callee, expr.Arguments.Select(a => ToCraftValue(Evaluate(a))).ToList()).GetAwaiter().GetResult()
                    : throw new RuntimeError($"'{expr.Callee}' is not a callable procedure.");

            // Evaluate args with named-argument support
            var positionalArgs = new List<CraftValue>();
            var namedArgs = new Dictionary<string, CraftValue>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in expr.Arguments)
            {
                if (a is CallExpr { Callee: "arglist", Arguments: { Count: 1 } } arglistCall)
                {
                    var packedArguments = ToCraftValue(Evaluate(arglistCall.Arguments[0]));
                    if (packedArguments.Type != "list")
                        continue;
                    foreach (var packedArgument in packedArguments.ListItems)
                    {
                        var key = packedArgument.ToString();
                        if (packedArguments.ListAssociative.TryGetValue(key, out var namedArg))
                            namedArgs[key] = namedArg;
                        else
                            positionalArgs.Add(packedArgument);
                    }
                    continue;
                }

                if (a is AssignExpr { Target: VariableExpr argName } named)
                {
                    namedArgs[argName.Name] = ToCraftValue(Evaluate(named.Value));
                }
                else
                {
                    positionalArgs.Add(ToCraftValue(Evaluate(a)));
                }
            }
            ValidateNamedArguments(proc, namedArgs);

            // Create new environment — does NOT chain the caller's local variables,
            // matching DM semantics where procs are isolated (globals aside).
            var procEnv = new Environment(_globalEnv);
            // Only src and usr carry over from the caller into the global proc's scope.
            if (_currentEnv.Has("src")) procEnv.Define("src", _currentEnv.Get("src"));
            if (_currentEnv.Has("usr")) procEnv.Define("usr", _currentEnv.Get("usr"));
            procEnv.Define(".", CraftValue.Null());

            var procArgs = new List<CraftValue>(positionalArgs);
            foreach (var val in namedArgs.Values)
                procArgs.Add(val);
            procEnv.Define("args", CraftValue.FromList(procArgs));
            // callee for a global proc names /proc as its owner.
            var callee = TypeRegistry.Instantiate("/callee", null, null);
            callee.SetVar("name", CraftValue.FromString(expr.Callee));
            callee.SetVar("owner", CraftValue.FromString("/proc"));
            callee.SetVar("args", CraftValue.FromList(procArgs));
            var calleeProc = new CraftValue("/proc") { RawValue = proc };
            calleeProc.SetVar("name", CraftValue.FromString(expr.Callee));
            calleeProc.SetVar("type", CraftValue.FromString("/proc"));
            callee.SetVar("proc", calleeProc);
            callee.SetVar("src", _currentEnv.Has("src") ? _currentEnv.Get("src") : CraftValue.Null());
            callee.SetVar("usr", _currentEnv.Has("usr") ? _currentEnv.Get("usr") : CraftValue.Null());
            callee.SetVar("caller", _currentEnv.Has("callee") ? _currentEnv.Get("callee") : CraftValue.Null());
            callee.SetVar("type", CraftValue.FromString("/callee"));
            procEnv.Define("callee", callee);
            procEnv.Define("caller", _currentEnv.Has("callee") ? _currentEnv.Get("callee") : CraftValue.Null());

            var namedBoundArgs = new List<CraftValue>();
            int argIdx = 0;
            // Binding follows the same named, positional, default, null order as method calls.
            for (int i = 0; i < proc.Parameters.Count; i++)
            {
                var paramName = proc.Parameters[i].Value;
                CraftValue val;
                if (namedArgs.TryGetValue(paramName, out var na))
                    val = na;
                else if (argIdx < positionalArgs.Count)
                    val = positionalArgs[argIdx++];
                else if (i < proc.ParameterDefaults.Count && proc.ParameterDefaults[i] != null)
                    val = ToCraftValue(Evaluate(proc.ParameterDefaults[i]!));
                else
                    val = CraftValue.Null();
                procEnv.Define(paramName, val);
                namedBoundArgs.Add(val);
            }
            procEnv.Define("__proc_args", CraftValue.FromList(namedBoundArgs));

            // Track current proc for '.'
            var parentProc = _currentProc;
            // The caller's proc is restored in finally, even when the body throws.
            _currentProc = proc;

            ExecResult result;
            try
            {
                result = ExecuteBlock(proc.Body, procEnv).GetAwaiter().GetResult();
            }
            finally
            {
                _currentProc = parentProc;
            }

            return result.IsReturn ? result.ReturnValue! : procEnv.Get(".");
        }

        /// <summary>
        /// Shared argument expansion: arglist(L) spreads L into positional items and named values
        /// by its keys, name = value arguments become named, and everything else is evaluated
        /// positionally in source order.
        /// </summary>
        private List<CraftValue> EvaluateExpandedArguments(
            IReadOnlyList<Expr> expressions,
            out Dictionary<string, CraftValue> namedArguments)
        {
            var arguments = new List<CraftValue>();
            namedArguments = new Dictionary<string, CraftValue>(StringComparer.OrdinalIgnoreCase);
            foreach (var expression in expressions)
            {
                if (expression is CallExpr { Callee: "arglist", Arguments: { Count: 1 } } arglistCall)
                {
                    var packedArguments = ToCraftValue(Evaluate(arglistCall.Arguments[0]));
                    if (packedArguments.Type != "list")
                        continue;
                    foreach (var packedArgument in packedArguments.ListItems)
                    {
                        var key = packedArgument.ToString();
                        if (packedArguments.ListAssociative.TryGetValue(key, out var value))
                            namedArguments[key] = value;
                        else
                            arguments.Add(packedArgument);
                    }
                    continue;
                }

                if (expression is AssignExpr { Target: VariableExpr argName } assignment)
                    namedArguments[argName.Name] = ToCraftValue(Evaluate(assignment.Value));
                else
                    arguments.Add(ToCraftValue(Evaluate(expression)));
            }
            return arguments;
        }

        /// <summary>
        /// Rejects a named argument that no parameter carries, e.g. f(speed = 2) against proc(x)
        /// fails; an empty map returns before the name set is built.
        /// </summary>
        private static void ValidateNamedArguments(ProcStmt proc,
            IReadOnlyDictionary<string, CraftValue> namedArguments)
        {
            if (namedArguments.Count == 0)
                return;
            var parameterNames = new HashSet<string>(
                proc.Parameters.Select(parameter => parameter.Value),
                StringComparer.OrdinalIgnoreCase);
            foreach (var name in namedArguments.Keys)
            {
                if (!parameterNames.Contains(name))
                    throw new RuntimeError($"Procedure '{proc.Name.Value}' has no argument named '{name}'.");
            }
        }

        // ─── Bump / Attack Hooks ───
        public async Task<CraftValue> CallProc(CraftValue target, string procName, params CraftValue[] args)
        {
            return await InvokeProcOnObject(target, procName, args.ToList());
        }

        /// <summary>
        /// A Bump with a body, or one owned by a type as built procs are, is invoked; otherwise the
        /// default mob bump runs.
        /// </summary>
        public async Task TriggerBump(CraftValue mover, CraftValue bumped)
        {
            var bumpProc = mover.GetProc("Bump");
            if (bumpProc != null && (bumpProc.Body.Count > 0 || bumpProc.OwnerType != null)) // a world's own Bump(), parsed or built
            {
                await InvokeProcOnObject(mover, "Bump", new List<CraftValue> { bumped });
                return;
            }

            // BYOND's default /mob/Bump attacks the bumped mob when possible; otherwise it pushes the bumped atom.
            BuiltinProcs.TryApplyDefaultMobBump(mover, bumped);
        }

        /// <summary>
        /// Runs Click directly in a scope owned by the target, with usr set to the clicker. Every
        /// parameter is bound to null and the return value is dropped.
        /// </summary>
        public async Task TriggerClick(CraftValue clickTarget, CraftValue clicker)
        {
            var clickProc = clickTarget.GetProc("Click");
            if (clickProc != null)
            {
                var env = new Environment(_globalEnv, clickTarget);
                env.Define("src", clickTarget);
                env.Define("usr", clicker);
                foreach (var p in clickProc.Parameters)
                    env.Define(p.Value, CraftValue.Null());
                await ExecuteBlock(clickProc.Body, env);
            }
        }

        /// <summary>
        /// Runs newLoc's Enter with usr set to the entering atom. oldLoc is not passed, parameters
        /// are null and the return value is dropped; CanEnter is the form that asks and uses the
        /// answer.
        /// </summary>
        public async Task TriggerEnter(CraftValue entering, CraftValue oldLoc, CraftValue newLoc)
        {
            var enterProc = newLoc.GetProc("Enter");
            if (enterProc != null)
            {
                var env = new Environment(_globalEnv, newLoc);
                env.Define("src", newLoc);
                env.Define("usr", entering);
                foreach (var p in enterProc.Parameters)
                    env.Define(p.Value, CraftValue.Null());
                await ExecuteBlock(enterProc.Body, env);
            }
        }

        /// <summary>
        /// Runs oldLoc's Exit with usr set to the exiting atom, parameters null and the return
        /// value dropped; CanExit is the form that uses the answer.
        /// </summary>
        public async Task TriggerExit(CraftValue exiting, CraftValue oldLoc, CraftValue newLoc)
        {
            var exitProc = oldLoc.GetProc("Exit");
            if (exitProc != null)
            {
                var env = new Environment(_globalEnv, oldLoc);
                env.Define("src", oldLoc);
                env.Define("usr", exiting);
                foreach (var p in exitProc.Parameters)
                    env.Define(p.Value, CraftValue.Null());
                await ExecuteBlock(exitProc.Body, env);
            }
        }

        // The area a turf stands in (its loc), or null.
        private static CraftValue? AreaOf(CraftValue location) =>
            location.GetVar("loc") is { } area && TypeRegistry.IsSubtypeOf(area.Type, "/area") ? area : null;

        /// <summary>
        /// Enter() decides a move: no proc means yes, a null result means yes, and anything else
        /// goes by truthiness, so Enter returning 0 blocks and returning 1 allows.
        /// </summary>
        public bool CanEnter(CraftValue entering, CraftValue oldLoc, CraftValue newLoc)
        {
            if (newLoc.GetProc("Enter") == null) return true;
            // Enter receives the entering atom and the old location, a missing location passed as
            // null.
            var result = InvokeProcOnObject(newLoc, "Enter", new List<CraftValue> { entering, oldLoc ?? CraftValue.Null() }).GetAwaiter().GetResult();
            return result.Type == "null" || result.ToBool();
        }

        public bool CanExit(CraftValue exiting, CraftValue oldLoc, CraftValue newLoc)
        {
            // Exit() follows the same rule as Enter(), receiving the exiting atom and the new
            // location.
            if (oldLoc.GetProc("Exit") == null) return true;
            var result = InvokeProcOnObject(oldLoc, "Exit", new List<CraftValue> { exiting, newLoc }).GetAwaiter().GetResult();
            return result.Type == "null" || result.ToBool();
        }

        /// <summary>
        /// Calls a proc on an object and returns its result, trying in order: an IR placeholder
        /// proc in the VM, a builtin object method, the VM for a missing or empty proc, then the
        /// parsed proc body.
        /// </summary>
        public async Task<CraftValue> InvokeProcOnObject(CraftValue obj, string procName, List<CraftValue> args, CraftValue? usrOverride = null)
        {
            BuiltinProcs.CurrentContext = RuntimeContext;
            // usrOverride wins; otherwise usr comes from the caller's scope, or is null.
            var currentUsr = usrOverride ?? (_currentEnv.Has("usr") ? _currentEnv.Get("usr") : CraftValue.Null());

            var proc = obj.GetProc(procName);
            // Built-in object methods first (matrix math, etc.); the procs one runs for this call (Move()'s Enter(), Entered(),
            // Bump(), the object's Click() a built client/Click() runs) see its usr
            var callerEnv = _currentEnv;
            // The override is visible to the first two steps through a temporary child scope, put
            // back in finally.
            if (usrOverride != null)
            {
                _currentEnv = new Environment(callerEnv);
                _currentEnv.Define("usr", usrOverride);
            }
            try
            {
                // A proc of the loaded IR module (a placeholder without a body that names its owner type) runs there ahead
                // of a built-in of the same name (world/New()), as a parsed proc with a body does.
                if (_hasIrCode && _irVm != null && proc is { Body.Count: 0, OwnerType: not null }
                    && _irVm.TryInvokeProc(obj.Type, procName, obj, currentUsr, args, out var ownResult))
                    return ownResult;
                if (BuiltinProcs.TryInvokeObjectMethod(obj, procName, args, out var builtinMethodResult))
                    return builtinMethodResult;
            }
            finally { _currentEnv = callerEnv; }
            // A missing or empty proc may still be defined in the VM under the object's type and
            // the proc name.
            if (_hasIrCode && _irVm != null && (proc == null || proc.Body.Count == 0)
                && _irVm.TryInvokeProc(obj.Type, procName, obj, currentUsr, args, out var irResult))
                return irResult;
            if (proc == null)
                throw new RuntimeError($"Procedure '{procName}' not found on {obj.Type}.");

            // Unlike method-call syntax, this path binds arguments by position only, with no named
            // arguments or defaults, and both args and __proc_args are the given list.
            var methodEnv = new Environment(_globalEnv, obj);
            methodEnv.Define("src", obj);
            methodEnv.Define(".", CraftValue.Null());
            methodEnv.Define("usr", currentUsr);
            methodEnv.Define("__method_name", CraftValue.FromString(procName));
            methodEnv.Define("__method_owner", CraftValue.FromString(proc.OwnerType ?? obj.Type));
            var calleeDatum = TypeRegistry.Instantiate("/callee", null, null);
            calleeDatum.SetVar("name", CraftValue.FromString(procName));
            calleeDatum.SetVar("owner", CraftValue.FromString(obj.Type));
            calleeDatum.SetVar("args", CraftValue.FromList(args));
            var calleeProc = new CraftValue("/proc") { RawValue = proc };
            calleeProc.SetVar("name", CraftValue.FromString(procName));
            calleeProc.SetVar("type", CraftValue.FromString(obj.Type));
            calleeDatum.SetVar("proc", calleeProc);
            calleeDatum.SetVar("src", obj);
            calleeDatum.SetVar("usr", currentUsr);
            calleeDatum.SetVar("caller", _currentEnv.Has("callee") ? _currentEnv.Get("callee") : CraftValue.Null());
            calleeDatum.SetVar("type", CraftValue.FromString("/callee"));
            methodEnv.Define("callee", calleeDatum);
            methodEnv.Define("caller", _currentEnv.Has("callee") ? _currentEnv.Get("callee") : CraftValue.Null());
            for (int i = 0; i < proc.Parameters.Count; i++)
            {
                var paramName = proc.Parameters[i].Value;
                var val = i < args.Count ? args[i] : CraftValue.Null();
                methodEnv.Define(paramName, val);
            }
            methodEnv.Define("args", CraftValue.FromList(args));
            methodEnv.Define("__proc_args", CraftValue.FromList(args));

            // The current proc slot is set for the body and set to null afterwards.
            _currentProc = proc;
            var result = await ExecuteBlock(proc.Body, methodEnv);
            _currentProc = null;

            if (result.IsReturn)
                return result.ReturnValue!;
            return methodEnv.Get(".");
        }

        // ─── List Operations ───

        private CraftValue AddList(CraftValue list, CraftValue otherList)
        {
            list.ListItems.AddRange(otherList.ListItems);
            // Merge associative entries
            foreach (var kvp in otherList.ListAssociative)
                list.ListAssociative[kvp.Key] = kvp.Value;
            return list;
        }

        /// <summary>
        /// Copy for operators that must leave their left operand untouched: items, keys and the
        /// alist flag.
        /// </summary>
        private static CraftValue CloneListForOperator(CraftValue source)
        {
            var copy = CraftValue.FromList(source.ListItems.ToList());
            copy.IsAlist = source.IsAlist;
            foreach (var entry in source.ListAssociative)
                copy.ListAssociative[entry.Key] = entry.Value;
            return copy;
        }

        /// <summary>
        /// L1 | L2: the left items, then right items not already present by IsEqual; keys from the
        /// right overwrite. E.g. [1, 2] | [2, 3] gives [1, 2, 3].
        /// </summary>
        internal CraftValue UnionLists(CraftValue left, CraftValue right)
        {
            var result = CloneListForOperator(left);
            foreach (var item in right.ListItems)
                if (!result.ListItems.Any(existing => IsEqual(existing, item)))
                    result.ListItems.Add(item);
            foreach (var entry in right.ListAssociative)
                result.ListAssociative[entry.Key] = entry.Value;
            return result;
        }

        /// <summary>
        /// L1 &amp; L2: left items that occur in the right, in left order with duplicates kept,
        /// e.g. [1, 1, 2] &amp; [1] gives [1, 1]. Keys are kept only when both sides have them,
        /// with the left values.
        /// </summary>
        internal CraftValue IntersectLists(CraftValue left, CraftValue right)
        {
            var result = CraftValue.FromList(left.ListItems.Where(item =>
                right.ListItems.Any(other => IsEqual(item, other))).ToList());
            result.IsAlist = left.IsAlist;
            foreach (var entry in left.ListAssociative)
                if (right.ListAssociative.ContainsKey(entry.Key))
                    result.ListAssociative[entry.Key] = entry.Value;
            return result;
        }

        /// <summary>
        /// L1 ^ L2: items found in exactly one list, once each, in left-then-right order, e.g. [1,
        /// 2] ^ [2, 3] gives [1, 3]; keys present on only one side are kept.
        /// </summary>
        internal CraftValue SymmetricDifferenceLists(CraftValue left, CraftValue right)
        {
            var result = CraftValue.FromList();
            foreach (var item in left.ListItems.Concat(right.ListItems))
            {
                bool inLeft = left.ListItems.Any(other => IsEqual(other, item));
                bool inRight = right.ListItems.Any(other => IsEqual(other, item));
                if (inLeft ^ inRight && !result.ListItems.Any(other => IsEqual(other, item)))
                    result.ListItems.Add(item);
            }
            foreach (var entry in left.ListAssociative)
                if (!right.ListAssociative.ContainsKey(entry.Key))
                    result.ListAssociative[entry.Key] = entry.Value;
            foreach (var entry in right.ListAssociative)
                if (!left.ListAssociative.ContainsKey(entry.Key))
                    result.ListAssociative[entry.Key] = entry.Value;
            return result;
        }

        private CraftValue AddItemToList(CraftValue list, CraftValue item)
        {
            list.ListItems.Add(item);
            return list;
        }

        /// <summary>
        /// Removes another list's items and keys in place. Subtracting a list from itself empties
        /// it; an empty other list changes nothing.
        /// </summary>
        private CraftValue RemoveList(CraftValue list, CraftValue otherList)
        {
            if (ReferenceEquals(list, otherList))
            {
                list.ListItems.Clear();
                list.ListAssociative.Clear();
                return list;
            }
            if (otherList.ListItems.Count == 0 && otherList.ListAssociative.Count == 0)
                return list;

            // Build a set for O(1) membership when filtering list items.
            var toRemove = new HashSet<string>(otherList.ListItems.Count);
            // Plain values match by their text and objects only by reference.
            foreach (var item in otherList.ListItems)
                if (!item.Type.StartsWith("/", StringComparison.Ordinal)) toRemove.Add(item.ToString());
            // Objects match only themselves (IsEqual).
            list.ListItems.RemoveAll(x => x.Type.StartsWith("/", StringComparison.Ordinal) ? otherList.ListItems.Any(o => ReferenceEquals(o, x)) : toRemove.Contains(x.ToString()));

            // Remove matching keys from associative entries (keys match by ToString).
            foreach (var key in otherList.ListAssociative.Keys.ToList())
                list.ListAssociative.Remove(key);

            return list;
        }

        /// <summary>
        /// Removes every occurrence of the item, and the key equal to its text.
        /// </summary>
        private CraftValue RemoveItemFromList(CraftValue list, CraftValue item)
        {
            list.ListItems.RemoveAll(x => IsEqual(x, item));
            list.ListAssociative.Remove(item.ToString());
            return list;
        }

        // `+` adds to a copy of the list, `+=` to the list itself.
        internal CraftValue AddToList(CraftValue list, CraftValue value, bool copy) =>
            copy ? Add(list, value) : value.Type == "list" ? AddList(list, value) : AddItemToList(list, value);

        // `-` takes from a copy of the list, `-=` from the list itself: another list's items and keys, or one item and its key.
        internal CraftValue SubtractFromList(CraftValue list, CraftValue value, bool copy)
        {
            var target = copy ? CloneListForOperator(list) : list;
            return value.Type == "list" ? RemoveList(target, value) : RemoveItemFromList(target, value);
        }

        /// <summary>
        /// + with a list builds a new list: list items and keys are copied, and a non-list side
        /// becomes one item, so [1] + 2 gives [1, 2] and 2 + [1] gives [2, 1].
        /// </summary>
        private CraftValue Add(CraftValue a, CraftValue b)
        {
            if (a.Type == "list" || b.Type == "list")
            {
                var result = CraftValue.FromList();
                if (a.Type == "list")
                {
                    result.ListItems.AddRange(a.ListItems);
                    foreach (var kvp in a.ListAssociative)
                        result.ListAssociative[kvp.Key] = kvp.Value;
                }
                else
                    result.ListItems.Add(a);
                if (b.Type == "list")
                {
                    result.ListItems.AddRange(b.ListItems);
                    foreach (var kvp in b.ListAssociative)
                        result.ListAssociative[kvp.Key] = kvp.Value;
                }
                else
                    result.ListItems.Add(b);
                return result;
            }

            // null and booleans count as numbers for +.
            bool aIsNumeric = a.Type == "num" || a.Type == "bool" || a.Type == "null";
            bool bIsNumeric = b.Type == "num" || b.Type == "bool" || b.Type == "null";

            // Text plus a number adds numerically only when the text parses: '2' + 3 is 5 and 'a'
            // + 3 is 'a3', while '2' + '3' is '23' because neither side is numeric-typed.
            if (a.Type == "text" || b.Type == "text")
            {
                // If ALL operands are numeric-like (num, bool, null) → numeric addition.
                bool aOk = aIsNumeric || (a.Type == "text" && double.TryParse(a.RawValue as string, out _));
                bool bOk = bIsNumeric || (b.Type == "text" && double.TryParse(b.RawValue as string, out _));
                if ((aIsNumeric || bIsNumeric) && aOk && bOk)
                    return CraftValue.FromNumber(a.ToNumber() + b.ToNumber());
                return CraftValue.FromString(a.ToString() + b.ToString());
            }
            return CraftValue.FromNumber(a.ToNumber() + b.ToNumber());
        }

        /// <summary>
        /// Objects (types starting with /) equal only themselves. Two null raw values are equal,
        /// two numbers compare by value, and everything else compares by text.
        /// </summary>
        internal bool IsEqual(CraftValue a, CraftValue b)
        {
            if (a.Type.StartsWith("/", StringComparison.Ordinal) || b.Type.StartsWith("/", StringComparison.Ordinal))
                return ReferenceEquals(a, b);
            if (a.RawValue == null && b.RawValue == null) return true;
            if (a.RawValue == null || b.RawValue == null) return false;
            if (a.RawValue is double x && b.RawValue is double y) return x == y;
            return a.ToString() == b.ToString();
        }

        /// <summary>
        /// Two texts compare by ordinal code points, so 'B' &lt; 'a'; any other pair compares as
        /// numbers.
        /// </summary>
        internal int CompareValues(CraftValue a, CraftValue b)
        {
            if (a.Type == "text" && b.Type == "text")
                return string.CompareOrdinal(a.RawValue as string ?? "", b.RawValue as string ?? "");
            return a.ToNumber().CompareTo(b.ToNumber());
        }

        /// <summary>
        /// Modulo with the sign of the divisor: -7 %% 3 = (-1 + 3) % 3 = 2. A zero divisor gives 0
        /// rather than NaN.
        /// </summary>
        internal double MathMod(double a, double b)
        {
            if (b == 0) return 0;
            return (a % b + b) % b;
        }

        /// <summary>
        /// ~= compares numbers within 0.0001 and everything else as case-insensitive text, so 'Abc'
        /// ~= 'aBC' holds.
        /// </summary>
        internal bool ApproxEqual(CraftValue a, CraftValue b)
        {
            if (a.RawValue == null && b.RawValue == null) return true;
            if (a.RawValue == null || b.RawValue == null) return false;
            if (a.Type == "num" && b.Type == "num")
                return Math.Abs(a.ToNumber() - b.ToNumber()) < 0.0001;
            return string.Equals(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// &lt;&lt; sends output or shifts bits, depending on the left operand. Lists fan out to
        /// their clients and client-played mobs, stores and files take the value, world, mobs,
        /// clients and other objects print it, and numbers shift, e.g. 3 &lt;&lt; 2 gives 12.
        /// </summary>
        private CraftValue HandleShiftLeft(CraftValue left, CraftValue right)
        {
            // list << value sends the value to each client in the list and each mob a client plays: view() << "text"
            if (left.Type == "list")
            {
                foreach (var item in left.ListItems.ToList())
                    if (TypeRegistry.IsSubtypeOf(item.Type, "/client") || TypeRegistry.IsSubtypeOf(item.GetVar("client")?.Type ?? "", "/client"))
                        HandleShiftLeft(item, right);
                return left;
            }

            // Savefiles and files take the value as a write; true means it was handled.
            if (BuiltinProcs.TryStoreOutput(left, null, right))
                return left;

            // world << "text" → output to the console
            if (left.Type == "world" || left.Type == "/world")
            {
                var text = right.ToString();
                OutputCallback?.Invoke(text);
                // World output goes to the console callback and also, with the world as target, to
                // the host.
                TargetOutputCallback?.Invoke(left, text);
                return left;
            }

            // mob << "text" → output to that mob's client (falls back to global OutputCallback)
            if (TypeRegistry.IsSubtypeOf(left.Type, "/mob"))
            {
                var text = right.ToString();
                var mobClient = left.GetVar("client");
                if (mobClient != null && TypeRegistry.IsSubtypeOf(mobClient.Type, "/client"))
                    ClientVariablesService.SendOutput(text);
                OutputCallback?.Invoke(text);
                TargetOutputCallback?.Invoke(left, text);
                return left;
            }

            // client << "text"
            if (left.Type == "client" || TypeRegistry.IsSubtypeOf(left.Type, "/client"))
            {
                var text = right.ToString();
                ClientVariablesService.SendOutput(text);
                OutputCallback?.Invoke(text);
                TargetOutputCallback?.Invoke(left, text);
                return left;
            }

            // Arbitrary object << "text" → output to global OutputCallback (DM console)
            if (left.Type.StartsWith("/"))
            {
                // Other objects print to the console only, without a target.
                var text = right.ToString();
                OutputCallback?.Invoke(text);
                return left;
            }

            // Numeric bit shift fallback
            return CraftValue.FromNumber((long)left.ToNumber() << (int)right.ToNumber());
        }

        /// <summary>
        /// &gt;&gt; prompts for input when the left side is the world, any object, or a value typed
        /// usr or src; otherwise it shifts right, e.g. 12 &gt;&gt; 2 gives 3.
        /// </summary>
        private CraftValue HandleShiftRight(CraftValue left, CraftValue right)
        {
            // BYOND: world >> "prompt text" → input(usr, prompt) — PromptUser
            // obj >> "prompt text" → input(obj, prompt)
            if (left.Type == "world" || left.Type.StartsWith("/") || left.Type == "usr" || left.Type == "src")
            {
                var prompt = right.ToString();
                return CraftValue.FromString(PromptUser(prompt));
            }

            // Numeric right shift
            return CraftValue.FromNumber((long)left.ToNumber() >> (int)right.ToNumber());
        }

        /// <summary>
        /// Without an input callback the prompt is printed and the answer is empty text.
        /// </summary>
        private string PromptUser(string prompt)
        {
            if (InputCallback != null)
                return InputCallback(prompt, "Input", "") ?? "";
            OutputCallback?.Invoke($"[input] {prompt}");
            return "";
        }

        /// <summary>
        /// True for the world, any path-typed object and lists, the left operands that &lt;&lt;
        /// treats as output targets.
        /// </summary>
        private bool IsOutputContext(CraftValue left)
        {
            // Objects (world, mob, client, or any /type value) route << to output
            return left.Type == "world" || left.Type.StartsWith("/") || left.Type == "list";
        }

        /// <summary>
        /// Prints the message and yields null; the target is not consulted.
        /// </summary>
        private CraftValue HandleOutput(CraftValue target, CraftValue message)
        {
            var text = message.ToString();
            OutputCallback?.Invoke(text);
            return CraftValue.Null();
        }

        // ─── Proc-based builtins (filter, map, reduce, sort) ───

        private CraftValue ExecuteProcBasedBuiltin(string name, List<Expr> arguments)
        {
            var args = arguments.Select(a => ToCraftValue(Evaluate(a))).ToList();
            if (args.Count == 0) return CraftValue.FromList();

            var listVal = args[0];
            if (listVal.Type != "list") return CraftValue.FromList();
            // reduce on an empty list returns the initial value, or null when there is none.
            if (name == "reduce" && listVal.ListItems.Count == 0)
                return args.Count >= 3 ? args[2] : CraftValue.Null();

            // Get the proc - try args[1] as string name or proc reference
            ProcStmt? proc = null;
            if (args.Count >= 2)
            {
                // A text name resolves '/proc/name' among the globals and a bare name in the
                // current scope.
                if (args[1].Type == "proc" && args[1].RawValue is ProcStmt procStmt)
                    proc = procStmt;
                else if (args[1].Type == "text")
                {
                    var procName = args[1].ToString();
                    if (procName is ['/', 'p', 'r', 'o', 'c', '/', .. var globalName]) // a global proc's /proc/name path
                        proc = _globalEnv.Has(globalName) ? _globalEnv.Get(globalName).RawValue as ProcStmt : null;
                    else if (_currentEnv.Has(procName))
                        proc = _currentEnv.Get(procName).RawValue as ProcStmt;
                }
            }
            // Without a proc, sort uses the builtin order, and filter, map and reduce give an
            // empty list.
            if (proc == null)
            {
                // sort(list) with no proc: use the builtin default comparison
                if (name == "sort") return BuiltinProcs.Execute(name, args);
                // filter/map/reduce without a proc just returns empty list
                return CraftValue.FromList();
            }

            if (name == "sort")
            {
                var items = new List<CraftValue>(listVal.ListItems);
                // The comparator's return value is truncated to an int, and no return counts as
                // equal; List.Sort does not keep the order of items it finds equal.
                items.Sort((x, y) =>
                {
                    var env = new Environment(_globalEnv);
                    if (_currentEnv.Has("src")) env.Define("src", _currentEnv.Get("src"));
                    if (_currentEnv.Has("usr")) env.Define("usr", _currentEnv.Get("usr"));
                    if (proc.Parameters.Count > 0) env.Define(proc.Parameters[0].Value, x);
                    if (proc.Parameters.Count > 1) env.Define(proc.Parameters[1].Value, y);
                    var parentProc = _currentProc;
                    _currentProc = proc;
                    var result = ExecuteBlock(proc.Body, env).GetAwaiter().GetResult();
                    _currentProc = parentProc;
                    return result.IsReturn ? (int)result.ReturnValue!.ToNumber() : 0;
                });
                // sort changes the list passed in and returns that list.
                listVal.ListItems.Clear(); // sort() sorts the list itself
                listVal.ListItems.AddRange(items);
                return listVal;
            }

            var resultItems = CraftValue.FromList();

            foreach (var item in listVal.ListItems)
            {
                // Build full argument list: [item, ...extraArgs]
                var procArgs = new List<CraftValue> { item };
                // reduce calls the proc with (accumulator, item): reduce(list(1, 2, 3), add, 0),
                // with add returning a + b, goes 1, 3, 6 and returns 6. Without an initial value
                // the first call gets the item alone, and its result becomes the accumulator.
                if (name == "reduce" && args.Count >= 3)
                {
                    procArgs.Insert(0, args[2]);
                }

                var env = new Environment(_globalEnv);
                if (_currentEnv.Has("src"))
                    env.Define("src", _currentEnv.Get("src"));
                if (_currentEnv.Has("usr"))
                    env.Define("usr", _currentEnv.Get("usr"));

                // Bind positional parameters to argument definitions
                for (int i = 0; i < proc.Parameters.Count && i < procArgs.Count; i++)
                    env.Define(proc.Parameters[i].Value, procArgs[i]);

                var parentProc = _currentProc;
                _currentProc = proc;
                var procResult = ExecuteBlock(proc.Body, env).GetAwaiter().GetResult();
                _currentProc = parentProc;

                // A proc that does not return drops the item from filter, adds nothing to map and
                // leaves reduce's accumulator unchanged.
                if (procResult.IsReturn)
                {
                    if (name == "filter")
                    {
                        if (procResult.ReturnValue!.IsTruthy())
                            resultItems.ListItems.Add(item);
                    }
                    else if (name == "map")
                    {
                        resultItems.ListItems.Add(procResult.ReturnValue!);
                    }
                    else if (name == "reduce")
                    {
                        // Accumulator: initial value stored in args[2] (or null if not provided)
                        if (args.Count >= 3) args[2] = procResult.ReturnValue!;
                        else args.Add(procResult.ReturnValue!);
                    }
                }
            }

            if (name == "reduce" && args.Count >= 3)
                return args[2]; // Return accumulated value

            // map/filter: preserve keyed entries for associative list items
            if (name == "map" && listVal.ListAssociative.Count > 0)
            {
                // map re-attaches keys by position: each key whose text matches an item is mapped
                // to the result at that item's index.
                foreach (var entry in listVal.ListAssociative)
                {
                    int origIdx = listVal.ListItems.FindIndex(item =>
                        string.Equals(item.ToString(), entry.Key, StringComparison.Ordinal));
                    if (origIdx >= 0 && origIdx < resultItems.ListItems.Count)
                        resultItems.ListAssociative[entry.Key] = resultItems.ListItems[origIdx];
                }
            }
            if (name == "filter" && listVal.ListAssociative.Count > 0)
            {
                // filter keeps a key, with its original value, when an item with the key's text
                // survived.
                foreach (var entry in listVal.ListAssociative)
                    if (resultItems.ListItems.Any(item =>
                        string.Equals(item.ToString(), entry.Key, StringComparison.Ordinal)))
                        resultItems.ListAssociative[entry.Key] = entry.Value;
            }

            return resultItems;
        }

        /// <summary>
        /// Test helpers for events and overlays. The overlay forms print an atom's overlay and
        /// underlay vars; trigger_event and the simulate_ forms call the named proc on the target
        /// and return its result, the simulate_ forms after printing a notice.
        /// </summary>
        public CraftValue ExecuteInterpreterBuiltin(string name, List<CraftValue> args)
        {
            switch (name)
            {
                case "trigger_event":
                    if (args.Count < 1) throw new RuntimeError("trigger_event requires an atom and event name.");
                    var teAtom = args[0];
                    var teEvent = args.Count >= 2 ? args[1].ToString() : "";
                    var teArgs = args.Skip(2).ToList();
                    // trigger_event(atom, name, args...) passes everything after the name as
                    // arguments; a missing name becomes an empty proc name.
                    return InvokeProcOnObject(teAtom, teEvent, teArgs).GetAwaiter().GetResult();
                case "apply_overlays":
                    if (args.Count < 1) throw new RuntimeError("apply_overlays requires an atom.");
                    var aoAtom = args[0];
                    var overlaysVal = aoAtom.GetVar("overlay");
                    var underlaysVal = aoAtom.GetVar("underlay");
                    OutputCallback?.Invoke($"[system] Overlays applied on {aoAtom.Type}: {overlaysVal?.ToString() ?? "none"}");
                    OutputCallback?.Invoke($"[system] Underlays applied on {aoAtom.Type}: {underlaysVal?.ToString() ?? "none"}");
                    return CraftValue.Null();
                case "show_overlays":
                    if (args.Count < 1) throw new RuntimeError("show_overlays requires an atom.");
                    var soAtom = args[0];
                    var soOverlays = soAtom.GetVar("overlay");
                    var soUnderlays = soAtom.GetVar("underlay");
                    OutputCallback?.Invoke($"[overlay] {soAtom.Type} overlays: {soOverlays?.ToString() ?? "none"}");
                    OutputCallback?.Invoke($"[overlay] {soAtom.Type} underlays: {soUnderlays?.ToString() ?? "none"}");
                    return CraftValue.Null();
                case "simulate_click":
                    if (args.Count < 1) throw new RuntimeError("simulate_click requires an atom.");
                    var scAtom = args[0];
                    OutputCallback?.Invoke($"[event] simulate_click on {scAtom.Type}");
                    return InvokeProcOnObject(scAtom, "Click", new List<CraftValue>()).GetAwaiter().GetResult();
                case "simulate_bump":
                    if (args.Count < 2) throw new RuntimeError("simulate_bump requires an atom and a bumped atom.");
                    var sbAtom = args[0];
                    var sbTarget = args[1];
                    OutputCallback?.Invoke($"[event] simulate_bump {sbAtom.Type} -> {sbTarget.Type}");
                    // simulate_bump(mover, bumped) calls Bump on the bumped atom, with the mover
                    // as its argument.
                    return InvokeProcOnObject(sbTarget, "Bump", new List<CraftValue> { sbAtom }).GetAwaiter().GetResult();
                case "simulate_enter":
                    if (args.Count < 2) throw new RuntimeError("simulate_enter requires an entering atom and a turf.");
                    var seAtom = args[0];
                    var seTurf = args[1];
                    OutputCallback?.Invoke($"[event] simulate_enter {seAtom.Type} -> {seTurf.Type}");
                    return InvokeProcOnObject(seTurf, "Enter", new List<CraftValue> { seAtom }).GetAwaiter().GetResult();
                case "simulate_exit":
                    if (args.Count < 2) throw new RuntimeError("simulate_exit requires an exiting atom and a turf.");
                    var sxAtom = args[0];
                    var sxTurf = args[1];
                    OutputCallback?.Invoke($"[event] simulate_exit {sxAtom.Type} -> {sxTurf.Type}");
                    return InvokeProcOnObject(sxTurf, "Exit", new List<CraftValue> { sxAtom }).GetAwaiter().GetResult();
                case "update_overlays":
                    if (args.Count < 1) throw new RuntimeError("update_overlays requires an atom.");
                    var uoAtom = args[0];
                    var uoOverlays = uoAtom.GetVar("overlay");
                    var uoUnderlays = uoAtom.GetVar("underlay");
                    OutputCallback?.Invoke($"[overlay] Updated overlays on {uoAtom.Type}: {uoOverlays?.ToString() ?? "none"}");
                    OutputCallback?.Invoke($"[overlay] Updated underlays on {uoAtom.Type}: {uoUnderlays?.ToString() ?? "none"}");
                    return CraftValue.Null();
                default:
                    throw new RuntimeError($"Unknown interpreter built-in '{name}'.");
            }
        }

        // ─── Statement Execution ───

        public Task<ExecResult> VisitExpressionStmt(ExpressionStmt stmt)
        {
            // savefile[key] >> var and file >> var read into the var
            if (stmt.Expression is BinaryExpr { Operator.Type: TokenType.GreaterGreater } read && read.Right is VariableExpr or MemberAccessExpr or IndexExpr
                && BuiltinProcs.TryStoreInput(ToCraftValue(Evaluate(read.Left is IndexExpr keyed ? keyed.Target : read.Left)),
                    read.Left is IndexExpr key ? ToCraftValue(Evaluate(key.Index)) : null, out var value))
            {
                ((CraftPointer)CreatePointer(read.Right).RawValue!).Write(value);
                // After a successful read the value has been written through a pointer to the
                // right-hand place, a variable, member or index.
                return Task.FromResult(ExecResult.Normal);
            }
            // Any other expression is evaluated for its effects and its value dropped. When the
            // read test above finds no value, the whole expression, left side included, is
            // evaluated again here.
            Evaluate(stmt.Expression);
            return Task.FromResult(ExecResult.Normal);
        }

        /// <summary>
        /// Declares a var. global and static go to the global environment; inside a proc they are
        /// created once, and later runs of the declaration are skipped, keeping the value. const
        /// defines a constant in the current scope; tmp, local and plain vars are defined there.
        /// </summary>
        public Task<ExecResult> VisitVarStmt(VarStmt stmt)
        {
            // A proc's global/static var is made once and keeps its value between calls.
            if (stmt.Modifier is "global" or "static" && !ReferenceEquals(_currentEnv, _globalEnv) && _globalEnv.Has(stmt.Name.Value))
                return Task.FromResult(ExecResult.Normal);
            CraftValue value;
            // The initializer is evaluated each time the declaration runs; a declaration without
            // one, typed or not, starts as null.
            if (stmt.Initializer != null)
            {
                value = ToCraftValue(Evaluate(stmt.Initializer));
            }
            else if (stmt.TypePath != null)
            {
                value = CraftValue.Null();
            }
            else
            {
                value = CraftValue.Null();
            }

            var varName = stmt.Name.Value;
            switch (stmt.Modifier)
            {
                case "global":
                case "static":
                    _globalEnv.Define(varName, value);
                    break;
                case "const":
                    _currentEnv.DefineConstant(varName, value);
                    break;
                case "tmp":
                    _currentEnv.Define(varName, value);
                    break;
                case "local":
                    _currentEnv.Define(varName, value);
                    break;
                default:
                    _currentEnv.Define(varName, value);
                    break;
            }
            return Task.FromResult(ExecResult.Normal);
        }

        /// <summary>
        /// Global procs become proc values in the current scope, and Topic procs on a type are
        /// registered for InvokeTopic. An override must find the same name on some ancestor type,
        /// else it is a runtime error.
        /// </summary>
        public Task<ExecResult> VisitProcStmt(ProcStmt stmt)
        {
            if (stmt.OwnerType == null)
            {
                _currentEnv.Define(stmt.Name.Value, new CraftValue("proc") { RawValue = stmt });
            }
            else if (stmt.Name.Value.Equals("Topic", StringComparison.OrdinalIgnoreCase))
            {
                RegisterTopicProc(stmt.OwnerType!, stmt);
            }
            else if (stmt.IsOverride)
            {
                var ownerType = TypeRegistry.Get(stmt.OwnerType!);
                if (ownerType == null || ownerType.ParentPath == null)
                    throw new RuntimeError($"Cannot use 'override' on '/{stmt.Name.Value}' because parent type has no parent.");

                // Walk up the parent chain to check the proc exists
                var found = false;
                var parentWalker = ownerType.ParentPath;
                while (parentWalker != null && !found)
                {
                    var typeDef = TypeRegistry.Get(parentWalker);
                    if (typeDef != null && typeDef.Procs.ContainsKey(stmt.Name.Value))
                    {
                        found = true;
                        break;
                    }
                    parentWalker = typeDef?.ParentPath;
                }

                if (!found)
                    throw new RuntimeError($"Cannot override '/{stmt.OwnerType}/{stmt.Name.Value}': no such procedure in parent type.");
            }

            return Task.FromResult(ExecResult.Normal);
        }

        /// <summary>
        /// Checks each override method of a class against its ancestors; a missing parent proc is
        /// only reported through the output, not thrown.
        /// </summary>
        public Task<ExecResult> VisitClassStmt(ClassStmt stmt)
        {
            // Check that override procs actually override something
            foreach (var method in stmt.Methods)
            {
                if (method is ProcStmt proc && proc.IsOverride)
                {
                    var ownerType = TypeRegistry.Get(proc.OwnerType ?? stmt.Name.Value);
                    if (ownerType != null && !string.IsNullOrEmpty(ownerType.ParentPath))
                    {
                        var found = false;
                        var parentWalker = ownerType.ParentPath;
                        while (parentWalker != null)
                        {
                            var typeDef = TypeRegistry.Get(parentWalker);
                            if (typeDef != null && typeDef.Procs.ContainsKey(proc.Name.Value))
                            {
                                found = true;
                                break;
                            }
                            parentWalker = typeDef?.ParentPath;
                        }
                        if (!found)
                        {
                            OutputCallback?.Invoke("no such procedure in parent type");
                        }
                    }
                }
            }

            return Task.FromResult(ExecResult.Normal);
        }

        public async Task<ExecResult> VisitBlockStmt(BlockStmt stmt)
        {
            // A block gets a child scope, so vars it declares are gone afterwards while outer vars
            // stay writable.
            var blockEnv = new Environment(_currentEnv);
            return await ExecuteBlock(stmt.Statements, blockEnv);
        }

        public async Task<ExecResult> VisitIfStmt(IfStmt stmt)
        {
            // Only the taken branch runs, and its result, such as a return, passes up.
            var condition = ToCraftValue(Evaluate(stmt.Condition));
            if (condition.IsTruthy())
                return await ExecuteStmt(stmt.Then);
            if (stmt.Else != null)
                return await ExecuteStmt(stmt.Else);
            return ExecResult.Normal;
        }

        /// <summary>
        /// A plain continue result simply goes on to the next condition check. Labeled break and
        /// continue arrive as exceptions and are handled only when the label is this loop's.
        /// </summary>
        public async Task<ExecResult> VisitWhileStmt(WhileStmt stmt)
        {
            while (ToCraftValue(Evaluate(stmt.Condition)).IsTruthy())
            {
                try
                {
                    var result = await ExecuteStmt(stmt.Body);
                    if (result.IsReturn) return result;
                    if (result.IsBreak) break;
                }
                catch (LoopLabelException ex)
                {
                    if (stmt.LoopLabel == ex.Label)
                    {
                        if (ex.IsBreak) break;
                        continue; // continue label → next iteration
                    }
                    throw; // propagate to outer
                }
            }
            return ExecResult.Normal;
        }

        public async Task<ExecResult> VisitForStmt(ForStmt stmt)
        {
            // The loop scope holds vars declared in the init part for the whole loop.
            var loopEnv = new Environment(_currentEnv);
            var previous = _currentEnv;
            _currentEnv = loopEnv;
            try
            {
                if (stmt.Init != null) await ExecuteStmt(stmt.Init);

                while (stmt.Condition == null || ToCraftValue(Evaluate(stmt.Condition)).IsTruthy())
                {
                    try
                    {
                        var result = await ExecuteStmt(stmt.Body);
                        if (result.IsReturn) return result;
                        if (result.IsBreak) break;
                    }
                    catch (LoopLabelException ex)
                    {
                        if (stmt.LoopLabel == ex.Label)
                        {
                            if (ex.IsBreak) break;
                            // Execute increment before continuing to next iteration
                            if (stmt.Increment != null) Evaluate(stmt.Increment);
                            continue;
                        }
                        throw;
                    }

                    // Runs after a body that ended normally or with a continue result, before the
                    // next condition check.
                    if (stmt.Increment != null) Evaluate(stmt.Increment);
                }
            }
            finally { _currentEnv = previous; }
            return ExecResult.Normal;
        }

        /// <summary>
        /// Picks what to iterate: a list's items, the world's registered objects (of the loop var's
        /// type when one is declared), an object's contents, or nothing.
        /// </summary>
        public async Task<ExecResult> VisitForInStmt(ForInStmt stmt)
        {
            var collection = ToCraftValue(Evaluate(stmt.Collection));
            IEnumerable<CraftValue> items;

            // The items are copied first, so the body can change the list without disturbing the
            // loop.
            if (collection.Type == "list")
                items = new List<CraftValue>(collection.ListItems);
            else if (collection.Type == "world" || collection.ToString() == "world" || collection.Type == "/world")
            {
                var typePath = stmt.VarType;
                items = typePath != null
                    ? WorldRegistry.GetAllOfType(typePath.StartsWith("/") ? typePath : "/" + typePath)
                    : WorldRegistry.GetAll();
            }
            else if (collection.Type.StartsWith("/") && collection.Vars.ContainsKey("contents"))
                items = WorldRegistry.ContentsOf(collection);
            else
                items = new List<CraftValue>();

            var loopEnv = new Environment(_currentEnv);
            var previous = _currentEnv;
            _currentEnv = loopEnv;
            try
            {
                foreach (var item in items)
                {
                    // Type filtering for typed for-in
                    if (stmt.VarType != null)
                    {
                        // A typed loop var skips items whose type is neither the path nor a
                        // descendant, e.g. for(var/mob/M in L) skips objs and numbers.
                        var typePath = stmt.VarType.StartsWith("/") ? stmt.VarType : "/" + stmt.VarType;
                        bool matches = item.Type == typePath;
                        if (!matches)
                        {
                            // Walk up hierarchy
                            var walker = item.Type;
                            while (walker != null && !matches)
                            {
                                var typeDef = TypeRegistry.Get(walker);
                                if (typeDef?.ParentPath == typePath)
                                {
                                    matches = true;
                                    break;
                                }
                                walker = typeDef?.ParentPath;
                            }
                        }
                        if (!matches) continue;
                    }

                    // The loop var is redefined in the same loop scope for each item.
                    loopEnv.Define(stmt.VariableName.Value, item);
                    try
                    {
                        var result = await ExecuteStmt(stmt.Body);
                        if (result.IsReturn) return result;
                        if (result.IsBreak) break;
                    }
                    catch (LoopLabelException ex)
                    {
                        if (stmt.LoopLabel == ex.Label)
                        {
                            if (ex.IsBreak) break;
                            continue;
                        }
                        throw;
                    }
                }
            }
            finally { _currentEnv = previous; }
            return ExecResult.Normal;
        }

        /// <summary>
        /// Two-variable iteration: a keyed list yields (key text, value) in dictionary order, a
        /// plain list yields (1-based index, item), and anything else yields nothing.
        /// </summary>
        public async Task<ExecResult> VisitForInKeyValueStmt(ForInKeyValueStmt stmt)
        {
            var collection = ToCraftValue(Evaluate(stmt.Collection));
            var pairs = new List<(CraftValue Key, CraftValue Value)>();

            if (collection.Type == "list")
            {
                if (collection.ListAssociative.Count > 0)
                {
                    // Named-key iteration: for(var/k, v in list) yields ("key", value).
                    foreach (var entry in collection.ListAssociative)
                        pairs.Add((CraftValue.FromString(entry.Key), entry.Value));
                }
                else
                {
                    // Positional iteration: 1-based index paired with each item.
                    for (int i = 0; i < collection.ListItems.Count; i++)
                        pairs.Add((CraftValue.FromNumber(i + 1), collection.ListItems[i]));
                }
            }

            var loopEnv = new Environment(_currentEnv);
            var previous = _currentEnv;
            _currentEnv = loopEnv;
            try
            {
                foreach (var (key, value) in pairs)
                {
                    loopEnv.Define(stmt.KeyName.Value, key);
                    loopEnv.Define(stmt.ValueName.Value, value);
                    try
                    {
                        var result = await ExecuteStmt(stmt.Body);
                        if (result.IsReturn) return result;
                        if (result.IsBreak) break;
                    }
                    catch (LoopLabelException ex)
                    {
                        if (stmt.LoopLabel == ex.Label)
                        {
                            if (ex.IsBreak) break;
                            continue;
                        }
                        throw;
                    }
                }
            }
            finally { _currentEnv = previous; }
            return ExecResult.Normal;
        }

        /// <summary>
        /// The return value travels on the ExecResult up through blocks and loops until a proc call
        /// reads it.
        /// </summary>
        public Task<ExecResult> VisitReturnStmt(ReturnStmt stmt)
        {
            // A bare return hands back the proc's `.`.
            return Task.FromResult(ExecResult.Return(stmt.Value != null ? ToCraftValue(Evaluate(stmt.Value)) : _currentEnv.Has(".") ? _currentEnv.Get(".") : CraftValue.Null()));
        }

        /// <summary>
        /// An unlabeled break is a result value; a labeled one is thrown so it can pass through
        /// nested loops to the loop with that label.
        /// </summary>
        public Task<ExecResult> VisitBreakStmt(BreakStmt stmt)
        {
            if (stmt.Label != null)
                throw new LoopLabelException(stmt.Label, isBreak: true);
            return Task.FromResult(ExecResult.Break);
        }

        /// <summary>
        /// continue follows the same split as break: a result value, or an exception carrying its
        /// label.
        /// </summary>
        public Task<ExecResult> VisitContinueStmt(ContinueStmt stmt)
        {
            if (stmt.Label != null)
                throw new LoopLabelException(stmt.Label, isBreak: false);
            return Task.FromResult(ExecResult.Continue);
        }

        /// <summary>
        /// Starts the body later on a pool thread with a snapshot of the scope. Delay is in ticks
        /// of 100 ms, so spawn(5) waits 500 ms and spawn(0) only yields.
        /// </summary>
        public async Task<ExecResult> VisitSpawnStmt(SpawnStmt stmt)
        {
            var delay = ToCraftValue(Evaluate(stmt.Delay)).ToNumber();
            if (!double.IsFinite(delay)) delay = 0;

            // Snapshot this task's own frames so the spawned body still resolves
            // caller-scope variables after the caller has returned.
            var envSnapshot = _currentEnv.CopyFramesForSpawn(_globalEnv);
            ProcStmt? procSnapshot = _currentProc;

            // Negative delays other than -1 run the body now, inline, in the snapshot scope. A -1
            // that reaches here, outside a block's own statement list, counts as 0.
            if (delay < 0 && delay != -1)
            {
                // Negative non-(-1) spawn: inline execution
                _currentProc = procSnapshot;
                await ExecuteBlock(new List<Stmt> { stmt.Body }, envSnapshot);
                return ExecResult.Normal;
            }

            int delayMilliseconds = (int)Math.Clamp(
                Math.Ceiling(Math.Max(0, delay) * 100), 0, int.MaxValue);
            var task = Task.Run(async () =>
            {
                try
                {
                    if (delayMilliseconds > 0)
                        await Task.Delay(delayMilliseconds).ConfigureAwait(false);
                    else
                        await Task.Yield();
                    // The spawned flow sets its own current proc before running.
                    _currentProc = procSnapshot;
                    await ExecuteBlock(new List<Stmt> { stmt.Body }, envSnapshot).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Errors in spawned bodies are printed, not passed on.
                    OutputCallback?.Invoke($"Spawned proc error: {ex.Message}");
                }
            });
            lock (_spawnLock) { _spawnedTasks.Add(task); }
            return ExecResult.Normal;
        }

        /// <summary>
        /// set name = value inside a verb records the value in the verb's metadata; in every case a
        /// __set_ variable in the current scope holds it. A bare set stores true.
        /// </summary>
        public Task<ExecResult> VisitSetStmt(SetStmt stmt)
        {
            CraftValue? value = null;
            if (stmt.Value != null)
                value = ToCraftValue(Evaluate(stmt.Value));
            if (value == null)
                value = CraftValue.FromBool(true);

            // Store set metadata on the proc definition if in a proc context
            if (_currentProc != null && _currentProc.IsVerb)
            {
                _currentProc.VerbMetadata[stmt.Name.Value] = value;
            }

            // Also store as a temp for immediate reference
            _currentEnv.Define("__set_" + stmt.Name.Value, value);
            return Task.FromResult(ExecResult.Normal);
        }

        /// <summary>
        /// del detaches the object from its location's contents, drops its own contents, runs
        /// Del(), unregisters it, and then clears its vars, procs and items and retypes it as null
        /// in place.
        /// </summary>
        public async Task<ExecResult> VisitDelStmt(DelStmt stmt)
        {
            var target = ToCraftValue(Evaluate(stmt.Target));
            if (target != null && target.Type != "null")
            {
                target.ClearPhysicalTurfContents();
                var oldLocation = target.GetVar("loc");
                if (oldLocation != null && oldLocation.Type != "null")
                {
                    var siblingContents = oldLocation.GetVar("contents");
                    if (siblingContents?.Type == "list")
                        siblingContents.ListItems.RemoveAll(item => ReferenceEquals(item, target));
                }
                // BYOND removes the object's physical contents before invoking Del.
                var contents = target.GetVar("contents");
                if (contents?.Type == "list")
                {
                    foreach (var child in contents.ListItems.ToList())
                        child.SetVar("loc", CraftValue.Null());
                    contents.ListItems.Clear();
                }
                // Call Del proc if defined, BYOND-compatible path.
                if (target.GetProc("Del") != null)
                    await InvokeProcOnObject(target, "Del", new List<CraftValue>());
                // Unregister from world contents before nulling the reference.
                WorldRegistry.Unregister(target);
                // Null the value — other references may see 'null'
                target.RawValue = null;
                target.Vars.Clear();
                target.Procs.Clear();
                target.ListItems.Clear();
                target.Type = "null";
            }
            return ExecResult.Normal;
        }

        /// <summary>
        /// The first clause with a matching value runs, and no other. A to range matches
        /// inclusively, e.g. if(1 to 5) matches 1, 3 and 5.
        /// </summary>
        public async Task<ExecResult> VisitSwitchStmt(SwitchStmt stmt)
        {
            var value = ToCraftValue(Evaluate(stmt.Discriminant));
            bool matched = false;

            foreach (var caseClause in stmt.Cases)
            {
                if (!matched)
                {
                    foreach (var caseValue in caseClause.Values)
                    {
                        // if(1 to 5) matches a value in the range, ends included.
                        if (caseValue is BinaryExpr { Operator.Type: TokenType.To } range
                            ? CompareValues(value, ToCraftValue(Evaluate(range.Left))) >= 0 && CompareValues(value, ToCraftValue(Evaluate(range.Right))) <= 0
                            : IsEqual(value, ToCraftValue(Evaluate(caseValue))))
                        {
                            matched = true;
                            break;
                        }
                    }
                }

                // break ends only the switch; return and continue pass up to the enclosing proc or
                // loop.
                if (matched)
                {
                    foreach (var caseStmt in caseClause.Body)
                    {
                        NotifyLine(caseStmt.Token.File, caseStmt.Token.Line);
                        var result = await ExecuteStmt(caseStmt);
                        if (result.IsReturn || result.IsContinue) return result; // continue goes on with the enclosing loop
                        if (result.IsBreak) return ExecResult.Normal; // break from switch
                    }
                    return ExecResult.Normal; // after executing a matched case, exit
                }
            }

            // No match: run default if it exists
            if (!matched && stmt.Default != null)
            {
                // default runs only when no clause matched.
                foreach (var defaultStmt in stmt.Default)
                {
                    NotifyLine(defaultStmt.Token.File, defaultStmt.Token.Line);
                    var result = await ExecuteStmt(defaultStmt);
                    if (result.IsReturn || result.IsContinue) return result;
                    if (result.IsBreak) return ExecResult.Normal;
                }
            }

            return ExecResult.Normal;
        }

        /// <summary>
        /// A continue, plain or labeled for this loop, goes to the condition check.
        /// </summary>
        public async Task<ExecResult> VisitDoWhileStmt(DoWhileStmt stmt)
        {
            // do-while: execute body at least once, then check condition
            do
            {
                try
                {
                    var result = await ExecuteStmt(stmt.Body);
                    if (result.IsReturn) return result;
                    if (result.IsBreak) break;
                }
                catch (LoopLabelException ex)
                {
                    if (stmt.LoopLabel == ex.Label)
                    {
                        if (ex.IsBreak) break;
                        continue;
                    }
                    throw;
                }
            }
            while (ToCraftValue(Evaluate(stmt.Condition)).IsTruthy());
            return ExecResult.Normal;
        }

        /// <summary>
        /// goto unwinds by exception to the nearest enclosing ExecuteStatements whose block holds
        /// the label.
        /// </summary>
        public Task<ExecResult> VisitGotoStmt(GotoStmt stmt)
        {
            throw new GotoException(stmt.Label.Value);
        }

        public Task<ExecResult> VisitLabelStmt(LabelStmt stmt)
        {
            // Labels are markers; goto targets are resolved by ExecuteStatements
            return Task.FromResult(ExecResult.Normal);
        }

        /// <summary>
        /// try catches runtime errors, bound as their message text, and thrown values, bound as the
        /// value itself. Crashes, stop requests included, are rethrown, and goto's exception passes
        /// through.
        /// </summary>
        public async Task<ExecResult> VisitTryStmt(TryStmt stmt)
        {
            try
            {
                var tryEnv = new Environment(_currentEnv);
                var result = await ExecuteBlock(stmt.TryBody, tryEnv);
                if (result.IsReturn || result.IsBreak || result.IsContinue)
                    return result;
            }
            catch (DmCrashException)
            {
                throw;
            }
            catch (RuntimeError e)
            {
                var catchEnv = new Environment(_currentEnv);
                if (!string.IsNullOrEmpty(stmt.CatchVarName))
                    catchEnv.Define(stmt.CatchVarName, CraftValue.FromString(e.Message));
                return await ExecuteBlock(stmt.CatchBody, catchEnv);
            }
            catch (DmThrowException ex)
            {
                var catchEnv = new Environment(_currentEnv);
                if (!string.IsNullOrEmpty(stmt.CatchVarName))
                    catchEnv.Define(stmt.CatchVarName, ex.Value);
                return await ExecuteBlock(stmt.CatchBody, catchEnv);
            }
            return ExecResult.Normal;
        }

        /// <summary>
        /// throw wraps the value so try statements and Execute can read it back.
        /// </summary>
        public Task<ExecResult> VisitThrowStmt(ThrowStmt stmt)
        {
            throw new DmThrowException(ToCraftValue(Evaluate(stmt.Value)));
        }
    }
}
