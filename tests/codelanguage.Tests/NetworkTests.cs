using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography;
using Xunit;

namespace codelanguage.Tests;

// A world hosted by WorldHost on 127.0.0.1, played through a real ClientNetworkSession.
public class NetworkTests
{
    private const string WorldSource = """
        world
            mob = /mob/player
        mob/player
            verb/Add(a as num, b as num)
                return a + b
            verb/Fail()
                CRASH("boom")
            verb/Spawn()
                new /obj/crate(usr.x + 1, usr.y, usr.z)
            verb/Take()
                var/obj/crate/C = locate() in world
                C.Move(usr)
            proc/Secret()
                return 1
        obj/crate
            name = "crate"
        """;

    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }

    // A temp account store with "player" and "other" (password "secret1") and a temp game certificate.
    internal static async Task WithAccounts(Func<string, Task> body)
    {
        TypeRegistry.Reset(); // no types left over from another test's program
        var dir = Directory.CreateTempSubdirectory("craftnet").FullName;
        var saved = (Hub: System.Environment.GetEnvironmentVariable("CRAFTPLUSPLUS_HUB_DATA"),
            Cert: System.Environment.GetEnvironmentVariable("CRAFTPLUSPLUS_GAME_CERTIFICATE"));
        System.Environment.SetEnvironmentVariable("CRAFTPLUSPLUS_HUB_DATA", dir);
        System.Environment.SetEnvironmentVariable("CRAFTPLUSPLUS_GAME_CERTIFICATE", Path.Combine(dir, "game.pfx"));
        try
        {
            foreach (var key in new[] { "player", "other" })
                Assert.True(CraftPlusPlusPaths.CreateHubAuthenticationManager().Register(key, "secret1").Success);
            await body(dir);
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("CRAFTPLUSPLUS_HUB_DATA", saved.Hub);
            System.Environment.SetEnvironmentVariable("CRAFTPLUSPLUS_GAME_CERTIFICATE", saved.Cert);
            Directory.Delete(dir, true);
        }
    }

    // Players meet on the tile Login() puts them on; leaving runs Logout(), which deletes the mob.
    private const string MeetingWorld = """
        world
            mob = /mob/player
            New()
                for(var/tx = 1 to 3)
                    new /turf/floor(tx, 1, 1)
                world << "world up"
        turf/floor
            Entered(atom/movable/A)
                usr << "[usr.client.key] entered [x]"
        mob/player
            Login()
                loc = locate(1, 1, 1)
                icon_state = "in"
                usr << "welcome [usr.client.key]"
                world.log << "[key] logged in"
            Bump(atom/A)
                usr << "bumped [A]"
            Logout()
                world << "[key] left"
                del src
            verb/Quit()
                del src
            verb/Restart()
                world.Reboot()
        """;

    // A world (WorldSource by default; its .cpp build when built) with a 100 KB resource bundle, hosted by WorldHost on loopback.
    private static Task WithHostedWorld(Func<WorldHost, byte[], Task> body, string source = WorldSource, bool built = false) => WithAccounts(async dir =>
    {
        File.WriteAllText(Path.Combine(dir, "game.dm"), source);
        string path = built ? CraftBuild.Build(Path.Combine(dir, "game.dm"), source, dir).DmbPath! : Path.Combine(dir, "game.dm");
        var bundle = RandomNumberGenerator.GetBytes(100_000);
        File.WriteAllBytes(Path.Combine(dir, "game.rsc"), bundle);
        await using var host = new WorldHost();
        await host.LoadAsync(path);
        await host.StartAsync(0, new WorldHostOptions { BindAddress = IPAddress.Loopback });
        await body(host, bundle);
    });

    [Fact]
    public Task PlayerLogsInReceivesWorldCallsVerbsAndChats() => WithHostedWorld(async (host, bundle) =>
    {
        using var session = new ClientNetworkSession();
        var received = new List<NetworkMessage>();
        session.MessageReceived += message => { lock (received) received.Add(message); };
        session.HeartbeatInterval = TimeSpan.FromMilliseconds(100);
        using (var connecting = new CancellationTokenSource())
        {
            Assert.True(await session.ConnectAsync("127.0.0.1", host.Server!.Port, connecting.Token));
            connecting.Cancel(); // the connection and its heartbeat outlive the token it was opened with
        }
        Assert.False(await session.LoginAsync("player", "wrong-pw"));
        Assert.True(await session.LoginAsync("player", "secret1"));
        Assert.False(session.Client.IsEncrypted);
        Assert.Equal(new[] { "Add", "Fail", "Spawn", "Take" }, session.RemoteVerbs.Select(verb => verb.Name).Order());
        await Until(() => session.ResourceBundle != null && session.Replication.GetObject(session.PlayerObjectId) != null);
        Assert.Equal(bundle, session.ResourceBundle);
        Assert.Equal("/mob/player", session.Replication.GetObject(session.PlayerObjectId)!.ObjectType);

        // Verbs run on the server: a value, a runtime error, a proc that is no verb; a spawned atom replicates.
        var calls = new[] { session.SendProcedureCall("Add", 2, 3), session.SendProcedureCall("Fail"),
            session.SendProcedureCall("Secret"), session.SendProcedureCall("Spawn") };
        await Until(() => calls.All(call => session.Replication.Rpc.GetResponse(call) != null));
        var replies = calls.Select(session.Replication.Rpc.GetResponse).ToArray();
        Assert.Equal((true, 5.0), (replies[0].Success, Convert.ToDouble(replies[0].ReturnValue)));
        Assert.False(replies[1].Success);
        Assert.Contains("boom", replies[1].ErrorMessage);
        Assert.False(replies[2].Success);
        await Until(() => session.Replication.Objects.Values.Any(obj => obj.ObjectType == "/obj/crate"));
        Assert.Equal("crate", session.Replication.Objects.Values.First(obj => obj.ObjectType == "/obj/crate").Variables["name"]);
        session.SendProcedureCall("Take"); // carried by the player's mob, the crate leaves the map (its x and y are its holder's)
        await Until(() => session.Replication.Objects.Values.All(obj => obj.ObjectType != "/obj/crate"));

        session.Client.Send(new NetworkMessage(MessageType.Chat) { Data = { ["message"] = "hello" } });
        session.SendHeartbeat();
        await Until(() => { lock (received) return received.Count(m => m.Type == MessageType.Heartbeat) >= 2 && received.Any(m => m.Type == MessageType.Chat); });
        var chat = received.First(m => m.Type == MessageType.Chat);
        Assert.Equal(("player", "hello"), (chat.Data["username"] as string, chat.Data["message"] as string));
        Assert.Equal("player", Assert.Single(host.Server.Connections.GetAuthenticatedClients()).Username);
    });

    // Hosted from source and built: world/New() runs, world.mob and its verbs (with their settings) stand, a verb calls a global proc and
    // "[usr]" reads as the player's name. Each load starts from the standard types, so the world loaded before
    // (WorldSource, whose mob/player has other verbs) leaves none of its own behind.
    [Fact]
    public Task BuiltWorldIsHostedLikeItsSourceWithoutTheTypesOfTheWorldBefore() => WithAccounts(async dir =>
    {
        const string world = """
            world
                mob = /mob/player
            proc/sq(n)
                return n * n
            mob/player
                verb/Greet(who as text)
                    set name = "Say hello"
                    set category = "Talk"
                    world << "[usr] greets [who]"
                    return "hello [who]"
                verb/Square(n as num)
                    return sq(n)
                verb/Peek()
                    set hidden = 1
            /world/New()
                world << "server world up"
            """;
        var source = Path.Combine(dir, "srv.dm");
        File.WriteAllText(source, world);
        File.WriteAllText(Path.Combine(dir, "game.dm"), WorldSource);
        var built = CraftBuild.Build(source, world, dir);
        Assert.True(built.Success, built.Output);
        var log = new List<string>();
        await using var host = new WorldHost();
        host.Logged += line => { lock (log) log.Add(line); };
        await host.LoadAsync(Path.Combine(dir, "game.dm"));
        foreach (var path in new[] { source, built.DmbPath! })
        {
            lock (log) log.Clear();
            await host.LoadAsync(path);
            await host.StartAsync(0, new WorldHostOptions { BindAddress = IPAddress.Loopback });
            using var session = new ClientNetworkSession();
            Assert.True(await session.ConnectAsync("127.0.0.1", host.Server!.Port));
            Assert.True(await session.LoginAsync("player", "secret1"));
            // The verbs panel shows a verb's set name and category, hides a hidden one; calls go by the proc's name.
            Assert.Equal(new[] { "Greet|Say hello|Talk", "Square|Square|" }, session.RemoteVerbs.Select(verb => $"{verb.Name}|{verb.Label}|{verb.Category}").Order());
            var calls = new[] { session.SendProcedureCall("Square", 7), session.SendProcedureCall("Greet", "Bob") };
            await Until(() => calls.All(call => session.Replication.Rpc.GetResponse(call) != null));
            var replies = calls.Select(session.Replication.Rpc.GetResponse).ToArray();
            Assert.Equal((49.0, "hello Bob"), (Convert.ToDouble(replies[0].ReturnValue), replies[1].ReturnValue as string));
            await Until(() => { lock (log) return log.Contains("player greets Bob"); });
            lock (log) Assert.Contains("server world up", log);
        }
    });

    // Opening a world that does not compile while hosting another: hosting has stopped, no world is left loaded, and
    // Start refuses rather than host the old world without its scheduler and types.
    [Fact]
    public Task FailedLoadLeavesNoWorldLoadedAndStartRefuses() => WithHostedWorld(async (host, _) =>
    {
        var broken = Path.Combine(Path.GetDirectoryName(host.WorldPath)!, "broken.dm");
        File.WriteAllText(broken, "mob/proc/F(\n");
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.LoadAsync(broken));
        Assert.False(host.IsWorldLoaded);
        Assert.Null(host.Server);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => host.StartAsync(0, new WorldHostOptions { BindAddress = IPAddress.Loopback }));
        Assert.Equal("Open a world before starting the host.", refused.Message);
    });

    [Theory, InlineData(false), InlineData(true)]
    public Task PlayerStepsThroughMoveClicksAtomsAndSeesRefusedCalls(bool built) => WithHostedWorld(async (host, _) =>
    {
        using var session = new ClientNetworkSession();
        var errors = new List<string>();
        session.MessageReceived += m => { if (m.Type == MessageType.ProcError) lock (errors) errors.Add(m.Data["errorMessage"].ToString()!); };
        await session.ConnectAsync("127.0.0.1", host.Server!.Port);
        Assert.True(await session.LoginAsync("player", "secret1"));
        await Until(() => session.Replication.GetObject(session.PlayerObjectId) != null
            && session.Replication.Objects.Values.Any(obj => obj.ObjectType == "/obj/lever"));
        var me = session.Replication.GetObject(session.PlayerObjectId)!;
        Assert.Equal((1f, 1f), (me.X, me.Y));

        // East onto a floor whose Enter() marks the mover, north into a dense wall (stays), east again.
        foreach (int dir in new[] { 4, 1, 4 })
            session.Client.Send(new NetworkMessage(MessageType.Movement, session.ClientId) { Data = { ["dir"] = dir } });
        await Until(() => me.X == 3);
        Assert.Equal((1f, "entered 3"), (me.Y, me.Variables["desc"]));

        int lever = session.Replication.Objects.Values.First(obj => obj.ObjectType == "/obj/lever").ObjectId;
        var click = session.SendProcedureCall(lever, "Click", "map", "left=1");
        session.SendProcedureCall(lever, "DblClick");
        session.SendProcedureCall(lever, "Pull");
        await Until(() => session.Replication.Rpc.GetResponse(click) != null && session.Replication.GetObject(lever)!.Variables["name"] as string == "pulled by player on 3 (left=1) in map"
            && session.Replication.GetObject(lever)!.Variables["desc"] as string == "double-clicked by player");
        Assert.True(session.Replication.Rpc.GetResponse(click)!.Success);
        await Until(() => { lock (errors) return errors.Count > 0; });
        Assert.Contains("Pull is not a verb", errors.Single());
        session.SendProcedureCall("West"); // a macro's direction runs client.West(), stepping the mob as locally
        await Until(() => me.X == 2);
    }, """
        world
            mob = /mob
            New()
                for(var/tx = 1 to 3)
                    new /turf/floor(tx, 1, 1)
                new /turf/wall(2, 2, 1)
                new /obj/lever(locate(3, 2, 1))
        turf/floor
            Enter(atom/movable/O)
                O.desc = "entered [x]"
                return 1
        turf/wall
            density = 1
        client
            Click(O, location, control, params)
                ..()
                O.name += " in [control]"
        obj/lever
            proc/Pull()
                del src
            Click(location, control, params)
                name = "pulled by [usr.key] on [location:x] ([params])"
            DblClick()
                desc = "double-clicked by [usr.key]"
        """, built);

    // WPF runs each handler and timer tick in an execution context of its own: every flow sees the process's one world.
    // A WorldHost (the Daemon) keeps a world of its own, and a Seeker mirrors what it receives into a world of its own,
    // so a server in the same process (here world.OpenPort, as the IDE's Run serves the process's world) never sends it back.
    [Fact]
    public Task EveryFlowSeesOneWorldApartFromHostedWorldsAndNetworkMirrors() => WithHostedWorld(async (host, _) =>
    {
        static Task<T> InOwnFlow<T>(Func<Task<T>> body) { using (ExecutionContext.SuppressFlow()) return Task.Run(body); }
        var seeker = new Interpreter(); // the Seeker's Open World: Execute on Task.Run
        Assert.True(seeker.Compile("obj/box\nworld/New()\n    new /obj/box(1, 1, 1)\n    world.OpenPort(0)\nmob/proc/Close()\n    world.OpenPort(\"none\")\n").Success);
        await InOwnFlow(seeker.Execute);
        int port = (int)seeker.GetWorld()!.GetVar("port")!.ToNumber();
        try
        {
            Assert.Equal(1, await InOwnFlow(() => Task.FromResult(WorldRegistry.GetAllOfType("/obj/box").Count)));

            using var daemonPlayer = new ClientNetworkSession();
            await daemonPlayer.ConnectAsync("127.0.0.1", host.Server!.Port);
            Assert.True(await daemonPlayer.LoginAsync("player", "secret1"));
            await Until(() => daemonPlayer.Replication.GetObject(daemonPlayer.PlayerObjectId) != null);
            Assert.DoesNotContain(WorldRegistry.GetAll(), atom => atom.GetVar("ckey")?.ToString() == "player"); // in the Daemon's world only

            using var session = new ClientNetworkSession();
            var mirror = WorldRegistry.NewWorld();
            session.ObjectSpawned += replicated => { using (WorldRegistry.Enter(mirror)) WorldRegistry.Register(new CraftValue(replicated.ObjectType)); };
            await session.ConnectAsync("127.0.0.1", port);
            Assert.True(await session.LoginAsync("player", "secret1"));
            int served = WorldRegistry.GetAll().Count;
            await Until(() => session.Replication.Count == served);
            await Task.Delay(500); // five sync passes
            using (WorldRegistry.Enter(mirror)) Assert.Equal(served, WorldRegistry.GetAll().Count);
            Assert.Equal((served, served), (session.Replication.Count, WorldRegistry.GetAll().Count));
        }
        finally
        {
            await seeker.InvokeProcOnObject(TypeRegistry.Instantiate("/mob"), "Close", new List<CraftValue>());
        }
    });

    [Fact]
    public Task TlsConnectionNeedsThePinnedCertificate() => WithHostedWorld(async (host, _) =>
    {
        var pin = Convert.ToHexString(SHA256.HashData(host.Server!.ServerCertificate!.PublicKey.ExportSubjectPublicKeyInfo()));
        using var pinned = new ClientNetworkSession(new NetworkClient { UseTls = true, TrustedPublicKeySha256 = pin.ToLowerInvariant() });
        await pinned.ConnectAsync("127.0.0.1", host.Server.Port);
        Assert.True(await pinned.LoginAsync("player", "secret1"));
        Assert.True(pinned.Client.IsEncrypted);

        using var wrongPin = new ClientNetworkSession(new NetworkClient { UseTls = true, TrustedPublicKeySha256 = new string('0', 64) });
        await Assert.ThrowsAnyAsync<AuthenticationException>(() => wrongPin.ConnectAsync("127.0.0.1", host.Server.Port));
    });

    [Fact]
    public Task WorldOpenPortHostsTheRunningWorld() => WithAccounts(async _ =>
    {
        var interpreter = new Interpreter();
        Assert.True(interpreter.Compile("world/New()\n    world.OpenPort(0)\nmob/proc/Close()\n    world.OpenPort(\"none\")\nmob/Login()\n    usr << \"hi [key]\"\n").Success);
        await interpreter.Execute();
        int port = (int)interpreter.GetWorld()!.GetVar("port")!.ToNumber();
        try
        {
            using var session = new ClientNetworkSession();
            var told = new List<string>();
            session.MessageReceived += m => { if (m.Type == MessageType.Chat) lock (told) told.Add((string)m.Data["message"]); };
            await session.ConnectAsync("127.0.0.1", port);
            Assert.True(await session.LoginAsync("player", "secret1"));
            await Until(() => { lock (told) return told.Count > 0; }); // what the world sends the player's mob, not the local player's
            lock (told) Assert.Equal("hi player", Assert.Single(told));
        }
        finally
        {
            await interpreter.InvokeProcOnObject(TypeRegistry.Instantiate("/mob"), "Close", new List<CraftValue>());
        }
        await Assert.ThrowsAnyAsync<System.Net.Sockets.SocketException>(() => new System.Net.Sockets.TcpClient().ConnectAsync("127.0.0.1", port));
    });

    [Fact]
    public Task HostedWorldIsListedOnTheHubAndJoinedWithHubSessions() => WithAccounts(async dir =>
    {
        using var hub = new HubStandIn("http://127.0.0.1:0", dir);
        var token = hub.Accounts.Login("player", "secret1").SessionToken;
        var path = hub.Entries.Create(token, "Net World").Entry!.HubPath;
        hub.Entries.Update(token, path, "Net World", "", "", "", "1", hidden: false, hubPassword: "hubpass");
        File.WriteAllText(Path.Combine(dir, "game.dm"), WorldSource);
        await using var host = new WorldHost();
        await host.LoadAsync(Path.Combine(dir, "game.dm"));
        await host.StartAsync(0, new WorldHostOptions
        {
            BindAddress = IPAddress.Loopback, PublishToHub = true, HubUrl = hub.Url, HubPath = path, HubPassword = "hubpass"
        });
        var client = new HubClient();
        int port = host.Server!.Port;
        await Until(() => client.ListGamesAsync(hub.Url).Result.Single().ServerPort == port);
        var game = (await client.ListGamesAsync(hub.Url)).Single();
        var pin = Convert.ToHexString(SHA256.HashData(host.Server.ServerCertificate!.PublicKey.ExportSubjectPublicKeyInfo()));
        Assert.Equal(("127.0.0.1", pin), (game.ServerAddress, game.CertificateFingerprint));

        // Joining with a hub session: one this server's store knows (for another key), then one only the hub knows.
        using var joined = new ClientNetworkSession();
        await joined.ConnectAsync("127.0.0.1", port);
        Assert.False(await joined.LoginWithHubSessionAsync("someone", token));
        Assert.True(await joined.LoginWithHubSessionAsync("player", hub.Accounts.Login("player", "secret1").SessionToken));
        // A hub with a store of its own, where "visitor" has the id of this server's "other": the player keeps its own key.
        using var elsewhere = new HubStandIn("http://127.0.0.1:0", Path.Combine(dir, "elsewhere"));
        foreach (var key in new[] { "first", "visitor" })
            elsewhere.Accounts.Register(key, "secret1");
        host.Server.HubUrl = elsewhere.Url;
        using var visitor = new ClientNetworkSession();
        await visitor.ConnectAsync("127.0.0.1", port);
        Assert.True(await visitor.LoginWithHubSessionAsync("visitor", elsewhere.Accounts.Login("visitor", "secret1").SessionToken));
        Assert.Equal(["player", "visitor"], host.Server.Connections.GetAuthenticatedClients().Select(player => player.Username).Order());
        host.Server.HubUrl = hub.Url;
        await host.StopHostingAsync();
        Assert.Equal(0, (await client.ListGamesAsync(hub.Url)).Single().ServerPort);
    });

    // The Daemon has no one at it: loading a built world logs no local player in, and each line it prints is logged once.
    [Fact]
    public Task DaemonBootsABuiltWorldWithNoLocalPlayerAndLogsItsOutputOnce() => WithAccounts(async dir =>
    {
        var built = CraftBuild.Build(Path.Combine(dir, "game.dm"), MeetingWorld, dir);
        var log = new List<string>();
        await using var host = new WorldHost();
        host.Logged += line => { lock (log) log.Add(line); };
        Assert.Equal("Loaded game.cpp (3 atoms).", await host.LoadAsync(built.DmbPath!));
        lock (log) Assert.Single(log, line => line.Contains("world up"));
    });

    // Two players whom Login() puts on one tile step apart, and each sees the other's mob with its type from the first message.
    // Each is told what the world sends its mob (usr << in Login(), Entered() and Bump() of its step, with usr.client), not the log.
    [Fact]
    public Task PlayersLoggedInOnOneTileStepApartAndArriveTyped() => WithHostedWorld(async (host, _) =>
    {
        using var first = new ClientNetworkSession();
        using var second = new ClientNetworkSession();
        var firstSeen = new Dictionary<int, string>();
        void See(ClientReplicatedObject seen) { lock (firstSeen) firstSeen.TryAdd(seen.ObjectId, seen.ObjectType); }
        first.ObjectSpawned += See;
        first.ObjectUpdated += See;
        var told = new List<string>();
        foreach (var (session, key) in new[] { (first, "player"), (second, "other") })
        {
            session.MessageReceived += m => { if (m.Type == MessageType.Chat) lock (told) told.Add($"{key}: {m.Data["message"]}"); };
            await session.ConnectAsync("127.0.0.1", host.Server!.Port);
            Assert.True(await session.LoginAsync(key, "secret1"));
            await Until(() => session.Replication.GetObject(session.PlayerObjectId)?.X == 1);
        }
        second.Client.Send(new NetworkMessage(MessageType.Movement, second.ClientId) { Data = { ["dir"] = 4 } });
        await Until(() => first.Replication.GetObject(second.PlayerObjectId)?.X == 2);
        lock (firstSeen) Assert.Equal(("/mob/player", "/mob/player"), (firstSeen[first.PlayerObjectId], firstSeen[second.PlayerObjectId]));
        first.Client.Send(new NetworkMessage(MessageType.Movement, first.ClientId) { Data = { ["dir"] = 4 } }); // into the other's mob
        await Until(() => { lock (told) return told.Count >= 4; });
        lock (told) Assert.Equal(new[] { "other: other entered 2", "other: welcome other", "player: bumped other", "player: welcome player" }, told.Order());
    }, MeetingWorld, built: true);

    // A player who disconnects runs its mob's Logout(); a player whose mob is deleted (a Quit verb) is disconnected.
    [Fact]
    public Task LeavingRunsLogoutAndDeletingAPlayersMobEndsItsConnection() => WithHostedWorld(async (host, _) =>
    {
        var log = new List<string>();
        host.Logged += line => { lock (log) log.Add(line); };
        using var leaving = new ClientNetworkSession();
        using var quitting = new ClientNetworkSession();
        bool quit = false, told = false;
        quitting.Disconnected += () => quit = true;
        quitting.MessageReceived += m => told |= m.Type == MessageType.Chat && m.Data["message"] as string == "player left"; // world << reaches every player
        foreach (var (session, key) in new[] { (leaving, "player"), (quitting, "other") })
        {
            await session.ConnectAsync("127.0.0.1", host.Server!.Port);
            Assert.True(await session.LoginAsync(key, "secret1"));
        }
        await Until(() => quitting.Replication.GetObject(leaving.PlayerObjectId) != null);
        await leaving.DisconnectAsync();
        await Until(() => { lock (log) return log.Contains("player left") && told; });
        await Until(() => quitting.Replication.GetObject(leaving.PlayerObjectId) == null);

        quitting.SendProcedureCall("Quit");
        await Until(() => quit);
        await Until(() => host.Server.Connections.GetConnectedClients().Count == 0);
    }, MeetingWorld);

    // world.Reboot() from a player's verb reloads the world and hosts it again on the same port, in the host's own world.
    [Fact]
    public Task WorldRebootWithPlayersOnReopensThePortInTheHostsWorld() => WithHostedWorld(async (host, _) =>
    {
        int port = host.Server!.Port;
        var log = new List<string>();
        host.Logged += line => { lock (log) log.Add(line); };
        using var before = new ClientNetworkSession();
        bool dropped = false;
        before.Disconnected += () => dropped = true;
        await before.ConnectAsync("127.0.0.1", port);
        Assert.True(await before.LoginAsync("player", "secret1"));
        before.SendProcedureCall("Restart");
        await Until(() => dropped && host.Server?.IsRunning == true);
        lock (log) Assert.Contains("Loaded game.cpp (3 atoms).", log);

        using var after = new ClientNetworkSession();
        await after.ConnectAsync("127.0.0.1", port);
        Assert.True(await after.LoginAsync("player", "secret1"));
        await Until(() => after.Replication.Objects.Values.Count(obj => obj.ObjectType == "/turf/floor") == 3);
        Assert.DoesNotContain(WorldRegistry.GetAll(), atom => atom.Type == "/turf/floor"); // not in the process's world

        // Once hosting is stopped, a world.Reboot() reloads the world without hosting it again.
        await host.StopHostingAsync();
        await host.Interpreter.InvokeProcOnObject(TypeRegistry.Instantiate("/mob/player"), "Restart", new List<CraftValue>());
        await Until(() => { lock (log) return log.Count(line => line == "Loaded game.cpp (3 atoms).") == 2; });
        await Task.Delay(300);
        Assert.Null(host.Server);
    }, MeetingWorld, built: true);
}
