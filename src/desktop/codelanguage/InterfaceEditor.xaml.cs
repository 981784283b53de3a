/*
 * A WPF user control for visually laying out an interface on a fixed-size design canvas. It has
 * zoom, middle-button panning, rulers that create and remove guide lines, and a dotted grid whose
 * look follows the grid and snap options. The constructor binds the property grid and layer list
 * and wires mouse and keyboard handlers on the toolbox, the canvas and the surrounding scroll
 * viewer. Zoom is a layout transform on DesignSurface, which is the canvas plus the ruler strips.
 * Many fields hold drag, resize, marquee and history state between those handlers. Loading a file
 * and subscribing to the parent window's Closing event wait until the Loaded event.
 */
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace codelanguage;

public partial class InterfaceEditor : UserControl
{
    /// <summary>
    /// Thickness of the left and top ruler strips. SetDesignCanvasSize adds them to the canvas size
    /// to size DesignSurface, and UpdateRulers uses them to bottom-align the ticks.
    /// </summary>
    private const double RulerWidth = 28;
    private const double RulerHeight = 24;
    private const int MaximumHistorySnapshots = 100;
    private const long MaximumHistoryBytes = 32L * 1024 * 1024;
    /// <summary>
    /// AddGuide refuses new guides on an axis once that axis's list reaches this count.
    /// </summary>
    private const int MaximumGuidesPerAxis = 512;
    private const int MaximumImageDecodeDimension = 4096;
    private const long MaximumImageDecodePixels = 4096L * 4096;

    private static readonly DependencyProperty EditorLockedProperty =
        DependencyProperty.RegisterAttached("EditorLocked", typeof(bool), typeof(InterfaceEditor), new PropertyMetadata(false));
    /// <summary>
    /// The `is true` pattern gives false both for a null element and for an element where the
    /// attached property was never set.
    /// </summary>
    private static bool IsEditorLocked(UIElement? element) => element?.GetValue(EditorLockedProperty) is true;
    private static void SetEditorLocked(UIElement element, bool locked) => element.SetValue(EditorLockedProperty, locked);

    /// <summary>
    /// The Loaded handler reads this once; the file is opened only if the path exists when the
    /// control first loads.
    /// </summary>
    public string? InitialFilePath { get; set; }

    private readonly List<double> _verticalGuides = [];
    private readonly List<double> _horizontalGuides = [];
    private double? _activeSnapX;
    private double? _activeSnapY;
    private readonly HashSet<UIElement> _selectedElements = [];
    private ObservableCollection<PropertyItem> _properties = [];
    private UIElement? _selectedElement;
    private readonly ObservableCollection<LayerListItem> _layerItems = [];
    private ICollectionView? _propertyView;
    private bool _suppressLayerSelection;
    private bool _suspendLayerRefresh;
    private bool _updatingWindowSelector;
    private Point _paletteMouseDownPoint;
    private string? _palettePressedType;
    private bool _paletteDragStarted;
    private readonly List<Rectangle> _guideOverlayPool = [];
    private readonly List<Rectangle> _selectionOverlayPool = [];
    private readonly List<Rectangle> _resizeHandlePool = [];
    private readonly List<Line> _anchorOverlayPool = [];
    private readonly HashSet<UIElement> _marqueeSelectionScratch = [];
    private readonly HashSet<UIElement> _marqueeHitScratch = [];
    private string _lastPointerPositionText = "";
    private string _statusCachedElementType = "";
    private UIElement? _statusCachedElement;
    private List<UIElement>? _designElementsCache;
    private int _designElementCount;
    private Rectangle? _marqueeRectangle;
    private List<(UIElement Element, Rect Bounds)>? _marqueeCandidateBounds;
    private bool _isDragging;
    private bool _isMarqueeSelecting;
    private bool _isResizing;
    private bool _isPanning;
    private Point _panStartPoint;
    private double _panStartHorizontalOffset;
    private double _panStartVerticalOffset;
    private bool _dragMoved;
    private (double[] X, double[] Y)? _interactionSnapTargets;
    private Point _dragStart;
    private HashSet<UIElement>? _marqueeBaseSelection;
    private bool _marqueeToggleSelection;
    private UIElement? _dragElement;
    private Point _dragElementStartPos;
    private Dictionary<UIElement, Point>? _dragSelectionStartPositions;
    private Dictionary<Canvas, CpfSize>? _splitterStartSizes;
    private Point _resizeStart;
    private Size _resizeOriginalSize;
    private Point _resizeOriginalPosition;
    private string _resizeHandle = "";
    private string? _dragHistorySnapshot;
    private readonly Stack<string> _undoStack = [];
    private readonly Stack<string> _redoStack = [];
    private bool _restoringHistory;
    private bool _propertyGridEditActive;
    private bool _propertyGridRefreshPending;
    private PropertyItem? _committedPropertyEdit;
    private string? _filePath;
    private bool _legacyJsonDocument;
    private bool _hasUnsavedChanges;
    private bool _initialFileLoaded;
    /// <summary>
    /// The window whose Closing event currently has ParentWindow_Closing attached; it is kept so
    /// that handler can be detached or moved to another window.
    /// </summary>
    private Window? _closingWindow;

