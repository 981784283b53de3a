/*
 * Event handlers for the main window: debugger buttons, editor tabs, the file and object trees,
 * the inspector, and the new/open commands. Debugger buttons forward to `_debugger` and redraw the
 * breakpoint, call stack and locals lists whenever it reports a new state. Closing a tab always
 * goes through the save prompt. `_openTabs` and `_activeTab` are then updated before the tab's
 * item leaves `FileTabs`. Opening a file from the tree sends it to an icon, map, skin or project
 * editor by its kind, or into a text tab. Creating a project writes the project file and its
 * default assets, then loads them with `LoadDmeProject`.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.VisualBasic;

namespace codelanguage
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Attaches the debugger and fills the debugger lists at once, instead of waiting for the
        /// first state change to show anything.
        /// </summary>
        private void DebuggerAttach_Click(object sender, RoutedEventArgs e)
        {
            _debugger.Attach();
            _debugger.StateChanged -= OnDebuggerStateChanged; // once, however often Attach is chosen
            _debugger.StateChanged += OnDebuggerStateChanged;
            DebuggerStatus.Text = "Debugger attached";
            UpdateDebuggerUI();
        }

        /// <summary>
        /// Each stepping button sets only a provisional status. `OnDebuggerStateChanged` overwrites
        /// it when the debugger next reports a state.
        /// </summary>
        private void DebuggerContinue_Click(object sender, RoutedEventArgs e)
        {
            _debugger.Continue();
            DebuggerStatus.Text = "Running";
        }

        private void DebuggerStepOver_Click(object sender, RoutedEventArgs e)
        {
            _debugger.StepOver();
            DebuggerStatus.Text = "Stepping over";
        }

        private void DebuggerStepInto_Click(object sender, RoutedEventArgs e)
        {
            _debugger.StepInto();
            DebuggerStatus.Text = "Stepping into";
        }

        private void DebuggerStepOut_Click(object sender, RoutedEventArgs e)
        {
            _debugger.StepOut();
            DebuggerStatus.Text = "Stepping out";
        }

        /// <summary>
        /// The state may be raised off the UI thread, so `Dispatcher.Invoke` runs the update on the
        /// UI thread and blocks the raiser until the lists are redrawn.
        /// </summary>
        private void OnDebuggerStateChanged(object? sender, DebuggerState state)
        {
            Dispatcher.Invoke(() =>
            {
                DebuggerStatus.Text = state.IsRunning ? "Running" : $"Paused at {Path.GetFileName(state.CurrentFile)}:{state.CurrentLine}";
                // While running, the file/line label keeps the last paused position; only a pause
                // replaces it.
                if (!state.IsRunning)
                {
                    DebuggerCurrentFile.Text = $"File: {Path.GetFileName(state.CurrentFile)}  Line: {state.CurrentLine}";
                }
                UpdateDebuggerUI();
            });
        }

        /// <summary>
        /// Rebuilds all three lists from scratch on every call, so no stale entries survive a
        /// removed breakpoint or a popped frame.
        /// </summary>
        private void UpdateDebuggerUI()
        {
            // Update breakpoints list
            BreakpointsList.Items.Clear();
            foreach (var kv in _debugger.Breakpoints)
            {
                // Files come in dictionary order, and lines are sorted within each file. For
                // example, lines {12, 3} in C:\p\a.cc show as "a.cc:3" then "a.cc:12".
                foreach (var line in kv.Value.OrderBy(l => l))
                {
                    BreakpointsList.Items.Add($"{Path.GetFileName(kv.Key)}:{line}");
                }
            }

            // Update call stack
            CallStackList.Items.Clear();
            foreach (var frame in _debugger.GetCallStack())
            {
                CallStackList.Items.Add(frame.ToString());
            }

            // Update locals
            LocalsList.Items.Clear();
            var locals = _debugger.GetLocals();
            foreach (var kv in locals)
            {
                LocalsList.Items.Add($"{kv.Key} = {kv.Value}");
            }
        }

        /// <summary>
        /// Returns true when the tab may close. A clean tab closes without a prompt, Cancel keeps
        /// it open, Yes closes only if `SaveTab` succeeds, and No discards the edits.
        /// </summary>
        private bool ConfirmSaveTab(FileTab tab)
        {
            if (!tab.IsDirty) return true;

            var result = MessageBox.Show(this,
                $"'{GetTabDisplayName(tab)}' has unsaved changes. Save before closing?",
                "Craft++",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Cancel) return false;
            if (result == MessageBoxResult.Yes)
            {
                // A failed or cancelled save returns false, so the tab and its edits stay open.
                return SaveTab(tab, false);
            }
            return true;
        }

        private void RemoveTabKey(FileTab tab)
        {
            // A reverse lookup by value. If the tab is not in the map, `FirstOrDefault` yields a
            // default pair whose key is null, so nothing is removed. Only the first matching key
            // is dropped.
            var key = _openTabs.FirstOrDefault(pair => pair.Value == tab).Key;
            if (key != null)
            {
                _openTabs.Remove(key);
            }
        }

        /// <summary>
        /// The order matters: the save prompt can veto the close, so nothing is removed until it
        /// passes. Returns false on a veto so that bulk closes can stop.
        /// </summary>
        private bool CloseTab(FileTab tab)
        {
            if (!ConfirmSaveTab(tab)) return false;

            RemoveTabKey(tab);

            // Clears the active reference before the tab item goes, so nothing later treats the
            // closed tab as current.
            if (_activeTab == tab)
            {
                _activeTab = null;
            }

            FileTabs.Items.Remove(tab.TabItem);

            if (_activeTab == null && FileTabs.Items.Count > 0)
            {
                // With tabs remaining, the last one is selected; for example, three remaining tabs
                // select index 2. The `Math.Max` guard never changes the result, since `Count` is
                // at least 1 here.
                FileTabs.SelectedIndex = Math.Max(0, FileTabs.Items.Count - 1);
            }

            // With no tabs left, the editor text, path, dirty flag and title are reset so no
            // closed file's state lingers.
            if (FileTabs.Items.Count == 0)
            {
                CodeEditor.Text = "";
                _currentFilePath = null;
                _isDirty = false;
                SetTitle(null);
            }

            return true;
        }

        /// <summary>
        /// The close button carries its `FileTab` in `Tag`; any other `Tag` leaves the click doing
        /// nothing.
        /// </summary>
        private void TabCloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                FileTab? tab = null;
                if (btn.Tag is FileTab tabTag)
                {
                    tab = tabTag;
                }
                if (tab != null)
                {
                    CloseTab(tab);
                }
            }
        }

        private void TabContextMenu_Close_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi)
            {
                FileTab? tab = null;
                if (mi.Tag is FileTab tabTag)
                {
                    tab = tabTag;
                }
                if (tab != null)
                {
                    CloseTab(tab);
                }
            }
        }

        /// <summary>
        /// Collects the tabs first because `CloseTab` removes entries from `_openTabs`, and
        /// changing a dictionary while enumerating it throws.
        /// </summary>
        private void TabContextMenu_CloseAllButThis_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi || mi.Tag is not FileTab keepTab) return;

            var tabsToClose = new List<FileTab>();
            foreach (var kv in _openTabs)
            {
                if (kv.Value != keepTab) tabsToClose.Add(kv.Value);
            }

            foreach (var tab in tabsToClose)
            {
                // Stops at the first Cancel, leaving the remaining tabs open rather than prompting
                // for each of them.
                if (!CloseTab(tab)) break;
            }
        }

        private void TabContextMenu_CloseAll_Click(object sender, RoutedEventArgs e)
        {
            // Copies the values for the same reason as closing all but one: `CloseTab` mutates
            // `_openTabs` during the loop.
            var tabsToClose = new List<FileTab>(_openTabs.Values);
            foreach (var tab in tabsToClose)
            {
                if (!CloseTab(tab)) break;
            }
        }

        /// <summary>
        /// Skips untitled tabs and files that no longer exist on disk.
        /// </summary>
        private void TabContextMenu_OpenContainingFolder_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi || mi.Tag is not FileTab tab) return;
            if (string.IsNullOrEmpty(tab.Path)) return;
            if (!File.Exists(tab.Path)) return;

            try
            {
                // `/select,"path"` opens Explorer on the containing folder with the file
                // highlighted. A launch failure is ignored.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + tab.Path + "\"",
                    UseShellExecute = true
                });
            }
            catch { }
        }

        /// <summary>
        /// The clipboard can be held by another process, and any exception from `SetText` is
        /// swallowed.
        /// </summary>
        private void TabContextMenu_CopyPath_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi || mi.Tag is not FileTab tab) return;
            if (string.IsNullOrEmpty(tab.Path)) return;
            try
            {
                Clipboard.SetText(tab.Path);
            }
            catch { }
        }

        /// <summary>
        /// Returns false when no tab is active; otherwise returns the result of `SaveTab`.
        /// </summary>
        private bool SaveActiveTab()
        {
            if (_activeTab == null) return false;
            return SaveTab(_activeTab, false);
        }

        /// <summary>
        /// Appends " *" for unsaved edits. For example, a dirty C:\p\code.cc shows "code.cc *", and
        /// a clean tab with no path shows "Untitled".
        /// </summary>
        private string GetTabHeader(FileTab tab)
        {
            string path = string.IsNullOrEmpty(tab.Path) ? "Untitled" : Path.GetFileName(tab.Path);
            return tab.IsDirty ? path + " *" : path;
        }

        /// <summary>
        /// The same name without the dirty marker, used in the save prompt.
        /// </summary>
        private string GetTabDisplayName(FileTab tab)
        {
            return string.IsNullOrEmpty(tab.Path) ? "Untitled" : Path.GetFileName(tab.Path);
        }

        /// <summary>
        /// Refreshes the header after a dirty-state change; a tab without a `TabItem` is left
        /// alone.
        /// </summary>
        private void UpdateTabDirty(FileTab tab)
        {
            if (tab.TabItem != null)
            {
                tab.TabItem.Header = GetTabHeader(tab);
            }
        }

        private void FileTreeContextMenu_Open_Click(object sender, RoutedEventArgs e)
        {
            OpenSelectedFileTreeItem();
        }

        /// <summary>
        /// A right-click does not select a tree item by itself. Walking up the visual tree from the
        /// clicked element to its `TreeViewItem` and selecting it makes the context menu commands,
        /// which read `FileTree.SelectedItem`, act on the clicked row.
        /// </summary>
        private void FileTree_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var dep = e.OriginalSource as DependencyObject;
            while (dep != null && dep is not TreeViewItem)
            {
                dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
            }
            if (dep is TreeViewItem tvi)
            {
                tvi.IsSelected = true;
            }
        }

        private void OpenSelectedFileTreeItem()
        {
            if (FileTree.SelectedItem is not TreeViewItem selectedItem) return;
            // The item's `Tag` holds its file path. Items whose `Tag` is not a string, or whose
            // file is gone, are ignored.
            if (selectedItem.Tag is not string filePath || !File.Exists(filePath)) return;
            OpenProjectFile(filePath);
        }

        /// <summary>
        /// Dispatches on the kind from `IdeFileFlow.Classify`. Icons, maps and skins open in their
        /// own editor windows owned by this window, a project file reloads the project, and
        /// anything else is read as text into a tab. Any exception is logged and printed in full to
        /// the output.
        /// </summary>
        private void OpenProjectFile(string filePath)
        {
            DiagnosticLog.Write($"File tree open requested: {filePath}");

            try
            {
                switch (IdeFileFlow.Classify(filePath))
                {
                    case IdeFileKind.Icon:
                        var iconEditor = new IconEditorWindow(filePath) { Owner = this };
                        iconEditor.Show();
                        break;

                    case IdeFileKind.Map:
                        // The map editor prefers the open project folder, then the map's own
                        // folder, then an empty string.
                        var mapDirectory = _currentProjectPath ?? Path.GetDirectoryName(filePath) ?? "";
                        var mapEditor = new MapEditorWindow(filePath, mapDirectory) { Owner = this };
                        mapEditor.RefreshPalette();
                        mapEditor.Show();
                        break;

                    case IdeFileKind.Interface:
                        var skinEditor = new SkinEditorWindow { Owner = this };
                        skinEditor.LoadSkinFile(filePath);
                        skinEditor.Show();
                        break;

                    case IdeFileKind.Environment:
                        LoadDmeProject(filePath);
                        break;

                    default:
                        OpenFileInTab(filePath, File.ReadAllText(filePath));
                        break;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write($"File tree open failed: {filePath}", ex);
                AppendOutput($"[ERROR] Could not open file '{Path.GetFileName(filePath)}': {ex}");
            }
        }

        /// <summary>
        /// Same Explorer launch as the tab menu, driven by the selected tree item.
        /// </summary>
        private void FileTreeContextMenu_OpenContainingFolder_Click(object sender, RoutedEventArgs e)
        {
            if (FileTree.SelectedItem is not TreeViewItem selectedItem) return;
            if (selectedItem.Tag is not string filePath || !File.Exists(filePath)) return;

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + filePath + "\"",
                    UseShellExecute = true
                });
            }
            catch { }
        }

        /// <summary>
        /// Unlike Delete and Open, this does not check that the file still exists.
        /// </summary>
        private void FileTreeContextMenu_CopyPath_Click(object sender, RoutedEventArgs e)
        {
            if (FileTree.SelectedItem is not TreeViewItem selectedItem) return;
            if (selectedItem.Tag is not string filePath) return;
            try
            {
                Clipboard.SetText(filePath);
            }
            catch { }
        }

        /// <summary>
        /// After confirmation, the file is deleted first and then removed from the project file,
        /// the loaded environment and the tree. If the delete throws, none of those run.
        /// </summary>
        private void FileTreeContextMenu_Delete_Click(object sender, RoutedEventArgs e)
        {
            if (FileTree.SelectedItem is not TreeViewItem selectedItem) return;
            if (selectedItem.Tag is not string filePath || !File.Exists(filePath)) return;

            var result = MessageBox.Show(
                $"Delete '{Path.GetFileName(filePath)}'?",
                "Craft++",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                File.Delete(filePath);
                // With no project loaded the path is null, and `File.Exists` returns false for
                // null, so the project file is left untouched.
                if (File.Exists(_currentDmePath)) // the project no longer lists a file that is gone
                    IdeFileFlow.SetIncluded(_currentDmePath, filePath, false);
                _loadedEnvironment?.RemoveFile(filePath);
                RefreshFileTree(filePath);
                AppendOutput($"[Deleted] {filePath}");
            }
            catch (Exception ex)
            {
                AppendOutput($"[ERROR] Could not delete file: {ex.Message}");
            }
        }

        /// <summary>
        /// Needs a selected type with a non-empty path; otherwise it only prints a hint.
        /// </summary>
        private void ObjectTreeContextMenu_GoToDefinition_Click(object sender, RoutedEventArgs e)
        {
            var selected = TypeHierarchy?.SelectedType;
            if (selected != null && !string.IsNullOrEmpty(selected.Path))
            {
                SearchAndNavigateToDefinition(selected.Path);
            }
            else
            {
                AppendOutput("[Info] Select a type in the Type Hierarchy tab to navigate to definition.");
            }
        }

        /// <summary>
        /// Copies nothing and prints nothing when no typed path is selected.
        /// </summary>
        private void ObjectTreeContextMenu_CopyPath_Click(object sender, RoutedEventArgs e)
        {
            var selected = TypeHierarchy?.SelectedType;
            if (selected != null && !string.IsNullOrEmpty(selected.Path))
            {
                Clipboard.SetText(selected.Path);
                AppendOutput($"[Info] Copied to clipboard: {selected.Path}");
            }
        }

        /// <summary>
        /// Searches only the document currently in the editor. Lines are 1-based, and the first
        /// match wins.
        /// </summary>
        private void SearchAndNavigateToDefinition(string typePath)
        {
            if (string.IsNullOrEmpty(typePath) || CodeEditor.Document == null) return;

            // Strips leading slashes so "/obj/item" is searched as "obj/item", which also matches
            // indented or relative declarations.
            string path = typePath.TrimStart('/');
            var lineCount = CodeEditor.Document.LineCount;
            for (int i = 1; i <= lineCount; i++)
            {
                var line = CodeEditor.Document.GetLineByNumber(i);
                var text = CodeEditor.Document.GetText(line);
                if (text.Contains(path, StringComparison.OrdinalIgnoreCase))
                {
                    // A line must also contain "/", "proc" or "var". A multi-segment path already
                    // contains "/", so any line holding it qualifies. For "/mob", a bare "mob"
                    // line is skipped, but "mob/proc/Login()" matches.
                    if (text.Contains("/") || text.Contains("proc") || text.Contains("var"))
                    {
                        JumpToLine(i, 1);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// A null object clears the grid. The rows shown depend on the runtime type of the object.
        /// </summary>
        private void UpdatePropertyGrid(object? selectedObject)
        {
            if (selectedObject == null)
            {
                InspectorTarget.Text = "No object selected";
                PropertyGrid.ItemsSource = null;
                return;
            }

            InspectorTarget.Text = $"Object: {selectedObject.GetType().Name}";

            var items = new List<PropertyItem>();

            if (selectedObject is CraftValue cv)
            {
                items.Add(new PropertyItem { Name = "Type", Value = cv.Type.ToString() });
                items.Add(new PropertyItem { Name = "Value", Value = cv.ToString() });
            }
            else if (selectedObject is TypeNodeViewModel node)
            {
                // A type picked in the object tree: its parent, its vars' initial values, its procs and verbs.
                InspectorTarget.Text = $"Type: {node.Path}";
                // The registry may not know the path. Then only a Parent row appears, and it falls
                // back to the node's own parent path.
                var type = TypeRegistry.Get(node.Path);
                items.Add(new PropertyItem { Name = "Parent", Value = type?.ParentPath ?? node.ParentPath ?? "" });
                // Variables are sorted by name regardless of case; a missing type gives an empty
                // list. Null defaults display as "null".
                foreach (var v in type?.DefaultVars.OrderBy(v => v.Key, StringComparer.OrdinalIgnoreCase).ToList() ?? new())
                    items.Add(new PropertyItem { Name = v.Key, Value = v.Value?.ToString() ?? "null" });
                // Procs and verbs are listed in the registry's order, after the variables.
                foreach (var proc in type?.Procs.Keys ?? Enumerable.Empty<string>())
                    items.Add(new PropertyItem { Name = proc + "()", Value = "proc" });
                foreach (var verb in type?.Verbs?.Keys ?? Enumerable.Empty<string>())
                    items.Add(new PropertyItem { Name = verb + "()", Value = "verb" });
            }
            else
            {
                items.Add(new PropertyItem { Name = "Class", Value = selectedObject.GetType().Name });
                // The hash is shown in hexadecimal; for example, 255 displays as "FF".
                items.Add(new PropertyItem { Name = "Hash", Value = selectedObject.GetHashCode().ToString("X") });
            }

            PropertyGrid.ItemsSource = items;
        }

        private void ObjectTreeContextMenu_Rename_Click(object sender, RoutedEventArgs e)
        {
            AppendOutput("[Info] Rename is not yet implemented for types.");
        }

        private void ObjectTreeContextMenu_Delete_Click(object sender, RoutedEventArgs e)
        {
            AppendOutput("[Info] Delete is not yet implemented for types.");
        }

        private void EditorContextMenu_Undo_Click(object sender, RoutedEventArgs e)
        {
            CodeEditor.Undo();
        }

        private void EditorContextMenu_Redo_Click(object sender, RoutedEventArgs e)
        {
            CodeEditor.Redo();
        }

        private void EditorContextMenu_Cut_Click(object sender, RoutedEventArgs e)
        {
            CodeEditor.Cut();
        }

        private void EditorContextMenu_Copy_Click(object sender, RoutedEventArgs e)
        {
            CodeEditor.Copy();
        }

        private void EditorContextMenu_Paste_Click(object sender, RoutedEventArgs e)
        {
            CodeEditor.Paste();
        }

        private void EditorContextMenu_SelectAll_Click(object sender, RoutedEventArgs e)
        {
            CodeEditor.SelectAll();
        }

        /// <summary>
        /// Reuses the Find menu handler, so both routes behave the same.
        /// </summary>
        private void EditorContextMenu_Find_Click(object sender, RoutedEventArgs e)
        {
            EditFind_Click(sender, e);
        }

        /// <summary>
        /// With a project open, this creates a typed project file. Otherwise it opens an empty
        /// untitled tab and replaces the interpreter with a fresh one.
        /// </summary>
        private void MenuNew_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_currentProjectPath))
            {
                NewTypedFile_Click(sender, e);
            }
            else
            {
                OpenFileInTab(null, "");
                _interpreter = new Interpreter();
                // Interpreter output can arrive off the UI thread, so each line is appended
                // through the dispatcher with a newline, and the view scrolls to the end.
                _interpreter.OutputCallback = (text) => Dispatcher.Invoke(() =>
                {
                    OutputBox.AppendText(text + "\n");
                    OutputScroll.ScrollToBottom();
                });
                _interpreter.InputCallback = PromptInput;
                // The debugger is pointed at the new interpreter; otherwise it would keep
                // following the discarded one.
                _debugger.Follow(_interpreter);
                SetStatus("New file created.");
            }
        }

        /// <summary>Asks the user for a line of text (input() in a run); null when cancelled.</summary>
        private string? PromptInput(string message, string title, string defaultText)
        {
            // The dialog is built and shown modally inside `Dispatcher.Invoke`, so a calling
            // thread blocks until it closes. The closure then hands the text back through
            // `result`.
            string? result = null;
            Dispatcher.Invoke(() =>
            {
                var dlg = new Window
                {
                    Title = string.IsNullOrEmpty(title) ? "Craft++ Input" : title,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this,
                    Background = SystemColors.ControlBrush,
                    WindowStyle = WindowStyle.ToolWindow,
                    ResizeMode = ResizeMode.NoResize
                };
                var panel = new StackPanel { Margin = new Thickness(16) };
                if (!string.IsNullOrEmpty(message))
                    panel.Children.Add(new TextBlock { Text = message, Margin = new Thickness(0, 0, 0, 8) });
                var tb = new TextBox { Text = defaultText, MinWidth = 200, Margin = new Thickness(0, 0, 0, 12) };
                panel.Children.Add(tb);
                var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                // `IsDefault` and `IsCancel` let Enter choose OK and Escape choose Cancel.
                var okBtn = new Button { Content = "OK", IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
                var cancelBtn = new Button { Content = "Cancel", IsCancel = true };
                btnPanel.Children.Add(okBtn);
                btnPanel.Children.Add(cancelBtn);
                panel.Children.Add(btnPanel);
                dlg.Content = panel;
                okBtn.Click += (_, _) => { result = tb.Text; dlg.Close(); };
                // Closing the window from its title bar also leaves `result` null, the same as
                // Cancel.
                cancelBtn.Click += (_, _) => { result = null; dlg.Close(); };
                dlg.ShowDialog();
            });
            return result;
        }

        private void MenuNewProject_Click(object sender, RoutedEventArgs e)
        {
            // `InputBox` returns an empty string when cancelled, so the blank check also catches a
            // cancel.
            var name = Interaction.InputBox("Enter project name:", "New Craft++ Project", "MyProject");
            if (string.IsNullOrWhiteSpace(name)) return;

            var folderDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select folder for new project"
            };

            if (folderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            // For example, the name "Game" in C:\Work gives the folder C:\Work\Game and the
            // project file C:\Work\Game\Game.cpe.
            var projectDir = Path.Combine(folderDialog.SelectedPath, name);
            var projectPath = Path.Combine(projectDir, name + ".cpe");

            try
            {
                // Succeeds when the folder already exists, and the writes below replace any files
                // of the same names.
                Directory.CreateDirectory(projectDir);

                // The project file includes code.cc and names map.cpm and interface.cpf, which
                // `CreateDefaultProjectAssets` then writes into the same folder.
                var content = $@"// Craft++ Project: {name}
// Created: {DateTime.Now}

#include ""code.cc""

map {{
    ""map.cpm""
}}

skin {{
    ""interface.cpf""
}}
";
                File.WriteAllText(projectPath, content);

                CreateDefaultProjectAssets(projectDir, name);

                // Both paths are set before loading, so the project folder and the project file
                // are known during the load.
                _currentProjectPath = projectDir;
                _currentDmePath = projectPath;
                LoadDmeProject(projectPath);
                SetStatus($"Created project: {name}");
            }
            catch (Exception ex)
            {
                // Any failure is reported, but files already written stay on disk.
                AppendOutput($"[ERROR] Could not create project: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes three 32x32 icon files with single-frame solid states, a 20x20 one-level map, the
        /// starting source and a skin layout.
        /// </summary>
        private void CreateDefaultProjectAssets(string projectDir, string projectName)
        {
            var turfIcon = Path.Combine(projectDir, "turf.cpi");
            var objIcon = Path.Combine(projectDir, "obj.cpi");
            var mobIcon = Path.Combine(projectDir, "mob.cpi");
            var defaultMap = Path.Combine(projectDir, "map.cpm");
            var codeFile = Path.Combine(projectDir, "code.cc");
            var skinFile = Path.Combine(projectDir, "interface.cpf");

            var turfFile = new CraftIconFile(turfIcon) { IconWidth = 32, IconHeight = 32 };
            var floorState = turfFile.AddState("floor", 32, 32);
            floorState.SetFrame(0, 0, CreateColoredPng(32, 32, System.Drawing.Color.FromArgb(255, 100, 200, 100)));
            var wallState = turfFile.AddState("wall", 32, 32);
            wallState.SetFrame(0, 0, CreateColoredPng(32, 32, System.Drawing.Color.FromArgb(255, 120, 120, 120)));
            var spaceState = turfFile.AddState("space", 32, 32);
            // Alpha 0 makes the space state fully transparent rather than black.
            spaceState.SetFrame(0, 0, CreateColoredPng(32, 32, System.Drawing.Color.FromArgb(0, 0, 0, 0)));
            turfFile.Save();

            var objFile = new CraftIconFile(objIcon) { IconWidth = 32, IconHeight = 32 };
            var itemState = objFile.AddState("item", 32, 32);
            itemState.SetFrame(0, 0, CreateColoredPng(32, 32, System.Drawing.Color.FromArgb(255, 255, 215, 0)));
            objFile.Save();

            var mobFile = new CraftIconFile(mobIcon) { IconWidth = 32, IconHeight = 32 };
            var playerState = mobFile.AddState("player", 32, 32);
            playerState.SetFrame(0, 0, CreateColoredPng(32, 32, System.Drawing.Color.FromArgb(255, 100, 150, 255)));
            mobFile.Save();

            var mapFile = new CraftMapFile(defaultMap) { MaxX = 20, MaxY = 20, MaxZ = 1 };
            // The map is painted in layers, each overwriting the last. Space fills the map, walls
            // form a ring at x or y = 2 or 19, floor fills 3..18, and one item goes at (10,10). So
            // (1,1) stays space, (2,5) is wall, and (10,10) holds the item instead of floor.
            for (int x = 1; x <= 20; x++)
                for (int y = 1; y <= 20; y++)
                    mapFile.Tiles[(x, y, 1)] = "/turf/space";
            for (int x = 2; x <= 19; x++)
            {
                mapFile.Tiles[(x, 2, 1)] = "/turf/wall";
                mapFile.Tiles[(x, 19, 1)] = "/turf/wall";
            }
            for (int y = 2; y <= 19; y++)
            {
                mapFile.Tiles[(2, y, 1)] = "/turf/wall";
                mapFile.Tiles[(19, y, 1)] = "/turf/wall";
            }
            for (int x = 3; x <= 18; x++)
                for (int y = 3; y <= 18; y++)
                    mapFile.Tiles[(x, y, 1)] = "/turf/floor";
            mapFile.Tiles[(10, 10, 1)] = "/obj/item";
            mapFile.Save();

            // The starting source comes from the project template and is written as code.cc.
            var sourceContent = CodeTemplates.CreateProjectSource(projectName);
            File.WriteAllText(codeFile, sourceContent);

            // The panes tile the 800x600 window. The 480x480 map holds 15 tiles of 32 pixels. The
            // output pane sits at x=480 with a width of 320, and 480+320=800. The input pane sits
            // at y=432, and the info pane at 432+24=456, with a height of 144, ending at
            // 456+144=600.
            var skinContent = $@"// {projectName} - Interface Skin
// Default Craft++ Seeker layout

main = Window(title=""{projectName}"";size=800x600;min-size=400x300;can-resize=true;background-color=#000000;is-default=true;titlebar=true;macro=default)
map = Map(pos=0,0;size=480x480;anchor1=0,0;anchor2=80,100;is-visible=true;icon-size=32;tile-movement=true;letterbox=true;zoom-mode=normal)
output = Output(pos=480,0;size=320x432;anchor1=80,0;anchor2=100,72;is-visible=true;font-family=Verdana;font-size=13;background-color=#000000;color=#FFFFFF;link-color=#00AAFF;highlight-color=#FFFF00;flashback=false;enable-http-links=true)
input = Input(pos=480,432;size=320x24;anchor1=80,72;anchor2=100,100;is-visible=true;font-family=Verdana;font-size=13;background-color=#1A1A1A;color=#FFFFFF;max-history=100)
info = Info(pos=480,456;size=320x144;anchor1=80,76;anchor2=100,100;is-visible=true;background-color=#1A1A1A;font-family=Verdana;font-size=13)
browser = Browser(pos=0,480;size=800x120;anchor1=0,80;anchor2=100,100;is-visible=false;can-close=false)
";
            File.WriteAllText(skinFile, skinContent);
        }

        /// <summary>
        /// Returns PNG bytes of a solid-color image. The `Graphics` object is disposed before
        /// saving so the fill is complete when the bitmap is encoded.
        /// </summary>
        private static byte[] CreateColoredPng(int width, int height, System.Drawing.Color color)
        {
            using var bitmap = new System.Drawing.Bitmap(width, height);
            using (var g = System.Drawing.Graphics.FromImage(bitmap))
            {
                g.Clear(color);
            }
            using var ms = new System.IO.MemoryStream();
            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }

        private void MenuOpen_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Open Craft++ File or Project",
                Filter = "Craft++ Projects (*.cpe)|*.cpe|Craft++ Files (*.cp;*.craft;*.cc;*.dmm;*.cpm;*.cpi;*.txt)|*.cp;*.craft;*.cc;*.dmm;*.cpm;*.cpi;*.txt|All Files (*.*)|*.*"
            };

            if (dlg.ShowDialog() != true) return;

            // The extension check ignores case, so ".CPE" also opens as a project.
            if (System.IO.Path.GetExtension(dlg.FileName).ToLower() == ".cpe")
            {
                LoadDmeProject(dlg.FileName);
            }
            else
            {
                LoadSingleFile(dlg.FileName);
            }
        }

        /// <summary>
        /// A file that belongs to the loaded project keeps the project state. Any other file drops
        /// the environment, the project paths and the map before it opens.
        /// </summary>
        private void LoadSingleFile(string filePath)
        {
            try
            {
                var normalizedPath = Path.GetFullPath(filePath);
                // Full paths are compared without case. For example, with C:\p\code.cc in the
                // project, opening c:\P\CODE.cc keeps the project loaded.
                if (_loadedEnvironment == null || !_loadedEnvironment.Files.Any(file => string.Equals(Path.GetFullPath(file.Path), normalizedPath, StringComparison.OrdinalIgnoreCase)))
                {
                    _loadedEnvironment = null;
                    _currentProjectPath = _currentDmePath = null; // a file opened outside the project runs on its own, not the project's folder or map
                    _currentDmm = null;
                }
                var source = File.ReadAllText(filePath);
                OpenFileInTab(filePath, source);
                RefreshFileTree(filePath);
            }
            catch (Exception ex)
            {
                AppendOutput($"[ERROR] Could not open file: {ex.Message}");
            }
            finally
            {
                // Runs even when the read fails, so the commands match whatever project state is
                // left.
                UpdateActionAvailability();
            }
        }

    }
}
