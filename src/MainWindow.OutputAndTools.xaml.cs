/*
 * Builds and refreshes the project file tree, switches file tabs, fills the build diagnostics
 * panel, writes the output box, status bar and window title, loads map and mob data for the object
 * tree, and opens the editor and reference windows. Tab switching shares `_activeTab`,
 * `_currentFilePath` and `_isDirty` with the diagnostics code, which uses the current file path to
 * decide whether a double-clicked error needs its file opened in a tab before the caret moves. The
 * asset loader scans the project once and hands the same file list to the mob-type parser, which
 * replaces the object tree's root types. Most tool launchers first look for a project file of the
 * matching kind and fall back to a file dialog or an empty editor.
 */
using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using Path = System.IO.Path;
using StbImageSharp;
using System.Windows.Input;
using Microsoft.Data.Sqlite;
using System.Xml.Serialization;

namespace codelanguage
{
    public partial class MainWindow : Window
    {
        // ---------- File Tree and Tabs ----------
        private void RefreshFileTree(string filePath)
        {
            // Clear existing tree
            ProjectRoot.Items.Clear();

            // Get project directory: use loaded project path if available, otherwise use file's directory
            string projectDir;
            // A loaded project path takes priority, so the tree shows the whole project folder
            // even when the opened file sits in a subfolder; without a project, the tree roots at
            // the file's own folder.
            if (!string.IsNullOrEmpty(_currentProjectPath))
            {
                projectDir = _currentProjectPath;
                // Set project name to folder name
                var projectName = Path.GetFileName(_currentProjectPath);
                ProjectRoot.Header = $"📁 {projectName}";
            }
            else
            {
                // Set project name from file name (without extension) if no project is loaded
                ProjectRoot.Header = $"📁 {Path.GetFileNameWithoutExtension(filePath)}";
                // `GetDirectoryName` returns null for a root path, and then the method returns
                // with the tree already cleared and only the header set.
                var fileDir = Path.GetDirectoryName(filePath);
                if (fileDir == null) return;
                projectDir = fileDir;
            }

            // Recursively scan all files and directories
            try
            {
                // Any IO failure during the scan, such as an access-denied folder, is swallowed.
                // Nodes added before the throw stay in the tree, and the root is then not
                // expanded.
                RefreshFileTreeFromDirectory(projectDir, ProjectRoot);
                ProjectRoot.IsExpanded = true;
            }
            catch { }
        }

        /// <summary>
        /// Fills `parentItem` depth-first: all subdirectories first, then all files, each in the
        /// order the `Directory` calls return them, with no sorting. Each node's `Tag` holds the
        /// full path.
        /// </summary>
        private void RefreshFileTreeFromDirectory(string directory, TreeViewItem parentItem)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                return;

            // Clearing first lets the same node be refilled on a later refresh without duplicating
            // children.
            parentItem.Items.Clear();

            // Add subdirectories first
            foreach (var dir in Directory.GetDirectories(directory))
            {
                var dirName = System.IO.Path.GetFileName(dir);
                // Ignored names are matched against the bare folder name, so an ignored name is
                // skipped at any depth, not just at the project root.
                if (IgnoredProjectDirectories.Contains(dirName)) continue;
                var dirItem = new TreeViewItem
                {
                    Header = $"📁 {dirName}",
                    Tag = dir
                };
                // The child's subtree is built before the child is attached to its parent, so
                // recursion depth follows the folder nesting on disk.
                RefreshFileTreeFromDirectory(dir, dirItem);
                parentItem.Items.Add(dirItem);
            }

