/*
 * Handles the project-file side of the main window: a modal dialog creates a typed file, adds it
 * to the project's include list and loaded environment, then rebuilds the file tree and opens the
 * file. Each file-tree header carries a checkbox that reads and writes that include state.
 * RefreshCompiledPalette rebuilds the type tree from the registered types and pushes it to open
 * map editors. Reference lookup widens the caret position to a word. Compilation input is gathered
 * file by file, with editor and tab text taking priority over disk contents.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace codelanguage
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// All three sets compare ignoring case, so ".DM" matches ".dm" and "BIN" matches "bin".
        /// </summary>
        private static readonly HashSet<string> ProjectCodeExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".dm",
            ".cp",
            ".craft",
            ".cc"
        };

        private static readonly HashSet<string> ProjectMapExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".cpm",
            ".cmap",
            ".dmm"
        };

        private static readonly HashSet<string> IgnoredProjectDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".git",
            ".vs",
            ".idea",
            "bin",
            "obj",
            "node_modules",
            "packages",
            "publish",
            "artifacts",
            "TestResults"
        };

        private void NewTypedFile_Click(object sender, RoutedEventArgs e)
        {
            // The selected tree item wins over the project root; a selected file yields its
            // containing folder.
            string? folder = _currentProjectPath;
            if (FileTree.SelectedItem is TreeViewItem item && item.Tag is string selectedPath)
                folder = Directory.Exists(selectedPath) ? selectedPath : Path.GetDirectoryName(selectedPath);

            // GetDirectoryName can return null, and the path may have been deleted since the tree
            // was built, so both cases end here.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                AppendOutput("[ERROR] Create or open a project before adding a file.");
                return;
            }

            var dialog = new Window
            {
                Title = "New File",
                Width = 360,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 45)),
                Foreground = Brushes.White
            };

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = "File type", Margin = new Thickness(0, 0, 0, 8) });

            var type = new ComboBox { Margin = new Thickness(0, 0, 0, 12) };
            type.Items.Add("Code");
            type.Items.Add("Icon — pixmap");
            type.Items.Add("Icon — movie, 4 directions");
            type.Items.Add("Map");
            type.Items.Add("Interface");
            type.SelectedIndex = 0;
            panel.Children.Add(type);

            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var create = new Button { Content = "Create", Width = 80, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var cancel = new Button { Content = "Cancel", Width = 80, IsCancel = true };
            buttons.Children.Add(create);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);
            dialog.Content = panel;

            // Setting DialogResult closes the modal window and makes ShowDialog return true;
            // Cancel, marked IsCancel, closes it with false.
            create.Click += (_, _) =>
            {
                dialog.DialogResult = true;
            };

            if (dialog.ShowDialog() != true)
                return;

            // Indexes 1 and 2 both give IdeFileKind.Icon; only customMovie tells them apart, so
            // index 2 gives Icon with customMovie true.
            bool customMovie = type.SelectedIndex == 2;
            IdeFileKind kind = type.SelectedIndex switch
            {
                1 or 2 => IdeFileKind.Icon,
                3 => IdeFileKind.Map,
                4 => IdeFileKind.Interface,
                _ => IdeFileKind.Code
            };

            // The file is included before the tree is rebuilt, so a header built afterwards by
            // CreateFileTreeHeader reads it as included.
            try
            {
                string path = IdeFileFlow.Create(folder, kind, customMovie);
                IncludeCreatedFile(path);
                RefreshFileTreeFromDirectory(_currentProjectPath, ProjectRoot);
                ProjectRoot.IsExpanded = true;
                OpenProjectFile(path);
                SetStatus("Created " + Path.GetFileName(path));
            }
            catch (Exception ex)
            {
                AppendOutput("[ERROR] Could not create file: " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing without a current include-file path; otherwise the file is marked included
        /// and, when an environment is loaded, added to it.
        /// </summary>
        private void IncludeCreatedFile(string path)
        {
            if (string.IsNullOrEmpty(_currentDmePath))
                return;

            IdeFileFlow.SetIncluded(_currentDmePath!, path, true);
            _loadedEnvironment?.AddFile(path);
        }

        private object CreateFileTreeHeader(string file, string icon)
        {
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The checked state is read once, when the header is built; with no include-file path
            // the box starts unchecked.
            var check = new CheckBox
            {
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                IsChecked = !string.IsNullOrEmpty(_currentDmePath) && IdeFileFlow.IsIncluded(_currentDmePath!, file)
            };

            check.Click += (_, args) =>
            {
                // Marking the click handled stops it bubbling up to the tree item that hosts the
                // header.
                args.Handled = true;
                // With no include-file path the box still toggles on screen, but nothing is
                // written.
                if (string.IsNullOrEmpty(_currentDmePath))
                    return;

                bool included = check.IsChecked == true;
                IdeFileFlow.SetIncluded(_currentDmePath!, file, included);
                if (included)
                    _loadedEnvironment?.AddFile(file);
                else
                    _loadedEnvironment?.RemoveFile(file);
                SetStatus((included ? "Included " : "Excluded ") + Path.GetFileName(file));
            };

            panel.Children.Add(check);
            panel.Children.Add(new TextBlock { Text = icon + " " + Path.GetFileName(file), VerticalAlignment = VerticalAlignment.Center });
            return panel;
        }

        private void RefreshCompiledPalette()
        {
            // Only types under these four roots appear; any other registered type is skipped.
            var roots = new[] { "/area", "/turf", "/obj", "/mob" };
            var nodes = new Dictionary<string, TypeNodeViewModel>(StringComparer.OrdinalIgnoreCase);
            var rootItems = new System.Collections.ObjectModel.ObservableCollection<TypeNodeViewModel>();

            foreach (string root in roots)
            {
                var node = new TypeNodeViewModel(root, null) { IsExpanded = true };
                nodes[root] = node;
                rootItems.Add(node);
            }

            // Sorting puts a parent before its subtypes, since "/obj/door" sorts before
            // "/obj/door/locked", so the parent node usually exists when a subtype arrives.
            foreach (string type in TypeRegistry.GetAllTypes().OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                string? rootKey = null;
                foreach (string root in roots)
                {
                    if (type.Equals(root, StringComparison.OrdinalIgnoreCase) ||
                        type.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
                    {
                        rootKey = root;
                        break;
                    }
                }

                // A root itself is already in the dictionary, and the dictionary ignores case, so
                // a type differing only in case from one already added is skipped.
                if (rootKey == null || nodes.ContainsKey(type))
                    continue;

                var parentKey = type[..type.LastIndexOf('/')]; // a subtype sits under its parent type, as /obj/door/locked under /obj/door
                // When the parent type was never registered, the node hangs from its root:
                // /obj/door/locked with no /obj/door goes straight under /obj.
                var node = new TypeNodeViewModel(type, nodes.ContainsKey(parentKey) ? parentKey : rootKey);
                nodes[type] = node;
                nodes[node.ParentPath].Children.Add(node);
            }

            if (TypeHierarchy != null)
                TypeHierarchy.RootTypes = rootItems;

            // Open map editors rebuild their palettes so they show the types just registered.
            foreach (Window window in Application.Current.Windows)
            {
                if (window is MapEditorWindow mapEditor)
                    mapEditor.RefreshPalette();
            }
        }

        private string GetCurrentReferenceTopic()
        {
            // Returns an empty string when there is no document or no valid caret.
            if (CodeEditor.Document == null || CodeEditor.CaretOffset < 0)
                return "";

            string text = CodeEditor.Text;
            // The caret is clamped so it never indexes past the end of the text.
            int caret = Math.Min(CodeEditor.CaretOffset, text.Length);
            int end = caret;
            int start = end;
            // The word grows in both directions over letters, digits, '.', '/', ':' and '_', so
            // "world.mob" is taken whole.
            while (start > 0 && IsReferenceCharacter(text[start - 1]))
                start--;
            while (end < text.Length && IsReferenceCharacter(text[end]))
                end++;

            string word = text[start..end].Trim('/', '.', ':');
            // A blank word gives "", and a word that names a topic is returned as is.
            if (string.IsNullOrWhiteSpace(word) || ReferenceData.ResolveTopic(word) != null)
                return string.IsNullOrWhiteSpace(word) ? "" : word;

            // The whole word (proc/Login, turf/floor, world.mob) names no topic: the part under the caret is looked up.
            int partStart = caret, partEnd = caret;
            // With the caret inside "Login" of "proc/Login", partStart stops after '/' and partEnd
            // at the word's end, giving "Login".
            while (partStart > start && text[partStart - 1] is not ('/' or '.' or ':'))
                partStart--;
            while (partEnd < end && text[partEnd] is not ('/' or '.' or ':'))
                partEnd++;
            string part = text[partStart..partEnd];
            // When the caret sits on a separator, the part is empty and the whole word is
            // returned.
            return string.IsNullOrWhiteSpace(part) ? word : part;
        }

        private static bool IsReferenceCharacter(char c)
            => char.IsLetterOrDigit(c) || c is '.' or '/' or ':' or '_';

        // The state BuildCompilationSource gathers while it adds the project's code files.
        private struct ProjectLoadContext
        {
            /// <summary>
            /// Collects VirtualFiles, keyed by normalized full path.
            /// </summary>
            public ProjectCompileInput input;
            /// <summary>
            /// Relative include paths are computed against this folder, and files outside it are
            /// rejected.
            /// </summary>
            public string baseDir;
            public string editorText;
            /// <summary>
            /// Open tab texts keyed by path; may be null.
            /// </summary>
            public Dictionary<string, string>? tabTexts;
            /// <summary>
            /// Normalized paths already added, so each file enters the input once.
            /// </summary>
            public HashSet<string> seenCode;
            /// <summary>
            /// Pairs of full path and forward-slash path relative to baseDir, in the order they
            /// were added.
            /// </summary>
            public List<(string FullPath, string IncludePath)> codeFiles;
        }

        /// <summary>
        /// Text comes from the active editor first, then from an open tab, and only then from disk,
        /// so unsaved edits are compiled.
        /// </summary>
        private string ReadProjectSource(string fullPath, ref ProjectLoadContext context)
        {
            if (!string.IsNullOrEmpty(_currentFilePath) && PathsEqual(fullPath, _currentFilePath))
            {
                return context.editorText;
            }
            if (context.tabTexts != null)
            {
                // Tabs are matched with PathsEqual in a linear scan rather than by dictionary key.
                foreach (KeyValuePair<string, string> tab in context.tabTexts)
                {
                    if (PathsEqual(tab.Key, fullPath))
                    {
                        return tab.Value;
                    }
                }
            }
            return File.ReadAllText(fullPath);
        }

        /// <summary>
        /// knownContent lets a caller supply text for a file not on disk; otherwise the file must
        /// exist.
        /// </summary>
        private void AddProjectCodeFile(string fullPath, [Optional][DefaultParameterValue(null)] string knownContent, ref ProjectLoadContext context)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return;
            }
            // Normalizing first makes the duplicate check and the VirtualFiles key agree for
            // different spellings of one path.
            string normalizedPath = Path.GetFullPath(fullPath);
            if (!File.Exists(normalizedPath) && knownContent == null)
            {
                throw new IOException("Project source file not found: " + normalizedPath);
            }
            // HashSet.Add returns false for a path already seen, so a second inclusion is dropped
            // silently.
            if (!context.seenCode.Add(normalizedPath))
            {
                return;
            }
            // With baseDir C:\proj, C:\proj\code\a.dm gives "code/a.dm", while C:\other\a.dm gives
            // "../other/a.dm" and is rejected.
            string relativePath = Path.GetRelativePath(context.baseDir, normalizedPath).Replace('\\', '/');
            if (relativePath == ".." || relativePath.StartsWith("../"))
            {
                throw new IOException("Project file is outside the project folder: " + normalizedPath);
            }
            // Supplied content skips every lookup, including the editor and tab texts.
            string content = knownContent ?? ReadProjectSource(normalizedPath, ref context);
            context.input.VirtualFiles[normalizedPath] = content;
            context.codeFiles.Add((normalizedPath, relativePath));
        }
    }
}
