/*
 * Handles the build command for the editor window. It snapshots the editor and open-tab text,
 * writes those buffers to disk, then compiles on a background thread, waiting at most 30 seconds.
 * On success it refreshes the object tree and palette and, when a project file is set, generates a
 * world artifact. On failure it prints diagnostics and marks the first error in the editor. The
 * `_isCompiling` flag and `_pendingCompilation` keep builds from overlapping, and the `finally`
 * block re-enables the actions.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace codelanguage
{
    public partial class MainWindow : System.Windows.Window
    {
  /// <summary>
  /// Per-tab state: the last known text, caret offset and unsaved flag for one open file, plus its
  /// UI tab.
  /// </summary>
  private class FileTab
  {
  public string Path { get; set; } = "";
  public string Text { get; set; } = "";
  public int CaretOffset { get; set; }
  public bool IsDirty { get; set; }
  public TabItem? TabItem { get; set; }
  }
  public class PropertyItem
  {
  public string Name { get; set; } = "";
  public string Value { get; set; } = "";
  }
  /// <summary>
  /// Everything the compiler needs for one build: the combined source, the directory used to
  /// resolve files, and in-memory file contents.
  /// </summary>
  private sealed class ProjectCompileInput
  {
  public string Source { get; set; } = "";
  public string BaseDir { get; set; } = "";
  public string RootFileName { get; set; } = "main.cc";
  /// <summary>
  /// Keys ignore case, so two paths that differ only in letter case share one entry.
  /// </summary>
  public Dictionary<string, string> VirtualFiles { get; } = new(StringComparer.OrdinalIgnoreCase);
  }
  private async void Build_Click(object sender, RoutedEventArgs e)
  {
  // Ignores the click while compiling or running, or while an earlier compile task is still
  // unfinished. This includes one that outlived its 30-second timeout.
  if (_isCompiling || _isRunning || _pendingCompilation?.IsCompleted == false) return;
  _isCompiling = true;
  UpdateActionAvailability();
  var buildTime = DateTime.Now.ToString("HH:mm:ss");
  // -1 clears the highlight from the previous build before the editor is redrawn.
  _errorColorizer.ErrorLine = -1;
  _errorColorizer.ErrorColumn = -1;
  BuildDiagnosticsPanel.Items.Clear();
  CodeEditor.TextArea.TextView.Redraw();

  string editorText = CodeEditor.Text;
  // Snapshots the tab text now, so later awaits do not see edits made during the build.
  var tabTexts = _openTabs.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Text);
  if (_currentProjectPath == null)
  {
  GetCurrentFileDirectory();
  }
  if (_activeTab != null)
  {
  // Copies the live editor text into the active tab so the tab snapshot and the saved file agree.
  _activeTab.Text = editorText;
  }
  string projectName = _loadedEnvironment?.Name
      ?? Path.GetFileNameWithoutExtension(_currentDmePath)
      ?? "Untitled";
  // Counts only code files. When no environment is loaded, this reports 1.
  int codeFileCount = _loadedEnvironment?.Files.OfType<CraftCodeFile>().Count() ?? 1;

  AppendOutput("─────────────────────────────────────────────────────");
  AppendOutput($"[{buildTime}] Building {projectName}...");
  if (_loadedEnvironment != null)
  {
  AppendOutput($"[{buildTime}] Files: {codeFileCount} code file(s)");
  }
  SetStatus($"Compiling {projectName}...");

  var started = DateTime.Now;
  try
  {
  // The input is built from the snapshots before saving, so the compile sees the same text that is
  // written.
  var compileInput = BuildCompilationSource(editorText, tabTexts);
  string? artifactInput = GetArtifactInput();
  await SaveProjectBuffersAsync(editorText, tabTexts);
  var task = Task.Run(() =>
  {
  var result = _interpreter.Compile(
  compileInput.Source,
  compileInput.BaseDir,
  compileInput.VirtualFiles,
  compileInput.RootFileName);
  return (source: compileInput.Source, result);
  });
  _pendingCompilation = task;
  // Races the compile against a 30000 ms delay. If the delay wins, the compile keeps running in
  // the background, and the check on `_pendingCompilation` blocks new builds until it ends.
  var completed = await Task.WhenAny(task, Task.Delay(30000));
  if (!ReferenceEquals(completed, task))
  {
  AppendOutput($"[{buildTime}] ✘ Compilation timed out after 30 seconds.");
  AppendOutput($"[{buildTime}]   Last compiler stage: {Interpreter.CompileStage}");
  AppendOutput($"[{buildTime}]   The preprocessor or parser may be stuck in an infinite loop.");
  SetStatus("Compilation timed out.");
  return;
  }
  var (source, result) = await task;
  var elapsed = DateTime.Now - started;
  if (result.Success)
  {
  AppendOutput($"[{buildTime}] ✓ Compilation successful ({elapsed.TotalSeconds:F2}s)");
  AppendOutput($"[{buildTime}]   Statements parsed: {_interpreter.Statements.Count}");
  foreach (string warning in result.Warnings) AppendOutput($"[{buildTime}]   warning: {warning}");
  UpdateObjectTree(_interpreter.Statements);
  RefreshCompiledPalette();

  if (!string.IsNullOrEmpty(artifactInput))
  {
  AppendOutput($"[{buildTime}] Generating world artifact...");
  SetStatus("Generating artifact...");

  // Artifact generation also runs off the UI thread. It reuses the parsed statements and the same
  // virtual files as the compile.
  CraftBuildResult buildResult = await Task.Run(() => CraftBuild.Build(artifactInput, source, compileInput.BaseDir, _interpreter.Statements, compileInput.VirtualFiles));
  if (!buildResult.Success)
  {
  AppendOutput($"[{buildTime}] ✘ Artifact generation failed:");
  AppendOutput($"[{buildTime}]   {buildResult.Output}");
  SetStatus("Compiled, but artifact generation failed.");
  return;
  }
  _lastBuiltDmbPath = buildResult.DmbPath;

  // An empty artifact path reports a size of 0. The resource file is only measured if it exists,
  // and a size of 0 suppresses its "saving" line.
  long dmbSize = !string.IsNullOrEmpty(buildResult.DmbPath) ? new FileInfo(buildResult.DmbPath).Length : 0;
  long rscSize = !string.IsNullOrEmpty(buildResult.RscPath) && File.Exists(buildResult.RscPath) ? new FileInfo(buildResult.RscPath).Length : 0;
  AppendOutput($"[{buildTime}] saving {Path.GetFileName(buildResult.DmbPath)} ({FormatFileSize(dmbSize)})");
  if (rscSize > 0) AppendOutput($"[{buildTime}] saving {Path.GetFileName(buildResult.RscPath)} ({FormatFileSize(rscSize)})");
  AppendOutput("");
  AppendOutput($"{Path.GetFileName(buildResult.DmbPath)} - 0 errors, {result.Warnings.Count} warnings ({DateTime.Now:M/d/yy h:mm tt})");
  SetStatus($"Build successful — {Path.GetFileName(buildResult.DmbPath)}");
  }
  else
  {
  AppendOutput($"[{buildTime}] ⚠ No project file; world artifact not generated.");
  SetStatus("Compilation successful.");
  }
  AppendOutput("─────────────────────────────────────────────────────");
  }
  else
  {
  // Reports at least one error even when the compile failed without any parse errors. For example,
  // 0 parse errors gives "1 error(s)" and 250 gives 250.
  int errorCount = Math.Max(1, result.ParseErrors.Count);

  // Emit errors without an outer "Error: " wrapper, as clean
  // "file:line:col: error: message" lines.
  if (result.ParseErrors.Count == 0)
  AppendOutput(result.Output);

  AppendOutput("");

  // Prints at most 100 errors. With 250 errors, the message below adds "... and 150 more
  // error(s)".
  foreach (var err in result.ParseErrors.Take(100))
  {
  AppendOutput($"{DiagnosticLocation(err)}: error: {err.ErrorMessage}");
  }
  ShowBuildDiagnostics(result.ParseErrors, result.Warnings);
  if (result.ParseErrors.Count > 100)
  AppendOutput($"... and {result.ParseErrors.Count - 100} more error(s)");

  AppendOutput("");
  // With no project path this falls back to "project.cpp". Otherwise the extension is swapped, so
  // "game.dme" becomes "game.cpp".
  string logFile = Path.GetFileName(_currentDmePath) ?? "project.cpp";
  AppendOutput($"{Path.ChangeExtension(logFile, ".cpp")} - {errorCount} error(s), 0 warnings");
  AppendOutput("─────────────────────────────────────────────────────");

  var firstError = result.ParseErrors.FirstOrDefault();
  // Moves the caret only when the first error lies in the file shown in the editor. Otherwise it
  // falls back to the single error on the result, which is highlighted without moving the caret.
  if (firstError != null && ErrorBelongsToCurrentFile(firstError))
  {
  _errorColorizer.ErrorLine = firstError.Line;
  _errorColorizer.ErrorColumn = firstError.Column;
  CodeEditor.TextArea.TextView.Redraw();
  try
  {
  var line = CodeEditor.Document.GetLineByNumber(Math.Min(firstError.Line, CodeEditor.Document.LineCount));
  CodeEditor.ScrollToLine(firstError.Line);
  CodeEditor.TextArea.Caret.Line = firstError.Line;
  // Clamps the column to at least 1, so an error with column 0 or -1 still places the caret.
  CodeEditor.TextArea.Caret.Column = Math.Max(1, firstError.Column);
  }
  catch { }
  }
  else if (result.Error is ParseError parseError)
  {
  _errorColorizer.ErrorLine = parseError.Line;
  _errorColorizer.ErrorColumn = parseError.Column;
  CodeEditor.TextArea.TextView.Redraw();
  }
  SetStatus($"Build failed — {errorCount} error(s)");
  }
  }
  catch (Exception ex)
  {
  AppendOutput($"[{buildTime}] ✘ Build failed:");
  AppendOutput($"[{buildTime}]   {ex.GetType().Name}: {ex.Message}");
  AppendOutput("─────────────────────────────────────────────────────");
  SetStatus("Build failed. See the output for details.");
  }
  finally
  {
  _isCompiling = false;
  UpdateActionAvailability();
  }
  }
  /// <summary>
  /// Writes open buffers to disk and then clears the dirty flags of the tabs it wrote.
  /// </summary>
  private async Task SaveProjectBuffersAsync(string editorText, Dictionary<string, string> tabTexts)
  {
  var writes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
  // Stays null when no environment is loaded, which turns off the project-membership filter below.
  HashSet<string>? seenCode = _loadedEnvironment?.Files.Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
  if (tabTexts != null)
  {
  foreach (var pair in tabTexts)
      {
  // Only files that already exist are written. When an environment is loaded, they must also be
  // listed in it.
  if (!File.Exists(pair.Key)) continue;
  if (seenCode is not null && !seenCode.Contains(pair.Key)) continue;
  writes[pair.Key] = pair.Value;
      }
  }
  // The active tab is always written with the live editor text, replacing its snapshot entry and
  // skipping the existence check.
  if (_activeTab != null && !string.IsNullOrWhiteSpace(_activeTab.Path)) writes[_activeTab.Path] = editorText;

  // File writes run on a worker thread. Tab and title updates happen after the await, back on the
  // calling context.
  await Task.Run(() =>
  {
      foreach (var pair in writes) File.WriteAllText(pair.Key, pair.Value);
  });
  foreach (var tab in _openTabs.Values.Where(tab => tab.IsDirty && writes.ContainsKey(tab.Path))) // what is on disk is no longer unsaved
  {
  tab.IsDirty = false;
  UpdateTabDirty(tab);
  }
  // The window's unsaved flag follows the active tab only.
  _isDirty = _activeTab?.IsDirty == true;
  UpdateTitleDirty();
  }
    }
}
