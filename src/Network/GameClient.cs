/*
 * Runs the CraftSeekerWindow's play loop and its world sources. A 60 Hz dispatcher timer counts
 * frames and shows the world clock, and every sixth tick it redraws the world and starts the
 * player's Stat() proc on a background task. The dialog, join-link and hub-session paths all lead
 * into ConnectToServerAsync, which logs in a fresh ClientNetworkSession and replaces the current
 * session only after login succeeds. Opening a local file drops any network session, resets the
 * types and the interpreter, extracts resources, loads the artifact and runs it off the UI thread,
 * then returns to the dispatcher to find the player and redraw.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Security;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using StbImageSharp;

namespace codelanguage;

public partial class CraftSeekerWindow : Window
{
    /// <summary>
    /// Which object changed is ignored; every registry change leads to the same QueueWorldRefresh
    /// call.
    /// </summary>
    private void WorldRegistry_ObjectChanged(CraftValue obj) => QueueWorldRefresh();

    private void SetupGameLoop()
    {
        _gameLoop = new DispatcherTimer();
        // 1000/60 gives an interval of about 16.67 ms. DispatcherTimer raises Tick on the UI
        // thread, so the handler can touch controls directly.
        _gameLoop.Interval = TimeSpan.FromMilliseconds(1000.0 / 60.0);
        _gameLoop.Tick += (_, _) =>
        {
            // Counts the ticks actually delivered, so if the dispatcher only manages 45 ticks in a
            // second the label shows "FPS: 45".
            _frameCount++;
            var now = DateTime.Now;
            if ((now - _lastFpsUpdate).TotalSeconds >= 1.0)
            {
                FpsText.Text = $"FPS: {_frameCount}";
                _frameCount = 0;
                _lastFpsUpdate = now;
            }

            // Local drawing runs for the shared world, or when there is no network session and a
            // local interpreter exists.
            var localRenderAllowed = _useSharedWorld || (_networkSession == null && _interpreter != null);
            // A hidden or minimized window skips the clock, the rendering and the Stat() runs, but
            // the FPS counter above keeps going.
            if (localRenderAllowed && _isConnected && RuntimeWindow.IsVisible && RuntimeWindow.WindowState != WindowState.Minimized)
            {
                AdvanceDayNightCycle();

                _renderTick++;
                // At 60 ticks a second, every sixth tick gives about 10 redraws a second. The
                // check at 62 gives about 2 browser updates a second.
                if (_renderTick % 6 == 0)
                {
                    // The player lookup is retried on each redraw until it finds one. Verbs are
                    // updated only at the moment the player is first found.
                    if (_player == null && (_player = FindPlayer()) != null)
                        UpdateVerbs();
                    RenderWorld();
                    UpdateWorldInfo();
                    // This matches both null and a finished task, so a new Stat() never starts
                    // while the last one is still running. A slow Stat() also delays the panel
                    // update.
                    if (_statRun is not { IsCompleted: false }) // the panels the last Stat() filled, then the player's next Stat()
                    {
                        UpdateStatPanels();
                        // Copies the fields into locals so the background task keeps using this
                        // player and interpreter even if LoadWorld replaces _interpreter later.
                        var (player, interpreter) = (_player, _interpreter);
                        if (player?.GetProc("Stat") != null)
                            _statRun = Task.Run(async () =>
                            {
                                try
                                {
                                    // Clears the panels on the worker thread just before Stat()
                                    // refills them.
                                    BuiltinProcs.ClearStatPanels();
                                    await interpreter.InvokeProcOnObject(player, "Stat", [], player);
                                }
                                catch (Exception ex) { Dispatcher.Invoke(() => AppendChat("[ERROR] " + ex.Message)); }
                            });
                    }
                }
                if (_renderTick % 30 == 0)
                    UpdateBrowser();
            }
        };
        _gameLoop.Start();
    }

    /// <summary>Shows the world clock (world.time, which sleep advances) and stores the time-of-day.</summary>
    private void AdvanceDayNightCycle()
    {
        var worldObj = _interpreter.GetWorld();
        if (worldObj == null) return;

        // A missing or non-numeric time falls back to 0, which displays "00:00".
        var time   = worldObj.GetVar("time")?.ToNumber()   ?? 0;

        // Formula: hour = (time/10) % 24, minute = (time % 10) * 6
        var hour   = (int)(time / 10.0 % 24);
        // Worked example: time 253 gives hour (25.3 % 24) = 1.3, truncated to 1, and minute (253 %
        // 10) * 6 = 18, so the display is "01:18". Every 10 time units make one hour.
        var minute = (int)(time % 10 * 6);
        var display = $"{hour:00}:{minute:00}";

        // Writes world.tod on every tick, even when the text has not changed.
        worldObj.SetVar("tod", CraftValue.FromString(display));

        // Only refresh the clock label when the displayed text changes,
        // not on every tick, to avoid unnecessary redraws.
        if (TimeText != null && display != _lastTimeText)
        {
            _lastTimeText = display;
            TimeText.Text = "Time: " + display;
        }
    }
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new NetworkConnectWindow
        {
            Owner = RuntimeWindow,
            Address = "127.0.0.1",
            Port = 6112
        };

        // ShowDialog returns a bool?, so both false and null count as a cancel.
        if (dialog.ShowDialog() != true)
            return;

        await ConnectWithDialogAsync(dialog);
    }

    public async Task ConnectFromUriAsync(CraftJoinTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Join links have no password path. They need a saved session with a token.
        var session = CraftSessionStore.Load();
        if (session == null || string.IsNullOrWhiteSpace(session.SessionToken))
        {
            AppendChat("[SYSTEM] Sign in to the Craft++ Pager, then open this join link again.\n");
            StatusText.Text = "Sign in to Craft++ Pager";
            ToolbarStatus.Text = StatusText.Text;
            ChatScroll.ScrollToBottom();
            return;
        }

        // The password is null and TLS is forced on; the certificate fingerprint from the link is
        // used as the public-key pin.
        var connected = await ConnectToServerAsync(
            target.Host,
            target.Port,
            session.Username,
            null,
            session.SessionToken,
            true,
            target.CertificateFingerprint);
        if (!connected)
        {
            AppendChat("[ERROR] Could not join the live game with your Pager session. Make sure the game is online and you are signed in.\n");
            StatusText.Text = "Join failed";
            ToolbarStatus.Text = StatusText.Text;
            ChatScroll.ScrollToBottom();
        }
    }

    private async Task ConnectWithDialogAsync(NetworkConnectWindow dialog)
    {
        // The result is ignored because ConnectToServerAsync already reports failures in chat and
        // in the status bar.
        await ConnectToServerAsync(
            dialog.Address,
            dialog.Port,
            dialog.Username,
            dialog.Password,
            null,
            dialog.UseTls,
            dialog.PublicKeyPin);
    }

    public Task<bool> ConnectWithHubSessionAsync(string address, int port, string username, string hubSessionToken, bool useTls = true, string publicKeyPin = null)
    {
        return ConnectToServerAsync(address, port, username, null, hubSessionToken, useTls, publicKeyPin);
    }

    private async Task<bool> ConnectToServerAsync(string address, int port, string username, string password, string hubSessionToken, bool? useTls, string publicKeyPin)
    {
        // The new session is built before the old one is touched, so a failed attempt leaves any
        // current connection in place.
        var session = new ClientNetworkSession(new NetworkClient
        {
            UseTls = useTls,
            TrustedPublicKeySha256 = publicKeyPin
        });

        try
        {
            StatusText.Text = $"Connecting to {address}:{port}...";
            ToolbarStatus.Text = StatusText.Text;
            await session.ConnectAsync(address, port);

            // A non-blank hub token selects token login. Otherwise a password login runs, with a
            // null password sent as an empty string.
            bool logged = string.IsNullOrWhiteSpace(hubSessionToken)
                ? await session.LoginAsync(username, password ?? string.Empty)
                : await session.LoginWithHubSessionAsync(username, hubSessionToken);

            if (!logged)
            {
                AppendChat("[ERROR] Login failed. Check the Craft++ Hub key and password.\n");
                StatusText.Text = "Login failed";
                ToolbarStatus.Text = StatusText.Text;
                // The session was never attached, so it is disposed here.
                session.Dispose();
                return false;
            }

            // The previous session is torn down only after the new login has succeeded.
            DisconnectNetworkSession();
            _useSharedWorld = false;
            _projectPath = null;
            _artifactSourcePath = $"{address}:{port}";
            _worldName = $"{username}@{address}:{port}";

            AttachToNetworkSession(session);
            StatusText.Text = "Connected: " + _worldName;
            ToolbarStatus.Text = StatusText.Text;
            AppendChat("[SYSTEM] Connected to " + _worldName + "\n");
            ChatScroll.ScrollToBottom();
            return true;
        }
        catch (Exception ex)
        {
            // Catches exceptions from both connecting and logging in, and disposes the unattached
            // session.
            session.Dispose();
            StatusText.Text = "Connection failed";
            ToolbarStatus.Text = StatusText.Text;
            AppendChat("[ERROR] Could not connect: " + ex.Message + "\n");
            ChatScroll.ScrollToBottom();
            return false;
        }
    }

    private void OpenLocalWorld_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open Craft++ World (*.cpp)",
            Filter = "Craft++ World (*.cpp)|*.cpp|All Files (*.*)|*.*"
        };
        if (dialog.ShowDialog() == true)
            LoadWorld(dialog.FileName);
    }

    private void LoadWorld(string path)
    {
        try
        {
            StatusText.Text = "Loading: " + Path.GetFileName(path) + "...";
            ToolbarStatus.Text = "Loading: " + Path.GetFileName(path) + "...";
            AppendChat("[SYSTEM] Loading world: " + Path.GetFileName(path) + "\n");
            DisconnectNetworkSession();
            if (!_useSharedWorld) _interpreter.RequestStop(); // the last world's spawned procs and walks end with it
            TypeRegistry.Reset(); // the opened world starts from the standard types, as in a new process
            _interpreter = new Interpreter(); // the opened world gets its own player; the last world's client.mob is in no registry
            _interpreter.InputCallback = (message, title, defaultText) => PromptPlayer(message, title, defaultText ?? "", "OK", "Cancel"); // input() and alert() ask the player
            _interpreter.AlertCallback = (message, title, button1, button2, button3) => PromptPlayer(message, title, null, button1, button2, button3);
            _useSharedWorld = false;
            _player = null;

            // The extension check ignores case. Files with WorldFileExtension or .cpp go through
            // artifact loading, and any other file gets the default world.
            if (path.EndsWith(WorldFileExtension, StringComparison.OrdinalIgnoreCase) ||
                path.EndsWith(".cpp", StringComparison.OrdinalIgnoreCase))
            {
                // LoadDmbWorld has already reported the failure and cleared _isConnected, so the
                // status below is skipped.
                if (!LoadDmbWorld(path)) return;
            }
            else
            {
                LoadDefaultWorld();
            }

            // This is set while the world may still be executing on the background task started by
            // LoadDmbWorld.
            _isConnected = true;
            StatusText.Text = "Connected: " + _worldName;
            ToolbarStatus.Text = "Connected: " + _worldName;
            AppendChat("[SYSTEM] Connected to " + _worldName + "\n");
            ChatScroll.ScrollToBottom();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error: " + ex.Message;
            ToolbarStatus.Text = "Error: " + ex.Message;
            AppendChat("[ERROR] " + ex.Message + "\n");
            ChatScroll.ScrollToBottom();
        }
    }

    private bool LoadDmbWorld(string path)
    {
        StatusText.Text = "Loading: " + Path.GetFileName(path) + "...";
        AppendChat("[SYSTEM] Loading world artifact: " + Path.GetFileName(path) + "\n");
        ChatScroll.ScrollToBottom();

        SetWorldPath(path); // not the last world's (or server's) name
        // Clears the previous world's icon and resource diagnostics before the new ones are
        // collected.
        _missingIcons.Clear();
        _resourceWarnings.Clear();
        _manifestResourceCount = 0;

        _projectPath = Path.GetDirectoryName(path);

        // Extract embedded resources before executing the world.
        var rscPath = ExtractRscResources(path);
        // Stays null when no resources were extracted. ApplyRuntimeSkin runs in either case.
        _resourcePath = rscPath;
        ApplyRuntimeSkin();
        if (rscPath != null)
        {
            ValidateAndReportResourceCache(rscPath);
            AppendChat("[SYSTEM] Resources extracted to: " + rscPath + "\n");
            ChatScroll.ScrollToBottom();
        }
        else
        {
            _resourceWarnings.Add("No .rsc found beside the .cpp artifact.");
        }

        UpdateArtifactDiagnosticsPanel();

        // Loading only reads the artifact; the world code runs later in Execute.
        var loadResult = _interpreter.LoadFromDmb(path);
        if (!loadResult.Success)
        {
            AppendChat("[ERROR] " + loadResult.Output + "\n");
            ChatScroll.ScrollToBottom();
            _isConnected = false;
            StatusText.Text = ToolbarStatus.Text = "Failed: " + Path.GetFileName(path);
            return false;
        }

        AppendChat("[SYSTEM] " + loadResult.Output + "\n");
        ChatScroll.ScrollToBottom();

        // Set after a successful load. Execute runs on the thread pool, so output is marshalled
        // back to the UI thread before it touches chat.
        _interpreter.OutputCallback = text =>
            Dispatcher.Invoke(() =>
            {
                AppendChat(text + "\n");
                ChatScroll.ScrollToBottom();
            });

        // Not awaited, so LoadDmbWorld returns true before the world has finished executing. The
        // pool thread blocks on Execute through GetResult.
        Task.Run(() =>
        {
            try
            {
                _interpreter.Execute().GetAwaiter().GetResult();

                Dispatcher.Invoke(() =>
                {
                    ChatScroll.ScrollToBottom();
                    AppendChat($"[DEBUG] Loaded world objects: {WorldRegistry.Contents.Count}\n");
                    ChatScroll.ScrollToBottom();

                    _player = FindPlayer();
                    // Only a non-empty world.name replaces the name built from the file path.
                    if (_interpreter.GetWorld()?.GetVar("name")?.ToString() is { Length: > 0 } worldName)
                    {
                        _worldName = worldName;
                        // Resets the cached version so the world info is treated as stale and
                        // refreshed.
                        _lastWorldInfoVersion = -1;
                        if (Title == "Craft++ Seeker") Title = worldName; // world.name names the window; a skin's own title stays
                        StatusText.Text = ToolbarStatus.Text = "Connected: " + worldName;
                    }

                    RenderWorld();
                    UpdateVerbs();
                    UpdateWorldInfo();
                    UpdateArtifactDiagnosticsPanel();
                });
            }
            catch (Exception ex)
            {
                // Errors during execution are only shown in chat; _isConnected stays true.
                Dispatcher.Invoke(() =>
                {
                    AppendChat("[ERROR] " + ex.Message + "\n");
                    ChatScroll.ScrollToBottom();
                });
            }
        });
        return true;
    }
}
