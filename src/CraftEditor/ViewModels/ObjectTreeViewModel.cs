using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows.Input;
using System.Collections.ObjectModel;

namespace codelanguage
{
    /// <summary>
    /// View model for the object tree view
    /// </summary>
    public class ObjectTreeViewModel : ViewModelBase
    {
        private readonly ObservableCollection<TypeNodeViewModel> _rootTypes = new();
        private TypeNodeViewModel? _selectedType;
        private bool _showInheritedMembers = true;
        private bool _showPrivateMembers = true;
        private bool _showStaticMembers = true;
        private string _searchFilter = string.Empty;

        /// <summary>
        /// Root-level types
        /// </summary>
        public ObservableCollection<TypeNodeViewModel> RootTypes => _rootTypes;

        /// <summary>
        /// Currently selected type
        /// </summary>
        public TypeNodeViewModel? SelectedType
        {
            get => _selectedType;
            set => Set(ref _selectedType, value);
        }

        /// <summary>
        /// Whether to show inherited members
        /// </summary>
        public bool ShowInheritedMembers
        {
            get => _showInheritedMembers;
            set
            {
                // This rebuilds the whole tree even when the value is unchanged. The new nodes do
                // not carry over expansion state or search-filter visibility.
                _showInheritedMembers = value;
                OnPropertyChanged(nameof(ShowInheritedMembers));
                RefreshAll();
            }
        }

        /// <summary>
        /// Whether to show private members
        /// </summary>
        public bool ShowPrivateMembers
        {
            get => _showPrivateMembers;
            set
            {
                // Private-member filtering is applied while nodes are built, so the tree must be
                // rebuilt to change it.
                _showPrivateMembers = value;
                OnPropertyChanged(nameof(ShowPrivateMembers));
                RefreshAll();
            }
        }

        /// <summary>
        /// Whether to show static members
        /// </summary>
        public bool ShowStaticMembers
        {
            get => _showStaticMembers;
            set
            {
                _showStaticMembers = value;
                OnPropertyChanged(nameof(ShowStaticMembers));
                RefreshAll();
            }
        }

        /// <summary>
        /// Search filter
        /// </summary>
        public string SearchFilter
        {
            get => _searchFilter;
            set
            {
                _searchFilter = value;
                OnPropertyChanged(nameof(SearchFilter));
                // A non-blank filter only toggles IsVisible on existing nodes. A blank or
                // whitespace filter rebuilds the tree instead.
                ApplyFilter(value);
            }
        }

        /// <summary>
        /// Command to refresh the tree
        /// </summary>
        public ICommand RefreshCommand { get; }

        /// <summary>
        /// Command to expand all nodes
        /// </summary>
        public ICommand ExpandAllCommand { get; }

        /// <summary>
        /// Command to collapse all nodes
        /// </summary>
        public ICommand CollapseAllCommand { get; }

        /// <summary>
        /// Command to go to definition
        /// </summary>
        public ICommand GoToDefinitionCommand { get; }

        /// <summary>
        /// Command to rename a node
        /// </summary>
        public ICommand RenameCommand { get; }

        /// <summary>
        /// Command to delete a node
        /// </summary>
        public ICommand DeleteCommand { get; }

        public ObjectTreeViewModel()
        {
            RefreshCommand = new RelayCommand(_ => RefreshAll());
            ExpandAllCommand = new RelayCommand(_ => ExpandAll());
            CollapseAllCommand = new RelayCommand(_ => CollapseAll());
            GoToDefinitionCommand = new RelayCommand(_ => GoToDefinition());
            RenameCommand = new RelayCommand(_ => Rename());
            DeleteCommand = new RelayCommand(_ => Delete());

            // The tree reflects TypeRegistry as it is at construction; types registered later
            // appear only after RefreshAll.
            RefreshAll();
        }

