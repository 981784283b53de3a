/*
 * Draws the design canvas's selection overlay from pooled rectangles and lines for guides,
 * selection boxes, resize handles and anchor lines. It also computes move and resize snapping
 * against canvas edges, guides and other controls. UpdateSelectionOverlay takes items from each
 * pool through Take and counts how many it uses, then Hide collapses the rest, so overlay children
 * are only created when a pool runs short and are otherwise reused. A resize handle press records
 * the baseline for a resize and captures the mouse on the design canvas. The remaining helpers
 * keep the layers list, window selector and toolbar buttons in step with the selection, and check
 * values before they are stored in a control's Tag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace codelanguage;

/// <summary>Selection overlay (boxes, resize handles, guides, anchors), snapping, layer/window sync and command state.</summary>
public partial class InterfaceEditor
{
    /// <summary>
    /// Snap tolerance in design-canvas units, shared by move and resize snapping; SnapMoveAxis
    /// starts its best distance just above it.
    /// </summary>
    private const double SnapDistance = 6;

    /// <summary>
    /// Redraws the overlay from the current guides, snap targets and selection; each pool's counter
    /// starts at zero and the leftover items are collapsed at the end.
    /// </summary>
    private void UpdateSelectionOverlay()
    {
        // Returns early when either canvas is missing, so nothing is drawn or hidden.
        if (SelectionOverlay is null || DesignCanvas is null) return;
        int guides = 0, boxes = 0, handles = 0, anchors = 0;
        // Lays a one-unit-thick guide across the whole design canvas, vertical at x = position or
        // horizontal at y = position.
        void Guide(double position, bool vertical, Brush brush)
        {
            var line = Take(_guideOverlayPool, ref guides, () => new Rectangle { IsHitTestVisible = false });
            line.Fill = brush;
            line.Width = vertical ? 1 : DesignCanvas.Width;
            line.Height = vertical ? DesignCanvas.Height : 1;
            Canvas.SetLeft(line, vertical ? position : 0);
            Canvas.SetTop(line, vertical ? 0 : position);
        }
        foreach (var x in _verticalGuides) Guide(x, true, Brushes.DeepSkyBlue);
        foreach (var y in _horizontalGuides) Guide(y, false, Brushes.DeepSkyBlue);
        // The axis currently snapped to is drawn in magenta, in addition to the blue user guides.
        if (_activeSnapX is double snapX) Guide(snapX, true, Brushes.Magenta);
        if (_activeSnapY is double snapY) Guide(snapY, false, Brushes.Magenta);

        // Only elements still placed on a canvas get a box; every such selected element gets one,
        // but handles and anchor lines are drawn only for the primary selection.
        foreach (var element in _selectedElements.Where(element => GetElementCanvas(element) != null))
        {
            var origin = GetCanvasOrigin(element);
            var width = GetElementSize(element, WidthProperty);
            var height = GetElementSize(element, HeightProperty);
            var primary = ReferenceEquals(element, _selectedElement);
            var box = Take(_selectionOverlayPool, ref boxes, () => new Rectangle { IsHitTestVisible = false, StrokeThickness = 1 });
            box.Stroke = primary ? Brushes.DodgerBlue : Brushes.LightSkyBlue;
            // Locked elements get a dashed outline, 3 on and 2 off, instead of a solid one.
            box.StrokeDashArray = IsEditorLocked(element) ? [3, 2] : null;
            box.Width = width;
            box.Height = height;
            Canvas.SetLeft(box, origin.X);
            Canvas.SetTop(box, origin.Y);
            if (!primary) continue;

            // Handles appear only for a single unlocked selection, and the main window uses its
            // own handle set.
            if (_selectedElements.Count == 1 && !IsEditorLocked(element))
                foreach (var name in IsMainWindow(element) ? MainWindowResizeHandles : ControlResizeHandles)
                {
                    // The mouse-down handler is wired once at creation; later reuse only updates
                    // Tag, cursor and position.
                    var handle = Take(_resizeHandlePool, ref handles, () =>
                    {
                        var created = new Rectangle { Width = 7, Height = 7, Fill = Brushes.White, Stroke = Brushes.DodgerBlue };
                        created.MouseLeftButtonDown += ResizeHandle_MouseLeftButtonDown;
                        return created;
                    });
                    handle.Tag = name;
                    // "n"/"s" get the vertical cursor, "e"/"w" the horizontal one, "nw"/"se" one
                    // diagonal, and any other name the other diagonal.
                    handle.Cursor = name is "n" or "s" ? Cursors.SizeNS : name is "e" or "w" ? Cursors.SizeWE
                        : name is "nw" or "se" ? Cursors.SizeNWSE : Cursors.SizeNESW;
                    // Each 7x7 handle is centred on its point by subtracting 3.5: 'w' puts it on
                    // the left edge, 'e' on the right, otherwise the middle; "se" on a 100x40 box
                    // at (10,20) lands at (106.5, 56.5).
                    Canvas.SetLeft(handle, origin.X + (name.Contains('w') ? 0 : name.Contains('e') ? width : width / 2) - 3.5);
                    Canvas.SetTop(handle, origin.Y + (name.Contains('n') ? 0 : name.Contains('s') ? height : height / 2) - 3.5);
                }

            // Anchor lines are drawn only for FrameworkElements other than the main window, from
            // properties parsed out of their Tag.
            if (IsMainWindow(element) || element is not FrameworkElement framework) continue;
            var properties = ParseSkinProperties(framework.Tag?.ToString());
            var parentOrigin = GetCanvasOrigin(GetElementCanvas(element));
            var parent = GetDesignParentSize(element);
            // anchor1 belongs to the top-left corner and anchor2 to the bottom-right corner; each
            // line runs from that corner to its anchor point in the parent.
            foreach (var (key, cornerX, cornerY) in new[] { ("anchor1", origin.X, origin.Y), ("anchor2", origin.X + width, origin.Y + height) })
            {
                // A key that is absent or does not parse skips its line.
                if (CpfAnchorLayout.ParseAnchor(properties.GetValueOrDefault(key)) is not { } anchor) continue;
                var line = Take(_anchorOverlayPool, ref anchors, () => new Line { IsHitTestVisible = false, Stroke = Brushes.OrangeRed, StrokeDashArray = [2, 2] });
                line.X1 = cornerX;
                line.Y1 = cornerY;
                // Anchor values are percentages of the parent size: an anchor of 50,100 in a
                // 400x300 parent at origin (0,0) ends at (200, 300).
                line.X2 = parentOrigin.X + parent.Width * anchor.X / 100;
                line.Y2 = parentOrigin.Y + parent.Height * anchor.Y / 100;
            }
        }
        // Items past the used count were taken on an earlier pass; collapsing them keeps them
        // pooled for reuse.
        Hide(_guideOverlayPool, guides);
        Hide(_selectionOverlayPool, boxes);
        Hide(_resizeHandlePool, handles);
        Hide(_anchorOverlayPool, anchors);
    }

    /// <summary>
    /// Returns the next pooled item, creating it and adding it to both the pool and
    /// SelectionOverlay only when every existing item is already taken this pass; used is advanced
    /// so the caller's counter tracks how many are shown.
    /// </summary>
    private T Take<T>(List<T> pool, ref int used, Func<T> create) where T : UIElement
    {
        if (used == pool.Count)
        {
            var created = create();
            pool.Add(created);
            SelectionOverlay.Children.Add(created);
        }
        var item = pool[used++];
        item.Visibility = Visibility.Visible;
        return item;
    }

    /// <summary>
    /// Collapses every item from index used onward, which are the ones the current pass did not
    /// take.
    /// </summary>
    private static void Hide<T>(List<T> pool, int used) where T : UIElement
    {
        for (var index = used; index < pool.Count; index++) pool[index].Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Starts a handle resize: the handle name from Tag plus the pointer, size and Canvas.Left/Top
    /// at press time become the baseline a resize is measured against.
    /// </summary>
    private void ResizeHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Ignores the press when nothing is selected or the sender has no string Tag naming its
        // handle.
        if (_selectedElement is null || sender is not FrameworkElement { Tag: string handle }) return;
        _isResizing = true;
        _resizeHandle = handle;
        _dragMoved = false;
        _resizeStart = e.GetPosition(DesignCanvas);
        _resizeOriginalSize = new Size(GetElementSize(_selectedElement, WidthProperty), GetElementSize(_selectedElement, HeightProperty));
        _resizeOriginalPosition = new Point(GetCanvasPosition(_selectedElement, Canvas.LeftProperty), GetCanvasPosition(_selectedElement, Canvas.TopProperty));
        // Capturing on DesignCanvas sends further mouse events to the canvas even after the
        // pointer leaves the small handle.
        DesignCanvas.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Undo and redo follow their stacks; cut, copy, duplicate and the anchor tools need at least
    /// one selected element.
    /// </summary>
    private void UpdateSelectionCommands()
    {
        var any = _selectedElements.Count > 0;
        BtnUndo.IsEnabled = _undoStack.Count > 0;
        BtnRedo.IsEnabled = _redoStack.Count > 0;
        BtnCut.IsEnabled = BtnCopy.IsEnabled = BtnDuplicate.IsEnabled = BtnAnchorTools.IsEnabled = any;
    }

    /// <summary>Edges and centres of the other controls, the canvas and the guides, in design-canvas coordinates.</summary>
    private (double[] X, double[] Y) GetSnapTargets(HashSet<UIElement> moving)
    {
        // Targets start with the canvas's start, centre and end on each axis, then the guides,
        // then the three edges of each visible control not in moving; Distinct drops repeats.
        var xs = new List<double> { 0, DesignCanvas.Width / 2, DesignCanvas.Width };
        var ys = new List<double> { 0, DesignCanvas.Height / 2, DesignCanvas.Height };
        xs.AddRange(_verticalGuides);
        ys.AddRange(_horizontalGuides);
        foreach (var element in GetAllDesignElements().Where(element => !moving.Contains(element) && element.Visibility == Visibility.Visible))
        {
            var origin = GetCanvasOrigin(element);
            var width = GetElementSize(element, WidthProperty);
            var height = GetElementSize(element, HeightProperty);
            xs.AddRange([origin.X, origin.X + width / 2, origin.X + width]);
            ys.AddRange([origin.Y, origin.Y + height / 2, origin.Y + height]);
        }
        return (xs.Distinct().ToArray(), ys.Distinct().ToArray());
    }

    /// <summary>Moves a span so its start, centre or end meets the nearest target within the snap distance.</summary>
    private static double SnapMoveAxis(double start, double length, double[] targets, out double? snapped)
    {
        // Tries the span's start, centre and end against every target and keeps the closest hit
        // within SnapDistance; because of >= a tie keeps the pair found first.
        snapped = null;
        // best starts one above the tolerance, so the first target within SnapDistance always
        // wins; with no hit, start comes back unchanged and snapped stays null.
        var best = SnapDistance + 1;
        var result = start;
        foreach (var offset in new[] { 0, length / 2, length })
            foreach (var target in targets)
            {
                var distance = Math.Abs(start + offset - target);
                if (distance > SnapDistance || distance >= best) continue;
                best = distance;
                // With start 10, length 40 and target 32, the centre offset 20 is 2 away, so the
                // result is 32 - 20 = 12 and snapped is 32.
                result = target - offset;
                snapped = target;
            }
        return result;
    }

    /// <summary>
    /// Returns the target nearest to an edge within SnapDistance inclusive, or null; ties keep the
    /// first target found.
    /// </summary>
    private static double? FindResizeSnapTarget(double edge, double[] targets)
    {
        double? nearest = null;
        foreach (var target in targets)
            if (Math.Abs(edge - target) <= SnapDistance && (nearest is null || Math.Abs(edge - target) < Math.Abs(edge - nearest.Value)))
                nearest = target;
        return nearest;
    }

    /// <summary>
    /// Keeps a position between 0 and the parent extent minus the element's size on that axis; an
    /// element larger than its parent, such as width 500 in a 400-wide parent, is pinned at 0.
    /// </summary>
    private static double ClampToCanvasAxis(double value, UIElement element, bool horizontal, CpfSize parent) =>
        Math.Clamp(value, 0, Math.Max(0, (horizontal ? parent.Width : parent.Height) - GetElementSize(element, horizontal ? WidthProperty : HeightProperty)));

    /// <summary>
    /// Geometry values in the property panel refresh only for the primary element, while any move
    /// marks the document dirty.
    /// </summary>
    private void MarkUserMoved(UIElement element)
    {
        if (ReferenceEquals(element, _selectedElement)) UpdateGeometryPropertyValues();
        MarkDirty();
    }

    private void SyncLayerSelection()
    {
        // The previous value is restored in finally rather than reset to false, so a nested call
        // or an exception leaves the flag as it was.
        var suppressed = _suppressLayerSelection;
        _suppressLayerSelection = true;
        try { SyncLayerSelectionCore(); }
        finally { _suppressLayerSelection = suppressed; }
    }

    private void SyncLayerSelectionCore()
    {
        // Rebuilds the list selection from scratch to match every selected element, then scrolls
        // the primary element's row into view if it has one.
        LayersList.SelectedItems.Clear();
        foreach (var item in _layerItems.Where(item => _selectedElements.Contains(item.Element)))
            LayersList.SelectedItems.Add(item);
        if (_layerItems.FirstOrDefault(item => ReferenceEquals(item.Element, _selectedElement)) is { } primary)
            LayersList.ScrollIntoView(primary);
    }

    /// <summary>
    /// Windows are Borders whose Uid is "Window" or "SubWindow"; this list's order defines the
    /// selector's indexes.
    /// </summary>
    private List<Border> GetWindowBorders() =>
        GetAllDesignElements().OfType<Border>().Where(border => border.Uid is "Window" or "SubWindow").ToList();

    /// <summary>Lists the main window and sub-windows by name, showing the one that holds the selection.</summary>
    private void RefreshWindowSelector()
    {
        // While set, WindowSelector_SelectionChanged ignores the index changes made here.
        _updatingWindowSelector = true;
        try
        {
            var windows = GetWindowBorders();
            var names = windows.Select(window => string.IsNullOrWhiteSpace(window.Name) ? window.Uid : window.Name).ToList();
            // Items are rebuilt only when the names differ; unnamed windows show their Uid.
            if (!WindowSelector.Items.Cast<string>().SequenceEqual(names))
            {
                WindowSelector.Items.Clear();
                foreach (var name in names) WindowSelector.Items.Add(name);
            }
            // A selected window is current itself, any other selected element uses its parent
            // container, and no selection gives index -1, as does a container not in the list.
            var current = _selectedElement is Border { Uid: "Window" or "SubWindow" } selectedWindow ? selectedWindow
                : _selectedElement is null ? null : GetParentContainer(_selectedElement);
            WindowSelector.SelectedIndex = current is null ? -1 : windows.IndexOf(current);
        }
        finally { _updatingWindowSelector = false; }
    }

    private void WindowSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selects the window at the same index in GetWindowBorders, which matches the item order
        // built by RefreshWindowSelector.
        if (!_updatingWindowSelector && GetWindowBorders().ElementAtOrDefault(WindowSelector.SelectedIndex) is { } window) SelectElement(window);
    }

    /// <summary>
    /// Throws FormatException when TryParseSizePair cannot read a width and height from the text.
    /// </summary>
    private static CpfSize ParseSize(string text) =>
        TryParseSizePair(text, out var width, out var height)
            ? new CpfSize(width, height)
            : throw new FormatException("Window sizes must use WIDTHxHEIGHT, such as 400x300.");

    /// <summary>
    /// Writes every property back into Tag as formatted pairs joined with ';', replacing the
    /// previous string.
    /// </summary>
    private static void SetSkinProperties(FrameworkElement element, Dictionary<string, string> properties) =>
        element.Tag = string.Join(";", properties.Select(pair => DmfInterfaceDocument.FormatProperty(pair.Key, pair.Value)));

    /// <summary>A control that lists locked keys is locked in the editor; "none" or an empty list unlocks it.</summary>
    private static void SetLockKeys(UIElement element, string keys) =>
        SetEditorLocked(element, !string.IsNullOrWhiteSpace(keys) && !keys.Trim().Equals("none", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Splits on '|', trims and drops empty entries, and rejects any entry without a key before '='
    /// or a value after it; " W=North | | E=East " returns "W=North|E=East".
    /// </summary>
    private static string ValidateMacroBindings(string bindings)
    {
        var rows = bindings.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (rows.Any(row => row.IndexOf('=') is <= 0 || row.EndsWith('=')))
            throw new FormatException("Macro bindings must be KEY=command entries separated by |, such as W=North.");
        return string.Join("|", rows);
    }

    /// <summary>Property values are stored as "key=value;..." in the control's Tag, so a value cannot hold ';' (HTML is escaped later).</summary>
    private static string ValidateSkinPropertyValue(string key, string value)
    {
        // Null becomes empty and the value is trimmed before the ';' check; only html-content may
        // keep ';'.
        value = (value ?? "").Trim();
        if (value.Contains(';') && !key.Equals("html-content", StringComparison.OrdinalIgnoreCase))
            throw new FormatException(key + " cannot contain ';'.");
        return value;
    }
}
