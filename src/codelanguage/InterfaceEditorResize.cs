/*
 * Resizes the selected design element as the pointer moves, handles the editor's keyboard
 * shortcuts and selection navigation, and manages property-grid edits. ResizeSelected rebuilds the
 * element's geometry from the position, size and pointer point saved when the drag began. It then
 * applies minimum sizes, grid rounding, per-control limits, aspect ratio and edge snapping, writes
 * the result back and refreshes the property values and the overlay. The key handler routes Ctrl
 * shortcuts to the toolbar handlers and handles nudging, Alt-resizing, Tab/Home/End selection and
 * Delete. Property-grid handlers save history before an edit and pass the committed row through a
 * shared field to a refresh step that waits until the dispatcher is idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace codelanguage;

public partial class InterfaceEditor
{
    /// <summary>
    /// Every call starts again from _resizeOriginalPosition, _resizeOriginalSize and _resizeStart,
    /// so repeated pointer moves in one drag never build on each other. The letters e, s, w and n
    /// in _resizeHandle name the edges being dragged, and a corner handle holds two of them.
    /// </summary>
    private void ResizeSelected(Point pointer)
    {
        if (_selectedElement is null) return;
        var dx = pointer.X - _resizeStart.X;
        var dy = pointer.Y - _resizeStart.Y;
        var isMain = IsMainWindow(_selectedElement);
        var left = _resizeOriginalPosition.X; var top = _resizeOriginalPosition.Y;
        var width = _resizeOriginalSize.Width; var height = _resizeOriginalSize.Height;
        // For the w and n edges the origin moves by the delta and the size shrinks by the same
        // amount, so the opposite edge stays put. For example, handle "nw" with dx=10 gives
        // left+10 and width-10.
        if (_resizeHandle.Contains('e')) width += dx;
        if (_resizeHandle.Contains('s')) height += dy;
        if (_resizeHandle.Contains('w')) { left += dx; width -= dx; }
        if (_resizeHandle.Contains('n')) { top += dy; height -= dy; }
        // The main window has a floor of 400x300 and every other element a floor of 16x16, applied
        // before grid rounding.
        width = Math.Max(isMain?400:16,width); height = Math.Max(isMain?300:16,height);
        // The main window is always pinned to the canvas origin.
        if (isMain) { left=0; top=0; }
        // Each value is rounded to the nearest multiple of GridSize. For example, with GridSize 8
        // a width of 203 gives 203/8=25.375, which rounds to 25, so the width becomes 200.
        if (ChkSnap.IsChecked == true) { width=Math.Round(width/GridSize)*GridSize; height=Math.Round(height/GridSize)*GridSize; left=Math.Round(left/GridSize)*GridSize; top=Math.Round(top/GridSize)*GridSize; }
        var (minW,maxW,minH,maxH,fixedRatio) = GetControlLimits(_selectedElement);
        width=Math.Clamp(width,minW,maxW); height=Math.Clamp(height,minH,maxH);
        var ratioApplied=false;
        // fixedRatio is width divided by height. The valid heights are the range allowed by both
        // the height limits and the width limits divided by the ratio. For example, minW 20 with
        // ratio 2 requires a height of at least 10.
        if (fixedRatio is { } ratio)
        {
            var ratioMinHeight=Math.Max(minW/ratio,minH);
            var ratioMaxHeight=Math.Min(maxW/ratio,maxH);
            // The ratio is skipped when that range is empty or a bound is infinite.
            if (double.IsFinite(ratioMinHeight) && double.IsFinite(ratioMaxHeight) && ratioMinHeight<=ratioMaxHeight)
            {
                var horizontal=_resizeHandle.Contains('e')||_resizeHandle.Contains('w'); var vertical=_resizeHandle.Contains('n')||_resizeHandle.Contains('s');
                // An edge handle lets its own axis decide the height. A corner handle uses
                // whichever axis changed more relative to its original size. For example, with an
                // original size of 100x50, a width of 130 (+30%) and a height of 55 (+10%), the
                // width wins and the height becomes 130/ratio.
                var candidateHeight=horizontal && !vertical ? width/ratio : vertical && !horizontal ? height : Math.Abs(width-_resizeOriginalSize.Width)/Math.Max(1,_resizeOriginalSize.Width)>=Math.Abs(height-_resizeOriginalSize.Height)/Math.Max(1,_resizeOriginalSize.Height) ? width/ratio : height;
                candidateHeight=Math.Clamp(candidateHeight,ratioMinHeight,ratioMaxHeight);
                width=ratio*candidateHeight; height=candidateHeight;
                // With the ratio forced, the west and north edges are placed again from the
                // original right and bottom edges, so those edges stay fixed.
                if (_resizeHandle.Contains('w')) left=_resizeOriginalPosition.X+_resizeOriginalSize.Width-width;
                if (_resizeHandle.Contains('n')) top=_resizeOriginalPosition.Y+_resizeOriginalSize.Height-height;
                ratioApplied=true;
            }
        }
        // The guides are cleared on every call, so the overlay never shows a snap line from an
        // earlier pointer move.
        _activeSnapX=_activeSnapY=null;
        // Edge snapping is skipped once the ratio has been applied, so a snap cannot break the
        // ratio.
        if (ChkSnap.IsChecked==true && !ratioApplied)
        {
            // origin turns the element's local left/top into the coordinate space that the snap
            // targets use.
            var canvas=GetElementCanvas(_selectedElement)??DesignCanvas; var origin=GetCanvasOrigin(canvas);
            // The targets are computed once per interaction and cached, leaving out the element
            // being resized. Item1 is used for horizontal positions and Item2 for vertical ones.
            var targets=_interactionSnapTargets??=GetSnapTargets(new HashSet<UIElement>{_selectedElement});
            var draggedRight=origin.X+left+width; var draggedBottom=origin.Y+top+height;
            // A snap is taken only if the element would keep a width of at least 16. East and west
            // are exclusive here, so only one horizontal edge snaps.
            if (_resizeHandle.Contains('e')) { var s=FindResizeSnapTarget(draggedRight,targets.Item1); if(s is {} x && x-(origin.X+left)>=16){width=x-origin.X-left;_activeSnapX=x;} }
            else if (_resizeHandle.Contains('w')) { var s=FindResizeSnapTarget(origin.X+left,targets.Item1); if(s is {} x && draggedRight-x>=16){width=draggedRight-x;left=x-origin.X;_activeSnapX=x;} }
            // The same rule applies vertically: the snap must leave a height of at least 16, and
            // only one of south or north is tried.
            if (_resizeHandle.Contains('s')) { var s=FindResizeSnapTarget(draggedBottom,targets.Item2); if(s is {} y && y-(origin.Y+top)>=16){height=y-origin.Y-top;_activeSnapY=y;} }
            else if (_resizeHandle.Contains('n')) { var s=FindResizeSnapTarget(origin.Y+top,targets.Item2); if(s is {} y && draggedBottom-y>=16){height=draggedBottom-y;top=y-origin.Y;_activeSnapY=y;} }
        }
        // The limits are clamped again because snapping can push the size past them. For west and
        // north handles, left and top are then recomputed so the original right and bottom edges
        // stay fixed.
        var widthAfter=Math.Clamp(width,minW,maxW); var heightAfter=Math.Clamp(height,minH,maxH);
        if (_resizeHandle.Contains('w')) left=_resizeOriginalPosition.X+_resizeOriginalSize.Width-widthAfter;
        if (_resizeHandle.Contains('n')) top=_resizeOriginalPosition.Y+_resizeOriginalSize.Height-heightAfter;
        width=widthAfter; height=heightAfter;
        // A change counts only when a dimension moves more than 0.01 from the size at the start of
        // the drag.
        var changed=Math.Abs(width-_resizeOriginalSize.Width)>.01 || Math.Abs(height-_resizeOriginalSize.Height)>.01;
        // The layout is captured for undo only on the first real change of a drag, while no
        // snapshot exists yet. _dragMoved then stays true for the rest of the drag.
        if (changed && !_dragMoved && _dragHistorySnapshot is null) _dragHistorySnapshot=CaptureLayout(); _dragMoved |= changed;
        // The main window only gets its size written, because its position is fixed at the origin.
        if (isMain) { SetControlDimension(_selectedElement,WidthProperty,width); SetControlDimension(_selectedElement,HeightProperty,height); }
        else if (_selectedElement is Border { Uid: "Child" or "SubWindow" } b)
        {
            // Child and SubWindow borders are sized through SetControlDimension, while other
            // elements get the raw properties. In every case besides the main window, negative
            // positions are clamped to 0.
            SetControlDimension(_selectedElement,WidthProperty,width); SetControlDimension(_selectedElement,HeightProperty,height); Canvas.SetLeft(_selectedElement,Math.Max(0,left)); Canvas.SetTop(_selectedElement,Math.Max(0,top));
        }
        else { _selectedElement.SetValue(WidthProperty,width); _selectedElement.SetValue(HeightProperty,height); Canvas.SetLeft(_selectedElement,Math.Max(0,left)); Canvas.SetTop(_selectedElement,Math.Max(0,top)); }
        UpdateGeometryPropertyValues();
        UpdateSelectionOverlay();
    }
    /// <summary>
    /// Writes the selected element's current geometry into the matching property rows as
    /// whole-number strings. A Left or Top that is not finite (unset) is shown as 0.
    /// </summary>
    private void UpdateGeometryPropertyValues()
    {
        if (_selectedElement is null) return;
        var left=double.IsFinite(Canvas.GetLeft(_selectedElement))?Canvas.GetLeft(_selectedElement):0;
        var top=double.IsFinite(Canvas.GetTop(_selectedElement))?Canvas.GetTop(_selectedElement):0;
        var width=GetElementSize(_selectedElement,WidthProperty); var height=GetElementSize(_selectedElement,HeightProperty);
        foreach (var item in _properties)
        {
            // screen_loc measures the vertical position upward from the canvas bottom to the
            // element's lower edge. For example, a canvas height of 600, top 100 and height 50
            // give "left,450".
            var value=item.Name switch { "Left"=>left.ToString("F0"),"Top"=>top.ToString("F0"),"Width"=>width.ToString("F0"),"Height"=>height.ToString("F0"),"screen_loc"=>$"{left:0},{DesignCanvas.Height-top-height:0}",_=>null };
            if (value is not null) item.RefreshValue(value);
        }
    }
    /// <summary>
    /// Returns the explicit size if it is finite and not negative. Otherwise it falls back to the
    /// measured DesiredSize, and then to 0, so an auto (NaN) size still yields a usable number.
    /// </summary>
    private static double GetElementSize(UIElement element,DependencyProperty property) { var value=(double)element.GetValue(property); if (double.IsFinite(value) && value>=0) return value; var measured=ReferenceEquals(property,WidthProperty)?element.DesiredSize.Width:element.DesiredSize.Height; return double.IsFinite(measured)?measured:0; }
    /// <summary>
    /// Reads a Canvas position, with unset (NaN) values turning into 0.
    /// </summary>
    private static double GetCanvasPosition(UIElement element,DependencyProperty property) { var value=(double)element.GetValue(property); return double.IsFinite(value)?value:0; }

    private void InterfaceEditor_KeyDown(object sender, KeyEventArgs e)
    {
        // While a text box or password box has focus, every key goes to the text field except
        // Escape, which returns focus to the canvas.
        if (Keyboard.FocusedElement is TextBoxBase or PasswordBox)
        {
            if (e.Key==Key.Escape) { DesignCanvas.Focus(); e.Handled=true; }
            return;
        }
        // Ctrl keys that are not listed fall through to the checks below.
        if ((Keyboard.Modifiers & ModifierKeys.Control)==ModifierKeys.Control)
            switch(e.Key)
            {
                case Key.N: Toolbar_New_Click(this,new RoutedEventArgs()); e.Handled=true; break;
                case Key.O: Toolbar_Open_Click(this,new RoutedEventArgs()); e.Handled=true; break;
                case Key.Z: Toolbar_Undo_Click(this,new RoutedEventArgs()); e.Handled=true; break;
                case Key.Y: Toolbar_Redo_Click(this,new RoutedEventArgs()); e.Handled=true; break;
                case Key.C: Toolbar_Copy_Click(this,new RoutedEventArgs()); e.Handled=true; break;
                case Key.X: Toolbar_Cut_Click(this,new RoutedEventArgs()); e.Handled=true; break;
                case Key.V: Toolbar_Paste_Click(this,new RoutedEventArgs()); e.Handled=true; break;
                case Key.D: Toolbar_Duplicate_Click(this,new RoutedEventArgs()); e.Handled=true; break;
                case Key.S: Toolbar_Save_Click(this,new RoutedEventArgs()); e.Handled=true; break;
                case Key.K: ToolboxSearch.Focus(); ToolboxSearch.SelectAll(); e.Handled=true; break;
                case Key.H: if(_selectedElement is not null) ToggleSelectedVisibility(); e.Handled=true; break;
                // With Shift held, int.MaxValue or int.MinValue is passed as the step to ask
                // MoveSelectedLayer for front-most or back-most.
                case Key.OemCloseBrackets: MoveSelectedLayer((Keyboard.Modifiers&ModifierKeys.Shift)==ModifierKeys.Shift?int.MaxValue:1); e.Handled=true; break;
                case Key.OemOpenBrackets: MoveSelectedLayer((Keyboard.Modifiers&ModifierKeys.Shift)==ModifierKeys.Shift?int.MinValue:-1); e.Handled=true; break;
                // The zoom changes in steps of 0.1 and is clamped to the slider's range.
                case Key.OemPlus or Key.Add: CanvasZoomSlider.Value=Math.Min(CanvasZoomSlider.Maximum,CanvasZoomSlider.Value+.1); e.Handled=true; break;
                case Key.OemMinus or Key.Subtract: CanvasZoomSlider.Value=Math.Max(CanvasZoomSlider.Minimum,CanvasZoomSlider.Value-.1); e.Handled=true; break;
                case Key.D0 or Key.NumPad0: ZoomToFit_Click(this,new RoutedEventArgs()); e.Handled=true; break;
                case Key.D1 or Key.NumPad1: ResetZoom_Click(this,new RoutedEventArgs()); e.Handled=true; break;
            }
        else if (e.Key==Key.F5) { Toolbar_Preview_Click(this,new RoutedEventArgs()); e.Handled=true; }
        // G toggles snapping whatever modifiers are held, and keeps both snap checkboxes in step.
        if (e.Key==Key.G) { ChkSnap.IsChecked=!(ChkSnap.IsChecked==true); ChkSnapTop.IsChecked=ChkSnap.IsChecked; e.Handled=true; return; }
        // Tab, Home and End choose a selection only when the canvas or the editor itself has
        // focus, so Tab still moves focus normally in other panels.
        if ((Equals(Keyboard.FocusedElement,DesignCanvas)||Equals(Keyboard.FocusedElement,this)) && e.Key==Key.Tab)
        { NavigateSelection((Keyboard.Modifiers&ModifierKeys.Shift)==0?1:-1); e.Handled=true; return; }
        if ((Equals(Keyboard.FocusedElement,DesignCanvas)||Equals(Keyboard.FocusedElement,this)) && e.Key is Key.Home or Key.End)
        {
            var all=GetAllDesignElements().ToArray(); if(all.Length>0) SelectElement(e.Key==Key.Home?all[0]:all[^1]); e.Handled=true; return;
        }
        if (e.Key==Key.Escape) { ToolboxSearch.Clear(); DesignCanvas.Focus(); e.Handled=true; return; }
        // Arrow keys act only when every selected element is unlocked and none is the main window.
        // Key.System is unwrapped because with Alt held the real arrow arrives in SystemKey.
        if (_selectedElement is not null && _selectedElements.All(item=>!IsEditorLocked(item) && !IsMainWindow(item)) && (e.Key==Key.System?e.SystemKey:e.Key) is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            // The step is 1 pixel, or GridSize when snapping is on; Shift makes it twice GridSize.
            var amount=(Keyboard.Modifiers&ModifierKeys.Shift)==0?(ChkSnap.IsChecked==true?GridSize:1):GridSize*2;
            if ((Keyboard.Modifiers&ModifierKeys.Alt)==ModifierKeys.Alt)
            {
                // Alt+arrow resizes only a single selection. Right and Down grow it, Left and Up
                // shrink it, with a floor of 16.
                if (_selectedElements.Count!=1) return; SaveHistory();
                var key=e.Key==Key.System?e.SystemKey:e.Key; var width=GetElementSize(_selectedElement,WidthProperty); var height=GetElementSize(_selectedElement,HeightProperty);
                if (key==Key.Left||key==Key.Right) SetControlDimension(_selectedElement,WidthProperty,Math.Max(16,width+(key==Key.Right?amount:-amount)));
                else SetControlDimension(_selectedElement,HeightProperty,Math.Max(16,height+(key==Key.Down?amount:-amount)));
                UpdatePropertyGrid(); UpdateSelectionOverlay(); MarkDirty(); e.Handled=true; return;
            }
            var dx=e.Key==Key.Left?-amount:e.Key==Key.Right?amount:0;
            var dy=e.Key==Key.Up?-amount:e.Key==Key.Down?amount:0;
            // For a single selection with snapping on, the delta is adjusted so the result lands
            // on the grid. For example, with GridSize 10, left 13 and dx 10, 23/10 rounds to 2, so
            // dx becomes 20-13=7.
            if (ChkSnap.IsChecked==true && _selectedElements.Count==1)
            {
                var left=double.IsFinite(Canvas.GetLeft(_selectedElement))?Canvas.GetLeft(_selectedElement):0;
                var top=double.IsFinite(Canvas.GetTop(_selectedElement))?Canvas.GetTop(_selectedElement):0;
                dx=Math.Round((left+dx)/GridSize)*GridSize-left;
                dy=Math.Round((top+dy)/GridSize)*GridSize-top;
            }
            // One history entry covers the nudge of the whole selection, and each element is
            // clamped at 0.
            SaveHistory();
            foreach(var element in _selectedElements){
                var left=double.IsFinite(Canvas.GetLeft(element))?Canvas.GetLeft(element):0;
                var top=double.IsFinite(Canvas.GetTop(element))?Canvas.GetTop(element):0;
                Canvas.SetLeft(element,Math.Max(0,left+dx)); Canvas.SetTop(element,Math.Max(0,top+dy));
            }
            UpdatePropertyGrid(); UpdateSelectionOverlay(); MarkDirty(); e.Handled=true;
        }
        else if (e.Key==Key.Delete && _selectedElement is not null) { DeleteSelection(); e.Handled=true; }
    }
    /// <summary>
    /// Moves the selection forward or backward with wraparound. With no current selection it starts
    /// at the first or last element. For example, with 5 elements, index 0 and direction -1 give
    /// (0-1+5)%5=4.
    /// </summary>
    private void NavigateSelection(int direction)
    {
        var elements=GetAllDesignElements().ToArray(); if(elements.Length==0) return;
        var index=Array.IndexOf(elements,_selectedElement); var next=index<0?(direction>0?0:elements.Length-1):(index+direction+elements.Length)%elements.Length;
        SelectElement(elements[next]);
    }

    private void ShowShortcutHelp_Click(object sender, RoutedEventArgs e) =>
        MessageBox.Show(
            "Ctrl+N New   Ctrl+O Open   Ctrl+S Save\nCtrl+Z Undo   Ctrl+Y Redo\nCtrl+X Cut   Ctrl+C Copy   Ctrl+V Paste   Ctrl+D Duplicate\nCtrl+K Search controls   F5 Preview   G Snap\nCtrl+0 Fit canvas   Ctrl+1 Reset zoom   Ctrl+mouse wheel Zoom to pointer\nArrow keys Nudge   Shift+Arrow Larger nudge   Alt+Arrow Resize\nCtrl+H Toggle visibility   Ctrl+[ / ] Change layer\nCtrl+Shift+[ / ] Send back / Bring front\nTab / Shift+Tab Select next / previous   Home / End First / last control\nDrag on empty canvas Select   Ctrl adds   Shift toggles",
            "Interface Editor Shortcuts", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Read-only rows cancel the edit. For editable rows, history is saved before the edit starts,
    /// so undo returns to the value from before the edit.
    /// </summary>
    private void PropertyGrid_BeginningEdit(object sender,
        DataGridBeginningEditEventArgs e)
    {
        if (e.Row.Item is PropertyItem { IsReadOnly: true })
        {
            e.Cancel = true;
            return;
        }
        _propertyGridEditActive = true;
        if (e.Row.Item is PropertyItem)
            SaveHistory();
    }

    /// <summary>
    /// Seeds the color dialog from the row's current value when it converts to a solid brush. A
    /// value that cannot be converted is ignored and the dialog default is kept.
    /// </summary>
    private void PropertyColor_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: PropertyItem item } ||
            item.IsReadOnly || IsEditorLocked(_selectedElement)) return;
        var dialog = new System.Windows.Forms.ColorDialog
        {
            FullOpen = true,
            AnyColor = true
        };
        try
        {
            if (new BrushConverter().ConvertFromString(item.Value) is
                System.Windows.Media.SolidColorBrush brush)
                dialog.Color = System.Drawing.Color.FromArgb(
                    brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B);
        }
        catch { }
        if (dialog.ShowDialog() !=
            System.Windows.Forms.DialogResult.OK) return;
        SaveHistory();
        // The chosen color is written as #RRGGBB with no alpha.
        item.Value =
            $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
        // An invalid value is reported in the status bar and skips marking the design dirty,
        // although the history entry above has already been saved.
        if (!item.IsValid)
        {
            StatusText.Text = "Invalid " + item.Name + ": " + item.Error;
            return;
        }
        MarkDirty();
        UpdateSelectionOverlay();
        RefreshLayerList();
    }

    private void PropertyGrid_CellEditEnding(object sender,
        DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit) return;
        // The committed row is stored here so the deferred step in RowEditEnding knows which item
        // was edited.
        _committedPropertyEdit = e.Row.Item as PropertyItem;
    }

    private void PropertyGrid_RowEditEnding(object sender,
        DataGridRowEditEndingEventArgs e)
    {
        var committed = e.EditAction == DataGridEditAction.Commit;
        // Deferred at ContextIdle so it runs after the grid finishes committing the cell. It
        // clears the edit flag and then handles the result in one of three ways. An invalid value
        // is shown and the view refreshed without marking dirty. A valid commit updates the
        // dependent views. A refresh held back during the edit through _propertyGridRefreshPending
        // is carried out now.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _propertyGridEditActive = false;
            var editedItem = committed ? _committedPropertyEdit : null;
            _committedPropertyEdit = null;
            if (editedItem is { IsValid: false })
            {
                _propertyView?.Refresh();
                PropertyGrid.ScrollIntoView(editedItem);
                StatusText.Text = "Invalid " + editedItem.Name + ": " + editedItem.Error;
                _propertyGridRefreshPending = false;
                return;
            }
            if (committed) {
                MarkDirty();
                UpdateSelectionOverlay();
                RefreshLayerList();
                UpdateSelectionCommands();
            }
            if (committed || _propertyGridRefreshPending)
                _propertyView?.Refresh();
            _propertyGridRefreshPending = false;
        }), DispatcherPriority.ContextIdle);
    }
}
