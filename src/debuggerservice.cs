using System;
using System.Collections.Generic;
using System.Linq;

namespace codelanguage
{
    /// <summary>
    /// Debugger service for managing breakpoints, stepping, inspection
    /// </summary>
    public class DebuggerService
    {
        // Breakpoints: file → set of line numbers
        private Dictionary<string, HashSet<int>> _breakpoints = new();
        private HashSet<string> _disabledBreakpoints = new();

        // Debug state
        private readonly Interpreter _interpreter;
        private bool _attached = false;
        private bool _paused = false;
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
            _attached = true;
            _paused = false;
            StateChanged?.Invoke(this, new DebuggerState { IsRunning = !_paused, IsAttached = true });
        }

        /// <summary>
        /// Detach debugger (stop monitoring)
        /// </summary>
        public void Detach()
        {
            _interpreter?.ClearDebugger();
            _attached = false;
            _paused = false;
            StateChanged?.Invoke(this, new DebuggerState { IsRunning = true, IsAttached = false });
        }

        /// <summary>
        /// Pause execution
        /// </summary>
        public void Pause()
        {
            _paused = true;
            StateChanged?.Invoke(this, new DebuggerState { IsRunning = false, CurrentFile = _currentFile, CurrentLine = _currentLine });
        }

        /// <summary>
        /// Continue execution
        /// </summary>
        public void Continue()
        {
            _paused = false;
            StateChanged?.Invoke(this, new DebuggerState { IsRunning = true });
        }

        /// <summary>
        /// Step to next line (step over)
        /// </summary>
        public void StepOver()
        {
            _paused = false;
            StateChanged?.Invoke(this, new DebuggerState { IsRunning = true, StepMode = StepMode.StepOver });
        }

        /// <summary>
        /// Step into next line
        /// </summary>
        public void StepInto()
        {
            _paused = false;
            StateChanged?.Invoke(this, new DebuggerState { IsRunning = true, StepMode = StepMode.StepInto });
        }

        /// <summary>
        /// Step out (return from current proc)
        /// </summary>
        public void StepOut()
        {
            _paused = false;
            StateChanged?.Invoke(this, new DebuggerState { IsRunning = true, StepMode = StepMode.StepOut });
        }

        /// <summary>
        /// Toggle breakpoint at location
        /// </summary>
        public void ToggleBreakpoint(string file, int line)
        {
            if (string.IsNullOrEmpty(file))
                return;

            if (!_breakpoints.ContainsKey(file))
                _breakpoints[file] = new HashSet<int>();

            if (!_breakpoints[file].Add(line))
            {
                // Was already set: remove it
                _breakpoints[file].Remove(line);
                if (_breakpoints[file].Count == 0)
                    _breakpoints.Remove(file);
            }

            StateChanged?.Invoke(this, new DebuggerState { Breakpoints = new Dictionary<string, HashSet<int>>(_breakpoints) });
        }

        /// <summary>
        /// Enable/disable breakpoint
        /// </summary>
        public void SetBreakpointEnabled(string file, int line, bool enabled)
        {
            string key = $"{file}:{line}";
            if (enabled)
                _disabledBreakpoints.Remove(key);
            else
                _disabledBreakpoints.Add(key);
        }

        /// <summary>
        /// Clear all breakpoints
        /// </summary>
        public void ClearAllBreakpoints()
        {
            _breakpoints.Clear();
            _disabledBreakpoints.Clear();
            StateChanged?.Invoke(this, new DebuggerState { Breakpoints = new Dictionary<string, HashSet<int>>() });
        }

        /// <summary>
        /// Add watch expression
        /// </summary>
        public void AddWatch(string expression)
        {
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
        public List<DebuggerFrame> GetCallStack() => _callStack.ToList();

        /// <summary>
        /// Get local variables
        /// </summary>
        public Dictionary<string, CraftValue> GetLocals() => new(_locals);

        /// <summary>
        /// Line notification from interpreter
        /// </summary>
        private void OnLineNotify(string file, int line)
        {
            if (!_attached)
                return;

            _currentFile = file;
            _currentLine = line;

            string breakpointKey = $"{file}:{line}";
            bool hasBreakpoint = _breakpoints.ContainsKey(file) && _breakpoints[file].Contains(line);
            bool isDisabled = _disabledBreakpoints.Contains(breakpointKey);

            if (hasBreakpoint && !isDisabled)
            {
                _paused = true;
                BreakpointHit?.Invoke(this, line);
                StateChanged?.Invoke(this, new DebuggerState { IsRunning = false, CurrentFile = file, CurrentLine = line });
            }
            else if (_paused)
            {
                StateChanged?.Invoke(this, new DebuggerState { IsRunning = false, CurrentFile = file, CurrentLine = line });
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
            _callStack.Push(new DebuggerFrame { ProcName = procName, File = file, Line = line });
        }

        /// <summary>
        /// Notify proc return
        /// </summary>
        public void NotifyReturn()
        {
            if (_callStack.Count > 0)
                _callStack.Pop();
        }

        /// <summary>
        /// Update local variables from interpreter
        /// </summary>
        public void UpdateLocals(Dictionary<string, CraftValue> locals)
        {
            _locals = locals ?? new();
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

        public override string ToString() => $"{ProcName} ({System.IO.Path.GetFileName(File)}:{Line})";
    }
}
