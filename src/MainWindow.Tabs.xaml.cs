/*
 * Holds the IDE window's shared state and, in the constructor, wires the interpreter callbacks,
 * debugger, completion host, type tree and editor events. Open files live in _openTabs under their
 * full path, or a unique "untitled:" key for new buffers, and OpenFileInTab either creates a tab
 * or switches to the existing one. Editor text changes mark the active tab and window dirty, and
 * MarkActiveTabClean clears both. Other helpers move the caret, feed source to completion and
 * refresh map palettes after a compile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace codelanguage
{
    /// <summary>The IDE's state and start-up: open tabs, project paths, interpreter, debugger and editor wiring.</summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Keys are compared ignoring case, so two spellings of one path differing only in case
        /// share a tab.
        /// </summary>
        private readonly Dictionary<string, FileTab> _openTabs = new(StringComparer.OrdinalIgnoreCase);
        private readonly ErrorColorizer _errorColorizer = new();
        private readonly StringBuilder _outputBuilder = new();
        private readonly DebuggerService _debugger;
        private Interpreter _interpreter = new();
        private FileTab? _activeTab;
        private string? _currentProjectPath, _currentDmePath, _currentFilePath, _lastBuiltDmbPath;
        private CraftEnvironment? _loadedEnvironment;
        private CraftMapFile? _currentDmm;
        private NetworkServer? _runNetworkServer;
        private Task? _pendingCompilation;
        private bool _isCompiling, _isRunning, _isDirty;

        public MainWindow()
        {
            InitializeComponent();
            // Dispatcher.Invoke runs AppendOutput on the window's UI thread whatever thread the
            // interpreter writes from.
            _interpreter.OutputCallback = text => Dispatcher.Invoke(() => AppendOutput(text));
            // The debugger wraps the interpreter created by the field initializer.
            _debugger = new DebuggerService(_interpreter);
            _interpreter.InputCallback = PromptInput;
            DmCompletionHost.Attach(CodeEditor.TextArea);
            TypeHierarchy.TypeSelected += (_, node) => UpdatePropertyGrid(node);
            TypeHierarchy.SearchChanged += (_, text) => TypeHierarchy.SearchFilter = text;
            CodeEditor.TextChanged += (_, _) =>
            {
                DmCompletionHost.UpdateSource(CodeEditor.Text);
                // Only the first change that makes the editor differ from the tab's stored Text
                // marks it dirty; an already dirty tab skips the update.
                if (_activeTab == null || _activeTab.IsDirty || _activeTab.Text == CodeEditor.Text) return;
                _activeTab.IsDirty = _isDirty = true;
                UpdateTabDirty(_activeTab);
                UpdateTitleDirty();
            };
            CodeEditor.PreviewKeyUp += (_, _) => UpdateStatusBarPosition();
            CodeEditor.PreviewMouseUp += (_, _) => UpdateStatusBarPosition();
            SetTitle(null);
            UpdateActionAvailability();
        }

        /// <summary>Opens a file (or a new untitled buffer when <paramref name="path"/> is null) in its own tab, or shows its tab.</summary>
        private void OpenFileInTab(string? path, string content)
        {
            // Null or empty paths get a fresh Guid key, so untitled buffers never share a tab;
            // real paths are normalized by GetFullPath.
            string key = string.IsNullOrEmpty(path) ? "untitled:" + Guid.NewGuid().ToString("N") : Path.GetFullPath(path);
            if (!_openTabs.TryGetValue(key, out var tab))
            {
                // Untitled tabs keep an empty Path, while saved ones store the normalized key.
                tab = new FileTab { Path = string.IsNullOrEmpty(path) ? "" : key, Text = content };
                tab.TabItem = new TabItem { Header = GetTabHeader(tab), Tag = tab };
                _openTabs[key] = tab;
                FileTabs.Items.Add(tab.TabItem);
            }
            SwitchToTab(tab);
            // The title gets the full path, or null for an untitled buffer.
            SetTitle(string.IsNullOrEmpty(path) ? null : key);
            UpdateActionAvailability();
        }

        private void MarkActiveTabClean()
        {
            if (_activeTab == null) return;
            _activeTab.IsDirty = _isDirty = false;
            UpdateTabDirty(_activeTab);
            UpdateTitleDirty();
        }

        /// <summary>Moves the caret to a 1-based line and column and scrolls it into view.</summary>
        private void JumpToLine(int line, int column)
        {
            var document = CodeEditor.Document;
            if (document.LineCount == 0) return;
            var target = document.GetLineByNumber(Math.Clamp(line, 1, document.LineCount));
            CodeEditor.CaretOffset = target.Offset + Math.Clamp(column - 1, 0, target.Length);
            CodeEditor.ScrollToLine(Math.Clamp(line, 1, document.LineCount));
            CodeEditor.Focus();
            UpdateStatusBarPosition();
        }

        /// <summary>Feeds the compiled source to the completion analyzer so completion knows its procs and types.</summary>
        private static void EnsureTypeHints(string source) => DmCompletionHost.UpdateSource(source);

        /// <summary>After a compile, the project's map and the compiled types refresh the object tree and map palettes.</summary>
        private void RefreshPackagedMapEntities(CraftEnvironment? environment)
        {
            // The map is taken from the environment only when none is loaded yet.
            _currentDmm ??= environment?.Files.OfType<CraftMapFile>().FirstOrDefault();
            RefreshCompiledPalette();
        }
    }
}
