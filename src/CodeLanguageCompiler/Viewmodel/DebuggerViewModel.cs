/*
 * Holds the debugger panel's state for the UI. A main view model exposes attach, detach, continue,
 * step and watch commands, plus four observable collections for breakpoints, watches, call-stack
 * frames and locals, whose item view models are defined below it. The IsAttached and IsPaused
 * flags decide whether each command is available, and the command handlers change those flags and
 * the Status text. Watch items compute their displayed Value and Type whenever their Expression is
 * set.
 */
namespace codelanguage;

using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;

public class DebuggerViewModel : ViewModelBase
{
    private readonly Interpreter _interpreter;
    private bool _isAttached;
    private bool _isPaused;
    private int _currentLine = -1;
    private string _currentProc = string.Empty;
    private string _status = "No debug session";

    public bool IsAttached { get => _isAttached; set => Set(ref _isAttached, value); }
    public bool IsPaused { get => _isPaused; set => Set(ref _isPaused, value); }
    public int CurrentLine { get => _currentLine; set => Set(ref _currentLine, value); }
    public string CurrentProc { get => _currentProc; set => Set(ref _currentProc, value); }
    public string Status { get => _status; set => Set(ref _status, value); }

    public ObservableCollection<BreakpointViewModel> Breakpoints { get; } = new();
    public ObservableCollection<WatchViewModel> Watches { get; } = new();
    public ObservableCollection<CallStackItemViewModel> CallStack { get; } = new();
    public ObservableCollection<LocalVariableViewModel> Locals { get; } = new();

    public ICommand AttachCommand { get; }
    public ICommand DetachCommand { get; }
    public ICommand ContinueCommand { get; }
    public ICommand StepOverCommand { get; }
    public ICommand StepIntoCommand { get; }
    public ICommand StepOutCommand { get; }
    public ICommand ToggleBreakpointCommand { get; }
    public ICommand AddWatchCommand { get; }
    public ICommand RemoveWatchCommand { get; }

    public DebuggerViewModel(Interpreter interpreter)
    {
        _interpreter = interpreter;

        // Can-execute predicates read the flags each time they are queried. Attach and detach
        // exclude each other on IsAttached, the breakpoint and watch commands need an attached
        // session, and continue and the three step commands need IsPaused.
        AttachCommand = new RelayCommand(_ => Attach(), _ => !IsAttached);
        DetachCommand = new RelayCommand(_ => Detach(), _ => IsAttached);
        // Each async command awaits its handler, which sets the flags and status at once and then
        // yields for a short delay before its task completes.
        ContinueCommand = new AsyncRelayCommand(async _ => await ContinueAsync(), _ => IsPaused);
        StepOverCommand = new AsyncRelayCommand(async _ => await StepOverAsync(), _ => IsPaused);
        StepIntoCommand = new AsyncRelayCommand(async _ => await StepIntoAsync(), _ => IsPaused);
        StepOutCommand = new AsyncRelayCommand(async _ => await StepOutAsync(), _ => IsPaused);
        ToggleBreakpointCommand = new RelayCommand(p => ToggleBreakpoint(p), _ => IsAttached);
        AddWatchCommand = new RelayCommand(_ => AddWatch(), _ => IsAttached);
        RemoveWatchCommand = new RelayCommand(p => RemoveWatch(p), _ => IsAttached);
    }

    private void Attach()
    {
        IsAttached = true;
        Status = "Debugger attached";
    }

    /// <summary>
    /// Detaching also clears IsPaused, so continue and the step commands become unavailable along
    /// with the commands that need an attached session.
    /// </summary>
    private void Detach()
    {
        IsAttached = false;
        IsPaused = false;
        Status = "Debugger detached";
    }

    /// <summary>
    /// Clearing IsPaused makes the continue and step predicates false until IsPaused is set to true
    /// again.
    /// </summary>
    private async Task ContinueAsync()
    {
        IsPaused = false;
        Status = "Running...";
        await Task.Delay(50);
    }

