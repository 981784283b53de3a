using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace codelanguage;

/// <summary>
/// Loads a compiled world into a headless interpreter and serves its DM
/// client/server model. This is the shared runtime used by both the launcher
/// ("play") and the CodeLanguage IDE's host pane: load once, host in place, and
/// recompile/Reboot with the visible atom registry repopulated — the same loss
/// a BYOND Reboot has.
/// </summary>
public sealed class WorldHost : IAsyncDisposable
{
    private readonly object _gate = new();
    private readonly WorldRegistry.World _world = WorldRegistry.NewWorld();

    private CancellationTokenSource? _presentationCancellation;
    private Task? _presentationTask;
    private int _rebootPending;
    private int _boundPort;
    private WorldHostOptions? _startOptions;

    /// <summary>The interpreter that compiled and owns the loaded world.</summary>
    public Interpreter Interpreter { get; private set; } = new();
    public NetworkServer? Server { get; private set; }
    public WorldScheduler? Scheduler { get; private set; }
    public string? WorldPath { get; private set; }
    public bool IsWorldLoaded { get; private set; }

    /// <summary>
    /// When true (the default) the world runs on the host: internal,
    /// server-scoped <c>shell()</c> is enabled. Clear when embedding the
    /// interpreter for a remote client, where shell() must be refused.
    /// </summary>
    public bool TrustedMode { get; set; } = true;

    public event Action<string>? Logged;

    /// <summary>The hub's answer to the hosted world's listing calls (also logged).</summary>
    public event Action<string>? HubStatusChanged;

