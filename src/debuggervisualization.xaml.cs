/*
 * Shows a debug session in a panel: status, current file and line, call stack, locals and
 * breakpoints. These are rebuilt from the attached DebuggerService on attach and detach, and
 * whenever the service raises BreakpointHit or StateChanged. Each refresh clears and refills the
 * observable collections bound to the lists. Watches live only in the panel: they are added from
 * the input box, removed by selection, and cleared when no session is shown. Button handlers
 * forward continue and step commands to the service and do nothing when none is set.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace codelanguage
{
    /// <summary>
    /// Debugger visualization panel
    /// </summary>
    public partial class DebuggerVisualization : UserControl
    {
        private DebuggerService? _debugger;
        /// <summary>
        /// Detaching keeps the service reference, so this flag is what makes UpdateUI fall back to
        /// the "No debug session" state.
        /// </summary>
        private bool _isAttached = false;

        // Collections for UI binding
        public ObservableCollection<DebuggerFrameUI> CallStackItems { get; } = new();
        public ObservableCollection<WatchItemUI> WatchItems { get; } = new();
        public ObservableCollection<BreakpointItemUI> BreakpointItems { get; } = new();
        public ObservableCollection<LocalVariableUI> LocalVariables { get; } = new();

        public DebuggerVisualization()
        {
            InitializeComponent();

            // Bind collections
            CallStackList.ItemsSource = CallStackItems;
            WatchList.ItemsSource = WatchItems;
            BreakpointsList.ItemsSource = BreakpointItems;
            LocalsList.ItemsSource = LocalVariables;

            // Runs with no service set, so the panel starts empty with the muted "No debug
            // session" status.
            UpdateUI();
        }

        /// <summary>
        /// Attach debugger service
        /// </summary>
        public void AttachDebugger(DebuggerService debugger)
        {
            _debugger = debugger;
            if (_debugger != null)
            {
                _debugger.BreakpointHit += Debugger_BreakpointHit;
                _debugger.StateChanged += Debugger_StateChanged;
            }

            // UpdateUI also checks _debugger, so the panel still shows no session if no service is
            // held.
            _isAttached = true;
            UpdateUI();
        }

        /// <summary>
        /// Detach debugger
        /// </summary>
        public void DetachDebugger()
        {
            if (_debugger != null)
            {
                // Unsubscribing stops the detached service from triggering refreshes of this
                // panel.
                _debugger.BreakpointHit -= Debugger_BreakpointHit;
                _debugger.StateChanged -= Debugger_StateChanged;
            }

            _isAttached = false;
            UpdateUI();
        }

        /// <summary>
        /// Refreshes from the service's own current file and line rather than from the reported
        /// line number.
        /// </summary>
        private void Debugger_BreakpointHit(object? sender, int line)
        {
            UpdateUI();
        }

        private void Debugger_StateChanged(object? sender, DebuggerState state)
        {
            UpdateUI();
        }

        /// <summary>
        /// Update UI with current debugger state
        /// </summary>
        private void UpdateUI()
        {
            // Clearing every collection here, including user-entered watches, leaves nothing stale
            // from an ended session.
            if (!_isAttached || _debugger == null)
            {
                DebuggerStatus.Text = "No debug session";
                DebuggerStatus.Foreground = VisualThemeManager.GetBrush("TextMuted");

                CallStackItems.Clear();
                WatchItems.Clear();
                LocalVariables.Clear();
                BreakpointItems.Clear();

                return;
            }

            // Update status
            if (_debugger.IsAttached)
            {
                // The status reflects paused versus running only while the service reports it is
                // attached, otherwise "Detached" is shown.
                if (_debugger.IsPaused)
                {
                    DebuggerStatus.Text = "⏹ Paused";
                    DebuggerStatus.Foreground = VisualThemeManager.GetBrush("Success");
                }
                else
                {
                    DebuggerStatus.Text = "⏸ Running...";
                    DebuggerStatus.Foreground = VisualThemeManager.GetBrush("Warning");
                }
            }
            else
            {
                DebuggerStatus.Text = "⊗ Detached";
                DebuggerStatus.Foreground = VisualThemeManager.GetBrush("Error");
            }

            // Written in every attached refresh, even when the service itself reports detached.
            DebuggerCurrentFile.Text = $"{_debugger.CurrentFile}:{_debugger.CurrentLine}";

            // Update call stack
            CallStackItems.Clear();
            foreach (var frame in _debugger.GetCallStack())
            {
                CallStackItems.Add(new DebuggerFrameUI(frame));
            }

            // Update locals
            LocalVariables.Clear();
            foreach (var (name, value) in _debugger.GetLocals())
            {
                LocalVariables.Add(new LocalVariableUI(name, value));
            }

            // Update breakpoints
            BreakpointItems.Clear();
            foreach (var (file, lines) in _debugger.Breakpoints)
            {
                foreach (int line in lines)
                {
                    BreakpointItems.Add(new BreakpointItemUI($"{file}:{line}", true));
                }
            }
        }

        // Event handlers for buttons
        private void ContinueButton_Click(object sender, RoutedEventArgs e) => _debugger?.Continue();
        private void StepOverButton_Click(object sender, RoutedEventArgs e) => _debugger?.StepOver();
        private void StepIntoButton_Click(object sender, RoutedEventArgs e) => _debugger?.StepInto();
        private void StepOutButton_Click(object sender, RoutedEventArgs e) => _debugger?.StepOut();

        private void AddWatchButton_Click(object sender, RoutedEventArgs e)
        {
            string watch = WatchInputBox.Text;
            if (string.IsNullOrWhiteSpace(watch))
                return;

            // Stored exactly as typed, with no duplicate check; the text is only displayed, not
            // evaluated here.
            WatchItems.Add(new WatchItemUI(watch));
            WatchInputBox.Clear();
        }

        private void RemoveWatchButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when no watch row is selected.
            if (WatchList.SelectedItem is WatchItemUI item)
                WatchItems.Remove(item);
        }
    }

    /// <summary>
    /// UI wrapper for DebuggerFrame
    /// </summary>
    public class DebuggerFrameUI
    {
        public string ProcName { get; set; } = "";
        public string File { get; set; } = "";
        public int Line { get; set; }

        public string DisplayText => $"{ProcName}() at {File}:{Line}";
        public string Icon => "📍";

        public DebuggerFrameUI(DebuggerFrame frame)
        {
            ProcName = frame.ProcName;
            File = frame.File;
            Line = frame.Line;
        }
    }

    /// <summary>
    /// UI wrapper for watch items
    /// </summary>
    public class WatchItemUI
    {
        public string VariableName { get; set; } = "";

        public string DisplayText => $"Watch: {VariableName}";
        public string Icon => "👁";

        public WatchItemUI(string varName) => VariableName = varName;
    }

    /// <summary>
    /// UI wrapper for breakpoint items
    /// </summary>
    public class BreakpointItemUI
    {
        public string Location { get; set; } = "";
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Drives both the trailing mark and the icon from IsEnabled.
        /// </summary>
        public string DisplayText => $"{Location} {(IsEnabled ? "✓" : "✗")}";
        public string Icon => IsEnabled ? "🔴" : "⭕";

        public BreakpointItemUI(string location, bool enabled)
        {
            Location = location;
            IsEnabled = enabled;
        }
    }

    /// <summary>
    /// UI wrapper for local variables
    /// </summary>
    public class LocalVariableUI
    {
        public string Name { get; set; } = "";
        public string Value { get; set; } = "";
        public string Type { get; set; } = "";

        public string DisplayText => $"{Name} = {Value}";
        public string Icon => "🔤";

        public LocalVariableUI(string name, CraftValue value)
        {
            Name = name;
            Type = value.Type;

            // Formatting depends on the type tag: "num" uses the number, "text" is quoted, and
            // "list" shows only a count, so three elements display as "[3 items]". Other types use
            // their text form.
            try
            {
                Value = value.Type switch
                {
                    "num" => value.ToNumber().ToString(),
                    "text" => $"\"{value.ToText()}\"",
                    "list" => $"[{value.ListItems.Count} items]",
                    _ => value.ToText()
                };
            }
            catch
            {
                // A value that fails to convert still yields a row instead of breaking the whole
                // locals refresh.
                Value = "<error>";
            }
        }
    }
}