    public InterfaceEditor()
    {
        // Must run first, because every named element used below is created by the XAML.
        InitializeComponent();
        // Sends the XAML-declared size through the same validation as any other resize; an invalid
        // declared size would throw here.
        SetDesignCanvasSize(DesignCanvas.Width, DesignCanvas.Height);
        UpdateRulers();
        UpdateSelectionCommands();
        UpdateStatus();
        // The property grid binds to a filtered default view of _properties rather than the
        // collection itself, so FilterProperty decides which rows show.
        _propertyView = CollectionViewSource.GetDefaultView(_properties);
        _propertyView.Filter = FilterProperty;
        PropertyGrid.ItemsSource = _propertyView;
        LayersList.ItemsSource = _layerItems;
        RefreshWindowSelector();

        // The toolbar and panel snap checkboxes mirror each other. Setting IsChecked to the value
        // it already has raises no Checked or Unchecked event, so each toggle stops after one
        // round trip.
        ChkSnapTop.IsChecked = ChkSnap.IsChecked;
        ChkSnapTop.Checked += (_, _) => ChkSnap.IsChecked = true;
        ChkSnapTop.Unchecked += (_, _) => ChkSnap.IsChecked = false;
        ChkSnap.Checked += (_, _) => ChkSnapTop.IsChecked = true;
        ChkSnap.Unchecked += (_, _) => ChkSnapTop.IsChecked = false;

        Toolbox.PreviewMouseLeftButtonDown += Toolbox_PreviewMouseLeftButtonDown;
        Toolbox.PreviewMouseMove += Toolbox_PreviewMouseMove;
        Toolbox.PreviewMouseLeftButtonUp += Toolbox_PreviewMouseLeftButtonUp;
        Toolbox.PreviewKeyDown += Toolbox_PreviewKeyDown;
        RefreshLayerList();

        DesignCanvas.MouseMove += Canvas_MouseMove;
        DesignCanvas.MouseLeftButtonUp += Canvas_MouseLeftButtonUp;
        DesignScrollViewer.PreviewMouseDown += DesignScrollViewer_PreviewMouseDown;
        DesignScrollViewer.PreviewMouseMove += DesignScrollViewer_PreviewMouseMove;
        DesignScrollViewer.PreviewMouseUp += DesignScrollViewer_PreviewMouseUp;
        DesignScrollViewer.PreviewMouseWheel += DesignScrollViewer_PreviewMouseWheel;
        DesignScrollViewer.LostMouseCapture += DesignScrollViewer_LostMouseCapture;
        // Preview (tunneling) key handling lets the editor see keys before focused child controls
        // such as the property grid handle them.
        PreviewKeyDown += InterfaceEditor_KeyDown;
        DesignCanvas.LostMouseCapture += DesignCanvas_LostMouseCapture;
        Focusable = true;
        DesignCanvas.Focusable = true;
        Loaded += InterfaceEditor_Loaded;
        // Loaded fires again whenever the control re-enters the visual tree; _initialFileLoaded
        // keeps InitialFilePath from being reloaded over later edits.
        Loaded += delegate
        {
            if (!_initialFileLoaded && !string.IsNullOrWhiteSpace(InitialFilePath) && File.Exists(InitialFilePath))
            {
                _initialFileLoaded = true;
                _filePath = InitialFilePath;
                LoadInterfaceFile(InitialFilePath);
            }
        };
        Unloaded += InterfaceEditor_Unloaded;
    }

    public void OpenDocument(string path) => LoadInterfaceFile(path);

    /// <summary>
    /// Runs on every Loaded. If the host window is unchanged it returns early so Closing is not
    /// subscribed twice. Otherwise it moves the subscription from the old window to the new one.
    /// </summary>
    private void InterfaceEditor_Loaded(object sender, RoutedEventArgs e)
    {
        var currentWindow = Window.GetWindow(this);
        if (ReferenceEquals(currentWindow, _closingWindow))
            return;

        if (_closingWindow is not null)
            _closingWindow.Closing -= ParentWindow_Closing;
        _closingWindow = currentWindow;
        if (_closingWindow is not null)
            _closingWindow.Closing += ParentWindow_Closing;
    }