    /// <summary>
    /// Reads a world from disk without hosting it: replaces any loaded world,
    /// executes its <c>World.New()</c>, and starts the ticked scheduler.
    /// </summary>
    public async Task<string> LoadAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A world path is required.", nameof(path));
        }

        if (!File.Exists(path))
        {
            throw new FileNotFoundException("World file was not found.", path);
        }

        WorldRegistry.Enter(_world); // the world, its scheduler and its server run in the host's own world, apart from a Seeker's
        await StopHostingAsync().ConfigureAwait(false);
        StopPresentation();

        Scheduler?.Stop();
        Scheduler = null;
        IsWorldLoaded = false; // the old world is gone; a failed load leaves none

        string fullPath = Path.GetFullPath(path);
        TypeRegistry.Reset(); // the new world starts from the standard types, as in a new process
        var interpreter = new Interpreter();
        interpreter.RuntimeContext.TrustedMode = TrustedMode;
        interpreter.LocalPlayer = false; // players come over the network; none logs in at the host
        long shown = 0; // characters of the boot's output already logged as it came
        interpreter.OutputCallback = text => { Interlocked.Add(ref shown, text.Length + System.Environment.NewLine.Length); Logged?.Invoke(text.TrimEnd()); };
        interpreter.TargetOutputCallback = (target, text) => Server?.SendOutput(target, text); // and to the players it reaches

        bool handledByCraftBuild = false;
        if (CraftBuild.ReadIrModule(fullPath) != null || CraftBuild.ReadWorldSource(fullPath) != null)
        {
            InterpreterResult loaded = interpreter.LoadFromDmb(fullPath);
            if (!loaded.Success)
            {
                throw new InvalidOperationException(loaded.Output);
            }

            handledByCraftBuild = true;
            Log(loaded.Output);
        }

        if (!handledByCraftBuild)
        {
            string source = await File.ReadAllTextAsync(fullPath).ConfigureAwait(false);
            string directory = Path.GetDirectoryName(fullPath) ?? System.Environment.CurrentDirectory;
            var compile = interpreter.Compile(source, directory, null, Path.GetFileName(fullPath));
            if (!compile.Success)
            {
                throw new InvalidOperationException(compile.Output);
            }

            Log(compile.Output);
        }

        string boot = await interpreter.Execute().ConfigureAwait(false);
        boot = boot[(int)Math.Min(Interlocked.Read(ref shown), boot.Length)..]; // what is left: a runtime error that ended the boot
        if (!string.IsNullOrWhiteSpace(boot))
        {
            Log(boot.TrimEnd());
        }

        var scheduler = new WorldScheduler(interpreter, message => Logged?.Invoke(message));
        scheduler.Start();

        interpreter.RebootRequested += HandleRebootRequest;

        lock (_gate)
        {
            Interpreter = interpreter;
            Scheduler = scheduler;
            WorldPath = fullPath;
            IsWorldLoaded = true;
        }

        StartPresentation();
        int atomCount = WorldRegistry.GetAll().Count;
        string summary = $"Loaded {Path.GetFileName(fullPath)} ({atomCount} atoms).";
        Log(summary);
        return summary;
    }

    /// <summary>Opens a listening socket serving the loaded world.</summary>
    public async Task StartAsync(int port, WorldHostOptions? options = null)
    {
        if (!IsWorldLoaded)
        {
            throw new InvalidOperationException("Open a world before starting the host.");
        }

        if (port < 0 || port > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }

        await StopHostingAsync().ConfigureAwait(false);
        WorldRegistry.Enter(_world);

        CraftValue? world = Interpreter.GetWorld();
        if (world != null && options?.PublishToHub == true)
        {
            if (!string.IsNullOrWhiteSpace(options.HubPath))
            {
                world.SetVar("hub", CraftValue.FromString(options.HubPath));
            }

            if (!string.IsNullOrWhiteSpace(options.HubPassword))
            {
                world.SetVar("hub_password", CraftValue.FromString(options.HubPassword));
            }

            string? title = !string.IsNullOrWhiteSpace(options.HubTitle) ? options.HubTitle : options.HubPath;
            if (!string.IsNullOrWhiteSpace(title))
            {
                world.SetVar("name", CraftValue.FromString(title));
            }

            if (!string.IsNullOrWhiteSpace(options.HubStatus))
            {
                world.SetVar("status", CraftValue.FromString(options.HubStatus));
            }

            if (options.HubVisibility.HasValue)
            {
                world.SetVar("visibility", CraftValue.FromNumber(options.HubVisibility.Value));
            }
        }

        var interpreter = Interpreter;
        var server = new NetworkServer(
            hubAuth: CraftPlusPlusPaths.CreateHubAuthenticationManager())
        {
            WorldObjectsProvider = WorldRegistry.GetAll,
            WorldAccessor = () => interpreter.GetWorld(),
            PlayerLoginHandler = atom => interpreter.InvokeProcOnObject(atom, "Login", new List<CraftValue>(), atom), // usr is the player in Login()
            PlayerProcedureHandler = (src, usr, procName, args) =>
                interpreter.InvokeProcOnObject(src, procName, args, usr),
            BindAddress = options?.BindAddress ?? IPAddress.Any
        };

        string? worldPath = WorldPath;
        string bundlePath = worldPath == null ? string.Empty : Path.ChangeExtension(worldPath, ".rsc");

        if (File.Exists(bundlePath))
        {
            server.ResourceBundlePath = bundlePath;
        }

        if (!string.IsNullOrWhiteSpace(options?.HubUrl))
        {
            server.HubUrl = options.HubUrl;
        }

        if (!string.IsNullOrWhiteSpace(options?.PublicAddress))
        {
            server.PublicAddress = options.PublicAddress;
        }

        server.HubStatusChanged += message => { Logged?.Invoke(message); HubStatusChanged?.Invoke(message); };

        try
        {
            server.ConfigureRemoteHostingFromEnvironment();
            await server.StartAsync(port).ConfigureAwait(false);
        }
        catch
        {
            server.Dispose();
            throw;
        }

        world?.SetVar("port", CraftValue.FromNumber(server.Port));
        string advertised = server.AdvertisedAddress;
        world?.SetVar("address", CraftValue.FromString(advertised));
        world?.SetVar("host", CraftValue.FromString(advertised));
        world?.SetVar("internet_address", CraftValue.FromString(advertised));
        world?.SetVar("system_type", CraftValue.FromNumber(0));

        string hub = world?.GetVar("hub")?.ToString() ?? "";
        string browseUrl = string.IsNullOrWhiteSpace(hub)
            ? ""
            : server.HubUrl.TrimEnd('/') + "/games/" + Uri.EscapeDataString(hub);
        world?.SetVar("url", CraftValue.FromString(browseUrl));

        Server = server;
        _boundPort = server.Port;
        _startOptions = options;
        Log($"World host listening on {server.BindAddress}:{server.Port}.");
    }

    public async Task StopHostingAsync()
    {
        var server = Server;
        Server = null;
        if (server == null)
        {
            return;
        }

        try
        {
            await server.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log("Host stop: " + ex.Message);
        }

        server.Dispose();
        Log("World host stopped.");
    }

    /// <summary>
    /// Recompiles the source the world was loaded from and boots a fresh one —
    /// the virtual machine Reboot. The atom registry is rebuilt, so visible
    /// atoms that existed only at runtime are gone and every datum starts new.
    /// Hosting stops across the swap and restarts on the same port.
    /// </summary>
    public async Task<string> ReloadAsync()
    {
        string? path = WorldPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("No world is loaded to reboot.");
        }

        Log("Rebooting " + Path.GetFileName(path) + " from disk.");
        bool hosting = Server != null; // a world whose hosting was stopped reboots unhosted
        string summary = await LoadAsync(path).ConfigureAwait(false);

        if (hosting && _boundPort > 0)
        {
            try
            {
                await StartAsync(_boundPort, _startOptions).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log($"Reboot could not reopen port {_boundPort}: {ex.Message}");
            }
        }

        return summary;
    }

    private void HandleRebootRequest(string reason)
    {
        if (Interlocked.Exchange(ref _rebootPending, 1) == 1)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(reason))
        {
            Log("world.Reboot(): " + reason);
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await ReloadAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log("Reboot failed: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _rebootPending, 0);
            }
        });
    }

    public async ValueTask DisposeAsync()
    {
        await StopHostingAsync().ConfigureAwait(false);
        StopPresentation();
        Scheduler?.Stop();
        Scheduler = null;
        IsWorldLoaded = false;
    }

    private void StartPresentation()
    {
        StopPresentation();

        _presentationCancellation = new CancellationTokenSource();
        var cancellation = _presentationCancellation.Token;
        _presentationTask = Task.Run(async () =>
        {
            while (!cancellation.IsCancellationRequested)
            {
                ParticleRuntime.Step(0.1);
                LightingService.RefreshAttached();
                try
                {
                    await Task.Delay(100, cancellation).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }, cancellation);
    }

    private void StopPresentation()
    {
        var cancellation = _presentationCancellation;
        var task = _presentationTask;
        _presentationCancellation = null;
        _presentationTask = null;

        cancellation?.Cancel();
        if (task != null)
        {
            try
            {
                task.GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
            }
        }

        cancellation?.Dispose();
    }

    private void Log(string message)
    {
        if (!string.IsNullOrWhiteSpace(message))
        {
            Logged?.Invoke(message);
        }
    }
}

public sealed class WorldHostOptions
{
    public string? HubUrl { get; init; }
    public string? HubPath { get; init; }
    public string? HubPassword { get; init; }
    public string? HubTitle { get; init; }
    public string? HubStatus { get; init; }
    public int? HubVisibility { get; init; }
    public string? PublicAddress { get; init; }
    public bool PublishToHub { get; init; }
    /// <summary>Interface to listen on; all interfaces when null.</summary>
    public IPAddress? BindAddress { get; init; }
    public bool TrustedMode { get; init; } = true;
}

/// <summary>
/// The ticked world loop: every world.tick_lag tenths of a second it advances world.time by tick_lag and runs the
/// world's Tick() proc, if it has one.
/// </summary>
public sealed class WorldScheduler
{
    private readonly Interpreter _interpreter;
    private readonly Action<string> _log;
    private CancellationTokenSource? _cancellation;

    public WorldScheduler(Interpreter interpreter, Action<string> log)
    {
        _interpreter = interpreter ?? throw new ArgumentNullException(nameof(interpreter));
        _log = log ?? (_ => { });
    }

    public void Start()
    {
        if (_cancellation != null)
        {
            return;
        }

        _cancellation = new CancellationTokenSource();
        var cancellation = _cancellation.Token;
        _ = Task.Run(() => RunAsync(cancellation));
    }

    /// <summary>Stops ticking; a Tick() already running finishes on its own.</summary>
    public void Stop()
    {
        var cancellation = Interlocked.Exchange(ref _cancellation, null);
        cancellation?.Cancel();
        cancellation?.Dispose();
    }

    private async Task RunAsync(CancellationToken cancellation)
    {
        bool hasTick = true;
        while (!cancellation.IsCancellationRequested)
        {
            CraftValue? world = _interpreter.GetWorld();
            double tickLag = world?.GetVar("tick_lag")?.ToNumber() ?? 1;
            if (!(tickLag > 0))
            {
                tickLag = 1;
            }

            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(tickLag * 100), cancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (world == null)
            {
                continue;
            }

            world.SetVar("time", CraftValue.FromNumber((world.GetVar("time")?.ToNumber() ?? 0) + tickLag));
            if (!hasTick)
            {
                continue;
            }

            try
            {
                await _interpreter.InvokeProcOnObject(world, "Tick", new List<CraftValue>()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                hasTick = world.GetProc("Tick") != null;
                if (hasTick)
                {
                    _log("world.Tick(): " + ex.Message);
                }
            }
        }
    }
}
