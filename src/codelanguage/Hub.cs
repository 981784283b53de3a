/*
 * Keeps a catalogue of game hub entries in a list held in memory, saving the whole list back to
 * one JSON file after each change. Account-facing methods turn a session token into a user id
 * through the authentication manager, then check owner or helper rights. World-facing methods
 * (RegisterWorld, Heartbeat, MarkOffline) check the entry's own hub password instead. All access
 * to the list happens under a single lock. Paths are compared in canonical slug form, so "Alice/My
 * Game" and "alice.mygame" find the same entry. Callers receive copies: Clone for editors, and
 * PublicClone for everyone else.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace codelanguage;

public sealed partial class HubEntryService
{
    public static readonly TimeSpan LiveTimeout = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Indented output affects only the storage file written by Persist, because Clone serializes
    /// with default options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly AuthenticationManager _authentication;
    private readonly string _storagePath;
    /// <summary>
    /// Loaded once in the constructor and read or changed only under _gate. Every change is
    /// followed by Persist, so the file tracks the list.
    /// </summary>
    private readonly List<HubEntry> _entries;
    private readonly object _gate = new();

    public HubEntryService(AuthenticationManager authentication, string storagePath)
    {
        _authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
        // Made absolute so that Persist can take the parent directory from it and place the
        // temporary file beside the target.
        _storagePath = Path.GetFullPath(storagePath ?? throw new ArgumentNullException(nameof(storagePath)));
        // A missing file starts an empty catalogue, while malformed JSON makes the constructor
        // throw.
        _entries = Load(_storagePath);
    }

    /// <summary>
    /// New entries start hidden, with the path "&lt;account slug&gt;.&lt;title slug&gt;". For
    /// example, owner "Alice_B" and title "My Game!" give "aliceb.mygame".
    /// </summary>
    public HubOperationResult Create(string? sessionToken, string title, string description = "")
    {
        var userId = _authentication.GetAuthenticatedUserId(sessionToken);
        if (userId == null) return HubOperationResult.Fail("A valid signed-in account is required.");
        var owner = _authentication.GetUser(userId.Value);
        if (owner == null) return HubOperationResult.Fail("The account is unavailable.");
        // The 100-character limit applies to the trimmed title, but the description limit below
        // counts the untrimmed text.
        if (string.IsNullOrWhiteSpace(title) || title.Trim().Length > 100) return HubOperationResult.Fail("A game title between 1 and 100 characters is required.");
        if ((description?.Length ?? 0) > 4000) return HubOperationResult.Fail("The description cannot exceed 4,000 characters.");
        var account = Slug(owner.Username);
        var game = Slug(title);
        // A slug can be empty, as with the title "!!!", which has no ASCII letters or digits.
        if (account.Length == 0 || game.Length == 0) return HubOperationResult.Fail("The account name and title must contain letters or numbers.");
        var hubPath = account + "." + game;
        var now = DateTime.UtcNow;
        var entry = new HubEntry
        {
            HubPath = hubPath,
            Title = title.Trim(),
            Description = description?.Trim() ?? "",
            OwnerUserId = userId.Value,
            Hidden = true,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        };
        // The duplicate check and the Add share one lock, so two concurrent creates of the same
        // path cannot both pass.
        lock (_gate)
        {
            // The comparison is canonical, so an entry stored with different case or separators
            // still counts as a duplicate.
            if (_entries.Any(item => CanonicalPath(item.HubPath) == CanonicalPath(hubPath)))
                return HubOperationResult.Fail("A hub entry already uses that account and title path.");
            _entries.Add(entry);
            Persist();
        }
        return HubOperationResult.Ok(Clone(entry));
    }

    /// <summary>
    /// Replaces every editable field at once, and the owner or any listed helper may call it. The
    /// hub password and status change only when a non-blank value is given, so a blank value keeps
    /// the stored ones.
    /// </summary>
    public HubOperationResult Update(string? sessionToken, string hubPath, string title, string description, string documentationUrl, string downloadUrl, string version, bool hidden, string serverAddress = "", int serverPort = 0, string hubPassword = "", string status = "", string tags = "")
    {
        var userId = _authentication.GetAuthenticatedUserId(sessionToken);
        if (userId == null) return HubOperationResult.Fail("A valid signed-in account is required.");
        if (!ValidOptionalUrl(documentationUrl) || !ValidOptionalUrl(downloadUrl))
            return HubOperationResult.Fail("Documentation and download links must be absolute HTTP or HTTPS URLs.");
        // Port 0 passes here and means "no world". The next check then rejects an address without
        // a port, so ("example.org", 0) fails while ("", 0) clears the world.
        if (!ValidServerAddress(serverAddress) || serverPort < 0 || serverPort > 65535)
            return HubOperationResult.Fail("The world address must be a host name/IP and the port must be between 1 and 65535.");
        if (!string.IsNullOrWhiteSpace(serverAddress) && serverPort == 0)
            return HubOperationResult.Fail("A world port is required when a world address is supplied.");
        lock (_gate)
        {
            var entry = Find(hubPath);
            if (entry == null) return HubOperationResult.Fail("Hub entry not found.");
            if (!CanEdit(entry, userId.Value)) return HubOperationResult.Fail("Only the owner or a listed helper may edit this hub entry.");
            if (string.IsNullOrWhiteSpace(title) || title.Trim().Length > 100) return HubOperationResult.Fail("A game title between 1 and 100 characters is required.");
            if ((description?.Length ?? 0) > 4000 || (status?.Length ?? 0) > 160 || (tags?.Length ?? 0) > 500)
                return HubOperationResult.Fail("Description, status, or tags exceed their length limit.");
            entry.Title = title.Trim();
            entry.Description = description?.Trim() ?? "";
            entry.Tags = NormalizeTags(tags);
            entry.DocumentationUrl = documentationUrl?.Trim() ?? "";
            entry.DownloadUrl = downloadUrl?.Trim() ?? "";
            // A blank version is stored as "0".
            entry.Version = string.IsNullOrWhiteSpace(version) ? "0" : version.Trim();
            entry.ServerAddress = serverAddress?.Trim() ?? "";
            entry.ServerPort = serverPort;
            entry.Hidden = hidden;
            if (!string.IsNullOrWhiteSpace(hubPassword)) entry.HubPasswordHash = HashPassword(hubPassword);
            if (!string.IsNullOrWhiteSpace(status)) entry.Status = status.Trim();
            entry.UpdatedAtUtc = DateTime.UtcNow;
            Persist();
            return HubOperationResult.Ok(Clone(entry));
        }
    }

    public HubOperationResult AddHelper(string? sessionToken, string hubPath, string username) => ChangeHelper(sessionToken, hubPath, username, add: true);
    public HubOperationResult RemoveHelper(string? sessionToken, string hubPath, string username) => ChangeHelper(sessionToken, hubPath, username, add: false);

    /// <summary>
    /// Only the owner may manage helpers, and the helper must be an existing, active account.
    /// Adding is idempotent, and removing a user who is not a helper still succeeds, updates the
    /// timestamp and persists.
    /// </summary>
    private HubOperationResult ChangeHelper(string? sessionToken, string hubPath, string username, bool add)
    {
        var userId = _authentication.GetAuthenticatedUserId(sessionToken);
        if (userId == null) return HubOperationResult.Fail("A valid signed-in account is required.");
        lock (_gate)
        {
            var entry = Find(hubPath);
            if (entry == null) return HubOperationResult.Fail("Hub entry not found.");
            if (entry.OwnerUserId != userId.Value) return HubOperationResult.Fail("Only the owning account may manage helpers.");
            var helper = _authentication.GetUserByUsername(username?.Trim() ?? "");
            if (helper == null || !helper.IsActive) return HubOperationResult.Fail("The helper must be an active Craft++ account.");
            // HelperUserIds can be null after deserialization, so it is created before Contains,
            // Add or Remove use it.
            entry.HelperUserIds ??= new();
            if (helper.UserId == entry.OwnerUserId) return HubOperationResult.Fail("The owner already has full access.");
            if (add)
            {
                if (!entry.HelperUserIds.Contains(helper.UserId)) entry.HelperUserIds.Add(helper.UserId);
            }
            else entry.HelperUserIds.Remove(helper.UserId);
            entry.UpdatedAtUtc = DateTime.UtcNow;
            Persist();
            return HubOperationResult.Ok(Clone(entry));
        }
    }

    /// <summary>
    /// Helpers cannot delete an entry. The removed entry is returned as a full Clone.
    /// </summary>
    public HubOperationResult Delete(string? sessionToken, string hubPath)
    {
        var userId = _authentication.GetAuthenticatedUserId(sessionToken);
        if (userId == null) return HubOperationResult.Fail("A valid signed-in account is required.");
        lock (_gate)
        {
            var entry = Find(hubPath);
            if (entry == null) return HubOperationResult.Fail("Hub entry not found.");
            if (entry.OwnerUserId != userId.Value) return HubOperationResult.Fail("Only the owning account may delete this hub entry.");
            _entries.Remove(entry);
            Persist();
            return HubOperationResult.Ok(Clone(entry));
        }
    }

    /// <summary>
    /// Called by a world server, which authenticates with the hub password rather than a session.
    /// The listing must already exist and have a password set. Unlike Update, this method requires
    /// a port from 1 to 65535.
    /// </summary>
    public HubOperationResult RegisterWorld(string hubPath, string serverAddress, int serverPort, string hubPassword, string title = "", string status = "", int playerCount = 0, IReadOnlyCollection<string>? onlinePlayers = null, string certificateFingerprint = "", string worldUrl = "", string systemType = "")
    {
        if (string.IsNullOrWhiteSpace(hubPath)) return HubOperationResult.Fail("A hub path is required.");
        if (CanonicalPath(hubPath).Length == 0) return HubOperationResult.Fail("Invalid hub path.");
        if (!ValidServerAddress(serverAddress) || serverPort < 1 || serverPort > 65535) return HubOperationResult.Fail("A valid public server address and port are required.");
        var players = NormalizePlayers(onlinePlayers);
        lock (_gate)
        {
            var entry = Find(hubPath);
            if (entry == null) return HubOperationResult.Fail("Create this game listing in the Hub account first, then use its hub path in world.hub.");
            if (string.IsNullOrWhiteSpace(entry.HubPasswordHash)) return HubOperationResult.Fail("Set a Hub password on the game listing before connecting the world.");
            if (!VerifyPassword(hubPassword, entry.HubPasswordHash)) return HubOperationResult.Fail("Invalid hub password.");
            // A null address keeps the stored one, while a blank address, which ValidServerAddress
            // accepts, is stored as an empty string.
            entry.ServerAddress = serverAddress?.Trim() ?? entry.ServerAddress;
            if (serverPort > 0) entry.ServerPort = serverPort;
            if (!string.IsNullOrWhiteSpace(status)) entry.Status = status.Trim();
            // When a list is supplied, the count comes from the normalized list, so ["Bob", "bob",
            // " "] gives 1 and playerCount is ignored. Without a list, a negative playerCount is
            // clamped to 0.
            entry.PlayerCount = onlinePlayers == null ? Math.Max(0, playerCount) : players.Count;
            entry.OnlinePlayers = players;
            // Unlike Heartbeat, this line always overwrites the fingerprint, so a blank or invalid
            // value clears it.
            entry.CertificateFingerprint = NormalizeFingerprint(certificateFingerprint);
            if (!string.IsNullOrWhiteSpace(worldUrl)) entry.WorldUrl = worldUrl.Trim();
            if (!string.IsNullOrWhiteSpace(systemType)) entry.SystemType = systemType.Trim();
            entry.UpdatedAtUtc = DateTime.UtcNow;
            entry.LastHeartbeatUtc = DateTime.UtcNow;
            Persist();
            return HubOperationResult.Ok(Clone(entry));
        }
    }

    /// <summary>
    /// Only fields given non-blank or positive values are changed. The player list is the
    /// exception: it is always replaced, and a null list leaves it empty.
    /// </summary>
    public HubOperationResult Heartbeat(string hubPath, string hubPassword, int playerCount, string status, string serverAddress = "", int serverPort = 0, IReadOnlyCollection<string>? onlinePlayers = null, string certificateFingerprint = "", string worldUrl = "", string systemType = "")
    {
        if (string.IsNullOrWhiteSpace(hubPath)) return HubOperationResult.Fail("A hub path is required.");
        lock (_gate)
        {
            var entry = Find(hubPath);
            if (entry == null) return HubOperationResult.Fail("Hub entry not found. Register the world first.");
            // An entry with no stored hash is rejected outright, so a world cannot heartbeat
            // before a password is set.
            if (string.IsNullOrWhiteSpace(entry.HubPasswordHash) || !VerifyPassword(hubPassword, entry.HubPasswordHash))
                return HubOperationResult.Fail("Invalid hub password.");
            var players = NormalizePlayers(onlinePlayers);
            entry.PlayerCount = onlinePlayers == null ? Math.Max(0, playerCount) : players.Count;
            entry.OnlinePlayers = players;
            if (!string.IsNullOrWhiteSpace(certificateFingerprint))
                entry.CertificateFingerprint = NormalizeFingerprint(certificateFingerprint);
            if (!string.IsNullOrWhiteSpace(worldUrl)) entry.WorldUrl = worldUrl.Trim();
            if (!string.IsNullOrWhiteSpace(systemType)) entry.SystemType = systemType.Trim();
            if (!string.IsNullOrWhiteSpace(status)) entry.Status = status.Trim();
            if (!string.IsNullOrWhiteSpace(serverAddress)) entry.ServerAddress = serverAddress.Trim();
            if (serverPort > 0) entry.ServerPort = serverPort;
            entry.LastHeartbeatUtc = DateTime.UtcNow;
            entry.UpdatedAtUtc = DateTime.UtcNow;
            Persist();
            return HubOperationResult.Ok(Clone(entry));
        }
    }

    /// <summary>
    /// When the entry has no stored hash, any password is accepted. Otherwise the password must
    /// verify. The result is a PublicClone, so the password hash is not returned.
    /// </summary>
    public HubOperationResult MarkOffline(string hubPath, string hubPassword)
    {
        if (string.IsNullOrWhiteSpace(hubPath)) return HubOperationResult.Fail("A hub path is required.");
        lock (_gate)
        {
            var entry = Find(hubPath);
            if (entry == null) return HubOperationResult.Fail("Hub entry not found.");
        if (!string.IsNullOrWhiteSpace(entry.HubPasswordHash) && !VerifyPassword(hubPassword, entry.HubPasswordHash))
                return HubOperationResult.Fail("Invalid hub password.");
            entry.PlayerCount = 0;
            entry.OnlinePlayers ??= new();
            entry.OnlinePlayers.Clear();
            // Resets LastHeartbeatUtc to DateTime's default value (MinValue), so no heartbeat time
            // is recorded.
            entry.LastHeartbeatUtc = default;
            entry.UpdatedAtUtc = DateTime.UtcNow;
            Persist();
            return HubOperationResult.Ok(PublicClone(entry));
        }
    }

    /// <summary>
    /// A blank password yields "", which the other methods treat as "no password set".
    /// </summary>
    private static string HashPassword(string password)
    {
        if (string.IsNullOrWhiteSpace(password)) return "";
        return PasswordHasher.HashPassword(password, null);
    }

    private static bool VerifyPassword(string password, string hash)
    {
        // With no stored hash, only a blank password verifies. RegisterWorld and Heartbeat reject
        // an empty hash before calling this, and MarkOffline skips the call.
        if (string.IsNullOrWhiteSpace(hash)) return string.IsNullOrWhiteSpace(password);
        return PasswordHasher.VerifyPassword(password ?? "", hash);
    }

    /// <summary>
    /// A hidden entry returns null, exactly like a missing one, so callers cannot tell the two
    /// apart.
    /// </summary>
    public HubEntry? FindVisible(string hubPath)
    {
        lock (_gate)
        {
            var entry = Find(hubPath);
            return entry == null || entry.Hidden ? null : PublicClone(entry);
        }
    }

    /// <summary>
    /// Visible entries go through PublicClone. Hidden ones go only to the owner or a helper, as a
    /// full Clone that keeps the password hash and the helper list.
    /// </summary>
    public HubEntry? FindForPreview(string hubPath, int? viewerUserId)
    {
        lock (_gate)
        {
            var entry = Find(hubPath);
            if (entry == null) return null;
            if (!entry.Hidden) return PublicClone(entry);
            return viewerUserId is int userId && CanEdit(entry, userId) ? Clone(entry) : null;
        }
    }

    public IReadOnlyList<HubEntry> ListVisible()
    {
        // Only entries that are not hidden, sorted by title ignoring case, each passed through
        // PublicClone.
        lock (_gate) return _entries.Where(entry => !entry.Hidden).OrderBy(entry => entry.Title, StringComparer.OrdinalIgnoreCase).Select(PublicClone).ToArray();
    }

    public IReadOnlyList<HubEntry> ListVisibleOwnedBy(int ownerUserId)
    {
        lock (_gate) return _entries.Where(entry => entry.OwnerUserId == ownerUserId && !entry.Hidden).OrderBy(entry => entry.Title, StringComparer.OrdinalIgnoreCase).Select(PublicClone).ToArray();
    }

    /// <summary>
    /// An invalid token yields an empty list rather than a failure. The result includes hidden
    /// entries.
    /// </summary>
    public IReadOnlyList<HubEntry> ListOwned(string? sessionToken)
    {
        var ownerId = _authentication.GetAuthenticatedUserId(sessionToken);
        if (ownerId == null) return Array.Empty<HubEntry>();
        lock (_gate) return _entries.Where(entry => entry.OwnerUserId == ownerId.Value).OrderBy(entry => entry.Title, StringComparer.OrdinalIgnoreCase).Select(Clone).ToArray();
    }

    public IReadOnlyList<HubEntry> ListAccessible(string? sessionToken)
    {
        var userId = _authentication.GetAuthenticatedUserId(sessionToken);
        if (userId == null) return Array.Empty<HubEntry>();
        // Includes entries the user owns and entries where the user is a listed helper.
        lock (_gate) return _entries.Where(entry => entry.OwnerUserId == userId.Value || (entry.HelperUserIds?.Contains(userId.Value) ?? false)).OrderBy(entry => entry.Title, StringComparer.OrdinalIgnoreCase).Select(Clone).ToArray();
    }

    public bool IsOwner(string? sessionToken, string hubPath)
    {
        var userId = _authentication.GetAuthenticatedUserId(sessionToken);
        if (userId == null) return false;
        // A missing entry compares null to the id, so the result is false.
        lock (_gate) return Find(hubPath)?.OwnerUserId == userId.Value;
    }

    private static bool CanEdit(HubEntry entry, int userId) => entry.OwnerUserId == userId || (entry.HelperUserIds?.Contains(userId) ?? false);

    /// <summary>
    /// Splits on '.', '/' and '\\', drops empty segments and slugs each part. "Alice/My-Game."
    /// becomes "alice.mygame", but "a.!!.b" becomes "a..b", because a segment that slugs to nothing
    /// still joins.
    /// </summary>
    public static string CanonicalPath(string? hubPath)
        => string.Join('.', (hubPath ?? "").Split(new[] { '.', '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).Select(Slug));

    private HubEntry? Find(string path)
    {
        var canonical = CanonicalPath(path);
        // An input with no usable characters, such as "///", never matches an entry.
        if (canonical.Length == 0) return null;
        return _entries.FirstOrDefault(entry => CanonicalPath(entry.HubPath) == canonical);
    }

    /// <summary>
    /// Writes a temporary file, then moves it over the target with overwrite, so the file on disk
    /// is replaced in one step. Every caller holds _gate, so two saves never share the temporary
    /// file.
    /// </summary>
    private void Persist()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_storagePath)!);
        var temporaryPath = _storagePath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(_entries, JsonOptions));
        File.Move(temporaryPath, _storagePath, overwrite: true);
    }

    private static List<HubEntry> Load(string path)
    {
        if (!File.Exists(path)) return new();
        return JsonSerializer.Deserialize<List<HubEntry>>(File.ReadAllText(path)) ?? new();
    }

    /// <summary>An optional world address: empty, or a host name / IP address.</summary>
    private static bool ValidServerAddress(string? address)
        => string.IsNullOrWhiteSpace(address) || Uri.CheckHostName(address.Trim()) != UriHostNameType.Unknown;

    /// <summary>A SHA-256 certificate fingerprint as 64 upper-case hex digits (separators dropped), or "" if it is not one.</summary>
    internal static string NormalizeFingerprint(string? fingerprint)
    {
        // Removes whitespace, colons and hyphens, then upper-cases the result. Lower-case input is
        // therefore accepted before the 64-digit test.
        var hex = Regex.Replace(fingerprint ?? "", @"[\s:-]", "").ToUpperInvariant();
        return Regex.IsMatch(hex, "^[0-9A-F]{64}$") ? hex : "";
    }

    private static bool ValidOptionalUrl(string? value)
        => string.IsNullOrWhiteSpace(value) || (Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps));

    /// <summary>
    /// Trims each name, drops empty names and names over 64 characters, removes case-insensitive
    /// duplicates (keeping the first spelling), sorts, then keeps 200. The cap is applied after
    /// sorting, so the alphabetically first 200 names survive.
    /// </summary>
    private static List<string> NormalizePlayers(IEnumerable<string>? players)
    {
        if (players == null) return new();
        return players
            .Select(player => (player ?? "").Trim())
            .Where(player => player.Length > 0 && player.Length <= 64)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(player => player, StringComparer.OrdinalIgnoreCase)
            .Take(200)
            .ToList();
    }

    /// <summary>
    /// Splits on ',', ';' or '|', removes characters other than letters, digits, space, '_' and
    /// '-', keeps tags of 1 to 32 characters, de-duplicates ignoring case, and keeps 12. For
    /// example, "RPG; rpg | co-op!!" becomes "RPG, co-op".
    /// </summary>
    private static string NormalizeTags(string? tags)
        => string.Join(", ", (tags ?? "")
            .Split(new[] { ',', ';', '|' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(tag => Regex.Replace(tag, @"[^\p{L}\p{N} _-]", "").Trim())
            .Where(tag => tag.Length > 0 && tag.Length <= 32)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(12));

    /// <summary>
    /// Keeps only ASCII letters and digits, in lower case, so accented letters are dropped and
    /// "Café" becomes "caf".
    /// </summary>
    private static string Slug(string? value)
        => Regex.Replace(value ?? "", @"[^A-Za-z0-9]", "").ToLowerInvariant();

    private static HubEntry Clone(HubEntry entry)
    {
        // The JSON round-trip gives a deep copy, so callers cannot change the stored entry or its
        // lists through the result.
        var clone = JsonSerializer.Deserialize<HubEntry>(JsonSerializer.Serialize(entry))!;
        // Null lists are replaced with empty ones, so callers can use them without null checks.
        clone.HelperUserIds ??= new();
        clone.OnlinePlayers ??= new();
        return clone;
    }

    private static HubEntry PublicClone(HubEntry entry)
    {
        // Builds on Clone, then blanks the password hash and empties the helper list. Connection
        // details stay only when the entry reports itself live.
        var clone = Clone(entry);
        clone.HubPasswordHash = "";
        clone.HelperUserIds ??= new();
        clone.HelperUserIds.Clear();
        if (clone.IsLive) return clone;

        // A retained last-known address must not be exposed as though it were
        // reachable. Keep the rest of the catalogue entry, but remove the
        // stale connection target until this world heartbeats again.
        clone.ServerAddress = "";
        clone.ServerPort = 0;
        clone.PlayerCount = 0;
        clone.OnlinePlayers.Clear();
        return clone;
    }
}

/// <summary>
/// Ok always carries an entry and no error, and Fail always carries an error and no entry.
/// </summary>
public sealed record HubOperationResult(bool Success, HubEntry? Entry, string? Error)
{
    public static HubOperationResult Ok(HubEntry entry) => new(true, entry, null);
    public static HubOperationResult Fail(string error) => new(false, null, error);
}