        /// <summary>
        /// Refresh the entire tree
        /// </summary>
        public void RefreshAll()
        {
            _rootTypes.Clear();

            // Build a set of all registered types
            var allTypes = new HashSet<string>(TypeRegistry.GetAllTypes());
            var childTypes = new HashSet<string>();

            // Find types whose parent is a registered type
            foreach (var typePath in allTypes)
            {
                var def = TypeRegistry.Get(typePath);
                // A type counts as a child only when its parent is itself registered. Types with
                // an unregistered or empty parent become roots, so they still appear.
                if (def != null && !string.IsNullOrEmpty(def.ParentPath) && allTypes.Contains(def.ParentPath))
                {
                    childTypes.Add(typePath);
                }
            }

            // Top-level nodes are the types whose parent is not a registered type
            foreach (var typePath in allTypes)
            {
                if (!childTypes.Contains(typePath))
                {
                    var rootNode = CreateTypeNode(typePath);
                    if (rootNode != null)
                    {
                        _rootTypes.Add(rootNode);
                    }
                }
            }
        }

        /// <summary>
        /// This is recursive. Each call scans every registered type for children, so a full build
        /// costs about the square of the number of types.
        /// </summary>
        private TypeNodeViewModel? CreateTypeNode(string path)
        {
            var def = TypeRegistry.Get(path);
            if (def == null) return null;

            var node = new TypeNodeViewModel(path, def.ParentPath);

            // Add variables
            foreach (var (name, value) in def.DefaultVars)
            {
                // Names beginning with "_" count as private. Verbs are not subject to this check.
                if (_showPrivateMembers || !name.StartsWith("_"))
                {
                    // Default variables are always added with isConstant false.
                    node.Variables.Add(new VariableNodeViewModel(name, value.Type, false));
                }
            }

            // Add procs
            foreach (var (name, stmt) in def.Procs)
            {
                if (_showPrivateMembers || !name.StartsWith("_"))
                {
                    node.Procs.Add(new ProcNodeViewModel(name, stmt));
                }
            }

            // Add verbs
            foreach (var (name, stmt) in def.Verbs)
            {
                node.Verbs.Add(new VerbNodeViewModel(name, stmt));
            }

            // Record the parent type if inherited members are shown
            if (_showInheritedMembers && !string.IsNullOrEmpty(def.ParentPath) && TypeRegistry.Get(def.ParentPath) != null)
            {
                node.InheritedFrom = def.ParentPath;
            }

            // Add child types
            foreach (var childPath in TypeRegistry.GetAllTypes())
            {
                // A child is matched by exact string equality of its ParentPath with this path.
                // Children are added in the order GetAllTypes returns them.
                if (TypeRegistry.Get(childPath)?.ParentPath == path)
                {
                    var childNode = CreateTypeNode(childPath);
                    if (childNode != null)
                    {
                        node.Children.Add(childNode);
                    }
                }
            }

            return node;
        }

        private void ExpandAll()
        {
            // Only top-level nodes change; descendants keep their own IsExpanded.
            foreach (var node in _rootTypes)
            {
                node.IsExpanded = true;
            }
        }

        private void CollapseAll()
        {
            foreach (var node in _rootTypes)
            {
                node.IsExpanded = false;
            }
        }

        private void GoToDefinition()
        {
        }

        private void Rename()
        {
        }

        private void Delete()
        {
        }

        private void ApplyFilter(string filter)
        {
            // A blank filter rebuilds the tree rather than resetting IsVisible node by node.
            if (string.IsNullOrWhiteSpace(filter))
            {
                RefreshAll();
                return;
            }

            foreach (var node in _rootTypes)
            {
                // Each root filters only its own members; Children are not visited, and type nodes
                // are never hidden.
                node.ApplyFilter(filter);
            }
        }
    }

    /// <summary>
    /// View model for a type node in the tree
    /// </summary>
    public class TypeNodeViewModel : ViewModelBase
    {
        private bool _isExpanded;
        private bool _isSelected;

        /// <summary>
        /// The type path
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// The parent path
        /// </summary>
        public string ParentPath { get; }

        /// <summary>
        /// Display name (last path component)
        /// </summary>
        public string Name => System.IO.Path.GetFileName(Path) ?? Path;

        /// <summary>
        /// The type this was inherited from
        /// </summary>
        public string? InheritedFrom { get; set; }

        /// <summary>
        /// Whether this node is expanded
        /// </summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set => Set(ref _isExpanded, value);
        }

