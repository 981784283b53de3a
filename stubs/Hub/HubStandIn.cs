// Stand-in for the Craft++ hub web service (an outside HTTPS service, default https://hub.example) for local runs and
// tests: a loopback HTTP host serving what HubClient and a NetworkServer with world.hub call, through the program's own
// hub logic (HubEntryService, HubSocialService, AuthenticationManager/SessionManager).
// Accounts and sessions: CRAFTPLUSPLUS_HUB_DATA via CraftPlusPlusPaths; listings: hub-entries.json in the same folder.
//
//   GET  api/games              -> HubEntry[] (ListVisible)
//   POST api/games              form sessionToken, title, description -> HubEntry (Create: a new, hidden listing)
//   POST api/games/update       form sessionToken, hubPath, title, description, documentationUrl, downloadUrl, version,
//                               hidden, serverAddress, serverPort, hubPassword, status, tags -> HubEntry (Update)
//                               (games: 401 without a signed-in session, 400 { error } when refused)
//   POST api/session            form username, password -> { userId, username, sessionToken }; 401 { error }
//   POST api/session/validate   form sessionToken -> { userId, username }; 401
//   GET  api/chat?since=N       -> HubChatMessage[] with Id > N
//   POST api/chat               form sessionToken, message -> HubChatMessage; 401 / 400
//   POST api/presence           form sessionToken -> { users: [...] }; 401
// World listing (JSON bodies, field names case-insensitive; 200 with the HubEntry, or 400 { error }):
//   POST api/worlds             { hubPath, hubPassword, serverAddress, serverPort, title, status, playerCount,
//                                 onlinePlayers, certificateFingerprint, worldUrl, systemType }  -> RegisterWorld
//   POST api/worlds/heartbeat   { hubPath, hubPassword, playerCount, status, serverAddress, serverPort,
//                                 onlinePlayers, certificateFingerprint, worldUrl, systemType }  -> Heartbeat
//   POST api/worlds/offline     { hubPath, hubPassword }                                         -> MarkOffline
//
// Start: dotnet run --project stubs/Hub -- --urls http://127.0.0.1:5080   (port 0 picks a free port; the URL is printed)
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Web;

namespace codelanguage;

public sealed class HubStandIn : IDisposable
{
    // Answers write a token's '+' as itself, so a token copied from the sign-in answer reads as it is.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly HttpListener _listener = new();

    public AuthenticationManager Accounts { get; }
    public HubEntryService Entries { get; }
    public HubSocialService Social { get; } = new();
    public string Url { get; }

    public HubStandIn(string url = "http://127.0.0.1:0", string? dataDirectory = null)
    {
        Accounts = CraftPlusPlusPaths.CreateHubAuthenticationManager(dataDirectory);
        Entries = new HubEntryService(Accounts, Path.Combine(CraftPlusPlusPaths.HubDataDirectory(dataDirectory), "hub-entries.json"));
        var uri = new Uri(url);
        var port = uri.Port;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://{uri.Host}:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static void Main(string[] args)
    {
        var at = Array.IndexOf(args, "--urls");
        using var hub = new HubStandIn(at >= 0 && at + 1 < args.Length ? args[at + 1] : "http://127.0.0.1:0");
        Console.WriteLine("Craft++ hub stand-in listening on " + hub.Url + " (Ctrl+C to stop)");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        int status;
        object? body;
        try
        {
            var text = new StreamReader(request.InputStream).ReadToEnd();
            (status, body) = Route(request.HttpMethod + " " + request.Url!.AbsolutePath.TrimEnd('/'), text,
                HttpUtility.ParseQueryString(request.HttpMethod == "POST" ? text : ""), request);
        }
        catch (Exception ex)
        {
            (status, body) = (400, new { error = ex.Message });
        }
        try
        {
            context.Response.StatusCode = status;
            if (body != null)
            {
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(body, Json));
            }
            context.Response.Close();
        }
        catch (HttpListenerException) { }
        catch (ObjectDisposedException) { }
    }

    private (int, object?) Route(string route, string text, NameValueCollection form, HttpListenerRequest request)
    {
        var user = Accounts.GetAuthenticatedUserId(form["sessionToken"]) is int id ? Accounts.GetUser(id) : null;
        switch (route)
        {
            case "GET /api/games":
                return (200, Entries.ListVisible());
            case "POST /api/session":
                var login = Accounts.Login(form["username"] ?? "", form["password"] ?? "", request.RemoteEndPoint?.Address.ToString());
                return login.Success
                    ? (200, new { login.UserId, login.Username, login.SessionToken })
                    : (401, new { error = login.ErrorMessage });
            case "POST /api/session/validate":
                return user == null ? (401, null) : (200, new { user.UserId, user.Username });
            case "GET /api/chat":
                long.TryParse(request.QueryString["since"], out var since);
                return (200, Social.Messages(since));
            case "POST /api/chat":
                if (user == null) return (401, null);
                var message = Social.Send(user.Username, form["message"] ?? "");
                return message == null ? (400, new { error = "A message is required." }) : (200, message);
            case "POST /api/presence":
                if (user == null) return (401, null);
                Social.Touch(user.Username);
                return (200, new { users = Social.OnlineUsers() });
            case "POST /api/games":
                if (user == null) return (401, null);
                return Answer(Entries.Create(form["sessionToken"], form["title"] ?? "", form["description"] ?? ""));
            case "POST /api/games/update":
                if (user == null) return (401, null);
                bool.TryParse(form["hidden"], out var hidden);
                int.TryParse(form["serverPort"], out var serverPort);
                return Answer(Entries.Update(form["sessionToken"], form["hubPath"] ?? "", form["title"] ?? "",
                    form["description"] ?? "", form["documentationUrl"] ?? "", form["downloadUrl"] ?? "", form["version"] ?? "",
                    hidden, form["serverAddress"] ?? "", serverPort, form["hubPassword"] ?? "", form["status"] ?? "", form["tags"] ?? ""));
        }
        if (!route.StartsWith("POST /api/worlds")) return (404, null);
        var w = JsonSerializer.Deserialize<WorldListing>(text, Json)!;
        var result = route switch
        {
            "POST /api/worlds" => Entries.RegisterWorld(w.HubPath, w.ServerAddress, w.ServerPort, w.HubPassword, w.Title,
                w.Status, w.PlayerCount, w.OnlinePlayers, w.CertificateFingerprint, w.WorldUrl, w.SystemType),
            "POST /api/worlds/heartbeat" => Entries.Heartbeat(w.HubPath, w.HubPassword, w.PlayerCount, w.Status,
                w.ServerAddress, w.ServerPort, w.OnlinePlayers, w.CertificateFingerprint, w.WorldUrl, w.SystemType),
            "POST /api/worlds/offline" => Entries.MarkOffline(w.HubPath, w.HubPassword),
            _ => null
        };
        return result == null ? (404, null) : Answer(result);
    }

    private static (int, object?) Answer(HubOperationResult result) =>
        result.Success ? (200, result.Entry) : (400, new { error = result.Error });

    private sealed record WorldListing(string HubPath = "", string HubPassword = "", string ServerAddress = "",
        int ServerPort = 0, string Title = "", string Status = "", int PlayerCount = 0, List<string>? OnlinePlayers = null,
        string CertificateFingerprint = "", string WorldUrl = "", string SystemType = "");
}
