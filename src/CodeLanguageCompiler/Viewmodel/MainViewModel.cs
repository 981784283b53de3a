/*
 * Drives the main editor window, exposing source text, output, status and diagnostics as notifying
 * properties behind commands. Compile and Run both go through CompileAndCheck, which calls
 * Interpreter.Compile on a background task and copies any parse errors into Diagnostics. Run
 * executes only after a successful compile and appends interpreter output to OutputText through a
 * callback. SaveFile writes SourceText to CurrentFilePath, and OpenProject loads from
 * CurrentProjectPath through the same interpreter, each reporting caught exceptions in StatusText.
 */
namespace codelanguage;

using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;

public class MainViewModel : ViewModelBase
{
    /// <summary>
    /// A single instance is used for compiling, running and project loading, and the Interpreter
    /// property exposes it.
    /// </summary>
    private readonly Interpreter _interpreter = new();
    private string _currentFilePath = string.Empty;
    private string _currentProjectPath = string.Empty;
    private string _currentDmePath = string.Empty;
    private string _statusText = "Ready";
    private bool _isCompiling;
    private string _sourceText = string.Empty;
    private string _outputText = string.Empty;
    private System.Collections.ObjectModel.ObservableCollection<ParseError> _diagnostics = new();

    public string CurrentFilePath { get => _currentFilePath; set => Set(ref _currentFilePath, value); }
    public string CurrentProjectPath { get => _currentProjectPath; set => Set(ref _currentProjectPath, value); }
    public string CurrentDmePath { get => _currentDmePath; set => Set(ref _currentDmePath, value); }
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }
    public bool IsCompiling { get => _isCompiling; set => Set(ref _isCompiling, value); }
    public string SourceText { get => _sourceText; set => Set(ref _sourceText, value); }
    public string OutputText { get => _outputText; set => Set(ref _outputText, value); }
    /// <summary>
    /// The methods here clear and refill the existing collection rather than assigning a new one
    /// through this setter.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ParseError> Diagnostics { get => _diagnostics; set => Set(ref _diagnostics, value); }

    public Interpreter Interpreter => _interpreter;

    public ICommand NewCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand SaveAsCommand { get; }
    public ICommand CompileCommand { get; }
    public ICommand RunCommand { get; }
    public ICommand OpenProjectCommand { get; }
    public ICommand NewProjectCommand { get; }

    public MainViewModel()
    {
        NewCommand = new RelayCommand(_ => NewProject());
        OpenCommand = new RelayCommand(_ => OpenFile());
        SaveCommand = new RelayCommand(_ => SaveFile());
        SaveAsCommand = new RelayCommand(_ => SaveFileAs());
        // Compile and Run wrap async methods; the other commands run synchronously.
        CompileCommand = new AsyncRelayCommand(async _ => await CompileAsync());
        RunCommand = new AsyncRelayCommand(async _ => await RunAsync());
        OpenProjectCommand = new RelayCommand(_ => OpenProject());
        NewProjectCommand = new RelayCommand(_ => CreateNewProject());
    }

    private void NewProject()
    {
        SourceText = string.Empty;
        OutputText = string.Empty;
        // Clear keeps the same collection, so anything bound to it sees the change.
        Diagnostics.Clear();
        CurrentFilePath = string.Empty;
        StatusText = "New project created.";
    }

    private void OpenFile()
    {
        StatusText = "Open file not implemented (UI dialog required).";
    }

    private void SaveFile()
    {
        // With no path set, nothing is written here and the call goes through SaveFileAs instead.
        if (string.IsNullOrEmpty(CurrentFilePath))
        {
            SaveFileAs();
            return;
        }

        try
        {
            // The whole file is overwritten; any exception from the write is shown in StatusText
            // and not rethrown.
            File.WriteAllText(CurrentFilePath, SourceText);
            StatusText = "Saved to " + CurrentFilePath;
        }
        catch (Exception ex)
        {
            StatusText = $"Error saving file: {ex.Message}";
        }
    }

    private void SaveFileAs()
    {
        StatusText = "Save As not implemented (UI dialog required).";
    }

    private async Task CompileAsync()
    {
        await CompileAndCheck();
    }

    private async Task RunAsync()
    {
        // Every run compiles first. A failed compile keeps its output and diagnostics and skips
        // execution.
        if (!await CompileAndCheck())
            return;

        StatusText = "Running...";
        // The callback is reassigned on each run and appends a newline after each piece of text,
        // so "hi" followed by "there" adds "hi\nthere\n" after the compile output.
        _interpreter.OutputCallback = text => OutputText += text + "\n";

        try
        {
            var result = await _interpreter.Execute();
            OutputText += "\n--- Execution Finished ---\n" + result;
        }
        catch (Exception ex)
        {
            // A runtime exception adds its message in place of the finished marker, and StatusText
            // goes back to "Ready" in both cases.
            OutputText += "\nRuntime Error: " + ex.Message;
        }

        StatusText = "Ready";
    }

    private async Task<bool> CompileAndCheck()
    {
        IsCompiling = true;
        StatusText = "Compiling...";
        Diagnostics.Clear();

        // Task.Run moves the compile off the calling thread, and SourceText is read inside the
        // lambda when the task runs.
        var result = await Task.Run(() => _interpreter.Compile(SourceText));

        if (!result.Success)
        {
            OutputText = result.Output;
            StatusText = "Compile failed.";
            // IsCompiling is reset before Diagnostics is filled; null ParseErrors leaves
            // Diagnostics empty after the earlier Clear.
            IsCompiling = false;

            if (result.ParseErrors != null)
            {
                foreach (var err in result.ParseErrors)
                    Diagnostics.Add(err);
            }

            return false;
        }

        // Success also replaces OutputText rather than appending to it, so earlier run output is
        // lost.
        OutputText = result.Output;
        IsCompiling = false;
        StatusText = "Compiled.";
        return true;
    }

    private void OpenProject()
    {
        if (string.IsNullOrEmpty(CurrentProjectPath))
        {
            StatusText = "No project path specified.";
            return;
        }

        try
        {
            StatusText = "Loading project...";
            // The load runs synchronously. Both outcomes show the interpreter's output and differ
            // only in status, while an exception leaves OutputText unchanged.
            var result = _interpreter.LoadFromDmb(CurrentProjectPath);

            if (result.Success)
            {
                OutputText = result.Output;
                StatusText = "Project loaded successfully.";
            }
            else
            {
                OutputText = result.Output;
                StatusText = "Failed to load project.";
            }
        }
        catch (Exception ex)
        {
            StatusText = $"Error loading project: {ex.Message}";
        }
    }

    private void CreateNewProject()
    {
        // Reuses the NewProject reset, then overwrites its status message; CurrentProjectPath and
        // CurrentDmePath are left as they were.
        NewProject();
        StatusText = "New project initialized.";
    }
}