    /// <summary>
    /// Stepping leaves IsPaused true, so the continue and step commands stay available after the
    /// step finishes.
    /// </summary>
    private async Task StepOverAsync()
    {
        IsPaused = true;
        Status = "Stepping over";
        await Task.Delay(50);
    }

    private async Task StepIntoAsync()
    {
        IsPaused = true;
        Status = "Stepping into";
        await Task.Delay(50);
    }

    private async Task StepOutAsync()
    {
        IsPaused = true;
        Status = "Stepping out";
        await Task.Delay(50);
    }

    private void ToggleBreakpoint(object? param)
    {
    }

    /// <summary>
    /// The new watch is evaluated by its constructor through the Expression setter, so it shows
    /// "&lt;x&gt;" with type "text" as soon as it is added.
    /// </summary>
    private void AddWatch()
    {
        Watches.Add(new WatchViewModel("x"));
    }

    /// <summary>
    /// A parameter that is not a WatchViewModel, including null, is ignored, and Remove takes out a
    /// single occurrence of the item.
    /// </summary>
    private void RemoveWatch(object? param)
    {
        if (param is WatchViewModel wv)
            Watches.Remove(wv);
    }
}

public class BreakpointViewModel : ViewModelBase
{
    private string _file = string.Empty;
    private int _line;
    private bool _isEnabled = true;
    private int _hitCount;

    public string File { get => _file; set => Set(ref _file, value); }
    public int Line { get => _line; set => Set(ref _line, value); }
    public bool IsEnabled { get => _isEnabled; set => Set(ref _isEnabled, value); }
    public int HitCount { get => _hitCount; set => Set(ref _hitCount, value); }

    public BreakpointViewModel(string file, int line)
    {
        File = file;
        Line = line;
    }

    public override string ToString() => $"{File}:{Line}";
}

public class WatchViewModel : ViewModelBase
{
    private string _expression = string.Empty;
    private string _value = string.Empty;
    private string _type = string.Empty;

    public string Expression
    {
        get => _expression;
        // This setter does not go through Set, so it raises a change notification and re-runs
        // Evaluate on every assignment, whatever the previous value was.
        set { _expression = value; OnPropertyChanged(); Evaluate(); }
    }
    public string Value { get => _value; set => Set(ref _value, value); }
    public string Type { get => _type; set => Set(ref _type, value); }

    /// <summary>
    /// Assigning through the property rather than the field runs Evaluate, so Value and Type are
    /// filled before the constructor returns.
    /// </summary>
    public WatchViewModel(string expr)
    {
        Expression = expr;
    }

    /// <summary>
    /// Value is the expression wrapped in angle brackets, so "a+b" becomes "&lt;a+b&gt;", and Type
    /// is always "text".
    /// </summary>
    private void Evaluate()
    {
        Value = "<" + Expression + ">";
        Type = "text";
    }
}

/// <summary>
/// Row for one call-stack frame, giving a procedure name, a file and a line, and each property
/// raises a change notification through Set.
/// </summary>
public class CallStackItemViewModel : ViewModelBase
{
    private string _proc = string.Empty;
    private string _file = string.Empty;
    private int _line;

    public string Proc { get => _proc; set => Set(ref _proc, value); }
    public string File { get => _file; set => Set(ref _file, value); }
    public int Line { get => _line; set => Set(ref _line, value); }
}

/// <summary>
/// Row for one local variable, showing its name, value and type as strings, each set through Set.
/// </summary>
public class LocalVariableViewModel : ViewModelBase
{
    private string _name = string.Empty;
    private string _value = string.Empty;
    private string _type = string.Empty;

    public string Name { get => _name; set => Set(ref _name, value); }
    public string Value { get => _value; set => Set(ref _value, value); }
    public string Type { get => _type; set => Set(ref _type, value); }
}
