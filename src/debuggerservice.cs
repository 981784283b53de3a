using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace codelanguage
{
    /// <summary>
    /// Debugger service for managing breakpoints, stepping, inspection. The running interpreter reports each line,
    /// proc call and return; at a breakpoint or finished step the running thread waits until Continue or a Step.
    /// </summary>
    public class DebuggerService
    {
        // Breakpoints: file → set of line numbers
        private Dictionary<string, HashSet<int>> _breakpoints = new(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _disabledBreakpoints = new();

        // Debug state
        private Interpreter _interpreter;
        private bool _attached = false;
        private bool _paused = false;
        private StepMode _stepMode = StepMode.None;
        private int _stepDepth; // call depth when the step began
        private readonly object _gate = new(); // guards the state the running thread and the UI share
        private string _currentFile = "";
        private int _currentLine = 0;

        // Call stack info
        private Stack<DebuggerFrame> _callStack = new();

        // Watches
        private List<string> _watches = new();

        // Locals
        private Dictionary<string, CraftValue> _locals = new();

        // Events
        public event EventHandler<int>? BreakpointHit;
        public event EventHandler<DebuggerState>? StateChanged;
        public event EventHandler<string>? OutputMessage;

        public bool IsAttached => _attached;
        public bool IsPaused => _paused;
        public int CurrentLine => _currentLine;
        public string CurrentFile => _currentFile;
        public IReadOnlyDictionary<string, HashSet<int>> Breakpoints => _breakpoints;

        public DebuggerService(Interpreter interpreter)
        {
            _interpreter = interpreter;
        }

        /// <summary>
        /// Attach debugger to interpreter (monitor execution)
        /// </summary>
        public void Attach()
        {
            _interpreter?.SetDebugger(this);
            lock (_gate)
            {
                _attached = true;
                _paused = false;
                _stepMode = StepMode.None;
            }
            StateChanged?.Invoke(this, new DebuggerState { IsRunning = !_paused, IsAttached = true });
        }

        /// <summary>
        /// Detach debugger (stop monitoring)
        /// </summary>
        public void Detach()
        {
            _interpreter?.ClearDebugger();
            lock (_gate)
            {
                _attached = false;
                _paused = false;
                // This wakes a run waiting in OnLineNotify. Its loop sees _attached false and
                // returns.
                Monitor.PulseAll(_gate); // a waiting run goes on
            }
            StateChanged?.Invoke(this, new DebuggerState { IsRunning = true, IsAttached = false });
        }

        /// <summary>
        /// Moves the debugger onto the interpreter the window now runs; an attached debugger stays attached.
        /// </summary>
        public void Follow(Interpreter interpreter)
        {
            // Registration moves only while attached. Otherwise only the reference changes, and
            // the next Attach registers the new interpreter.
            if (_attached)
            {
                _interpreter?.ClearDebugger();
                interpreter.SetDebugger(this);
            }
            _interpreter = interpreter;
        }

        /// <summary>
        /// Pause execution (the run stops at its next line)
        /// </summary>
        public void Pause()
        {
            // This only sets the flag. The run stops at its next NotifyLine, as long as the
            // debugger is attached.
            lock (_gate) _paused = true;
            StateChanged?.Invoke(this, new DebuggerState { IsRunning = false, CurrentFile = _currentFile, CurrentLine = _currentLine });
        }

        /// <summary>
        /// Continue execution
        /// </summary>
        public void Continue() => Resume(StepMode.None);

        /// <summary>
        /// Step to next line (step over)
        /// </summary>
        public void StepOver() => Resume(StepMode.StepOver);

        /// <summary>
        /// Step into next line
        /// </summary>
        public void StepInto() => Resume(StepMode.StepInto);

        /// <summary>
        /// Step out (return from current proc)
        /// </summary>
        public void StepOut() => Resume(StepMode.StepOut);

        /// <summary>
        /// Lets a waiting run go on: StepInto stops at the next line, StepOver at the next line at this call depth or
        /// shallower, StepOut at the next line after the current proc returns, None at the next breakpoint.
        /// </summary>
        private void Resume(StepMode mode)
        {
            lock (_gate)
            {
                _stepMode = mode;
                // Depth is taken when the run is let go, so a step is relative to the frame it was
                // paused in.
                _stepDepth = _callStack.Count;
                _paused = false;
                Monitor.PulseAll(_gate);
            }
            StateChanged?.Invoke(this, new DebuggerState { IsRunning = true, StepMode = mode });
        }

        /// <summary>
        /// Toggle breakpoint at location
        /// </summary>
        public void ToggleBreakpoint(string file, int line)
        {
            // A null or empty file name is ignored, since it cannot be a dictionary key.
            if (string.IsNullOrEmpty(file))
                return;

            lock (_gate)
            {
                if (!_breakpoints.ContainsKey(file))
                    _breakpoints[file] = new HashSet<int>();

                // Add returns false when the line is already set, so the toggle removes it. A file
                // whose last line goes is dropped, so Breakpoints lists only files with lines.
                if (!_breakpoints[file].Add(line))
                {
                    // Was already set: remove it
                    _breakpoints[file].Remove(line);
                    if (_breakpoints[file].Count == 0)
                        _breakpoints.Remove(file);
                }
            }

            StateChanged?.Invoke(this, new DebuggerState { IsRunning = !_paused, IsAttached = _attached, CurrentFile = _currentFile, CurrentLine = _currentLine, Breakpoints = new Dictionary<string, HashSet<int>>(_breakpoints) });
        }

        /// <summary>
        /// Enable/disable breakpoint
        /// </summary>
        public void SetBreakpointEnabled(string file, int line, bool enabled)
        {
            // This works whether or not a breakpoint exists. The key stays after the breakpoint is
            // toggled off, until ClearAllBreakpoints.
            string key = $"{file}:{line}";
            lock (_gate)
            {
                if (enabled)
                    _disabledBreakpoints.Remove(key);
                else
                    _disabledBreakpoints.Add(key);
            }
        }

        /// <summary>
        /// Clear all breakpoints
        /// </summary>
        public void ClearAllBreakpoints()
        {
            lock (_gate)
            {
                _breakpoints.Clear();
                _disabledBreakpoints.Clear();
            }
            StateChanged?.Invoke(this, new DebuggerState { IsRunning = !_paused, IsAttached = _attached, CurrentFile = _currentFile, CurrentLine = _currentLine, Breakpoints = new Dictionary<string, HashSet<int>>() });
        }

        /// <summary>
        /// Add watch expression
        /// </summary>
        public void AddWatch(string expression)
        {
            // Duplicates are skipped, so each expression appears once.
            if (!_watches.Contains(expression))
                _watches.Add(expression);
        }

        /// <summary>
        /// Remove watch
        /// </summary>
        public void RemoveWatch(string expression)
        {
            _watches.Remove(expression);
        }

        /// <summary>
        /// Get all watches
        /// </summary>
        public List<string> GetWatches() => new(_watches);

        /// <summary>
        /// Get call stack
        /// </summary>
        public List<DebuggerFrame> GetCallStack()
        {
            // Stack enumerates from the top, so the innermost frame comes first.
            lock (_gate) return _callStack.ToList();
        }

        /// <summary>
        /// Get local variables
        /// </summary>
        public Dictionary<string, CraftValue> GetLocals()
        {
            lock (_gate) return new(_locals);
        }

        /// <summary>
        /// Line notification from interpreter, on the running thread: at a breakpoint, a finished step or a requested
        /// pause the thread waits here until Continue, a Step or Detach.
        /// </summary>
        private void OnLineNotify(string file, int line)
        {
            if (!_attached)
                return;

            bool hit;
            lock (_gate)
            {
                _currentFile = file;
                _currentLine = line;
                if (_callStack.Count > 0)
                {
                    // Only the top frame moves with each line. Lower frames keep the line they
                    // were on when they made a call.
                    _callStack.Peek().File = file; // each frame shows where it is now
                    _callStack.Peek().Line = line;
                }

                string breakpointKey = $"{file}:{line}";
                // The null check comes first because the dictionary's ContainsKey throws on a null
                // key.
                bool hasBreakpoint = file != null && _breakpoints.ContainsKey(file) && _breakpoints[file].Contains(line);
                // Disabled entries match the exact "file:line" text, case included. Breakpoint
                // files ignore case.
                bool isDisabled = _disabledBreakpoints.Contains(breakpointKey);
                hit = hasBreakpoint && !isDisabled;
                // Depth is compared with the count taken at Resume. For example, StepOver from
                // depth 2 runs through a callee at depth 3 and stops at the next line at depth 2
                // or 1. StepOut from depth 2 stops only once depth reaches 1.
                bool stepDone = _stepMode switch
                {
                    StepMode.StepInto => true,
                    StepMode.StepOver => _callStack.Count <= _stepDepth,
                    StepMode.StepOut => _callStack.Count < _stepDepth,
                    _ => false
                };
                // Nothing asks for a stop, so the run goes on at once. A pending Pause only sets
                // _paused, which makes this line the stop.
                if (!hit && !stepDone && !_paused)
                    return;
                _paused = true;
                // The step is used up by this stop, so the next stop needs a new Resume.
                _stepMode = StepMode.None;
            }

            // Events are raised outside the lock. A handler that hands work to a thread that then
            // takes _gate, for example to call Continue, will not block on this thread.
            if (hit)
                BreakpointHit?.Invoke(this, line);
            StateChanged?.Invoke(this, new DebuggerState { IsRunning = false, CurrentFile = file, CurrentLine = line, CallStack = GetCallStack(), Locals = GetLocals() });

            lock (_gate)
            {
                // The loop re-checks after every wake because PulseAll wakes all waiters. It ends
                // on Resume, which clears _paused, or on Detach, which clears _attached.
                while (_paused && _attached)
                    Monitor.Wait(_gate);
            }
        }

        /// <summary>
        /// Notify execution of a line
        /// </summary>
        public void NotifyLine(string file, int line)
        {
            OnLineNotify(file, line);
        }

        /// <summary>
        /// Notify proc invocation
        /// </summary>
        public void NotifyCall(string procName, string file, int line)
        {
            lock (_gate) _callStack.Push(new DebuggerFrame { ProcName = procName, File = file, Line = line });
        }

        /// <summary>
        /// Notify proc return
        /// </summary>
        public void NotifyReturn()
        {
            lock (_gate)
            {
                // A return with no matching call leaves the empty stack as it is instead of
                // throwing.
                if (_callStack.Count > 0)
                    _callStack.Pop();
            }
        }

        /// <summary>
        /// Update local variables from interpreter
        /// </summary>
        public void UpdateLocals(Dictionary<string, CraftValue> locals)
        {
            // Null becomes an empty map. The dictionary passed in is stored as given, and
            // GetLocals hands out copies.
            lock (_gate) _locals = locals ?? new();
        }
    }

    public enum StepMode
    {
        None,
        StepOver,
        StepInto,
        StepOut
    }

    public class DebuggerState
    {
        public bool IsAttached { get; set; }
        public bool IsRunning { get; set; } = true;
        public StepMode StepMode { get; set; }
        public string CurrentFile { get; set; } = "";
        public int CurrentLine { get; set; } = 0;
        public Dictionary<string, HashSet<int>> Breakpoints { get; set; } = new();
        public List<string> Watches { get; set; } = new();
        public List<DebuggerFrame> CallStack { get; set; } = new();
        public Dictionary<string, CraftValue> Locals { get; set; } = new();
    }

    public class DebuggerFrame
    {
        public string ProcName { get; set; } = "";
        public string File { get; set; } = "";
        public int Line { get; set; } = 0;

        /// <summary>
        /// Only the file name is shown, not the directory.
        /// </summary>
        public override string ToString() => $"{ProcName} ({System.IO.Path.GetFileName(File)}:{Line})";
    }
}