        /// <summary>
        /// Whether this node is selected
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => Set(ref _isSelected, value);
        }

        /// <summary>
        /// Variables in this type
        /// </summary>
        public ObservableCollection<VariableNodeViewModel> Variables { get; } = new();

        /// <summary>
        /// Procs in this type
        /// </summary>
        public ObservableCollection<ProcNodeViewModel> Procs { get; } = new();

        /// <summary>
        /// Verbs in this type
        /// </summary>
        public ObservableCollection<VerbNodeViewModel> Verbs { get; } = new();

        /// <summary>
        /// Child type nodes
        /// </summary>
        public ObservableCollection<TypeNodeViewModel> Children { get; } = new();

        /// <summary>
        /// parentPath is stored as given and may be null.
        /// </summary>
        public TypeNodeViewModel(string path, string parentPath = null)
        {
            Path = path;
            ParentPath = parentPath;
        }

        public void ApplyFilter(string filter)
        {
            // Filter variables
            foreach (var variable in Variables)
            {
                // This is a case-insensitive substring match: filter "pos" matches "Position".
                variable.IsVisible = variable.Name.Contains(filter, StringComparison.OrdinalIgnoreCase);
            }

            // Filter procs
            foreach (var proc in Procs)
            {
                proc.IsVisible = proc.Name.Contains(filter, StringComparison.OrdinalIgnoreCase);
            }

            // Filter verbs
            foreach (var verb in Verbs)
            {
                verb.IsVisible = verb.Name.Contains(filter, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// View model for a variable node
    /// </summary>
    public class VariableNodeViewModel : ViewModelBase
    {
        private bool _isVisible = true;
        private bool _isConstant;
        private bool _isStatic;

        /// <summary>
        /// Variable name
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Variable type
        /// </summary>
        public string Type { get; }

        /// <summary>
        /// Whether this node is visible
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible;
            set => Set(ref _isVisible, value);
        }

        /// <summary>
        /// Whether this is a constant
        /// </summary>
        public bool IsConstant
        {
            get => _isConstant;
            set => Set(ref _isConstant, value);
        }

        /// <summary>
        /// Whether this is a static variable
        /// </summary>
        public bool IsStatic
        {
            get => _isStatic;
            set => Set(ref _isStatic, value);
        }

        public VariableNodeViewModel(string name, string type, bool isConstant)
        {
            Name = name;
            Type = type;
            IsConstant = isConstant;
        }
    }

    /// <summary>
    /// View model for a proc node
    /// </summary>
    public class ProcNodeViewModel : ViewModelBase
    {
        private bool _isVisible = true;
        private bool _isOverride;
        private bool _isVerb;

        /// <summary>
        /// Proc name
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Whether this node is visible
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible;
            set => Set(ref _isVisible, value);
        }

        /// <summary>
        /// Whether this is an override
        /// </summary>
        public bool IsOverride
        {
            get => _isOverride;
            set => Set(ref _isOverride, value);
        }

        /// <summary>
        /// Whether this is a verb
        /// </summary>
        public bool IsVerb
        {
            get => _isVerb;
            set => Set(ref _isVerb, value);
        }

        public ProcNodeViewModel(string name, ProcStmt stmt)
        {
            Name = name;
            IsOverride = stmt.IsOverride;
        }
    }

    /// <summary>
    /// View model for a verb node
    /// </summary>
    public class VerbNodeViewModel : ViewModelBase
    {
        private bool _isVisible = true;
        private string _category = string.Empty;
        private string _description = string.Empty;

        /// <summary>
        /// Verb name
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Whether this node is visible
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible;
            set => Set(ref _isVisible, value);
        }

        /// <summary>
        /// Verb category
        /// </summary>
        public string Category
        {
            get => _category;
            set => Set(ref _category, value);
        }

        /// <summary>
        /// Verb description
        /// </summary>
        public string Description
        {
            get => _description;
            set => Set(ref _description, value);
        }

        public VerbNodeViewModel(string name, ProcStmt stmt)
        {
            Name = name;
            // A missing "category" entry, or a null value, yields an empty string. Description is
            // left at its empty default.
            Category = stmt.VerbMetadata.GetValueOrDefault("category")?.ToString() ?? "";
        }
    }
}
