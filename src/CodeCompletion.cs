/*
 * A WPF completion dropdown plus the data and service behind it. CodeCompletionService builds
 * CompletionItem lists from the live analyzer, the builtin signatures, TypeRegistry and the
 * keyword list, then filters them by prefix, removes duplicates and sorts them.
 * CodeCompletionDropdown.ShowCompletions wraps each item in a CompletionItemUI, shows the control
 * and selects the first entry. After that, the filter box, arrow keys, Tab, Enter, Escape and
 * double-click move or accept the selection. Accepting raises ItemSelected and then Hide, and Hide
 * always raises CompletionCancelled, so a selection fires both events.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace codelanguage
{
    /// <summary>
    /// UI Control pre zobrazenie CraftRules completions
    /// </summary>
    public partial class CodeCompletionDropdown : UserControl
    {
        /// <summary>
        /// Bound as the list box's ItemsSource. ShowCompletions replaces its whole contents, and
        /// the filter hides entries through IsVisible instead of removing them.
        /// </summary>
        public ObservableCollection<CompletionItemUI> Items { get; } = new ObservableCollection<CompletionItemUI>();
        private CompletionItemUI _selectedItem;
        /// <summary>
        /// -1 means nothing is selected. SelectItem and CompletionListBox_SelectionChanged keep
        /// this field and _selectedItem in step with the list box.
        /// </summary>
        private int _selectedIndex = -1;

        public event EventHandler<CompletionItemUI> ItemSelected;
        public event EventHandler CompletionCancelled;

        public CodeCompletionDropdown()
        {
            InitializeComponent();
            CompletionListBox.ItemsSource = Items;

            CompletionListBox.SelectionChanged += CompletionListBox_SelectionChanged;
            FilterTextBox.TextChanged += FilterTextBox_TextChanged;

            this.PreviewKeyDown += CodeCompletionDropdown_PreviewKeyDown;

            // Preview events tunnel from the control down to the filter box, so the control's
            // handler runs first. A key it marks handled never reaches this second subscription,
            // so each key is acted on once.
            FilterTextBox.PreviewKeyDown += FilterTextBox_PreviewKeyDown;
            FilterTextBox.Focus();
        }

        private void CodeCompletionDropdown_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            HandlePreviewKey(e);
        }

        private void FilterTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            HandlePreviewKey(e);
        }

        /// <summary>
        /// Up and Down move by raw index over all items, including ones the filter has hidden. Tab
        /// and Enter are marked handled even with no selection, so the filter box never receives
        /// them.
        /// </summary>
        private void HandlePreviewKey(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Up:
                    SelectItem(_selectedIndex - 1);
                    e.Handled = true;
                    break;
                case Key.Down:
                    SelectItem(_selectedIndex + 1);
                    e.Handled = true;
                    break;
                case Key.Tab:
                case Key.Enter:
                    if (_selectedItem != null)
                    {
                        ItemSelected?.Invoke(this, _selectedItem);
                        Hide();
                    }
                    e.Handled = true;
                    break;
                case Key.Escape:
                    Hide();
                    e.Handled = true;
                    break;
            }
        }

        // Verejne metody pre pouzitie zvonka
        public void SelectNext() => SelectItem(_selectedIndex + 1);
        public void SelectPrevious() => SelectItem(_selectedIndex - 1);

        /// <summary>
        /// Resets the selection before refilling, so stale indexes never point into the new list.
        /// Position is applied only when the parent is a Canvas; for example x=120, y=40 sets
        /// Canvas.Left to 120 and Canvas.Top to 40.
        /// </summary>
        public void ShowCompletions(List<CompletionItem> items, int x, int y)
        {
            Items.Clear();
            _selectedIndex = -1;
            _selectedItem = null;

            foreach (var item in items)
            {
                Items.Add(new CompletionItemUI(item));
            }

            if (Parent is Canvas)
            {
                Canvas.SetLeft(this, x);
                Canvas.SetTop(this, y);
            }

            this.Visibility = Visibility.Visible;
            FilterTextBox.Clear();
            FilterTextBox.Focus();

            // With an empty list nothing is selected, and Tab or Enter then only hides nothing.
            if (Items.Count > 0)
            {
                SelectItem(0);
            }
        }

        /// <summary>
        /// Raised after every hide, whether the list was cancelled or an item was accepted.
        /// </summary>
        public void Hide()
        {
            this.Visibility = Visibility.Collapsed;
            CompletionCancelled?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Out-of-range indexes are ignored. Up on the first item, or Down on the last, leaves the
        /// selection where it was. Setting the list box index raises SelectionChanged, which writes
        /// the same values again.
        /// </summary>
        private void SelectItem(int index)
        {
            if (index < 0 || index >= Items.Count)
                return;

            _selectedIndex = index;
            CompletionListBox.SelectedIndex = index;
            CompletionListBox.ScrollIntoView(Items[index]);
            _selectedItem = Items[index];

            UpdateDocumentation(_selectedItem);
        }

        private void UpdateDocumentation(CompletionItemUI item)
        {
            // Example: a Keyword item with empty documentation shows "Kind: Keyword" followed by
            // the no-documentation line.
            Documentation.Text = !string.IsNullOrEmpty(item.Documentation)
                ? item.Documentation
                : $"Kind: {item.Kind}\nNo additional documentation available.";
        }
        /// <summary>
        /// Keeps the fields in step when the selection changes from a mouse click. A null or
        /// foreign SelectedItem leaves them as they were.
        /// </summary>
        private void CompletionListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (CompletionListBox.SelectedItem is CompletionItemUI item)
            {
                _selectedIndex = CompletionListBox.SelectedIndex;
                _selectedItem = item;
                UpdateDocumentation(item);
            }
        }

        /// <summary>
        /// Same key handling as HandlePreviewKey, applied to key events coming from the list box.
        /// </summary>
        private void CompletionListBox_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Up:
                    SelectItem(_selectedIndex - 1);
                    e.Handled = true;
                    break;
                case Key.Down:
                    SelectItem(_selectedIndex + 1);
                    e.Handled = true;
                    break;
                case Key.Tab:
                case Key.Enter:
                    if (_selectedItem != null)
                    {
                        ItemSelected?.Invoke(this, _selectedItem);
                        Hide();
                    }
                    e.Handled = true;
                    break;
                case Key.Escape:
                    Hide();
                    e.Handled = true;
                    break;
            }
        }

        private void FilterTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Matching is case-insensitive because both the filter and the compared text are
            // lowercased.
            string filter = FilterTextBox.Text.ToLower();

            if (string.IsNullOrEmpty(filter))
            {
                foreach (var item in Items)
                {
                    item.IsVisible = true;
                }
            }
            else
            {
                foreach (var item in Items)
                {
                    // Example: the filter "sp" keeps "spawn" and also any item whose documentation
                    // contains "sp". A null Documentation counts as no match.
                    item.IsVisible = item.Label.ToLower().Contains(filter) ||
                                     (item.Documentation?.ToLower().Contains(filter) ?? false);
                }
            }

            // Vyber prvý viditeľný item
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].IsVisible)
                {
                    SelectItem(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Accepts the item under the mouse, even if it differs from the current selection.
        /// </summary>
        private void CompletionItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is CompletionItemUI item)
            {
                ItemSelected?.Invoke(this, item);
                Hide();
                e.Handled = true;
            }
        }

        public CompletionItemUI GetSelectedItem() => _selectedItem;
    }

    /// <summary>
    /// Extended CompletionItem pre UI
    /// </summary>
    public class CompletionItemUI : CompletionItem, INotifyPropertyChanged
    {
        private bool _isVisible = true;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the wrapped item's five values into this new instance.
        /// </summary>
        public CompletionItemUI(CompletionItem item)
            : base(item.Label, item.InsertText, item.Documentation, item.Kind, item.SortOrder)
        {
        }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                // Raises PropertyChanged only on a real change, so setting the same value does not
                // trigger a binding update.
                if (_isVisible == value) return;
                _isVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
            }
        }

        public string IconChar
        {
            get
            {
                // Any kind without a listed glyph falls back to a bullet.
                return Kind switch
                {
                    CompletionItemKind.Variable => "🔤",
                    CompletionItemKind.Procedure => "⚙",
                    CompletionItemKind.Type => "📦",
                    CompletionItemKind.Keyword => "🔑",
                    CompletionItemKind.BuiltinProc => "⭐",
                    CompletionItemKind.Field => "📝",
                    CompletionItemKind.Parameter => "📥",
                    CompletionItemKind.Snippet => "📋",
                    _ => "•"
                };
            }
        }

        public System.Windows.Media.Brush ItemBackground
        {
            get
            {
                // Only Keyword, BuiltinProc and Type get their own theme brush. Every other kind
                // uses "SurfaceLight".
                return Kind switch
                {
                    CompletionItemKind.Keyword => VisualThemeManager.GetBrush("Keyword"),
                    CompletionItemKind.BuiltinProc => VisualThemeManager.GetBrush("BuiltinProc"),
                    CompletionItemKind.Type => VisualThemeManager.GetBrush("Type"),
                    _ => VisualThemeManager.GetBrush("SurfaceLight")
                };
            }
        }
    }

    public class CompletionItem
    {
        public string Label { get; set; }
        public string InsertText { get; set; }
        public string Documentation { get; set; }
        public CompletionItemKind Kind { get; set; }
        /// <summary>
        /// Lower values sort first. The service uses 0 for user procs and fields, 1 for builtins
        /// and member procs, 2 for types and 3 for keywords.
        /// </summary>
        public int SortOrder { get; set; } // Pre sorting

        public CompletionItem(string label, string insert, string doc, CompletionItemKind kind, int sort = 0)
        {
            Label = label;
            InsertText = insert;
            Documentation = doc;
            Kind = kind;
            SortOrder = sort;
        }

        public override string ToString()
        {
            return $"{Label} ({Kind})";
        }
    }

    // Scope Context
    public class ScopeContext
    {
        public Dictionary<string, string> LocalVariables { get; set; } = new();
        public Dictionary<string, string> Parameters { get; set; } = new();
        public HashSet<string> AvailableProcedures { get; set; } = new();
        public string? CurrentProcedureName { get; set; }
        public string? CurrentTypePath { get; set; }

        public void Clear()
        {
            LocalVariables.Clear();
            Parameters.Clear();
            AvailableProcedures.Clear();
            CurrentProcedureName = null;
            CurrentTypePath = null;
        }
    }

    public enum CompletionItemKind { Variable, Procedure, Type, Keyword, BuiltinProc, Field, Parameter, Snippet }

    /// <summary>
    /// GetCompletions takes this value but does not read it.
    /// </summary>
    public enum CompletionContext { All }

    /// <summary>Completion lists for EnhancedCodeEditor, from DmLiveAnalyzer, the builtins, TypeRegistry and the DM keywords.</summary>
    public class CodeCompletionService
    {
        /// <summary>
        /// Both completion methods read whatever AnalyzeCode last parsed, so AnalyzeCode must run
        /// on the current text first.
        /// </summary>
        private readonly DmLiveAnalyzer _analyzer = new();

        public void AnalyzeCode(string code) => _analyzer.Analyze(code);

        public List<CompletionItem> GetCompletions(string prefix, CompletionContext context)
        {
            // The four sources are concatenated in a fixed order. That order decides which entry
            // survives when Sorted removes duplicate labels.
            var items = _analyzer.GetUserProcs().Values.Select(s => new CompletionItem(s.Name, s.Name, $"{s.OwnerType}/{(s.IsVerb ? "verb" : "proc")} {s.Name}({string.Join(", ", s.Parameters)})", CompletionItemKind.Procedure, 0))
                .Concat(DmLiveAnalyzer.BuiltinSignatures.Select(kv => new CompletionItem(kv.Key, kv.Key, kv.Value.Documentation, CompletionItemKind.BuiltinProc, 1)))
                .Concat(TypeRegistry.GetAllTypes().Select(t => new CompletionItem(t, t, $"Type path: {t}", CompletionItemKind.Type, 2)))
                .Concat(DmCompletionHost.Keywords.Select(k => new CompletionItem(k, k, $"Keyword: {k}", CompletionItemKind.Keyword, 3)));
            // The prefix is compared with the label and with the label stripped of leading
            // slashes. For example, "mob" matches "/mob/player". An empty prefix matches
            // everything.
            return Sorted(items.Where(i => i.Label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || i.Label.TrimStart('/').StartsWith(prefix, StringComparison.OrdinalIgnoreCase)));
        }

        public List<CompletionItem> GetMemberAccessCompletions(string objectName)
        {
            // Fixed names map to fixed types. For any other name, the analyzer's declared type is
            // tried first, then the first registered type ending in "/" plus the name; for
            // example, "player" resolves to "/mob/player" if that type is registered.
            string? type = objectName switch
            {
                "world" => "/world",
                "src" or "usr" => "/mob",
                "client" => "/client",
                _ => _analyzer.GetVarType(objectName) ?? TypeRegistry.GetAllTypes().FirstOrDefault(t => t.EndsWith("/" + objectName, StringComparison.OrdinalIgnoreCase))
            };
            var td = type == null ? null : TypeRegistry.Get(type);
            // An unresolved or unregistered type gives an empty list, not null.
            if (td == null) return new List<CompletionItem>();
            return Sorted(td.DefaultVars.Keys.Select(v => new CompletionItem(v, v, $"var {v} — from {type}", CompletionItemKind.Field, 0))
                .Concat(td.Procs.Keys.Select(p => new CompletionItem(p, p, $"proc {p}() — from {type}", CompletionItemKind.Procedure, 1))));
        }

        /// <summary>
        /// Keeps the first entry for each label, compared case-insensitively and in input order.
        /// For example, a user proc "step" (0) wins over a builtin "step" (1). Ties in SortOrder
        /// are then ordered by label.
        /// </summary>
        private static List<CompletionItem> Sorted(IEnumerable<CompletionItem> items) =>
            items.GroupBy(i => i.Label, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
                .OrderBy(i => i.SortOrder).ThenBy(i => i.Label, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
