using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace codelanguage;

/// <summary>
/// A reusable control for displaying and selecting .NET types in a hierarchy.
/// </summary>
public class TypeHierarchyControl : Control
{
    /// <summary>
    /// Dependency property for the root types collection.
    /// </summary>
    public static readonly DependencyProperty RootTypesProperty =
        DependencyProperty.Register(nameof(RootTypes), typeof(ObservableCollection<TypeNodeViewModel>), typeof(TypeHierarchyControl),
            new PropertyMetadata(null, (d, _) => ((TypeHierarchyControl)d).ApplyFilter(((TypeHierarchyControl)d).SearchFilter ?? string.Empty)));

    /// <summary>
    /// Dependency property for the selected type.
    /// </summary>
    public static readonly DependencyProperty SelectedTypeProperty =
        DependencyProperty.Register(nameof(SelectedType), typeof(TypeNodeViewModel), typeof(TypeHierarchyControl));

    /// <summary>
    /// Dependency property for the search filter.
    /// </summary>
    public static readonly DependencyProperty SearchFilterProperty =
        DependencyProperty.Register(nameof(SearchFilter), typeof(string), typeof(TypeHierarchyControl), new PropertyMetadata(string.Empty, OnSearchFilterChanged));

    /// <summary>
    /// Gets or sets the root types shown in the hierarchy.
    /// </summary>
    public ObservableCollection<TypeNodeViewModel> RootTypes
    {
        get => (ObservableCollection<TypeNodeViewModel>)GetValue(RootTypesProperty);
        set => SetValue(RootTypesProperty, value);
    }

    /// <summary>
    /// Gets or sets the currently selected type.
    /// </summary>
    public TypeNodeViewModel SelectedType
    {
        get => (TypeNodeViewModel)GetValue(SelectedTypeProperty);
        set => SetValue(SelectedTypeProperty, value);
    }

    /// <summary>
    /// Gets or sets the current type filter.
    /// </summary>
    public string SearchFilter
    {
        get => (string)GetValue(SearchFilterProperty);
        set => SetValue(SearchFilterProperty, value);
    }

    /// <summary>
    /// Event raised when the selected type changes.
    /// </summary>
    public event EventHandler<TypeNodeViewModel> TypeSelected;

    /// <summary>
    /// Event raised when the search filter changes.
    /// </summary>
    public event EventHandler<string> SearchChanged;

    private TreeView _treeView;
    private TextBox _searchBox;

    static TypeHierarchyControl()
    {
        // The default style must supply a template. PART_TreeView and PART_SearchBox are each
        // optional and are skipped when absent.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TypeHierarchyControl),
            new FrameworkPropertyMetadata(typeof(TypeHierarchyControl)));
    }

    /// <inheritdoc />
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _treeView = GetTemplateChild("PART_TreeView") as TreeView;
        _searchBox = GetTemplateChild("PART_SearchBox") as TextBox;

        if (_treeView != null)
        {
            _treeView.SelectedItemChanged += OnTreeSelectionChanged;
        }

        if (_searchBox != null)
        {
            // Typing only raises SearchChanged. It does not set SearchFilter, so the tree is
            // refiltered only when something writes SearchFilter.
            _searchBox.TextChanged += (_, _) => SearchChanged?.Invoke(this, _searchBox.Text);
        }
    }

    private static void OnSearchFilterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TypeHierarchyControl control)
        {
            // A null filter is treated as empty text.
            control.ApplyFilter(e.NewValue as string ?? string.Empty);
        }
    }

    private void OnTreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Clearing the selection or picking another item type leaves SelectedType as it was and
        // raises no event.
        if (e.NewValue is TypeNodeViewModel node)
        {
            SelectedType = node;
            TypeSelected?.Invoke(this, node);
        }
    }

    private void ApplyFilter(string filter)
    {
        // With no roots there is nothing to filter. Assigning RootTypes later reapplies the
        // current SearchFilter through its change callback.
        if (RootTypes == null)
        {
            return;
        }

        foreach (var root in RootTypes)
        {
            root.ApplyFilter(string.IsNullOrWhiteSpace(filter) ? string.Empty : filter);
        }
        // The tree shows, at every level, the types whose path (or a child type's path) holds the filter.
        static bool Matches(TypeNodeViewModel node, string text) => node.Path.Contains(text, StringComparison.OrdinalIgnoreCase) || node.Children.Any(child => Matches(child, text));
        void FilterLevel(ObservableCollection<TypeNodeViewModel> nodes)
        {
            // A blank filter sets Filter to null, which shows every node. The default view is
            // shared by all bindings to the same collection, so they are filtered too.
            CollectionViewSource.GetDefaultView(nodes).Filter = string.IsNullOrWhiteSpace(filter) ? null : item => item is TypeNodeViewModel node && Matches(node, filter.Trim());
            // A view filters only its own collection, so every child collection gets its own
            // filter.
            foreach (var node in nodes) FilterLevel(node.Children);
        }
        FilterLevel(RootTypes);
    }
}
