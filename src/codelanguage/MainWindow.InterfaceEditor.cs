/*
 * Runs the interface editor's toolbox, search filters, status bar and mouse handling on the design
 * canvas. A toolbox item is added by click, by Enter or Space, or by dragging its type string onto
 * the canvas; every route goes through TryAddControl into AddControl, which builds a WPF element
 * with default size and Tag settings, places it, names it and selects it. Pressing a design
 * element selects it (Ctrl toggles multi-selection) and arms a drag by recording start positions
 * and capturing the mouse on DesignCanvas, while right-click builds a context menu of selection
 * commands. AttachEditorHandlers wires these handlers onto elements, and shared fields such as
 * _palettePressedType, _isDragging and _selectedElements carry state between them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using WpfImage = System.Windows.Controls.Image;
using WpfPoint = System.Windows.Point;

namespace codelanguage
{
    public partial class InterfaceEditor : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// A blank query shows every item; otherwise an item stays visible only if its Content text
        /// contains the query, ignoring case, so items with null Content collapse as soon as
        /// anything is typed.
        /// </summary>
        private void ToolboxSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            var query = ToolboxSearch.Text.Trim();
            // The loop casts each entry to ListBoxItem, so the toolbox must hold only ListBoxItem
            // entries.
            foreach (ListBoxItem item in Toolbox.Items)
                item.Visibility = string.IsNullOrWhiteSpace(query) || (item.Content?.ToString()?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
                    ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Non-PropertyItem entries are hidden and entries with IsValid false are always shown; the
        /// rest must match the query in Name or Value, ignoring case. For example, the query "wid"
        /// keeps a property named "Width".
        /// </summary>
        private bool FilterProperty(object item)
        {
            if (!(item is PropertyItem property)) return false;
            if (!property.IsValid) return true;
            // PropertySearch may still be null, which yields an empty query and shows everything.
            var query = PropertySearch?.Text?.Trim() ?? "";
            return query.Length == 0 || property.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || property.Value.Contains(query, StringComparison.OrdinalIgnoreCase);
        }

        private void PropertySearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A refresh during an active property-grid edit is not run now; the pending flag
            // records that one is owed.
            if (_propertyGridEditActive)
            {
                _propertyGridRefreshPending = true;
                return;
            }
            _propertyView?.Refresh();
        }

        /// <summary>
        /// Writes the control count and canvas size to the stats line. For example, 1 control on an
        /// 800 by 600 canvas reads "1 control · 800 × 600", and the plural "s" appears for any
        /// other count, including 0.
        /// </summary>
        private void UpdateStatus()
        {
            var count = DesignCanvas == null ? 0 : _designElementCount;
            DocumentStats.Text = $"{count} control{(count == 1 ? "" : "s")} · {DesignCanvas?.Width:0} × {DesignCanvas?.Height:0}";
            if (CanvasSizeText != null) CanvasSizeText.Text = $"{DesignCanvas.Width:0} × {DesignCanvas.Height:0}";
            var name = (_selectedElement as FrameworkElement)?.Name ?? "";
            // The type label is cached per selected element reference, so SerializeElement runs
            // only when the selection changes. When serialization gives null, the CLR type name is
            // used.
            if (!ReferenceEquals(_statusCachedElement, _selectedElement))
            {
                _statusCachedElement = _selectedElement;
                _statusCachedElementType = _selectedElement != null ? (SerializeElement(_selectedElement)?.Type ?? _selectedElement.GetType().Name) : "";
            }
            var type = _statusCachedElementType;
            // There are three cases: nothing selected, a single element (named, or shown by type
            // alone when unnamed), or a multi-selection that names the primary element.
            SelectionSummary.Text = _selectedElement == null ? "Nothing selected"
                : _selectedElements.Count <= 1 ? (string.IsNullOrWhiteSpace(name) ? $"{type} · Selected" : $"{name} · {type}")
                : $"{_selectedElements.Count} controls selected · {name} is primary";
            StatusText.Text = _selectedElement == null ? "Ready · Select a control to edit its properties"
                : "Drag to move · Arrows nudge · Alt+arrows resize · Ctrl+H visibility · Ctrl+[ / ] layers · F5 preview";
        }

        private void ParentWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is cancelled only when changes are unsaved and the user declines to discard
            // them.
            if (_hasUnsavedChanges && !ConfirmDiscardChanges()) e.Cancel = true;
        }

        private void Toolbox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The pressed item's Tag is the control type. A press outside any item leaves the type
            // null, which disables both the drag and the click-to-add.
            var item = ItemsControl.ContainerFromElement(Toolbox, e.OriginalSource as DependencyObject) as ListBoxItem;
            _palettePressedType = item?.Tag as string;
            _paletteDragStarted = false;
            _paletteMouseDownPoint = e.GetPosition(Toolbox);
        }

        private void Toolbox_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Continues only while the left button is held over a pressed item and no drag has
            // started for this press.
            if (e.LeftButton != MouseButtonState.Pressed || string.IsNullOrWhiteSpace(_palettePressedType) || _paletteDragStarted) return;
            var current = e.GetPosition(Toolbox);
            // The method returns only while movement stays under the system drag threshold on both
            // axes; exceeding it on either axis starts a drag.
            if (Math.Abs(current.X - _paletteMouseDownPoint.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(current.Y - _paletteMouseDownPoint.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // The flag is set before DoDragDrop so that the button-up handler treats this press as
            // a drag and does not also add the control by click.
            _paletteDragStarted = true;
            // The payload is the bare type string in StringFormat, which DesignCanvas_DragEnter
            // and DesignCanvas_Drop read back.
            try { DragDrop.DoDragDrop(Toolbox, new DataObject(DataFormats.StringFormat, _palettePressedType), DragDropEffects.Copy); }
            catch (Exception ex) { _palettePressedType = null; _paletteDragStarted = false; ReportInteractionError("starting a toolbox drag", ex); }
        }

        private void Toolbox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The press state is copied and cleared before adding, so a failing add cannot leave a
            // stale press behind. A plain click adds at the default position.
            var type = _palettePressedType;
            var wasDrag = _paletteDragStarted;
            _palettePressedType = null;
            _paletteDragStarted = false;
            if (!wasDrag && !string.IsNullOrWhiteSpace(type)) TryAddControl(type);
        }

        private void Toolbox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keyboard route: Enter or Space adds the selected item, and the event is marked
            // handled so the list does not also act on the key.
            if (e.Key != System.Windows.Input.Key.Enter && e.Key != System.Windows.Input.Key.Space) return;
            if (Toolbox.SelectedItem is ListBoxItem item && item.Tag is string type) { TryAddControl(type); e.Handled = true; }
        }

        private void DesignCanvas_DragEnter(object sender, DragEventArgs e)
        {
            // Only known toolbox type strings get the Copy effect. The finally block marks the
            // event handled even when reading the data throws.
            try { e.Effects = e.Data.GetDataPresent(DataFormats.StringFormat) && e.Data.GetData(DataFormats.StringFormat) is string type && IsToolboxControlType(type) ? DragDropEffects.Copy : DragDropEffects.None; }
            catch (Exception ex) { e.Effects = DragDropEffects.None; ReportInteractionError("checking a dragged toolbox item", ex); }
            finally { e.Handled = true; }
        }

        private void DesignCanvas_Drop(object sender, DragEventArgs e)
        {
            try
            {
                // Foreign or unknown drag data is ignored. A valid drop passes the pointer
                // position relative to DesignCanvas as the placement point.
                if (!e.Data.GetDataPresent(DataFormats.StringFormat) || !(e.Data.GetData(DataFormats.StringFormat) is string type) || !IsToolboxControlType(type)) return;
                var p = e.GetPosition(DesignCanvas);
                TryAddControl(type, new System.Windows.Point(p.X, p.Y));
            }
            catch (Exception ex) { ReportInteractionError("dropping a toolbox item", ex); }
            finally { e.Handled = true; }
        }

        /// <summary>
        /// This whitelist guards only the drag-and-drop route, because the click and keyboard
        /// routes call TryAddControl directly. AddControl also accepts "Panel", which is not in
        /// this list.
        /// </summary>
        private static bool IsToolboxControlType(string type) => type switch
        {
            "Window" or "Output" or "Button" or "Select" or "SubWindow" or "Map" or "Bar" or "Info" or "Tabs" or "Grid" or "Menu"
            or "Input" or "Child" or "Macro" or "Radio" or "Label" or "Image" or "Browser" or "Checkbox" => true,
            _ => false
        };

        private void TryAddControl(string type, System.Windows.Point? dropPosition = null)
        {
            // The log shows "click" when no drop point is given. Any exception from AddControl,
            // including the control-limit error, is reported rather than thrown.
            try { DiagnosticLog.Write("Adding interface control: type=" + type + "; drop=" + (dropPosition?.ToString() ?? "click")); AddControl(type, dropPosition); }
            catch (Exception ex) { ReportInteractionError("adding " + type, ex); }
        }

        private void AddControl(string type, System.Windows.Point? dropPosition = null)
        {
            if (type.Equals("Window", StringComparison.OrdinalIgnoreCase))
            {
                // Only one Window may exist. If one is found, it is selected and no new element is
                // made.
                var existing = DesignCanvas.Children.Cast<UIElement>().FirstOrDefault(child => SerializeElement(child)?.Type.Equals("Window", StringComparison.OrdinalIgnoreCase) == true);
                if (existing != null) { SelectElement(existing); return; }
            }
            UIElement element = null;
            switch (type)
            {
                case "Window":
                    element = CreatePanel("Window", 800, 600, "Game");
                    break;
                case "SubWindow":
                    element = CreateSubWindowControl(320, 240, "");
                    break;
                case "Button":
                    element = new Button { Content = "Button", Width = 100, Height = 30, Tag = "command=;is-default=false;is-disabled=false" };
                    break;
                case "Checkbox":
                    element = new System.Windows.Controls.CheckBox { Content = "Check Box", Width = 120, Height = RulerHeight, Tag = "button-type=checkbox;group=;is-checked=false;command=" };
                    break;
                case "Radio":
                    element = new System.Windows.Controls.RadioButton { Content = "Radio Button", Width = 120, Height = RulerHeight, Tag = "button-type=radio;group=;is-checked=false;command=" };
                    break;
                case "Menu":
                    element = CreateMenuControl(240, 30, "File>New|File>Open|Help>About");
                    break;
                case "Label":
                    element = new TextBlock { Text = "Label", Width = 100, Height = 20, VerticalAlignment = VerticalAlignment.Top };
                    break;
                case "Image":
                    element = new WpfImage { Width = 64, Height = 64, Stretch = Stretch.Uniform };
                    break;
                case "Output":
                    element = new TextBlock { Text = "Output...\nLine 2", Width = 200, Height = 100, TextWrapping = TextWrapping.Wrap, Background = System.Windows.Media.Brushes.White, Name = "Output", Uid = "Output", Tag = "is-default=false;max-lines=1000;allow-html=false;can-scroll=true" };
                    break;
                case "Input":
                    element = new System.Windows.Controls.TextBox { Text = "Input", Width = 150, Height = RulerHeight, Tag = "is-default=false;multi-line=false;no-command=false;is-password=false;command=" };
                    break;
                case "Grid":
                    element = new Grid { Width = 200, Height = 150, Background = System.Windows.Media.Brushes.LightGray };
                    break;
                case "Bar":
                    element = new System.Windows.Controls.ProgressBar { Width = 180, Height = 20, Value = 65, Minimum = 0, Maximum = 100 };
                    break;
                case "Select":
                    element = new System.Windows.Controls.ComboBox { Width = 160, Height = 26, ItemsSource = new[] { "Select...", "Option 1", "Option 2" }, SelectedIndex = 0 };
                    break;
                case "Map":
                    // The first Map in the document gets is-default=true and later ones get false.
                    var mapTag = GetAllDesignElements().Any(existing => SerializeElement(existing)?.Type == "Map")
                        ? "is-default=false;view-size=15x15;zoom=0;show-names=false"
                        : "is-default=true;view-size=15x15;zoom=0;show-names=false";
                    element = CreatePanel(type, 0, 0, null, null);
                    ((FrameworkElement)element).Tag = mapTag;
                    break;
                case "Panel":
                case "Child":
                case "Info":
                case "Browser":
                    element = CreatePanel(type, 0, 0);
                    if (type == "Info")
                        ((FrameworkElement)element).Tag = "is-default=false;is-visible=true";
                    break;
                case "Tabs":
                    element = CreateTabControl(280, 180, "Tab 1|Tab 2", "Tab 1");
                    break;
                case "Macro":
                    element = new Border { Uid = "Macro", Width = 260, Height = 92, Background = System.Windows.Media.Brushes.LemonChiffon, BorderBrush = System.Windows.Media.Brushes.DarkGoldenrod, BorderThickness = new Thickness(1), Tag = "bindings=W=North|A=West|S=South|D=East|Up=North|Left=West|Down=South|Right=East", Child = new TextBlock { Text = "Macro set\nWASD + arrow movement", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6), Foreground = System.Windows.Media.Brushes.DarkSlateGray } };
                    break;
                // Unknown types return here, before the limit check, history or dirty marking.
                default:
                    return;
            }
            // The limit is checked after the element is built but before SaveHistory, so a
            // rejected add records no history entry.
            if (_designElementCount >= DmfInterfaceDocument.MaximumControlCount)
                throw new InvalidOperationException($"An interface can contain at most {DmfInterfaceDocument.MaximumControlCount:N0} controls.");
            SaveHistory();

            // Click adds land at 50,50. Only drops are snapped: with a grid size of 10, a drop at
            // 123,47 rounds to 120,50.
            double left = dropPosition?.X ?? 50;
            double top = dropPosition?.Y ?? 50;
            if (dropPosition.HasValue && ChkSnap.IsChecked == true)
            {
                left = System.Math.Round(left / GridSize) * GridSize;
                top = System.Math.Round(top / GridSize) * GridSize;
            }
            // Positions are clamped so that no control starts at a negative coordinate.
            Canvas.SetLeft(element, System.Math.Max(0, left));
            Canvas.SetTop(element, System.Math.Max(0, top));
            if (type.Equals("Window", StringComparison.OrdinalIgnoreCase))
            {
                // A Window is the document root. Always keep it at 0,0.
                Canvas.SetLeft(element, 0);
                Canvas.SetTop(element, 0);
            }
            if (element is FrameworkElement fe)
                fe.Name = CreateUniqueControlName($"{type.ToLowerInvariant()}{DesignCanvas.Children.Count + 1}");
            // Adding, marking dirty and then selecting keeps the new element as the current
            // selection.
            AddEditorElement(element);
            MarkDirty();
            SelectElement(element);
        }

        private void Element_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try { Element_MouseLeftButtonDownCore(sender, e); }
            catch (Exception ex)
            {
                // After a failure, every drag field is reset and canvas capture is released, so
                // later mouse moves do not drag a half-initialised selection.
                _isDragging = false; _dragElement = null; _dragSelectionStartPositions = null; _dragHistorySnapshot = null; _interactionSnapTargets = null;
                if (DesignCanvas.IsMouseCaptured) DesignCanvas.ReleaseMouseCapture();
                ReportInteractionError("selecting a control", ex);
                e.Handled = true;
            }
        }

        private void Element_MouseLeftButtonDownCore(object sender, MouseButtonEventArgs e)
        {
            // Marked handled first, so the press does not also reach parent elements or the
            // canvas.
            e.Handled = true;
            if (!(sender is UIElement element)) return;
            DesignCanvas.Focus();

            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                var selection = new HashSet<UIElement>(_selectedElements);
                // Ctrl-click adds an unselected element. A selected one is removed only if others
                // remain, so Ctrl-click never empties the selection. For example, toggling the
                // only selected control leaves it selected.
                if (!selection.Add(element) && selection.Count > 1) selection.Remove(element);
                SetSelection(selection, element);
                // A group drag starts only when no selected element is the main window or locked,
                // and each element's start position is recorded so all of them move by the same
                // offset.
                if (_selectedElements.Count > 0 && _selectedElements.All(item => !IsMainWindow(item) && !IsEditorLocked(item)))
                {
                    _isDragging = true;
                    _dragMoved = false;
                    _dragElement = element;
                    _dragHistorySnapshot = null;
                    _dragSelectionStartPositions = _selectedElements.ToDictionary(item => item, item => new WpfPoint(GetCanvasPosition(item, Canvas.LeftProperty), GetCanvasPosition(item, Canvas.TopProperty)));
                    DesignCanvas.CaptureMouse();
                    _dragStart = e.GetPosition(DesignCanvas);
                    _dragElementStartPos = new WpfPoint(GetCanvasPosition(element, Canvas.LeftProperty), GetCanvasPosition(element, Canvas.TopProperty));
                }
                return;
            }

            SelectElement(element);
            // The main window and locked controls can be selected but never dragged.
            if (IsMainWindow(element) || IsEditorLocked(element)) return;
            _isDragging = true;
            _dragMoved = false;
            _dragElement = element;
            _dragHistorySnapshot = null;
            DesignCanvas.CaptureMouse();
            var position = e.GetPosition(DesignCanvas);
            var left = GetCanvasPosition(element, Canvas.LeftProperty);
            var top = GetCanvasPosition(element, Canvas.TopProperty);
            // The resolved positions are written back so Left and Top hold explicit values before
            // the drag offsets them.
            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
            _dragStart = position;
            _dragElementStartPos = new WpfPoint(left, top);
            // A single-element drag still fills the start-position map, so single and group drags
            // share one shape of state.
            _dragSelectionStartPositions = new Dictionary<UIElement, WpfPoint> { [element] = _dragElementStartPos };
        }

        private void Element_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is UIElement element)) return;
            // Right-clicking inside an existing multi-selection keeps it, so menu commands apply
            // to the whole group.
            if (!_selectedElements.Contains(element))
                SelectElement(element);

            e.Handled = true;
            var menu = new ContextMenu();
            AddContextItem(menu, "Edit properties", () =>
            {
                // The popup is modeless and shares the property grid's ItemsSource. When it
                // closes, the document is marked dirty and the overlay, layers, commands and grid
                // are refreshed.
                var w = new PropertiesPopup { Owner = System.Windows.Window.GetWindow(this), ItemsSource = PropertyGrid.ItemsSource };
                w.Closed += (_, _) => { MarkDirty(); UpdateSelectionOverlay(); RefreshLayerList(); UpdateSelectionCommands(); UpdatePropertyGrid(); };
                w.Show();
            });
            // The labels reflect the clicked element's state, while the actions operate on the
            // selection.
            AddContextItem(menu, element.Visibility == Visibility.Visible ? "Hide control" : "Show control", ToggleSelectedVisibility);
            AddContextItem(menu, IsEditorLocked(element) ? "Unlock control" : "Lock control", ToggleSelectedLock);

            var anchorMenu = new System.Windows.Controls.MenuItem { Header = "Anchors" };
            AddContextItem(anchorMenu, "Auto anchor each control", ApplyAutoAnchors);
            anchorMenu.Items.Add(new Separator());
            AddContextItem(anchorMenu, "Pin Left + Top", () => ApplyAnchorPreset("0,0", "0,0"));
            AddContextItem(anchorMenu, "Pin Right + Top", () => ApplyAnchorPreset("100,0", "100,0"));
            AddContextItem(anchorMenu, "Pin Left + Bottom", () => ApplyAnchorPreset("0,100", "0,100"));
            AddContextItem(anchorMenu, "Pin Right + Bottom", () => ApplyAnchorPreset("100,100", "100,100"));
            AddContextItem(anchorMenu, "Pin Center", () => ApplyAnchorPreset("50,50", "50,50"));
            anchorMenu.Items.Add(new Separator());
            AddContextItem(anchorMenu, "Stretch Horizontally", () => ApplyAnchorPreset("0,0", "100,0"));
            AddContextItem(anchorMenu, "Stretch Vertically", () => ApplyAnchorPreset("0,0", "0,100"));
            AddContextItem(anchorMenu, "Stretch Both Directions", () => ApplyAnchorPreset("0,0", "100,100"));
            anchorMenu.Items.Add(new Separator());
            AddContextItem(anchorMenu, "Fill parent now + stretch on resize", ApplySelectionFillParent);
            menu.Items.Add(anchorMenu);

            menu.Items.Add(new Separator());
            // These items reuse the toolbar click handlers, passing a fresh RoutedEventArgs.
            AddContextItem(menu, "Duplicate", () => Toolbar_Duplicate_Click(this, new RoutedEventArgs()));
            AddContextItem(menu, "Bring to front", () => Toolbar_BringFront_Click(this, new RoutedEventArgs()));
            AddContextItem(menu, "Move forward one layer", () => Toolbar_MoveForward_Click(this, new RoutedEventArgs()));
            AddContextItem(menu, "Move behind one layer", () => Toolbar_MoveBehind_Click(this, new RoutedEventArgs()));
            AddContextItem(menu, "Send to back", () => Toolbar_SendBack_Click(this, new RoutedEventArgs()));
            AddContextItem(menu, "Delete", () => DeleteSelection());
            menu.Items.Add(new Separator());
            AddContextItem(menu, "Preview interface", () => Toolbar_Preview_Click(this, new RoutedEventArgs()));
            // The menu is placed at the clicked element, or has no placement target if the element
            // is not a FrameworkElement.
            menu.PlacementTarget = element as FrameworkElement;
            menu.IsOpen = true;
        }

        /// <summary>
        /// This overload adds a top-level entry; the MenuItem overload below adds entries to a
        /// submenu. Each entry runs its action on Click.
        /// </summary>
        private static void AddContextItem(System.Windows.Controls.ContextMenu menu, string title, Action action)
        {
            var item = new System.Windows.Controls.MenuItem { Header = title };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        private static void AddContextItem(System.Windows.Controls.MenuItem menu, string title, Action action)
        {
            var item = new System.Windows.Controls.MenuItem { Header = title };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        private void AttachEditorHandlers(UIElement element)
        {
            // Each handler is removed before it is added, so repeated calls on the same element
            // never subscribe twice.
            element.MouseLeftButtonDown -= Element_MouseLeftButtonDown;
            element.MouseLeftButtonDown += Element_MouseLeftButtonDown;
            element.MouseRightButtonDown -= Element_MouseRightButtonDown;
            element.MouseRightButtonDown += Element_MouseRightButtonDown;
            // Only a Border whose Uid is "Child" and whose Child is a Grid gets splitter handlers,
            // and only for GridSplitters directly in that grid.
            if (!(element is Border border) || element.Uid != "Child") return;
            if (!(border.Child is Grid resizeGrid)) return;
            foreach (var splitter in resizeGrid.Children.OfType<GridSplitter>())
            {
                splitter.DragStarted -= ChildSplitter_DragStarted;
                splitter.DragStarted += ChildSplitter_DragStarted;
                splitter.DragCompleted -= ChildSplitter_DragCompleted;
                splitter.DragCompleted += ChildSplitter_DragCompleted;
            }
        }

        private void ChildSplitter_DragStarted(object sender, DragStartedEventArgs e)
        {
            // History is saved before any checks, so even an unrecognised sender leaves an undo
            // point.
            SaveHistory();
            if (!(sender is GridSplitter splitter) || !(VisualTreeHelper.GetParent(splitter) is Grid grid)) return;
            // Each Canvas in the splitter's grid is recorded with its actual size at drag start.
            _splitterStartSizes = grid.Children.OfType<Canvas>().ToDictionary(canvas => canvas, canvas => new CpfSize(canvas.ActualWidth, canvas.ActualHeight));
        }
    }
}