            // Add all files
            foreach (var file in Directory.GetFiles(directory))
            {
                var icon = "📝"; // default
                // The extension is lower-cased before comparing, so "World.DMM" gives ".dmm" and
                // gets the map icon. Files with an unlisted extension keep the default icon.
                var ext = Path.GetExtension(file).ToLower();
                if (ext == ".cp" || ext == ".craft" || ext == ".cc" || ext == ".dm")
                    icon = "📄"; // source file
                else if (ext == ".cpi" || ext == ".cicon")
                    icon = "🎨"; // icon file
                else if (ext == ".dmm" || ext == ".cpm" || ext == ".cmap")
                    icon = "🗺\uFE0F"; // map file
                else if (ext == ".cpe")
                    icon = "📋"; // environment file
                else if (ext == ".cpf" || ext == ".cskin" || ext == ".dmf" || ext == ".dmsk")
                    icon = "🎛\uFE0F"; // interface file
                // The header comes from `CreateFileTreeHeader`, using the icon chosen above, and
                // `Tag` keeps the full file path.
                var fileItem = new TreeViewItem
                {
                    Header = CreateFileTreeHeader(file, icon),
                    Tag = file
                };
                parentItem.Items.Add(fileItem);
            }
        }

        private void FileTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only selections that are a `TabItem` whose `Tag` is a `FileTab` switch the editor;
            // any other selection is ignored.
            if (FileTabs.SelectedItem is TabItem ti && ti.Tag is FileTab tab)
            {
                SwitchToTab(tab);
            }
        }

        private string DiagnosticLocation(ParseError error)
        {
            var fileName = error.FileName ?? "";
            if (!string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(_currentProjectPath))
            {
                // `GetRelativePath` can throw on a malformed path, and then only the bare file
                // name is used. Backslashes become forward slashes so locations read the same
                // everywhere.
                try { fileName = Path.GetRelativePath(_currentProjectPath, fileName).Replace('\\', '/'); }
                catch { fileName = Path.GetFileName(fileName); }
            }
            else if (!string.IsNullOrEmpty(fileName))
            {
                fileName = Path.GetFileName(fileName);
            }
            else
            {
                // An error with no file name is attributed to the .dme file; when
                // `_currentDmePath` is null, the name falls back to "code.cc".
                fileName = Path.GetFileName(_currentDmePath) ?? "code.cc";
            }
            return $"{fileName}({error.Line},{Math.Max(1, error.Column)})";
        }

        /// <summary>
        /// Convenience overload for callers that have errors but no warnings.
        /// </summary>
        private void ShowBuildDiagnostics(IEnumerable<ParseError> errors) =>
            ShowBuildDiagnostics(errors, Array.Empty<string>());

        private void ShowBuildDiagnostics(
            IEnumerable<ParseError> errors,
            IReadOnlyList<string> warnings)
        {
            // The panel is rebuilt from scratch on every call. At most 100 errors and 100 warnings
            // are shown, and the rest are dropped without notice.
            BuildDiagnosticsPanel.Items.Clear();
            foreach (var error in errors.Take(100))
            {
                var row = new DockPanel
                {
                    Margin = new Thickness(6, 2, 6, 2),
                    LastChildFill = true
                };
                var explainButton = new Button
                {
                    Content = "?",
                    Width = 24,
                    Height = 22,
                    Margin = new Thickness(0, 0, 8, 0),
                    Padding = new Thickness(0),
                    ToolTip = "Explain this error"
                };
                // Each handler captures its own `error`, because a C# foreach variable is fresh on
                // each iteration, so every "?" button explains the error in its own row.
                explainButton.Click += (_, _) =>
                    AppendOutput($"Explanation for {DiagnosticLocation(error)}: {ExplainDiagnostic(error)}");
                // The button is docked right and added before the text, so `LastChildFill` gives
                // the message all the remaining width.
                DockPanel.SetDock(explainButton, Dock.Right);
                row.Children.Add(explainButton);
                row.Children.Add(new TextBlock
                {
                    Text = DiagnosticLocation(error) + ": " + error.ErrorMessage,
                    Foreground = Brushes.OrangeRed,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                });
                // Double-click navigation is wired only when the error is in the open file (or has
                // no file name) or names a file that exists on disk.
                if (ErrorBelongsToCurrentFile(error) || File.Exists(error.FileName))
                {
                    row.Cursor = Cursors.Hand;
                    row.ToolTip = "Double-click to jump to this line";
                    row.MouseLeftButtonDown += (_, args) =>
                    {
                        // `MouseLeftButtonDown` fires on every press, so `ClickCount == 2` is what
                        // limits the jump to a double-click.
                        if (args.ClickCount == 2)
                            NavigateToDiagnostic(error);
                    };
                }
                BuildDiagnosticsPanel.Items.Add(row);
            }
            // Warnings come after all errors and get neither an explain button nor navigation.
            foreach (var warning in warnings.Take(100))
            {
                var row = new DockPanel
                {
                    Margin = new Thickness(6, 2, 6, 2),
                    LastChildFill = true
                };
                row.Children.Add(new TextBlock
                {
                    Text = "warning: " + warning,
                    Foreground = Brushes.Goldenrod,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                });
                BuildDiagnosticsPanel.Items.Add(row);
            }
        }

        private void NavigateToDiagnostic(ParseError error)
        {
            // When the error's file is not the open one but exists, it is read from disk and
            // opened in a tab first. Otherwise the caret moves within whatever is already in the
            // editor.
            if (!ErrorBelongsToCurrentFile(error) && File.Exists(error.FileName)) // an error in another project file opens that file first
                OpenFileInTab(error.FileName, File.ReadAllText(error.FileName!));
            var line = Math.Min(Math.Max(1, error.Line), CodeEditor.Document.LineCount);
            CodeEditor.ScrollToLine(line);
            CodeEditor.TextArea.Caret.Line = line;
            CodeEditor.TextArea.Caret.Column = Math.Max(1, error.Column);
            CodeEditor.TextArea.TextView.Redraw();
        }

        /// <summary>
        /// Matches the error message against known phrases, ignoring case, and returns the first
        /// explanation that fits. Order matters: "Expected an indented block" must be tested before
        /// the generic "Expected " prefix, or it would get the generic text.
        /// </summary>
        private static string ExplainDiagnostic(ParseError error)
        {
            var message = error.ErrorMessage;
            if (message.Contains("Unexpected indentation", StringComparison.OrdinalIgnoreCase))
                return "This line is indented where the previous statement did not start a block. Align it with its containing block, or add a valid block header above it.";
            if (message.Contains("Expected an indented block", StringComparison.OrdinalIgnoreCase))
                return "A block header needs at least one following statement indented farther than the header. Indent the body beneath it.";
            if (message.Contains("Unclosed delimiter", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("Unclosed or unmatched", StringComparison.OrdinalIgnoreCase))
                return "An opening parenthesis, square bracket, or brace has no matching close. Add the matching delimiter or remove the extra opener.";
            if (message.Contains("Unexpected closing delimiter", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("does not match", StringComparison.OrdinalIgnoreCase))
                return "A closing delimiter has no matching opener of the same kind. Check the expression near this column and pair each opener with its correct closer; code blocks may use matching braces or indentation.";
            if (message.Contains("Unknown parent type", StringComparison.OrdinalIgnoreCase))
                return "The declared parent type was not found in the project or built-in type registry. Check its path spelling and make sure its source file is included.";
            if (message.Contains("Unknown type", StringComparison.OrdinalIgnoreCase))
                return "This type path was not found in the project or built-in type registry. Check the spelling, leading slash, and included source files.";
            if (message.Contains("already defined", StringComparison.OrdinalIgnoreCase))
                return "The same procedure or definition appears more than once in this scope. Rename one definition or remove the duplicate.";
            if (message.Contains("Duplicate parameter", StringComparison.OrdinalIgnoreCase))
                return "A procedure declares the same parameter name more than once. Give each parameter a unique name.";
            if (message.Contains("outside of a loop", StringComparison.OrdinalIgnoreCase))
                return "This control statement must be inside a compatible loop or switch block. Move it into that block or use a different control flow statement.";
            if (message.Contains("goto target", StringComparison.OrdinalIgnoreCase))
                return "The goto target label could not be found in this procedure. Check the label spelling and scope.";
            // These two use `StartsWith` rather than `Contains`, so they catch only messages that
            // begin with the phrase.
            if (message.StartsWith("Expected ", StringComparison.OrdinalIgnoreCase) ||
                message.StartsWith("Unexpected token", StringComparison.OrdinalIgnoreCase))
                return "The parser found syntax that does not fit the expected form here. Compare the highlighted line with the surrounding block, declaration, and expression syntax; the reported column marks where parsing failed.";
            // Used for any message none of the phrases above match.
            return "The compiler could not validate this code. The message identifies the failed check; inspect the highlighted line and its surrounding declarations, then correct the reported syntax or reference.";
        }

        private bool ErrorBelongsToCurrentFile(ParseError error)
        {
            // An error with no file name counts as belonging to the open file, so it stays
            // navigable in the editor.
            if (string.IsNullOrEmpty(error.FileName))
                return true;
            // With an untitled tab, every error that names a file is treated as belonging
            // elsewhere.
            if (string.IsNullOrEmpty(_currentFilePath))
                return false;
            return PathsEqual(error.FileName, _currentFilePath);
        }

        // ---------- Output and Status Bar ----------
        private void AppendOutput(string text)
        {
            // After appending, the text is cut to its last 250,000 characters, keeping the newest
            // output. The cut can fall in the middle of a line.
            OutputBox.AppendText(text + "\n");
            // Limit size to avoid memory snowball
            if (OutputBox.Text.Length > 250000)
            {
                OutputBox.Text = OutputBox.Text.Substring(OutputBox.Text.Length - 250000);
            }
            // Scrolls after every append, so the latest line stays in view.
            OutputScroll.ScrollToBottom();
        }

        private void SetStatus(string message)
        {
            StatusBarText.Text = message;
        }

        internal void ShowDownloadProgress(double percentage, TimeSpan? elapsed = null)
        {
            // If any of the three status bar download controls is null, the call does nothing.
            if (StatusBarDownloadItem is null || StatusBarDownloadProgress is null || StatusBarDownloadInfo is null)
                return;

            // Out-of-range input is clamped; for example, 130 is shown as 100 and -5 as 0.
            var value = Math.Clamp(percentage, 0, 100);
            StatusBarDownloadProgress.Value = value;

            var eta = "ETA calculating…";
            // At 0%, or without a positive elapsed time, the ETA stays "calculating", which also
            // avoids dividing by zero in the estimate below.
            if (value >= 100)
                eta = "ETA 0s";
            else if (value > 0 && elapsed.HasValue && elapsed.Value.TotalSeconds > 0)
            {
                // Assumes a constant rate: remaining = elapsed × (100 − p) / p. For example, 25%
                // after 30 s gives 30 × 75 / 25 = 90 s, shown as "1m 30s".
                var remainingSeconds = elapsed.Value.TotalSeconds * (100 - value) / value;
                eta = "ETA " + FormatDownloadEta(TimeSpan.FromSeconds(remainingSeconds));
            }

            // Produces text such as "25.0% • ETA 1m 30s".
            StatusBarDownloadInfo.Text = $"{value:F1}% • {eta}";
            StatusBarDownloadItem.Visibility = Visibility.Visible;
        }

        internal void HideDownloadProgress()
        {
            if (StatusBarDownloadItem is null || StatusBarDownloadProgress is null)
                return;

            // The value is reset so the next download's bar starts empty when it is shown again.
            StatusBarDownloadProgress.Value = 0;
            StatusBarDownloadItem.Visibility = Visibility.Collapsed;
        }

        private static string FormatDownloadEta(TimeSpan eta)
        {
            // Uses whole hours plus leftover minutes, truncating: 3,900 s gives "1h 5m".
            if (eta.TotalHours >= 1)
                return $"{(int)eta.TotalHours}h {eta.Minutes}m";
            if (eta.TotalMinutes >= 1)
                return $"{(int)eta.TotalMinutes}m {eta.Seconds}s";
            // Rounds seconds up with a floor of 1, so 0.2 s shows "1s". A value just under a
            // minute, such as 59.5 s, rounds up to "60s", because the minutes check above has
            // already failed.
            return $"{Math.Max(1, (int)Math.Ceiling(eta.TotalSeconds))}s";
        }

        private void UpdateStatusBarPosition()
        {
            if (CodeEditor is null || StatusBarPosition is null)
                return;
            // The caret's `Line` and `Column` are 1-based, so the first character shows "Ln 1, Col
            // 1".
            int line = CodeEditor.TextArea.Caret.Line;
            int col = CodeEditor.TextArea.Caret.Column;
            StatusBarPosition.Text = $"Ln {line}, Col {col}";
        }

        private void SetTitle(string? filePath)
        {
            string tabName = _activeTab != null ? GetTabDisplayName(_activeTab) : "(untitled)";
            Title = filePath == null ? $"{ApplicationVersion.DisplayName} — {tabName}" : $"{ApplicationVersion.DisplayName} — {Path.GetFileName(filePath)}";
            // The title is then rebuilt from the active tab's path, with an asterisk added when
            // the tab is dirty.
            UpdateTitleDirty();
        }

        private void UpdateTitleDirty()
        {
            // Without an active tab, or for a tab with an empty path, the base title uses
            // "(untitled)".
            string baseTitle = _activeTab != null && !string.IsNullOrEmpty(_activeTab.Path)
                ? $"{ApplicationVersion.DisplayName} — {Path.GetFileName(_activeTab.Path)}"
                : $"{ApplicationVersion.DisplayName} — (untitled)";
            Title = _activeTab?.IsDirty == true ? baseTitle + " *" : baseTitle;
        }

        private void SwitchToTab(FileTab tab)
        {
            // Returning early for the already-active tab matters: setting `FileTabs.SelectedItem`
            // below raises `FileTabs_SelectionChanged`, which calls back here, and this check
            // stops that re-entry.
            if (_activeTab == tab) return;

            // Save current tab state
            if (_activeTab != null)
            {
                // The outgoing tab's text and caret are saved before the editor is overwritten;
                // without this, unsaved edits in that tab would be lost.
                _activeTab.Text = CodeEditor.Text;
                _activeTab.CaretOffset = CodeEditor.CaretOffset;
            }

            _activeTab = tab;
            CodeEditor.Text = tab.Text;
            // A stored offset past the end is clamped. For example, offset 50 in a 10-character
            // text becomes 10.
            CodeEditor.CaretOffset = Math.Clamp(tab.CaretOffset, 0, tab.Text.Length);
            CodeEditor.TextArea.Caret.BringCaretToView();

            // An untitled tab clears `_currentFilePath`, so `ErrorBelongsToCurrentFile` reports
            // false for any error that names a file.
            _currentFilePath = string.IsNullOrEmpty(tab.Path) ? null : tab.Path;
            _isDirty = tab.IsDirty;

            if (tab.TabItem != null) FileTabs.SelectedItem = tab.TabItem;

            UpdateTitleDirty();
            SetStatus(string.IsNullOrEmpty(tab.Path) ? "Untitled" : $"Opened: {Path.GetFileName(tab.Path)}");

            // File tabs are for editing; renderable/binary assets use specialist workspaces.
            CodeEditor.Visibility = Visibility.Visible;
            // Any open preview is hidden, so the switched-to tab always shows the text editor.
            PreviewPanel.Visibility = Visibility.Collapsed;
        }

        private bool ConfirmDiscardChanges()
        {
            // Returns true immediately when there is no tab or no unsaved change, without asking.
            if (_activeTab == null || !_activeTab.IsDirty) return true;
            var result = MessageBox.Show(
                "You have unsaved changes. Discard them?",
                "Craft++",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                // Choosing "Yes" clears the tab's dirty flag and refreshes its tab header and the
                // title before the caller proceeds. Any other answer returns false so the caller
                // can stop.
                _activeTab.IsDirty = false;
                UpdateTabDirty(_activeTab);
                UpdateTitleDirty();
                return true;
            }
            return false;
        }

        // ---------- Build and Run ----------
        private static bool IsProjectCodeFile(string filePath)
        {
            // The extension keeps its leading dot, such as ".cc", and is checked against
            // `ProjectCodeExtensions`.
            var ext = Path.GetExtension(filePath);
            return ProjectCodeExtensions.Contains(ext);
        }

        private void AutoLoadProjectAssets(string projectDir)
        {
            try
            {
                // The project is enumerated once, and the same array serves the mob search, the
                // map search and the object tree parse.
                var mapFiles = EnumerateProjectFiles(projectDir).ToArray();
                // Reads the code files line by line and stops at the first file with "/mob/" on
                // any line. That file is only reported in the output.
                var mobFile = mapFiles.Where(IsProjectCodeFile).FirstOrDefault(static f => File.ReadLines(f).Any(line => line.Contains("/mob/", StringComparison.OrdinalIgnoreCase)));
                if (!string.IsNullOrEmpty(mobFile)) AppendOutput($"[Info] Auto-loaded mob definition: {Path.GetFileName(mobFile)}");
                // Among files with a map extension, an ascending sort by last write time followed
                // by `LastOrDefault` picks the most recently modified map.
                var dmmFile = mapFiles.Where(file => ProjectMapExtensions.Contains(Path.GetExtension(file))).OrderBy(File.GetLastWriteTimeUtc).LastOrDefault();
                if (!string.IsNullOrEmpty(dmmFile))
                {
                    var dmm = new CraftMapFile(dmmFile);
                    // `_currentDmm` is replaced only when `Load` succeeds; on failure the previous
                    // map stays current.
                    if (dmm.Load())
                    {
                        _currentDmm = dmm;
                        AppendOutput($"[Info] Auto-loaded map: {Path.GetFileName(dmmFile)} ({dmm.MaxX}x{dmm.MaxY}x{dmm.MaxZ})");
                    }
                }

                // Any exception thrown earlier in this try block skips the object tree parse and
                // is reported as an auto-load failure instead.
                ParseMobTypesIntoObjectTree(mapFiles);
            }
            catch (Exception ex)
            {
                AppendOutput($"[ERROR] Auto-load failed: {ex.Message}");
            }
        }

        private void ParseMobTypesIntoObjectTree(IEnumerable<string> projectFiles)
        {
            try
            {
                var mobTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var file in projectFiles.Where(IsProjectCodeFile))
                {
                    foreach (var raw in File.ReadLines(file))
                    {
                        // A type line (mob/player, /mob/player {), not a proc, a var or a setting such as mob = /mob/player.
                        var declared = System.Text.RegularExpressions.Regex.Match(raw.Trim(), @"^/?mob(/(?!(proc|verb|var)\b)\w+)*(?=\s*\{?$)");
                        // The case-insensitive set collapses "mob/Player" and "mob/player" into
                        // one entry.
                        if (declared.Success) mobTypes.Add(declared.Value);
                    }
                }

                // When no mob types are found, the object tree keeps whatever it showed before.
                if (mobTypes.Count == 0) return;

                var virtualRoot = new ObservableCollection<TypeNodeViewModel>();
                var nodesByPath = new Dictionary<string, TypeNodeViewModel>(StringComparer.OrdinalIgnoreCase);
                foreach (var typeName in mobTypes.OrderBy(type => type, StringComparer.OrdinalIgnoreCase))
                {
                    // Adds a leading slash, so "mob/player" and "/mob/player" normalize to the
                    // same path, and the dictionary check below keeps only one node for them.
                    var normalized = typeName.StartsWith("/") ? typeName : "/" + typeName.Replace(" ", "/");
                    if (!normalized.StartsWith("/mob") || nodesByPath.ContainsKey(normalized)) continue;
                    var node = new TypeNodeViewModel(normalized);
                    nodesByPath[normalized] = node;
                    // Every type becomes its own root node, so subtypes are listed flat rather
                    // than nested under their parents.
                    virtualRoot.Add(node);
                }
                if (TypeHierarchy != null) TypeHierarchy.RootTypes = virtualRoot;
                AppendOutput($"[Info] Object Tree populated with {virtualRoot.Count} mob type(s).");
            }
            catch (Exception ex)
            {
                AppendOutput($"[ERROR] Object Tree parse failed: {ex.Message}");
            }
        }

        // ---------- Object Tree ----------
        private void UpdateObjectTree(List<Stmt> statements)
        {
            // `Invoke` runs the rebuild on the UI thread and blocks the caller until it finishes,
            // so this method can be called from a background thread.
            Dispatcher.Invoke(() =>
            {
                var virtualRoot = new ObservableCollection<TypeNodeViewModel>();
                // Keys use the default case-sensitive comparer, unlike the mob parser, so "/mob/A"
                // and "/mob/a" become separate nodes here.
                var map = new Dictionary<string, TypeNodeViewModel>();

                foreach (var stmt in statements)
                {
                    if (stmt is ProcStmt proc && proc.OwnerType != null)
                    {
                        // A proc declared outside its class and the class itself share one node
                        // when the owner type and class name match exactly.
                        if (!map.TryGetValue(proc.OwnerType, out var typeNode))
                        {
                            typeNode = new TypeNodeViewModel(proc.OwnerType);
                            map[proc.OwnerType] = typeNode;
                            virtualRoot.Add(typeNode);
                        }
                        if (proc.IsVerb)
                        {
                            typeNode.Verbs.Add(new VerbNodeViewModel(proc.Name.Value, proc));
                        }
                        else
                        {
                            typeNode.Procs.Add(new ProcNodeViewModel(proc.Name.Value, proc));
                        }
                    }
                    else if (stmt is ClassStmt cls)
                    {
                        if (!map.TryGetValue(cls.Name.Value, out var typeNode))
                        {
                            typeNode = new TypeNodeViewModel(cls.Name.Value);
                            map[cls.Name.Value] = typeNode;
                            virtualRoot.Add(typeNode);
                        }
                        foreach (var member in cls.Methods)
                        {
                            if (member is ProcStmt p)
                            {
                                if (p.IsVerb)
                                {
                                    typeNode.Verbs.Add(new VerbNodeViewModel(p.Name.Value, p));
                                }
                                else
                                    typeNode.Procs.Add(new ProcNodeViewModel(p.Name.Value, p));
                            }
                            else if (member is VarStmt v)
                            {
                                // A variable with no declared type path is shown as "var".
                                typeNode.Variables.Add(new VariableNodeViewModel(v.Name.Value, v.TypePath ?? "var", false));
                            }
                        }
                    }
                }
                // The whole root collection is replaced, so the tree reflects only the statements
                // passed in this call.
                if (TypeHierarchy != null)
                    TypeHierarchy.RootTypes = virtualRoot;
            });
        }

        private void UpdateStatPanels()
        {
            // Procs, verbs and variables live under the type nodes bound to TypeHierarchy.RootTypes.
        }

        // ---------- Launch Tools ----------
        private void LaunchCraftSeeker_Click(object sender, RoutedEventArgs e)
        {
            // Passes null, so the seeker is launched without a project.
            LaunchCraftSeekerWithProject(null);
        }

        private void LaunchIconEditor_Click(object sender, RoutedEventArgs e)
        {
            // When a project is loaded and `IdeFileFlow.FirstOfKind` finds an icon in it, that
            // file opens through `OpenProjectFile` and no dialog appears.
            var projectIcon = string.IsNullOrEmpty(_currentProjectPath)
                ? null
                : IdeFileFlow.FirstOfKind(_currentProjectPath, IdeFileKind.Icon);
            if (projectIcon is not null)
            {
                OpenProjectFile(projectIcon);
                return;
            }

            var openFileDialog = new OpenFileDialog
            {
                Title = "Open Icon File",
                Filter = "Icon Files (*.cpi;*.cicon;*.png;*.bmp)|*.cpi;*.cicon;*.png;*.bmp|All Files (*.*)|*.*"
            };
            // `ShowDialog` returns a nullable bool, so `== true` treats both cancel and null as no
            // choice. The chosen file opens in a non-modal icon editor.
            if (openFileDialog.ShowDialog() == true)
                new IconEditorWindow(openFileDialog.FileName) { Owner = this }.Show(); // a .png/.bmp too, not as text in a tab
        }

        private void LaunchMapEditor_Click(object sender, RoutedEventArgs e)
        {
            var projectMap = string.IsNullOrEmpty(_currentProjectPath)
                ? null
                : IdeFileFlow.FirstOfKind(_currentProjectPath, IdeFileKind.Map);
            if (projectMap is not null)
            {
                OpenProjectFile(projectMap);
                return;
            }

            var openFileDialog = new OpenFileDialog
            {
                Title = "Open Map File",
                Filter = "Map Files (*.dmm;*.cpm;*.cmap)|*.dmm;*.cpm;*.cmap|All Files (*.*)|*.*"
            };
            // Unlike the icon path, a map chosen in the dialog goes through `OpenProjectFile`.
            if (openFileDialog.ShowDialog() == true)
                OpenProjectFile(openFileDialog.FileName);
        }

        private void LaunchSkinEditor_Click(object sender, RoutedEventArgs e)
        {
            var projectInterface = string.IsNullOrEmpty(_currentProjectPath)
                ? null
                : IdeFileFlow.FirstOfKind(_currentProjectPath, IdeFileKind.Interface);
            if (projectInterface is not null)
            {
                OpenProjectFile(projectInterface);
                return;
            }

            // Without a project interface file, an empty skin editor opens non-modally.
            var editor = new SkinEditorWindow { Owner = this };
            editor.Show();
        }

        private void LaunchInterfaceDesigner_Click(object sender, RoutedEventArgs e)
        {
            // The designer opens the project's interface file, if it has one.
            var designer = new InterfaceEditorPopup { Owner = this };
            // The path is null when no project is loaded or the project has no interface file.
            // `ShowDialog` then keeps the designer modal.
            designer.Designer.InitialFilePath = string.IsNullOrEmpty(_currentProjectPath)
                ? null
                : IdeFileFlow.FirstOfKind(_currentProjectPath, IdeFileKind.Interface);
            designer.ShowDialog();
        }

        private void LaunchSoundBrowser_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Title = "Open Sound File",
                Filter = "Sound Files (*.wav;*.mp3;*.ogg;*.mid)|*.wav;*.mp3;*.ogg;*.mid|All Files (*.*)|*.*",
                Multiselect = true
            };
            if (openFileDialog.ShowDialog() == true)
            {
                // Each selected file is only reported in the output; nothing else is stored.
                foreach (var file in openFileDialog.FileNames)
                {
                    AppendOutput($"[Sound] Added: {Path.GetFileName(file)}");
                }
            }
        }

        private void LanguageReference_Click(object sender, RoutedEventArgs e)
        {
            var refWindow = new LanguageReferenceWindow
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // `ResolveTopic` may return null, and then `topic` is null and no topic is
            // preselected. A topic of "Craft++" also skips preselection.
            var topic = ReferenceData.ResolveTopic(GetCurrentReferenceTopic())?.Id;
            if (!string.IsNullOrEmpty(topic) &&
                !topic.Equals("Craft++", StringComparison.OrdinalIgnoreCase))
            {
                // The list item is looked up after the window's `Loaded` event, which fires after
                // `Show`, and matched by its `Tag` text, ignoring case.
                refWindow.Loaded += (_, _) =>
                {
                    var item = refWindow.TopicList.Items.Cast<ListBoxItem>()
                        .FirstOrDefault(i => (i.Tag?.ToString() ?? "")
                            .Equals(topic, StringComparison.OrdinalIgnoreCase));
                    if (item is not null)
                    {
                        item.IsSelected = true;
                        item.BringIntoView();
                    }
                };
            }
            refWindow.Show();
        }
    }
}
