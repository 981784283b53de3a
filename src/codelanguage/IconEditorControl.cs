/*
 * A WPF pixel editor for one frame of an icon state. The selected direction and frame are decoded
 * from PNG bytes into a Bgra32 WriteableBitmap, edited in place by mouse tools and whole-image
 * commands, then re-encoded to PNG and written back into the state. Changes to IconFile, State,
 * SelectedDir and SelectedFrame reload that bitmap, and RenderIconEditor rebuilds the canvas
 * children from it on every call. The mouse handlers share press, shape-preview and selection
 * fields across down, move, up and capture loss. Each edit first saves the frame's previous bytes
 * in a capped undo list whose entries swap with a redo stack, and a timer can cycle the frames for
 * playback.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Windows.Threading;

namespace codelanguage;

public class IconEditorControl : Control
{
    /// <summary>
    /// Because of Conditional("DEBUG"), calls to this method are compiled away in builds without
    /// the DEBUG symbol, and so is the evaluation of their arguments.
    /// </summary>
    [Conditional("DEBUG")]
    private static void DebugLog(string message)
    {
        Console.Error.WriteLine(message);
    }

    /// <summary>
    /// A new IconFile clears the selection, reloads the bitmap and redraws, but keeps SelectedFrame
    /// and SelectedDir as they are.
    /// </summary>
    public static readonly DependencyProperty IconFileProperty =
        DependencyProperty.Register(
            nameof(IconFile),
            typeof(CraftIconFile),
            typeof(IconEditorControl),
            new PropertyMetadata(null, OnIconFileChanged));

    /// <summary>
    /// A new State resets SelectedFrame and SelectedDir to 0 before reloading. Each reset fires
    /// OnFrameChanged only if that value was not already 0.
    /// </summary>
    public static readonly DependencyProperty StateProperty =
        DependencyProperty.Register(
            nameof(State),
            typeof(CraftIconFile.IconState),
            typeof(IconEditorControl),
            new PropertyMetadata(null, OnStateChanged));

    /// <summary>
    /// SelectedFrame and SelectedDir share OnFrameChanged and are used as given, with no range
    /// check in this control.
    /// </summary>
    public static readonly DependencyProperty SelectedFrameProperty =
        DependencyProperty.Register(
            nameof(SelectedFrame),
            typeof(int),
            typeof(IconEditorControl),
            new PropertyMetadata(0, OnFrameChanged));

    public static readonly DependencyProperty SelectedDirProperty =
        DependencyProperty.Register(
            nameof(SelectedDir),
            typeof(int),
            typeof(IconEditorControl),
            new PropertyMetadata(0, OnFrameChanged));

    /// <summary>
    /// Tool has no change callback, so switching tools does not end a press that is already in
    /// progress.
    /// </summary>
    public static readonly DependencyProperty ToolProperty =
        DependencyProperty.Register(
            nameof(Tool),
            typeof(IconTool),
            typeof(IconEditorControl),
            new PropertyMetadata(IconTool.Pencil));

    /// <summary>
    /// PrimaryColor is nullable, and every drawing path falls back to white when it is null.
    /// </summary>
    public static readonly DependencyProperty PrimaryColorProperty =
        DependencyProperty.Register(
            nameof(PrimaryColor),
            typeof(Color?),
            typeof(IconEditorControl),
            new PropertyMetadata(Colors.White));

    public static readonly DependencyProperty SecondaryColorProperty =
        DependencyProperty.Register(
            nameof(SecondaryColor),
            typeof(Color?),
            typeof(IconEditorControl),
            new PropertyMetadata(Colors.Black));

    /// <summary>
    /// ShowOnionSkin has no change callback, so toggling it shows up at the next RenderIconEditor
    /// call.
    /// </summary>
    public static readonly DependencyProperty ShowOnionSkinProperty =
        DependencyProperty.Register(
            nameof(ShowOnionSkin),
            typeof(bool),
            typeof(IconEditorControl),
            new PropertyMetadata(false));

    /// <summary>
    /// Zoom is the number of screen units per icon pixel. Pointer positions are divided by it and
    /// truncated, so at 16 an x of 40 maps to pixel 2. A change only redraws; the bitmap is
    /// untouched.
    /// </summary>
    public static readonly DependencyProperty ZoomProperty =
        DependencyProperty.Register(
            nameof(Zoom),
            typeof(double),
            typeof(IconEditorControl),
            new PropertyMetadata(16.0, OnZoomChanged));

    public CraftIconFile IconFile
    {
        get => (CraftIconFile)GetValue(IconFileProperty);
        set => SetValue(IconFileProperty, value);
    }

    public CraftIconFile.IconState State
    {
        get => (CraftIconFile.IconState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public int SelectedFrame
    {
        get => (int)GetValue(SelectedFrameProperty);
        set => SetValue(SelectedFrameProperty, value);
    }

    public int SelectedDir
    {
        get => (int)GetValue(SelectedDirProperty);
        set => SetValue(SelectedDirProperty, value);
    }

    public IconTool Tool
    {
        get => (IconTool)GetValue(ToolProperty);
        set => SetValue(ToolProperty, value);
    }

    public Color? PrimaryColor
    {
        get => (Color?)GetValue(PrimaryColorProperty);
        set => SetValue(PrimaryColorProperty, value);
    }

    public Color? SecondaryColor
    {
        get => (Color?)GetValue(SecondaryColorProperty);
        set => SetValue(SecondaryColorProperty, value);
    }

    public bool ShowOnionSkin
    {
        get => (bool)GetValue(ShowOnionSkinProperty);
        set => SetValue(ShowOnionSkinProperty, value);
    }

    public double Zoom
    {
        get => (double)GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, value);
    }

    /// <summary>
    /// FrameThumbnailsChanged and EditMade are raised after each write of frame bytes into the
    /// state. The two color events are raised only by the color picker, not when the color
    /// properties are set in other ways.
    /// </summary>
    public event MouseButtonEventHandler? FrameClick;
    public event EventHandler? FrameThumbnailsChanged;
    public event EventHandler? PrimaryColorChanged;
    public event EventHandler? SecondaryColorChanged;
    public event EventHandler? EditMade;

    /// <summary>
    /// This is the template's PART_Canvas. It stays null until OnApplyTemplate finds it, and
    /// rendering and mouse input return early while it is null.
    /// </summary>
    private Canvas? _canvas;
    /// <summary>
    /// Working copy of the selected frame. Edits land here first and reach State only through
    /// UpdateStateFromBitmap.
    /// </summary>
    private WriteableBitmap? _editBitmap;
    /// <summary>
    /// Set at mouse-down for Line, Rectangle and Ellipse. The snapshot holds the bitmap bytes from
    /// before the shape and is restored before each preview is redrawn.
    /// </summary>
    private Point? _startPoint;
    private byte[]? _shapeSnapshot;
    private bool _isMouseDown;
    private readonly Dictionary<(int x, int y), Rectangle> _pixels = new();
    private int _pixelX = 32;
    private int _pixelY = 32;

    /// <summary>
    /// Makes the control use the default style keyed by this type, whose template supplies the
    /// PART_Canvas that OnApplyTemplate looks for.
    /// </summary>
    static IconEditorControl()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(IconEditorControl), new FrameworkPropertyMetadata(typeof(IconEditorControl)));
    }

    /// <summary>
    /// The selection is cleared because its rectangle refers to the image that was shown before.
    /// </summary>
    private static void OnIconFileChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is IconEditorControl control)
        {
            control._selectionRect = null;
            control.UpdateEditBitmap();
            control.RenderIconEditor();
        }
    }

    private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is IconEditorControl control)
        {
            control.SelectedFrame = 0;
            control.SelectedDir = 0;
            control._selectionRect = null;
            control.UpdateEditBitmap();
            control.RenderIconEditor();
        }
    }

    /// <summary>
    /// The selection survives a change of frame or direction, so a rectangle copied in one frame
    /// can be pasted at the same place in another.
    /// </summary>
    private static void OnFrameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is IconEditorControl control)
        {
            control.UpdateEditBitmap();
            control.RenderIconEditor();
        }
    }

    // Reloads the selected frame into the canvas when its number stays but its slot now holds other pixels (Delete Frame).
    public void ReloadFrame()
    {
        UpdateEditBitmap();
        RenderIconEditor();
    }

    /// <summary>
    /// IsPlaying starts or stops the playback timer, and each tick advances SelectedFrame.
    /// </summary>
    public static readonly DependencyProperty IsPlayingProperty =
        DependencyProperty.Register(
            nameof(IsPlaying),
            typeof(bool),
            typeof(IconEditorControl),
            new PropertyMetadata(false, OnIsPlayingChanged));

    public static readonly DependencyProperty PlaybackFpsProperty =
        DependencyProperty.Register(
            nameof(PlaybackFps),
            typeof(double),
            typeof(IconEditorControl),
            new PropertyMetadata(4.0, OnPlaybackFpsChanged));

    public bool IsPlaying
    {
        get => (bool)GetValue(IsPlayingProperty);
        set => SetValue(IsPlayingProperty, value);
    }

    public double PlaybackFps
    {
        get => (double)GetValue(PlaybackFpsProperty);
        set => SetValue(PlaybackFpsProperty, value);
    }

    /// <summary>
    /// Created in the constructor, with its Interval kept in step with PlaybackFps.
    /// </summary>
    private DispatcherTimer _playbackTimer;

    private static void OnIsPlayingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is IconEditorControl control && control._playbackTimer != null)
        {
            bool playing = (bool)e.NewValue;
            if (playing)
            {
                control._playbackTimer.Start();
            }
            else
            {
                control._playbackTimer.Stop();
            }
        }
    }

    private static void OnPlaybackFpsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is IconEditorControl control && control._playbackTimer != null)
        {
            double fps = (double)e.NewValue;
            // At 4 fps the interval is 0.25 s. Any fps at or below 0.1, including 0 or a negative
            // value, is clamped to 0.1, giving 10 s and avoiding division by zero.
            control._playbackTimer.Interval = TimeSpan.FromSeconds(1.0 / Math.Max(0.1, fps));
        }
    }

    /// <summary>
    /// Frame 3 of 4 wraps to (3 + 1) % 4 = 0, and Math.Max keeps the modulo away from zero when
    /// FrameCount is 0. Setting SelectedFrame reloads through OnFrameChanged only if the value
    /// changes. The explicit calls also cover a single frame, where the frame stays 0 and no
    /// callback fires.
    /// </summary>
    private void PlaybackTick()
    {
        if (State is null) return;
        int frames = Math.Max(1, State.FrameCount);
        SelectedFrame = (SelectedFrame + 1) % frames;
        UpdateEditBitmap();
        RenderIconEditor();
    }

    /// <summary>
    /// The constructor reads the default PlaybackFps of 4.0, so the timer starts at a 250 ms
    /// interval but is not started until IsPlaying becomes true.
    /// </summary>
    public IconEditorControl()
    {
        _playbackTimer = new DispatcherTimer();
        _playbackTimer.Tick += (_, __) => PlaybackTick();
        _playbackTimer.Interval = TimeSpan.FromSeconds(1.0 / Math.Max(0.1, PlaybackFps));
    }

    private static void OnZoomChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is IconEditorControl control)
        {
            control.RenderIconEditor();
        }
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // Without a Canvas named PART_Canvas no handlers are attached, and RenderIconEditor draws
        // nothing.
        _canvas = GetTemplateChild("PART_Canvas") as Canvas;
        if (_canvas is not null)
        {
            _canvas.MouseDown += OnCanvasMouseDown;
            _canvas.MouseUp += OnCanvasMouseUp;
            _canvas.MouseMove += OnCanvasMouseMove;
            _canvas.MouseLeave += OnCanvasMouseLeave;
            _canvas.LostMouseCapture += OnCanvasLostMouseCapture;
        }

        RenderIconEditor();
        UpdateEditBitmap();
    }

    /// <summary>
    /// Starts a press. The color picker and the select tool finish here; the other tools draw now
    /// or prepare a shape preview.
    /// </summary>
    private void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_canvas is null || State is null)
            return;

        _isMouseDown = true;
        // Capturing the mouse keeps move and up events coming when the pointer leaves the canvas,
        // so positions can then lie outside the icon.
        _canvas.CaptureMouse();
        _canvas.Focus();

        // Each press starts a new stroke, so the first edit below records exactly one undo entry
        // for it.
        _strokeUndoSaved = false;

        var point = e.GetPosition(_canvas);
        // The cast truncates toward zero, so a small negative offset such as -3 at zoom 16 gives
        // -0.1875 and becomes pixel 0, not -1.
        var pixelX = (int)(point.X / Zoom);
        var pixelY = (int)(point.Y / Zoom);

        var w = State.Width;
        var h = State.Height;

        // The picker reads the bitmap without recording undo. The left button sets PrimaryColor
        // and the right button sets SecondaryColor; other buttons do nothing.
        if (Tool == IconTool.PickColor)
        {
            if (pixelX >= 0 && pixelY >= 0 && pixelX < w && pixelY < h)
            {
                var picked = GetPixel(pixelX, pixelY, w, h);
                if (e.ChangedButton == MouseButton.Left) { PrimaryColor = picked; PrimaryColorChanged?.Invoke(this, EventArgs.Empty); }
                else if (e.ChangedButton == MouseButton.Right) { SecondaryColor = picked; SecondaryColorChanged?.Invoke(this, EventArgs.Empty); }
            }
            return;
        }

        // Begins a rubber-band selection and drops the old rectangle. The rectangle itself is
        // built in OnCanvasMouseMove.
        if (Tool == IconTool.Select)
        {
            _isSelecting = true;
            _selectionStartPoint = point;
            _selectionRect = null;
            return;
        }

        // Saving here makes the whole stroke one undo step. The later DrawPixel calls find the
        // stroke flag already set and add nothing.
        SaveUndoIfNeeded();

        switch (Tool)
        {
            case IconTool.Pencil:
            case IconTool.Eraser:
                DrawPixel(pixelX, pixelY);
                break;

            case IconTool.Fill:
                if (pixelX >= 0 && pixelY >= 0 && pixelX < w && pixelY < h)
                    DrawFill(pixelX, pixelY, PrimaryColor ?? Colors.White, w, h);
                break;

            // Line, Rectangle and Ellipse only remember the start point and a snapshot; nothing is
            // drawn until the mouse moves or is released.
            default:
                _startPoint = point;
                if (_editBitmap is not null)
                {
                    // The snapshot is sized from State.Width and State.Height, as is the restore
                    // in DrawShape.
                    _shapeSnapshot = new byte[w * h * 4];
                    _editBitmap.CopyPixels(_shapeSnapshot, w * 4, 0);
                }
                break;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Acts only between a press on this canvas and its release or loss of capture.
    /// </summary>
    private void OnCanvasMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isMouseDown || _canvas is null || State is null)
            return;

        var point = e.GetPosition(_canvas);
        var x = (int)(point.X / Zoom);
        var y = (int)(point.Y / Zoom);

        if (_isSelecting && Tool == IconTool.Select && _selectionStartPoint is Point sp)
        {
            // Example: a start pixel of (5,3) and a current pixel of (2,7) on a 32×32 state give
            // the origin (2,3), width min(30, 4) = 4 and height min(29, 5) = 5. Width and height
            // are clamped to the state's edges and never go below 0.
            int x1 = (int)(sp.X / Zoom), y1 = (int)(sp.Y / Zoom);
            int x2 = (int)(point.X / Zoom), y2 = (int)(point.Y / Zoom);
            int sx = Math.Max(0, Math.Min(x1, x2)), sy = Math.Max(0, Math.Min(y1, y2));
            _selectionRect = new System.Windows.Int32Rect(sx, sy, Math.Max(0, Math.Min(State.Width - sx, Math.Abs(x2 - x1) + 1)), Math.Max(0, Math.Min(State.Height - sy, Math.Abs(y2 - y1) + 1)));
            RenderIconEditor();
            return;
        }

        // Each move event sets only the pixel under the pointer, so positions between two events
        // are not joined into a line.
        if (Tool == IconTool.Pencil || Tool == IconTool.Eraser)
        {
            DrawPixel(x, y);
        }
        else if (_startPoint is Point start)
        {
            // Draws a preview only: commit is false, so the state is not written until mouse-up.
            DrawShape(start, point, commit: false);
        }
    }

    /// <summary>
    /// _selectionRect is in icon pixels. The clipboard keeps its pixels as tightly packed BGRA rows
    /// of _clipboardW × _clipboardH.
    /// </summary>
    private bool _isSelecting;
    private Point? _selectionStartPoint;
    private System.Windows.Int32Rect? _selectionRect;
    private byte[]? _clipboardPixels;
    private int _clipboardW, _clipboardH;

    private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
    {
        // A shape is committed only if the press began on this canvas, using the release position
        // as its end point.
        if (_isMouseDown && _startPoint is Point start && _canvas is not null)
            DrawShape(start, e.GetPosition(_canvas), commit: true);
        // The snapshot is cleared before capture is released, so OnCanvasLostMouseCapture, which
        // the release triggers, does not treat the committed shape as an unfinished preview.
        _shapeSnapshot = null;
        _isMouseDown = false;
        _strokeUndoSaved = false;
        _startPoint = null;
        if (_isSelecting)
        {
            _isSelecting = false;
            _selectionStartPoint = null;
        }
        if (_canvas?.IsMouseCaptured == true)
            _canvas.ReleaseMouseCapture();
    }

    private void OnCanvasMouseLeave(object sender, MouseEventArgs e)
    {
    }

    /// <summary>
    /// Runs after every capture release, including a normal mouse-up; by then the snapshot is
    /// already null and only the flags are reset.
    /// </summary>
    private void OnCanvasLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (_shapeSnapshot is not null)
        {
            // the shape never reached mouse-up: drop its preview
            _shapeSnapshot = null;
            // The preview lived only in the bitmap, so reloading from State restores the frame as
            // it was before the press.
            UpdateEditBitmap();
            RenderIconEditor();
        }
        _isMouseDown = false;
        _isSelecting = false;
        _selectionStartPoint = null;
        _startPoint = null;
        _strokeUndoSaved = false;
    }

    /// <summary>
    /// Sets one pixel and commits it straight away. Each call copies the whole bitmap, writes it
    /// back, re-encodes the PNG and raises both events.
    /// </summary>
    private void DrawPixel(int x, int y)
    {
        if (State is null || _editBitmap is null)
            return;

        var w = State.Width;
        var h = State.Height;
        if (x < 0 || y < 0 || x >= w || y >= h)
            return;

        SaveUndoIfNeeded();

        // The eraser writes Colors.Transparent, whose bytes are 255, 255, 255, 0. A blank bitmap
        // and the zeroing commands hold 0, 0, 0, 0 instead, and DrawFill compares full ARGB, so it
        // treats the two as different colors.
        var color = Tool == IconTool.Eraser
            ? Colors.Transparent
            : PrimaryColor ?? Colors.White;

        // Pixels are 4 bytes in row-major BGRA order: x=3, y=2 on a 32-wide image gives (2×32 +
        // 3)×4 = 268.
        var offset = (y * w + x) * 4;
        var buffer = new byte[w * h * 4];
        _editBitmap.CopyPixels(buffer, w * 4, 0);
        buffer[offset++] = color.B;
        buffer[offset++] = color.G;
        buffer[offset++] = color.R;
        buffer[offset] = color.A;

        _editBitmap.WritePixels(new Int32Rect(0, 0, w, h), buffer, w * 4, 0);
        UpdateStateFromBitmap(w, h);
        RenderIconEditor();
    }

    // Draws the shape over the mouse-down snapshot; commit writes it to the state (once, on mouse-up).
    private void DrawShape(Point start, Point end, bool commit)
    {
        if (State is null || _editBitmap is null)
            return;

        // The end point may lie outside the canvas because of mouse capture. Each shape routine
        // clips its own points instead of clamping the end.
        var x1 = (int)(start.X / Zoom);
        var y1 = (int)(start.Y / Zoom);
        var x2 = (int)(end.X / Zoom);
        var y2 = (int)(end.Y / Zoom);
        var w = State.Width;
        var h = State.Height;
        var color = PrimaryColor ?? Colors.White;
        // Restoring the pre-press snapshot first means each preview replaces the previous one
        // rather than piling up on top of it.
        if (_shapeSnapshot is not null)
            _editBitmap.WritePixels(new Int32Rect(0, 0, w, h), _shapeSnapshot, w * 4, 0);

        switch (Tool)
        {
            case IconTool.Line:
                DrawLine(x1, y1, x2, y2, color, w, h);
                break;

            case IconTool.Rectangle:
                DrawRectangle(x1, y1, x2, y2, color, w, h);
                break;

            case IconTool.Ellipse:
                DrawEllipse(x1, y1, x2, y2, color, w, h);
                break;

            case IconTool.Fill:
                DrawFill(x1, y1, color, w, h);
                break;
        }
        if (commit)
            UpdateStateFromBitmap(w, h);
    }

    /// <summary>
    /// Bresenham's line algorithm. For (0,0) to (4,2) it sets (0,0), (1,0), (2,1), (3,1) and (4,2).
    /// </summary>
    private void DrawLine(int x1, int y1, int x2, int y2, Color color, int w, int h)
    {
        var dx = Math.Abs(x2 - x1);
        var dy = Math.Abs(y2 - y1);
        var sx = x1 < x2 ? 1 : -1;
        var sy = y1 < y2 ? 1 : -1;
        var err = dx - dy;

        while (true)
        {
            // Points off the canvas are skipped, but stepping goes on, so the visible part of a
            // partly off-canvas line is still drawn.
            if (x1 >= 0 && x1 < w && y1 >= 0 && y1 < h)
                SetPixel(x1, y1, color, w, h);

            if (x1 == x2 && y1 == y2) break;
            var e2 = 2 * err;
            if (e2 > -dy) { err -= dy; x1 += sx; }
            if (e2 < dx) { err += dx; y1 += sy; }
        }
    }

    /// <summary>
    /// Draws only the outline. Each edge is clipped on its own, so a rectangle that extends past
    /// the canvas keeps its visible edges.
    /// </summary>
    private void DrawRectangle(int x1, int y1, int x2, int y2, Color color, int w, int h)
    {
        var minX = Math.Min(x1, x2);
        var minY = Math.Min(y1, y2);
        var maxX = Math.Max(x1, x2);
        var maxY = Math.Max(y1, y2);

        for (int x = minX; x <= maxX; x++)
        {
            if (x >= 0 && x < w)
            {
                if (minY >= 0 && minY < h) SetPixel(x, minY, color, w, h);
                if (maxY >= 0 && maxY < h) SetPixel(x, maxY, color, w, h);
            }
        }

        for (int y = minY; y <= maxY; y++)
        {
            if (y >= 0 && y < h)
            {
                if (minX >= 0 && minX < w) SetPixel(minX, y, color, w, h);
                if (maxX >= 0 && maxX < w) SetPixel(maxX, y, color, w, h);
            }
        }
    }

    /// <summary>
    /// The center and radii come from integer halving. For (1,1) to (6,4) the center is (3,2) with
    /// rx 2 and ry 1, so the ellipse spans x 1 to 5 and never reaches 6.
    /// </summary>
    private void DrawEllipse(int x1, int y1, int x2, int y2, Color color, int w, int h)
    {
        var cx = (x1 + x2) / 2;
        var cy = (y1 + y2) / 2;
        var rx = Math.Abs(x2 - x1) / 2;
        var ry = Math.Abs(y2 - y1) / 2;

        var r2x = rx * rx;
        var r2y = ry * ry;
        var x = 0;
        var y = ry;
        var p = 0;

        // The first region starts at the top (0, ry) and steps x while the curve is flatter than
        // 45°. The sign of p decides when y also steps down. All four mirrored points are set each
        // step.
        while (y >= 0 && x * x * r2y <= y * y * r2x)
        {
            if (cx + x >= 0 && cx + x < w && cy + y >= 0 && cy + y < h) SetPixel(cx + x, cy + y, color, w, h);
            if (cx - x >= 0 && cx - x < w && cy + y >= 0 && cy + y < h) SetPixel(cx - x, cy + y, color, w, h);
            if (cx + x >= 0 && cx + x < w && cy - y >= 0 && cy - y < h) SetPixel(cx + x, cy - y, color, w, h);
            if (cx - x >= 0 && cx - x < w && cy - y >= 0 && cy - y < h) SetPixel(cx - x, cy - y, color, w, h);
            if (p >= 0) { y--; p += 2 * r2y; }
            x++;
            p += r2x * ((2 * x + 1) * (2 * x + 1) - 1);
        }

        // The second region starts at (rx, 0) and steps y while the curve is steeper, stepping x
        // inward when p is not negative.
        x = rx;
        y = 0;
        p = 0;
        while (x >= 0 && x * x * r2y >= y * y * r2x)
        {
            if (cx + x >= 0 && cx + x < w && cy + y >= 0 && cy + y < h) SetPixel(cx + x, cy + y, color, w, h);
            if (cx - x >= 0 && cx - x < w && cy + y >= 0 && cy + y < h) SetPixel(cx - x, cy + y, color, w, h);
            if (cx + x >= 0 && cx + x < w && cy - y >= 0 && cy - y < h) SetPixel(cx + x, cy - y, color, w, h);
            if (cx - x >= 0 && cx - x < w && cy - y >= 0 && cy - y < h) SetPixel(cx - x, cy - y, color, w, h);
            if (p < 0) { y++; p += 2 * r2x; }
            else { x--; p -= r2y * (2 * x - 1); }
        }
    }

    /// <summary>
    /// A 4-connected breadth-first flood fill that matches exact ARGB equality, then writes the
    /// state once when it finishes.
    /// </summary>
    private void DrawFill(int x, int y, Color color, int w, int h)
    {
        var targetColor = GetPixel(x, y, w, h);
        // If the target already has the fill color there is nothing to change, so the method
        // returns without encoding or raising events.
        if (targetColor == color) return;

        var queue = new Queue<(int x, int y)>();
        queue.Enqueue((x, y));
        var visited = new HashSet<(int, int)>();

        while (queue.Count > 0)
        {
            var (cx, cy) = queue.Dequeue();
            // A point can be queued several times, from different neighbours, before it is
            // processed. The visited set and the bounds check drop repeats and out-of-range points
            // before GetPixel is reached.
            if (visited.Contains((cx, cy))) continue;
            if (cx < 0 || cy < 0 || cx >= w || cy >= h) continue;

            var currentColor = GetPixel(cx, cy, w, h);
            if (currentColor != targetColor) continue;

            SetPixel(cx, cy, color, w, h);
            visited.Add((cx, cy));

            queue.Enqueue((cx + 1, cy));
            queue.Enqueue((cx - 1, cy));
            queue.Enqueue((cx, cy + 1));
            queue.Enqueue((cx, cy - 1));
        }
        UpdateStateFromBitmap(w, h);
    }

    /// <summary>
    /// Copies the whole bitmap for each read. Callers must pass in-range coordinates, because the
    /// offset is not checked.
    /// </summary>
    private Color GetPixel(int x, int y, int w, int h)
    {
        if (_editBitmap is null) return Colors.Transparent;
        var buffer = new byte[w * h * 4];
        _editBitmap.CopyPixels(buffer, w * 4, 0);
        var offset = (y * w + x) * 4;
        return Color.FromArgb(buffer[offset + 3], buffer[offset + 2], buffer[offset + 1], buffer[offset]);
    }

    /// <summary>
    /// Also copies and rewrites the whole bitmap for one pixel, without a bounds check and without
    /// touching State. Callers commit through UpdateStateFromBitmap.
    /// </summary>
    private void SetPixel(int x, int y, Color color, int w, int h)
    {
        if (_editBitmap is null) return;
        var buffer = new byte[w * h * 4];
        _editBitmap.CopyPixels(buffer, w * 4, 0);
        var offset = (y * w + x) * 4;
        buffer[offset++] = color.B;
        buffer[offset++] = color.G;
        buffer[offset++] = color.R;
        buffer[offset] = color.A;
        _editBitmap.WritePixels(new Int32Rect(0, 0, w, h), buffer, w * 4, 0);
    }

    /// <summary>
    /// Commits the working bitmap. It encodes the full image as PNG and stores it in the state at
    /// SelectedDir and SelectedFrame, so edits always target the frame currently shown.
    /// </summary>
    private void UpdateStateFromBitmap(int w, int h)
    {
        if (_editBitmap is null) return;

        var buffer = new byte[w * h * 4];
        _editBitmap.CopyPixels(buffer, w * 4, 0);

        var pngBytes = EncodePng(_editBitmap);
        State?.SetFrame(SelectedDir, SelectedFrame, pngBytes);
        IconFile?.MarkModified();

        FrameThumbnailsChanged?.Invoke(this, EventArgs.Empty);
        EditMade?.Invoke(this, EventArgs.Empty);
    }

    private byte[] EncodePng(WriteableBitmap bitmap)
    {
        using var stream = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        // BitmapFrame.Create wraps the WriteableBitmap, so the PNG keeps its Bgra32 pixels, alpha
        // included.
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Rebuilds every canvas child from scratch. From bottom to top: the previous frame as onion
    /// skin, the working bitmap, the next frame, the selection, then the grid.
    /// </summary>
    public void RenderIconEditor()
    {
        if (_canvas is null || State is null) return;

        _canvas.Children.Clear();

        var w = State.Width;
        var h = State.Height;

        // The canvas is sized from the state, for example 32 × 16 = 512 units for a 32-pixel state
        // at zoom 16.
        _canvas.Width = w * Zoom;
        _canvas.Height = h * Zoom;

        if (_editBitmap is not null)
        {
            // Onion skin logic: render previous frame at low opacity below
            if (ShowOnionSkin && State.FrameCount > 1)
            {
                // The index wraps, so at frame 0 of 4 the previous frame is (0 - 1 + 4) % 4 = 3.
                // With one frame no onion skin is drawn.
                var prevFrame = (SelectedFrame - 1 + State.FrameCount) % State.FrameCount;
                var prevThumb = GetFrameThumbnail(SelectedDir, prevFrame);
                if (prevThumb != null)
                {
                    var onion = new Image
                    {
                        Source = prevThumb,
                        Width = w * Zoom,
                        Height = h * Zoom,
                        Stretch = Stretch.Uniform,
                        Opacity = 0.32
                    };
                    // Nearest-neighbour scaling shows each icon pixel as a sharp block rather than
                    // blurring it.
                    RenderOptions.SetBitmapScalingMode(onion, BitmapScalingMode.NearestNeighbor);
                    Canvas.SetLeft(onion, 0);
                    Canvas.SetTop(onion, 0);
                    _canvas.Children.Add(onion);
                }
            }

            // The image box is sized from the state's dimensions, not the bitmap's, and stretched
            // uniformly into it.
            var image = new Image
            {
                Source = _editBitmap,
                Width = w * Zoom,
                Height = h * Zoom,
                Stretch = Stretch.Uniform,
                SnapsToDevicePixels = true
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
            Canvas.SetLeft(image, 0);
            Canvas.SetTop(image, 0);
            _canvas.Children.Add(image);

            // The next frame (overlay frame) should appear at low opacity above the current frame
            if (ShowOnionSkin && State.FrameCount > 1)
            {
                var nextFrame = (SelectedFrame + 1) % State.FrameCount;
                var nextThumb = GetFrameThumbnail(SelectedDir, nextFrame);
                if (nextThumb != null)
                {
                    var onion = new Image
                    {
                        Source = nextThumb,
                        Width = w * Zoom,
                        Height = h * Zoom,
                        Stretch = Stretch.Uniform,
                        Opacity = 0.18
                    };
                    RenderOptions.SetBitmapScalingMode(onion, BitmapScalingMode.NearestNeighbor);
                    Canvas.SetLeft(onion, 0);
                    Canvas.SetTop(onion, 0);
                    _canvas.Children.Add(onion);
                }
            }

            // The selection is drawn as a translucent black box with a black border, placed by
            // converting icon pixels to canvas units.
            if (_selectionRect.HasValue)
            {
                var sel = _selectionRect.Value;
                var selRect = new Rectangle
                {
                    Width = sel.Width * Zoom,
                    Height = sel.Height * Zoom,
                    Stroke = System.Windows.Media.Brushes.Black,
                    StrokeThickness = 1,
                    Fill = new SolidColorBrush(Color.FromArgb(48, 0, 0, 0))
                };
                Canvas.SetLeft(selRect, sel.X * Zoom);
                Canvas.SetTop(selRect, sel.Y * Zoom);
                _canvas.Children.Add(selRect);
            }
        }

        // The grid adds one Rectangle per icon pixel, which is 1024 elements for 32×32 on every
        // render. Below zoom 4 it is skipped.
        if (Zoom >= 4)
        {
            for (int py = 0; py < h; py++)
            {
                for (int px = 0; px < w; px++)
                {
                    var overlay = new Rectangle
                    {
                        Width = Zoom - 0.5,
                        Height = Zoom - 0.5,
                        Fill = System.Windows.Media.Brushes.Transparent,
                        Stroke = new SolidColorBrush(Color.FromRgb(51, 51, 51)),
                        StrokeThickness = 0.5
                    };
                    Canvas.SetLeft(overlay, px * Zoom);
                    Canvas.SetTop(overlay, py * Zoom);
                    _canvas.Children.Add(overlay);
                }
            }
        }
    }

    /// <summary>
    /// Loads the selected direction and frame into a fresh, editable bitmap, so edits never share
    /// pixels with the decoded source.
    /// </summary>
    private void UpdateEditBitmap()
    {
        if (State is null)
        {
            _editBitmap = null;
            return;
        }

        var pngData = State.GetFrame(SelectedDir, SelectedFrame);
        // A PNG needs at least its 8-byte signature. Missing or shorter data gives a blank bitmap
        // of the state's size, filled with all-zero pixels.
        if (pngData is null || pngData.Length < 8)
        {
            _editBitmap = new WriteableBitmap(State.Width, State.Height, 96, 96, PixelFormats.Bgra32, null);
            return;
        }

        try
        {
            using var stream = new MemoryStream(pngData);
            // OnLoad reads all the pixels during decoding, so the stream can be disposed at the
            // end of the block.
            var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var frame = decoder.Frames[0];
            // Converting to Bgra32 keeps the B, G, R, A byte offsets used throughout this class
            // valid whatever format the PNG was stored in.
            var converted = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            // The size comes from the PNG itself. The pixel code that sizes its buffers from
            // State.Width and State.Height expects the two to match.
            _editBitmap = new WriteableBitmap(converted.PixelWidth, converted.PixelHeight, converted.DpiX, converted.DpiY, PixelFormats.Bgra32, null);
            var stride = converted.PixelWidth * 4;
            var buf = new byte[stride * converted.PixelHeight];
            converted.CopyPixels(buf, stride, 0);
            _editBitmap.WritePixels(new Int32Rect(0, 0, converted.PixelWidth, converted.PixelHeight), buf, stride, 0);
        }
        catch
        {
            // Any decoding failure falls back to a blank bitmap instead of throwing.
            _editBitmap = new WriteableBitmap(State.Width, State.Height, 96, 96, PixelFormats.Bgra32, null);
        }
    }

    /// <summary>
    /// True once the current mouse stroke has recorded its undo entry. It is reset on every press,
    /// release and loss of capture.
    /// </summary>
    private bool _strokeUndoSaved;
    // Note: _undoList declared below with other undo fields

    private void SaveUndo()
    {
        _strokeUndoSaved = false;
        SaveUndoIfNeeded();
        _strokeUndoSaved = false;
    }

    /// <summary>
    /// Records the current frame bytes at most once per stroke. Any new entry empties the redo
    /// stack.
    /// </summary>
    private void SaveUndoIfNeeded()
    {
        if (State is null || _strokeUndoSaved)
            return;

        // A frame with no bytes is saved as an empty array. Undoing it writes that empty array
        // back, which UpdateEditBitmap shows as a blank frame.
        var current = State.GetFrame(SelectedDir, SelectedFrame) ?? Array.Empty<byte>();
        var copy = new byte[current.Length];
        Buffer.BlockCopy(current, 0, copy, 0, current.Length);
        // The entry keeps its own State reference, so an undo made after switching states still
        // writes into the state it came from.
        _undoList.Add(new UndoEntry(State, SelectedDir, SelectedFrame, copy));
        if (_undoList.Count > MaxUndoStack)
        {
            // Only the newest 64 entries are kept; the oldest is dropped from index 0. Saving
            // clears redo and undo or redo only move entries, so the list and the stack together
            // never hold more than 64 entries.
            _undoList.RemoveAt(0);
        }
        _redoStack.Clear();
        _strokeUndoSaved = true;
    }

    // An undo/redo entry remembers the state, dir and frame its bytes belong to.
    private readonly record struct UndoEntry(CraftIconFile.IconState State, int Dir, int Frame, byte[] Data);
    private readonly List<UndoEntry> _undoList = new();
    private readonly Stack<UndoEntry> _redoStack = new();
    private const int MaxUndoStack = 64;

    /// <summary>
    /// Takes the newest entry, writes its bytes back, and pushes the bytes it replaced onto the
    /// redo stack, so Redo can swap them again.
    /// </summary>
    public void Undo()
    {
        if (State is null || _undoList.Count == 0)
            return;

        var entry = _undoList[_undoList.Count - 1];
        _undoList.RemoveAt(_undoList.Count - 1);
        _redoStack.Push(WriteBack(entry));
    }

    /// <summary>
    /// Mirrors Undo: the replaced bytes go back onto the undo list without being counted against
    /// the cap, which the invariant above makes unnecessary.
    /// </summary>
    public void Redo()
    {
        if (State is null || _redoStack.Count == 0)
            return;

        _undoList.Add(WriteBack(_redoStack.Pop()));
    }

    // After a frame of the current state is deleted, entries of later frames follow their frame down one slot
    // and the deleted frame's entries go, so undo/redo only write into the frame they were taken from.
    public void FrameDeleted(int frame)
    {
        var state = State;
        // Directions are not compared, so every direction's entries at the deleted index are
        // dropped. For example, when frame 2 is deleted, entries for frame 3 become frame 2 and
        // those for frame 1 stay as they are.
        IEnumerable<UndoEntry> Follow(IEnumerable<UndoEntry> entries) => entries
            .Where(e => e.State != state || e.Frame != frame)
            .Select(e => e.State == state && e.Frame > frame ? e with { Frame = e.Frame - 1 } : e);
        var undo = Follow(_undoList).ToList();
        _undoList.Clear();
        _undoList.AddRange(undo);
        var redo = Follow(_redoStack.Reverse()).ToList(); // a stack lists its top first
        _redoStack.Clear();
        // Pushing the entries bottom first rebuilds the stack with its original top entry back on
        // top.
        redo.ForEach(_redoStack.Push);
    }

    // Writes the entry's bytes back where they were taken and returns an entry holding what stood there.
    private UndoEntry WriteBack(UndoEntry entry)
    {
        // The current bytes are read before they are overwritten, so the returned entry can undo
        // this write.
        var current = entry.State.GetFrame(entry.Dir, entry.Frame) ?? Array.Empty<byte>();
        entry.State.SetFrame(entry.Dir, entry.Frame, entry.Data);
        IconFile?.MarkModified();
        // The displayed frame is reloaded and redrawn even if the entry belongs to another frame
        // or state.
        UpdateEditBitmap();
        RenderIconEditor();
        FrameThumbnailsChanged?.Invoke(this, EventArgs.Empty);
        EditMade?.Invoke(this, EventArgs.Empty);
        return entry with { Data = current };
    }

    // ---- Selection / Clipboard / Transform ----

    public void CopySelection()
    {
        if (!_selectionRect.HasValue || _editBitmap is null) return;
        var r = _selectionRect.Value;
        int w = r.Width, h = r.Height;
        int srcW = _editBitmap.PixelWidth, srcH = _editBitmap.PixelHeight;
        int stride = srcW * 4;
        var buffer = new byte[stride * srcH];
        _editBitmap.CopyPixels(buffer, stride, 0);
        var clip = new byte[w * h * 4];
        for (int row = 0; row < h; row++)
            Buffer.BlockCopy(buffer, (r.Y + row) * stride + r.X * 4, clip, row * w * 4, w * 4);
        _clipboardPixels = clip;
        _clipboardW = w;
        _clipboardH = h;
    }

    /// <summary>
    /// Copies the selection first, then records undo and sets every selected pixel to all-zero
    /// bytes.
    /// </summary>
    public void CutSelection()
    {
        if (!_selectionRect.HasValue) return;
        CopySelection();
        if (_editBitmap is null) return;
        SaveUndo();
        var r = _selectionRect.Value;
        int srcW = _editBitmap.PixelWidth, srcH = _editBitmap.PixelHeight;
        int stride = srcW * 4;
        var buffer = new byte[stride * srcH];
        _editBitmap.CopyPixels(buffer, stride, 0);
        for (int y = 0; y < r.Height; y++)
            for (int x = 0; x < r.Width; x++)
            {
                int off = ((r.Y + y) * srcW + (r.X + x)) * 4;
                buffer[off] = buffer[off + 1] = buffer[off + 2] = buffer[off + 3] = 0;
            }
        _editBitmap.WritePixels(new Int32Rect(0, 0, srcW, srcH), buffer, stride, 0);
        UpdateStateFromBitmap(srcW, srcH);
        RenderIconEditor();
        EditMade?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Overwrites pixels, alpha included, with no blending, so transparent clipboard pixels clear
    /// the destination. Pixels that would land outside the bitmap are skipped one by one.
    /// </summary>
    public void PasteClipboardAt(int destX, int destY)
    {
        if (_clipboardPixels is null || _editBitmap is null) return;
        SaveUndo(); // an entry of its own: a paste after another (as into the next frame) is undone by itself
        int srcW = _editBitmap.PixelWidth, srcH = _editBitmap.PixelHeight;
        int stride = srcW * 4;
        var buffer = new byte[stride * srcH];
        _editBitmap.CopyPixels(buffer, stride, 0);
        for (int y = 0; y < _clipboardH; y++)
            for (int x = 0; x < _clipboardW; x++)
            {
                int cOff = (y * _clipboardW + x) * 4;
                int dX = destX + x, dY = destY + y;
                if (dX < 0 || dY < 0 || dX >= srcW || dY >= srcH) continue;
                int dOff = (dY * srcW + dX) * 4;
                buffer[dOff] = _clipboardPixels[cOff];
                buffer[dOff + 1] = _clipboardPixels[cOff + 1];
                buffer[dOff + 2] = _clipboardPixels[cOff + 2];
                buffer[dOff + 3] = _clipboardPixels[cOff + 3];
            }
        _editBitmap.WritePixels(new Int32Rect(0, 0, srcW, srcH), buffer, stride, 0);
        UpdateStateFromBitmap(srcW, srcH);
        RenderIconEditor();
        EditMade?.Invoke(this, EventArgs.Empty);
    }

    public void ClearSelection() { _selectionRect = null; RenderIconEditor(); }

    public void SelectAll()
    {
        if (State is null) return;
        _selectionRect = new Int32Rect(0, 0, State.Width, State.Height);
        RenderIconEditor();
    }

    public void Deselect() { _selectionRect = null; RenderIconEditor(); }

    /// <summary>
    /// Pastes at the selection's top-left corner, or at (0,0) when nothing is selected. Nothing
    /// happens if the clipboard is empty.
    /// </summary>
    public void PasteClipboard()
    {
        if (_selectionRect.HasValue)
        {
            var sel = _selectionRect.Value;
            PasteClipboardAt(sel.X, sel.Y);
        }
        else
        {
            PasteClipboardAt(0, 0);
        }
    }

    /// <summary>
    /// Returns the decoded frame directly, or null when the bytes are missing, shorter than a PNG
    /// signature, or fail to decode.
    /// </summary>
    public ImageSource? GetFrameThumbnail(int dir, int frame)
    {
        if (State is null) return null;
        var pngData = State.GetFrame(dir, frame);
        if (pngData is null || pngData.Length < 8) return null;
        try
        {
            using var stream = new MemoryStream(pngData);
            var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            return decoder.Frames[0];
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// Mirrors each row in place: at a width of 32, column 0 goes to column 31.
    /// </summary>
    public void FlipHorizontal()
    {
        if (_editBitmap is null || State is null) return;
        SaveUndo();
        var w = _editBitmap.PixelWidth;
        var h = _editBitmap.PixelHeight;
        var buffer = new byte[w * h * 4];
        _editBitmap.CopyPixels(buffer, w * 4, 0);
        var dest = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                var srcOffset = (y * w + x) * 4;
                var destOffset = (y * w + (w - 1 - x)) * 4;
                Array.Copy(buffer, srcOffset, dest, destOffset, 4);
            }
        }
        _editBitmap.WritePixels(new Int32Rect(0, 0, w, h), dest, w * 4, 0);
        UpdateStateFromBitmap(w, h);
        RenderIconEditor();
    }

    /// <summary>
    /// Mirrors the rows top to bottom: at a height of 32, row 0 goes to row 31.
    /// </summary>
    public void FlipVertical()
    {
        if (_editBitmap is null || State is null) return;
        SaveUndo();
        var w = _editBitmap.PixelWidth;
        var h = _editBitmap.PixelHeight;
        var buffer = new byte[w * h * 4];
        _editBitmap.CopyPixels(buffer, w * 4, 0);
        var dest = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                var srcOffset = (y * w + x) * 4;
                var destOffset = ((h - 1 - y) * w + x) * 4;
                Array.Copy(buffer, srcOffset, dest, destOffset, 4);
            }
        }
        _editBitmap.WritePixels(new Int32Rect(0, 0, w, h), dest, w * 4, 0);
        UpdateStateFromBitmap(w, h);
        RenderIconEditor();
    }

    /// <summary>
    /// The source pixel (x,y) moves to column h-1-y and row x, so in a 32×32 image the top-left
    /// (0,0) goes to the top-right (31,0).
    /// </summary>
    public void Rotate90CW()
    {
        if (_editBitmap is null || State is null) return;
        var w = _editBitmap.PixelWidth;
        var h = _editBitmap.PixelHeight;
        // Non-square images return here, before an undo entry is recorded.
        if (w != h) return;
        SaveUndo();
        var buffer = new byte[w * h * 4];
        _editBitmap.CopyPixels(buffer, w * 4, 0);
        var dest = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                var srcOffset = (y * w + x) * 4;
                var destOffset = (x * h + (h - 1 - y)) * 4;
                Array.Copy(buffer, srcOffset, dest, destOffset, 4);
            }
        }
        _editBitmap.WritePixels(new Int32Rect(0, 0, w, h), dest, w * 4, 0);
        UpdateStateFromBitmap(w, h);
        RenderIconEditor();
    }

    /// <summary>
    /// The source pixel (x,y) moves to column y and row w-1-x, so the top-left (0,0) goes to the
    /// bottom-left (0,31).
    /// </summary>
    public void Rotate90CCW()
    {
        if (_editBitmap is null || State is null) return;
        var w = _editBitmap.PixelWidth;
        var h = _editBitmap.PixelHeight;
        if (w != h) return;
        SaveUndo();
        var buffer = new byte[w * h * 4];
        _editBitmap.CopyPixels(buffer, w * 4, 0);
        var dest = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                var srcOffset = (y * w + x) * 4;
                var destOffset = ((w - 1 - x) * h + y) * 4;
                Array.Copy(buffer, srcOffset, dest, destOffset, 4);
            }
        }
        _editBitmap.WritePixels(new Int32Rect(0, 0, w, h), dest, w * 4, 0);
        UpdateStateFromBitmap(w, h);
        RenderIconEditor();
    }

    /// <summary>
    /// Moves the image by dx and dy. Pixels pushed past an edge are lost, and vacated pixels stay
    /// all zero, so with dx 1 column 31 is lost and column 0 becomes transparent.
    /// </summary>
    public void Shift(int dx, int dy)
    {
        if (_editBitmap is null || State is null) return;
        SaveUndo();
        var w = _editBitmap.PixelWidth;
        var h = _editBitmap.PixelHeight;
        var buffer = new byte[w * h * 4];
        _editBitmap.CopyPixels(buffer, w * 4, 0);
        var dest = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                var nx = x + dx;
                var ny = y + dy;
                if (nx >= 0 && nx < w && ny >= 0 && ny < h)
                {
                    var srcOffset = (y * w + x) * 4;
                    var destOffset = (ny * w + nx) * 4;
                    Array.Copy(buffer, srcOffset, dest, destOffset, 4);
                }
            }
        }
        _editBitmap.WritePixels(new Int32Rect(0, 0, w, h), dest, w * 4, 0);
        UpdateStateFromBitmap(w, h);
        RenderIconEditor();
    }

    /// <summary>
    /// Inverts B, G and R only where alpha is above 0. Alpha itself is unchanged, and fully
    /// transparent pixels keep their bytes.
    /// </summary>
    public void InvertColors()
    {
        if (_editBitmap is null || State is null) return;
        SaveUndo();
        var w = _editBitmap.PixelWidth;
        var h = _editBitmap.PixelHeight;
        var buffer = new byte[w * h * 4];
        _editBitmap.CopyPixels(buffer, w * 4, 0);
        for (int i = 0; i < buffer.Length; i += 4)
        {
            if (buffer[i + 3] > 0)
            {
                buffer[i] = (byte)(255 - buffer[i]);
                buffer[i + 1] = (byte)(255 - buffer[i + 1]);
                buffer[i + 2] = (byte)(255 - buffer[i + 2]);
            }
        }
        _editBitmap.WritePixels(new Int32Rect(0, 0, w, h), buffer, w * 4, 0);
        UpdateStateFromBitmap(w, h);
        RenderIconEditor();
    }

    /// <summary>
    /// Writes a freshly allocated, zeroed buffer, so every pixel becomes 0, 0, 0, 0.
    /// </summary>
    public void ClearCanvas()
    {
        if (_editBitmap is null || State is null) return;
        SaveUndo();
        var w = _editBitmap.PixelWidth;
        var h = _editBitmap.PixelHeight;
        var buffer = new byte[w * h * 4];
        _editBitmap.WritePixels(new Int32Rect(0, 0, w, h), buffer, w * 4, 0);
        UpdateStateFromBitmap(w, h);
        RenderIconEditor();
    }
}

/// <summary>
/// Line, Rectangle and Ellipse go through the shape preview path. Pencil and Eraser draw per pixel,
/// Fill fills at mouse-down, and Select and PickColor never record undo.
/// </summary>
public enum IconTool { Pencil, Select, Fill, Rectangle, Ellipse, Line, Eraser, PickColor }
