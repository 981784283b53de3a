using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace codelanguage;

/// <summary>The Seeker's state, start-up, chat/output, session wiring, input and resource diagnostics.</summary>
public partial class CraftSeekerWindow : Window
{
    private const double TileSize = 32;
    private const string WorldFileExtension = ".cpp";

    /// <summary>
    /// The lock guards this list, which is shared by every window. The weak references let a closed
    /// window that nothing else holds be collected.
    /// </summary>
    private static readonly object _allWindowsLock = new();
    private static readonly List<WeakReference<CraftSeekerWindow>> _allWindows = new();
    /// <summary>
    /// One client serves every window, since HttpClient is meant to be reused rather than created
    /// for each request.
    /// </summary>
    private static readonly HttpClient BrowserHttp = new();
    private static readonly SolidColorBrush BackgroundBrush = Frozen(new SolidColorBrush(Color.FromRgb(16, 16, 16)));
    private static readonly SolidColorBrush[] LayerBrushCache =
    [
        Frozen(new SolidColorBrush(Color.FromRgb(70, 110, 70))),   // turf
        Frozen(new SolidColorBrush(Color.FromRgb(60, 60, 110))),   // area
        Frozen(new SolidColorBrush(Color.FromRgb(170, 140, 60))),  // obj
        Frozen(new SolidColorBrush(Color.FromRgb(90, 150, 220)))   // mob
    ];
    private static readonly Pen SharedGridPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(40, 255, 255, 255))), 0.5));
    private static readonly Pen BorderPen05 = Frozen(new Pen(Brushes.Black, 0.5));
    private static readonly Pen BorderPen2 = Frozen(new Pen(Brushes.Gold, 2));

    private readonly DrawingGroup _mapDrawing = new();
    private readonly Image _mapImage;
    /// <summary>
    /// IsHitTestVisible is false, so the highlight never takes the mouse events meant for the
    /// canvas beneath it.
    /// </summary>
    private readonly Rectangle _hoverHighlight = new() { Width = TileSize, Height = TileSize, Stroke = Brushes.Yellow, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
    private Interpreter _interpreter = new();
    private ClientNetworkSession _networkSession;
    private WorldRegistry.World _remoteWorld; // the network session's mirrored objects: a world of their own, which no server in this process replicates
    private readonly Dictionary<int, CraftValue> _remoteObjects = new();
    private CraftValue _player;
    private bool _isConnected, _useSharedWorld, _renderErrorLogged, _cpfStatusbarEnabled = true, _worldRefreshQueued;
    private Window _hostWindow;
    private DispatcherTimer _gameLoop;
    private int _frameCount, _renderTick, _manifestResourceCount;
    private DateTime _lastFpsUpdate = DateTime.Now;
    private string _resourcePath, _projectPath, _artifactSourcePath, _worldName = "Craft++ World", _lastTimeText;
    private readonly List<string> _resourceWarnings = new();
    private readonly HashSet<string> _missingIcons = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _dmiCacheLock = new(), _frameCacheLock = new();
    private readonly Dictionary<string, CraftIconFile> _dmiCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ImageSource> _frameCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Color, SolidColorBrush> _fillBrushCache = new();
    private readonly Dictionary<string, FormattedText> _textLayoutCache = new();
    private List<string> _statPanelTextCache = new();
    private Task _statRun; // the player's Stat() filling the stat panels
    private Task _localStep = Task.CompletedTask; // local steps run one after another, in the order the keys came
    private readonly List<MediaPlayer> _soundPlayers = new(); // the world's sounds playing (held, so that none is collected mid-sound)
    private readonly Dictionary<string, (Window Window, WebBrowser Browser, string Html)> _browseWindows = new();
    private double _renderWidth, _renderHeight, _lastRenderWidth, _lastRenderHeight;
    /// <summary>
    /// -1 matches no real version, so the first check always counts as a change.
    /// </summary>
    private int _lastRenderVersion = -1, _lastViewSize, _lastPlayerX, _lastPlayerY, _lastPlayerZ, _lastWorldInfoVersion = -1;
    private readonly List<Window> _runtimeSubWindows = new();
    private Action<CpfControl> _runtimeCloneBuilder; // builds one control of the skin last built
    private readonly List<(FrameworkElement Element, CpfRect DesignBounds, CpfSize DesignParent, string Properties)> _runtimeAnchoredControls = new();
    private readonly List<(TextBox TextBox, int MaxLines, bool CanScroll)> _runtimeTextOutputs = new();
    private readonly List<WebBrowser> _runtimeHtmlOutputs = new();
    private readonly List<StackPanel> _runtimeInfoVerbPanels = new();
    private readonly Dictionary<Key, string> _runtimeMacroBindings = new();
    private CpfRect? _runtimeMapDesignBounds;
    private Dictionary<string, string> _runtimeMapProperties = new(StringComparer.OrdinalIgnoreCase);
    private bool _runtimeMapTextMode, _runtimeMapShowNames;
    private SizeChangedEventHandler _runtimeMapSizeChangedHandler;
    private CpfSize _runtimeInterfaceDesignSize = new(800, 600);

    public CraftSeekerWindow()
    {
        InitializeComponent();
        _mapImage = new Image { Source = new DrawingImage(_mapDrawing), Stretch = Stretch.None };
        GameCanvas.Children.Add(_mapImage);
        GameCanvas.Children.Add(_hoverHighlight);
        WorldRegistry.OnObjectChanged += WorldRegistry_ObjectChanged;
        DmSkinSystem.Current.Cloned += RuntimeSkin_Cloned;
        SoundService.Shared.CueStarted += SoundService_CueStarted;
        // WorldRegistry, the skin system and SoundService outlive this window. Without
        // unsubscribing, their events would keep a closed window alive and still call into it. Any
        // sound still playing is closed too.
        Closed += (_, _) => { WorldRegistry.OnObjectChanged -= WorldRegistry_ObjectChanged; DmSkinSystem.Current.Cloned -= RuntimeSkin_Cloned; SoundService.Shared.CueStarted -= SoundService_CueStarted; _soundPlayers.ForEach(player => player.Close()); };
        Closed += (_, _) => { foreach (var control in DmSkinSystem.Current.GetAllControls()) if (control.Element == RuntimeWindow) control.Element = null; }; // a closed window takes no more winsets
        lock (_allWindowsLock) _allWindows.Add(new WeakReference<CraftSeekerWindow>(this));
        ResetMainWindowSkin();
        SetupGameLoop();
    }

    /// <summary>
    /// A frozen brush or pen cannot change, so one instance can be shared by all windows and used
    /// from any thread.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable { freezable.Freeze(); return freezable; }

    /// <summary>The window the Seeker's content is shown in: itself, or the PreviewWindow hosting it.</summary>
    private Window RuntimeWindow => _hostWindow ?? this;

    /// <summary>
    /// With a shared world, moves and clicks run in this process even when a session exists.
    /// </summary>
    private bool IsRemoteSession => _networkSession != null && !_useSharedWorld;

    public void UseAsHostedClient(Window host)
    {
        _hostWindow = host;
        foreach (var control in DmSkinSystem.Current.GetAllControls()) if (control.Element == this) control.Element = host; // the skin's main window is now the host
        host.PreviewKeyDown += Window_PreviewKeyDown; // the Seeker's content (and its keys) now live in the host
    }

    public void FocusGameCanvas() => GameCanvas.Focus();

    /// <summary>Shows a world that the IDE already runs (its interpreter and the shared WorldRegistry).</summary>
    public void AttachToWorld(Interpreter interpreter, string projectPath, string rscPath)
    {
        // A null interpreter keeps the current one.
        _interpreter = interpreter ?? _interpreter;
        _useSharedWorld = true;
        // The path may name the project file or its directory. A file yields its directory.
        _projectPath = System.IO.File.Exists(projectPath) ? System.IO.Path.GetDirectoryName(projectPath) : projectPath;
        if (!string.IsNullOrEmpty(projectPath)) _worldName = System.IO.Path.GetFileNameWithoutExtension(projectPath);
        SetResourcePath(rscPath);
        ApplyRuntimeSkin(keepSkinState: true); // the run registered the skin before world/New() and Login() set it
        _isConnected = true;
        _player = FindPlayer();
        UpdateVerbs();
        StatusText.Text = ToolbarStatus.Text = "Connected: " + _worldName;
        var ide = _interpreter;
        var ideOutput = ide.OutputCallback;
        // Output may arrive off the UI thread, so the chat is updated through the dispatcher. The
        // previous callback still runs, so the IDE keeps its own output.
        Action<string> output = text => { ideOutput?.Invoke(text); Dispatcher.BeginInvoke(() => { AppendChat(text); ChatScroll.ScrollToBottom(); }); };
        ide.OutputCallback = output; // the world's output also goes to the chat pane
        // With null text there is no text box, and the answer is the label of the button clicked.
        Func<string, string, string, string, string, string> alert = (message, title, button1, button2, button3) => PromptPlayer(message, title, null, button1, button2, button3);
        ide.AlertCallback = alert; // alert() asks the player in this Run's Seeker; the IDE asks input() itself
        // Each callback is restored only if it is still ours, so a handler installed later is left
        // in place.
        Closed += (_, _) => { if (ide.OutputCallback == output) ide.OutputCallback = ideOutput; if (ide.AlertCallback == alert) ide.AlertCallback = null; };
    }

    public void SetWorldPath(string worldPath)
    {
        _artifactSourcePath = worldPath;
        _worldName = System.IO.Path.GetFileNameWithoutExtension(worldPath);
        _lastWorldInfoVersion = -1;
    }

    public void SetProjectPath(string worldName, string projectPath)
    {
        _worldName = worldName;
        _projectPath = projectPath;
        _lastWorldInfoVersion = -1;
    }

    private void AppendChat(string text)
    {
        ChatOutput.AppendText(text.EndsWith('\n') ? text : text + "\n");
        RefreshRuntimeOutputs();
    }

    /// <summary>Asks the player for the world's input() (a line of text, OK or Cancel) or alert() (one of its buttons); null when closed.</summary>
    private string PromptPlayer(string message, string title, string text, params string[] buttons) => Dispatcher.Invoke(() =>
    {
        string result = null;
        var panel = new StackPanel { Margin = new Thickness(16) };
        var dialog = new Window { Title = title, Content = panel, Owner = RuntimeWindow, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        panel.Children.Add(new TextBlock { Text = message, Margin = new Thickness(0, 0, 0, 8) });
        var box = text == null ? null : new TextBox { Text = text, MinWidth = 200, Margin = new Thickness(0, 0, 0, 12) };
        if (box != null) panel.Children.Add(box);
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // Empty labels are skipped, so an alert with fewer buttons shows only those it has.
        foreach (var label in buttons.Where(label => !string.IsNullOrEmpty(label)))
        {
            // The first button answers Enter. When there is a text box, the second button is
            // Cancel and answers Esc.
            var button = new Button { Content = label, MinWidth = 70, Margin = new Thickness(4, 0, 0, 0), IsDefault = row.Children.Count == 0, IsCancel = box != null && row.Children.Count == 1 };
            // With a box, Cancel gives null and any other button gives the typed text. Closing the
            // dialog without a button also leaves null.
            button.Click += (_, _) => { result = box == null ? label : button.IsCancel ? null : box.Text; dialog.Close(); };
            row.Children.Add(button);
        }
        panel.Children.Add(row);
        dialog.ShowDialog();
        return result;
    });

    /// <summary>Keeps the last <paramref name="maxLines"/> lines (0 keeps all).</summary>
    private static string LimitOutputLines(string text, int maxLines)
    {
        if (maxLines <= 0) return text;
        var lines = text.Split('\n');
        // The trailing newline that AppendChat adds leaves an empty last piece, which takes one
        // slot. For example, "a\nb\nc\n" with maxLines 2 gives "c\n".
        return lines.Length <= maxLines ? text : string.Join("\n", lines[^maxLines..]);
    }

    /// <summary>Mirrors the chat/output text into the skin's output controls.</summary>
    private void RefreshRuntimeOutputs()
    {
        foreach (var (textBox, maxLines, canScroll) in _runtimeTextOutputs)
        {
            textBox.Text = LimitOutputLines(ChatOutput.Text, maxLines);
            if (canScroll) textBox.ScrollToEnd();
        }
        // Skips building the HTML when no control would show it.
        if (_runtimeHtmlOutputs.Count == 0) return;
        // Encoded, so chat text is shown as text rather than read as markup.
        var html = "<!doctype html><html><body><pre>" + System.Net.WebUtility.HtmlEncode(LimitOutputLines(ChatOutput.Text, 1000)) + "</pre></body></html>";
        foreach (var browser in _runtimeHtmlOutputs)
        {
            try { browser.NavigateToString(html); } catch (Exception ex) { _resourceWarnings.Add("Output control could not render HTML: " + ex.Message); }
        }
    }

    private void AddBrowserNote(string note)
    {
        AppendChat("[BROWSER] " + note);
        ChatScroll.ScrollToBottom();
    }

    private void NavigateRuntimeBrowser(WebBrowser browser, string target)
    {
        if (string.IsNullOrWhiteSpace(target)) return;
        // Only absolute URLs are accepted. Anything else gets a note instead of a navigation.
        if (!Uri.TryCreate(target.Trim(), UriKind.Absolute, out var uri)) { AddBrowserNote("Enter an absolute URL, such as https://example.org/."); return; }
        try { browser.Navigate(uri); }
        catch (Exception ex) { AddBrowserNote("Browser could not open that URL: " + ex.Message); }
    }

    /// <summary>Fetches the page with the Seeker's own HTTP client and shows it in the browser control.</summary>
    private async Task NavigateRuntimeBrowserOnHostAsync(WebBrowser browser, string target)
    {
        try
        {
            var html = await BrowserHttp.GetStringAsync(target);
            browser.NavigateToString(html);
        }
        catch (Exception ex) { AddBrowserNote("Browser could not load " + target + ": " + ex.Message); }
    }

    /// <summary>Shows each browse() window the world has written, in its own window, when its HTML changes.</summary>
    private void UpdateBrowser()
    {
        foreach (var id in BrowserService.GetAllWindowIds())
        {
            var html = BrowserService.GetWindow(id);
            // A window with empty HTML gets no window shown.
            if (string.IsNullOrEmpty(html)) continue;
            // A window the player closed is no longer loaded, so it is built anew when the world
            // browses to it again.
            if (!_browseWindows.TryGetValue(id, out var shown) || !shown.Window.IsLoaded)
            {
                var browser = new WebBrowser();
                var window = new Window { Title = id, Width = 480, Height = 360, Owner = RuntimeWindow, Content = browser };
                window.Closed += (_, _) => BrowserService.RemoveWindow(id); // stays closed until the world browses to it again
                // A null Html here ensures the new browser always receives the page.
                shown = (window, browser, null);
                window.Show();
            }
            // Unchanged HTML is not loaded again, which would reset the page.
            if (shown.Html == html) continue;
            try { shown.Browser.NavigateToString(html); } catch (Exception ex) { _resourceWarnings.Add("Browser window could not render: " + ex.Message); }
            // Stored even when rendering failed, so the same page is not retried on every update.
            _browseWindows[id] = (shown.Window, shown.Browser, html);
        }
    }

    private void UpdateVerbs()
    {
        RefreshRuntimeInfoVerbs(VerbsPanel);
        foreach (var panel in _runtimeInfoVerbPanels) RefreshRuntimeInfoVerbs(panel);
    }

    private void QueueWorldRefresh()
    {
        // Many object changes in a burst lead to one render. The flag is cleared before rendering,
        // so a change made during the render queues another.
        if (_worldRefreshQueued) return;
        _worldRefreshQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _worldRefreshQueued = false;
            RenderWorld();
            UpdateWorldInfo();
        }, DispatcherPriority.Background);
    }

    private void AttachToNetworkSession(ClientNetworkSession session)
    {
        _networkSession = session;
        // Registrations for mirrored objects happen inside this world, which keeps them apart from
        // the shared registry.
        _remoteWorld = WorldRegistry.NewWorld();
        session.MessageReceived += Session_MessageReceived;
        session.ObjectSpawned += Session_ObjectChanged;
        session.ObjectUpdated += Session_ObjectChanged;
        session.ObjectDespawned += Session_ObjectDespawned;
        session.ResourceBundleReceived += Session_ResourceBundleReceived;
        session.Disconnected += Session_Disconnected;
        _isConnected = true;
        // Handlers are attached before this replay, so no object falls between the two. An object
        // seen twice only updates the same mirror, since it is keyed by id.
        foreach (var replicated in session.Replication.Objects.Values) Session_ObjectChanged(replicated); // what arrived before these handlers
        // Applied on a worker thread, off the UI thread.
        if (session.ResourceBundle is { Length: > 0 } bundle) Task.Run(() => ApplyNetworkResourceBundle(session, bundle));
    }

    private void DetachFromNetworkSession()
    {
        var session = _networkSession;
        if (session == null) return;
        session.MessageReceived -= Session_MessageReceived;
        session.ObjectSpawned -= Session_ObjectChanged;
        session.ObjectUpdated -= Session_ObjectChanged;
        session.ObjectDespawned -= Session_ObjectDespawned;
        session.ResourceBundleReceived -= Session_ResourceBundleReceived;
        session.Disconnected -= Session_Disconnected;
        // Dispatches already queued by Session_ObjectChanged see the null session and do nothing.
        _networkSession = null;
        // Unregistered inside the remote world's scope, the same scope they were registered in.
        using (WorldRegistry.Enter(_remoteWorld))
            foreach (var obj in _remoteObjects.Values) WorldRegistry.Unregister(obj);
        _remoteWorld = null;
        _remoteObjects.Clear();
        _player = null;
    }

    /// <summary>Detaches the network session and closes its connection.</summary>
    private void DisconnectNetworkSession()
    {
        var session = _networkSession;
        // Detached first, so no event raised during the disconnect reaches this window.
        DetachFromNetworkSession();
        if (session == null) return;
        _ = session.DisconnectAsync();
        session.Dispose();
    }

    private void Session_MessageReceived(NetworkMessage message)
    {
        if (message.Type == MessageType.ProcError)
        {
            var error = message.Data.GetValueOrDefault("errorMessage")?.ToString();
            // Raised on the session's thread, so the chat is changed through the dispatcher.
            Dispatcher.BeginInvoke(() => { AppendChat("[ERROR] " + error); ChatScroll.ScrollToBottom(); });
            return;
        }
        if (message.Type != MessageType.Chat) return;
        var sender = message.Data.GetValueOrDefault("username")?.ToString();
        var text = message.Data.GetValueOrDefault("message")?.ToString() ?? "";
        // A message without a sender is shown as bare text.
        Dispatcher.BeginInvoke(() => { AppendChat(string.IsNullOrEmpty(sender) ? text : sender + ": " + text); ChatScroll.ScrollToBottom(); });
    }

    private void Session_ResourceBundleReceived(byte[] bundle)
    {
        var session = _networkSession;
        if (session != null) ApplyNetworkResourceBundle(session, bundle);
    }

    private void Session_Disconnected() => Dispatcher.BeginInvoke(() =>
    {
        _isConnected = false;
        StatusText.Text = ToolbarStatus.Text = "Disconnected";
        AppendChat("[SYSTEM] Disconnected from " + _worldName);
    });

    /// <summary>Mirrors a replicated object into the local WorldRegistry, which the renderer draws.</summary>
    private void Session_ObjectChanged(ClientReplicatedObject replicated) => Dispatcher.BeginInvoke(() =>
    {
        // The session may have been detached between the event and this dispatch.
        if (_networkSession == null) return;
        using var world = WorldRegistry.Enter(_remoteWorld);
        if (!_remoteObjects.TryGetValue(replicated.ObjectId, out var obj))
        {
            // An object without a type is mirrored as /obj.
            obj = new CraftValue(string.IsNullOrEmpty(replicated.ObjectType) ? "/obj" : replicated.ObjectType);
            _remoteObjects[replicated.ObjectId] = obj;
            WorldRegistry.Register(obj);
        }
        foreach (var (name, value) in replicated.Variables)
            obj.SetVar(name, value switch { double or float or int or long => CraftValue.FromNumber(Convert.ToDouble(value)), bool b => CraftValue.FromBool(b), null => CraftValue.Null(), _ => CraftValue.FromString(value.ToString()) });
        // Set after Variables, so the replicated fields win over variables of the same name.
        obj.SetVar("x", CraftValue.FromNumber(replicated.X));
        obj.SetVar("y", CraftValue.FromNumber(replicated.Y));
        obj.SetVar("z", CraftValue.FromNumber(replicated.Z));
        obj.SetVar("dir", CraftValue.FromNumber(replicated.Direction));
        obj.SetVar("icon", CraftValue.FromString(replicated.Icon));
        obj.SetVar("icon_state", CraftValue.FromString(replicated.IconState));
        // Called after x, y and z are set, so the registry indexes the new tile.
        WorldRegistry.UpdatePosition(obj);
        // Verbs are rebuilt only when the player's object first arrives or changes.
        if (replicated.ObjectId == _networkSession.PlayerObjectId && !ReferenceEquals(_player, obj)) { _player = obj; UpdateVerbs(); }
        _lastRenderVersion = -1;
        QueueWorldRefresh();
    });

    private void Session_ObjectDespawned(int objectId) => Dispatcher.BeginInvoke(() =>
    {
        // Ids that were never mirrored, or were already removed, are ignored.
        if (!_remoteObjects.Remove(objectId, out var obj)) return;
        using (WorldRegistry.Enter(_remoteWorld)) WorldRegistry.Unregister(obj);
        if (ReferenceEquals(obj, _player)) _player = null;
        _lastRenderVersion = -1;
        QueueWorldRefresh();
    });

    /// <summary>Key macros from the skin, else arrow keys / WASD move the controlled mob.</summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into a text field are never taken as macros or moves.
        if (Keyboard.FocusedElement is TextBox or PasswordBox) return;
        if (_runtimeMacroBindings.TryGetValue(e.Key, out var script)) { RunSkinCommand(script); e.Handled = true; return; }
        var dir = e.Key switch { Key.Up or Key.W => 1, Key.Down or Key.S => 2, Key.Left or Key.A => 8, Key.Right or Key.D => 4, _ => 0 };
        if (dir == 0 || _player == null || !_isConnected) return;
        // In a remote session the server takes the step. This side only sends the direction.
        if (IsRemoteSession) _networkSession.Client.Send(new NetworkMessage(MessageType.Movement, _networkSession.ClientId) { Data = { ["dir"] = dir } });
        else
        {
            // Captured now, so a later change of player or interpreter does not redirect a queued
            // step.
            var (player, interpreter) = (_player, _interpreter);
            _localStep = _localStep.ContinueWith(async _ => // a step through get_step and the mob's Move(), as the server takes a network step
            {
                try
                {
                    var destination = BuiltinProcs.Execute("get_step", [player, CraftValue.FromNumber(dir)]);
                    // A null destination from get_step skips Move().
                    if (destination.Type != "null") await interpreter.InvokeProcOnObject(player, "Move", [destination, CraftValue.FromNumber(dir)], player);
                }
                catch (Exception ex) { Dispatcher.Invoke(() => AppendChat("[ERROR] " + ex.Message)); }
            }, TaskScheduler.Default).Unwrap();
        }
        e.Handled = true;
    }

    private void GameCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (!TryGetRuntimeMapTile(e.GetPosition(GameCanvas), out int tileX, out int tileY)) { _hoverHighlight.Visibility = Visibility.Collapsed; return; }
        // Ratio of the shown map width to the rendered width. It is 1 when either width is
        // unknown.
        double scale = _mapImage.Width > 0 && _renderWidth > 0 ? _mapImage.Width / _renderWidth : 1;
        double left = double.IsFinite(Canvas.GetLeft(_mapImage)) ? Canvas.GetLeft(_mapImage) : 0;
        double top = double.IsFinite(Canvas.GetTop(_mapImage)) ? Canvas.GetTop(_mapImage) : 0;
        _hoverHighlight.Width = _hoverHighlight.Height = TileSize * scale;
        Canvas.SetLeft(_hoverHighlight, left + (tileX - 1) * TileSize * scale);
        // Tile rows count up from the bottom. With a render 480 pixels high (15 tiles) and scale
        // 1, tileY 1 puts the highlight top at 448.
        Canvas.SetTop(_hoverHighlight, top + (_renderHeight / TileSize - tileY) * TileSize * scale);
        _hoverHighlight.Visibility = Visibility.Visible;
    }

    /// <summary>A click on the map runs client.Click(object, location, control, params) for the topmost atom on that tile (whose default
    /// runs the atom's Click(location, control, params)); the second click of a double click runs DblClick() so.</summary>
    private void GameCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        GameCanvas.Focus();
        var point = e.GetPosition(GameCanvas);
        if (_player == null || !_isConnected || !TryGetRuntimeMapTile(point, out int tileX, out int tileY)) return;
        double scale = _mapImage.Width > 0 && _renderWidth > 0 ? _mapImage.Width / _renderWidth : 1;
        // Pixel position in the unscaled map, measured from its top left corner.
        double pixelX = (point.X - (double.IsFinite(Canvas.GetLeft(_mapImage)) ? Canvas.GetLeft(_mapImage) : 0)) / scale;
        double pixelY = (point.Y - (double.IsFinite(Canvas.GetTop(_mapImage)) ? Canvas.GetTop(_mapImage) : 0)) / scale;
        // icon-x counts from the left edge and icon-y from the bottom edge, both from 1. For
        // example, pixel 70,70 gives icon-x=7 and icon-y=26.
        string clickParams = $"left=1;icon-x={(int)pixelX % TileSize + 1};icon-y={TileSize - (int)pixelY % TileSize}";
        // The view's bottom left tile, held at 1. For example, a player at x 10 with a view of 15
        // gives origin 3.
        int originX = Math.Max(1, _lastPlayerX - _lastViewSize / 2), originY = Math.Max(1, _lastPlayerY - _lastViewSize / 2);
        CraftValue target;
        using (WorldRegistry.Enter(_remoteWorld))
            target = WorldRegistry.LocateAt(originX + tileX - 1, originY + tileY - 1, _lastPlayerZ).Where(IsOnMap).OrderByDescending(LayerPriority).FirstOrDefault();
        if (target == null) return;
        string hook = e.ClickCount == 2 ? "DblClick" : "Click";
        if (IsRemoteSession)
        {
            // FirstOrDefault gives key 0 when the target is not a mirrored object, so nothing is
            // sent then.
            if (_remoteObjects.FirstOrDefault(pair => ReferenceEquals(pair.Value, target)).Key is int id and > 0) _networkSession.SendProcedureCall(id, hook, "map", clickParams);
            return;
        }
        var (player, client) = (_player, _interpreter.GetClient());
        Task.Run(async () =>
        {
            // The target's loc is passed as the location, or null when it has none.
            try { await _interpreter.InvokeProcOnObject(client, hook, [target, target.GetVar("loc") ?? CraftValue.Null(), CraftValue.FromString("map"), CraftValue.FromString(clickParams)], player); }
            catch (Exception ex) { Dispatcher.Invoke(() => AppendChat("[ERROR] " + ex.Message)); }
        });
    }

    /// <summary>A sound the world plays (usr << sound(), S.Play()) plays from the world's resources; a repeating one until it is stopped.</summary>
    private void SoundService_CueStarted(SoundCue cue) => Dispatcher.BeginInvoke(() =>
    {
        // A sound file that cannot be resolved plays nothing.
        if (ArtifactPackageInspector.ResolveIconPath(cue.File, _resourcePath, _projectPath) is not { } path) return;
        var player = new MediaPlayer { Volume = cue.Volume };
        player.MediaEnded += (_, _) =>
        {
            // A repeating sound starts again only while its cue is still active. Once stopped, the
            // next end closes its player.
            if (cue.Repeat && SoundService.Shared.Active.Contains(cue)) { player.Position = TimeSpan.Zero; player.Play(); }
            else { player.Close(); _soundPlayers.Remove(player); }
        };
        _soundPlayers.Add(player);
        // The Uri needs an absolute path.
        player.Open(new Uri(System.IO.Path.GetFullPath(path)));
        player.Play();
    });

    private void RecordMissingIcon(string icon)
    {
        // Each icon is reported only once. The panel is updated through the dispatcher, since this
        // may run off the UI thread.
        if (!_missingIcons.Add(icon)) return;
        Dispatcher.BeginInvoke(UpdateArtifactDiagnosticsPanel);
    }

    private void ValidateAndReportResourceCache(string resourcePath)
    {
        var issues = ArtifactPackageInspector.ValidateExtractedResourceCache(resourcePath, out _manifestResourceCount);
        _resourceWarnings.AddRange(issues);
        foreach (var issue in issues) AppendChat("[WARN] " + issue);
    }

    /// <summary>Lists the resource count, warnings and missing icons of the loaded world.</summary>
    private void UpdateArtifactDiagnosticsPanel()
    {
        ArtifactMissingIconsList.Items.Clear();
        ArtifactMissingIconsList.Items.Add($"Resources: {_manifestResourceCount}");
        foreach (var warning in _resourceWarnings) ArtifactMissingIconsList.Items.Add(warning);
        foreach (var icon in _missingIcons) ArtifactMissingIconsList.Items.Add("Missing icon: " + icon);
    }

    /// <summary>Draws an atom's underlays or overlays (icon states of its icon, or appearances with their own icon).</summary>
    private void DrawOverlaysToContext(DrawingContext dc, CraftValue atom, string layer, int originX, int originY)
    {
        // The list variable is the layer name plus "s", so "overlay" reads "overlays".
        if (atom.GetVar(layer + "s") is not { } list || list.ListItems.Count == 0) return;
        double x = ((int)(atom.GetVar("x")?.ToNumber() ?? 0) - originX) * TileSize + (atom.GetVar("pixel_x")?.ToNumber() ?? 0);
        // Screen y grows downward, so rows are flipped and pixel_y is subtracted. With originY 1
        // and 15 tiles, an atom at y 1 is drawn at top 448.
        double y = (originY + _renderHeight / TileSize - 1 - (int)(atom.GetVar("y")?.ToNumber() ?? 0)) * TileSize - (atom.GetVar("pixel_y")?.ToNumber() ?? 0);
        // An atom without dir is drawn facing 2.
        int dir = (int)(atom.GetVar("dir")?.ToNumber() ?? 2);
        foreach (var item in list.ListItems)
        {
            // An item with its own icon is an appearance. Any other item's text names a state of
            // the atom's own icon.
            bool appearance = item.Vars.ContainsKey("icon");
            var icon = appearance ? item.GetVar("icon")?.ToString() : atom.GetVar("icon")?.ToString();
            var state = appearance ? item.GetVar("icon_state")?.ToString() : item.ToString();
            if (!string.IsNullOrEmpty(icon) && ResolveIcon(icon, state ?? "", dir) is { } frame)
                dc.DrawImage(frame, new Rect(x, y, TileSize, TileSize));
        }
    }

    /// <summary>Gives each icon state its own shade of the layer colour when no icon is drawn.</summary>
    private static Color VaryColor(Color color, string iconState)
    {
        int hash = 0;
        // This uses its own hash rather than string.GetHashCode, which varies between runs, so
        // each state keeps its shade.
        foreach (char c in iconState) hash = hash * 31 + c;
        // A non-negative hash gives a shift of -24 to 24. A hash that wraps negative in the
        // default unchecked context gives a shift as low as -72, and Clamp keeps each channel
        // within 0 to 255.
        int shift = hash % 49 - 24;
        static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);
        return Color.FromRgb(Clamp(color.R + shift), Clamp(color.G - shift / 2), Clamp(color.B + shift / 3));
    }
}
