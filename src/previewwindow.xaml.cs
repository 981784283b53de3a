/*
 * Builds a WPF preview of serialized control records on PreviewCanvas, or instead hosts a live
 * game client's content in PreviewRoot. When a window record is given, the window takes its client
 * size plus OS chrome and its semicolon-separated key=value settings. Every record is checked for
 * count, geometry and unique names before elements are created through InterfaceEditor. A second
 * pass then moves controls whose "parent" names a Child or SubWindow border into the matching pane
 * canvas. Each placed element is stored with its design rectangle and design parent size, so
 * ReflowAnchoredControls can recompute it through CpfAnchorLayout.Reflow whenever the preview
 * canvas or a pane host resizes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace codelanguage
{
    /// <summary>
    /// Shows the same serialized window/control records as the designer.
    /// </summary>
    public partial class PreviewWindow : Window
    {
        /// <summary>
        /// Set by HostGameClient and cleared when either window closes, so this window's Closed
        /// handler only closes a client that is still open.
        /// </summary>
        private CraftSeekerWindow? _hostedGameClient;
        /// <summary>
        /// One entry per placed element: its design rectangle with width and height clamped to zero
        /// or more, the size of the parent it was laid out against, and its raw property text,
        /// which is handed to CpfAnchorLayout.Reflow on every reflow.
        /// </summary>
        private readonly List<(FrameworkElement Element, CpfRect Geometry, CpfSize DesignParent, string Properties)> _anchoredElements = new();
        /// <summary>
        /// Used as the design parent when no window record is supplied; otherwise it is replaced by
        /// the window's client size, with each side floored at 1.
        /// </summary>
        private CpfSize _designParentSize = new(800, 600);

        public PreviewWindow()
        {
            InitializeComponent();
            // Subscribed here so that both constructors reflow anchored controls whenever the
            // canvas is resized.
            PreviewCanvas.SizeChanged += PreviewCanvas_SizeChanged;
        }

        public PreviewWindow(List<CpfControl> elements, CpfControl? window = null) : this()
        {
            if (window is not null)
            {
                Title = string.IsNullOrWhiteSpace(window.Text) ? "Game" : window.Text;
                PreviewCanvas.ClipToBounds = true;
                Dictionary<string, string> properties = ParseProperties(window.Properties);
                // The title bar defaults to on, and only a value that parses as false removes it;
                // for example "titlebar=no" keeps it because bool.TryParse fails.
                bool titlebar = !properties.TryGetValue("titlebar", out string? titleText) ||
                    !bool.TryParse(titleText, out bool hasTitlebar) || hasTitlebar;
                WindowStyle = titlebar ? WindowStyle.SingleBorderWindow : WindowStyle.None;
                Thickness chrome = titlebar
                    ? SystemParameters.WindowNonClientFrameThickness
                    : new Thickness(0);
                double horizontalChrome = chrome.Left + chrome.Right;
                // Caption height is added only when a title bar is shown, so a borderless window
                // gains no vertical chrome.
                double verticalChrome = chrome.Top + chrome.Bottom + (titlebar ? SystemParameters.CaptionHeight : 0);

                // The serialized width/height are client-area dimensions, while Window
                // size also includes the OS title bar and resize frame. Adding those
                // non-client dimensions makes the preview canvas match what a normal
                // running application surface would show.
                double designWidth = Math.Max(1, window.Width);
                double designHeight = Math.Max(1, window.Height);
                _designParentSize = new CpfSize(designWidth, designHeight);
                // Example: an 800 by 600 client area with 16 pixels of horizontal frame gives a
                // width of 816, while a 200-wide design is raised to the 300 floor.
                Width = Math.Max(300, designWidth + horizontalChrome);
                Height = Math.Max(240, designHeight + verticalChrome);
                if (TryParseSize(properties.GetValueOrDefault("min-size"), out double minWidth, out double minHeight))
                {
                    MinWidth = Math.Max(200, minWidth + horizontalChrome);
                    MinHeight = Math.Max(160, minHeight + verticalChrome);
                }
                if (TryParseSize(properties.GetValueOrDefault("max-size"), out double maxWidth, out double maxHeight))
                {
                    // MaxWidth and MaxHeight never fall below the minimums already set, which stay
                    // at WPF's default of 0 when there is no valid min-size.
                    MaxWidth = Math.Max(MinWidth, maxWidth + horizontalChrome);
                    MaxHeight = Math.Max(MinHeight, maxHeight + verticalChrome);
                }
                bool resizable = !properties.TryGetValue("can-resize", out string? resizeText) ||
                    !bool.TryParse(resizeText, out bool canResize) || canResize;
                bool minimizable = !properties.TryGetValue("can-minimize", out string? minimizeText) ||
                    !bool.TryParse(minimizeText, out bool canMinimize) || canMinimize;
                // can-resize takes precedence, and can-minimize is consulted only when resizing is
                // explicitly disabled; a missing or unparseable value counts as true.
                ResizeMode = resizable ? ResizeMode.CanResize :
                    minimizable ? ResizeMode.CanMinimize : ResizeMode.NoResize;
                if (!string.IsNullOrWhiteSpace(window.Background))
                {
                    try
                    {
                        // ColorConverter throws on unrecognized color text; the empty catch keeps
                        // the canvas's existing background instead.
                        Color background = (Color)ColorConverter.ConvertFromString(window.Background)!;
                        PreviewCanvas.Background = new SolidColorBrush(background);
                    }
                    catch { }
                }
                // If both is-maximized and is-minimized are true, maximized wins.
                if (properties.TryGetValue("is-maximized", out string? maximizedText) &&
                    bool.TryParse(maximizedText, out bool isMaximized) && isMaximized)
                {
                    WindowState = WindowState.Maximized;
                }
                else if (properties.TryGetValue("is-minimized", out string? minimizedText) &&
                    bool.TryParse(minimizedText, out bool isMinimized) && isMinimized)
                {
                    WindowState = WindowState.Minimized;
                }
            }

            var frames = elements ?? new List<CpfControl>();
            // Validation covers every record before any element is created, so a single bad record
            // aborts the preview with no controls added.
            if (frames.Count > DmfInterfaceDocument.MaximumControlCount)
                throw new FormatException($"Interface previews are limited to {DmfInterfaceDocument.MaximumControlCount:N0} controls.");
            var framesById = new Dictionary<string, CpfControl>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var frame in frames)
            {
                if (frame == null)
                    throw new FormatException("Interface previews cannot contain an empty control record.");
                if (!double.IsFinite(frame.Left) || !double.IsFinite(frame.Top) ||
                    !double.IsFinite(frame.Width) || !double.IsFinite(frame.Height) ||
                    Math.Abs(frame.Left) > DmfInterfaceDocument.MaximumCanvasDimension || Math.Abs(frame.Top) > DmfInterfaceDocument.MaximumCanvasDimension ||
                    frame.Width < 0 || frame.Height < 0 || frame.Width > DmfInterfaceDocument.MaximumCanvasDimension || frame.Height > DmfInterfaceDocument.MaximumCanvasDimension)
                    throw new FormatException($"Control '{frame.Id}' has invalid preview geometry.");
                // Records with blank ids are allowed and may repeat, but named ids must be unique
                // ignoring case.
                if (!string.IsNullOrWhiteSpace(frame.Id) && !framesById.TryAdd(frame.Id, frame))
                    throw new FormatException($"Interface preview contains duplicate control name '{frame.Id}'.");
            }
            var elementsById = new Dictionary<string, FrameworkElement>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var f in frames)
            {
                // Records that yield no FrameworkElement, or yield one that is not visible, are
                // skipped entirely: they are not placed, indexed or reflowed.
                if (InterfaceEditor.CreateElementFromSerialized(f) is FrameworkElement element &&
                    element.Visibility == Visibility.Visible)
                {
                    Canvas.SetLeft(element, f.Left);
                    Canvas.SetTop(element, f.Top);
                    PreviewCanvas.Children.Add(element);
                    if (!string.IsNullOrWhiteSpace(f.Id))
                        elementsById.TryAdd(f.Id, element);
                    Dictionary<string, string> properties = ParseProperties(f.Properties);
                    // A "parent" value has the form id:pane, and the pane defaults to "left"; if
                    // the id is not a known record, the design parent stays the window's client
                    // size.
                    CpfSize designParent = _designParentSize;
                    if (properties.TryGetValue("parent", out string? designParentSpec))
                    {
                        string[] designParentParts = designParentSpec.Split(':', 2);
                        if (framesById.TryGetValue(designParentParts[0], out var designContainer))
                            designParent = GetDesignPaneSize(designContainer, designParentParts.Length > 1 ? designParentParts[1] : "left");
                    }
                    _anchoredElements.Add((element, new CpfRect(f.Left, f.Top, Math.Max(0, f.Width), Math.Max(0, f.Height)), designParent, f.Properties ?? ""));
                }
            }
            // Iterates over a snapshot array because children are removed from PreviewCanvas
            // inside the loop; this pass reads each element's property text from its Tag.
            foreach (var element in PreviewCanvas.Children.OfType<FrameworkElement>().ToArray())
            {
                Dictionary<string, string> properties = ParseProperties(element.Tag?.ToString());
                if (properties.TryGetValue("parent", out string? parentSpec))
                {
                    var designParentParts = parentSpec.Split(':', 2);
                    // Only a Border whose Uid is "Child" or "SubWindow" can host children; any
                    // other parent leaves the element on the main canvas.
                    if (elementsById.TryGetValue(designParentParts[0], out var parent) &&
                        parent is Border border &&
                        (Equals(border.Uid, "Child") || Equals(border.Uid, "SubWindow")))
                    {
                        string pane = designParentParts.Length > 1 ? designParentParts[1] : "left";
                        // The designer records which pane an embedded control belongs to in its
                        // Tag. Recover the actual pane so previews preserve the pane layout
                        // rather than flattening every child into one container.
                        var paneGrid = border.Child as Grid;
                        // The pane canvas is matched against the pane name by its Tag, ignoring
                        // case. The fallback applies only when the border's child is itself a
                        // Canvas, so a Grid with no matching pane leaves the element where it is.
                        var host = paneGrid?.Children.OfType<Canvas>()
                            .FirstOrDefault(canvas => string.Equals(canvas.Tag?.ToString(), pane, StringComparison.OrdinalIgnoreCase))
                            ?? border.Child as Canvas;
                        if (host != null)
                        {
                            // The position is read before reparenting and restored afterwards, so
                            // the element keeps its design coordinates, now relative to the pane
                            // canvas.
                            double left = Canvas.GetLeft(element);
                            double top = Canvas.GetTop(element);
                            PreviewCanvas.Children.Remove(element);
                            host.Children.Add(element);
                            // The pane host also triggers a reflow when it resizes, because
                            // anchored children of a pane depend on the pane's size rather than
                            // the window's.
                            host.SizeChanged += PreviewCanvas_SizeChanged;
                            Canvas.SetLeft(element, left);
                            Canvas.SetTop(element, top);
                        }
                    }
                }
            }
            // Returns at once while the canvas is still unmeasured; the first SizeChanged after
            // layout performs the actual placement.
            ReflowAnchoredControls();
        }

        /// <summary>
        /// Embeds the actual game client's content as the preview's visual tree.
        /// Closing either window closes the other.
        /// </summary>
        public void HostGameClient(CraftSeekerWindow gameClient)
        {
            // Throws ArgumentNullException for a null client before any state changes.
            _hostedGameClient = gameClient ?? throw new ArgumentNullException(nameof(gameClient));
            if (gameClient.Content is not UIElement content)
                throw new InvalidOperationException("The game client has no visual content to host.");

            gameClient.UseAsHostedClient(this);
            // The content is detached from the client before being added to PreviewRoot, because a
            // WPF element can only have one logical parent.
            gameClient.Content = null;
            PreviewRoot.Children.Clear();
            PreviewRoot.Children.Add(content);

            // Window settings are copied after the content moves, so the preview matches the
            // client's size, chrome, taskbar presence and state.
            Title = gameClient.Title;
            Width = gameClient.Width;
            Height = gameClient.Height;
            MinWidth = gameClient.MinWidth;
            MinHeight = gameClient.MinHeight;
            MaxWidth = gameClient.MaxWidth;
            MaxHeight = gameClient.MaxHeight;
            ResizeMode = gameClient.ResizeMode;
            WindowStyle = gameClient.WindowStyle;
            ShowInTaskbar = gameClient.ShowInTaskbar;
            WindowState = gameClient.WindowState;

            gameClient.Closed += (_, _) =>
            {
                _hostedGameClient = null;
                // The IsVisible check stops this from calling Close on a preview that was never
                // shown or is already closed.
                if (IsVisible)
                    Close();
            };
            Closed += (_, _) =>
            {
                // Closing the preview closes the client unless its dispatcher is already shutting
                // down; the field is cleared afterwards in either case.
                if (_hostedGameClient is not null &&
                    !_hostedGameClient.Dispatcher.HasShutdownStarted)
                    _hostedGameClient.Close();
                _hostedGameClient = null;
            };
            // Focus after layout so arrow keys, typed commands, and key bindings
            // reach the embedded Canvas immediately.
            Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(gameClient.FocusGameCanvas));
        }

        /// <summary>
        /// Shared by PreviewCanvas and every pane host, so any of them resizing reflows all
        /// anchored elements.
        /// </summary>
        private void PreviewCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => ReflowAnchoredControls();

        private void ReflowAnchoredControls()
        {
            // Nothing is positioned until the preview canvas has a real size, which avoids laying
            // controls out against a zero parent.
            if (PreviewCanvas.ActualWidth <= 0 || PreviewCanvas.ActualHeight <= 0) return;
            foreach (var (element, savedGeometry, designParent, properties) in _anchoredElements)
            {
                // Reparented elements resolve to their pane canvas; elements still on the main
                // canvas resolve to PreviewCanvas.
                var host = VisualTreeHelper.GetParent(element) as Canvas ?? PreviewCanvas;
                // Falls back to the host's explicit Width or Height when its ActualWidth or
                // ActualHeight has not been measured yet.
                var parent = new CpfSize(
                    host.ActualWidth > 0 ? host.ActualWidth : host.Width,
                    host.ActualHeight > 0 ? host.ActualHeight : host.Height);
                var layout = CpfAnchorLayout.Reflow(savedGeometry, designParent, parent, properties);
                element.Width = layout.Width;
                element.Height = layout.Height;
                Canvas.SetLeft(element, layout.Left);
                Canvas.SetTop(element, layout.Top);
            }
        }

        /// <summary>
        /// A SubWindow is one pane that is the container's full size. Otherwise the splitter
        /// percent, clamped to 10 through 90 and defaulting to 50, divides the area after a 1-pixel
        /// border on each side and a 5-pixel splitter are removed. Example: width 402, horizontal,
        /// splitter 30 gives 400, then 395 available, a first pane of 118.5 and a "right" pane of
        /// 276.5. Any pane name other than "right" gets the first pane.
        /// </summary>
        private static CpfSize GetDesignPaneSize(CpfControl container, string paneName)
        {
            if (container.Type.Equals("SubWindow", StringComparison.OrdinalIgnoreCase))
                return new CpfSize(Math.Max(1, container.Width), Math.Max(1, container.Height));
            var properties = ParseProperties(container.Properties);
            bool horizontal = !properties.GetValueOrDefault("orientation", "horizontal").Equals("vertical", StringComparison.OrdinalIgnoreCase);
            double percent = double.TryParse(properties.GetValueOrDefault("splitter", "50"), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedPercent)
                ? Math.Clamp(parsedPercent, 10, 90) : 50;
            double totalWidth = Math.Max(0, container.Width - 2);
            double totalHeight = Math.Max(0, container.Height - 2);
            if (horizontal)
            {
                double available = Math.Max(0, totalWidth - 5);
                double first = available * percent / 100.0;
                return new CpfSize(paneName.Equals("right", StringComparison.OrdinalIgnoreCase) ? available - first : first, totalHeight);
            }
            double availableHeight = Math.Max(0, totalHeight - 5);
            double firstHeight = availableHeight * percent / 100.0;
            return new CpfSize(totalWidth, paneName.Equals("right", StringComparison.OrdinalIgnoreCase) ? availableHeight - firstHeight : firstHeight);
        }

        /// <summary>
        /// Splits on ';' and takes the key before the first '='; for example "a=1; b = x=y" gives
        /// a="1" and b="x=y". Entries with no '=' or an empty key are dropped, keys ignore case,
        /// and a later duplicate overwrites an earlier one.
        /// </summary>
        private static Dictionary<string, string> ParseProperties(string? source)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(source)) return values;
            foreach (string part in source.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = part.IndexOf('=');
                if (separator > 0) values[part[..separator].Trim()] = part[(separator + 1)..].Trim();
            }
            return values;
        }

        /// <summary>
        /// Sized child windows may provide WIDTHxHEIGHT in their Properties.
        /// An invalid value is ignored rather than failing the entire preview.
        /// </summary>
        private static bool TryParseSize(string? text, out double width, out double height)
        {
            // Example: "640x480" yields 640 and 480. "640x480x2", a zero or negative side, or a
            // side above MaximumCanvasDimension makes it return false, and callers then ignore the
            // setting.
            width = height = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string[] parts = text.Split('x', 'X');
            return parts.Length == 2 &&
                double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out width) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out height) &&
                double.IsFinite(width) && double.IsFinite(height) &&
                width > 0 && height > 0 && width <= DmfInterfaceDocument.MaximumCanvasDimension && height <= DmfInterfaceDocument.MaximumCanvasDimension;
        }
    }
}