    /// <summary>
    /// Drops the Closing subscription when the control leaves the tree, so a window it no longer
    /// belongs to stops calling into it.
    /// </summary>
    private void InterfaceEditor_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_closingWindow is not null)
            _closingWindow.Closing -= ParentWindow_Closing;
        _closingWindow = null;
    }

    /// <summary>
    /// The null checks let this handler run before DesignSurface and CanvasZoomText are assigned. A
    /// LayoutTransform, unlike a RenderTransform, changes the measured size, so the scroll extent
    /// grows with zoom. A value of 1.25 shows as "125%".
    /// </summary>
    private void CanvasZoom_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (DesignSurface is null)
            return;

        var zoom = e.NewValue;
        DesignSurface.LayoutTransform = new ScaleTransform(zoom, zoom);
        if (CanvasZoomText is not null)
            CanvasZoomText.Text = $"{Math.Round(zoom * 100):0}%";
    }

    private void ResetZoom_Click(object sender, RoutedEventArgs e)
    {
        CanvasZoomSlider.Value = 1;
    }

    /// <summary>
    /// Without Ctrl the event passes through for normal scrolling. Each notch multiplies or divides
    /// the zoom by 1.1, clamped to the slider's range. If clamping leaves it unchanged, the event
    /// is still swallowed so the view does not scroll instead.
    /// </summary>
    private void DesignScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
            return;

        var oldZoom = CanvasZoomSlider.Value;
        var newZoom = Math.Clamp(oldZoom * (e.Delta > 0 ? 1.1 : 1 / 1.1), CanvasZoomSlider.Minimum, CanvasZoomSlider.Maximum);
        if (Math.Abs(newZoom - oldZoom) < 0.0001)
        {
            e.Handled = true;
            return;
        }

        // Converts the pointer to an unscaled surface coordinate so that point can stay under the
        // cursor. With offset 200, pointer 100, no padding and zoom 1, canvasX is 300. At zoom 1.1
        // the new offset is 300 × 1.1 − 100 = 230.
        var pointer = e.GetPosition(DesignScrollViewer);
        var canvasX = (DesignScrollViewer.HorizontalOffset + pointer.X - DesignScrollViewer.Padding.Left) / oldZoom;
        var canvasY = (DesignScrollViewer.VerticalOffset + pointer.Y - DesignScrollViewer.Padding.Top) / oldZoom;
        CanvasZoomSlider.Value = newZoom;

        // Deferred to Loaded priority so layout has applied the new transform first. Scrolling
        // before that would be clamped to the old, smaller extent.
        Dispatcher.BeginInvoke(() =>
        {
            DesignScrollViewer.ScrollToHorizontalOffset(
                canvasX * newZoom + DesignScrollViewer.Padding.Left - pointer.X);
            DesignScrollViewer.ScrollToVerticalOffset(
                canvasY * newZoom + DesignScrollViewer.Padding.Top - pointer.Y);
        }, DispatcherPriority.Loaded);
        e.Handled = true;
    }

    /// <summary>
    /// Middle-button panning stores the starting pointer and offsets. SubTree capture keeps move
    /// events arriving while the pointer is over child elements or outside the viewer.
    /// </summary>
    private void DesignScrollViewer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle)
            return;

        _isPanning = true;
        _panStartPoint = e.GetPosition(DesignScrollViewer);
        _panStartHorizontalOffset = DesignScrollViewer.HorizontalOffset;
        _panStartVerticalOffset = DesignScrollViewer.VerticalOffset;
        DesignScrollViewer.Cursor = Cursors.SizeAll;
        Mouse.Capture(DesignScrollViewer, CaptureMode.SubTree);
        e.Handled = true;
    }

    private void DesignScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isPanning)
            return;

        // Offsets are computed from the stored start values, not accumulated per move, so rounding
        // does not drift. Dragging 50 px right scrolls the offset 50 px left.
        var point = e.GetPosition(DesignScrollViewer);
        DesignScrollViewer.ScrollToHorizontalOffset(_panStartHorizontalOffset - (point.X - _panStartPoint.X));
        DesignScrollViewer.ScrollToVerticalOffset(_panStartVerticalOffset - (point.Y - _panStartPoint.Y));
        e.Handled = true;
    }

    private void DesignScrollViewer_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isPanning || e.ChangedButton != MouseButton.Middle)
            return;

        EndCanvasPan();
        e.Handled = true;
    }

    /// <summary>
    /// Ends the pan whenever capture is lost for any reason, so _isPanning cannot stay set without
    /// a matching button release.
    /// </summary>
    private void DesignScrollViewer_LostMouseCapture(object sender, MouseEventArgs e) => EndCanvasPan();

    private void EndCanvasPan()
    {
        if (!_isPanning)
            return;

        // The flag is cleared before capture is released, because releasing capture raises
        // LostMouseCapture, which re-enters this method and must return immediately.
        _isPanning = false;
        DesignScrollViewer.Cursor = null;
        if (ReferenceEquals(Mouse.Captured, DesignScrollViewer))
            Mouse.Capture(null);
    }

    /// <summary>
    /// Fits the whole surface, rulers included, inside the viewer with 44 px of margin and a 100 px
    /// floor. For an 844 × 644 viewer and a 800 × 600 canvas (828 × 624 surface), zoom is
    /// min(800/828, 600/624) ≈ 0.961.
    /// </summary>
    private void ZoomToFit_Click(object sender, RoutedEventArgs e)
    {
        if (DesignScrollViewer is null || DesignSurface.Width <= 0 || DesignSurface.Height <= 0)
            return;

        var availableWidth = Math.Max(100, DesignScrollViewer.ActualWidth - 44);
        var availableHeight = Math.Max(100, DesignScrollViewer.ActualHeight - 44);
        var zoom = Math.Min(availableWidth / DesignSurface.Width, availableHeight / DesignSurface.Height);
        CanvasZoomSlider.Value = Math.Clamp(zoom, CanvasZoomSlider.Minimum, CanvasZoomSlider.Maximum);
    }

    /// <summary>
    /// The selected item's Tag holds the grid step as text. With no selection or a non-numeric tag
    /// the step falls back to 5.
    /// </summary>
    private double GridSize
        => GridSizeCombo?.SelectedItem is ComboBoxItem { Tag: string text } && double.TryParse(text, out var value)
            ? value
            : 5;

    /// <summary>
    /// Rejects NaN, infinities, zero, negatives and anything above the document maximum before
    /// touching any control, so a bad size leaves the layout unchanged. A 800 × 600 canvas gives a
    /// 828 × 624 surface.
    /// </summary>
    private void SetDesignCanvasSize(double width, double height)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0 || width > DmfInterfaceDocument.MaximumCanvasDimension || height > DmfInterfaceDocument.MaximumCanvasDimension)
            throw new ArgumentOutOfRangeException(nameof(width), $"Interface dimensions must be finite and no larger than {DmfInterfaceDocument.MaximumCanvasDimension:0} pixels.");
        DesignCanvas.Width = width;
        DesignCanvas.Height = height;
        DesignSurface.Width = width + RulerWidth;
        DesignSurface.Height = height + RulerHeight;
        CanvasSizeText.Text = $"{width:0} × {height:0}";
        UpdateRulers();
    }

    /// <summary>
    /// Rebuilds every tick and label from scratch on each call. The null checks cover calls made
    /// before the named elements exist.
    /// </summary>
    private void UpdateRulers()
    {
        if (TopRuler is null || LeftRuler is null || DesignCanvas is null)
            return;

        TopRuler.Children.Clear();
        LeftRuler.Children.Clear();
        TopRuler.Width = DesignCanvas.Width;
        LeftRuler.Height = DesignCanvas.Height;

        var majorStep = GetRulerStep(DesignCanvas.Width);
        for (double x = 0; x <= DesignCanvas.Width; x += majorStep)
        {
            // Majors fall on multiples of 50. The tolerance absorbs floating-point error from
            // repeatedly adding the step. With step 10, ticks at 0, 50 and 100 are majors and get
            // 12 px ticks and labels.
            var major = Math.Abs(x / 50 - Math.Round(x / 50)) < 0.0001;
            double height = major ? 12 : 5;
            TopRuler.Children.Add(new Rectangle
            {
                Width = 1,
                Height = height,
                Fill = Brushes.SlateGray,
                IsHitTestVisible = false
            });
            Canvas.SetLeft(TopRuler.Children[^1], x);
            // Ticks hang from the ruler's bottom edge: a 12 px major starts at 12 and a 5 px minor
            // at 19.
            Canvas.SetTop(TopRuler.Children[^1], RulerHeight - height);
            if (major)
            {
                var label = new TextBlock
                {
                    Text = x.ToString("0"),
                    FontSize = 8,
                    Foreground = Brushes.DimGray,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(label, x + 2);
                Canvas.SetTop(label, 1);
                TopRuler.Children.Add(label);
            }
        }

        var majorHeightStep = GetRulerStep(DesignCanvas.Height);
        for (double y = 0; y <= DesignCanvas.Height; y += majorHeightStep)
        {
            var major = Math.Abs(y / 50 - Math.Round(y / 50)) < 0.0001;
            double width = major ? 12 : 5;
            LeftRuler.Children.Add(new Rectangle
            {
                Width = width,
                Height = 1,
                Fill = Brushes.SlateGray,
                IsHitTestVisible = false
            });
            Canvas.SetLeft(LeftRuler.Children[^1], RulerWidth - width);
            Canvas.SetTop(LeftRuler.Children[^1], y);
            if (major)
            {
                var label = new TextBlock
                {
                    Text = y.ToString("0"),
                    FontSize = 8,
                    Foreground = Brushes.DimGray,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(label, 1);
                Canvas.SetTop(label, y + 1);
                LeftRuler.Children.Add(label);
            }
        }
        UpdateSelectionOverlay();
    }

    /// <summary>
    /// Widens the step in tens as the dimension grows, so tick counts stay bounded. 800 gives 10,
    /// and 12000 gives ceil(1.2) × 10 = 20. The floor of 10 also keeps a zero dimension from
    /// producing a zero step and an endless loop.
    /// </summary>
    private static double GetRulerStep(double dimension)
        => Math.Max(10, Math.Ceiling(dimension / 1000 / 10) * 10);

    private void TopRuler_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A click on the top ruler places a vertical guide at that x, clamped to the canvas width.
        // Handling the event keeps the click from going further.
        var x = Math.Clamp(e.GetPosition(TopRuler).X, 0, DesignCanvas.Width);
        AddGuide(_verticalGuides, x);
        e.Handled = true;
    }

    private void LeftRuler_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var y = Math.Clamp(e.GetPosition(LeftRuler).Y, 0, DesignCanvas.Height);
        AddGuide(_horizontalGuides, y);
        e.Handled = true;
    }

    private void AddGuide(List<double> guides, double position)
    {
        if (!double.IsFinite(position))
            return;

        // A click within 1 px of an existing guide is treated as a duplicate and ignored.
        if (guides.Any(guide => Math.Abs(guide - position) < 1))
            return;
        if (guides.Count >= MaximumGuidesPerAxis)
        {
            StatusText.Text = $"An interface can have at most {MaximumGuidesPerAxis} guides per axis.";
            return;
        }
        guides.Add(position);
        UpdateSelectionOverlay();
    }

    private void TopRuler_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        RemoveNearestGuide(_verticalGuides, e.GetPosition(TopRuler).X);
        e.Handled = true;
    }

    private void LeftRuler_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        RemoveNearestGuide(_horizontalGuides, e.GetPosition(LeftRuler).Y);
        e.Handled = true;
    }

    /// <summary>
    /// Removes the guide closest to the right-click, but only within 12 px. With guides at 100 and
    /// 300, a click at 108 removes 100, while a click at 120 removes nothing. The empty check
    /// matters because MinBy throws on an empty sequence of ints.
    /// </summary>
    private void RemoveNearestGuide(List<double> guides, double position)
    {
        if (guides.Count == 0)
            return;
        var index = Enumerable.Range(0, guides.Count).MinBy(index => Math.Abs(guides[index] - position));
        if (Math.Abs(guides[index] - position) > 12)
            return;

        guides.RemoveAt(index);
        UpdateSelectionOverlay();
    }

    private void GridSize_Changed(object sender, SelectionChangedEventArgs e) => UpdateGridBrush();

    private void SnapVisual_Changed(object sender, RoutedEventArgs e) => UpdateGridBrush();

    private void GridVisual_Changed(object sender, RoutedEventArgs e) => UpdateGridBrush();

    private void UpdateGridBrush()
    {
        if (DesignGridBrush is null)
            return;

        // The floor of 1 keeps the tile viewport positive. Each tile is one grid cell holding one
        // dot at its corner.
        var size = Math.Max(1, GridSize);
        DesignGridBrush.Viewport = new Rect(0, 0, size, size);
        // The dots are strongest while snapping is on (0.28), faint when only shown (0.10), and
        // invisible when the grid is hidden.
        DesignGridBrush.Opacity = ChkShowGrid?.IsChecked == true
            ? ChkSnap?.IsChecked == true ? 0.28 : 0.10
            : 0;
        // The dot radius is 12% of the cell, clamped to 0.45–1.1. Size 5 gives 0.6, size 20 is
        // capped at 1.1, and size 1 is raised to 0.45.
        var radius = Math.Clamp(size * 0.12, 0.45, 1.1);
        DesignGridBrush.Drawing = new GeometryDrawing(
            Brushes.Gray,
            null,
            new EllipseGeometry(new Point(radius, radius), radius, radius));
    }
}
