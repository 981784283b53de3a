/*
 * Handles mouse work on the interface editor's design canvas: marquee selection, dragging one or
 * many elements with optional grid and edge snapping, ending resizes and child-splitter drags, and
 * the layer list that mirrors the selection. A left press on the bare canvas starts a marquee and
 * captures the mouse, and the move, release and lost-capture handlers then branch on
 * _isMarqueeSelecting, _isResizing and _isDragging in that order. A layout snapshot is taken on
 * the first real movement and goes onto the undo stack only when the interaction ends having moved
 * something. Any exception in those handlers goes to AbortCanvasInteraction, which clears every
 * interaction field, keeps elements where they were moved and reports the error. Selection changes
 * pass through SetSelection, which refreshes the property grid, overlay, layer list, commands and
 * status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace codelanguage;

public partial class InterfaceEditor : UserControl
{
	#region Drag & Drop Moving
	/// <summary>
	/// Stores the splitter position as a percentage of the grid in the child's Tag. For example, a
	/// 100-wide first column in a 400-wide grid gives "25", while a 20-wide one gives 5, which is
	/// clamped up to "10". The pane canvases are then reflowed from their stored start sizes to the
	/// new pane sizes.
	/// </summary>
	private void ChildSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
	{
		// Only a splitter whose grid sits directly inside a Border with Uid "Child" is handled;
		// anything else returns without change.
		if (sender is not System.Windows.Controls.GridSplitter splitter ||
		    VisualTreeHelper.GetParent(splitter) is not System.Windows.Controls.Grid grid ||
		    VisualTreeHelper.GetParent(grid) is not System.Windows.Controls.Border child ||
		    child.Uid != "Child")
			return;
		var properties = ParseSkinProperties(child.Tag?.ToString());
		// Any orientation value other than "vertical" (case-insensitive), including a missing one,
		// measures columns and widths.
		var horizontal = !properties.GetValueOrDefault("orientation", "horizontal").Equals("vertical", StringComparison.OrdinalIgnoreCase);
		var total = horizontal ? grid.ActualWidth : grid.ActualHeight;
		var actual = horizontal ? grid.ColumnDefinitions[0].ActualWidth : grid.RowDefinitions[0].ActualHeight;
		// Guards against dividing by zero when the grid has not been laid out.
		if (total <= 0) return;
		// The invariant culture keeps a decimal point on every locale, and "0.##" keeps at most
		// two decimals, so 33.333 becomes "33.33".
		properties["splitter"] = Math.Clamp(actual / total * 100, 10, 90).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
		// Rebuilds the whole Tag from the parsed properties, so every other key is written back
		// along with the new splitter value.
		child.Tag = string.Join(";", properties.Select(pair => DmfInterfaceDocument.FormatProperty(pair.Key, pair.Value)));
		var width = GetElementSize(child, FrameworkElement.WidthProperty);
		var height = GetElementSize(child, FrameworkElement.HeightProperty);
		// Only canvases with an entry in _splitterStartSizes are reflowed; the dictionary is
		// cleared afterwards so the next drag starts empty.
		foreach (var canvas in GetChildPaneCanvases(child))
			if (_splitterStartSizes?.TryGetValue(canvas, out var oldSize) == true)
				ReflowAnchoredCanvas(canvas, oldSize, GetChildPaneSize(child, canvas.Tag?.ToString() ?? "left", width, height), null);
		_splitterStartSizes = null;
		if (_selectedElement == child) UpdatePropertyGrid();
		UpdateSelectionOverlay();
		MarkDirty();
	}

	/// <summary>
	/// Only presses whose original source is the canvas itself start a marquee. Ctrl makes it
	/// additive and Shift without Ctrl makes it toggle, and both keep the current selection as the
	/// base. A plain press clears the selection at once.
	/// </summary>
	private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		if (!ReferenceEquals(e.OriginalSource, DesignCanvas)) return;
		DesignCanvas.Focus();
		_isMarqueeSelecting = true;
		_dragMoved = false;
		_dragStart = e.GetPosition(DesignCanvas);
		var additive = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
		_marqueeToggleSelection = !additive &&
		                         (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
		_marqueeBaseSelection = additive || _marqueeToggleSelection
			? [.. _selectedElements]
			: [];
		if (_marqueeBaseSelection.Count == 0) SetSelection([], null);
		UpdateMarquee(_dragStart);
		// Capturing keeps move and release events coming while the pointer leaves the canvas;
		// losing the capture is handled by DesignCanvas_LostMouseCapture.
		DesignCanvas.CaptureMouse();
		e.Handled = true;
	}

	private void Canvas_MouseMove(object sender, MouseEventArgs e)
	{
		try
		{
			Canvas_MouseMoveCore(sender, e);
		}
		catch (Exception exception)
		{
			AbortCanvasInteraction(exception);
		}
	}

	private void Canvas_MouseMoveCore(object sender, MouseEventArgs e)
	{
		var pointerPosition = e.GetPosition(DesignCanvas);
		// The text is reassigned only when the rounded coordinates change, which avoids setting
		// the same string on every move event.
		var newPointerPositionText = $"x: {pointerPosition.X:0}  y: {pointerPosition.Y:0}";
		if (!string.Equals(_lastPointerPositionText, newPointerPositionText, StringComparison.Ordinal))
		{
			_lastPointerPositionText = newPointerPositionText;
			PointerPositionText.Text = newPointerPositionText;
		}

		if (_isMarqueeSelecting)
		{
			var pointer = e.GetPosition(DesignCanvas);
			// The marquee does not change the selection until the pointer has moved more than 3
			// pixels on either axis; after that, _dragMoved stays true for the rest of the
			// gesture.
			_dragMoved = _dragMoved ||
			             Math.Abs(pointer.X - _dragStart.X) > 3 ||
			             Math.Abs(pointer.Y - _dragStart.Y) > 3;
			if (_dragMoved) UpdateMarqueeSelection(pointer);
			UpdateMarquee(pointer);
			return;
		}
		
		if (_isResizing && _selectedElement != null)
		{
			ResizeSelected(e.GetPosition(DesignCanvas));
			return;
		}

		if (!_isDragging || _dragElement == null) return;

		var pos = e.GetPosition(DesignCanvas);
		var dx = pos.X - _dragStart.X;
		var dy = pos.Y - _dragStart.Y;

		// The position is always start position plus total pointer offset, so grid rounding never
		// builds up across move events.
		var newLeft = _dragElementStartPos.X + dx;
		var newTop = _dragElementStartPos.Y + dy;

		if (ChkSnap.IsChecked == true)
		{
			// With a GridSize of 8, a left of 13 becomes round(1.625) * 8 = 16.
			newLeft = Math.Round(newLeft / GridSize) * GridSize;
			newTop = Math.Round(newTop / GridSize) * GridSize;
		}

		var moveDeltaX = newLeft - _dragElementStartPos.X;
		var moveDeltaY = newTop - _dragElementStartPos.Y;
		_activeSnapX = null;
		_activeSnapY = null;

		// Lightweight positional snapping: no artificial containers or layout churn.
		if (ChkSnap.IsChecked == true)
		{
			// Snapping works in design-canvas coordinates: the element canvas's origin is added
			// here and subtracted again after snapping. Snap targets are built once per
			// interaction from the moving set and cached in _interactionSnapTargets.
			var movingCanvas = GetElementCanvas(_dragElement) ?? DesignCanvas;
			var movingOrigin = GetCanvasOrigin(movingCanvas);
			var movingElements = _dragSelectionStartPositions?.Keys.ToHashSet() ?? [_dragElement];
			var left = movingOrigin.X + newLeft;
			var top = movingOrigin.Y + newTop;
			var width = GetElementSize(_dragElement, FrameworkElement.WidthProperty);
			var height = GetElementSize(_dragElement, FrameworkElement.HeightProperty);
			var targets = _interactionSnapTargets ??= GetSnapTargets(movingElements);
			left = SnapMoveAxis(left, width, targets.X, out _activeSnapX);
			top = SnapMoveAxis(top, height, targets.Y, out _activeSnapY);

			// Apply the actually used movement to the others after the primary item has been aligned.
			newLeft = left - movingOrigin.X;
			newTop = top - movingOrigin.Y;
			moveDeltaX = newLeft - _dragElementStartPos.X;
			moveDeltaY = newTop - _dragElementStartPos.Y;
		}
		// The snapshot is taken once, before any position is changed, so undo restores the layout
		// as it was before the drag.
		var movedPrimary = Math.Abs(moveDeltaX) > 0.01 || Math.Abs(moveDeltaY) > 0.01;
		if (movedPrimary && !_dragMoved && _dragHistorySnapshot == null)
			_dragHistorySnapshot = CaptureLayout();
		_dragMoved = _dragMoved || movedPrimary;

		// Without a stored multi-selection start map, only the dragged element moves; otherwise
		// every element moves by the same delta as the primary.
		var selectedStarts = _dragSelectionStartPositions ?? new() { [_dragElement] = _dragElementStartPos };
		foreach (var item in selectedStarts)
		{
			System.Windows.Controls.Canvas.SetLeft(item.Key, item.Value.X + moveDeltaX);
			System.Windows.Controls.Canvas.SetTop(item.Key, item.Value.Y + moveDeltaY);
		}

		// Geometry fields, overlay and status follow the drag only when the dragged element is the
		// primary selection.
		if (ReferenceEquals(_selectedElement, _dragElement))
		{
			UpdateGeometryPropertyValues();
			UpdateSelectionOverlay();
			UpdateStatus();
		}
	}

	private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
	{
		try
		{
			Canvas_MouseLeftButtonUpCore(sender, e);
		}
		catch (Exception exception)
		{
			AbortCanvasInteraction(exception);
		}
	}

	private void Canvas_MouseLeftButtonUpCore(object sender, MouseButtonEventArgs e)
	{
		// The final selection is applied only after real movement, so a plain click keeps what the
		// press left: an empty selection or the base.
		if (_isMarqueeSelecting)
		{
			var pointer = e.GetPosition(DesignCanvas);
			if (_dragMoved) UpdateMarqueeSelection(pointer);
			_isMarqueeSelecting = false;
			_marqueeBaseSelection = null;
			_marqueeCandidateBounds = null;
			_interactionSnapTargets = null;
			RemoveMarquee();
			if (DesignCanvas.IsMouseCaptured) DesignCanvas.ReleaseMouseCapture();
			e.Handled = true;
			return;
		}

		// Ends a resize; history is committed only if the resize moved something, otherwise the
		// pending snapshot is dropped.
		if (_isResizing)
		{
			_isResizing = false;
			_resizeHandle = "";
			_interactionSnapTargets = null;
			_activeSnapX = _activeSnapY = null;
			UpdatePropertyGrid();
			UpdateSelectionOverlay();
			if (_dragMoved)
			{
				CommitDragHistory();
				MarkDirty();
			}
			else
			{
				_dragHistorySnapshot = null;
			}
			if (DesignCanvas.IsMouseCaptured) DesignCanvas.ReleaseMouseCapture();
			return;
		}
		// Any other release is treated as the end of a drag, and the property grid is refreshed
		// only after real movement.
		_isDragging = false;
		_dragElement = null;
		_dragSelectionStartPositions = null;
		_interactionSnapTargets = null;
		_activeSnapX = _activeSnapY = null;
		if (_dragMoved) UpdatePropertyGrid();
		UpdateSelectionOverlay();
		if (_dragMoved)
		{
			CommitDragHistory();
			MarkDirty();
		}
		else
		{
			_dragHistorySnapshot = null;
		}
		if (DesignCanvas.IsMouseCaptured) DesignCanvas.ReleaseMouseCapture();
	}

	private void AbortCanvasInteraction(Exception exception)
	{
		// Read before the fields are reset. When true, elements stay where they were moved and the
		// pre-drag snapshot becomes the undo entry.
		var commitMovedElements = _dragMoved && _dragHistorySnapshot != null;
		var wasMarqueeSelecting = _isMarqueeSelecting;
		_isDragging = false;
		_isResizing = false;
		_isMarqueeSelecting = false;
		_resizeHandle = "";
		_dragElement = null;
		_dragSelectionStartPositions = null;
		_marqueeBaseSelection = null;
		_marqueeCandidateBounds = null;
		_interactionSnapTargets = null;
		_activeSnapX = _activeSnapY = null;
		if (wasMarqueeSelecting) RemoveMarquee();
		if (commitMovedElements)
		{
			// Failures while committing history or releasing capture are only logged, so the
			// original exception still reaches ReportInteractionError.
			try
			{
				CommitDragHistory();
				MarkDirty();
			}
			catch (Exception history)
			{
				DiagnosticLog.Write("Could not finalize interface history after an interrupted canvas interaction", history);
			}
		}
		else
		{
			_dragHistorySnapshot = null;
		}
		try
		{
			if (DesignCanvas.IsMouseCaptured) DesignCanvas.ReleaseMouseCapture();
		}
		catch (Exception capture)
		{
			DiagnosticLog.Write("Could not release canvas mouse capture after an interaction error", capture);
		}
		ReportInteractionError("updating a canvas interaction", exception);
	}

	private void DesignCanvas_LostMouseCapture(object sender, MouseEventArgs e)
	{
		try
		{
			DesignCanvas_LostMouseCaptureCore(sender, e);
		}
		catch (Exception exception)
		{
			AbortCanvasInteraction(exception);
		}
	}

	/// <summary>
	/// Ends the active interaction like a button release, except that a marquee is removed without
	/// applying a final selection.
	/// </summary>
	private void DesignCanvas_LostMouseCaptureCore(object sender, MouseEventArgs e)
	{
		if (_isMarqueeSelecting)
		{
			_isMarqueeSelecting = false;
			_marqueeBaseSelection = null;
			_marqueeCandidateBounds = null;
			_interactionSnapTargets = null;
			RemoveMarquee();
			return;
		}

		if (_isResizing)
		{
			_isResizing = false;
			_resizeHandle = "";
			_interactionSnapTargets = null;
			_activeSnapX = _activeSnapY = null;
			UpdatePropertyGrid();
			if (_dragMoved)
			{
				CommitDragHistory();
				MarkDirty();
			}
			else
			{
				_dragHistorySnapshot = null;
			}
			_dragElement = null;
			UpdateSelectionOverlay();
			return;
		}
		_isDragging = false;
		_dragElement = null;
		_dragSelectionStartPositions = null;
		_interactionSnapTargets = null;
		_activeSnapX = _activeSnapY = null;
		if (_dragMoved)
		{
			CommitDragHistory();
			UpdatePropertyGrid();
			MarkDirty();
		}
		else
		{
			_dragHistorySnapshot = null;
		}
		UpdateSelectionOverlay();
	}

	/// <summary>
	/// Pushes only when a snapshot exists and then clears redo, because a new change makes the redo
	/// entries invalid.
	/// </summary>
	private void CommitDragHistory()
	{
		if (_dragHistorySnapshot != null)
		{
			PushBoundedHistory(_undoStack, _dragHistorySnapshot);
			_redoStack.Clear();
		}
		_dragHistorySnapshot = null;
		UpdateSelectionCommands();
	}

	private void SelectElement(UIElement element) => SetSelection(new[] { element }, element);

	/// <summary>
	/// Elements with no canvas are dropped. A HashSet argument is used and filtered in place, so
	/// the marquee's scratch set is changed by this call. The primary is kept if it is still
	/// selected; otherwise the first element in set order is used, or null.
	/// </summary>
	private void SetSelection(IEnumerable<UIElement> elements, UIElement? primary)
	{
		try
		{
		var selected = (elements as HashSet<UIElement>) ??
			elements.Where(element => GetElementCanvas(element) != null).ToHashSet();
		selected.RemoveWhere(element => GetElementCanvas(element) == null);
		var nextPrimary = primary is not null && selected.Contains(primary)
			? primary
			: selected.FirstOrDefault();
		// Returns early when nothing changed, which spares the grid and layer refresh on marquee
		// moves that hit the same elements.
		if (_selectedElements.SetEquals(selected) && ReferenceEquals(_selectedElement, nextPrimary))
			return;
		_selectedElements.Clear();
		_selectedElements.UnionWith(selected);
		_selectedElement = nextPrimary;
		UpdatePropertyGrid();
		UpdateSelectionOverlay();
		SyncLayerSelection();
		UpdateSelectionCommands();
		UpdateStatus();
		}
		catch (Exception exception)
		{
			ReportInteractionError("updating the selection", exception);
		}
	}

	/// <summary>
	/// The full exception goes to the log and the status tooltip, the short message to the status
	/// text; the status update is skipped when StatusText is null.
	/// </summary>
	private void ReportInteractionError(string operation, Exception exception)
	{
		var message = "Could not complete " + operation + ": " + exception.Message;

		DiagnosticLog.Write("Interface editor interaction failed: " + operation, exception);
		if (StatusText != null)
		{
			StatusText.Text = message;
			StatusText.ToolTip = exception.ToString();
		}
	}

	private void UpdateMarquee(Point pointer)
	{
		var marquee = _marqueeRectangle;
		// The rectangle is created once per marquee, drawn above everything in the overlay and
		// excluded from hit testing so it never takes mouse input. Its fill alpha of 38 makes it
		// translucent.
		if (marquee is null)
		{
			marquee = new Rectangle
			{
				Tag = "selection-marquee",
				Fill = new SolidColorBrush(Color.FromArgb(38, 30, 120, 220)),
				Stroke = System.Windows.Media.Brushes.DodgerBlue,
				StrokeThickness = 1,
				StrokeDashArray = [3, 2],
				IsHitTestVisible = false
			};
			Panel.SetZIndex(marquee, int.MaxValue);
			SelectionOverlay.Children.Add(marquee);
			_marqueeRectangle = marquee;
		}
		var left = Math.Min(_dragStart.X, pointer.X);
		var top = Math.Min(_dragStart.Y, pointer.Y);
		marquee.Width = Math.Abs(pointer.X - _dragStart.X);
		marquee.Height = Math.Abs(pointer.Y - _dragStart.Y);
		Canvas.SetLeft(marquee, left);
		Canvas.SetTop(marquee, top);
	}

	private void RemoveMarquee()
	{
		if (_marqueeRectangle is null) return;
		SelectionOverlay.Children.Remove(_marqueeRectangle);
		_marqueeRectangle = null;
	}

	/// <summary>
	/// The selection is rebuilt from the base on every call, so shrinking the marquee deselects
	/// elements it no longer covers. The scratch sets are reused so that move events do not
	/// allocate new sets.
	/// </summary>
	private void UpdateMarqueeSelection(Point pointer)
	{
		var left = Math.Min(_dragStart.X, pointer.X);
		var top = Math.Min(_dragStart.Y, pointer.Y);
		var marquee = new Rect(left, top, Math.Abs(pointer.X - _dragStart.X), Math.Abs(pointer.Y - _dragStart.Y));
		var next = _marqueeSelectionScratch;
		next.Clear();
		if (_marqueeBaseSelection != null) next.UnionWith(_marqueeBaseSelection);
		var hit = _marqueeHitScratch;
		hit.Clear();
		// Candidate bounds are computed once per marquee and reused until the interaction ends.
		foreach (var item in _marqueeCandidateBounds ??= BuildMarqueeCandidateBounds())
			if (marquee.IntersectsWith(item.Bounds))
				hit.Add(item.Element);
		foreach (var element in hit)
		{
			// In toggle mode, Add returns false for an element already present, which is then
			// removed. For example, base {A} and hits {A, B} give {B}.
			if (_marqueeToggleSelection && !next.Add(element)) next.Remove(element);
			else if (!_marqueeToggleSelection) next.Add(element);
		}
		SetSelection(next, _selectedElement != null && next.Contains(_selectedElement) ? _selectedElement : next.FirstOrDefault());
	}

	/// <summary>
	/// Bounds are in design-canvas coordinates via GetCanvasOrigin, matching the marquee rectangle,
	/// and the Border with Uid "Window" is never a candidate.
	/// </summary>
	private List<(UIElement Element, Rect Bounds)> BuildMarqueeCandidateBounds()
	{
		return GetAllDesignElements()
			.Where(element => element is not Border { Uid: "Window" })
			.Select(element =>
			{
				var origin = GetCanvasOrigin(element);
				return (element, new Rect(origin.X, origin.Y,
					GetElementSize(element, FrameworkElement.WidthProperty),
					GetElementSize(element, FrameworkElement.HeightProperty)));
			})
			.ToList();
	}

	private void LayersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// Ignored while RefreshLayerList rewrites the list, so programmatic changes do not loop
		// back into the selection.
		if (_suppressLayerSelection) return;
		var selected = LayersList.SelectedItems.Cast<LayerListItem>().Select(item => item.Element).ToArray();
		// The primary is the last newly added item, or the first selected one when the change only
		// removed items.
		var primary = e.AddedItems.OfType<LayerListItem>().LastOrDefault()?.Element ?? selected.FirstOrDefault();
		SetSelection(selected, primary);
		DesignCanvas.Focus();
	}

	private void LayerVisibility_Click(object sender, RoutedEventArgs e)
	{
		if (sender is not FrameworkElement button || button.Tag is not LayerListItem item) return;
		SelectElement(item.Element);
		ToggleSelectedVisibility();
		e.Handled = true;
	}

	/// <summary>
	/// If any selected element is not visible, all are shown; otherwise all are collapsed. The new
	/// state is also written to the "is-visible" key in each Tag. History is saved before anything
	/// changes.
	/// </summary>
	private void ToggleSelectedVisibility()
	{
		// Returns without change if the main window is in the selection, and sets the status text
		// to say why.
		if (_selectedElements.Count is 0) return;
		if (_selectedElements.Any(IsMainWindow))
		{
			StatusText.Text = "Main Window is the game window and cannot be hidden as a child control.";
			return;
		}
		SaveHistory(null);
		var makeVisible = _selectedElements.Any(item => item.Visibility != Visibility.Visible);
		foreach (var item in _selectedElements.OfType<FrameworkElement>())
		{
			item.Visibility = makeVisible ? Visibility.Visible : Visibility.Collapsed;
			var properties = ParseSkinProperties(item.Tag?.ToString());
			properties["is-visible"] = makeVisible ? "true" : "false";
			item.Tag = string.Join(";", properties.Select(pair => DmfInterfaceDocument.FormatProperty(pair.Key, pair.Value)));
		}
		RefreshLayerList();
		UpdateSelectionCommands();
		UpdateSelectionOverlay();
		MarkDirty();
	}

	private void LayerLock_Click(object sender, RoutedEventArgs e)
	{
		if (sender is not FrameworkElement button || button.Tag is not LayerListItem item) return;
		SelectElement(item.Element);
		ToggleSelectedLock();
		e.Handled = true;
	}

	/// <summary>
	/// Locks every selected element if any is unlocked, otherwise unlocks all, after saving
	/// history.
	/// </summary>
	private void ToggleSelectedLock()
	{
		if (_selectedElements.Count is 0) return;
		SaveHistory(null);
		var lockSelection = _selectedElements.Any(item => !IsEditorLocked(item));
		foreach (var item in _selectedElements) SetEditorLocked(item, lockSelection);
		RefreshLayerList();
		UpdatePropertyGrid();
		UpdateSelectionOverlay();
		UpdateSelectionCommands();
		MarkDirty();
	}

	/// <summary>
	/// Clears the element cache and rebuilds labels as "container / name", falling back to the
	/// control type when the name is blank.
	/// </summary>
	private void RefreshLayerList()
	{
		if (LayersList == null || _suspendLayerRefresh) return;
		_designElementsCache = null;
		_suppressLayerSelection = true;
		try
		{
			var items = GetAllDesignElements().Select(item =>
			{
				var type = item is FrameworkElement element ? ResolveSkinControlType(element) : item.GetType().Name;
				var name = ((item as FrameworkElement)?.Name ?? "");
				var label = string.IsNullOrWhiteSpace(name) ? type : name;
				var container = GetParentContainer(item);
				if (container != null && !string.IsNullOrWhiteSpace(container.Name))
					label = container.Name + " / " + label;
				return new LayerListItem(item, label, type);
			}).ToList();
			_designElementCount = items.Count;
			// The collection is replaced only when the element sequence differs; otherwise labels
			// are refreshed in place so the list keeps its item objects.
			if (items.Count != _layerItems.Count ||
			    !items.Select((item, index) => ReferenceEquals(item.Element, _layerItems[index].Element)).All(equal => equal))
			{
				_layerItems.Clear();
				foreach (var item in items) _layerItems.Add(item);
			}
			else
			{
				for (var index = 0; index < items.Count; index++)
					_layerItems[index].Refresh(items[index].Name, items[index].Type);
			}
			RefreshWindowSelector();
			SyncLayerSelectionCore();
		}
		finally
		{
			// Runs even if building the list throws, so layer selection events are not left
			// suppressed.
			_suppressLayerSelection = false;
		}
	}
	#endregion
}

/// <summary>
/// Row model for the layer list. Refresh raises PropertyChanged with a null property name, which
/// bindings treat as a change to all properties.
/// </summary>
public sealed class LayerListItem(UIElement element, string name, string type) : System.ComponentModel.INotifyPropertyChanged
{
	public UIElement Element { get; } = element;
	public string Name { get; private set; } = name;
	public string Type { get; private set; } = type;
	public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

	public void Refresh(string name, string type)
	{
		Name = name;
		Type = type;
		PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(null));
	}
}
