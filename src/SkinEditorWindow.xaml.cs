/*
 * Lays out skin controls in a WPF window: each control is a SkinControlViewModel with a Bounds
 * rectangle and a string property map, drawn on SkinCanvas as a tagged Border plus a dashed
 * selection Rectangle and listed in ControlListPanel. Skin text is read line by line as "id =
 * Type(params)" through CreateControl and ApplyParams, and written back in that form after pos and
 * size are refreshed from Bounds. The canvas children are the only record of which controls exist,
 * so lookups go through EnumerateControls. The single selected control feeds the property panel,
 * whose edits return through Prop_Changed, and _isDirty marks unsaved edits for Close_Click.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace codelanguage
{
    public partial class SkinEditorWindow : Window
    {
        /// <summary>
        /// Null until a file is loaded or saved; FileSave_Click falls back to Save As while it is
        /// null or empty.
        /// </summary>
        private string _currentFilePath;
        /// <summary>
        /// Set by every edit path and cleared only after a load or a successful save; Close_Click
        /// asks before discarding when it is true.
        /// </summary>
        private bool _isDirty;
        /// <summary>
        /// True while PopulatePropertyPanel fills the fields, so change handlers raised by those
        /// assignments return at once instead of writing half-filled values back into the selected
        /// control.
        /// </summary>
        private bool _suppressPropEvents;
        private ToolMode _currentTool;
        /// <summary>
        /// The one control whose outline is shown and whose values fill the property panel; null
        /// means nothing is selected.
        /// </summary>
        private SkinControlViewModel _selectedControl;
        /// <summary>
        /// Grid step in pixels for snapping and for the checkerboard tile, which is twice this
        /// size.
        /// </summary>
        private double _gridSize = 8;
        private bool _snapToGrid = true;
        /// <summary>
        /// Pointer position, in canvas coordinates, that the next drag step measures from;
        /// ControlElement_MouseMove advances it only by the distance the control really moved.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// True from a mouse press on a control until its release; ControlElement_MouseMove ignores
        /// motion otherwise.
        /// </summary>
        private bool _isDragging;
        private enum ToolMode { Select, Pan }

        private enum ResizeEdge { None, North, South, East, West, NorthEast, NorthWest, SouthEast, SouthWest }
        /// <summary>
        /// Scale applied to SkinCanvas, kept between 0.5 and 3.0 by the zoom handlers.
        /// </summary>
        private double _skinZoom = 1.0;

        /// <summary>
        /// Default property strings keyed by lowercase type name, parsed and applied by
        /// CreateControl. Once parsed, their pos and size entries replace the GetDefaultBounds
        /// rectangle, so a new button starts at 0,0 with size 80x24 rather than at 20,20. An entry
        /// with nothing after '=', such as anchor1= or command=, can only carry an empty value, and
        /// empty values are left out when saving or copying.
        /// </summary>
        private readonly Dictionary<string, string> _defaultProperties = new Dictionary<string, string>
        {
            ["map"] = "pos=0,0;size=480x480;anchor1=0,0;anchor2=80,100;is-visible=true;zoom=0;scrollbar-x=false;scrollbar-y=false;icon-size=32;tile-movement=true",
            ["output"] = "pos=480,0;size=320x432;anchor1=80,0;anchor2=100,72;is-visible=true;font-family=Verdana;font-size=13;background-color=#000000;text-color=#FFFFFF;link-color=#00AAFF;highlight-color=#FFFF00;flashback=false",
            ["input"] = "pos=480,432;size=320x24;anchor1=80,72;anchor2=100,100;is-visible=true;font-family=Verdana;font-size=13;background-color=#1A1A1A;text-color=#FFFFFF;max-history=100",
            ["info"] = "pos=480,456;size=320x144;anchor1=80,76;anchor2=100,100;is-visible=true;background-color=#1A1A1A;font-family=Verdana;font-size=13;tab-text-color=#FFFFFF",
            ["browser"] = "pos=0,480;size=800x120;anchor1=0,80;anchor2=100,100;is-visible=false;on-close=;can-close=false",
            ["button"] = "pos=0,0;size=80x24;anchor1=;anchor2=;is-visible=true;text=Button;font-family=Verdana;font-size=11;background-color=#3C3C3C;text-color=#FFFFFF;command=",
            ["label"] = "pos=0,0;size=80x20;anchor1=;anchor2=;is-visible=true;text=Label;font-family=Verdana;font-size=11;text-color=#FFFFFF",
            ["bar"] = "pos=0,0;size=200x20;anchor1=;anchor2=;is-visible=true;background-color=#3C3C3C;text-color=#00AAFF;value=50;min-value=0;max-value=100",
            ["child"] = "pos=0,0;size=200x200;anchor1=;anchor2=;is-visible=true;background-color=#1A1A1A;border=;suffix=",
            ["tab"] = "pos=0,0;size=300x200;anchor1=;anchor2=;is-visible=true;background-color=#2D2D2D;tab-text-color=#FFFFFF;tab-background-color=#3C3C3C"
        };

        /// <summary>
        /// Sets up the grid background and then runs the New command's reset, so the window opens
        /// on an empty skin with no file path and no unsaved changes.
        /// </summary>
        public SkinEditorWindow()
        {
            InitializeComponent();
            // The same checkerboard CreateGridBackground returns, built here from the starting
            // grid size of 8; InitializeComponent has to run first because it creates SkinCanvas.
            SkinCanvas.Background = new DrawingBrush
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, _gridSize * 2, _gridSize * 2),
                ViewportUnits = BrushMappingMode.Absolute,
                Drawing = new DrawingGroup
                {
                    Children = new DrawingCollection
                    {
                        new GeometryDrawing
                        {
                            Brush = new SolidColorBrush(Color.FromRgb(38, 38, 38)),
                            Geometry = new RectangleGeometry(new Rect(0, 0, _gridSize * 2, _gridSize * 2))
                        },
                        new GeometryDrawing
                        {
                            Brush = new SolidColorBrush(Color.FromRgb(34, 34, 34)),
                            Geometry = new GeometryGroup
                            {
                                Children = new GeometryCollection
                                {
                                    new RectangleGeometry(new Rect(0, 0, _gridSize, _gridSize)),
                                    new RectangleGeometry(new Rect(_gridSize, _gridSize, _gridSize, _gridSize))
                                }
                            }
                        }
                    }
                }
            };
            FileNew_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Resets the editor: removes every control Border, outline and list entry, re-adds the
        /// background rectangle, and forgets the selection and the file path.
        /// </summary>
        private void FileNew_Click(object sender, RoutedEventArgs e)
        {
            SkinCanvas.Children.Clear();
            // The background rectangle is not hit-testable, so clicks on it reach SkinCanvas
            // itself; it is not a Border, so EnumerateControls never yields it.
            SkinCanvas.Children.Add(CreateDesignCanvasBackground());
            ControlListPanel.Children.Clear();
            _selectedControl = null;
            _currentFilePath = null;
            _isDirty = false;
            ClearPropertyPanel();
            SetStatus("New skin created.");
        }

        /// <summary>
        /// Transparent placeholder sized from the canvas's set Width and Height.
        /// </summary>
        private Rectangle CreateDesignCanvasBackground()
        {
            var bg = new Rectangle
            {
                Width = SkinCanvas.Width,
                Height = SkinCanvas.Height,
                Fill = Brushes.Transparent,
                IsHitTestVisible = false
            };
            return bg;
        }

        /// <summary>
        /// A cancelled dialog changes nothing; otherwise the chosen path goes to LoadSkinFile.
        /// </summary>
        private void FileOpen_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Open Skin File",
                Filter = "Skin Files (*.dmf;*.dmsk;*.cpf;*.cskin)|*.dmf;*.dmsk;*.cpf;*.cskin|All Files (*.*)|*.*"
            };
            if (dialog.ShowDialog() != true) return;
            LoadSkinFile(dialog.FileName);
        }

        /// <summary>
        /// Replaces the canvas content with the controls defined in a text file, one per "id =
        /// Type(params)" line. The file is read whole before anything is cleared, so a read error
        /// leaves the current skin untouched; an error later leaves the controls added so far on
        /// the canvas and keeps the old file path.
        /// </summary>
        public void LoadSkinFile(string filePath)
        {
            try
            {
                var lines = File.ReadAllLines(filePath);
                SkinCanvas.Children.Clear();
                SkinCanvas.Children.Add(CreateDesignCanvasBackground());
                ControlListPanel.Children.Clear();
                _selectedControl = null;

                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    // The header written by SaveSkinToPath starts with //, so a saved file reloads
                    // without tripping over it.
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("//") || trimmed.StartsWith("#")) continue;
                    // Splits at the first '=' only, so '=' inside the parameters stays in the
                    // definition; with RemoveEmptyEntries a line like "name=" or "=x" yields one
                    // part and is skipped.
                    var parts = trimmed.Split(new[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 2) continue;
                    var name = parts[0].Trim();
                    var def = parts[1].Trim();
                    // Without a "Type(...)" wrapper the whole right side is read as parameters of
                    // an Output control.
                    var type = "Output";
                    var paramStr = def;
                    var pIdx = def.IndexOf('(');
                    // pIdx > 0 demands a type name before '('. The substring takes the text
                    // between that '(' and the closing ')': for "map1 = Map(pos=0,0;size=480x480)"
                    // the type is "Map" and the parameters are "pos=0,0;size=480x480".
                    if (pIdx > 0 && def.EndsWith(")"))
                    {
                        type = def.Substring(0, pIdx).Trim();
                        paramStr = def.Substring(pIdx + 1, def.Length - 1 - pIdx - 1).Trim();
                    }
                    // CreateControl returns null for an id already on the canvas, compared without
                    // case, so the later of two duplicate lines is dropped. Parameters from the
                    // file are applied over the type defaults.
                    var ctrl = CreateControl(name, type);
                    if (ctrl != null)
                    {
                        ApplyParams(ctrl, ParseParams(paramStr));
                        AddControlToCanvas(ctrl);
                    }
                }

                // Path and clean state are set only after every line has been processed.
                _currentFilePath = filePath;
                _isDirty = false;
                ClearPropertyPanel();
                SetStatus("Loaded: " + System.IO.Path.GetFileName(filePath));
            }
            catch (Exception ex)
            {
                SetStatus("Error loading skin: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves over the current path, or asks for one when none is known yet.
        /// </summary>
        private void FileSave_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_currentFilePath))
                SaveSkinToPath(_currentFilePath);
            else
                FileSaveAs_Click(sender, e);
        }

        /// <summary>
        /// Offers the current file name as the suggestion and defaults to .cpf; cancelling leaves
        /// the path and the dirty flag unchanged, which Close_Click relies on.
        /// </summary>
        private void FileSaveAs_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save Skin File",
                Filter = "Skin Files (*.cpf;*.cskin;*.dmf;*.dmsk)|*.cpf;*.cskin;*.dmf;*.dmsk|All Files (*.*)|*.*",
                DefaultExt = ".cpf"
            };
            if (!string.IsNullOrEmpty(_currentFilePath))
                dialog.FileName = System.IO.Path.GetFileName(_currentFilePath);
            if (dialog.ShowDialog() != true) return;
            SaveSkinToPath(dialog.FileName);
        }

        /// <summary>
        /// Writes every control as one "id = Type(key=value;...)" line under a header of // lines.
        /// Controls are written in canvas child order, the order they were added; z-index set by
        /// Bring to Front or Send to Back is not part of the text. On success the path becomes
        /// current and the skin is clean; on failure only the status shows the error.
        /// </summary>
        private void SaveSkinToPath(string path)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("// Craft++ Skin File");
                sb.AppendLine($"// Saved: {DateTime.Now}");
                sb.AppendLine();

                foreach (var ctrl in EnumerateControls())
                {
                    // Moves and edits change Bounds: pos and size are written from it.
                    ctrl.Set("pos", FormattableString.Invariant($"{ctrl.Bounds.X:F0},{ctrl.Bounds.Y:F0}"));
                    ctrl.Set("size", FormattableString.Invariant($"{ctrl.Bounds.Width:F0}x{ctrl.Bounds.Height:F0}"));
                    var parts = new List<string>();
                    foreach (var kvp in ctrl.Properties)
                    {
                        // Empty values are skipped, so cleared fields and controls without anchors
                        // leave no key in the file. The "id" and "type" keys sit in Properties too
                        // and are written as parameters besides the line's own id and type.
                        if (!string.IsNullOrEmpty(kvp.Value))
                            parts.Add(DmfInterfaceDocument.FormatProperty(kvp.Key, kvp.Value));
                    }
                    // Id and Type come from the view model fields, which CreateControl and
                    // Prop_Changed keep equal to the "id" and "type" entries.
                    sb.AppendLine($"{ctrl.Id} = {ctrl.Type}({string.Join(";", parts)})");
                }

                File.WriteAllText(path, sb.ToString());
                _currentFilePath = path;
                _isDirty = false;
                SetStatus("Saved: " + System.IO.Path.GetFileName(path));
            }
            catch (Exception ex)
            {
                SetStatus("Error saving skin: " + ex.Message);
            }
        }

        /// <summary>
        /// Cancel keeps the window open and No closes without saving.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            if (_isDirty)
            {
                var result = MessageBox.Show("Save changes before closing?", "Skin Editor",
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Cancel) return;
                if (result == MessageBoxResult.Yes) FileSave_Click(sender, e);
                // After Yes, a save that fails or a Save As dialog that is cancelled leaves
                // _isDirty true, and the window stays open so the edits are kept.
                if (result == MessageBoxResult.Yes && _isDirty) return;
            }
            Close();
        }

        /// <summary>
        /// Opens the button's own context menu on a normal click, so its items act as a dropdown.
        /// </summary>
        private void AddControlDropdown_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn?.ContextMenu != null)
                btn.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Adds a control of the type named in the sender's Tag, from either a menu item or a
        /// button, falling back to Output. The id is the type in lower case plus the lowest free
        /// number, such as "button2", and the new control is selected at once.
        /// </summary>
        private void AddControl_Click(object sender, RoutedEventArgs e)
        {
            var type = "Output";
            if (sender is MenuItem mi && mi.Tag is string s1)
            {
                type = s1;
            }
            else if (sender is Button btn && btn.Tag is string s2)
            {
                type = s2;
            }

            var id = GenerateControlId(type.ToLower());
            var ctrl = CreateControl(id, type);
            // A null result would mean the id was taken; GenerateControlId already picks a free
            // one with the same case-insensitive test.
            if (ctrl == null) return;
            AddControlToCanvas(ctrl);
            SelectControl(ctrl);
            _isDirty = true;
            SetStatus($"Added {type} control: {id}");
        }

        /// <summary>
        /// Counts up from 1 until baseType plus the number matches no existing id, ignoring case.
        /// With button1 and button3 on the canvas it returns button2, filling gaps left by
        /// deletions. Each test rescans the canvas.
        /// </summary>
        private string GenerateControlId(string baseType)
        {
            var counter = 1;
            while (EnumerateControls().Any(c => c.Id.Equals($"{baseType}{counter}", StringComparison.OrdinalIgnoreCase)))
                counter++;
            return $"{baseType}{counter}";
        }

        /// <summary>
        /// Builds a view model for a new id, or returns null when any control already uses that id,
        /// ignoring case. The type is capitalized and given default bounds, then the type's default
        /// properties are applied, which can overwrite those bounds.
        /// </summary>
        private SkinControlViewModel CreateControl(string id, string type)
        {
            if (EnumerateControls().Any(c => c.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
                return null;

            type = Capitalize(type);
            var ctrl = new SkinControlViewModel
            {
                Id = id,
                Type = type,
                Bounds = GetDefaultBounds(type)
            };

            if (_defaultProperties.TryGetValue(type.ToLower(), out var defaults))
                ApplyParams(ctrl, ParseParams(defaults));

            // id and type are set after the defaults so both are in Properties and get written by
            // save and copy.
            ctrl.Set("id", id);
            ctrl.Set("type", type);
            return ctrl;
        }

        /// <summary>
        /// Upper-cases only the first character: "map" becomes "Map", while "MAP" stays "MAP" and
        /// then misses the case-sensitive TypeColors lookup. An empty string comes back empty.
        /// </summary>
        private static string Capitalize(string s)
        {
            return s.Length <= 1 ? s.ToUpper() : char.ToUpper(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// Position and size by lowercase type. For each type listed in _defaultProperties, the
        /// parsed pos and size there replace this rectangle, so it decides the bounds of unlisted
        /// types, such as (20,20,100,50).
        /// </summary>
        private static Rect GetDefaultBounds(string type)
        {
            switch (type.ToLower())
            {
                case "map": return new Rect(0, 0, 480, 480);
                case "output": return new Rect(480, 0, 320, 432);
                case "input": return new Rect(480, 432, 320, 24);
                case "info": return new Rect(480, 456, 320, 144);
                case "browser": return new Rect(0, 480, 800, 120);
                case "button": return new Rect(20, 20, 80, 24);
                case "label": return new Rect(20, 50, 80, 20);
                case "bar": return new Rect(20, 80, 200, 20);
                case "child": return new Rect(20, 20, 200, 200);
                case "tab": return new Rect(20, 20, 300, 200);
                default: return new Rect(20, 20, 100, 50);
            }
        }

        /// <summary>
        /// Creates the canvas Border, then the outline, which is added after it so it draws on top
        /// at equal z-index, then the list entry. Both visuals must be stored on the model before
        /// UpdateControlElement, which returns early without them and is what places them on the
        /// canvas.
        /// </summary>
        private void AddControlToCanvas(SkinControlViewModel ctrl)
        {
            var element = CreateControlElement(ctrl);
            ctrl.Element = element;
            SkinCanvas.Children.Add(element);

            var handles = CreateSelectionHandles(ctrl);
            ctrl.SelectionHandles = handles;
            handles.Visibility = Visibility.Collapsed;
            SkinCanvas.Children.Add(handles);

            AddControlToListPanel(ctrl);
            UpdateControlElement(ctrl);
        }

        /// <summary>
        /// Base colours by capitalized type name, looked up with case. A control's fill uses 60
        /// percent of these channels when it has no usable background-color.
        /// </summary>
        private static readonly Dictionary<string, Color> TypeColors = new Dictionary<string, Color>
        {
            ["Map"] = Color.FromRgb(0, 100, 148),
            ["Output"] = Color.FromRgb(30, 30, 40),
            ["Input"] = Color.FromRgb(20, 20, 30),
            ["Info"] = Color.FromRgb(35, 35, 45),
            ["Browser"] = Color.FromRgb(40, 35, 25),
            ["Button"] = Color.FromRgb(60, 60, 60),
            ["Label"] = Color.FromRgb(45, 45, 50),
            ["Bar"] = Color.FromRgb(40, 40, 50),
            ["Child"] = Color.FromRgb(35, 40, 35),
            ["Tab"] = Color.FromRgb(45, 40, 40)
        };

        /// <summary>
        /// Builds the design-surface visual: a Border tagged with the view model, holding a header
        /// with icon and "id [Type]" and a size label at the bottom right. The Tag is how
        /// EnumerateControls, the context menu and the mouse handlers find the model. Map's base
        /// colour (0,100,148) scaled by 0.6 gives (0,60,88) when no background-color parses.
        /// </summary>
        private Border CreateControlElement(SkinControlViewModel ctrl)
        {
            var typeColor = TypeColors.TryGetValue(ctrl.Type, out var tc) ? tc : Colors.Gray;
            var bgColor = ParseColor(ctrl.Get("background-color", "")) ?? Color.FromRgb(
                (byte)(typeColor.R * 0.6), (byte)(typeColor.G * 0.6), (byte)(typeColor.B * 0.6));

            var border = new Border
            {
                Background = new SolidColorBrush(bgColor) { Opacity = 0.85 },
                BorderBrush = new SolidColorBrush(Color.FromRgb(102, 102, 102)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Cursor = Cursors.SizeAll,
                Tag = ctrl,
                ContextMenu = CreateControlContextMenu()
            };

            var dockPanel = new DockPanel();

            var headerRow = new DockPanel
            {
                Margin = new Thickness(4, 2, 4, 0)
            };
            var icon = new TextBlock
            {
                Text = GetTypeIcon(ctrl.Type),
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            };
            DockPanel.SetDock(icon, Dock.Left);
            headerRow.Children.Add(icon);

            var idLabel = new TextBlock
            {
                Text = ctrl.Id + " [" + ctrl.Type + "]",
                Foreground = Brushes.White,
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            headerRow.Children.Add(idLabel);
            dockPanel.Children.Add(headerRow);

            var infoLabel = new TextBlock
            {
                Text = $"({ctrl.Bounds.Width:F0}×{ctrl.Bounds.Height:F0})",
                Foreground = new SolidColorBrush(Color.FromArgb(160, 255, 255, 255)),
                FontSize = 9,
                Margin = new Thickness(4, 0, 4, 2),
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            DockPanel.SetDock(infoLabel, Dock.Bottom);
            dockPanel.Children.Add(infoLabel);

            border.Child = dockPanel;

            border.MouseDown += ControlElement_MouseDown;
            border.MouseMove += ControlElement_MouseMove;
            border.MouseUp += ControlElement_MouseUp;

            return border;
        }

        /// <summary>
        /// Maps a type name, ignoring case, to a glyph shown in the canvas header and the list
        /// entry; unknown types get a generic mark.
        /// </summary>
        private static string GetTypeIcon(string type)
        {
            switch (type.ToLower())
            {
                case "map": return "🗺";
                case "output": return "💬";
                case "input": return "⌨";
                case "info": return "📊";
                case "browser": return "🌐";
                case "button": return "🔘";
                case "label": return "🏷";
                case "bar": return "📈";
                case "child": return "📦";
                case "tab": return "📑";
                default: return "▪";
            }
        }

        /// <summary>
        /// Builds a fresh context menu for one Border. Each handler reads PlacementTarget at click
        /// time, so the same menu works on the canvas Border and on the list Border, as both carry
        /// the view model in Tag. Items are fetched by index (0, 1, 3 and 4, with the separator at
        /// 2), so inserting an item means updating those indexes.
        /// </summary>
        private ContextMenu CreateControlContextMenu()
        {
            var menu = new ContextMenu();
            menu.Items.Add(new MenuItem { Header = "Delete Control", Tag = "delete" });
            ((MenuItem)menu.Items[0]).Click += (s, e) =>
            {
                var fe = menu.PlacementTarget as FrameworkElement;
                if (fe?.Tag is SkinControlViewModel ctrl)
                    DeleteControl(ctrl);
            };
            menu.Items.Add(new MenuItem { Header = "Duplicate", Tag = "duplicate" });
            ((MenuItem)menu.Items[1]).Click += (s, e) =>
            {
                var fe = menu.PlacementTarget as FrameworkElement;
                if (fe?.Tag is SkinControlViewModel ctrl)
                    DuplicateControl(ctrl);
            };
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem { Header = "Bring to Front", Tag = "front" });
            ((MenuItem)menu.Items[3]).Click += (s, e) =>
            {
                var fe = menu.PlacementTarget as FrameworkElement;
                if (fe?.Tag is SkinControlViewModel ctrl)
                    Panel.SetZIndex(ctrl.Element, GetMaxZIndex() + 1);
            };
            menu.Items.Add(new MenuItem { Header = "Send to Back", Tag = "back" });
            ((MenuItem)menu.Items[4]).Click += (s, e) =>
            {
                var fe = menu.PlacementTarget as FrameworkElement;
                if (fe?.Tag is SkinControlViewModel ctrl)
                    Panel.SetZIndex(ctrl.Element, 0);
            };
            return menu;
        }

        /// <summary>
        /// Dashed cyan outline shown only around the selected control. It is not hit-testable, so
        /// clicks reach the Border under it, and as a Rectangle it is never taken for a control by
        /// EnumerateControls.
        /// </summary>
        private Rectangle CreateSelectionHandles(SkinControlViewModel ctrl)
        {
            var rect = new Rectangle
            {
                Stroke = new SolidColorBrush(Colors.Cyan),
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                Fill = Brushes.Transparent,
                IsHitTestVisible = false,
                Tag = ctrl
            };
            return rect;
        }

        /// <summary>
        /// Moves and sizes the Border to Bounds and the outline 2 pixels larger on each side:
        /// bounds (20,20,80,24) put the outline at (18,18) with size 84x28, so its 2-pixel stroke,
        /// drawn inside the shape's bounds, sits just around the control. Then colour and opacity
        /// are refreshed.
        /// </summary>
        private void UpdateControlElement(SkinControlViewModel ctrl)
        {
            if (ctrl.Element == null || ctrl.SelectionHandles == null) return;

            Canvas.SetLeft(ctrl.Element, ctrl.Bounds.X);
            Canvas.SetTop(ctrl.Element, ctrl.Bounds.Y);
            ctrl.Element.Width = ctrl.Bounds.Width;
            ctrl.Element.Height = ctrl.Bounds.Height;

            Canvas.SetLeft(ctrl.SelectionHandles, ctrl.Bounds.X - 2);
            Canvas.SetTop(ctrl.SelectionHandles, ctrl.Bounds.Y - 2);
            ctrl.SelectionHandles.Width = ctrl.Bounds.Width + 4;
            ctrl.SelectionHandles.Height = ctrl.Bounds.Height + 4;

            UpdateControlDisplay(ctrl);
        }

        /// <summary>
        /// Recomputes the Border fill from background-color, else from 60 percent of the type
        /// colour, else (40,40,40) for types missing from TypeColors. AddControlToCanvas ends by
        /// reaching this through UpdateControlElement, so this fill replaces the one chosen in
        /// CreateControlElement.
        /// </summary>
        private void UpdateControlDisplay(SkinControlViewModel ctrl)
        {
            var border = ctrl.Element;
            if (border?.Child is not DockPanel dockPanel) return;

            var bgColor = ParseColor(ctrl.Get("background-color", "")) ??
                (TypeColors.TryGetValue(ctrl.Type, out var tc) ? Color.FromRgb(
                (byte)(tc.R * 0.6), (byte)(tc.G * 0.6), (byte)(tc.B * 0.6)) : Color.FromRgb(40, 40, 40));
            border.Background = new SolidColorBrush(bgColor) { Opacity = 0.85 };

            // is-visible=false, in any case, dims the control to 35 percent opacity instead of
            // hiding it, so it can still be selected and edited.
            if (ctrl.Get("is-visible", "")?.Equals("false", StringComparison.OrdinalIgnoreCase) == true)
                border.Opacity = 0.35;
            else
                border.Opacity = 1;
        }

        /// <summary>
        /// Adds the side-list entry: a Border tagged with the model whose DockPanel holds the icon
        /// at index 0 and a StackPanel at index 1 with the id, then the type, size and position.
        /// UpdateControlListEntry reads those exact indexes. A press on the entry selects the
        /// control.
        /// </summary>
        private void AddControlToListPanel(SkinControlViewModel ctrl)
        {
            var listItem = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(48, 48, 48)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(68, 68, 68)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(8, 4, 8, 4),
                Tag = ctrl,
                Cursor = Cursors.Hand,
                ContextMenu = CreateControlContextMenu()
            };

            var dockPanel = new DockPanel();

            var icon = new TextBlock
            {
                Text = GetTypeIcon(ctrl.Type),
                FontSize = 14,
                Margin = new Thickness(0, 0, 6, 0)
            };
            DockPanel.SetDock(icon, Dock.Left);
            dockPanel.Children.Add(icon);

            var stack = new StackPanel { Orientation = Orientation.Vertical };
            stack.Children.Add(new TextBlock
            {
                Text = ctrl.Id,
                Foreground = Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            });
            stack.Children.Add(new TextBlock
            {
                Text = $"[{ctrl.Type}]  {ctrl.Bounds.Width:F0}×{ctrl.Bounds.Height:F0} @ ({ctrl.Bounds.X:F0},{ctrl.Bounds.Y:F0})",
                Foreground = new SolidColorBrush(Color.FromRgb(153, 153, 153)),
                FontSize = 9
            });
            dockPanel.Children.Add(stack);

            listItem.Child = dockPanel;

            listItem.MouseDown += (s, e) =>
            {
                var item = s as Border;
                if (item?.Tag is SkinControlViewModel c)
                    SelectControl(c);
            };

            ControlListPanel.Children.Add(listItem);
        }

        /// <summary>
        /// Makes ctrl the only selection, or clears it when ctrl is null: hides the previous
        /// outline, highlights the matching list entry and resets all others, shows the new
        /// outline, and fills or clears the property panel and the status line.
        /// </summary>
        private void SelectControl(SkinControlViewModel ctrl)
        {
            if (_selectedControl != null && _selectedControl.SelectionHandles != null)
                _selectedControl.SelectionHandles.Visibility = Visibility.Collapsed;

            foreach (var item in ControlListPanel.Children.OfType<Border>())
            {
                item.Background = item.Tag == ctrl
                    ? new SolidColorBrush(Color.FromRgb(0, 85, 136))
                    : new SolidColorBrush(Color.FromRgb(48, 48, 48));
            }

            _selectedControl = ctrl;
            if (ctrl?.SelectionHandles != null)
                ctrl.SelectionHandles.Visibility = Visibility.Visible;

            if (ctrl != null)
                PopulatePropertyPanel(ctrl);
            else
                ClearPropertyPanel();

            SkinCoordText.Text = ctrl == null
                ? "No control selected"
                : $"{ctrl.Id} [{ctrl.Type}] — ({ctrl.Bounds.X:F0},{ctrl.Bounds.Y:F0}) {ctrl.Bounds.Width:F0}×{ctrl.Bounds.Height:F0}";
        }

        /// <summary>
        /// Removes the control's Border, outline and list entry, and clears the panel only if it
        /// was selected. The canvas is the only record of controls, so it drops out of saves and id
        /// checks at once.
        /// </summary>
        private void DeleteControl(SkinControlViewModel ctrl)
        {
            if (ctrl.Element != null)
                SkinCanvas.Children.Remove(ctrl.Element);
            if (ctrl.SelectionHandles != null)
                SkinCanvas.Children.Remove(ctrl.SelectionHandles);

            var listItem = ControlListPanel.Children.OfType<Border>()
                .FirstOrDefault(b => b.Tag == ctrl);
            if (listItem != null)
                ControlListPanel.Children.Remove(listItem);

            if (_selectedControl == ctrl)
            {
                _selectedControl = null;
                ClearPropertyPanel();
            }
            _isDirty = true;
            SetStatus($"Deleted: {ctrl.Id}");
        }

        /// <summary>
        /// Copies a control under a new id: CreateControl supplies fresh defaults, every source
        /// property is copied over them, including id, pos and size, then Bounds is set 16 pixels
        /// down and right and id is set back to the new one. The copied pos and size text stays
        /// stale until the next save or copy rewrites it from Bounds.
        /// </summary>
        private void DuplicateControl(SkinControlViewModel ctrl)
        {
            var id = GenerateControlId(ctrl.Type.ToLower());
            var newCtrl = CreateControl(id, ctrl.Type);
            if (newCtrl == null) return;

            foreach (var kvp in ctrl.Properties)
                newCtrl.Set(kvp.Key, kvp.Value);
            newCtrl.Bounds = new Rect(ctrl.Bounds.X + 16, ctrl.Bounds.Y + 16, ctrl.Bounds.Width, ctrl.Bounds.Height);
            newCtrl.Set("id", id);

            AddControlToCanvas(newCtrl);
            SelectControl(newCtrl);
            _isDirty = true;
            SetStatus($"Duplicated: {id}");
        }

        /// <summary>
        /// Lazily yields the view model of each Border on the canvas in child order; the background
        /// and the outlines are Rectangles and are skipped. Because it reads the live collection,
        /// the result reflects the canvas at the moment it is iterated.
        /// </summary>
        private IEnumerable<SkinControlViewModel> EnumerateControls()
        {
            foreach (var child in SkinCanvas.Children)
            {
                if (child is Border border && border.Tag is SkinControlViewModel ctrl)
                    yield return ctrl;
            }
        }

        /// <summary>
        /// Highest z-index among control Borders, never below 0 because the search starts from 0.
        /// </summary>
        private int GetMaxZIndex()
        {
            var max = 0;
            foreach (var ctrl in EnumerateControls())
                if (ctrl.Element != null) max = Math.Max(max, Panel.GetZIndex(ctrl.Element));
            return max;
        }

        /// <summary>
        /// Fills every field from the control with the suppress flag set. Missing keys show
        /// defaults such as Verdana, 11 or #1A1A1A; these reach the control only when any field
        /// next changes and Prop_Changed writes all fields back.
        /// </summary>
        private void PopulatePropertyPanel(SkinControlViewModel ctrl)
        {
            _suppressPropEvents = true;
            NoSelectionText.Visibility = Visibility.Collapsed;
            PropertyFields.Visibility = Visibility.Visible;

            PropId.Text = ctrl.Get("id", ctrl.Id);

            var typeIndex = -1;
            for (int i = 0; i < PropType.Items.Count; i++)
            {
                if (PropType.Items[i] is ComboBoxItem item &&
                    item.Content?.ToString()?.Equals(ctrl.Type, StringComparison.OrdinalIgnoreCase) == true)
                {
                    typeIndex = i;
                    break;
                }
            }
            // A type missing from the combo list gives index -1, no selection, and Prop_Changed
            // then keeps the model's own type.
            PropType.SelectedIndex = typeIndex;

            PropPosX.Text = ctrl.Bounds.X.ToString("F0");
            PropPosY.Text = ctrl.Bounds.Y.ToString("F0");
            PropSizeW.Text = ctrl.Bounds.Width.ToString("F0");
            PropSizeH.Text = ctrl.Bounds.Height.ToString("F0");

            // A control without anchors shows none, as a new control's empty ones: an edit must not anchor it to the window.
            var a1 = ctrl.Get("anchor1", "").Split(',');
            // anchor1 of "80,100" gives boxes 80 and 100; an empty value splits into one empty
            // part, so both boxes stay empty.
            PropAnchor1X.Text = a1.Length > 0 ? a1[0] : "";
            PropAnchor1Y.Text = a1.Length > 1 ? a1[1] : "";

            var a2 = ctrl.Get("anchor2", "").Split(',');
            PropAnchor2X.Text = a2.Length > 0 ? a2[0] : "";
            PropAnchor2Y.Text = a2.Length > 1 ? a2[1] : "";

            PropVisible.IsChecked = !ctrl.Get("is-visible", "true").Equals("false", StringComparison.OrdinalIgnoreCase);

            PropFontFamily.Text = ctrl.Get("font-family", "Verdana");
            PropFontSize.Text = ctrl.Get("font-size", "11");
            PropBgColor.Text = ctrl.Get("background-color", "#1A1A1A");
            PropTextColor.Text = ctrl.Get("text-color", "#FFFFFF");

            // The title box shows title, or text when there is no title; Prop_Changed writes the
            // box back to both keys.
            PropTitle.Text = ctrl.Get("title", ctrl.Get("text", ""));
            PropMacro.Text = ctrl.Get("macro", "");
            PropCommand.Text = ctrl.Get("command", "");
            PropOnClose.Text = ctrl.Get("on-close", "");
            // can-close counts as true when the key is missing.
            PropCanClose.IsChecked = ctrl.Get("can-close", "true").Equals("true", StringComparison.OrdinalIgnoreCase);
            PropSuffix.Text = ctrl.Get("suffix", "");

            UpdateColorPreview(PropBgColorPreview, PropBgColor.Text);
            UpdateColorPreview(PropTextColorPreview, PropTextColor.Text);

            PropertyScroll.ScrollToTop();
            // Cleared only after every field above is set, since each of those assignments may
            // raise a change event that must be ignored.
            _suppressPropEvents = false;
        }

        /// <summary>
        /// Only swaps which panel is visible; the hidden fields keep their last values.
        /// </summary>
        private void ClearPropertyPanel()
        {
            NoSelectionText.Visibility = Visibility.Visible;
            PropertyFields.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Writes every panel field back to the selected control at once, then redraws its Border,
        /// outline and list entry. Non-numeric position or size text keeps the current value, and
        /// width and height are raised to at least 10, so typing 4 in a size box gives 10.
        /// </summary>
        private void Prop_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressPropEvents || _selectedControl == null) return;
            // In SelectionChanged the ComboBox's Text still holds the old type; a type the list lacks (Window, Grid...) is kept.
            var type = (PropType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? _selectedControl.Type;
            _selectedControl.Set("id", PropId.Text);
            _selectedControl.Set("type", type);

            var x = TryParse(PropPosX.Text, _selectedControl.Bounds.X);
            var y = TryParse(PropPosY.Text, _selectedControl.Bounds.Y);
            var w = Math.Max(10, TryParse(PropSizeW.Text, _selectedControl.Bounds.Width));
            var h = Math.Max(10, TryParse(PropSizeH.Text, _selectedControl.Bounds.Height));
            _selectedControl.Bounds = new Rect(x, y, w, h);

            // X 80 with an empty Y gives "80," trimmed to "80"; both empty give an empty value,
            // which saving leaves out.
            _selectedControl.Set("anchor1", (PropAnchor1X.Text + "," + PropAnchor1Y.Text).Trim(',')); // empty boxes: no anchor
            _selectedControl.Set("anchor2", (PropAnchor2X.Text + "," + PropAnchor2Y.Text).Trim(','));
            _selectedControl.Set("font-family", PropFontFamily.Text);
            _selectedControl.Set("font-size", PropFontSize.Text);
            _selectedControl.Set("background-color", PropBgColor.Text);
            _selectedControl.Set("text-color", PropTextColor.Text);
            _selectedControl.Set("title", PropTitle.Text);
            // Both keys take the title box, so an edited control carries title and text alike.
            _selectedControl.Set("text", PropTitle.Text);
            _selectedControl.Set("macro", PropMacro.Text);
            _selectedControl.Set("command", PropCommand.Text);
            _selectedControl.Set("on-close", PropOnClose.Text);
            _selectedControl.Set("suffix", PropSuffix.Text);

            // Set after the property map so Id and Type match the "id" and "type" entries that
            // save writes as parameters.
            _selectedControl.Id = PropId.Text;
            _selectedControl.Type = type;

            UpdateControlElement(_selectedControl);
            UpdateControlListEntry(_selectedControl);
            _isDirty = true;
        }

        /// <summary>
        /// Combo selection changes reuse Prop_Changed to store all fields.
        /// </summary>
        private void PropType_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressPropEvents || _selectedControl == null) return;
            Prop_Changed(sender, e);
        }

        /// <summary>
        /// Touches only is-visible and refreshes fill and opacity, without reading the other
        /// fields.
        /// </summary>
        private void PropVisible_Click(object sender, RoutedEventArgs e)
        {
            if (_suppressPropEvents || _selectedControl == null) return;
            _selectedControl.Set("is-visible", PropVisible.IsChecked == true ? "true" : "false");
            UpdateControlDisplay(_selectedControl);
            _isDirty = true;
        }

        /// <summary>
        /// Stores can-close as "true" or "false"; nothing on the canvas shows it.
        /// </summary>
        private void PropCanClose_Click(object sender, RoutedEventArgs e)
        {
            if (_suppressPropEvents || _selectedControl == null) return;
            _selectedControl.Set("can-close", PropCanClose.IsChecked == true ? "true" : "false");
            _isDirty = true;
        }

        /// <summary>
        /// Opens the Windows Forms colour dialog for whichever preview rectangle was pressed and
        /// writes the choice as #RRGGBB in upper-case hex, so red 255, green 128, blue 0 gives
        /// #FF8000; Prop_Changed then stores all fields.
        /// </summary>
        private void ColorPicker_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Rectangle rect)
            {
                var dialog = new System.Windows.Forms.ColorDialog();
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var hex = $"#{(dialog.Color.R):X2}{(dialog.Color.G):X2}{(dialog.Color.B):X2}";
                    if (rect == PropBgColorPreview)
                        PropBgColor.Text = hex;
                    else if (rect == PropTextColorPreview)
                        PropTextColor.Text = hex;

                    Prop_Changed(sender, e);
                }
            }
        }

        /// <summary>
        /// Only text that parses changes the preview; bad text leaves the previous colour showing.
        /// </summary>
        private void UpdateColorPreview(Rectangle rect, string hex)
        {
            var color = ParseColor(hex);
            if (color.HasValue)
                rect.Fill = new SolidColorBrush(color.Value);
        }

        /// <summary>
        /// A press that lands on the canvas itself or on a Rectangle clears the selection, the list
        /// highlight, the panel and the status line.
        /// </summary>
        private void SkinCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource == SkinCanvas || e.OriginalSource is Rectangle)
            {
                _selectedControl = null;
                foreach (var item in ControlListPanel.Children.OfType<Border>())
                    item.Background = new SolidColorBrush(Color.FromRgb(48, 48, 48));
                ClearPropertyPanel();
                SkinCoordText.Text = "No control selected";
            }
        }

        /// <summary>
        /// GetPosition(SkinCanvas) gives coordinates in the canvas's own space, so the shown values
        /// match skin pixels at any zoom; the selected control's position is appended.
        /// </summary>
        private void SkinCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            var pos = e.GetPosition(SkinCanvas);
            var status = $"Canvas: ({pos.X:F0}, {pos.Y:F0})";
            if (_selectedControl != null)
                status += $"  |  Selected: {_selectedControl.Id} @ ({_selectedControl.Bounds.X:F0},{_selectedControl.Bounds.Y:F0})";
            SkinCoordText.Text = status;
        }

        private void SkinCanvas_MouseUp(object sender, MouseButtonEventArgs e) { }
        private void SkinCanvas_SizeChanged(object sender, SizeChangedEventArgs e) { }

        /// <summary>
        /// Selects the control, records the start point and captures the mouse so moves and the
        /// release still reach this Border when the pointer leaves it; marking the press handled
        /// keeps it from being treated as a press on the empty canvas. Any button starts a drag.
        /// </summary>
        private void ControlElement_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.Tag is SkinControlViewModel ctrl)
            {
                SelectControl(ctrl);
                _isDragging = true;
                _dragStartPoint = e.GetPosition(SkinCanvas);
                border.CaptureMouse();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Moves the selected control by the pointer's travel since _dragStartPoint, snapped and
        /// clamped at 0. The start point then moves only as far as the control did, so travel
        /// smaller than a grid cell builds up instead of being lost. With grid 8, X at 16 and start
        /// 100: pointer 103 gives 19, snapped to 16, no move; pointer 105 gives 21, snapped to 24,
        /// and the start becomes 108.
        /// </summary>
        private void ControlElement_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging || _selectedControl == null || !(sender is Border)) return;

            var currentPoint = e.GetPosition(SkinCanvas);
            var dx = currentPoint.X - _dragStartPoint.X;
            var dy = currentPoint.Y - _dragStartPoint.Y;

            if (Math.Abs(dx) > 0 || Math.Abs(dy) > 0)
            {
                var newX = _snapToGrid ? SnapToGrid(_selectedControl.Bounds.X + dx) : _selectedControl.Bounds.X + dx;
                var newY = _snapToGrid ? SnapToGrid(_selectedControl.Bounds.Y + dy) : _selectedControl.Bounds.Y + dy;

                // Clamping to 0 stops a drag past the canvas's top or left edge; nothing limits
                // the right or bottom.
                newX = Math.Max(0, newX);
                newY = Math.Max(0, newY);

                _dragStartPoint = new Point(_dragStartPoint.X + newX - _selectedControl.Bounds.X, _dragStartPoint.Y + newY - _selectedControl.Bounds.Y);
                _selectedControl.Bounds = new Rect(newX, newY, _selectedControl.Bounds.Width, _selectedControl.Bounds.Height);
                UpdateControlElement(_selectedControl);
                UpdateControlListEntry(_selectedControl);
                // Refreshes the panel on every step; it sets the suppress flag, so its writes
                // don't run Prop_Changed.
                PopulatePropertyPanel(_selectedControl);

                _isDirty = true;
            }
        }

        /// <summary>
        /// Ends any drag and releases capture for the Border that got the release.
        /// </summary>
        private void ControlElement_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border)
            {
                _isDragging = false;
                border.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Rounds to the nearest multiple of the grid. Math.Round rounds halves to even, so with
        /// grid 8 a value of 20 (2.5 cells) gives 16 and 28 (3.5 cells) gives 32.
        /// </summary>
        private double SnapToGrid(double value)
        {
            return Math.Round(value / _gridSize) * _gridSize;
        }

        /// <summary>
        /// Combo index 0 to 3 gives 4, 8, 16 or 32 pixels, anything else 8. Snapping uses the new
        /// size at once; the background tiles change only when ViewGrid_Click next builds a grid
        /// brush.
        /// </summary>
        private void SkinGridSize_Changed(object sender, SelectionChangedEventArgs e)
        {
            _gridSize = SkinGridCombo.SelectedIndex switch
            {
                0 => 4,
                1 => 8,
                2 => 16,
                3 => 32,
                _ => 8
            };
        }

        /// <summary>
        /// A checked item builds a checkerboard at the current grid size; unchecked gives a plain
        /// dark fill.
        /// </summary>
        private void ViewGrid_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi)
                SkinCanvas.Background = mi.IsChecked ? CreateGridBackground() : new SolidColorBrush(Color.FromRgb(42, 42, 42));
        }

        /// <summary>
        /// Tile of twice _gridSize with two darker _gridSize squares on its diagonal: with grid 8
        /// the tile is 16x16 and the squares sit at (0,0) and (8,8), each marking one snap cell.
        /// </summary>
        private Brush CreateGridBackground()
        {
            return new DrawingBrush
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, _gridSize * 2, _gridSize * 2),
                ViewportUnits = BrushMappingMode.Absolute,
                Drawing = new DrawingGroup
                {
                    Children = new DrawingCollection
                    {
                        new GeometryDrawing
                        {
                            Brush = new SolidColorBrush(Color.FromRgb(38, 38, 38)),
                            Geometry = new RectangleGeometry(new Rect(0, 0, _gridSize * 2, _gridSize * 2))
                        },
                        new GeometryDrawing
                        {
                            Brush = new SolidColorBrush(Color.FromRgb(34, 34, 34)),
                            Geometry = new GeometryGroup
                            {
                                Children = new GeometryCollection
                                {
                                    new RectangleGeometry(new Rect(0, 0, _gridSize, _gridSize)),
                                    new RectangleGeometry(new Rect(_gridSize, _gridSize, _gridSize, _gridSize))
                                }
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Snapping follows the menu item's IsChecked as it stands when Click runs.
        /// </summary>
        private void ViewSnap_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi)
                _snapToGrid = mi.IsChecked;
        }

        /// <summary>
        /// Steps of 0.1, capped at 3.0.
        /// </summary>
        private void ViewZoomIn_Click(object sender, RoutedEventArgs e)
        {
            _skinZoom = Math.Min(3.0, _skinZoom + 0.1);
            ApplySkinZoom();
        }

        private void ViewZoomOut_Click(object sender, RoutedEventArgs e)
        {
            // Steps of 0.1, floored at 0.5.
            _skinZoom = Math.Max(0.5, _skinZoom - 0.1);
            ApplySkinZoom();
        }

        private void ViewZoomReset_Click(object sender, RoutedEventArgs e)
        {
            _skinZoom = 1.0;
            ApplySkinZoom();
        }

        /// <summary>
        /// A LayoutTransform scales the canvas during layout, so the surrounding layout sees its
        /// scaled size, while positions from GetPosition(SkinCanvas) stay in unscaled skin pixels
        /// and drag math is unaffected by zoom.
        /// </summary>
        private void ApplySkinZoom()
        {
            SkinCanvas.LayoutTransform = new System.Windows.Media.ScaleTransform(_skinZoom, _skinZoom);
        }

        private void EditCut_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedControl != null)
            {
                // The control's text goes to the clipboard before the control is removed.
                CopyToClipboard(_selectedControl);
                DeleteControl(_selectedControl);
            }
        }

        private void EditCopy_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedControl != null)
                CopyToClipboard(_selectedControl);
        }

        /// <summary>
        /// Reads clipboard text in the save-line format and adds a new control from it. Each line
        /// with '=' replaces the id, but type and parameters change only on lines of the
        /// "Type(...)" form, so they come from the last such line. The pasted id is not reused: a
        /// fresh one comes from GenerateControlId, and the control lands 16 pixels down and right
        /// of its pasted pos. Any exception, clipboard access included, ends the paste silently.
        /// </summary>
        private void EditPaste_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var text = Clipboard.GetText();
                if (string.IsNullOrEmpty(text)) return;

                string id = null, type = null, paramStr = null;
                // Splitting on '\n' and then trimming also strips the '\r' of Windows line
                // endings.
                foreach (var line in text.Split('\n'))
                {
                    var l = line.Trim();
                    if (string.IsNullOrEmpty(l)) continue;
                    var parts = l.Split(new[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 2) continue;
                    id = parts[0].Trim();
                    var def = parts[1].Trim();
                    var pIdx = def.IndexOf('(');
                    if (pIdx > 0 && def.EndsWith(")"))
                    {
                        type = def.Substring(0, pIdx).Trim();
                        paramStr = def.Substring(pIdx + 1, def.Length - 1 - pIdx - 1).Trim();
                    }
                }

                // Text without any "Type(...)" line leaves type null and pastes nothing.
                if (id == null || type == null) return;

                var newId = GenerateControlId(type.ToLower());
                var ctrl = CreateControl(newId, type);
                if (ctrl == null) return;

                if (paramStr != null)
                    ApplyParams(ctrl, ParseParams(paramStr));

                ctrl.Bounds = new Rect(ctrl.Bounds.X + 16, ctrl.Bounds.Y + 16, ctrl.Bounds.Width, ctrl.Bounds.Height);
                ctrl.Set("id", newId);
                AddControlToCanvas(ctrl);
                SelectControl(ctrl);
                _isDirty = true;
            }
            catch { }
        }

        private void EditDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedControl != null)
                DeleteControl(_selectedControl);
        }

        /// <summary>
        /// The selection holds one control, so this selects only the first in canvas child order.
        /// </summary>
        private void EditSelectAll_Click(object sender, RoutedEventArgs e)
        {
            var first = EnumerateControls().FirstOrDefault();
            if (first != null)
                SelectControl(first);
        }

        /// <summary>
        /// Assigns anchor1 and anchor2 to every control from where it sits, as percentages of the
        /// canvas's Width and Height, overwriting anchors already set. Per axis the tests run in
        /// order: spanning from 15 percent or less to 85 or more stretches 0 to 100; starting
        /// within 15 pins both to 0; ending at 85 or more pins to 100; a centre between 40 and 60
        /// pins to 50; a start between 15 and 40 pins to that start; anything else pins to its end.
        /// </summary>
        private void AutoAnchor_Click(object sender, RoutedEventArgs e)
        {
            var controls = EnumerateControls().ToList();
            if (!controls.Any())
            {
                SetStatus("No controls to auto-anchor");
                return;
            }

            var rootW = SkinCanvas.Width;
            var rootH = SkinCanvas.Height;
            var count = 0;

            foreach (var ctrl in controls)
            {
                var centerX = (ctrl.Bounds.X + ctrl.Bounds.Width / 2) / rootW * 100;
                var centerY = (ctrl.Bounds.Y + ctrl.Bounds.Height / 2) / rootH * 100;
                var percX1 = ctrl.Bounds.X / rootW * 100;
                var percY1 = ctrl.Bounds.Y / rootH * 100;
                var percX2 = (ctrl.Bounds.X + ctrl.Bounds.Width) / rootW * 100;
                var percY2 = (ctrl.Bounds.Y + ctrl.Bounds.Height) / rootH * 100;

                int a1x, a1y, a2x, a2y;

                // On an 800-pixel-wide canvas, a control at x 480 with width 320 ends at 100
                // percent and gets 100,100 on this axis; one at x 200 with width 80 covers 25 to
                // 35 with centre 30, so it falls to the start rule and gets 25.
                if (percX1 <= 15 && percX2 >= 85)
                {
                    a1x = 0; a2x = 100;
                }
                else if (percX1 <= 15)
                {
                    a1x = 0; a2x = 0;
                }
                else if (percX2 >= 85)
                {
                    a1x = 100; a2x = 100;
                }
                else if (centerX >= 40 && centerX <= 60)
                {
                    a1x = 50; a2x = 50;
                }
                else if (percX1 > 15 && percX1 < 40)
                {
                    a1x = (int)Math.Round(percX1);
                    a2x = (int)Math.Round(percX1);
                }
                else
                {
                    // Reached for a start of 40 percent or more that ends below 85 with its centre
                    // outside 40 to 60; the rounded end percentage is used.
                    a1x = (int)Math.Round(percX2);
                    a2x = (int)Math.Round(percX2);
                }

                if (percY1 <= 15 && percY2 >= 85)
                {
                    a1y = 0; a2y = 100;
                }
                else if (percY1 <= 15)
                {
                    a1y = 0; a2y = 0;
                }
                else if (percY2 >= 85)
                {
                    a1y = 100; a2y = 100;
                }
                else if (centerY >= 40 && centerY <= 60)
                {
                    a1y = 50; a2y = 50;
                }
                else if (percY1 > 15 && percY1 < 40)
                {
                    a1y = (int)Math.Round(percY1);
                    a2y = (int)Math.Round(percY1);
                }
                else
                {
                    a1y = (int)Math.Round(percY2);
                    a2y = (int)Math.Round(percY2);
                }

                ctrl.Set("anchor1", $"{a1x},{a1y}");
                ctrl.Set("anchor2", $"{a2x},{a2y}");
                count++;
                _isDirty = true;
            }

            // Refreshes the panel so its anchor boxes show the new values.
            if (_selectedControl != null)
                PopulatePropertyPanel(_selectedControl);

            SetStatus($"Auto-anchored {count} control(s)");
        }

        /// <summary>
        /// Puts one control on the clipboard as a single line in the save format, without the
        /// header. Like saving, it first writes pos and size into the control from Bounds; a
        /// failure to set the clipboard is ignored.
        /// </summary>
        private void CopyToClipboard(SkinControlViewModel ctrl)
        {
            var sb = new StringBuilder();
            ctrl.Set("pos", FormattableString.Invariant($"{ctrl.Bounds.X:F0},{ctrl.Bounds.Y:F0}"));
            ctrl.Set("size", FormattableString.Invariant($"{ctrl.Bounds.Width:F0}x{ctrl.Bounds.Height:F0}"));
            var parts = new List<string>();
            foreach (var kvp in ctrl.Properties)
            {
                if (!string.IsNullOrEmpty(kvp.Value))
                    parts.Add(DmfInterfaceDocument.FormatProperty(kvp.Key, kvp.Value));
            }
            sb.Append($"{ctrl.Id} = {ctrl.Type}({string.Join(";", parts)})");
            try { Clipboard.SetText(sb.ToString()); } catch { }
        }

        /// <summary>
        /// Rewrites the name and the type, size and position text of the control's list entry,
        /// relying on the layout built in AddControlToListPanel; it stops at the first entry whose
        /// Tag is the control.
        /// </summary>
        private void UpdateControlListEntry(SkinControlViewModel ctrl)
        {
            foreach (var item in ControlListPanel.Children.OfType<Border>())
            {
                if (item.Tag != ctrl) continue;
                if (item.Child is not DockPanel dockPanel) break;

                if (dockPanel.Children[1] is not StackPanel stack) break;
                if (stack.Children[0] is TextBlock nameText)
                    nameText.Text = ctrl.Id;
                if (stack.Children[1] is not TextBlock infoText) break;
                infoText.Text = $"[{ctrl.Type}]  {ctrl.Bounds.Width:F0}×{ctrl.Bounds.Height:F0} @ ({ctrl.Bounds.X:F0},{ctrl.Bounds.Y:F0})";
                break;
            }
        }

        private void SetStatus(string message)
        {
            SkinStatusText.Text = message;
        }

        /// <summary>
        /// Uses double.TryParse with the current culture; empty or non-numeric text gives
        /// defaultVal.
        /// </summary>
        private static double TryParse(string s, double defaultVal)
        {
            return double.TryParse(s, out var v) ? v : defaultVal;
        }

        /// <summary>
        /// Accepts only text starting with '#', in the forms the WPF ColorConverter reads such as
        /// #RRGGBB or #AARRGGBB; other text, colour names included, and conversion errors give
        /// null.
        /// </summary>
        private static Color? ParseColor(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return null;
            if (hex.StartsWith("#"))
            {
                try { return (Color)ColorConverter.ConvertFromString(hex); } catch { }
            }
            return null;
        }

        // Values are written as the skin document writes them (quoted when they hold ';', '&', '"' ...) and read by its parser.
        private static Dictionary<string, string> ParseParams(string paramString) => DmfInterfaceDocument.ParseProperties(paramString);

        /// <summary>
        /// Stores every parsed pair, then turns "pos=x,y" and "size=WxH" into Bounds, so
        /// "size=320x432" gives width 320 and height 432. A value that does not split into exactly
        /// two numbers leaves that part of Bounds as it was.
        /// </summary>
        private static void ApplyParams(SkinControlViewModel ctrl, Dictionary<string, string> props)
        {
            foreach (var kvp in props)
                ctrl.Set(kvp.Key, kvp.Value);
            if (props.TryGetValue("pos", out var pos))
            {
                var parts = pos.Split(',');
                if (parts.Length == 2 && double.TryParse(parts[0], out var x) && double.TryParse(parts[1], out var y))
                    ctrl.Bounds = new Rect(x, y, ctrl.Bounds.Width, ctrl.Bounds.Height);
            }
            if (props.TryGetValue("size", out var size))
            {
                var parts = size.Split('x');
                if (parts.Length == 2 && double.TryParse(parts[0], out var w) && double.TryParse(parts[1], out var h))
                    ctrl.Bounds = new Rect(ctrl.Bounds.X, ctrl.Bounds.Y, w, h);
            }
        }

        /// <summary>
        /// Editor state for one control: Bounds is the authority for position and size while
        /// editing, and the pos and size strings are refreshed only by save and copy. Property keys
        /// ignore case, so "Text" and "text" are one entry. Element and SelectionHandles stay null
        /// until AddControlToCanvas fills them.
        /// </summary>
        private class SkinControlViewModel
        {
            public string Id { get; set; } = "";
            public string Type { get; set; } = "Output";
            public Rect Bounds { get; set; } = new Rect(0, 0, 100, 50);
            public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Border Element { get; set; }
            public Rectangle SelectionHandles { get; set; }

            /// <summary>
            /// Returns defaultVal only when the key is absent; a stored empty string comes back as
            /// is.
            /// </summary>
            public string Get(string key, string defaultVal = "")
            {
                return Properties.TryGetValue(key, out var val) ? val : defaultVal;
            }

            public void Set(string key, string value)
            {
                Properties[key] = value;
            }
        }

        /// <summary>
        /// Null until a skin has been loaded or saved.
        /// </summary>
        public string GetCurrentFilePath() => _currentFilePath;
    }
}
