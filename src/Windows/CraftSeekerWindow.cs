/*
 * Rebuilds the runtime interface from a skin document. It first tears down everything the previous
 * skin created. Then it either binds the default main window or loads a skin and creates WPF
 * controls for its elements on the interface canvas: sub-windows become separate owned windows,
 * and the primary map element moves and resizes the game canvas. Each built control is registered
 * with DmSkinSystem under its id and recorded in _runtimeAnchoredControls with its design bounds
 * and the design size of the pane holding it; ReflowRuntimeInterfaceControls uses these. A second
 * pass moves controls that name a "parent" onto a sub-window canvas or a grid pane canvas.
 * Controls the world clones later go through the same build-then-attach steps via
 * _runtimeCloneBuilder, and failures become resource warnings rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace codelanguage;

public partial class CraftSeekerWindow : Window
{
    /// <summary>Builds and binds the world's skin controls; <paramref name="keepSkinState"/> keeps the skin (and its state) a run registered before its world started.</summary>
    private void ApplyRuntimeSkin(bool keepSkinState = false)
    {
        // A WPF element can have only one visual parent, so GameCanvas is detached before Insert.
        // Index 0 draws it beneath any sibling added later.
        if (VisualTreeHelper.GetParent(GameCanvas) is Panel currentParent) currentParent.Children.Remove(GameCanvas);
        RuntimeCanvasLayout.Children.Insert(0, GameCanvas);
        // A copy is enumerated, so the list is only cleared once every old sub-window has been
        // closed.
        foreach (var subWindow in _runtimeSubWindows.ToArray()) subWindow.Close();
        _runtimeSubWindows.Clear();
        // Every per-skin collection is emptied so that a rebuild starts from nothing and does not
        // duplicate controls, outputs or anchors from the last skin.
        InterfaceCanvas.Children.Clear();
        _runtimeAnchoredControls.Clear();
        _runtimeTextOutputs.Clear();
        _runtimeHtmlOutputs.Clear();
        _runtimeInfoVerbPanels.Clear();
        _runtimeMacroBindings.Clear();
        _runtimeMapDesignBounds = null;
        _runtimeMapProperties = new(StringComparer.OrdinalIgnoreCase);
        _runtimeMapTextMode = false;
        _runtimeMapShowNames = false;
        // The old skin's on-size handler is unhooked so its command stops running on resize and
        // repeated rebuilds do not stack handlers.
        if (_runtimeMapSizeChangedHandler is not null) GameCanvas.SizeChanged -= _runtimeMapSizeChangedHandler;
        _runtimeMapSizeChangedHandler = null;
        // These restore the no-skin layout: a scrollable 800x600 game canvas at the origin. The
        // primary map branch below overrides them.
        ViewportScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        ViewportScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        if (_mapImage is not null) _mapImage.Stretch = Stretch.None;
        Canvas.SetLeft(GameCanvas, 0);
        Canvas.SetTop(GameCanvas, 0);
        GameCanvas.Width = 800;
        GameCanvas.Height = 600;
        GameCanvas.Visibility = Visibility.Visible;
        Canvas.SetLeft(InterfaceCanvas, 0);
        Canvas.SetTop(InterfaceCanvas, 0);
        ResetMainWindowSkin();
        // keepSkinState keeps the state a run registered before its world started; otherwise every
        // control's state is cleared.
        if (!keepSkinState) DmSkinSystem.Current.Reset();
        // "map" is always bound to the game canvas, even when no skin file exists.
        DmSkinSystem.Current.BindElement("map", GameCanvas);

        // If keepSkinState is set but nothing is registered, the code falls back to searching for
        // a skin file. With neither a document nor a file, only "main" is bound and the fixed
        // defaults above stay.
        var registeredDocument = keepSkinState ? DmSkinSystem.Current.Document : null;
        var skinPath = registeredDocument is null ? DmSkinSystem.FindSkinFile(_resourcePath, _projectPath) : null;
        if (registeredDocument is null && skinPath is null) { DmSkinSystem.Current.BindElement("main", RuntimeWindow); return; } // the default skin's main window
        try
        {
            var interfaceDocument = registeredDocument ?? DmSkinSystem.Current.LoadSkin(skinPath);
            // Only the first Window element styles the main window; BuildRuntimeControl skips
            // every Window element.
            var mainWindow = interfaceDocument.Elements.FirstOrDefault(item => item.Type.Equals("Window", StringComparison.OrdinalIgnoreCase));
            if (mainWindow is not null) { ApplyMainWindowSkin(mainWindow); ApplyCpfWindowSurfaceMode(); }
            // Each dimension is at least 1 and defaults to 800x600 without a Window element. For
            // example, a Window declared 0 wide gives a design width of 1.
            _runtimeInterfaceDesignSize = new CpfSize(Math.Max(1, mainWindow?.Width ?? 800), Math.Max(1, mainWindow?.Height ?? 600));
            double contentWidth = _runtimeInterfaceDesignSize.Width;
            double contentHeight = _runtimeInterfaceDesignSize.Height;
            var namedControls = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase);
            var namedCanvases = new Dictionary<string,Canvas>(StringComparer.OrdinalIgnoreCase);
            // Naming the main window's id (or "main") as a parent puts a control on the main
            // surface.
            namedCanvases[mainWindow?.Id ?? "main"]=InterfaceCanvas;
            // Ids are matched ignoring case. Two elements sharing an id make ToDictionary throw,
            // and the outer catch then reports the whole skin as failed.
            var controlsById = interfaceDocument.Elements.Where(item=>!string.IsNullOrWhiteSpace(item.Id)).ToDictionary(item=>item.Id,StringComparer.OrdinalIgnoreCase);
            var mapCandidates = interfaceDocument.Elements.Where(item => item.Type.Equals("Map", StringComparison.OrdinalIgnoreCase)).ToArray();
            // The first map whose is-default parses as true wins, else the first map. An
            // unparsable is-default counts as false.
            var primaryMap = mapCandidates.FirstOrDefault(item => bool.TryParse(ParseCpfProperties(item.Properties).GetValueOrDefault("is-default", "false"), out var value) && value) ?? mapCandidates.FirstOrDefault();
            if (primaryMap is not null) DmSkinSystem.Current.BindElement(primaryMap.Id, GameCanvas);
            // Only an is-visible that parses as false collapses the map; a missing or unparsable
            // value leaves it visible.
            if (primaryMap is not null && bool.TryParse(ParseCpfProperties(primaryMap.Properties).GetValueOrDefault("is-visible", "true"), out bool mapVisible) && !mapVisible) GameCanvas.Visibility = Visibility.Collapsed;

            // Builds one element and records it in the shared dictionaries and lists. Because it
            // is a closure, later clones built through _runtimeCloneBuilder see the same
            // dictionaries and running content size.
            void BuildRuntimeControl(CpfControl element)
            {
            // A failing control adds a warning and is skipped; the rest of the skin still builds.
            try
            {
                if (element.Type.Equals("Window", StringComparison.OrdinalIgnoreCase)) return;
                string name = element.Id; string type = element.Type;
                var properties = ParseCpfProperties(element.Properties);

                double left = element.Left, top = element.Top, width = element.Width, height = element.Height;
                // A zero or negative size, such as 0x20, skips the control with a warning before
                // anything is created or bound.
                if (width <= 0 || height <= 0) { _resourceWarnings.Add($"Skipped interface control '{name}' ({type}) because its size is invalid ({width}x{height})."); return; }
                // For example, a control at left 700 with width 200 raises the content width from
                // 800 to 900.
                contentWidth = Math.Max(contentWidth, left + width);
                contentHeight = Math.Max(contentHeight, top + height);
                // The skin state holds what the skin declares and what the world has set since; hidden controls are built collapsed.
                var skinState = DmSkinSystem.Current.GetControl(name);
                foreach (var change in skinState?.Changes ?? new()) properties[change.Key] = change.Value; // what the world set wins over the file
                // A control is built collapsed only when its skin state's is-visible is "false",
                // ignoring case.
                bool hidden = string.Equals(skinState?.Get("is-visible"), "false", StringComparison.OrdinalIgnoreCase);
                if (element.Type.Equals("SubWindow", StringComparison.OrdinalIgnoreCase))
                {
                    var subCanvas = new Canvas { Width = width, Height = height, ClipToBounds = true, Background = Brushes.Transparent };
                    // The title is taken from the title property, then the element text, then the
                    // id.
                    var subWindow = new Window { Title = properties.GetValueOrDefault("title", string.IsNullOrWhiteSpace(element.Text) ? name : element.Text), Width = width, Height = height, MinWidth = 200, MinHeight = 160, Content = subCanvas, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.Black };
                    // The 200x160 minimum stays unless min-size parses.
                    if (TryParseSize(properties.GetValueOrDefault("min-size"), out double minW, out double minH)) { subWindow.MinWidth = minW; subWindow.MinHeight = minH; }
                    if (TryParseSize(properties.GetValueOrDefault("max-size"), out double maxW, out double maxH)) { subWindow.MaxWidth = maxW; subWindow.MaxHeight = maxH; }
                    // Each flag is true unless its property is present and parses as false.
                    bool canResize = !properties.TryGetValue("can-resize", out var resizeText) || !bool.TryParse(resizeText,out var resizeValue) || resizeValue, canMinimize = !properties.TryGetValue("can-minimize", out var minimizeText) || !bool.TryParse(minimizeText,out var minimizeValue) || minimizeValue;
                    // Resizing wins over minimizing. With can-resize=false and can-minimize=true
                    // the mode is CanMinimize; with both false it is NoResize.
                    subWindow.ResizeMode = canResize ? ResizeMode.CanResize : canMinimize ? ResizeMode.CanMinimize : ResizeMode.NoResize;
                    if (properties.TryGetValue("titlebar", out var titleBar) && bool.TryParse(titleBar,out var showTitleBar) && !showTitleBar) subWindow.WindowStyle = WindowStyle.None;
                    // A colour that fails to convert is swallowed, leaving the black background.
                    if (properties.GetValueOrDefault("background-color", element.Background) is { Length: > 0 } subBackground) { try { subWindow.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(subBackground)); } catch {} }
                    subCanvas.SizeChanged += RuntimeInterfaceCanvas_SizeChanged;
                    // The inner canvas follows the window's actual size, at least 1 each way, and
                    // every resize reflows the anchored controls.
                    subWindow.SizeChanged += (_, _) => { subCanvas.Width = Math.Max(1, subWindow.ActualWidth); subCanvas.Height = Math.Max(1, subWindow.ActualHeight); ReflowRuntimeInterfaceControls(); };
                    _runtimeSubWindows.Add(subWindow);
                    // An owner must have been shown: a Run builds the skin before it shows the window hosting the Seeker, within this dispatcher turn.
                    Dispatcher.BeginInvoke(() => { subWindow.Owner = RuntimeWindow; if (!hidden) subWindow.Show(); });
                    DmSkinSystem.Current.BindElement(name, subWindow);
                    // The binding is cleared only while it still points at this window, so a newer
                    // window bound under the same name keeps its binding.
                    subWindow.Closed += (_, _) => { if (DmSkinSystem.Current.GetControl(name) is { } control && control.Element == subWindow) control.Element = null; };
                    // This lets controls name the sub-window as their parent.
                    namedCanvases[name]=subCanvas;
                    return;
                }
                if (type.Equals("map", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the primary map moves the game canvas; any other map becomes a separate
                    // image.
                    if (element==primaryMap)
                    {
                        var bounds=new CpfRect(left,top,width,height);
                        _runtimeMapDesignBounds=bounds;
                        Canvas.SetLeft(GameCanvas,left); Canvas.SetTop(GameCanvas,top); GameCanvas.Width=width; GameCanvas.Height=height; GameCanvas.Visibility=hidden?Visibility.Collapsed:Visibility.Visible;
                        // Scrolling is switched off because the map now sits at its design bounds
                        // inside the layout.
                        GameCanvas.ClipToBounds=true; ViewportScroll.HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled; ViewportScroll.VerticalScrollBarVisibility=ScrollBarVisibility.Disabled;
                        _runtimeMapProperties=properties;
                        // text-mode and show-names default to false, as does an unparsable value.
                        _runtimeMapTextMode=bool.TryParse(properties.GetValueOrDefault("text-mode","false"),out bool mapTextMode)&&mapTextMode;
                        _runtimeMapShowNames=bool.TryParse(properties.GetValueOrDefault("show-names","false"),out bool showNames)&&showNames;
                        bool letterbox=properties.TryGetValue("letterbox",out var letterboxText)&&bool.TryParse(letterboxText,out var letterboxEnabled)&&letterboxEnabled;
                        // With letterbox the canvas shows black where the map image does not cover
                        // it; otherwise it is transparent.
                        GameCanvas.Background=letterbox?Brushes.Black:Brushes.Transparent;
                        UpdateRuntimeMapImageSizing();
                        if(properties.TryGetValue("on-size",out var onSizeCommand)&&!string.IsNullOrWhiteSpace(onSizeCommand))
                        {
                            // Each resize replaces [[*]] in the command with the new size, using
                            // up to two decimals; a 640 by 480 canvas gives "640x480". The handler
                            // is stored so the next rebuild can unhook it.
                            _runtimeMapSizeChangedHandler=(_,sizeEvent)=>RunSkinCommand(onSizeCommand.Replace("[[*]]",$"{sizeEvent.NewSize.Width:0.##}x{sizeEvent.NewSize.Height:0.##}",StringComparison.Ordinal));
                            GameCanvas.SizeChanged+=_runtimeMapSizeChangedHandler;
                        }
                        string mapProperties=element.Properties??"";
                        // Unless the text already holds anchor2=100,100, the two anchors are
                        // appended after a ";". For example, "text-mode=true" becomes
                        // "text-mode=true;anchor1=0,0;anchor2=100,100".
                        if(!mapProperties.Contains("anchor2=100,100",StringComparison.OrdinalIgnoreCase))mapProperties+=(string.IsNullOrWhiteSpace(mapProperties)?"":";")+"anchor1=0,0;anchor2=100,100";
                        _runtimeAnchoredControls.Add((GameCanvas,bounds,_runtimeInterfaceDesignSize,mapProperties));
                    }
                    else
                    {
                        // A secondary map shows the game canvas's map image source, or a
                        // DrawingImage of the map drawing, stretched to its bounds.
                        var mapImage = new Image { Source = _mapImage?.Source ?? new DrawingImage(_mapDrawing), Stretch = Stretch.Fill, Width = width, Height = height, ClipToBounds = true };
                        Canvas.SetLeft(mapImage, left); Canvas.SetTop(mapImage, top);
                        if (hidden) mapImage.Visibility = Visibility.Collapsed;
                        InterfaceCanvas.Children.Add(mapImage);
                        namedControls[name] = mapImage;
                        DmSkinSystem.Current.BindElement(name, mapImage);
                        _runtimeAnchoredControls.Add((mapImage,new CpfRect(left,top,width,height),_runtimeInterfaceDesignSize,element.Properties??""));
                    }
                    return;
                }
                // The default background is a mostly opaque dark grey, used unless a colour
                // converts.
                var background = new SolidColorBrush(Color.FromArgb(0xCD,0x26,0x26,0x26));
                if (properties.GetValueOrDefault("background-color", element.Background) is { Length: > 0 } backgroundText) { try { background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(backgroundText)); } catch {} }
                var foreground = Brushes.White;
                if (properties.TryGetValue("text-color", out var colorText)) { try { foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorText)); } catch {} }
                // Text comes from the skin state first, then the element text, then the id.
                string text = !string.IsNullOrWhiteSpace(skinState?.Get("text")) ? skinState.Get("text") : string.IsNullOrWhiteSpace(element.Text) ? name : element.Text;

                // Types match ignoring case. An unknown type becomes a wrapped TextBlock showing
                // the text.
                FrameworkElement child = type.ToLowerInvariant() switch
                {
                    "input" => CreateRuntimeInput(text, properties, foreground, background),
                    "button" => CreateRuntimeButton(text, properties, foreground, background, null),
                    "checkbox" => CreateRuntimeButton(text, properties, foreground, background, "checkbox"),
                    "radio" => CreateRuntimeButton(text, properties, foreground, background, "radio"),
                    "bar" => CreateRuntimeBar(properties, foreground, background),
                    "output" => CreateRuntimeOutput(properties, foreground, background),
                    "info" => CreateRuntimeInfoPanel(properties, foreground, background),
                    "browser" => CreateRuntimeBrowser(properties, foreground, background),
                    "menu" => CreateRuntimeMenu(properties.GetValueOrDefault("items", "File>New|File>Open|Help>About"), foreground, background),
                    "macro" => CreateRuntimeMacro(element.Source,properties,foreground,background),
                    "child" => CreateRuntimeChildPaneGrid(properties, background),
                    "panel" => CreateRuntimeContainer(background),
                    "grid" => CreateRuntimeGrid(properties, background),
                    "select" => CreateRuntimeSelect(properties, foreground, background, element.Text),
                    "image" => CreateRuntimeImage(element.Source,properties),
                    "tab" or "tabs" => CreateRuntimeTabControl(properties.GetValueOrDefault("tabs", text), properties.GetValueOrDefault("current-tab", ""), foreground, background),
                    _ => new TextBlock { Text = text, Foreground = foreground, FontSize = 12, TextWrapping=TextWrapping.Wrap, Margin = new Thickness(5) }
                };
                // The font reaches a Control, a TextBlock, or a TextBlock directly inside a
                // Border; other shapes keep their own font.
                var fontFamily = properties.GetValueOrDefault("font-family", "Arial");
                if (!string.IsNullOrWhiteSpace(fontFamily))
                {
                    try { var resolvedFontFamily = new FontFamily(fontFamily); if (child is Control fontControl) fontControl.FontFamily = resolvedFontFamily; else if (child is TextBlock textBlock) textBlock.FontFamily = resolvedFontFamily; else if (child is Border nestedBorder && nestedBorder.Child is TextBlock nestedText) nestedText.FontFamily = resolvedFontFamily; } catch {}
                }
                // The size is parsed with invariant culture and only accepted from 1 to 512. A
                // value such as "0.5" or "1000" leaves the creator's size unchanged.
                if (double.TryParse(properties.GetValueOrDefault("font-size","12"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double fontSize) && double.IsFinite(fontSize) && fontSize >= 1 && fontSize <= 512)
                {
                    if (child is Control fontControl) fontControl.FontSize = fontSize; else if (child is TextBlock textBlock) textBlock.FontSize = fontSize; else if (child is Border nestedBorder && nestedBorder.Child is TextBlock nestedText) nestedText.FontSize = fontSize;
                }

                FrameworkElement visual;
                // Buttons, inputs and bars are placed as built; every other type is wrapped in a
                // Border with the background and a 1-pixel grey edge.
                if (type.Equals("button", StringComparison.OrdinalIgnoreCase) || type.Equals("input", StringComparison.OrdinalIgnoreCase) || type.Equals("bar", StringComparison.OrdinalIgnoreCase)) visual = child;
                else visual = new Border { Background = background, BorderBrush = new SolidColorBrush(Color.FromArgb(180,100,100,100)), BorderThickness = new Thickness(1), Child = child };
                // Events are wired on the inner control, while disabling, size and visibility go
                // on the outer visual.
                WireRuntimeControlEvents(child, properties);
                if (properties.TryGetValue("is-disabled", out var disabled) && bool.TryParse(disabled, out bool disabledValue) && disabledValue) visual.IsEnabled = false;
                // The tooltip "name (type)" also names the control in the missing-parent warning.
                visual.Width = width; visual.Height = height; visual.ToolTip = $"{name} ({type})";
                if (hidden) visual.Visibility = Visibility.Collapsed;
                Canvas.SetLeft(visual, left); Canvas.SetTop(visual, top);
                InterfaceCanvas.Children.Add(visual);
                namedControls[name] = visual;
                DmSkinSystem.Current.BindElement(name, visual);
                // Anchoring is relative to the whole design size unless "parent" names a known
                // element. For example, "split1:right" uses the right pane size of element split1,
                // and the pane defaults to "left".
                var parentPaneSize=_runtimeInterfaceDesignSize;
                if(properties.TryGetValue("parent",out var parentText))
                {
                    var parentParts=parentText.Split(':',2);
                    if(controlsById.TryGetValue(parentParts[0],out var parentElement))
                        parentPaneSize=GetRuntimeDesignPaneSize(parentElement,parentParts.Length>1?parentParts[1]:"left");
                }
                // The element's own property text is recorded here, not the world's changes, and
                // AttachRuntimeParents reparses this text.
                _runtimeAnchoredControls.Add((visual,new CpfRect(left,top,width,height),parentPaneSize,element.Properties??""));
            }
            catch(Exception ex) { _resourceWarnings.Add($"Could not load interface control '{element.Id}' ({element.Type}): {ex.Message}"); }
            }
            // The count taken before building means only the clone's new entries go through the
            // parent pass.
            _runtimeCloneBuilder = clone => { int firstNew = _runtimeAnchoredControls.Count; BuildRuntimeControl(clone); AttachRuntimeParents(firstNew); }; // the windows the world clones later
            // Elements added while this loop runs are not in the copy.
            foreach (var element in interfaceDocument.Elements.ToArray()) BuildRuntimeControl(element); // the world may winclone meanwhile
            // Parents are attached only after every element is built, so a control can name a
            // parent declared later in the document.
            AttachRuntimeParents(0);
            void AttachRuntimeParents(int start)
            {
            // Starting at start limits the pass to entries added since then.
            foreach(var runtimeControl in _runtimeAnchoredControls.Skip(start).ToArray())
            {
                var properties=ParseCpfProperties(runtimeControl.Properties);
                if(!properties.TryGetValue("parent",out var parentText)) continue;
                var parentParts=parentText.Split(':',2);
                bool attached=false;
                // Canvases are checked first: the main window and sub-windows.
                if(namedCanvases.TryGetValue(parentParts[0],out var parentCanvas))
                {
                    // The control leaves its current panel before moving, since a second parent
                    // would throw.
                    if(VisualTreeHelper.GetParent(runtimeControl.Element) is Panel elementParent)elementParent.Children.Remove(runtimeControl.Element);
                    parentCanvas.Children.Add(runtimeControl.Element);
                    // The design position is kept but is now relative to the parent canvas.
                    Canvas.SetLeft(runtimeControl.Element,runtimeControl.DesignBounds.Left);Canvas.SetTop(runtimeControl.Element,runtimeControl.DesignBounds.Top);
                    attached=true;
                }
                else
                {
                    // Otherwise the parent must be a Border around a Grid. Its pane is the Canvas
                    // child whose Tag matches the pane name, ignoring case.
                    if(namedControls.TryGetValue(parentParts[0],out var parentView)&&parentView is Border parentBorder&&parentBorder.Child is Grid grid)
                    {
                        string pane=parentParts.Length>1?parentParts[1]:"left";
                        var paneCanvas=grid.Children.OfType<Canvas>().FirstOrDefault(canvas=>string.Equals(canvas.Tag?.ToString(),pane,StringComparison.OrdinalIgnoreCase));
                        if(paneCanvas is not null)
                        {
                            if(VisualTreeHelper.GetParent(runtimeControl.Element) is Panel elementParent)elementParent.Children.Remove(runtimeControl.Element);
                            paneCanvas.Children.Add(runtimeControl.Element);
                            paneCanvas.SizeChanged+=RuntimeInterfaceCanvas_SizeChanged;
                            Canvas.SetLeft(runtimeControl.Element,runtimeControl.DesignBounds.Left);Canvas.SetTop(runtimeControl.Element,runtimeControl.DesignBounds.Top);
                            attached=true;
                        }
                    }
                    // An unattached control stays where it was built, on the main interface
                    // canvas.
                    if(!attached) _resourceWarnings.Add($"Control '{runtimeControl.Element.ToolTip}' refers to missing or incompatible parent '{parentText}'; it remains on the main window surface.");
                }
            }
            }
            InterfaceCanvas.Width = Math.Max(1,contentWidth); InterfaceCanvas.Height = Math.Max(1,contentHeight);
            // The layout covers both canvases. For example, an 800x600 interface with the game
            // canvas at 100,50 sized 800x600 gives a 900x650 layout.
            RuntimeCanvasLayout.Width=Math.Max(InterfaceCanvas.Width,GameCanvas.Width+Canvas.GetLeft(GameCanvas));
            RuntimeCanvasLayout.Height=Math.Max(InterfaceCanvas.Height,GameCanvas.Height+Canvas.GetTop(GameCanvas));
            // This applies the anchors to the current sizes, then the diagnostics panel shows any
            // warnings gathered during the build.
            ReflowRuntimeInterfaceControls();
            UpdateArtifactDiagnosticsPanel();
        }
        catch(Exception ex) { _resourceWarnings.Add($"Could not load interface skin '{Path.GetFileName(skinPath)}': {ex.Message}"); UpdateArtifactDiagnosticsPanel(); }
    }

    /// <summary>A control the world clones is built as its template is, under the clone's id and with its state.</summary>
    private void RuntimeSkin_Cloned(CpfControl element) => Dispatcher.BeginInvoke(() => { _runtimeCloneBuilder?.Invoke(element); ReflowRuntimeInterfaceControls(); });
}
