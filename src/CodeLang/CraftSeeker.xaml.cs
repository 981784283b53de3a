/*
 * Builds runtime interface controls from skin definitions and applies the main window's skin
 * settings to this window. The controls are macro key bindings, tab controls, web browsers, output
 * panes, and info panels with verb buttons. Anchored controls are reflowed whenever the interface
 * canvas or viewport changes size. Each reflow combines the skin file's rectangle and anchors with
 * changes recorded in DmSkinSystem.Current, then scales and centres the map image inside
 * GameCanvas. Map clicks are mapped back to tile coordinates from that image's position and size.
 * Several collections filled here (_runtimeMacroBindings, _runtimeTextOutputs,
 * _runtimeHtmlOutputs, _runtimeInfoVerbPanels) hold the created pieces so other code can reach
 * them later.
 */
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Net.Http.Json;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Media;
using System.Reflection;
using StbImageSharp;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace codelanguage
{
    public partial class CraftSeekerWindow : Window
    {
        /// <summary>
        /// Registers each valid "Key=script" pair into _runtimeMacroBindings and returns a bordered
        /// label describing the set. A later pair for the same key overwrites an earlier one.
        /// </summary>
        private Border CreateRuntimeMacro(string source, IReadOnlyDictionary<string, string> properties,
            Brush foreground, Brush background)
        {
            // The "bindings" property wins; the raw source string is only used when that property
            // is absent.
            string bindings = properties.GetValueOrDefault("bindings", source);
            // Strips a leading "bindings=" in any case (9 characters), so "bindings=F1=say
            // hi|F2=who" becomes "F1=say hi|F2=who".
            if (bindings.StartsWith("bindings=", StringComparison.OrdinalIgnoreCase))
                bindings = bindings[9..];
            // Trimming plus RemoveEmptyEntries means "F1=a || F2=b " yields exactly two parts.
            string[] parts = bindings.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

            foreach (string part in parts)
            {
                int equalIndex = part.IndexOf('=');
                // Skips parts with no '=' (-1), an empty key ("=x", index 0) or an empty script
                // ("F1=", '=' is the last character).
                if (equalIndex <= 0 || equalIndex == part.Length - 1)
                    continue;

                string keyName = part[..equalIndex].Trim();
                string scriptLine = part[(equalIndex + 1)..].Trim();
                // Key names match case-insensitively, so "f1" becomes Key.F1. Key.None is refused
                // so it can never carry a script.
                if (Enum.TryParse(keyName, true, out Key key)
                    && key != Key.None
                    && !string.IsNullOrWhiteSpace(scriptLine))
                {
                    _runtimeMacroBindings[key] = scriptLine;
                }
            }

            // The label lists up to the first five raw parts, including ones that were skipped
            // above. With no parts at all it shows only "Macro set".
            return new Border
            {
                Background = background,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = parts.Length == 0
                        ? "Macro set"
                        : "Macro set\n" + string.Join("\n", parts.Take(5)),
                    Foreground = foreground,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(5)
                }
            };
        }
        /// <summary>
        /// Creates one tab per distinct page name; each page's content simply shows its own name.
        /// </summary>
        private static TabControl CreateRuntimeTabControl(string pageList, string selectedPage,
            Brush foreground, Brush background)
        {
            // An empty or all-separator list falls back to a single "Tab 1" page, so the tab
            // control is never empty.
            string[] pages = pageList.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (pages.Length == 0)
                pages = ["Tab 1"];

            var tabs = new TabControl { Foreground = foreground, Background = background };
            // Duplicate names are collapsed case-insensitively, keeping the first spelling, so
            // "Stats|stats" gives one tab.
            foreach (string page in pages.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                tabs.Items.Add(new TabItem
                {
                    Header = page,
                    Content = new Border
                    {
                        Background = background,
                        Child = new TextBlock { Text = page, Foreground = foreground, Margin = new Thickness(8) }
                    }
                });
            }

            // Selects the tab whose header matches selectedPage ignoring case, otherwise the first
            // tab. Items[0] always exists because of the fallback above.
            tabs.SelectedItem = tabs.Items.OfType<TabItem>()
                .FirstOrDefault(tab => string.Equals(tab.Header?.ToString(), selectedPage, StringComparison.OrdinalIgnoreCase))
                ?? tabs.Items[0];
            return tabs;
        }

        /// <summary>
        /// Hides the menu, toolbar, sidebar and splitter, and zeroes their columns so the game
        /// viewport takes the full width. The status bar follows _cpfStatusbarEnabled as last set
        /// by ApplyMainWindowSkin.
        /// </summary>
        private void ApplyCpfWindowSurfaceMode()
        {
            SeekerMenu.Visibility = Visibility.Collapsed;
            SeekerToolbar.Visibility = Visibility.Collapsed;
            SeekerStatusBar.Visibility = _cpfStatusbarEnabled ? Visibility.Visible : Visibility.Collapsed;
            SeekerSidebar.Visibility = Visibility.Collapsed;
            SidebarSplitter.Visibility = Visibility.Collapsed;
            SidebarColumn.Width = new GridLength(0);
            SidebarSplitterColumn.Width = new GridLength(0);
            GameViewport.BorderThickness = new Thickness(0);
        }

        private void RuntimeInterfaceCanvas_SizeChanged(object sender, SizeChangedEventArgs e) =>
            ReflowRuntimeInterfaceControls();

        /// <summary>
        /// Makes the layout and interface canvases exactly the scroll viewer's visible area, at
        /// least 1 by 1, so the interface fills the viewport, then reflows. It returns early while
        /// either named element is still null.
        /// </summary>
        private void RuntimeViewport_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (RuntimeCanvasLayout == null || ViewportScroll == null) return;
            double width = Math.Max(1, ViewportScroll.ViewportWidth);
            double height = Math.Max(1, ViewportScroll.ViewportHeight);
            RuntimeCanvasLayout.Width = width;
            RuntimeCanvasLayout.Height = height;
            InterfaceCanvas.Width = width;
            InterfaceCanvas.Height = height;
            ReflowRuntimeInterfaceControls();
        }

        /// <summary>
        /// Skips the whole reflow until the interface canvas has a real laid-out size, since
        /// anchors computed against zero would collapse every control.
        /// </summary>
        private void ReflowRuntimeInterfaceControls()
        {
            if (InterfaceCanvas.ActualWidth <= 0 || InterfaceCanvas.ActualHeight <= 0) return;
            foreach (var (element, fileRect, size, fileProperties) in _runtimeAnchoredControls)
            {
                // Each pass starts again from the stored file rectangle and property string.
                // Runtime overrides are therefore reapplied on top rather than piling up between
                // reflows.
                var (rect, anchor) = (fileRect, fileProperties);
                // What the world set (winset pos, size, anchor1, anchor2) stands in place of the skin file's rectangle and anchors.
                foreach (var change in DmSkinSystem.Current.GetAllControls().Where(control => control.Element == element).SelectMany(control => control.Changes.ToArray()))
                {
                    // "pos" must be exactly "x,y" in invariant-culture numbers, for example
                    // "10,20" gives X=10, Y=20. A malformed value leaves the rectangle unchanged.
                    // Anchor overrides are appended after the file's properties so Reflow receives
                    // them too.
                    var pair = change.Value.Split(',');
                    if (change.Key.Equals("pos", StringComparison.OrdinalIgnoreCase) && pair.Length == 2
                        && double.TryParse(pair[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                        && double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                        rect = rect with { X = x, Y = y };
                    else if (change.Key.Equals("size", StringComparison.OrdinalIgnoreCase) && TryParseSize(change.Value, out double width, out double height))
                        rect = rect with { Width = width, Height = height };
                    else if (change.Key.Equals("anchor1", StringComparison.OrdinalIgnoreCase) || change.Key.Equals("anchor2", StringComparison.OrdinalIgnoreCase))
                        anchor += ";" + change.Key + "=" + change.Value;
                }
                // A control sized against a Canvas parent uses that parent. GameCanvas sitting in
                // RuntimeCanvasLayout is measured against InterfaceCanvas instead, and anything
                // without a Canvas parent also uses InterfaceCanvas.
                var parentHost = VisualTreeHelper.GetParent(element) as Canvas;
                var host = element == GameCanvas && parentHost == RuntimeCanvasLayout ? InterfaceCanvas : parentHost ?? InterfaceCanvas;
                // Uses the laid-out size when available; otherwise it uses the explicit
                // Width/Height, such as the values RuntimeViewport_SizeChanged sets.
                var parent = new CpfSize(
                    host.ActualWidth > 0 ? host.ActualWidth : host.Width,
                    host.ActualHeight > 0 ? host.ActualHeight : host.Height);
                CpfRect layout = CpfAnchorLayout.Reflow(rect, size, parent, anchor);
                element.Width = layout.Width;
                element.Height = layout.Height;
                Canvas.SetLeft(element, layout.Left);
                Canvas.SetTop(element, layout.Top);
                // The map image is centred on GameCanvas's Width/Height, so it must be re-sized
                // each time GameCanvas moves or resizes.
                if (element == GameCanvas && _mapImage != null)
                    UpdateRuntimeMapImageSizing();
            }
        }

        /// <summary>
        /// Chooses a zoom in three steps: "icon-size" divided by TileSize, else a positive "zoom",
        /// else fit to the host. For 640x480 rendered into 800x400, ratios are 1.25 and 0.833.
        /// Letterbox picks 0.833, giving about 533x400 at left ≈ 133. Otherwise 1.25 gives 800x600
        /// at top -100, cropped top and bottom.
        /// </summary>
        private void UpdateRuntimeMapImageSizing()
        {
            if (_mapImage == null || _runtimeMapDesignBounds == null || _renderWidth <= 0 || _renderHeight <= 0)
                return;

            // Letterbox defaults to true; only a property that parses as false turns it off.
            bool letterbox = !_runtimeMapProperties.TryGetValue("letterbox", out string? letterboxText)
                || !bool.TryParse(letterboxText, out bool parsedLetterbox) || parsedLetterbox;
            // A missing, unparsable, infinite or negative zoom becomes 0, which means "fit
            // automatically" below.
            double configuredZoom = _runtimeMapProperties.GetValueOrDefault("zoom", "0") is string zoomText
                && double.TryParse(zoomText, NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsedZoom)
                && double.IsFinite(parsedZoom) && parsedZoom >= 0
                    ? parsedZoom : 0;
            // Only a positive integer icon size counts; anything else is 0 and defers to the zoom
            // setting.
            int configuredIconSize = _runtimeMapProperties.GetValueOrDefault("icon-size", "0") is string iconSizeText
                && int.TryParse(iconSizeText, NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsedIconSize)
                && parsedIconSize > 0
                    ? parsedIconSize : 0;
            var host = GameCanvas;
            double hostWidth = Math.Max(1, host.Width);
            double hostHeight = Math.Max(1, host.Height);
            double zoom = configuredIconSize > 0 ? configuredIconSize / TileSize : configuredZoom;
            if (zoom <= 0)
            {
                double ratioX = hostWidth / _renderWidth;
                double ratioY = hostHeight / _renderHeight;
                zoom = letterbox ? Math.Min(ratioX, ratioY) : Math.Max(ratioX, ratioY);
            }
            _mapImage.Width = Math.Max(1, _renderWidth * zoom);
            _mapImage.Height = Math.Max(1, _renderHeight * zoom);
            // Fill is safe here because Width and Height were both scaled by the same zoom, so the
            // aspect ratio is kept.
            _mapImage.Stretch = Stretch.Fill;
            Canvas.SetLeft(_mapImage, (hostWidth - _mapImage.Width) / 2);
            Canvas.SetTop(_mapImage, (hostHeight - _mapImage.Height) / 2);
            // "distort" gives NearestNeighbor, "blur" gives Fant, and any other mode, including
            // the default "normal", uses Linear.
            string zoomMode = _runtimeMapProperties.GetValueOrDefault("zoom-mode", "normal");
            RenderOptions.SetBitmapScalingMode(_mapImage, zoomMode.Equals("distort", StringComparison.OrdinalIgnoreCase)
                ? BitmapScalingMode.NearestNeighbor
                : zoomMode.Equals("blur", StringComparison.OrdinalIgnoreCase)
                    ? BitmapScalingMode.Fant
                    : BitmapScalingMode.Linear);
        }

        /// <summary>
        /// Reverses UpdateRuntimeMapImageSizing: removes the image offset, scales back to render
        /// pixels, then converts to 1-based tiles with Y counted from the bottom. With TileSize 32,
        /// render 320x320 and the image at 0,0 sized 640x640, point (100,100) gives render (50,50).
        /// That becomes tileX 2 and tileY (int)(10 - 1.5625) + 1 = 9.
        /// </summary>
        private bool TryGetRuntimeMapTile(Point viewportPoint, out int tileX, out int tileY)
        {
            tileX = tileY = 0;
            if (_renderWidth <= 0 || _renderHeight <= 0) return false;
            // Without an image, or with an unset Canvas position (NaN), the offset is 0 and the
            // size is the raw render size.
            double left = _mapImage == null || !double.IsFinite(Canvas.GetLeft(_mapImage)) ? 0 : Canvas.GetLeft(_mapImage);
            double top = _mapImage == null || !double.IsFinite(Canvas.GetTop(_mapImage)) ? 0 : Canvas.GetTop(_mapImage);
            double width = _mapImage?.Width > 0 ? _mapImage.Width : _renderWidth;
            double height = _mapImage?.Height > 0 ? _mapImage.Height : _renderHeight;
            double x = (viewportPoint.X - left) * _renderWidth / width;
            double y = (viewportPoint.Y - top) * _renderHeight / height;
            // Points outside the rendered area return false with both tiles left at 0.
            if (x < 0 || y < 0 || x >= _renderWidth || y >= _renderHeight) return false;
            tileX = (int)(x / TileSize) + 1;
            tileY = (int)((_renderHeight / TileSize) - (y / TileSize)) + 1;
            return true;
        }

        /// <summary>
        /// Returns the design-time space available to children of a container pane. Window and
        /// SubWindow give their full size, and Panel and Grid give 2 less in each direction. Any
        /// other type is treated as a two-pane split.
        /// </summary>
        private static CpfSize GetRuntimeDesignPaneSize(CpfControl container, string paneName)
        {
            if (container.Type.Equals("SubWindow", StringComparison.OrdinalIgnoreCase)
                || container.Type.Equals("Window", StringComparison.OrdinalIgnoreCase))
            {
                return new CpfSize(Math.Max(1, container.Width), Math.Max(1, container.Height));
            }

            if (container.Type.Equals("Panel", StringComparison.OrdinalIgnoreCase)
                || container.Type.Equals("Grid", StringComparison.OrdinalIgnoreCase))
            {
                return new CpfSize(Math.Max(1, container.Width - 2), Math.Max(1, container.Height - 2));
            }

            var properties = ParseCpfProperties(container.Properties);
            // Orientation defaults to horizontal; only "vertical" stacks the panes.
            bool horizontal = !properties.GetValueOrDefault("orientation", "horizontal")
                .Equals("vertical", StringComparison.OrdinalIgnoreCase);
            // The splitter percentage defaults to 50 and is clamped to 10–90, so neither pane can
            // vanish.
            double firstPercent = double.TryParse(
                properties.GetValueOrDefault("splitter", "50"),
                NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsedPercent)
                    ? Math.Clamp(parsedPercent, 10, 90)
                    : 50;

            double innerWidth = Math.Max(0, container.Width - 2);
            double innerHeight = Math.Max(0, container.Height - 2);
            if (horizontal)
            {
                // 5 units are reserved for the splitter bar. Width 402 at 30% gives inner 400,
                // available 395, first pane 118.5 and "right" 276.5. Any pane name other than
                // "right" receives the first share.
                double availableWidth = Math.Max(0, innerWidth - 5);
                double firstWidth = availableWidth * firstPercent / 100;
                return new CpfSize(paneName.Equals("right", StringComparison.OrdinalIgnoreCase)
                    ? availableWidth - firstWidth : firstWidth, innerHeight);
            }

            // The vertical case splits heights the same way; "right" still names the second pane.
            double availableHeight = Math.Max(0, innerHeight - 5);
            double firstHeight = availableHeight * firstPercent / 100;
            return new CpfSize(innerWidth, paneName.Equals("right", StringComparison.OrdinalIgnoreCase)
                ? availableHeight - firstHeight : firstHeight);
        }

        /// <summary>
        /// Builds a WebBrowser with an optional toolbar and a Navigating guard. Every flag here
        /// defaults to true unless its property parses as false.
        /// </summary>
        private FrameworkElement CreateRuntimeBrowser(IReadOnlyDictionary<string, string> properties,
            Brush foreground, Brush background)
        {
            var browser = new WebBrowser();
            bool allowHtml = !properties.TryGetValue("allow-html", out string? allowHtmlText)
                || !bool.TryParse(allowHtmlText, out bool parsedAllowHtml) || parsedAllowHtml;
            bool allowNavigation = !properties.TryGetValue("allow-navigation", out string? allowNavigationText)
                || !bool.TryParse(allowNavigationText, out bool parsedAllowNavigation) || parsedAllowNavigation;
            bool firstNavigation = true;
            browser.Navigating += (sender, e) =>
            {
                // The first navigation is the control's own initial load (HTML string or start
                // URL) and always passes.
                if (firstNavigation) { firstNavigation = false; return; }
                if (!allowNavigation)
                {
                    e.Cancel = true;
                    return;
                }
                string target = e.Uri.ToString();
                // about:blank passes straight through without any checks.
                if (e.Uri.OriginalString == "about:blank") return;
                // Non-http(s) targets never load inside the control. Absolute, non-file, non-UNC
                // URIs can be opened by the shell after a Yes/No prompt, and a shell failure only
                // adds a browser note.
                if (!target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    && !target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    e.Cancel = true;
                    if (Uri.TryCreate(target, UriKind.Absolute, out Uri? absolute) && !absolute.IsFile && !absolute.IsUnc
                        && MessageBox.Show(this, "Open this link outside the game?\n" + absolute, Title,
                            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        try { Process.Start(new ProcessStartInfo(absolute.ToString()) { UseShellExecute = true }); }
                        catch { AddBrowserNote("Browser could not open that URL."); }
                    }
                    return;
                }
                // With no host window, http(s) navigation proceeds inside the control. Otherwise
                // it is cancelled and, only in a remote session, handed to
                // NavigateRuntimeBrowserOnHostAsync without awaiting.
                if (_hostWindow is null) return;
                e.Cancel = true;
                if (!IsRemoteSession)
                {
                    AddBrowserNote("Browser navigation is disabled locally.");
                    return;
                }
                _ = NavigateRuntimeBrowserOnHostAsync(browser, target);
            };

            bool showAddressBar = !properties.TryGetValue("show-url-bar", out string? showUrlText)
                || !bool.TryParse(showUrlText, out bool parsedShowUrl) || parsedShowUrl;
            bool showNavigationButtons = !properties.TryGetValue("show-nav-buttons", out string? showNavText)
                || !bool.TryParse(showNavText, out bool parsedShowNav) || parsedShowNav;
            var root = new Grid { Background = background };
            StackPanel? toolbar = null;
            // The toolbar row exists only when it has something to show; otherwise the browser
            // alone fills the grid's single row.
            if (showAddressBar || showNavigationButtons)
            {
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                toolbar = new StackPanel { Orientation = Orientation.Horizontal, Background = background };

                if (showNavigationButtons)
                {
                    // Back and forward check CanGoBack/CanGoForward, so clicks at either end of
                    // the history do nothing.
                    AddBrowserButton("←", () => { if (browser.CanGoBack) browser.GoBack(); });
                    AddBrowserButton("→", () => { if (browser.CanGoForward) browser.GoForward(); });
                    // Home prefers "home-url", then "url", then an empty target. The address box
                    // prefers the reverse order.
                    AddBrowserButton("⌂", () => NavigateRuntimeBrowser(browser,
                        properties.GetValueOrDefault("home-url", properties.GetValueOrDefault("url", ""))));
                }

                if (showAddressBar)
                {
                    var addressBox = new TextBox
                    {
                        Text = properties.GetValueOrDefault("url", properties.GetValueOrDefault("home-url", "")),
                        MinWidth = 80,
                        VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                        Margin = new Thickness(2)
                    };
                    addressBox.KeyDown += (_, e) =>
                    {
                        if (e.Key == Key.Enter) NavigateRuntimeBrowser(browser, addressBox.Text);
                    };
                    var goButton = new Button { Content = "Go", Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(2) };
                    goButton.Click += (_, _) => NavigateRuntimeBrowser(browser, addressBox.Text);
                    toolbar.Children.Add(addressBox);
                    toolbar.Children.Add(goButton);
                }
                root.Children.Add(toolbar);
                Grid.SetRow(browser, 1);
            }
            root.Children.Add(browser);

            // HTML content takes priority over any URL when allowed and non-blank. A fragment
            // without "<html" is wrapped in a minimal UTF-8 document first.
            string htmlContent = Uri.UnescapeDataString(properties.GetValueOrDefault("html-content", "")); // the designer saves it escaped
            if (allowHtml && !string.IsNullOrWhiteSpace(htmlContent))
            {
                string document = htmlContent.Contains("<html", StringComparison.OrdinalIgnoreCase)
                    ? htmlContent
                    : "<!doctype html><html><head><meta charset=\"utf-8\"></head><body>" + htmlContent + "</body></html>";
                // A render failure is recorded in _resourceWarnings instead of escaping from
                // control creation.
                try { browser.NavigateToString(document); }
                catch (Exception error) { _resourceWarnings.Add("Browser control could not render its HTML content: " + error.Message); }
            }
            else
            {
                // "url" is used first, and "home-url" only when "url" is empty.
                string target = properties.GetValueOrDefault("url", "");
                if (target.Length == 0) target = properties.GetValueOrDefault("home-url", "");
                // Zoom is clamped to 25–300. For example, 150 injects "html { zoom: 1.5; }" after
                // each load through late-bound DOM calls, and 100 injects nothing.
                int zoom = int.TryParse(properties.GetValueOrDefault("browser-zoom", "100"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedZoom)
                    ? Math.Clamp(parsedZoom, 25, 300) : 100;
                browser.LoadCompleted += (sender, e) =>
                {
                    var webBrowser = sender as WebBrowser;
                    var document = webBrowser?.Document;
                    if (zoom == 100 || document == null) return;
                    try
                    {
                        var style = (dynamic)document.GetType().InvokeMember("createElement",
                            System.Reflection.BindingFlags.InvokeMethod, null, document, new object[] { "style" });
                        style.innerHTML = "html { zoom: " + (zoom / 100.0).ToString(CultureInfo.InvariantCulture) + "; }";
                        document.GetType().InvokeMember("appendChild", System.Reflection.BindingFlags.InvokeMethod,
                            null, document, new object[] { style });
                    }
                    catch (Exception error) { _resourceWarnings.Add("WebBrowser zoom CSS could not be applied: " + error.Message); }
                };
                NavigateRuntimeBrowser(browser, target);
            }
            return root;

            // Only called inside the toolbar block, which is why toolbar can be asserted non-null.
            void AddBrowserButton(string text, Action action)
            {
                var button = new Button { Content = text, Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(2) };
                button.Click += (_, _) => action();
                toolbar!.Children.Add(button);
            }
        }

        /// <summary>
        /// Unlike the browser, "allow-html" defaults to false here. The HTML variant is registered
        /// in _runtimeHtmlOutputs and filled by RefreshRuntimeOutputs. The text variant is seeded
        /// from ChatOutput.Text and registered with its line limit and scroll flag in
        /// _runtimeTextOutputs.
        /// </summary>
        private FrameworkElement CreateRuntimeOutput(IReadOnlyDictionary<string, string> properties,
            Brush foreground, Brush background)
        {
            bool allowHtml = bool.TryParse(properties.GetValueOrDefault("allow-html", "false"), out bool parsedHtml) && parsedHtml;
            bool canScroll = !properties.TryGetValue("can-scroll", out string? canScrollText)
                || !bool.TryParse(canScrollText, out bool parsedCanScroll) || parsedCanScroll;

            // "max-lines" defaults to 1000 and is clamped to 0–1,000,000.
            int maxLines = int.TryParse(properties.GetValueOrDefault("max-lines", "1000"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedMax)
                ? Math.Clamp(parsedMax, 0, 1000000) : 1000;
            if (allowHtml)
            {
                var browser = new WebBrowser();
                _runtimeHtmlOutputs.Add(browser);
                RefreshRuntimeOutputs();
                return browser;
            }

            var textBox = new TextBox
            {
                Text = LimitOutputLines(ChatOutput.Text, maxLines),
                Foreground = foreground,
                Background = background,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                IsReadOnly = true,
                VerticalScrollBarVisibility = canScroll ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
                HorizontalScrollBarVisibility = canScroll ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(5)
            };
            _runtimeTextOutputs.Add((textBox, maxLines, canScroll));
            return textBox;
        }

        /// <summary>
        /// Builds a stack of world information lines and verb buttons. The panel's two sections are
        /// controlled by "stat-panel" and "verb-panel", both defaulting to shown.
        /// </summary>
        private FrameworkElement CreateRuntimeInfoPanel(IReadOnlyDictionary<string, string> properties,
            Brush foreground, Brush background)
        {
            var panel = new StackPanel { Background = background, Margin = new Thickness(6) };
            TextBlock BoundLine(string property)
            {
                var text = new TextBlock { Foreground = foreground, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 1) };
                // Each line binds to the Text of the named element found by FindName, so it
                // follows that element as it changes.
                text.SetBinding(TextBlock.TextProperty, new Binding("Text") { Source = FindName(property) });
                return text;
            }

            bool showStats = !properties.TryGetValue("stat-panel", out string? statText)
                || !bool.TryParse(statText, out bool parsedStats) || parsedStats;
            bool showVerbs = !properties.TryGetValue("verb-panel", out string? verbText)
                || !bool.TryParse(verbText, out bool parsedVerbs) || parsedVerbs;
            if (showStats)
            {
                panel.Children.Add(new TextBlock { Text = "World information", Foreground = foreground, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 5) });
                panel.Children.Add(BoundLine(nameof(WorldNameText)));
                panel.Children.Add(BoundLine(nameof(WorldSizeText)));
                panel.Children.Add(BoundLine(nameof(PlayerCountText)));
                panel.Children.Add(BoundLine(nameof(ConnectedPlayersText)));
            }
            if (showVerbs)
            {
                panel.Children.Add(new TextBlock { Text = "Verbs", Foreground = foreground, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 4) });
                var verbPanel = new StackPanel();
                // The verb panel is registered in _runtimeInfoVerbPanels so later refreshes can
                // rebuild it, and it is filled at once.
                _runtimeInfoVerbPanels.Add(verbPanel);
                panel.Children.Add(verbPanel);
                RefreshRuntimeInfoVerbs(verbPanel);
            }
            return panel;
        }

        /// <summary>
        /// Clears and rebuilds the verb buttons; with no player the panel stays empty. A remote
        /// session with a non-empty server verb list uses that list as given. Otherwise verbs come
        /// from the type chain.
        /// </summary>
        private void RefreshRuntimeInfoVerbs(StackPanel panel)
        {
            panel.Children.Clear();
            if (_player == null) return;
            IReadOnlyList<RemoteVerb>? remoteVerbs = IsRemoteSession ? _networkSession.RemoteVerbs : null;
            if (remoteVerbs is { Count: > 0 })
            {
                foreach (RemoteVerb remote in remoteVerbs)
                {
                    string verb = remote.Name;
                    var button = new Button
                    {
                        Content = string.IsNullOrWhiteSpace(remote.Category) ? remote.Label : $"{remote.Category}: {remote.Label}",
                        Tag = verb,
                        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                        Margin = new Thickness(0, 1, 0, 1),
                        Padding = new Thickness(4, 2, 4, 2)
                    };
                    button.Click += (_, _) => ExecuteVerb(verb);
                    panel.Children.Add(button);
                }
                return;
            }
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string? currentType = _player.Type, nextChain = IsRemoteSession ? null : "/client"; // the mob's verbs, then its client's (client/verb)
            // Walks the player's type and its parents, then (locally) "/client" and its parents.
            // For example /mob/player, /mob, then /client, then stop. The walk also ends if a type
            // is not registered.
            while (currentType != null)
            {
                var current = TypeRegistry.Get(currentType);
                if (current == null) break;
                foreach (var entry in current.Verbs)
                {
                    // The first definition found, the most derived, wins case-insensitively. A
                    // hidden verb still claims its name, so an ancestor's verb of the same name
                    // stays hidden too.
                    if (!seen.Add(entry.Key)) continue;
                    if (entry.Value.VerbMetadata.TryGetValue("hidden", out CraftValue? hidden) && hidden.IsTruthy())
                        continue;
                    string category = entry.Value.VerbMetadata.TryGetValue("category", out CraftValue? metadataCategory)
                        ? metadataCategory.ToString() ?? "" : "";
                    // The label is the "name" metadata or the verb key, and a non-blank category
                    // is shown as "Category: Label".
                    string label = entry.Value.VerbMetadata.TryGetValue("name", out CraftValue? setName) ? setName.ToString() ?? entry.Key : entry.Key;
                    var button = new Button
                    {
                        Content = string.IsNullOrWhiteSpace(category) ? label : $"{category}: {label}",
                        Tag = entry.Key,
                        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                        Margin = new Thickness(0, 1, 0, 1),
                        Padding = new Thickness(4, 2, 4, 2)
                    };
                    string verb = entry.Key;
                    button.Click += (_, _) => ExecuteVerb(verb);
                    panel.Children.Add(button);
                }
                (currentType, nextChain) = current.ParentPath != null ? (current.ParentPath, nextChain) : (nextChain, null);
            }
        }

        /// <summary>
        /// Copies the skin's window definition onto this window. Title prefers the skin state's
        /// non-empty "title", then the file's text, else keeps the current title.
        /// </summary>
        private void ApplyMainWindowSkin(CpfControl window)
        {
            // The skin state holds the file's values and what the world set since (winset title, size); later winsets reach the bound window.
            Title = DmSkinSystem.Current.GetControl(window.Id)?.Get("title") is { Length: > 0 } title ? title : string.IsNullOrWhiteSpace(window.Text) ? Title : window.Text;
            DmSkinSystem.Current.BindElement(window.Id, RuntimeWindow);
            if (window.Width > 0) Width = window.Width;
            if (window.Height > 0) Height = window.Height;
            // Accepts any ColorConverter string, such as "#202020" or a named colour. An
            // unparsable value leaves the existing background unchanged.
            if (window.Background.Length > 0)
            {
                try
                {
                    var brush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)
                        System.Windows.Media.ColorConverter.ConvertFromString(window.Background));
                    Background = brush;
                    SeekerRoot.Background = brush;
                }
                catch { }
            }

            var properties = ParseCpfProperties(window.Properties);
            // Runtime changes overwrite file properties key by key, so a winset value beats the
            // skin file.
            foreach (var change in DmSkinSystem.Current.GetControl(window.Id)?.Changes.ToArray() ?? []) properties[change.Key] = change.Value;
            if (TryParseSize(properties.GetValueOrDefault("min-size"), out double minWidth, out double minHeight))
            {
                // Minimums never drop below 200x160.
                MinWidth = Math.Max(200, minWidth);
                MinHeight = Math.Max(160, minHeight);
            }
            if (TryParseSize(properties.GetValueOrDefault("max-size"), out double maxWidth, out double maxHeight))
            {
                // Maximums are raised to at least the minimums; without "max-size" any earlier
                // limit is removed.
                MaxWidth = Math.Max(MinWidth, maxWidth);
                MaxHeight = Math.Max(MinHeight, maxHeight);
            }
            else
            {
                MaxWidth = double.PositiveInfinity;
                MaxHeight = double.PositiveInfinity;
            }

            // These flags default to true only when absent. A present but unparsable value means
            // false, unlike the browser flags.
            bool canResize = !properties.TryGetValue("can-resize", out string? resizeText)
                || bool.TryParse(resizeText, out bool parsedResize) && parsedResize;
            bool canMinimize = !properties.TryGetValue("can-minimize", out string? minimizeText)
                || bool.TryParse(minimizeText, out bool parsedMinimize) && parsedMinimize;
            // can-resize wins over can-minimize; with neither the window cannot resize.
            ResizeMode = canResize ? ResizeMode.CanResize : canMinimize ? ResizeMode.CanMinimize : ResizeMode.NoResize;
            _cpfStatusbarEnabled = !properties.TryGetValue("statusbar", out string? statusText)
                || bool.TryParse(statusText, out bool parsedStatus) && parsedStatus;
            SeekerStatusBar.Visibility = _cpfStatusbarEnabled ? Visibility.Visible : Visibility.Collapsed;
            // The title bar changes only for a parsable value; otherwise the current WindowStyle
            // stays.
            if (properties.TryGetValue("titlebar", out string? titleText)
                && bool.TryParse(titleText, out bool titleBar))
                WindowStyle = titleBar ? WindowStyle.SingleBorderWindow : WindowStyle.None;
            // Maximized takes precedence over minimized when both are true.
            if (properties.TryGetValue("is-maximized", out string? maximizedText)
                && bool.TryParse(maximizedText, out bool maximized) && maximized)
                WindowState = WindowState.Maximized;
            else if (properties.TryGetValue("is-minimized", out string? minimizedText)
                && bool.TryParse(minimizedText, out bool minimized) && minimized)
                WindowState = WindowState.Minimized;
        }
    }
}
