/*
 * Handles opening a project, the Edit, View, Project and File menus, saving tabs and compiling.
 * Loading a project sets the window's project fields, rebuilds the file tree from disk, opens the
 * first source file and then runs a time-limited background pre-parse. Open tabs live in
 * _openTabs, keyed by full path; saving re-keys a tab when its path changes. The pre-parse and
 * Compile_Click share _pendingCompilation. UpdateActionAvailability reads that field with
 * _isCompiling and _isRunning to decide whether Compile and Run are enabled, so it is called after
 * every change to them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace codelanguage
{
    public partial class MainWindow : Window
    {
        // ── DME / .cpe project load ──────────────────────────────────────────
        private void LoadDmeProject(string dmePath)
        {
            // GetDirectoryName returns null for a root or null path, so the empty string keeps
            // base_ non-null for the environment, the tree and the asset scan.
            string base_ = Path.GetDirectoryName(dmePath) ?? "";
            string name = Path.GetFileNameWithoutExtension(dmePath);

            // The environment is built and loaded before any window field changes, so the window
            // adopts it only once Load reports success.
            var env = new CraftEnvironment(name, base_);
            if (env.Load(dmePath))
            {
                _currentProjectPath = base_; // a project that fails to load leaves the open one as it was
                _currentDmePath     = dmePath;
                _loadedEnvironment = env;
                SetTitle(dmePath);
                SetStatus("Project loaded: " + name);
                // This is called after the new project fields are set, so the buttons reflect the
                // loaded project.
                UpdateActionAvailability();

                // Populate tree from actual directory rather than the packaged manifest.
                ProjectRoot!.Items.Clear();
                ProjectRoot.Header = $"📁 {name}";
                RefreshFileTreeFromDirectory(base_, ProjectRoot);
                ProjectRoot.IsExpanded = true;

                // Open the first Craft++ source file.
                var primaryFile = env.Files.OfType<CraftCodeFile>().FirstOrDefault();
                // If the project lists no Craft++ source file, the editor keeps whatever it
                // already showed.
                if (primaryFile != null)
                    LoadSingleFile(primaryFile.Path);

                // Auto-load asset sets from the project folder.
                AutoLoadProjectAssets(base_);

                // Select the most recently modified packaged map that exists on disk.
                var dmmFile = env.Files.OfType<CraftMapFile>()
                    .Where(m => !string.IsNullOrWhiteSpace(m.Path) && File.Exists(m.Path))
                    .OrderBy(m => File.GetLastWriteTimeUtc(m.Path))
                    .LastOrDefault();
                // OrderBy sorts ascending by write time, so LastOrDefault takes the newest map.
                // For example, maps written at 10:00 and 11:00 UTC give the 11:00 one. With no map
                // on disk, _currentDmm keeps its previous value.
                if (dmmFile != null)
                {
                    _currentDmm = dmmFile;
                }

                // This runs after LoadSingleFile, so whatever that call put into the editor and
                // tabs is part of the pre-parse input.
                EnsureProjectTypesParsed(); // completion knows the types of every project file, not only the open one
            }
            else
            {
                // When the environment gives no LoadError text, the project path is shown instead.
                AppendOutput("[ERROR] Could not load project: " + (env.LoadError ?? dmePath));
            }
        }

        // ── Project type pre-compilation ─────────────────────────────────────
        /// <summary>
        /// Synchronously pre-parses the current source + all project files through the DM parser
        /// so that type/var/proc completions have full project coverage before the user types.
        /// Call before showing completion UI.
        /// </summary>
        private void EnsureProjectTypesParsed()
        {
            // Any exception while building the input, or while waiting (Wait wraps a fault in
            // AggregateException), ends up as a warning rather than escaping to the caller.
            try
            {
                // With no project folder set, there is nothing to pre-parse, so a lone file gets
                // no pre-parse.
                if (string.IsNullOrEmpty(_currentProjectPath)) return;

                // Gather tab contents for open-but-unsaved files.
                var tabContents = _openTabs.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Text);
                // The input is built from the editor text plus a snapshot of every tab's text,
                // keyed by tab path. A null editor contributes an empty string.
                var compilationInput = BuildCompilationSource(CodeEditor?.Text ?? "", tabContents);

                // The parse runs on the thread pool, but the UI thread blocks on it below for up
                // to 8 seconds.
                var preParseTask = Task.Run(() => _interpreter.Compile(
                    compilationInput.Source,
                    compilationInput.BaseDir,
                    compilationInput.VirtualFiles,
                    compilationInput.RootFileName));
                // A timeout does not stop the task. Storing it in _pendingCompilation makes
                // UpdateActionAvailability keep Compile and Run disabled until it finishes.
                if (!preParseTask.Wait(TimeSpan.FromSeconds(8)))
                {
                    AppendOutput("[WARN] Project type pre-parse timed out; type completion may be incomplete.");
                    _pendingCompilation = preParseTask;
                    UpdateActionAvailability();
                    // The continuation runs on a pool thread, so BeginInvoke moves the field
                    // update and button refresh back onto the dispatcher thread.
                    preParseTask.ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The field is cleared only if it still holds this task, so a later
                        // compilation stored there is left alone.
                        if (ReferenceEquals(_pendingCompilation, preParseTask)) _pendingCompilation = null;
                        UpdateActionAvailability();
                    })));
                }
            }
            catch (Exception ex)
            {
                AppendOutput("[WARN] Project type pre-parse failed: " + ex.Message);
            }
        }

        private void UpdateActionAvailability()
        {
            // An untitled buffer counts as content as long as it has non-blank text, even with no
            // active tab.
            bool hasContent = _activeTab != null || !string.IsNullOrWhiteSpace(CodeEditor?.Text);
            // `?.IsCompleted == false` is true only for an existing, unfinished task; a null field
            // yields null, which does not count as busy.
            bool busy = _isCompiling || _isRunning || (_pendingCompilation?.IsCompleted == false);
            // Compile and Run follow the same rule: there must be content and no compile, run or
            // pending parse.
            BtnCompile.IsEnabled = hasContent && !busy;
            BtnRun.IsEnabled = hasContent && !busy;
        }

        // ── Menu: Edit ──────────────────────────────────────────────────────
        private void EditFind_Click(object sender, RoutedEventArgs e)
        {
            // The box is pre-filled with the current selection. Cancelling returns an empty
            // string, which ends the command.
            string? query = Microsoft.VisualBasic.Interaction.InputBox("Find text:", "Find", GetSelectedEditorText());
            if (string.IsNullOrEmpty(query))
                return;

            string content = CodeEditor.Text ?? string.Empty;
            // The clamp keeps the start index within the text, whatever the caret offset is.
            int start = Math.Clamp(CodeEditor.CaretOffset, 0, content.Length);
            // The search is ordinal and case-insensitive, starting at the caret and wrapping once
            // to the top. For example, in "abcabc" with the caret at 4, "ab" is not found from 4,
            // so the wrap finds it at 0.
            int index = content.IndexOf(query, start, StringComparison.OrdinalIgnoreCase);
            // When the search already started at 0 it covered the whole text, so a second pass
            // would add nothing.
            if (index < 0 && start > 0)
                index = content.IndexOf(query, 0, StringComparison.OrdinalIgnoreCase);

            if (index < 0)
            {
                MessageBox.Show(this, $"Could not find \"{query}\".", "Find", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            CodeEditor.Select(index, query.Length);
            // GetLocation gives the 1-based line of the match start, which ScrollToLine expects.
            CodeEditor.ScrollToLine(CodeEditor.Document.GetLocation(index).Line);
            CodeEditor.Focus();
            SetStatus($"Found \"{query}\".");
        }

        private void EditSelectAll_Click(object sender, RoutedEventArgs e)
            => CodeEditor.SelectAll();

        private void EditReplace_Click(object sender, RoutedEventArgs e)
        {
            string? query = Microsoft.VisualBasic.Interaction.InputBox("Find text:", "Replace", GetSelectedEditorText());
            if (string.IsNullOrEmpty(query))
                return;

            // An empty answer, including a cancelled box, replaces every match with nothing.
            string? replacement = Microsoft.VisualBasic.Interaction.InputBox($"Replace \"{query}\" with:", "Replace", string.Empty);

            string content = CodeEditor.Text ?? string.Empty;
            // The count is taken before asking, so the confirmation can state how many matches
            // will change.
            int count = CountOccurrences(content, query);
            if (count == 0)
            {
                MessageBox.Show(this, $"Could not find \"{query}\".", "Replace", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (MessageBox.Show(this,
                    $"Replace {count} occurrence{(count == 1 ? "" : "s")} of \"{query}\"?",
                    "Replace All", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Assigning Text replaces the whole document with the rewritten string.
            CodeEditor.Text = ReplaceIgnoreCase(content, query, replacement);
            SetStatus($"Replaced {count} occurrence{(count == 1 ? "" : "s")}.");
        }

        private string GetSelectedEditorText()
        {
            return CodeEditor.SelectionLength > 0 ? CodeEditor.SelectedText : string.Empty;
        }

        /// <summary>
        /// Counts non-overlapping, case-insensitive matches by jumping past each hit. For example,
        /// "aaaa" with "aa" gives 2. The query must be non-empty, because an empty query would
        /// never advance the index; both callers return earlier on empty input.
        /// </summary>
        private static int CountOccurrences(string text, string query)
        {
            int count = 0;
            int index = 0;
            while ((index = text.IndexOf(query, index, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                count++;
                index += query.Length;
            }
            return count;
        }

        private static string ReplaceIgnoreCase(string text, string query, string replacement)
        {
            // Escape makes the query match literally. The evaluator lambda inserts the replacement
            // verbatim, so text like "$1" is not read as a group reference.
            return Regex.Replace(text, Regex.Escape(query), _ => replacement, RegexOptions.IgnoreCase);
        }

        private void GoToLine_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Window
            {
                Title = "Go to Line",
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 45)),
                Foreground = Brushes.White,
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.NoResize
            };
            var stack = new StackPanel { Margin = new Thickness(16) };
            stack.Children.Add(new TextBlock { Text = "Line number:", Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 4) });
            var tb = new TextBox { MinWidth = 100, Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)), Foreground = Brushes.White };
            stack.Children.Add(tb);
            var btn = new Button { Content = "Go", Width = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            stack.Children.Add(btn);
            dlg.Content = stack;
            // result stays null unless the Go button accepts a value; closing the window any other
            // way leaves ShowDialog false or null.
            int? result = null;
            btn.Click += (_, _) =>
            {
                // Non-numeric input, zero and negative numbers leave the dialog open. No upper
                // bound is checked here.
                if (int.TryParse(tb.Text, out int n) && n > 0)
                {
                    result = n;
                    // Setting DialogResult closes the modal window and makes ShowDialog return
                    // true.
                    dlg.DialogResult = true;
                }
            };
            if (dlg.ShowDialog() == true && result.HasValue)
            {
                CodeEditor.TextArea.Caret.Line = result.Value;
                // Column 1 puts the caret at the start of the chosen line (columns are 1-based).
                CodeEditor.TextArea.Caret.Column = 1;
                CodeEditor.TextArea.Caret.BringCaretToView();
            }
        }

        private void CloseCurrentTab_Click(object sender, RoutedEventArgs e)
        {
            if (_activeTab != null)
                CloseTab(_activeTab);
        }

        private void ToggleBreakpoint_Click(object sender, RoutedEventArgs e)
        {
            // An untitled buffer has no file path, so breakpoints can only be set on saved files.
            if (_currentFilePath == null) return;
            // The 1-based caret line is passed to the debugger with the file path.
            int line = CodeEditor.TextArea.Caret.Line;
            _debugger.ToggleBreakpoint(_currentFilePath, line);
            UpdateDebuggerUI();
            SetStatus($"Breakpoint toggled at line {line}");
        }

        // ── Menu: View ──────────────────────────────────────────────────────
        private void ViewSidebar_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.IsCheckable)
            {
                // This assumes the window content is a Grid whose first column holds the sidebar;
                // any other content makes the cast throw. Checking the item restores a 220-pixel
                // column and unchecking collapses it to 0.
                var grid = (Grid)Content;
                var cols = grid.ColumnDefinitions;
                cols[0].Width = mi.IsChecked ? new GridLength(220) : new GridLength(0);
            }
        }

        private void ViewOutput_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.IsCheckable)
            {
                // FindName looks the element up by its XAML name; if it is absent, the click does
                // nothing.
                var border = FindName("OutputBorder") as Border;
                if (border != null)
                    border.Visibility = mi.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void ViewStatusBar_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.IsCheckable)
            {
                var sb = FindName("StatusBar") as FrameworkElement;
                if (sb != null)
                    sb.Visibility = mi.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void ViewZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // Zoom stays between 8 and 32 points, one point per step; reset returns to 13.
            CodeEditor.FontSize = Math.Min(32, CodeEditor.FontSize + 1);
        }

        private void ViewZoomOut_Click(object sender, RoutedEventArgs e)
        {
            CodeEditor.FontSize = Math.Max(8, CodeEditor.FontSize - 1);
        }

        private void ViewZoomReset_Click(object sender, RoutedEventArgs e)
        {
            CodeEditor.FontSize = 13;
        }

        private void ProjectProperties_Click(object sender, RoutedEventArgs e)
        {
            // The dialog needs a loaded environment, so the command does nothing before a project
            // opens.
            if (_loadedEnvironment == null) return;
            var dlg = new Window
            {
                Title = "Project Properties",
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 45)),
                Foreground = Brushes.White
            };
            var stack = new StackPanel { Margin = new Thickness(16) };
            stack.Children.Add(new TextBlock { Text = "Project: " + _loadedEnvironment.Name, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 12) });
            stack.Children.Add(new TextBlock { Text = "Path: " + _loadedEnvironment.ProjectPath, Margin = new Thickness(0, 0, 0, 4) });
            stack.Children.Add(new TextBlock { Text = "DME: " + _loadedEnvironment.DmePath, Margin = new Thickness(0, 0, 0, 4) });
            // The count is the environment's file list, not the number of files in the folder.
            stack.Children.Add(new TextBlock { Text = $"Files: {_loadedEnvironment.Files.Count}", Margin = new Thickness(0, 0, 0, 12) });
            var btn = new Button { Content = "Close", Width = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            btn.Click += (_, _) => dlg.Close();
            stack.Children.Add(btn);
            dlg.Content = stack;
            dlg.ShowDialog();
        }

        private void ProjectAddFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Add File to Project",
                Filter = "Craft++ Files (*.cp;*.craft;*.cc;*.cpi;*.cicon;*.dmm;*.cpm;*.cmap)|*.cp;*.craft;*.cc;*.cpi;*.cicon;*.dmm;*.cpm;*.cmap|All Files (*.*)|*.*"
            };
            if (dialog.ShowDialog() == true)
            {
                IncludeCreatedFile(dialog.FileName); // listed in the project file, as its checkbox in the tree shows
                // The tree is rebuilt from the project folder so the new entry and its state
                // appear.
                RefreshFileTreeFromDirectory(_currentProjectPath, ProjectRoot); ProjectRoot.IsExpanded = true;
                SetStatus("Added: " + Path.GetFileName(dialog.FileName));
            }
        }

        private void ProjectAddFolder_Click(object sender, RoutedEventArgs e)
        {
            // Open folder dialog using .NET
            using var dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Every file under the chosen folder is visited recursively. Files classified as
                // Other or Environment are skipped, so unknown types and project files themselves
                // are not included.
                foreach (var file in Directory.GetFiles(dialog.SelectedPath, "*.*", SearchOption.AllDirectories))
                    if (IdeFileFlow.Classify(file) is not (IdeFileKind.Other or IdeFileKind.Environment))
                        IncludeCreatedFile(file);
                RefreshFileTreeFromDirectory(_currentProjectPath, ProjectRoot); ProjectRoot.IsExpanded = true;
                SetStatus("Folder added to project.");
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Window
            {
                Title = "About Craft++",
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 45)),
                Foreground = Brushes.White,
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.NoResize
            };
            var stack = new StackPanel { Margin = new Thickness(20) };
            stack.Children.Add(new TextBlock { Text = "Craft++ IDE", FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });
            stack.Children.Add(new TextBlock { Text = "A BYOND DM-inspired IDE and interpreter", Margin = new Thickness(0, 0, 0, 4) });
            stack.Children.Add(new TextBlock { Text = "Version " + ApplicationVersion.DisplayVersion, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 12) });
            var btn = new Button { Content = "Close", Width = 80, HorizontalAlignment = HorizontalAlignment.Right };
            btn.Click += (_, _) => dlg.Close();
            stack.Children.Add(btn);
            dlg.Content = stack;
            dlg.ShowDialog();
        }

        // ── Menu: File — additional items ────────────────────────────────────
        private void MenuSaveAll_Click(object sender, RoutedEventArgs e)
        {
            // The loop works on a copy because SaveToPath removes and re-adds dictionary keys. It
            // stops at the first cancelled or failed save, and the status text only appears when
            // every dirty tab saved.
            foreach (var tab in _openTabs.Values.ToList())
            {
                if (tab.IsDirty && !SaveTab(tab))
                    return;
            }
            SetStatus("All files saved.");
        }

        private void MenuClose_Click(object sender, RoutedEventArgs e)
            => CloseCurrentTab_Click(sender, e);

        private void MenuCloseAll_Click(object sender, RoutedEventArgs e)
        {
            // The loop iterates a copy so the dictionary can change while tabs close. It stops as
            // soon as CloseTab returns false, leaving the remaining tabs open.
            foreach (var tab in _openTabs.Values.ToList())
            {
                if (!CloseTab(tab))
                    return;
            }
        }

        private void MenuOpenProject_Click(object sender, RoutedEventArgs e)
        {
            // Same as open file, but defaults to .dme filter
            var dialog = new OpenFileDialog
            {
                Title = "Open Project (.dme, .cpe)",
                Filter = "Dream Maker Environment (*.dme)|*.dme|Craft++ Project (*.cpe)|*.cpe|All Files (*.*)|*.*"
            };
            // Both .dme and .cpe files go through the same loader.
            if (dialog.ShowDialog() == true)
                LoadDmeProject(dialog.FileName);
        }

        private void MenuSave_Click(object sender, RoutedEventArgs e) => SaveActiveTab();
        private void MenuSaveAs_Click(object sender, RoutedEventArgs e)
        {
            if (_activeTab != null)
                SaveTab(_activeTab, saveAs: true);
        }

        private bool SaveTab(FileTab tab, bool saveAs = false)
        {
            string? path = tab.Path;
            // A tab with no path always prompts, as if Save As had been chosen.
            if (saveAs || string.IsNullOrEmpty(path))
            {
                var dialog = new SaveFileDialog
                {
                    Title = "Save Craft++ File",
                    Filter = "Craft++ Code (*.cp;*.craft;*.cc)|*.cp;*.craft;*.cc|Text File (*.txt)|*.txt|All Files (*.*)|*.*",
                    DefaultExt = ".cp",
                    FileName = Path.GetFileName(path)
                };
                // A cancelled dialog returns false, so callers such as Save All stop.
                if (dialog.ShowDialog(this) != true) return false;
                path = dialog.FileName;
            }
            return SaveToPath(tab, path);
        }

        private bool SaveToPath(FileTab tab, string path)
        {
            try
            {
                // The path is made absolute, the form this method stores as the _openTabs key, so
                // the lookup below compares like with like.
                path = Path.GetFullPath(path);
                // Saving onto a file held by a different tab is refused, so two tabs never share
                // one key.
                if (_openTabs.TryGetValue(path, out FileTab? existing) && !ReferenceEquals(existing, tab))
                {
                    AppendOutput($"[ERROR] '{path}' is already open in another tab. Close that tab or choose a different filename.");
                    SetStatus("Save canceled: destination is open in another tab.");
                    return false;
                }

                // The active tab's live text is in the editor; other tabs keep theirs in tab.Text.
                string contentToSave = ReferenceEquals(tab, _activeTab) ? CodeEditor.Text : tab.Text;
                File.WriteAllText(path, contentToSave);
                // The comparison ignores case, so saving "A.cp" as "a.cp" counts as the same path
                // and skips the tree refresh.
                bool pathChanged = !string.Equals(tab.Path, path, StringComparison.OrdinalIgnoreCase);
                // The old key is removed before the tab is stored under its new path, so one tab
                // never sits under two keys.
                RemoveTabKey(tab);
                tab.Text = contentToSave;
                tab.Path = path;
                tab.IsDirty = false;
                _openTabs[path] = tab;
                UpdateTabDirty(tab);
                // The window-level path, dirty flag and title mirror only the active tab.
                if (ReferenceEquals(tab, _activeTab))
                {
                    _currentFilePath = path;
                    _isDirty = false;
                    SetTitle(path);
                }
                SetStatus("Saved: " + Path.GetFileName(path));
                if (pathChanged)
                    RefreshFileTree(path);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure here happens before the tab is re-keyed or marked clean, so it stays
                // dirty under its old path.
                AppendOutput("[ERROR] Could not save '" + path + "': " + ex.Message);
                SetStatus("Save failed. Your changes are still open.");
                return false;
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing handlers run in the base call may already cancel; in that case no tab is
            // asked about saving.
            base.OnClosing(e);
            if (e.Cancel) return;
            foreach (var tab in _openTabs.Values.ToList())
            {
                // Tabs are asked in turn; the first refusal cancels the close, and the rest are
                // not asked.
                if (!ConfirmSaveTab(tab))
                {
                    e.Cancel = true;
                    return;
                }
            }
        }

        private void MenuExit_Click(object sender, RoutedEventArgs e) => Close();

        // ── Menu: Edit — Undo/Redo/Cut/Copy/Paste ────────────────────────────
        private void EditUndo_Click(object sender, RoutedEventArgs e) => CodeEditor.Undo();
        private void EditRedo_Click(object sender, RoutedEventArgs e) => CodeEditor.Redo();
        private void EditCut_Click(object sender, RoutedEventArgs e) => CodeEditor.Cut();
        private void EditCopy_Click(object sender, RoutedEventArgs e) => CodeEditor.Copy();
        private void EditPaste_Click(object sender, RoutedEventArgs e) => CodeEditor.Paste();

        private async void Compile_Click(object sender, RoutedEventArgs e)
        {
            // While a program is running, this command asks the interpreter to stop instead of
            // compiling.
            if (_isRunning)
            {
                _interpreter.RequestStop();
                return;
            }

            // Only one compilation runs at a time, including a pre-parse that timed out and is
            // still running.
            if (_isCompiling || _pendingCompilation?.IsCompleted == false) return;
            _isCompiling = true;
            UpdateActionAvailability();
            _outputBuilder.Clear();
            var outputTextBox = FindName("OutputBox") as TextBox;
            if (outputTextBox != null) outputTextBox.Text = "";
            
            // Collect all open tab files for compilation (the active tab holds what the editor shows)
            if (_activeTab != null && CodeEditor != null)
                _activeTab.Text = CodeEditor.Text;
            // The snapshot is taken after the active tab was given the editor's text, so every
            // tab's current content goes in.
            var tabFiles = _openTabs.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Text);
            
            // If no active file and no open tabs, nothing to compile
            if (CodeEditor == null || (_activeTab == null && tabFiles.Count == 0))
            {
                _isCompiling = false;
                UpdateActionAvailability();
                AppendOutput("No files open to compile.");
                return;
            }
            
            // Save current active tab if dirty; an untitled buffer compiles without being written
            if (_activeTab != null && _activeTab.IsDirty && !string.IsNullOrEmpty(_activeTab.Path))
            {
                // A failed write aborts the compile and resets the busy state so the buttons come
                // back.
                try { File.WriteAllText(_activeTab.Path, _activeTab.Text); }
                catch (Exception ex) { AppendOutput("[ERROR] Save failed: " + ex.Message); _isCompiling = false; UpdateActionAvailability(); return; }
                MarkActiveTabClean();
            }

            string code = CodeEditor.Text;

            AppendOutput("Compiling...");
            // Awaiting briefly returns control to the dispatcher, so "Compiling..." can appear
            // before the work starts.
            await Task.Delay(10);

            try
            {
                var compilationInput = BuildCompilationSource(code, tabFiles);
                // The placeholder is assigned only in the branch where the task finished in time.
                InterpreterResult result = null!;
                var compileTask = Task.Run(() => _interpreter.Compile(
                    compilationInput.Source,
                    compilationInput.BaseDir,
                    compilationInput.VirtualFiles,
                    compilationInput.RootFileName));
                // Storing the task makes UpdateActionAvailability and other compile requests see
                // it as busy.
                _pendingCompilation = compileTask;
                // The 15-second delay is raced against the compile without cancelling it. On
                // timeout, the return still runs the finally block, which keeps the unfinished
                // task in _pendingCompilation until the continuation clears it.
                if (await Task.WhenAny(compileTask, Task.Delay(TimeSpan.FromSeconds(15))) == compileTask)
                {
                    // Awaiting the finished task rethrows any compile exception into the catch
                    // below.
                    result = await compileTask;
                }
                else
                {
                    AppendOutput("[ERROR] Compile timed out during parsing/setup.");
                    compileTask.ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (ReferenceEquals(_pendingCompilation, compileTask)) _pendingCompilation = null;
                        UpdateActionAvailability();
                    })));
                    return;
                }
                // Parse errors and warnings are shown whether or not the build succeeded.
                ShowBuildDiagnostics(result.ParseErrors, result.Warnings);

                if (result.Success)
                {
                    if (outputTextBox != null)
                        outputTextBox.Text = "Compile Successful!";
                    SetStatus("Compile successful.");
                    // Only after a successful compile is the interpreter handed the same input
                    // again through Prepare.
                    _interpreter.Prepare(
                        compilationInput.Source,
                        compilationInput.BaseDir,
                        compilationInput.VirtualFiles,
                        compilationInput.RootFileName);
                    EnsureTypeHints(CodeEditor?.Text ?? "");
                    RefreshPackagedMapEntities(_loadedEnvironment);
                }
                else
                {
                    if (outputTextBox != null)
                        outputTextBox.Text = result.Output;
                    SetStatus("Compile failed.");
                }
            }
            catch (Exception ex)
            {
                AppendOutput($"[ERROR] Compile exception: {ex.Message}");
                SetStatus("Compile error.");
            }
            finally
            {
                    _isCompiling = false;
                    // `?.IsCompleted != false` is true for a null field or a finished task, so a
                    // timed-out compile stays pending here.
                    if (_pendingCompilation?.IsCompleted != false) _pendingCompilation = null;
                UpdateActionAvailability();
            }
        }

        /// <summary>
        /// Below 1024 bytes the value is shown in bytes, below 1048576 (1024 × 1024) in KB with one
        /// decimal, otherwise in MB with two. For example, 1536 gives "1.5 KB" and 3145728 gives
        /// "3.00 MB", with the decimal separator of the current culture.
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1048576) return $"{bytes / 1024.0:F1} KB";
            return $"{bytes / (1024.0 * 1024.0):F2} MB";
        }
    }
}
