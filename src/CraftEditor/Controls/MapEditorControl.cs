/*
 * Shows a map's tiles as an editable, zoomable grid on a templated canvas, and supports painting,
 * erasing, flood fill, rectangular selection, copy/cut/paste and undo/redo. Property changes and
 * mouse handlers funnel into RenderMap, which rebuilds every visual for the shown plane or planes
 * from Map.Tiles. Edits flow through BeginEditCommand, RecordEdit and EndEditCommand, so a whole
 * stroke or operation becomes one undo entry. Atom icons are resolved from overrides, declared
 * vars or a live instance, then found on disk and decoded. Decoded icons live in two caches, which
 * a shared file-change notification invalidates. Tile coordinates are 1-based with y=1 at the
 * bottom row, so screen rows are flipped using Map.MaxY.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace codelanguage
{
    public partial class MapEditorControl : Control
    {
        /// <summary>
        /// Replacing the map triggers a full re-render; undo history and selection are not reset
        /// here, which is what ResetHistory is for.
        /// </summary>
        public static readonly DependencyProperty MapProperty =
            DependencyProperty.Register(nameof(Map), typeof(CraftMapFile), typeof(MapEditorControl),
                new PropertyMetadata(null, OnRenderPropertyChanged));

        /// <summary>
        /// Zero-based plane selector; everywhere the code addresses tiles it uses PlaneIndex + 1 as
        /// the 1-based z coordinate.
        /// </summary>
        public static readonly DependencyProperty PlaneIndexProperty =
            DependencyProperty.Register(nameof(PlaneIndex), typeof(int), typeof(MapEditorControl),
                new PropertyMetadata(0, OnRenderPropertyChanged));

        /// <summary>
        /// Base tile edge in pixels before zoom; every position and size on the canvas is TileSize
        /// * Zoom, so the default 32 at zoom 1.5 gives 48-pixel cells.
        /// </summary>
        public static readonly DependencyProperty TileSizeProperty =
            DependencyProperty.Register(nameof(TileSize), typeof(int), typeof(MapEditorControl),
                new PropertyMetadata(32, OnRenderPropertyChanged));

        public static readonly DependencyProperty ShowGridProperty =
            DependencyProperty.Register(nameof(ShowGrid), typeof(bool), typeof(MapEditorControl),
                new PropertyMetadata(true, OnRenderPropertyChanged));

        /// <summary>
        /// Has no change callback, so setting it never re-renders; the mouse handlers overwrite it
        /// with the tile under the pointer.
        /// </summary>
        public static readonly DependencyProperty SelectedTileProperty =
            DependencyProperty.Register(nameof(SelectedTile), typeof(MapTileViewModel), typeof(MapEditorControl));

        /// <summary>
        /// Multiplies TileSize for layout and divides it back out in PixelToTileCoordinate; a value
        /// of zero or below makes every pointer position map to tile 1.
        /// </summary>
        public static readonly DependencyProperty ZoomProperty =
            DependencyProperty.Register(nameof(Zoom), typeof(double), typeof(MapEditorControl),
                new PropertyMetadata(1.0, OnRenderPropertyChanged));

        /// <summary>
        /// When true RenderMap draws every plane with reduced opacity instead of just the current
        /// one.
        /// </summary>
        public static readonly DependencyProperty ShowAllPlanesProperty =
            DependencyProperty.Register(nameof(ShowAllPlanes), typeof(bool), typeof(MapEditorControl),
                new PropertyMetadata(false, OnRenderPropertyChanged));

        /// <summary>
        /// Switching mode re-renders so the selection border and other mode-dependent visuals
        /// refresh.
        /// </summary>
        public static readonly DependencyProperty PaintModeProperty =
            DependencyProperty.Register(nameof(PaintMode), typeof(PaintMode), typeof(MapEditorControl),
                new PropertyMetadata(PaintMode.Select, OnPaintModeChanged));

        /// <summary>
        /// Type path used by Paint and Fill when building the atom to place; changing it does not
        /// re-render.
        /// </summary>
        public static readonly DependencyProperty SelectedTileTypeProperty =
            DependencyProperty.Register(nameof(SelectedTileType), typeof(string), typeof(MapEditorControl),
                new PropertyMetadata("/turf"));

        /// <summary>
        /// Direction paired with SelectedTileType when building the painted atom.
        /// </summary>
        public static readonly DependencyProperty SelectedDirProperty =
            DependencyProperty.Register(nameof(SelectedDir), typeof(int), typeof(MapEditorControl),
                new PropertyMetadata(2)); // 2 = South (BYOND default)

        public static readonly DependencyProperty ShowCoordinatesProperty =
            DependencyProperty.Register(nameof(ShowCoordinates), typeof(bool), typeof(MapEditorControl),
                new PropertyMetadata(false, OnRenderPropertyChanged));

        /// <summary>
        /// Not read by this control's own rendering; RenderMinimap is called from outside with a
        /// canvas to draw into.
        /// </summary>
        public static readonly DependencyProperty ShowMinimapProperty =
            DependencyProperty.Register(nameof(ShowMinimap), typeof(bool), typeof(MapEditorControl),
                new PropertyMetadata(true));

        /// <summary>
        /// Root folder searched by ResolveIconFullPath, both directly and under its icons
        /// subfolder; null or empty skips those candidates.
        /// </summary>
        public static readonly DependencyProperty ProjectPathProperty =
            DependencyProperty.Register(nameof(ProjectPath), typeof(string), typeof(MapEditorControl),
                new PropertyMetadata(null));

        static MapEditorControl()
        {
            // Makes the control pick up its default style by its own type, which is where the
            // template containing PART_Canvas comes from.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MapEditorControl),
                new FrameworkPropertyMetadata(typeof(MapEditorControl)));
        }

        // Tile visual cache keyed by (x, y, z)
        private Dictionary<(int X, int Y, int Z), Rectangle> _tileVisuals = new();
        /// <summary>
        /// Set from the template in OnApplyTemplate; while it is null all rendering and mouse
        /// handling return early.
        /// </summary>
        private Canvas? _canvas;
        /// <summary>
        /// True between a left-button press and its release or capture loss; mouse moves only paint
        /// or extend the selection while it is set.
        /// </summary>
        private bool _isDragging;

        // Selection rectangle
        private bool _isSelecting;
        /// <summary>
        /// Tile coordinates where the selection drag began, stored as a Point so the drag corner
        /// can be compared against the current tile.
        /// </summary>
        private Point? _selectionStart;
        /// <summary>
        /// Current selection in tile coordinates, where X and Y are the minimum corner, so Y is the
        /// bottom row; it survives mouse-up for copy and cut.
        /// </summary>
        private Int32Rect? _selectionRect;

        // Copy/paste clipboard
        private Dictionary<(int X, int Y), string> _clipboardTiles = new();
        /// <summary>
        /// Clipboard dimensions in tiles; zero means nothing has been copied, which
        /// HasClipboardData and PasteClipboard test.
        /// </summary>
        private int _clipboardW, _clipboardH;
        private int _clipboardAnchorX, _clipboardAnchorY;

        // Edit commands for undo/redo
        private MapEditCommand? _currentEditCommand;
        /// <summary>
        /// Undo depth cap; EndEditCommand drops the oldest entries beyond this count.
        /// </summary>
        private const int MaxUndoStack = 64;
        /// <summary>
        /// Guards against subscribing to the static icon-file event more than once, since Loaded
        /// can fire again after the control is re-parented.
        /// </summary>
        private bool _listeningForIconChanges;

        public CraftMapFile? Map
        {
            get => (CraftMapFile?)GetValue(MapProperty);
            set => SetValue(MapProperty, value);
        }

        public int PlaneIndex
        {
            get => (int)GetValue(PlaneIndexProperty);
            set => SetValue(PlaneIndexProperty, value);
        }

        public int TileSize
        {
            get => (int)GetValue(TileSizeProperty);
            set => SetValue(TileSizeProperty, value);
        }

        public bool ShowGrid
        {
            get => (bool)GetValue(ShowGridProperty);
            set => SetValue(ShowGridProperty, value);
        }

        public MapTileViewModel? SelectedTile
        {
            get => (MapTileViewModel?)GetValue(SelectedTileProperty);
            set => SetValue(SelectedTileProperty, value);
        }

        public double Zoom
        {
            get => (double)GetValue(ZoomProperty);
            set => SetValue(ZoomProperty, value);
        }

        public bool ShowAllPlanes
        {
            get => (bool)GetValue(ShowAllPlanesProperty);
            set => SetValue(ShowAllPlanesProperty, value);
        }

        public PaintMode PaintMode
        {
            get => (PaintMode)GetValue(PaintModeProperty);
            set => SetValue(PaintModeProperty, value);
        }

        public string SelectedTileType
        {
            get => (string)GetValue(SelectedTileTypeProperty);
            set => SetValue(SelectedTileTypeProperty, value);
        }

        public int SelectedDir
        {
            get => (int)GetValue(SelectedDirProperty);
            set => SetValue(SelectedDirProperty, value);
        }

        public bool ShowCoordinates
        {
            get => (bool)GetValue(ShowCoordinatesProperty);
            set => SetValue(ShowCoordinatesProperty, value);
        }

        public bool ShowMinimap
        {
            get => (bool)GetValue(ShowMinimapProperty);
            set => SetValue(ShowMinimapProperty, value);
        }

        public string ProjectPath
        {
            get => (string)GetValue(ProjectPathProperty);
            set => SetValue(ProjectPathProperty, value);
        }

        public event MouseButtonEventHandler? TileClick;
        public event MouseButtonEventHandler? TileRightClick;
        public event MouseEventHandler? TileMouseMove;
        public event EventHandler? MapChanged;

        public MapEditorControl()
        {
            // The icon-change subscription is tied to Loaded and Unloaded rather than the
            // constructor so a removed control stops receiving the static event and is not kept
            // alive by it.
            Loaded += MapEditorControl_Loaded;
            Unloaded += MapEditorControl_Unloaded;
        }

        private void MapEditorControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_listeningForIconChanges)
            {
                return;
            }

            // CraftIconFile.FileChanged is static, so every live editor hears about changes to any
            // icon file.
            CraftIconFile.FileChanged += OnDmiFileChanged;
            _listeningForIconChanges = true;
        }

        private void MapEditorControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (!_listeningForIconChanges)
            {
                return;
            }

            // Detaching here is what lets an unloaded control be collected; without it the static
            // event would hold a reference.
            CraftIconFile.FileChanged -= OnDmiFileChanged;
            _listeningForIconChanges = false;
        }

        private void OnDmiFileChanged(string filePath)
        {
            // Keys are compared as full paths ignoring case so that differently written paths to
            // the same file all match; ToList copies the matches so removal does not disturb the
            // enumeration.
            foreach (var k in _iconCache.Keys.Where(k =>
                System.IO.Path.GetFullPath(k).Equals(System.IO.Path.GetFullPath(filePath), StringComparison.OrdinalIgnoreCase)).ToList())
            {
                _iconCache.Remove(k);
            }

            // _tileCache is keyed by type, icon, state and direction rather than by file, so it
            // cannot be trimmed per file and is emptied entirely.
            _tileCache.Clear();
            // The re-render is queued on the control's dispatcher, whose thread owns the canvas
            // children that RenderMap replaces.
            Dispatcher.InvokeAsync(() => RenderMap());
        }

        private static void OnRenderPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MapEditorControl control)
            {
                // Shared callback for every property that affects drawing; it rebuilds the whole
                // canvas rather than patching individual cells.
                control.RenderMap();
            }
        }

        private static void OnPaintModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MapEditorControl control)
            {
                control.RenderMap();
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The template must supply a Canvas named PART_Canvas; if it is missing the control
            // renders nothing and ignores the mouse.
            _canvas = GetTemplateChild("PART_Canvas") as Canvas;

            if (_canvas != null)
            {
                _canvas.MouseLeftButtonDown += OnCanvasMouseDown;
                _canvas.MouseRightButtonDown += OnCanvasMouseRightDown;
                _canvas.MouseMove += OnCanvasMouseMove;
                _canvas.MouseLeftButtonUp += OnCanvasMouseUp;
                _canvas.LostMouseCapture += OnCanvasLostMouseCapture;
            }

            // Renders once the canvas exists, because property changes that arrived earlier
            // returned early on a null canvas.
            RenderMap();
        }

        private void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_canvas == null || Map == null) return;

            _isDragging = true;
            try
            {
                // A capture failure is swallowed so the stroke still proceeds, just without
                // capture.
                _canvas.CaptureMouse();
            }
            catch
            {
                // ignore
            }

            Point pos = e.GetPosition(_canvas);
            // Pixels map to 1-based columns directly, while rows are counted from the top and
            // flipped below.
            int tileX = PixelToTileCoordinate(pos.X, TileSize, Zoom);
            // With MaxY = 10, a click in the top screen row gives PixelToTileCoordinate = 1 and
            // therefore y = 10, and the bottom screen row gives y = 1.
            int tileY = Map.MaxY + 1 - PixelToTileCoordinate(pos.Y, TileSize, Zoom); // y=1 is the bottom row, as in the game
            int plane = PlaneIndex + 1;

            // Update selected tile info
            SelectedTile = new MapTileViewModel { X = tileX, Y = tileY, Z = plane };

            // Select mode starts a drag-selection and returns, so no edit command is opened and
            // TileClick is raised only in this mode.
            if (PaintMode == PaintMode.Select)
            {
                _isSelecting = true;
                _selectionStart = new Point(tileX, tileY);
                _selectionRect = new Int32Rect(tileX, tileY, 1, 1);
                RenderMap(); // re-render so the initial tile's orange border appears immediately
                TileClick?.Invoke(this, e);
                return;
            }

            if (PaintMode == PaintMode.Paint || PaintMode == PaintMode.Erase)
            {
                // Opens the command that RecordEdit fills during the drag and OnCanvasMouseUp
                // closes, so a whole stroke undoes in one step.
                BeginEditCommand();
                PaintTile(tileX, tileY, plane);
            }
            else if (PaintMode == PaintMode.Fill)
            {
                BeginEditCommand();
                // The fill runs to completion on the press; the still-open command is closed by
                // the following mouse-up.
                FloodFill(tileX, tileY, plane);
            }
        }

        private void OnCanvasMouseRightDown(object sender, MouseButtonEventArgs e)
        {
            // Without a canvas or map the right-click is still reported to listeners but nothing
            // is erased.
            if (_canvas == null || Map == null)
            {
                TileRightClick?.Invoke(this, e);
                return;
            }

            Point pos = e.GetPosition(_canvas);
            int tileX = PixelToTileCoordinate(pos.X, TileSize, Zoom);
            int tileY = Map.MaxY + 1 - PixelToTileCoordinate(pos.Y, TileSize, Zoom);
            int plane = PlaneIndex + 1;
            SelectedTile = new MapTileViewModel { X = tileX, Y = tileY, Z = plane };

            var prevMode = PaintMode;
            // Erasing is done by switching PaintMode temporarily, because PaintTile picks its
            // action from PaintMode; each switch also triggers a re-render via OnPaintModeChanged.
            PaintMode = PaintMode.Erase;
            // If a left-button stroke is still open, BeginEditCommand keeps that command and
            // EndEditCommand below pushes it together with this erase.
            BeginEditCommand();
            PaintTile(tileX, tileY, plane);
            // The single-tile erase becomes its own undo entry immediately, unlike a drag stroke
            // which closes on mouse-up.
            EndEditCommand();
            PaintMode = prevMode;
            MapChanged?.Invoke(this, EventArgs.Empty);
            TileRightClick?.Invoke(this, e);
            // Marking the event handled keeps the right-click from routing further up the element
            // tree.
            e.Handled = true;
        }

        private void OnCanvasMouseMove(object sender, MouseEventArgs e)
        {
            // Plain hovering without a held left button does nothing here, and TileMouseMove is
            // only raised during a drag.
            if (!_isDragging || Map == null) return;

            Point pos = e.GetPosition(_canvas);
            int tileX = PixelToTileCoordinate(pos.X, TileSize, Zoom);
            int tileY = Map.MaxY + 1 - PixelToTileCoordinate(pos.Y, TileSize, Zoom);
            int plane = PlaneIndex + 1;

            SelectedTile = new MapTileViewModel { X = tileX, Y = tileY, Z = plane };

            // Selection rectangle update
            if (PaintMode == PaintMode.Select && _selectionStart != null)
            {
                // The rectangle is normalised from the drag start and current tile; starting at
                // (3,5) and reaching (1,7) gives X=1, Y=5, width 3, height 3.
                int startX = (int)_selectionStart.Value.X;
                int startY = (int)_selectionStart.Value.Y;
                int x1 = Math.Min(startX, tileX);
                int y1 = Math.Min(startY, tileY);
                int w = Math.Max(1, Math.Abs(tileX - startX) + 1);
                int h = Math.Max(1, Math.Abs(tileY - startY) + 1);
                _selectionRect = new Int32Rect(x1, y1, w, h);
                // Every drag step re-renders the whole plane to move the orange border, and
                // returns before TileMouseMove is raised.
                RenderMap();
                return;
            }

            if (PaintMode == PaintMode.Paint || PaintMode == PaintMode.Erase)
            {
                // Each move paints only the tile under the pointer, so fast moves can skip tiles
                // between events; Fill does nothing on move.
                PaintTile(tileX, tileY, plane);
            }

            TileMouseMove?.Invoke(this, e);
        }

        /// <summary>
        /// Converts a canvas pixel offset (before ScaleTransform) to a 1-based tile coordinate.
        /// Exposed as public static so we can unit-test the zoom math directly.
        /// </summary>
        public static int PixelToTileCoordinate(double pixel, int tileSize, double zoom)
        {
            // A non-positive size or zoom would divide by zero or flip signs, so it falls back to
            // tile 1.
            if (tileSize <= 0 || zoom <= 0) return 1;
            // For pixel 70, tileSize 32 and zoom 1, 70/32 = 2.19 floors to 2 and gives tile 3; at
            // zoom 2 it is 1.09, giving tile 2. Negative pixels clamp to 1.
            return Math.Max(1, (int)Math.Floor(pixel / tileSize / zoom) + 1);
        }

        private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
        {
            // A release without a tracked press only drops any capture still held, with failures
            // ignored.
            if (!_isDragging)
            {
                if (_canvas != null && _canvas.IsMouseCaptured)
                {
                    try
                    {
                        _canvas.ReleaseMouseCapture();
                    }
                    catch
                    {
                        // ignore
                    }
                }

                return;
            }

            _isDragging = false;
            // The change flag is read before EndEditCommand because that call sets
            // _currentEditCommand to null.
            bool changed = PaintMode != PaintMode.Select && (_currentEditCommand?.HasChanges ?? false);

            if (PaintMode == PaintMode.Select)
            {
                _isSelecting = false;
                // Keep _selectionRect so copy/paste can reference it
            }
            else
            {
                EndEditCommand();
            }

            if (_canvas != null && _canvas.IsMouseCaptured)
            {
                try
                {
                    // Releasing capture raises LostMouseCapture, which returns early because
                    // _isDragging was already cleared above.
                    _canvas.ReleaseMouseCapture();
                }
                catch
                {
                    // ignore
                }
            }

            if (changed)
            {
                MapChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Handles capture being taken away mid-drag, for example by another window, so the stroke
        /// is still closed and recorded instead of left open.
        /// </summary>
        private void OnCanvasLostMouseCapture(object? sender, MouseEventArgs e)
        {
            if (!_isDragging) return;

            _isDragging = false;
            _isSelecting = false;
            // Same rule as mouse-up: Select mode never counts as a map change.
            bool changed = PaintMode != PaintMode.Select && (_currentEditCommand?.HasChanges ?? false);

            if (PaintMode != PaintMode.Select)
            {
                EndEditCommand();
            }

            if (changed)
            {
                MapChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void PaintTile(int x, int y, int z)
        {
            // Coordinates outside 1..MaxX, 1..MaxY or 1..MaxZ are ignored, which is how drags past
            // the map edge stay harmless.
            if (Map == null || x < 1 || y < 1 || x > Map.MaxX || y > Map.MaxY) return;
            if (z < 1 || z > Map.MaxZ) return;

            var key = (x, y, z);
            // A missing dictionary entry stands for an empty tile, written as "0" throughout this
            // control.
            string oldTile = Map.Tiles.TryGetValue(key, out var old) ? old : "0";

            string newTile;
            if (PaintMode == PaintMode.Paint)
            {
                string atomDef = BuildPaintAtomDefinition(this.SelectedTileType, this.SelectedDir);
                // The painted value is whatever ComposeTileWithAtom returns for the existing tile
                // string and the atom built from SelectedTileType and SelectedDir.
                newTile = ComposeTileWithAtom(oldTile, atomDef);
            }
            else if (PaintMode == PaintMode.Erase)
            {
                newTile = "0";
            }
            else return;

            // Unchanged tiles are neither recorded nor re-rendered, so repeated moves over a
            // painted tile add no undo data and no redraw.
            if (oldTile != newTile)
            {
                RecordEdit(key, oldTile, newTile);
                // The edit is recorded before the write because RecordEdit needs the value the
                // tile had before this stroke.
                SetTileValue(key, newTile);
                RenderMap();
            }
        }

        private void FloodFill(int startX, int startY, int z)
        {
            if (Map == null) return;

            var startKey = (startX, startY, z);
            // The fill replaces the connected region whose value equals the starting tile's value,
            // treating absent entries as "0".
            string targetTile = Map.Tiles.TryGetValue(startKey, out var t) ? t : "0";
            // PaintMode is always Fill when this runs from the mouse handler, so the "0" branch is
            // not taken on that path.
            string fillTile = PaintMode == PaintMode.Fill ? ComposeTileWithAtom(targetTile, BuildPaintAtomDefinition(this.SelectedTileType, this.SelectedDir)) : "0";

            // Without this early return the loop would never stop, because painted tiles would
            // still equal the target and be enqueued again.
            if (targetTile == fillTile) return;

            Queue<(int X, int Y, int Z)> queue = new();
            queue.Enqueue(startKey);
            HashSet<(int, int, int)> visited = new();
            bool painted = false;

            while (queue.Count > 0)
            {
                var (x, y, curZ) = queue.Dequeue();
                // Neighbours are enqueued without checking, so the same tile can be queued several
                // times; visited drops the repeats.
                if (visited.Contains((x, y, curZ))) continue;
                // Out-of-map neighbours are discarded on dequeue rather than on enqueue.
                if (x < 1 || y < 1 || x > Map.MaxX || y > Map.MaxY) continue;

                var key = (x, y, curZ);
                string cur = Map.Tiles.TryGetValue(key, out var ct) ? ct : "0";
                if (cur != targetTile) continue;

                string newTile = fillTile;
                RecordEdit(key, cur, newTile);
                // Writes Map.Tiles directly rather than via SetTileValue, so a fill value of "0"
                // would be stored as an entry instead of removing it.
                Map.Tiles[key] = newTile;
                painted = true;
                visited.Add(key);
                queue.Enqueue((x + 1, y, curZ));
                queue.Enqueue((x - 1, y, curZ));
                queue.Enqueue((x, y + 1, curZ));
                // Four-way neighbours only, so diagonal-only contact does not continue the fill; z
                // never changes, keeping the fill on one plane.
                queue.Enqueue((x, y - 1, curZ));
            }

            if (painted)
            {
                // Renders once after the whole region is done instead of per tile as PaintTile
                // does.
                RenderMap();
            }
        }

        public void RenderMap()
        {
            if (_canvas == null || Map == null) return;

            // Every child is discarded and rebuilt on each call, so rendering cost grows with MaxX
            // * MaxY times the number of planes drawn.
            _canvas.Children.Clear();
            _tileVisuals.Clear();
            _canvas.Width = Map.MaxX * TileSize * Zoom;
            // A 20 by 15 map at TileSize 32 and zoom 1.5 gives a 960 by 720 canvas.
            _canvas.Height = Map.MaxY * TileSize * Zoom;

            if (ShowAllPlanes)
            {
                RenderAllPlanes();
            }
            else
            {
                RenderPlane(PlaneIndex + 1, 1.0);
            }
        }

        private void RenderAllPlanes()
        {
            if (Map == null) return;

            // Render from bottom (highest z) to top (z = 1), with decreasing opacity
            int maxZ = Math.Max(1, Map.MaxZ);
            // With four planes each gets opacity 0.25; with one plane it is 1.0.
            double baseOpacity = 1.0 / maxZ;

            // Higher z is drawn first, so lower z planes are added later and sit above them in the
            // canvas.
            for (int z = maxZ; z >= 1; z--)
            {
                double opacity = baseOpacity;
                // Highlight current plane
                if (z == PlaneIndex + 1)
                {
                    // The current plane is raised to at least 0.7; with a single plane it stays at
                    // 1.0.
                    opacity = Math.Max(opacity, 0.7);
                }

                RenderPlane(z, opacity);
            }
        }

        private void RenderPlane(int plane, double opacity)
        {
            if (Map == null || _canvas == null) return;

            for (int y = 1; y <= Map.MaxY; y++)
            {
                for (int x = 1; x <= Map.MaxX; x++)
                {
                    // Rows run from y=1 upward, but y=1 is placed at the bottom of the canvas by
                    // the top offset computed below.
                    var key = (x, y, plane);
                    string tileId = Map.Tiles.TryGetValue(key, out var t) ? t : "0";

                    // Subtracting one pixel from the size leaves a visible gap between
                    // neighbouring cells.
                    var rect = new Rectangle
                    {
                        Width = TileSize * Zoom - 1,
                        Height = TileSize * Zoom - 1,
                        Stroke = ShowGrid ? Brushes.Gray : Brushes.Transparent,
                        StrokeThickness = 0.5,
                        Tag = (x, y, plane)
                    };
                    // The orange border only appears on the current plane, even when all planes
                    // are drawn.
                    if (plane == PlaneIndex + 1 && _selectionRect is { } sel &&
                        x >= sel.X && x < sel.X + sel.Width && y >= sel.Y && y < sel.Y + sel.Height)
                    {
                        rect.Stroke = Brushes.Orange;
                        rect.StrokeThickness = 1.5;
                    }

                    // Render each atom with its resolved icon
                    List<string>? tileToolTipParts = null;

                    if (tileId != "0" && !string.IsNullOrEmpty(tileId))
                    {
                        // The tile string is split into atoms drawn in list order, so later atoms
                        // overlay earlier ones.
                        var atoms = ParseTileAtoms(tileId);

                        tileToolTipParts = new List<string>();
                        int layerIndex = 0;

                        foreach (var atom in atoms)
                        {
                            string? resolvedIcon;
                            string? resolvedIconState;
                            string? resolvedIconFilePath;

                            // The atom's vars dictionary is passed through and may gain icon and
                            // icon_state entries from GetAtomIcon.
                            ImageSource? img = GetAtomIcon(atom.typePath, atom.vars, out resolvedIcon, out resolvedIconState, out resolvedIconFilePath);
                            tileToolTipParts.Add(BuildAtomTooltip(atom.typePath, resolvedIcon, resolvedIconState, atom.vars));

                            if (!string.IsNullOrEmpty(resolvedIconFilePath))
                            {
                                tileToolTipParts.Add("file: " + resolvedIconFilePath);
                            }

                            if (img != null)
                            {
                                // Images are inset by one pixel on each side so the cell border
                                // stays visible around them.
                                var image = new Image
                                {
                                    Source = img,
                                    Width = TileSize * Zoom - 2,
                                    Height = TileSize * Zoom - 2,
                                    Stretch = System.Windows.Media.Stretch.Fill,
                                    Opacity = opacity
                                };
                                // Nearest-neighbour scaling keeps pixel art sharp when zoom
                                // enlarges the icons.
                                BitmapScalingMode scalingMode = BitmapScalingMode.NearestNeighbor;
                                RenderOptions.SetBitmapScalingMode(image, scalingMode);
                                Canvas.SetLeft(image, (x - 1) * TileSize * Zoom + 1);
                                // The flip: y = MaxY lands at top 0 and y = 1 lands in the last
                                // row.
                                Canvas.SetTop(image, (Map.MaxY - y) * TileSize * Zoom + 1);
                                ToolTipService.SetToolTip(image, string.Join("\n", tileToolTipParts));
                                _canvas.Children.Add(image);
                            }
                            else
                            {
                                // Small colored dot for atoms without a resolvable icon.
                                var marker = new Rectangle
                                {
                                    Width = Math.Max(4.0, TileSize * Zoom / 4.0),
                                    Height = Math.Max(4.0, TileSize * Zoom / 4.0),
                                    Fill = new SolidColorBrush(GetCodedAtomFallbackColor(atom.typePath)),
                                    Opacity = opacity * 0.7,
                                    RadiusX = 2,
                                    RadiusY = 2,
                                    ToolTip = string.Join("\n", tileToolTipParts)
                                };
                                // The marker is centred in its cell; at TileSize 32 and zoom 1 it
                                // is 8 pixels wide, and never smaller than 4.
                                Canvas.SetLeft(marker, (x - 1) * TileSize * Zoom + TileSize * Zoom / 2.0 - marker.Width / 2.0);
                                Canvas.SetTop(marker, (Map.MaxY - y) * TileSize * Zoom + TileSize * Zoom / 2.0 - marker.Height / 2.0);
                                // Markers get their atom index as a Z-index; images keep the
                                // default of zero and rely on insertion order.
                                Panel.SetZIndex(marker, layerIndex);
                                _canvas.Children.Add(marker);
                            }

                            layerIndex++;
                        }

                        // Occupied cells get a transparent fill so the images beneath show through
                        // while the rectangle still receives hover for its tooltip.
                        rect.Fill = Brushes.Transparent;
                    }
                    else
                    {
                        // Empty cell — plain dark tile base.
                        rect.Fill = new SolidColorBrush(Color.FromRgb(51, 51, 51)) { Opacity = opacity };
                    }

                    // Set the tile's tooltip (atom-composition list) directly on the
                    // rect — not just gated by ShowGrid — so every cell shows its contents on
                    // hover.
                    if (tileToolTipParts != null && tileToolTipParts.Count > 0)
                    {
                        // Tooltip lines are one summary per atom, followed by a file line when an
                        // icon file was located.
                        ToolTipService.SetToolTip(rect, string.Join("\n", tileToolTipParts));
                    }

                    Canvas.SetLeft(rect, (x - 1) * TileSize * Zoom);
                    Canvas.SetTop(rect, (Map.MaxY - y) * TileSize * Zoom);
                    // The cell rectangle is added after its atom images, which places it above
                    // them in drawing order.
                    _canvas.Children.Add(rect);

                    // Indexed by (x, y, z) so UpdateTileVisual can find a cell's rectangle without
                    // a full re-render.
                    _tileVisuals[(x, y, plane)] = rect;
                }
            }
        }

        private static string BuildAtomTooltip(string typePath, string? icon, string? iconState, Dictionary<string, string>? overrides)
        {
            // Produces text such as the type path followed by "  (icon: a, state: b)", then one
            // indented line per other var.
            var sb = new System.Text.StringBuilder(typePath);

            if (!string.IsNullOrEmpty(icon) || !string.IsNullOrEmpty(iconState))
            {
                sb.Append("  (");
                if (!string.IsNullOrEmpty(icon)) sb.Append("icon: ").Append(icon);
                if (!string.IsNullOrEmpty(iconState))
                {
                    if (!string.IsNullOrEmpty(icon)) sb.Append(", ");
                    sb.Append("state: ").Append(iconState);
                }

                sb.Append(')');
            }

            foreach (var kv in overrides)
            {
                // icon and icon_state are skipped here because the parenthesised part already
                // shows the resolved values.
                if (kv.Key == "icon" || kv.Key == "icon_state") continue;
                sb.Append($"\n  {kv.Key} = {kv.Value}");
            }

            return sb.ToString();
        }

        private void UpdateTileVisual((int X, int Y, int Z) key)
        {
            // Only cells drawn by the latest RenderMap can be updated; any other key is ignored.
            if (!_tileVisuals.TryGetValue(key, out var rect)) return;
            if (Map == null) return;

            // Re-render the rect to reflect potential atom stack change
            string tileId = Map.Tiles.TryGetValue(key, out var t) ? t : "0";
            // Uses the flat family colour from GetTileBaseColor, not the atom icons that
            // RenderPlane draws.
            var color = GetTileBaseColor(tileId);
            // Mirrors the RenderAllPlanes opacity rule, except the current plane is set to exactly
            // 0.7 instead of at least 0.7.
            double opacity = ShowAllPlanes ? 1.0 / Map.MaxZ : 1.0;
            if (ShowAllPlanes && key.Z == PlaneIndex + 1)
            {
                opacity = 0.7;
            }

            rect.Fill = new SolidColorBrush(color) { Opacity = opacity };

            // Restore border (clear selection highlight if tile was deselected)
            if (_selectionRect != null && key.Z == PlaneIndex + 1)
            {
                // Borders are only touched while a selection exists and the cell is on the current
                // plane; otherwise the existing stroke is kept.
                var sr = _selectionRect.Value;
                if (key.X >= sr.X && key.X < sr.X + sr.Width &&
                    key.Y >= sr.Y && key.Y < sr.Y + sr.Height)
                {
                    rect.Stroke = Brushes.Orange;
                    rect.StrokeThickness = 1.5;
                    return;
                }

                rect.Stroke = ShowGrid ? Brushes.Gray : Brushes.Transparent;
                rect.StrokeThickness = 0.5;
            }
        }

        // --- Undo/Redo system ---
        private readonly Stack<MapEditCommand> _undoStack = new();
        /// <summary>
        /// Commands move between the undo and redo stacks as whole units; a new recorded change
        /// empties the redo stack.
        /// </summary>
        private readonly Stack<MapEditCommand> _redoStack = new();
        /// <summary>
        /// Loaded icon files keyed by full path; only files whose Load succeeded are stored, and
        /// OnDmiFileChanged removes entries for changed files.
        /// </summary>
        private readonly Dictionary<string, CraftIconFile> _iconCache = new();
        /// <summary>
        /// Decoded frames keyed by type, icon, state and direction; null results are cached too, so
        /// a failed lookup is not retried until the cache is cleared.
        /// </summary>
        private readonly Dictionary<string, ImageSource?> _tileCache = new();

        private static Color GetTileBaseColor(string tileId)
        {
            // Empty tiles use the same dark grey as the empty-cell fill in RenderPlane.
            if (tileId == "0" || string.IsNullOrEmpty(tileId))
                return Color.FromRgb(51, 51, 51);

            // Substring tests run in order, so a tile string containing both "/turf" and "/obj"
            // gets the turf colour.
            if (tileId.Contains("/turf")) return Color.FromRgb(102, 153, 204);
            if (tileId.Contains("/area")) return Color.FromRgb(204, 153, 102);
            if (tileId.Contains("/obj")) return Color.FromRgb(153, 204, 102);
            if (tileId.Contains("/mob")) return Color.FromRgb(204, 102, 153);

            return Color.FromRgb(0xAA, 0xAA, 0xAA); // Other
        }

        // --- Undo/Redo System ---

        /// <summary>
        /// Begin a new edit command (call before a paint stroke starts)
        /// </summary>
        public void BeginEditCommand()
        {
            // Keeps an open command if one exists, so nested calls add to the same undo step.
            _currentEditCommand ??= new MapEditCommand();
        }

        /// <summary>
        /// Record a tile edit for undo (oldValue back to newValue)
        /// </summary>
        public void RecordEdit((int, int, int) key, string oldValue, string newValue)
        {
            if (_currentEditCommand == null)
            {
                // Edits recorded outside a stroke open a command on demand; it stays open until
                // EndEditCommand is called.
                BeginEditCommand();
            }

            if (_currentEditCommand == null) return;

            // Store the original old value if this is the first edit to this tile in this command
            if (!_currentEditCommand.OldValues.ContainsKey(key))
            {
                // If a stroke changes a tile from A to B and then to C, undo still restores A
                // while redo applies C.
                _currentEditCommand.OldValues[key] = oldValue;
            }

            _currentEditCommand.NewValues[key] = newValue;
        }

        /// <summary>
        /// End the current edit command and push it to the undo stack
        /// </summary>
        public void EndEditCommand()
        {
            if (_currentEditCommand == null) return;

            // Commands with no recorded tiles are dropped, so a click that changed nothing leaves
            // the redo stack intact.
            if (_currentEditCommand.HasChanges)
            {
                _undoStack.Push(_currentEditCommand);
                if (_undoStack.Count > MaxUndoStack)
                {
                    // Stack enumeration runs newest first, so Take keeps the newest 64 and Reverse
                    // lets re-pushing restore newest-on-top; with 65 entries the oldest is lost.
                    var arr = _undoStack.Take(MaxUndoStack).Reverse().ToArray();
                    _undoStack.Clear();
                    foreach (var c in arr)
                    {
                        _undoStack.Push(c);
                    }
                }

                _redoStack.Clear(); // New action clears redo stack
            }

            _currentEditCommand = null;
        }

        /// <summary>
        /// Reset the entire map's undo/redo history and selection state. Called
        /// when the map is swapped out so stale edits/selection don't carry over.
        /// </summary>
        public void ResetHistory()
        {
            // Dropping the open command discards any unfinished stroke's records; this method does
            // not re-render.
            _currentEditCommand = null;
            _undoStack.Clear();
            _redoStack.Clear();
            _selectionRect = null;
            _clipboardTiles.Clear();
            // Clearing the size is what makes HasClipboardData false and PasteClipboard a no-op.
            _clipboardW = _clipboardH = 0;
        }

        /// <summary>
        /// Raise MapChanged after programmatic tile mutations that bypass the
        /// normal paint path's own MapChanged emission.
        /// </summary>
        public void NotifyMapChanged()
        {
            MapChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Apply an edit command's old values (undo) or new values (redo) to the map
        /// </summary>
        private void ApplyEditCommand(MapEditCommand command, bool undo)
        {
            if (Map == null) return;

            // Undo writes each touched tile's pre-command value and redo its final value; order
            // does not matter because each key appears once.
            foreach (var kv in (undo ? command.OldValues : command.NewValues))
            {
                SetTileValue(kv.Key, kv.Value);
            }
        }

        public void SetTileValue((int X, int Y, int Z) key, string value)
        {
            if (Map == null) return;

            // "0" removes the entry instead of storing it, keeping Map.Tiles limited to occupied
            // tiles.
            if (value == "0")
            {
                Map.Tiles.Remove(key);
            }
            else
            {
                Map.Tiles[key] = value;
            }
        }
        /// <summary>
        /// Copies the current plane's cells inside the selection into offsets from its bottom-left
        /// corner; dy = 0 is the selection's lowest y.
        /// </summary>
        public void CopySelection()
        {
            if (_selectionRect == null || Map == null) return;
            _clipboardTiles.Clear();
            _clipboardW = _selectionRect.Value.Width;
            _clipboardH = _selectionRect.Value.Height;
            _clipboardAnchorX = _selectionRect.Value.X;
            _clipboardAnchorY = _selectionRect.Value.Y;
            for (int dy = 0; dy < _clipboardH; dy++)
            {
                for (int dx = 0; dx < _clipboardW; dx++)
                {
                    int mapX = _selectionRect.Value.X + dx;
                    int mapY = _selectionRect.Value.Y + dy;
                    var key = (mapX, mapY, PlaneIndex + 1);
                    string tileId = Map.Tiles.TryGetValue(key, out var t) ? t : "0";
                    _clipboardTiles[(dx, dy)] = tileId;
                }
            }

        }

        /// <summary>
        /// Each cell in the selection is recorded and cleared, including cells that were already
        /// empty, and the whole cut is one undo step.
        /// </summary>
        public void CutSelection()
        {
            if (_selectionRect == null || Map == null) return;
            CopySelection();
            BeginEditCommand();
            for (int dy = 0; dy < _selectionRect.Value.Height; dy++)
            {
                for (int dx = 0; dx < _selectionRect.Value.Width; dx++)
                {
                    int mapX = _selectionRect.Value.X + dx;
                    int mapY = _selectionRect.Value.Y + dy;
                    var key = (mapX, mapY, PlaneIndex + 1);
                    string oldVal = Map.Tiles.TryGetValue(key, out var t) ? t : "0";
                    RecordEdit(key, oldVal, "0");
                    SetTileValue(key, "0");
                }
            }

            EndEditCommand();
            RenderMap();
            MapChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Pastes the clipboard block onto the current plane with its left column at destX; cells
        /// that fall outside the map are skipped.
        /// </summary>
        public void PasteClipboard(int destX, int destY)
        {
            if (_clipboardW <= 0 || _clipboardH <= 0 || Map == null) return;
            BeginEditCommand();
            for (int dy = 0; dy < _clipboardH; dy++)
            {
                for (int dx = 0; dx < _clipboardW; dx++)
                {
                    int mapX = destX + dx;
                    // With a height of 3 and destY = 10, dy 0..2 lands on rows 8..10, so the
                    // clipboard's bottom row goes to 8 and the block's top is destY.
                    int mapY = destY - _clipboardH + 1 + dy; // destY is the block's top row on screen
                    if (mapX < 1 || mapY < 1 || mapX > Map.MaxX || mapY > Map.MaxY) continue;
                    var key = (mapX, mapY, PlaneIndex + 1);
                    string oldVal = Map.Tiles.TryGetValue(key, out var t) ? t : "0";
                    string newVal = _clipboardTiles.TryGetValue((dx, dy), out var v) ? v : "0";
                    // Cells that already hold the pasted value are neither recorded nor written.
                    if (oldVal != newVal)
                    {
                        RecordEdit(key, oldVal, newVal);
                        SetTileValue(key, newVal);
                    }
                }
            }

            EndEditCommand();
            RenderMap();
            MapChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Uses the tile last set by a click or drag as the paste position; nothing happens before
        /// any tile has been selected.
        /// </summary>
        public void PasteClipboardAtCurrentTile()
        {
            if (SelectedTile == null) return;
            PasteClipboard(SelectedTile.X, SelectedTile.Y);
        }

        /// <summary>
        /// True only after a copy or cut of a non-empty selection, until ResetHistory clears it.
        /// </summary>
        public bool HasClipboardData => _clipboardW > 0 && _clipboardH > 0;
        public Int32Rect? SelectionRect => _selectionRect;

        /// <summary>
        /// Only removes the rectangle and its border; clipboard contents stay available.
        /// </summary>
        public void Deselect()
        {
            _selectionRect = null;
            RenderMap();
        }

        /// <summary>
        /// Undo the most recent tile edit
        /// </summary>
        public void Undo()
        {
            if (Map == null || _undoStack.Count == 0) return;
            var cmd = _undoStack.Pop();
            ApplyEditCommand(cmd, true);
            _redoStack.Push(cmd);
            RenderMap();
            MapChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Redo the most recently undone tile edit
        /// </summary>
        public void Redo()
        {
            if (Map == null || _redoStack.Count == 0) return;
            var cmd = _redoStack.Pop();
            ApplyEditCommand(cmd, false);
            _undoStack.Push(cmd);
            RenderMap();
            MapChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Hosts can read these to enable undo and redo commands; they do not raise change
        /// notifications.
        /// </summary>
        public bool CanUndo => _undoStack.Count > 0;

        public bool CanRedo => _redoStack.Count > 0;

        /// <summary>
        /// Resolve an atom's icon at best-effort. Reads the type's icon/icon_state
        /// (from the inline overrides or the type's declared vars) and loads the matching
        /// frame; returns null when the icon file is missing or can't be read.
        /// </summary>
        public ImageSource? GetAtomIcon(string typePath, Dictionary<string, string>? overrides, out string? resolvedIcon, out string? resolvedIconState, out string? resolvedIconFilePath)
        {
            // The overrides dictionary belongs to the caller, and icon or icon_state values found
            // on an instance are written into it.
            overrides ??= new Dictionary<string, string>();

            // Prefer an explicit override from a variant string (e.g. {icon='x'}).
            resolvedIcon = overrides.TryGetValue("icon", out var overIcon) ? overIcon : TypeRegistry.ResolveVar(typePath, "icon")?.ToText();
            // An override wins even when empty, so an explicit empty icon in the variant string
            // suppresses the declared value.
            resolvedIconState = overrides.TryGetValue("icon_state", out var overState) ? overState : TypeRegistry.ResolveVar(typePath, "icon_state")?.ToText();

            // TypeRegistry.ResolveVar only reads declared-default variables — it does not
            // run the object's constructor logic, so icons assigned there would be missed.
            // Instantiate the type to get whatever the constructor sets, then fill in any
            // icon/icon_state overrides we don't already have from the variant string.
            if (string.IsNullOrWhiteSpace(resolvedIcon) && string.IsNullOrWhiteSpace(resolvedIconState))
            {
                // Instantiation is attempted only when neither icon nor state is set, and any
                // exception leaves both values as they were.
                try
                {
                    var instance = TypeRegistry.Instantiate(typePath, null, null);
                    var runtimeIcon = instance.GetVar("icon")?.ToText();
                    var runtimeState = instance.GetVar("icon_state")?.ToText();
                    if (!string.IsNullOrWhiteSpace(runtimeIcon))
                    {
                        resolvedIcon = runtimeIcon;
                        if (!overrides.ContainsKey("icon"))
                        {
                            overrides["icon"] = runtimeIcon;
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(runtimeState))
                    {
                        resolvedIconState = runtimeState;
                        if (!overrides.ContainsKey("icon_state"))
                        {
                            overrides["icon_state"] = runtimeState;
                        }
                    }
                }
                catch
                {
                    // Instantiation failed (unknown type, compile error in parent, etc.)
                    // — LoadIconFrame will still fall back to the first state in the icon file.
                }
            }

            // Direction goes into the cache key so a type drawn facing different ways gets a
            // separate frame per direction.
            int dir = ResolveDirection(typePath, overrides);
            // Cache by the resolved icon/state plus direction so a single frame is shared across all atoms of that combo.
            string key = $"{typePath}|{resolvedIcon}|{resolvedIconState}|dir={dir}";
            // Computed before the cache check so cached lookups still report the file path; on a
            // miss LoadIconFrame overwrites it with its own resolution.
            resolvedIconFilePath = ResolveIconFullPath(resolvedIcon);

            if (_tileCache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            var frame = LoadIconFrame(resolvedIcon, resolvedIconState, dir, out resolvedIconFilePath);
            _tileCache[key] = frame;
            return frame;
        }

        private static int ResolveDirection(string typePath, Dictionary<string, string> overrides)
        {
            // Prefer an explicit override from a variant string (e.g. {dir=4}).
            if (overrides.TryGetValue("dir", out var dirOverride)
                && int.TryParse(dirOverride, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsedOverride))
            {
                // An unparsable value such as "east" falls through to the declared var instead.
                return parsedOverride;
            }

            // Otherwise read the var through the type hierarchy, defaulting to SOUTH (2).
            var declared = TypeRegistry.ResolveVar(typePath, "dir")?.ToNumber() ?? 2;
            // A declared dir of 0, or no dir at all, becomes 2; a variant string giving {dir=0}
            // returns 0 from the branch above.
            int dir = (int)declared;
            return dir != 0 ? dir : 2;
        }

        /// <summary>
        /// Convenience overload for callers that only need the image; it shares the same caches and
        /// the same mutation of overrides.
        /// </summary>
        public ImageSource? GetAtomIcon(string typePath, Dictionary<string, string>? overrides = null)
        {
            return GetAtomIcon(typePath, overrides, out _, out _, out _);
        }

        /// <summary>
        /// Resolve an atom's "icon" value down to a real on-disk file path.
        /// Icon paths are stored as written in the source — often an extensionless
        /// project-relative path like 'Icons/map/machines' — so we try the path verbatim
        /// (with and without the .cpi extension), then under the project root and its
        /// icons/ subfolder.
        /// </summary>
        private string? ResolveIconFullPath(string iconPath)
        {
            // A null or empty icon resolves to no file, which LoadIconFrame treats as no image.
            if (string.IsNullOrEmpty(iconPath)) return null;

            // Forward slashes become the platform separator; trimming happens after that
            // replacement.
            string normalized = iconPath.Replace('/', System.IO.Path.DirectorySeparatorChar).Trim();
            bool hasExtension = System.IO.Path.HasExtension(normalized);

            var candidates = new List<string>();

            // 1. As-is: fully qualified or relative to the process's current directory.
            if (System.IO.Path.IsPathRooted(normalized))
            {
                // Rooted paths are tried only as written and with .cpi appended, never under
                // ProjectPath.
                candidates.Add(normalized);
                if (!hasExtension)
                {
                    candidates.Add(normalized + ".cpi");
                }
            }
            else
            {
                candidates.Add(normalized);
                if (!hasExtension)
                {
                    candidates.Add(normalized + ".cpi");
                }

                // 2. Under the project root (and its conventional icons/ subfolder).
                if (!string.IsNullOrEmpty(ProjectPath))
                {
                    // For a relative "a/b" with no extension and a set ProjectPath, the order
                    // tried is a/b, a/b.cpi, Project/a/b, Project/a/b.cpi, Project/icons/a/b,
                    // Project/icons/a/b.cpi.
                    candidates.Add(System.IO.Path.Combine(ProjectPath, normalized));
                    if (!hasExtension)
                    {
                        candidates.Add(System.IO.Path.Combine(ProjectPath, normalized + ".cpi"));
                    }

                    candidates.Add(System.IO.Path.Combine(ProjectPath, "icons", normalized));
                    if (!hasExtension)
                    {
                        candidates.Add(System.IO.Path.Combine(ProjectPath, "icons", normalized + ".cpi"));
                    }
                }
            }

            foreach (var candidate in candidates.Where(c => !string.IsNullOrEmpty(c)))
            {
                try
                {
                    // The first existing candidate wins, so a file relative to the process's
                    // current directory shadows one under the project root.
                    if (File.Exists(candidate))
                    {
                        return System.IO.Path.GetFullPath(candidate);
                    }
                }
                catch
                {
                    // Skip unresolvable candidates.
                }
            }

            return null;
        }

        /// <summary>
        /// BYOND dir constants → frame index used by the icon file's direction grid.
        /// The layout for dirs=4 is SOUTH(2), NORTH(1), EAST(4), WEST(8);
        /// for dirs=8 it's the 4-dir block followed by the diagonals.
        /// </summary>
        public static int DirectionToFrameIndex(int dir, int dirCount)
        {
            // Single-direction icons have one frame, so every direction maps to index 0.
            if (dirCount <= 1)
            {
                return 0;
            }

            if (dirCount >= 8)
            {
                // Eight-direction icons place the four cardinals first, then the diagonals;
                // unknown values fall back to SOUTH's frame.
                return dir switch
                {
                    2 => 0, // SOUTH
                    1 => 1, // NORTH
                    4 => 2, // EAST
                    8 => 3, // WEST
                    6 => 4, // SOUTHEAST
                    10 => 5, // SOUTHWEST
                    5 => 6, // NORTHEAST
                    9 => 7, // NORTHWEST
                    _ => 0,
                };
            }

            // A four-direction icon ignores diagonals, so dir 6 maps to frame 0.
            if (dirCount >= 4)
            {
                return dir switch
                {
                    2 => 0, // SOUTH
                    1 => 1, // NORTH
                    4 => 2, // EAST
                    8 => 3, // WEST
                    _ => 0,
                };
            }

            // Counts of 2 or 3 give NORTH frame 1 and every other direction frame 0.
            return dir == 1 ? 1 : 0;
        }

        private ImageSource? LoadIconFrame(string? iconPath, string? iconState, int dir, out string? resolvedFullPath)
        {
            resolvedFullPath = null;
            if (string.IsNullOrEmpty(iconPath))
            {
                return null;
            }

            // A missing icon file yields null with the path left null, which RenderPlane shows as
            // a coloured marker.
            resolvedFullPath = ResolveIconFullPath(iconPath);
            if (string.IsNullOrEmpty(resolvedFullPath))
            {
                return null;
            }

            // Share loaded icon files across all tiles in the project.
            if (!_iconCache.TryGetValue(resolvedFullPath, out var dmi))
            {
                // Files that fail to load are not stored, so they are read again on the next miss
                // in _tileCache.
                dmi = new CraftIconFile(resolvedFullPath);
                if (dmi.Load())
                {
                    _iconCache[resolvedFullPath] = dmi;
                }
                else
                {
                    dmi = null;
                }
            }

            if (dmi == null)
            {
                return null;
            }

            // An unknown or empty state falls back to the file's first state instead of returning
            // nothing.
            CraftIconFile.IconState? state = !string.IsNullOrEmpty(iconState)
                ? dmi.GetState(iconState) ?? dmi.States.FirstOrDefault()
                : dmi.States.FirstOrDefault();

            if (state == null)
            {
                return null;
            }

            // The clamp keeps the index inside the state's frame count; a state with DirCount 0
            // clamps to 0.
            int frameIndex = Math.Clamp(DirectionToFrameIndex(dir, state.DirCount), 0, Math.Max(0, state.DirCount - 1));
            // The first animation frame is always used, so animated states render as a still
            // image.
            byte[]? png = state.GetFrame(frameIndex, 0);
            // A buffer of eight bytes or fewer cannot hold more than the PNG signature, so it is
            // rejected before decoding.
            if (png == null || png.Length <= 8)
            {
                return null;
            }

            try
            {
                using var ms = new MemoryStream(png);
                // OnLoad decodes fully during construction, which is what allows the memory stream
                // to be disposed when this block exits.
                var decoder = new PngBitmapDecoder(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                return decoder.Frames[0];
            }
            catch
            {
                return null;
            }
        }

        // --- Minimap ---

        /// <summary>
        /// Render a compact overview of the current plane scaled to fit the given bounds.
        /// Each cell is colored using the same GetTileBaseColor rules so the minimap
        /// provides an at-a-glance picture of the map layout.
        /// </summary>
        public void RenderMinimap(Canvas? minimapCanvas, double maxWidth = 150, double maxHeight = 60)
        {
            // The target canvas is cleared even when the map has zero width or height, leaving it
            // empty.
            if (minimapCanvas == null || Map == null) return;
            minimapCanvas.Children.Clear();
            if (Map.MaxX <= 0 || Map.MaxY <= 0) return;

            double cellW = maxWidth / Map.MaxX;
            double cellH = maxHeight / Map.MaxY;
            // The smaller cell size keeps the aspect ratio; a 100 by 20 map in 150 by 60 gives 1.5
            // against 3, so cells are 1.5 and the canvas is 150 by 30.
            double cell = Math.Min(cellW, cellH);
            double actualWidth = Map.MaxX * cell;
            double actualHeight = Map.MaxY * cell;

            minimapCanvas.Width = actualWidth;
            minimapCanvas.Height = actualHeight;

            for (int y = 1; y <= Map.MaxY; y++)
            {
                for (int x = 1; x <= Map.MaxX; x++)
                {
                    var key = (x, y, PlaneIndex + 1);
                    string tileId = Map.Tiles.TryGetValue(key, out var t) ? t : "0";
                    var color = GetTileBaseColor(tileId);
                    var rect = new Rectangle
                    {
                        Width = Math.Max(1, cell - 0.5),
                        Height = Math.Max(1, cell - 0.5),
                        Fill = new SolidColorBrush(color),
                        Stroke = Brushes.Transparent,
                        StrokeThickness = 0
                    };
                    Canvas.SetLeft(rect, (x - 1) * cell);
                    // Uses the same bottom-up row flip as RenderPlane, so the minimap matches the
                    // editor's orientation.
                    Canvas.SetTop(rect, (Map.MaxY - y) * cell);
                    minimapCanvas.Children.Add(rect);
                }
            }
        }

        /// <summary>
        /// Build the placeholder color applied to atoms whose real icon can't be resolved
        /// (missing icon file, unreadable state, etc). The color is derived from the atom type so
        /// different atom families stay visually distinguishable even when the icon is missing.
        /// </summary>
        private static Color GetCodedAtomFallbackColor(string typePath)
        {
            // Matches by prefix, unlike GetTileBaseColor's substring test, and uses a different
            // colour set.
            return typePath switch
            {
                var p when p.StartsWith("/area") => Color.FromRgb(0xAA, 0x55, 0xFF),
                var p when p.StartsWith("/turf") => Color.FromRgb(0x55, 0xCC, 0x55),
                var p when p.StartsWith("/obj") => Color.FromRgb(0x55, 0x99, 0xFF),
                var p when p.StartsWith("/mob") => Color.FromRgb(0xFF, 0x66, 0x66),
                _ => Color.FromRgb(0x88, 0x88, 0x88)
            };
        }

        // Edit command class for undo/redo
        private sealed class MapEditCommand
        {
            /// <summary>
            /// A command counts as a change once any tile has been recorded, even if the recorded
            /// old and new values are equal.
            /// </summary>
            public bool HasChanges => OldValues.Count > 0;
            /// <summary>
            /// Keys are (x, y, z) tile coordinates; each key holds the tile's value from before the
            /// command's first edit to it.
            /// </summary>
            public Dictionary<(int, int, int), string> OldValues { get; } = new();
            public Dictionary<(int, int, int), string> NewValues { get; } = new();
        }
    }

    /// <summary>
    /// Select tracks a rectangle; Paint and Erase act per tile along a drag; Fill flood-fills once
    /// on press.
    /// </summary>
    public enum PaintMode { Select, Paint, Fill, Erase }
}
