/*
 * Hosts a map-editing control and connects it to the panels around it: a tile palette and a type
 * tree built from TypeRegistry, a one-cell inspector, a minimap, zoom, plane and size controls,
 * and New/Open/Save commands. The window keeps the current CraftMapFile, its path and an unsaved
 * flag. The control's MapChanged event sets that flag and refreshes the title and minimap, and
 * New, a successful Open and a successful Save clear it. Inspector and Fill edits are wrapped in
 * the control's edit-command calls, while plane and resize changes write the map directly. The
 * chosen paint type lives in a field and is copied into the control, the type combo and the
 * preview image whenever it changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.Json;

namespace codelanguage
{
    /// <summary>
    /// Map editor window for visual map editing.
    /// </summary>
    public partial class MapEditorWindow : Window
    {
        /// <summary>
        /// The map being edited, always the same object as MapEditor.Map once construction
        /// finishes; New and Open replace it, and the inspector's commit closure compares against
        /// it to notice that replacement.
        /// </summary>
        private CraftMapFile? _currentDmm;
        private string? _projectPath;
        /// <summary>
        /// Path shown in the title and used by Save; the value "untitled.cpm" (or empty) makes Save
        /// ask for a file name before writing.
        /// </summary>
        private string? _filePath;
        /// <summary>
        /// Set through MapChanged and by the plane and resize commands; cleared only by New, a
        /// successful Open or a successful Save. Closing, New and Open ask before discarding while
        /// it is set.
        /// </summary>
        private bool _hasUnsavedChanges;
        /// <summary>
        /// Current paint type; every handler that changes it also pushes it into
        /// MapEditor.SelectedTileType so painting and the preview agree.
        /// </summary>
        private string _selectedTileType = "/turf";
        /// <summary>
        /// Rebuilt on each UpdateInspector call to commit the inspector's text box if it still has
        /// focus; null until a cell has been inspected, hence the null-conditional calls in Closing
        /// and Save.
        /// </summary>
        private Action? _applyInspectorEdit;

        /// <summary>
        /// Loads the given file, or creates a 64x64x1 map, then wires events and fills every panel.
        /// Any exception is appended to a crash log in the temp folder and rethrown, so the caller
        /// still sees the failure.
        /// </summary>
        public MapEditorWindow(string filePath, string? projectPath)
        {
            try
            {
            InitializeComponent();
            _filePath = filePath;
            _projectPath = projectPath;

            // Given to the control before any map is attached and before the palettes ask it for
            // icons.
            MapEditor.ProjectPath = projectPath;

            // Load .cpm file if specified
            if (File.Exists(filePath))
            {
                // On a failed load the path becomes "untitled.cpm", so a later Save prompts for a
                // name instead of writing over the file that could not be read.
                var craftMap = new CraftMapFile(filePath);
                if (craftMap.Load())
                {
                    MapEditor.Map = craftMap;
                    _currentDmm = craftMap;
                    Title = $"Map Editor - {Path.GetFileName(filePath)}";
                }
                else
                {
                    MessageBox.Show("Failed to load map file.", "Craft++", MessageBoxButton.OK, MessageBoxImage.Warning);
                    _filePath = "untitled.cpm";
                }
            }

            // Reached both when the file does not exist and when loading failed. A missing file
            // keeps filePath in _filePath, so Save writes straight to it; after a failed load
            // _filePath is "untitled.cpm" and Save prompts first.
            if (_currentDmm == null)
            {
                // Create new map
                _currentDmm = new CraftMapFile(filePath ?? "untitled.cpm") { MaxX = 64, MaxY = 64, MaxZ = 1 };
                MapEditor.Map = _currentDmm;
                Title = "Map Editor - New Map";
            }

            // Plane index is zero-based; the rest of the window turns it into a map z with
            // PlaneIndex + 1, so index 0 is z = 1.
            MapEditor.PlaneIndex = 0;
            MapEditor.ShowAllPlanes = false;
            MapEditor.SelectedTileType = _selectedTileType;
            MapEditor.SelectedDir = 2;

            MapEditor.TileClick += MapEditor_TileClick;
            MapEditor.TileMouseMove += MapEditor_TileMouseMove;
            MapEditor.MapChanged += MapEditor_MapChanged;
            // Detached again in the Closed handler, so icon changes stop reaching this window once
            // it is gone.
            CraftIconFile.FileChanged += OnIconFileChanged;
            Closed += MapEditorWindow_Closed;
            Closing += MapEditorWindow_Closing;
            KeyDown += MapEditorWindow_KeyDown;

            Focusable = true;
            // Registered with handledEventsToo set to true, so the Ctrl+wheel zoom still runs when
            // an inner element has already marked the wheel event handled.
            AddHandler(Mouse.PreviewMouseWheelEvent, new MouseWheelEventHandler(MapEditorWindow_PreviewMouseWheel), true);

            // Palettes and previews are filled only after MapEditor has its map and project path,
            // because icon lookups go through the control.
            PopulateTilePalette();
            PopulateObjectTree();
            RefreshMapPlaneCombo();
            UpdateSelectedTilePreview(_selectedTileType);
            UpdateMinimap();
            UpdateCoordinates(1, 1, 1);
            UpdateMapSizeDisplay();
            }
            catch (Exception ex)
            {
                // A failure while writing the log is swallowed so that the bare throw below
                // rethrows the constructor's own exception with its stack trace.
                try
                {
                    File.AppendAllText(
                        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "craft-crash.log"),
                        $"[{System.DateTime.Now:O}] MapEditorWindow init: {ex}\n\n");
                }
                catch { }
                throw;
            }
        }

        /// <summary>
        /// Undoes the static-style subscription made in the constructor and then removes itself
        /// from Closed.
        /// </summary>
        private void MapEditorWindow_Closed(object? sender, EventArgs e)
        {
            CraftIconFile.FileChanged -= OnIconFileChanged;
            Closed -= MapEditorWindow_Closed;
        }

        /// <summary>
        /// Any answer other than Yes cancels the close, so the window stays open with the map
        /// intact.
        /// </summary>
        private void MapEditorWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            _applyInspectorEdit?.Invoke(); // an edit still in its box counts as unsaved
            if (_hasUnsavedChanges)
            {
                var result = MessageBox.Show("This map has unsaved changes. Close without saving?", "Unsaved Map", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// The path argument is ignored: any icon file change rebuilds both palettes, the preview
        /// and the map. The work is posted to the window's dispatcher so the UI is touched on its
        /// own thread whichever thread raised the event.
        /// </summary>
        private void OnIconFileChanged(string _)
        {
            Dispatcher.InvokeAsync(() =>
            {
                // The queued work may run after the window's state has changed, so it bails out
                // when the control is not available.
                if (MapEditor == null)
                {
                    return;
                }

                PopulateTilePalette();
                PopulateObjectTree();
                UpdateSelectedTilePreview(_selectedTileType);
                MapEditor.RenderMap();
            });
        }

        /// <summary>
        /// Rebuilds only the type tree; the button palette is left as it is.
        /// </summary>
        public void RefreshPalette()
        {
            PopulateObjectTree();
        }

        /// <summary>
        /// Adds the four root categories even when no registered type lies under them, then inserts
        /// every registered type below its root. Because AddTypePathToTree creates missing parents,
        /// "/obj/Item/Sword" gets an "Item" node even if "/obj/Item" itself is not registered.
        /// </summary>
        private void PopulateObjectTree()
        {
            if (ObjectTree == null)
            {
                return;
            }

            ObjectTree.Items.Clear();

            var rootCategories = new[] { "/area", "/turf", "/obj", "/mob" };
            // A type qualifies only if it equals a root or starts with root plus "/", so "/objx"
            // is left out while "/obj/x" is kept.
            var allTypes = TypeRegistry.GetAllTypes()
                .Where(t => rootCategories.Any(root => t == root || t.StartsWith(root + "/")))
                .ToList();

            // Nodes are appended in the order of this sorted list, so siblings show up in sorted
            // order.
            var types = allTypes.OrderBy(t => t).ToList();

            foreach (var root in rootCategories)
            {
                var rootItem = CreateTypeTreeViewItem(root, isCategory: true);
                ObjectTree.Items.Add(rootItem);

                foreach (var type in types)
                {
                    if (type != root && type.StartsWith(root + "/"))
                    {
                        AddTypePathToTree(rootItem, root, type);
                    }
                }
            }
        }

        /// <summary>
        /// Both search boxes are read on every call, so whichever box raised the event, the button
        /// palette and the tree are filtered again together. An empty query matches every button
        /// because Contains("") is true; the separator and label are not buttons and stay visible.
        /// </summary>
        private void TypeSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            string query = PaletteSearchBox?.Text?.Trim() ?? string.Empty;

            if (TilePalettePanel != null)
            {
                foreach (var b in TilePalettePanel.Children.OfType<Button>())
                {
                    string val = b.Tag as string ?? string.Empty;
                    b.Visibility = val.Contains(query, StringComparison.OrdinalIgnoreCase)
                        ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            string queryTree = ObjectTreeSearchBox?.Text?.Trim() ?? string.Empty;
            if (ObjectTree != null)
            {
                foreach (var root in ObjectTree.Items.OfType<TreeViewItem>())
                {
                    ApplyTreeFilter(root, queryTree);
                }
            }
        }

        /// <summary>
        /// Children are filtered first and combined with |= rather than ||, so every child gets its
        /// visibility updated even after one match. A node stays visible when it or any descendant
        /// matches. For query "sword" on /obj → Item → Sword, Sword matches itself, Item and /obj
        /// are kept visible and expanded through childMatch; an empty query shows every node
        /// collapsed.
        /// </summary>
        private static bool ApplyTreeFilter(TreeViewItem item, string query)
        {
            bool childMatch = false;
            foreach (var child in item.Items.OfType<TreeViewItem>())
            {
                childMatch |= ApplyTreeFilter(child, query);
            }

            // CreateTypeTreeViewItem always sets Tag to the full path, so the match is on the
            // whole path: "obj/item" matches "/obj/Item/Sword", ignoring case.
            string val = item.Tag as string ?? item.Header?.ToString() ?? string.Empty;
            bool selfMatch = query.Length == 0 || val.Contains(query, StringComparison.OrdinalIgnoreCase);

            item.Visibility = selfMatch || childMatch ? Visibility.Visible : Visibility.Collapsed;

            if (query.Length == 0)
                item.IsExpanded = false;
            else if (childMatch)
                item.IsExpanded = true;

            return selfMatch || childMatch;
        }

        /// <summary>
        /// Opens a new non-modal tool window per call listing the type's DefaultVars sorted by
        /// name; an unknown type opens nothing and a type without vars opens an empty window.
        /// </summary>
        private void ShowTypeOpens(string typePath)
        {
            var def = TypeRegistry.Get(typePath);
            if (def == null) return;

            var win = new Window
            {
                Title = "Opens for " + typePath,
                Width = 300, Height = 400,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 45)),
                Foreground = Brushes.White,
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.CanResize
            };

            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var sp = new StackPanel { Margin = new Thickness(10) };

            if (def.DefaultVars.Count > 0)
            {
                foreach (var kv in def.DefaultVars.OrderBy(x => x.Key))
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                    row.Children.Add(new TextBlock { Text = kv.Key + ": ", FontWeight = FontWeights.Bold, Width = 100 });
                    row.Children.Add(new TextBlock { Text = kv.Value.ToString(), Foreground = new SolidColorBrush(Color.FromRgb(206, 145, 120)) });
                    sp.Children.Add(row);
                }
            }

            scroll.Content = sp;
            win.Content = scroll;
            win.Show();
        }

        /// <summary>
        /// Walks the path one segment at a time, reusing a child whose Tag equals the prefix built
        /// so far. For root "/turf" and "/turf/Floor/Grass", parts are Floor and Grass;
        /// "/turf/Floor" is found or made, then "/turf/Floor/Grass" under it. The match ignores
        /// case, so "/turf/floor" and "/turf/Floor" share one node, tagged with whichever path came
        /// first.
        /// </summary>
        private void AddTypePathToTree(TreeViewItem rootItem, string rootCategory, string fullTypePath)
        {
            // The caller only passes paths beginning with rootCategory plus "/", so cutting off
            // the root length leaves the rest of the path.
            var subPath = fullTypePath.Substring(rootCategory.Length).TrimStart('/');
            if (string.IsNullOrEmpty(subPath))
            {
                return;
            }

            var parts = subPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            TreeViewItem current = rootItem;
            string currentPath = rootCategory;

            foreach (var part in parts)
            {
                currentPath = currentPath + "/" + part;
                var existing = current.Items.OfType<TreeViewItem>()
                    .FirstOrDefault(item => item.Tag is string tagPath && string.Equals(tagPath, currentPath, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    current = existing;
                    continue;
                }

                var item = CreateTypeTreeViewItem(currentPath, isCategory: false);
                current.Items.Add(item);
                current = item;
            }
        }

        private TreeViewItem CreateTypeTreeViewItem(string typePath, bool isCategory = false)
        {
            // Root nodes show their full path; deeper nodes show only the last segment, so
            // "/obj/Item" is labelled "Item".
            string display = isCategory ? typePath : typePath.Substring(typePath.LastIndexOf('/') + 1);
            var item = new TreeViewItem
            {
                Header = CreateTypeTreeHeader(typePath, display),
                Foreground = isCategory ? Brushes.White : new SolidColorBrush(Color.FromRgb(156, 220, 254)),
                Tag = typePath
            };
            return item;
        }

        /// <summary>
        /// An 18-pixel icon is placed before the label only when LoadTypeIcon finds one; otherwise
        /// the header is just the text.
        /// </summary>
        private object CreateTypeTreeHeader(string typePath, string displayName)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            var icon = LoadTypeIcon(typePath);
            if (icon != null)
            {
                sp.Children.Add(new Image
                {
                    Source = icon,
                    Width = 18,
                    Height = 18,
                    Margin = new Thickness(0, 0, 4, 0),
                    Stretch = System.Windows.Media.Stretch.Uniform
                });
            }
            sp.Children.Add(new TextBlock
            {
                Text = displayName,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.White
            });
            return sp;
        }

        /// <summary>
        /// Tries the control's icon lookup with no overrides, and if that yields nothing,
        /// instantiates the type and retries with its own icon, icon_state and dir values as
        /// overrides. Any exception gives null, which callers treat as "show text only".
        /// </summary>
        private System.Windows.Media.ImageSource? LoadTypeIcon(string typePath)
        {
            if (MapEditor == null)
            {
                return null;
            }

            try
            {
                // 1. Try the type's icon without overrides first
                var icon = MapEditor.GetAtomIcon(typePath, null, out _, out _, out _);
                if (icon != null) return icon;

                // 2. Fallback to project-resolved defaults
                var tempVal = TypeRegistry.Instantiate(typePath, null, null);
                var atoms = new Dictionary<string, string>();
                var defaultIcon = tempVal.GetVar("icon")?.ToText();
                var defaultState = tempVal.GetVar("icon_state")?.ToText();
                var defaultDir = tempVal.GetVar("dir")?.ToText();

                if (!string.IsNullOrWhiteSpace(defaultIcon)) atoms["icon"] = defaultIcon;
                if (!string.IsNullOrWhiteSpace(defaultState)) atoms["icon_state"] = defaultState;
                // A dir of "2" is not passed on, so such a type is looked up with only its icon
                // and icon_state overrides.
                if (!string.IsNullOrWhiteSpace(defaultDir) && !string.Equals(defaultDir, "2", StringComparison.OrdinalIgnoreCase))
                    atoms["dir"] = defaultDir;

                if (atoms.Count > 0)
                {
                    return MapEditor.GetAtomIcon(typePath, atoms, out _, out _, out _);
                }
                // The first lookup returned null here, so this is null as well.
                return icon;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A type without an icon sets the preview Source to null, blanking it rather than keeping
        /// the old image.
        /// </summary>
        private void UpdateSelectedTilePreview(string typePath)
        {
            if (SelectedTilePreview == null || MapEditor == null) return;
            SelectedTilePreview.Source = LoadTypeIcon(typePath);
        }

        /// <summary>
        /// Returns plain text when no icon is found, otherwise a 16-pixel icon followed by the full
        /// type path.
        /// </summary>
        private UIElement CreateTypeButtonContent(string typePath)
        {
            var icon = LoadTypeIcon(typePath);
            if (icon == null)
            {
                return new TextBlock { Text = typePath, VerticalAlignment = VerticalAlignment.Center };
            }

            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new Image
            {
                Source = icon,
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 4, 0),
                Stretch = System.Windows.Media.Stretch.Uniform
            });
            sp.Children.Add(new TextBlock { Text = typePath, VerticalAlignment = VerticalAlignment.Center });
            return sp;
        }

        /// <summary>
        /// Copies the chosen node's path into the field, the control, the combo and the info line.
        /// The context menu is built anew and attached only to the selected node, so "Show Opens"
        /// appears on a node only after it has been selected.
        /// </summary>
        private void ObjectTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is TreeViewItem selected && selected.Tag is string typePath)
            {
                _selectedTileType = typePath;
                MapEditor.SelectedTileType = typePath;

                if (MapTileTypeCombo != null)
                {
                    MapTileTypeCombo.Text = typePath;
                }
                if (ActiveTileInfoText != null)
                {
                    ActiveTileInfoText.Text = "Selected: " + typePath;
                }
                UpdateSelectedTilePreview(typePath);

                // Add context menu
                var ctx = new ContextMenu();
                var showOpens = new MenuItem { Header = "Show Opens" };
                showOpens.Click += (_, __) => ShowTypeOpens(typePath);
                ctx.Items.Add(showOpens);
                selected.ContextMenu = ctx;
            }
        }

        /// <summary>
        /// The slider value is the zoom factor itself; the label shows it as a percentage, so 1.25
        /// reads "125%".
        /// </summary>
        private void MapZoom_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (MapEditor != null)
            {
                MapEditor.Zoom = e.NewValue;
                MapEditor.RenderMap();
            }

            if (MapZoomText != null)
            {
                MapZoomText.Text = $"{Math.Round(e.NewValue * 100):0}%";
            }
        }

        /// <summary>
        /// Each wheel notch moves the slider by 0.1 whatever the delta size, clamped to the
        /// slider's range, and the slider's change event then applies the zoom. Marking the event
        /// handled stops the same notch from also scrolling. Nothing happens while a TextBox has
        /// keyboard focus.
        /// </summary>
        private void MapEditorWindow_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (Keyboard.FocusedElement is TextBox)
                    return;

                double delta = e.Delta > 0 ? 0.1 : -0.1;
                double newVal = Math.Clamp(MapZoomSlider.Value + delta, MapZoomSlider.Minimum, MapZoomSlider.Maximum);
                MapZoomSlider.Value = newVal;
                e.Handled = true;
            }
        }

        private void MapGrid_Changed(object sender, RoutedEventArgs e)
        {
            if (MapEditor != null)
            {
                // An unset checkbox state counts as off.
                MapEditor.ShowGrid = MapGridChk?.IsChecked ?? false;
                MapEditor.RenderMap();
            }
        }

        /// <summary>
        /// Clears and rebuilds the inspector for one cell: a title, an editable text box with the
        /// raw cell value, and for a non-empty value a section per atom listing resolved icon data,
        /// class defaults and overrides.
        /// </summary>
        private void UpdateInspector(int x, int y, int z)
        {
            if (InspectorPanel == null || _currentDmm == null) return;
            InspectorPanel.Children.Clear();

            // Title
            var title = new TextBlock
            {
                Text = $"Cell ({x}, {y}, {z})",
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 8)
            };
            InspectorPanel.Children.Add(title);

            var key = (x, y, z);
            // A cell with no entry is shown and compared as "0", the same value Fill uses for
            // missing cells.
            string val = _currentDmm.Tiles.TryGetValue(key, out var v) ? v : "0";

            var typeBox = new TextBox
            {
                Text = val,
                Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                Foreground = Brushes.White,
                BorderBrush = Brushes.Gray,
                Margin = new Thickness(0, 0, 0, 8)
            };

            // Captured so that a commit after New or Open, which replace _currentDmm, is ignored
            // instead of writing this cell into the new map.
            var map = _currentDmm;
            // Writes only when the text differs ordinally from the cell's current value. The old
            // value is recorded before the new one is set, inside one edit command, and
            // EndEditCommand runs in finally so the command is closed even if the write throws.
            // NotifyMapChanged then raises MapChanged, which sets the unsaved flag.
            void Apply()
            {
                if (map != _currentDmm) return;
                string oldVal = _currentDmm.Tiles.TryGetValue(key, out var currentVal) ? currentVal : "0";
                if (!string.Equals(oldVal, typeBox.Text, StringComparison.Ordinal))
                {
                    MapEditor.BeginEditCommand();
                    try
                    {
                        MapEditor.RecordEdit(key, oldVal, typeBox.Text);
                        MapEditor.SetTileValue(key, typeBox.Text);
                    }
                    finally
                    {
                        MapEditor.EndEditCommand();
                    }
                    MapEditor.RenderMap();
                    MapEditor.NotifyMapChanged();
                }
            }
            typeBox.LostFocus += (s, ev) => Apply();
            // Each call replaces this delegate, so only the most recently built box can be
            // committed from Save or Closing.
            _applyInspectorEdit = () => { if (typeBox.IsFocused) Apply(); }; // Save runs while the box keeps focus

            var tileLabel = new TextBlock
            {
                Text = "Tile Type / Definition:",
                Foreground = Brushes.Gray,
                FontSize = 11
            };
            InspectorPanel.Children.Add(tileLabel);
            InspectorPanel.Children.Add(typeBox);

            // Parse and show atoms
            if (val != "0" && !string.IsNullOrEmpty(val))
            {
                // The parser's tuples are renamed to Type and Overrides for the loop below.
                var atoms = MapEditorControl.ParseTileAtoms(val).Select(a => (Type: a.typePath, Overrides: a.vars));
                foreach (var atom in atoms)
                {
                    var header = new TextBlock
                    {
                        Text = atom.Type,
                        Foreground = new SolidColorBrush(Color.FromRgb(78, 201, 176)),
                        FontWeight = FontWeights.Bold,
                        Margin = new Thickness(0, 8, 0, 2)
                    };
                    InspectorPanel.Children.Add(header);

                    // Show resolved DMI metadata first
                    MapEditor.GetAtomIcon(atom.Type, atom.Overrides, out var resIcon, out var resState, out var resFile);
                    if (!string.IsNullOrEmpty(resIcon)) AddInspectorProp("icon", resIcon);
                    if (!string.IsNullOrEmpty(resState)) AddInspectorProp("icon_state", resState);
                    if (!string.IsNullOrEmpty(resFile)) AddInspectorProp("resolved_icon_file", resFile);

                    // First show class defaults
                    var def = TypeRegistry.Get(atom.Type);
                    if (def != null)
                    {
                        foreach (var (dk, dv) in def.DefaultVars)
                        {
                            if (dk != "icon" && dk != "icon_state")
                                AddInspectorProp(dk, dv.ToString());
                        }
                    }

                    // Then show overrides
                    foreach (var ov in atom.Overrides)
                    {
                        if (ov.Key == "icon" || ov.Key == "icon_state") continue;
                        AddInspectorProp(ov.Key, ov.Value, true);
                    }
                }
            }
        }

        /// <summary>
        /// Appends one label/value row to the inspector; overridden values get a marker and a
        /// different colour.
        /// </summary>
        private void AddInspectorProp(string key, string value, bool overridden = false)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 2, 0, 2) };
            row.Children.Add(new TextBlock { Text = key + ": ", Foreground = Brushes.LightGray, Width = 80 });
            row.Children.Add(new TextBlock
            {
                Text = value + (overridden ? "  (override)" : ""),
                Foreground = overridden ? new SolidColorBrush(Color.FromRgb(220, 220, 170)) : new SolidColorBrush(Color.FromRgb(206, 145, 120))
            });
            InspectorPanel.Children.Add(row);
        }

        private void UpdateCoordinates(int x, int y, int z)
        {
            CoordText.Text = $"Coords: X={x}, Y={y}, Z={z}";
        }

        private void UpdateMapSizeDisplay()
        {
            if (_currentDmm != null)
            {
                MapSizeText.Text = $"Size: {_currentDmm.MaxX} x {_currentDmm.MaxY} x {_currentDmm.MaxZ}";
            }
        }

        /// <summary>
        /// Runs after the control has handled a click and reads the cell from its SelectedTile.
        /// With the Select tool the first atom of the cell becomes the paint type, so a cell
        /// "/turf/Floor,/obj/Item" selects "/turf/Floor"; an empty cell leaves the paint type
        /// unchanged. Any other tool only refreshes the minimap.
        /// </summary>
        private void MapEditor_TileClick(object sender, MouseButtonEventArgs e)
        {
            if (MapEditor.SelectedTile != null)
            {
                int x = MapEditor.SelectedTile.X;
                int y = MapEditor.SelectedTile.Y;
                int z = MapEditor.SelectedTile.Z;

                UpdateCoordinates(x, y, z);
                UpdateInspector(x, y, z);

                // Sync palette/type selection if a tile is selected with the Select tool
                if (MapEditor.PaintMode == PaintMode.Select)
                {
                    var key = (x, y, z);
                    if (_currentDmm.Tiles.TryGetValue(key, out var val))
                    {
                        // Extract just the first atom of the ','-separated stack
                        _selectedTileType = MapEditorControl.SplitAtoms(val).FirstOrDefault() ?? val;
                        if (MapTileTypeCombo != null) MapTileTypeCombo.Text = _selectedTileType;
                        MapEditor.SelectedTileType = _selectedTileType;
                        if (ActiveTileInfoText != null) ActiveTileInfoText.Text = "Selected: " + _selectedTileType;
                    }
                }
                else
                {
                    // Update minimap after any paint/fill/erase action on click
                    UpdateMinimap();
                }
            }
        }

        private void MapEditor_TileMouseMove(object sender, MouseEventArgs e)
        {
            if (MapEditor.SelectedTile != null)
            {
                UpdateCoordinates(MapEditor.SelectedTile.X, MapEditor.SelectedTile.Y, MapEditor.SelectedTile.Z);
            }
        }

        /// <summary>
        /// Central point for changes made through the control: the flag turns on, the title gains a
        /// star and the minimap is redrawn.
        /// </summary>
        private void MapEditor_MapChanged(object? sender, EventArgs e)
        {
            _hasUnsavedChanges = true;
            UpdateMapTitle();
            UpdateMinimap();
        }

        private void UpdateMapTitle()
        {
            // Path.GetFileName gives only the last part, so an unsaved "maps/a.cpm" shows "Map
            // Editor - a.cpm *".
            Title = $"Map Editor - {Path.GetFileName(_filePath)}" + (_hasUnsavedChanges ? " *" : string.Empty);
        }

        /// <summary>
        /// Before layout the canvas reports zero size, so a 150x60 area is drawn instead;
        /// OnContentRendered redraws once real sizes exist.
        /// </summary>
        private void UpdateMinimap()
        {
            if (MapEditor?.Map == null || MinimapCanvas == null)
            {
                return;
            }
            double w = MinimapCanvas.ActualWidth;
            double h = MinimapCanvas.ActualHeight;
            if (w <= 0) w = 150;
            if (h <= 0) h = 60;
            MapEditor.RenderMinimap(MinimapCanvas, w, h);
        }

        /// <summary>
        /// Maps a click on the minimap to a tile and centres the main view on it. With width 150
        /// and MaxX 64, a click at X 75 gives 75/150*64 = 32, plus one, so x = 33. y is counted
        /// from the bottom: with height 60 and MaxY 64, a click at Y 0 gives 64 (top row) and one
        /// near 59.9 gives 64 - 63 = 1. The inspector is not refreshed here.
        /// </summary>
        private void MinimapCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var map = MapEditor?.Map;
            if (map == null || map.MaxX <= 0 || map.MaxY <= 0) return;

            double w = MinimapCanvas.ActualWidth;
            double h = MinimapCanvas.ActualHeight;
            if (w <= 0 || h <= 0) return;

            Point pos = e.GetPosition(MinimapCanvas);
            int x = Math.Clamp((int)(pos.X / w * map.MaxX) + 1, 1, map.MaxX);
            int y = Math.Clamp(map.MaxY - (int)(pos.Y / h * map.MaxY), 1, map.MaxY); // the top row is y = MaxY
            // The minimap works on the plane currently shown, whose z is PlaneIndex + 1.
            int z = MapEditor.PlaneIndex + 1;

            MapEditor.SelectedTile = new MapTileViewModel { X = x, Y = y, Z = z };
            UpdateCoordinates(x, y, z);

            double tileSize = MapEditor.TileSize * MapEditor.Zoom;
            // Scrolls so the tile's centre sits in the middle of the viewport; rows are laid out
            // from the top, so row offset is MaxY - y. Offsets below zero are clamped to 0 for
            // tiles near the edges.
            MapScrollViewer?.ScrollToHorizontalOffset(Math.Max(0, (x - 0.5) * tileSize - MapScrollViewer.ViewportWidth / 2));
            MapScrollViewer?.ScrollToVerticalOffset(Math.Max(0, (map.MaxY - y + 0.5) * tileSize - MapScrollViewer.ViewportHeight / 2));
            e.Handled = true;
        }

        /// <summary>
        /// After confirmation, clears the control's history, attaches a fresh 64x64x1 untitled map
        /// and resets plane, all-planes view and panels. A pending inspector closure stays but
        /// ignores the new map because of its map check.
        /// </summary>
        private void MapNew_Click(object sender, RoutedEventArgs e)
        {
            if (_hasUnsavedChanges)
            {
                var result = MessageBox.Show("Discard the current map changes?", "Unsaved Map", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            _currentDmm = new CraftMapFile("untitled.cpm") { MaxX = 64, MaxY = 64, MaxZ = 1 };
            _filePath = "untitled.cpm";
            _hasUnsavedChanges = false;
            MapEditor.ResetHistory();
            MapEditor.Map = _currentDmm;

            MapEditor.PlaneIndex = 0;
            MapEditor.ShowAllPlanes = false;
            MapAllPlanesChk.IsChecked = false;
            MapEditor.RenderMap();

            RefreshMapPlaneCombo();
            UpdateMinimap();
            UpdateMapSizeDisplay();
            UpdateMapTitle();
        }

        /// <summary>
        /// Asks for the file before asking to discard changes, so cancelling the file dialog never
        /// prompts. A failed load leaves the current map, path and flag as they were. Unlike New,
        /// the all-planes setting is kept.
        /// </summary>
        private void MapOpen_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Open Map (.dmm/.cpm)",
                Filter = "Map Files (*.dmm;*.cpm;*.cmap)|*.dmm;*.cpm;*.cmap|All Files (*.*)|*.*"
            };

            if (dlg.ShowDialog() == true)
            {
                if (_hasUnsavedChanges)
                {
                    var dialogResult = MessageBox.Show("Discard the current map changes?", "Unsaved Map", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (dialogResult != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }

                var craftMap = new CraftMapFile(dlg.FileName);
                if (craftMap.Load())
                {
                    MapEditor.ResetHistory();
                    _filePath = dlg.FileName;
                    _hasUnsavedChanges = false;
                    _currentDmm = craftMap;
                    MapEditor.Map = craftMap;
                    MapEditor.PlaneIndex = 0;
                    MapEditor.RenderMap();

                    RefreshMapPlaneCombo();
                    UpdateMinimap();
                    UpdateMapSizeDisplay();
                    UpdateMapTitle();
                }
                else
                {
                    MessageBox.Show("Failed to load map file.", "Craft++", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// The inspector's pending edit is committed first so it is part of what is written. A map
        /// with no real path asks for one; cancelling returns without writing, and the chosen path
        /// goes to both the window and the map. Only a successful write clears the unsaved flag.
        /// </summary>
        private void MapSave_Click(object sender, RoutedEventArgs e)
        {
            if (_currentDmm == null) return;
            _applyInspectorEdit?.Invoke();

            if (string.IsNullOrEmpty(_filePath) || _filePath == "untitled.cpm")
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Save Map (.cpm)",
                    Filter = "Craft++ Map (*.cpm)|*.cpm|All Files (*.*)|*.*",
                    FileName = Path.GetFileName(_filePath)
                };

                if (dlg.ShowDialog() == true)
                {
                    _filePath = dlg.FileName;
                    _currentDmm.Path = dlg.FileName;
                }
                else return;
            }

            if (_currentDmm.Save())
            {
                _hasUnsavedChanges = false;
                UpdateMapTitle();
                MessageBox.Show("Map saved successfully.", "Craft++", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("Failed to save map file.", "Craft++", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Makes the four tool buttons act as one exclusive group by reference comparison with
        /// sender. A sender that is none of them unchecks all four and leaves PaintMode unchanged.
        /// The keyboard shortcuts reuse this by passing the tool button as sender.
        /// </summary>
        private void MapTool_Click(object sender, RoutedEventArgs e)
        {
            if (MapSelectTool == null || MapPaintTool == null || MapFillTool == null || MapEraseTool == null || MapEditor == null)
                return;

            MapSelectTool.IsChecked = sender == MapSelectTool;
            MapPaintTool.IsChecked = sender == MapPaintTool;
            MapFillTool.IsChecked = sender == MapFillTool;
            MapEraseTool.IsChecked = sender == MapEraseTool;

            if (sender == MapSelectTool) MapEditor.PaintMode = PaintMode.Select;
            else if (sender == MapPaintTool) MapEditor.PaintMode = PaintMode.Paint;
            else if (sender == MapFillTool) MapEditor.PaintMode = PaintMode.Fill;
            else if (sender == MapEraseTool) MapEditor.PaintMode = PaintMode.Erase;
        }

        private void MapSelect_Click(object sender, RoutedEventArgs e)
        {
            MapTool_Click(MapSelectTool, e);
        }

        private void MapUndo_Click(object sender, RoutedEventArgs e)
        {
            MapEditor?.Undo();
        }

        private void MapRedo_Click(object sender, RoutedEventArgs e)
        {
            MapEditor?.Redo();
        }

        /// <summary>
        /// Prefers a selected string item and falls back to typed text; when neither is present the
        /// paint type is left unchanged.
        /// </summary>
        private void MapTileType_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (MapTileTypeCombo?.SelectedItem is string val)
            {
                _selectedTileType = val;
                if (MapEditor != null) MapEditor.SelectedTileType = val;
                UpdateSelectedTilePreview(val);
            }
            else if (MapTileTypeCombo != null && !string.IsNullOrEmpty(MapTileTypeCombo.Text))
            {
                _selectedTileType = MapTileTypeCombo.Text;
                if (MapEditor != null) MapEditor.SelectedTileType = _selectedTileType;
                UpdateSelectedTilePreview(_selectedTileType);
            }
        }

        /// <summary>
        /// Adds a plane on top and switches to it: MaxZ 1 becomes 2 and PlaneIndex becomes 1, shown
        /// as "Z-2". The change goes through no edit command, so it is not part of the undo
        /// history.
        /// </summary>
        private void MapAddZ_Click(object sender, RoutedEventArgs e)
        {
            if (_currentDmm == null) return;
            _currentDmm.MaxZ++;
            _hasUnsavedChanges = true;
            MapEditor.PlaneIndex = _currentDmm.MaxZ - 1;
            MapEditor.RenderMap();

            RefreshMapPlaneCombo();
            UpdateMapSizeDisplay();
            UpdateMapTitle();
            MapEditor.NotifyMapChanged();
        }

        /// <summary>
        /// Removes only the topmost plane and always keeps at least one. Its tiles are deleted from
        /// Tiles, which is not recorded through RecordEdit.
        /// </summary>
        private void MapRemoveZ_Click(object sender, RoutedEventArgs e)
        {
            if (_currentDmm == null || _currentDmm.MaxZ <= 1) return;

            // Remove tiles in the top Z plane
            int zToRemove = _currentDmm.MaxZ;
            // Keys are copied to a list first because the dictionary cannot be changed while it is
            // being enumerated.
            var keysToRemove = _currentDmm.Tiles.Keys.Where(k => k.Item3 == zToRemove).ToList();
            foreach (var k in keysToRemove)
            {
                _currentDmm.Tiles.Remove(k);
            }

            _currentDmm.MaxZ--;
            _hasUnsavedChanges = true;

            // Moves the view down when it was on the removed plane: MaxZ 3 with PlaneIndex 2
            // becomes MaxZ 2 with PlaneIndex 1.
            if (MapEditor.PlaneIndex >= _currentDmm.MaxZ)
            {
                MapEditor.PlaneIndex = _currentDmm.MaxZ - 1;
            }

            MapEditor.RenderMap();
            RefreshMapPlaneCombo();
            UpdateMapSizeDisplay();
            UpdateMapTitle();
            MapEditor.NotifyMapChanged();
        }

        private void MapPlane_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the combo in RefreshMapPlaneCombo leaves no selection (index -1), which
            // this check ignores.
            if (MapPlaneCombo?.SelectedIndex >= 0)
            {
                MapEditor.PlaneIndex = MapPlaneCombo.SelectedIndex;
                MapEditor.RenderMap();
            }
        }

        /// <summary>
        /// The menu item only flips the checkbox; the checkbox's own event then comes back here and
        /// applies ShowAllPlanes, so the map is rendered once per toggle.
        /// </summary>
        private void MapAllPlanes_Changed(object sender, RoutedEventArgs e)
        {
            if (MapAllPlanesChk != null && MapEditor != null)
            {
                if (sender is MenuItem)
                {
                    MapAllPlanesChk.IsChecked = MapAllPlanesChk.IsChecked != true; // its Checked/Unchecked comes back here
                    return;
                }
                MapEditor.ShowAllPlanes = MapAllPlanesChk.IsChecked ?? false;
                MapEditor.RenderMap();
            }
        }

        /// <summary>
        /// Reads the number between the last pair of parentheses in the chosen item's text, so an
        /// item "Label (4)" sets direction 4. Text without a parenthesised integer leaves the
        /// direction unchanged.
        /// </summary>
        private void MapDir_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (MapEditor == null) return;
            if (MapDirCombo?.SelectedItem is ComboBoxItem item)
            {
                string content = item.Content?.ToString() ?? string.Empty;
                int start = content.LastIndexOf('(');
                int end = content.LastIndexOf(')');
                if (start >= 0 && end > start && int.TryParse(content.Substring(start + 1, end - start - 1), out int dir))
                {
                    MapEditor.SelectedDir = dir;
                    UpdateSelectedTilePreview(_selectedTileType);
                }
            }
        }

        /// <summary>
        /// Applies typed text on each key release; unlike the selection handler it trims spaces and
        /// ignores blank text.
        /// </summary>
        private void MapTileType_KeyUp(object sender, KeyEventArgs e)
        {
            if (MapTileTypeCombo == null || string.IsNullOrWhiteSpace(MapTileTypeCombo.Text)) return;
            _selectedTileType = MapTileTypeCombo.Text.Trim();
            if (MapEditor != null) MapEditor.SelectedTileType = _selectedTileType;
            UpdateSelectedTilePreview(_selectedTileType);
        }

        /// <summary>
        /// Fit the whole level in the viewport.
        /// </summary>
        private void MapFit_Click(object sender, RoutedEventArgs e)
        {
            FitMapToViewport();
        }

        // Zoom the map so the whole level fits the viewport, then jump home.
        private void FitMapToViewport()
        {
            // The zoom is the smaller of the two ratios, so the whole map fits both ways: viewport
            // 800x600, map 64x64 and TileSize 32 give 800/2048 ≈ 0.39 and 600/2048 ≈ 0.29, so
            // 0.29, then clamped to the slider range. The slider's change event applies it.
            // Nothing happens before layout, while the viewport is zero or not finite.
            var map = MapEditor?.Map;
            if (map == null || map.MaxX <= 0 || map.MaxY <= 0 || MapScrollViewer == null)
            {
                return;
            }

            double viewW = MapScrollViewer.ViewportWidth;
            double viewH = MapScrollViewer.ViewportHeight;
            if (!double.IsFinite(viewW) || !double.IsFinite(viewH) || viewW <= 0 || viewH <= 0)
            {
                return;
            }

            double fit = Math.Min(viewW / (map.MaxX * MapEditor.TileSize),
                viewH / (map.MaxY * MapEditor.TileSize));

            MapZoomSlider.Value = Math.Clamp(fit, MapZoomSlider.Minimum, MapZoomSlider.Maximum);
            MapScrollViewer.ScrollToHome();
        }

        /// <summary>
        /// Adds the current type to every cell of the shown plane, combining it with what is
        /// already there through ComposeTileWithAtom. The type is taken from the combo text into
        /// the field, while the control's SelectedTileType is left as it was.
        /// </summary>
        private void MapFill_Click(object sender, RoutedEventArgs e)
        {
            if (_currentDmm == null) return;
            int z = MapEditor.PlaneIndex + 1;
            _selectedTileType = MapTileTypeCombo.Text;
            string atomDef = MapEditorControl.BuildPaintAtomDefinition(_selectedTileType, MapEditor.SelectedDir);

            // Every cell is recorded, changed or not, inside one edit command, so a 64x64 plane
            // yields 4096 records grouped together; finally closes the command even if a write
            // throws.
            MapEditor.BeginEditCommand();
            try
            {
                for (int y = 1; y <= _currentDmm.MaxY; y++)
                {
                    for (int x = 1; x <= _currentDmm.MaxX; x++)
                    {
                        var key = (x, y, z);
                        string old = _currentDmm.Tiles.TryGetValue(key, out var v) ? v : "0";
                        string composed = MapEditorControl.ComposeTileWithAtom(old, atomDef);
                        MapEditor.RecordEdit(key, old, composed);
                        MapEditor.SetTileValue(key, composed);
                    }
                }
            }
            finally
            {
                MapEditor.EndEditCommand();
            }

            MapEditor.RenderMap();
            UpdateMinimap();
            MapEditor.NotifyMapChanged();
        }

        /// <summary>
        /// Shows a modal dialog owned by this window. The button accepts only two positive integers
        /// and otherwise leaves the dialog open; closing it any other way changes nothing.
        /// Shrinking drops tiles beyond the new width or height on every plane, growing adds empty
        /// cells, and the new Tiles dictionary replaces the old one outside the undo history.
        /// </summary>
        private void MapResize_Click(object sender, RoutedEventArgs e)
        {
            if (_currentDmm == null) return;

            // Show resize dialog
            var dlg = new Window
            {
                Title = "Resize Map",
                Width = 280,
                Height = 180,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 45)),
                Foreground = Brushes.White,
                Owner = this
            };

            var dlgStack = new StackPanel { Margin = new Thickness(16) };
            dlgStack.Children.Add(new TextBlock { Text = "New width:", Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 4) });
            var dlgWBox = new TextBox { Text = _currentDmm.MaxX.ToString(), Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)), Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 8) };
            dlgStack.Children.Add(dlgWBox);
            dlgStack.Children.Add(new TextBlock { Text = "New height:", Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 4) });
            var dlgHBox = new TextBox { Text = _currentDmm.MaxY.ToString(), Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)), Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 12) };
            dlgStack.Children.Add(dlgHBox);
            var dlgBtn = new Button { Content = "Resize", Width = 80, HorizontalAlignment = HorizontalAlignment.Right };
            dlgStack.Children.Add(dlgBtn);
            dlg.Content = dlgStack;

            int? newW = null, newH = null;
            dlgBtn.Click += (s, ev) =>
            {
                if (int.TryParse(dlgWBox.Text, out int w) && int.TryParse(dlgHBox.Text, out int h) && w > 0 && h > 0)
                {
                    newW = w; newH = h;
                    dlg.DialogResult = true;
                }
            };

            if (dlg.ShowDialog() == true && newW.HasValue && newH.HasValue)
            {
                var newTiles = new Dictionary<(int, int, int), string>();
                foreach (var kv in _currentDmm.Tiles)
                {
                    // Going from 64x64 to 32x48 drops (40,10,1) because x > 32, and keeps
                    // (10,40,1).
                    if (kv.Key.Item1 <= newW.Value && kv.Key.Item2 <= newH.Value)
                        newTiles[kv.Key] = kv.Value;
                }
                _currentDmm.Tiles = newTiles;
                _currentDmm.MaxX = newW.Value;
                _currentDmm.MaxY = newH.Value;
                _hasUnsavedChanges = true;
                MapEditor.RenderMap();
                UpdateMinimap();
                UpdateMapSizeDisplay();
                UpdateMapTitle();
                MapEditor.NotifyMapChanged();
            }
        }

        /// <summary>
        /// Lists one entry per plane, "Z-1" to "Z-MaxZ", and selects the shown plane, clamped to
        /// the last entry; setting SelectedIndex triggers MapPlane_Changed, which renders again.
        /// </summary>
        private void RefreshMapPlaneCombo()
        {
            if (MapPlaneCombo == null || _currentDmm == null) return;
            MapPlaneCombo.Items.Clear();
            for (int z = 1; z <= _currentDmm.MaxZ; z++)
                MapPlaneCombo.Items.Add($"Z-{z}");
            if (MapPlaneCombo.Items.Count > 0)
                MapPlaneCombo.SelectedIndex = Math.Min(MapEditor.PlaneIndex, MapPlaneCombo.Items.Count - 1);
        }

        /// <summary>
        /// Lists a fixed shortlist of types first (only those the registry knows), then appends the
        /// full project list, so a type in both lists gets two buttons. Each button captures its
        /// own type and only changes the paint type, not the tool.
        /// </summary>
        private void PopulateTilePalette()
        {
            if (TilePalettePanel == null) return;
            TilePalettePanel.Children.Clear();

            var commonTypes = new[] { "/turf", "/turf/Floor", "/turf/Wall", "/turf/SimulatedFloor", "/area", "/obj", "/obj/Item", "/mob", "/mob/Player" };
            foreach (var type in commonTypes.Where(t => TypeRegistry.Get(t) != null)) // a map holding a type the code lacks does not build
            {
                var btn = new Button
                {
                    Content = CreateTypeButtonContent(type),
                    Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                    Foreground = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
                    Margin = new Thickness(4, 2, 4, 2),
                    Padding = new Thickness(6, 3, 6, 3),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Tag = type
                };
                btn.Click += (s, e) => {
                    _selectedTileType = type;
                    MapEditor.SelectedTileType = type;
                    if (MapTileTypeCombo != null)
                    {
                        MapTileTypeCombo.Text = type;
                    }
                    UpdateSelectedTilePreview(type);
                };
                TilePalettePanel.Children.Add(btn);
            }

            PopulateProjectTypePalette();
        }

        /// <summary>
        /// Matches roots with StartsWith and no trailing slash, so "/objx" would appear here
        /// although the type tree leaves it out. When the registry has no matching type, no
        /// separator or heading is added.
        /// </summary>
        private void PopulateProjectTypePalette()
        {
            if (TilePalettePanel == null || MapEditor == null) return;

            var allTypes = TypeRegistry.GetAllTypes()
                .Where(t => t.StartsWith("/turf") || t.StartsWith("/area") || t.StartsWith("/obj") || t.StartsWith("/mob"))
                .ToList();

            if (allTypes.Count == 0)
            {
                return;
            }

            var separator = new Separator
            {
                Margin = new Thickness(4, 8, 4, 4)
            };
            TilePalettePanel.Children.Add(separator);

            var projectLabel = new TextBlock
            {
                Text = "Project Types",
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(8, 4, 8, 2)
            };
            TilePalettePanel.Children.Add(projectLabel);

            foreach (var type in allTypes.OrderBy(t => t))
            {
                if (TypeRegistry.Get(type) == null)
                {
                    continue;
                }

                var btn = new Button
                {
                    Content = CreateTypeButtonContent(type),
                    Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                    Foreground = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
                    Margin = new Thickness(4, 2, 4, 2),
                    Padding = new Thickness(6, 3, 6, 3),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Tag = type
                };
                btn.Click += (s, e) => {
                    _selectedTileType = type;
                    MapEditor.SelectedTileType = type;
                    if (MapTileTypeCombo != null)
                    {
                        MapTileTypeCombo.Text = type;
                    }
                    UpdateSelectedTilePreview(type);
                };
                TilePalettePanel.Children.Add(btn);
            }
        }

        /// <summary>
        /// First point where the canvas has its real size, so the minimap drawn at fallback size
        /// during construction is redrawn.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            UpdateMinimap();
        }

        /// <summary>
        /// Shortcuts are skipped while a TextBox or ComboBox has focus, so letters and arrows typed
        /// there are not taken as commands. Ctrl keys other than Z, Y, C, X and V fall through
        /// unhandled, and V pastes only when a tile is selected. Without Ctrl, arrows move the
        /// selection, Escape deselects, and the remaining keys zoom, fit or pick a tool.
        /// </summary>
        private void MapEditorWindow_KeyDown(object? sender, KeyEventArgs e)
        {
            if (MapEditor == null) return;
            var focused = Keyboard.FocusedElement;
            if (focused is TextBox || focused is ComboBox) return;

            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                switch (e.Key)
                {
                    case Key.Z:
                        MapEditor.Undo();
                        e.Handled = true;
                        return;
                    case Key.Y:
                        MapEditor.Redo();
                        e.Handled = true;
                        return;
                    case Key.C:
                        MapEditor.CopySelection();
                        e.Handled = true;
                        return;
                    case Key.X:
                        MapEditor.CutSelection();
                        e.Handled = true;
                        return;
                    case Key.V:
                        if (MapEditor.SelectedTile != null)
                        {
                            MapEditor.PasteClipboard(MapEditor.SelectedTile.X, MapEditor.SelectedTile.Y);
                            e.Handled = true;
                        }
                        return;
                }
            }
            else
            {
                var moved = e.Key switch
                {
                    Key.Left => (-1, 0),
                    Key.Right => (1, 0),
                    Key.Up => (0, 1),
                    Key.Down => (0, -1),
                    _ => (0, 0)
                };

                if (moved != (0, 0))
                {
                    NavigateSelectedTile(moved.Item1, moved.Item2);
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.Escape)
                {
                    MapEditor.Deselect();
                    e.Handled = true;
                    return;
                }

                switch (e.Key)
                {
                    case Key.OemPlus:
                    case Key.Add:
                        // Zoom keys step by 0.1 within the slider range; the slider's change event
                        // applies the zoom.
                        MapZoomSlider.Value = Math.Min(MapZoomSlider.Maximum, MapZoomSlider.Value + 0.1);
                        e.Handled = true;
                        return;
                    case Key.OemMinus:
                    case Key.Subtract:
                        MapZoomSlider.Value = Math.Max(MapZoomSlider.Minimum, MapZoomSlider.Value - 0.1);
                        e.Handled = true;
                        return;
                    case Key.D0:
                    case Key.NumPad0:
                        MapZoomSlider.Value = 1.0;
                        e.Handled = true;
                        return;
                    case Key.Home:
                        FitMapToViewport();
                        e.Handled = true;
                        return;
                    case Key.S:
                        MapTool_Click(MapSelectTool, new RoutedEventArgs());
                        e.Handled = true;
                        return;
                    case Key.P:
                        MapTool_Click(MapPaintTool, new RoutedEventArgs());
                        e.Handled = true;
                        return;
                    case Key.F:
                        MapTool_Click(MapFillTool, new RoutedEventArgs());
                        e.Handled = true;
                        return;
                    case Key.E:
                        MapTool_Click(MapEraseTool, new RoutedEventArgs());
                        e.Handled = true;
                        return;
                }
            }
        }

        /// <summary>
        /// Moves the selection by one tile, starting from (1,1) on the shown plane when nothing is
        /// selected, and clamps to the map edges: at x = 64 on a 64-wide map, Right stays at 64.
        /// Unlike a minimap click it also renders and refreshes the inspector, then centres the
        /// view with the same formula the minimap uses.
        /// </summary>
        private void NavigateSelectedTile(int dx, int dy)
        {
            var map = MapEditor?.Map;
            if (map == null || map.MaxX <= 0 || map.MaxY <= 0) return;

            var current = MapEditor.SelectedTile;
            int z = current?.Z ?? (MapEditor.PlaneIndex + 1);
            int x = Math.Clamp((current?.X ?? 1) + dx, 1, map.MaxX);
            int y = Math.Clamp((current?.Y ?? 1) + dy, 1, map.MaxY);

            MapEditor.SelectedTile = new MapTileViewModel { X = x, Y = y, Z = z };
            MapEditor.RenderMap();
            UpdateCoordinates(x, y, z);
            UpdateInspector(x, y, z);

            if (MapScrollViewer != null)
            {
                double tileSize = MapEditor.TileSize * MapEditor.Zoom;
                double targetX = (x - 0.5) * tileSize - MapScrollViewer.ViewportWidth / 2.0;
                double targetY = (map.MaxY - y + 0.5) * tileSize - MapScrollViewer.ViewportHeight / 2.0;
                MapScrollViewer.ScrollToHorizontalOffset(Math.Max(0, targetX));
                MapScrollViewer.ScrollToVerticalOffset(Math.Max(0, targetY));
            }
        }
    }
}
