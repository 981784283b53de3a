/*
 * Talks to a hub web service over HTTP to list games, sign in, read and post chat, ping presence
 * and re-check a stored session token. Each public call first passes the hub address through
 * Normalize, which then serves as the base that every relative endpoint path is resolved against.
 * SignInAsync returns a HubSession whose token the chat, presence and validation calls send back
 * as a form field. Sign-in throws on a rejected reply, while the chat-post, presence and validate
 * calls turn a non-success status into null or an empty list.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace codelanguage;

public sealed class HubClient
{
    public const string DefaultHubUrl = "https://hub.example";
    private readonly HttpClient _http;

    /// <summary>
    /// Without an injected client, one with a ten-second timeout is created and reused for every
    /// request made by this instance.
    /// </summary>
    public HubClient(HttpClient? httpClient = null) =>
        _http = httpClient ?? ApplicationUpdateService.CreateHttpClient(TimeSpan.FromSeconds(10));

    public async Task<IReadOnlyList<HubEntry>> ListGamesAsync(
        string hubUrl,
        CancellationToken cancellationToken = default)
    {
        var baseUri = Normalize(hubUrl);
        // GetFromJsonAsync throws for non-success statuses; only a JSON null body is turned into
        // an empty list.
        return await _http.GetFromJsonAsync<List<HubEntry>>(
                new Uri(baseUri, "api/games"), cancellationToken).ConfigureAwait(false)
            ?? new List<HubEntry>();
    }

    public async Task<HubSession> SignInAsync(
        string hubUrl,
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        var baseUri = Normalize(hubUrl);
        // The username is trimmed but the password is sent exactly as typed; null inputs become
        // empty strings.
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = username?.Trim() ?? "",
            ["password"] = password ?? ""
        });
        using var response = await _http.PostAsync(
            new Uri(baseUri, "api/session"), content, cancellationToken).ConfigureAwait(false);
        // Every non-success status, whatever its cause, is reported as rejected credentials.
        if(!response.IsSuccessStatusCode)
            throw new InvalidOperationException("The Hub key or password was not accepted.");
        var session = await response.Content.ReadFromJsonAsync<HubSession>(
            cancellationToken).ConfigureAwait(false);
        // A successful reply lacking a username or token is refused rather than returned
        // half-filled; UserId is not checked here.
        if(session is null || string.IsNullOrWhiteSpace(session.Username) ||
           string.IsNullOrWhiteSpace(session.SessionToken))
            throw new InvalidDataException("The Hub returned an invalid account session.");
        return session;
    }

    public async Task<IReadOnlyList<HubChatMessage>> GetChatMessagesAsync(
        string hubUrl,
        long sinceId = 0,
        CancellationToken cancellationToken = default)
    {
        var baseUri = Normalize(hubUrl);
        // sinceId goes straight into the query, so the default gives "api/chat?since=0". Like
        // ListGamesAsync, this throws on a non-success status.
        return await _http.GetFromJsonAsync<List<HubChatMessage>>(
                new Uri(baseUri, $"api/chat?since={sinceId}"),
                cancellationToken)
            .ConfigureAwait(false) ?? new List<HubChatMessage>();
    }

    public async Task<HubChatMessage?> SendChatAsync(
        string hubUrl,
        string sessionToken,
        string message,
        CancellationToken cancellationToken = default)
    {
        var baseUri = Normalize(hubUrl);
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["sessionToken"] = sessionToken ?? "",
            ["message"] = message ?? ""
        });
        using var response = await _http.PostAsync(new Uri(baseUri, "api/chat"), content, cancellationToken)
            .ConfigureAwait(false);
        // A rejected post yields null instead of throwing, so callers must treat null as "not
        // sent"; a JSON null body also yields null.
        if(!response.IsSuccessStatusCode)
            return null;
        return await response.Content.ReadFromJsonAsync<HubChatMessage>(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<string>> PingPresenceAsync(
        string hubUrl,
        string sessionToken,
        CancellationToken cancellationToken = default)
    {
        var baseUri = Normalize(hubUrl);
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["sessionToken"] = sessionToken ?? ""
        });
        using var response = await _http.PostAsync(
            new Uri(baseUri, "api/presence"), content, cancellationToken).ConfigureAwait(false);
        if(!response.IsSuccessStatusCode)
            return Array.Empty<string>();
        var result = await response.Content.ReadFromJsonAsync<HubPresenceResponse>(
            cancellationToken).ConfigureAwait(false);
        // The cast gives both sides of ?? the type IReadOnlyList<string>; a null body or null
        // Users list becomes an empty array.
        return (IReadOnlyList<string>?)result?.Users ?? Array.Empty<string>();
    }

    public async Task<HubSession?> ValidateSessionAsync(
        string hubUrl,
        string sessionToken,
        CancellationToken cancellationToken = default)
    {
        // A blank token is answered locally with null, without any request.
        if(string.IsNullOrWhiteSpace(sessionToken))
            return null;
        var baseUri = Normalize(hubUrl);
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["sessionToken"] = sessionToken
        });
        using var response = await _http.PostAsync(
            new Uri(baseUri, "api/session/validate"), content, cancellationToken).ConfigureAwait(false);
        if(!response.IsSuccessStatusCode)
            return null;
        var identity = await response.Content.ReadFromJsonAsync<HubIdentity>(
            cancellationToken).ConfigureAwait(false);
        // The reply carries no token, so the caller's token is copied into the rebuilt session; a
        // non-positive id or blank name counts as invalid.
        return identity is null || identity.UserId <= 0 || string.IsNullOrWhiteSpace(identity.Username)
            ? null
            : new HubSession
            {
                UserId = identity.UserId,
                Username = identity.Username,
                SessionToken = sessionToken
            };
    }

    private static Uri Normalize(string hubUrl)
    {
        if(!Uri.TryCreate(hubUrl?.Trim(), UriKind.Absolute, out var uri) ||
           (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            throw new ArgumentException("Hub URL must be an absolute HTTP or HTTPS URL.", nameof(hubUrl));
        return new Uri(uri.ToString().TrimEnd('/') + "/", UriKind.Absolute);
    }
}

/// <summary>
/// Account session produced by SignInAsync from JSON or by ValidateSessionAsync from an identity
/// reply plus the caller's token.
/// </summary>
public sealed class HubSession
{
    public int UserId { get; set; }
    public string Username { get; set; } = "";
    public string SessionToken { get; set; } = "";
}

/// <summary>
/// Body of the session validation reply; it is never exposed, only converted into a HubSession.
/// </summary>
internal sealed class HubIdentity
{
    public int UserId { get; set; }
    public string Username { get; set; } = "";
}

internal sealed class HubPresenceResponse
{
    /// <summary>
    /// Starts as an empty list, so a reply that omits "users" still yields an empty result.
    /// </summary>
    public List<string> Users { get; set; } = new();
}

/// <summary>
/// One game listing as deserialized from "api/games"; when the JSON omits them, Hidden stays true
/// and Version stays "0".
/// </summary>
public sealed class HubEntry
{
    public string HubPath { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Tags { get; set; } = "";
    public string DocumentationUrl { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string ServerAddress { get; set; } = "";
    public int ServerPort { get; set; }
    public string Version { get; set; } = "0";
    public int OwnerUserId { get; set; }
    public List<int> HelperUserIds { get; set; } = new();
    public bool Hidden { get; set; } = true;
    public string Status { get; set; } = "";
    public int PlayerCount { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public DateTime LastHeartbeatUtc { get; set; }
    public List<string> OnlinePlayers { get; set; } = new();
    public string CertificateFingerprint { get; set; } = "";
    public string WorldUrl { get; set; } = "";
    public string SystemType { get; set; } = "";
    public string HubPasswordHash { get; set; } = "";

    /// <summary>
    /// Live needs an address, a positive port and a heartbeat newer than
    /// HubEntryService.LiveTimeout before the current UTC time; a default heartbeat value is never
    /// live. The heartbeat must hold UTC for the comparison to hold.
    /// </summary>
    public bool IsLive =>
        !string.IsNullOrWhiteSpace(ServerAddress) &&
        ServerPort > 0 &&
        LastHeartbeatUtc > DateTime.UtcNow.Subtract(HubEntryService.LiveTimeout);
}
