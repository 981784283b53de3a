/*
 * Keeps user accounts in two in-memory maps, one keyed by username without regard to case and one
 * keyed by ID, and can load them from and save them to an optional JSON file. Registration and
 * login share a per-source limit on attempts and a small global pool of password-hashing slots,
 * and a successful login gets its session token from a SessionManager. One owner account is
 * recreated or restored at startup; admin edits follow rank rules and end the edited user's
 * sessions. Most methods that read or change accounts hold _userLock, and the attempt counters
 * have their own lock.
 */
namespace codelanguage;

public class AuthenticationManager
{
    public const string OwnerUsername = "Milavio";

    private SessionManager _sessionManager;
    private readonly string _usersStoragePath;
    /// <summary>
    /// Lookup ignores case, so "Bob" and "bob" are one key; _usersById must always hold the same
    /// User objects.
    /// </summary>
    private readonly Dictionary<string, User> _usersByUsername = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, User> _usersById = new();
    /// <summary>
    /// Next ID to hand out; after loading it is one past the highest stored ID.
    /// </summary>
    private int _nextUserId = 1;
    private object _userLock = new();
    private const int MaxPasswordAttemptsPerWindow = 12;
    /// <summary>
    /// Allows at most four password hashes or checks at once across all instances; callers use
    /// Wait(0) and are refused instead of queued.
    /// </summary>
    private static readonly SemaphoreSlim PasswordHashSlots = new(4, 4);
    private static readonly TimeSpan AttemptWindow = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Timestamps of recent attempts, oldest first, per source key; capped at 4096 sources.
    /// </summary>
    private readonly Dictionary<string, Queue<DateTime>> _attemptsBySource = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _attemptsLock = new();

    public AuthenticationManager(
        SessionManager? sessionManager = null,
        string? usersStoragePath = null,
        string? ownerBootstrapPassword = null)
    {
        // Without a path, accounts live only in memory and PersistUsers does nothing.
        _usersStoragePath = string.IsNullOrWhiteSpace(usersStoragePath) ? null : Path.GetFullPath(usersStoragePath);
        var directory = _usersStoragePath is null ? null : Path.GetDirectoryName(_usersStoragePath);
        // A default SessionManager keeps sessions.json in the same folder as the users file, or
        // gets null when there is none.
        _sessionManager = sessionManager ??
            new SessionManager(string.IsNullOrWhiteSpace(directory) ? null : Path.Combine(directory, "sessions.json"));

        if (_usersStoragePath is not null && File.Exists(_usersStoragePath))
        {
            var users = System.Text.Json.JsonSerializer.Deserialize<List<User>>(File.ReadAllText(_usersStoragePath)) ?? [];
            foreach (var user in users)
            {
                // A record without a username, a positive ID or a password hash stops the load
                // with an exception instead of being skipped.
                if (string.IsNullOrWhiteSpace(user.Username) || user.UserId <= 0 || string.IsNullOrWhiteSpace(user.PasswordHash))
                    throw new InvalidDataException("The Craft++ account store contains an invalid user record.");
                if (!_usersByUsername.TryAdd(user.Username, user) || !_usersById.TryAdd(user.UserId, user))
                    throw new InvalidDataException("The Craft++ account store contains duplicate users or IDs.");
                // Stored IDs 1, 2 and 7 leave _nextUserId at 8, so gaps are never filled.
                _nextUserId = Math.Max(_nextUserId, user.UserId + 1);
            }
        }

        // Runs after loading, so an owner already on disk is found and kept.
        EnsureOwnerAccount(ownerBootstrapPassword);
    }

    /// <summary>
    /// Creates a missing protected owner without changing its password on restart.
    /// </summary>
    private void EnsureOwnerAccount(string? configuredBootstrapPassword)
    {
        if (_usersByUsername.TryGetValue(OwnerUsername, out var owner))
        {
            // An owner record found demoted or disabled on disk is restored and saved again; its
            // password is left alone.
            if (owner.Role != AccountRole.Owner || !owner.IsActive)
            {
                owner.Role = AccountRole.Owner;
                owner.IsActive = true;
                PersistUsers();
            }
            return;
        }

        // The constructor argument wins, then the environment variable, then an empty string.
        var bootstrapPassword = configuredBootstrapPassword ??
            System.Environment.GetEnvironmentVariable("CRAFTPLUSPLUS_OWNER_BOOTSTRAP_PASSWORD") ?? "";
        // The owner is created only from a bootstrap password of at least 12 characters, the value
        // of MaxPasswordAttemptsPerWindow; otherwise the server runs with no owner until one is
        // given.
        if (bootstrapPassword.Length < MaxPasswordAttemptsPerWindow)
            return; // Operator has not supplied a first-run owner secret.

        var account = new User(_nextUserId++, OwnerUsername, PasswordHasher.HashPassword(bootstrapPassword))
        {
            Role = AccountRole.Owner
        };
        _usersByUsername[account.Username] = account;
        _usersById[account.UserId] = account;
        PersistUsers();
    }

    public AuthenticationResponse Register(
        string username,
        string password,
        string? email = null,
        string? attemptSource = null)
    {
        // A null username becomes empty, so the checks below reject it.
        username = username?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(username) || username.Length < 3)
            return new AuthenticationResponse(false, null, null, null, "Username must be at least 3 characters");

        // The owner name is refused whatever its case, so no member can claim it.
        if (username.Length > 100 || string.Equals(username, OwnerUsername, StringComparison.OrdinalIgnoreCase))
            return new AuthenticationResponse(false, null, null, null, "That username is reserved for the Craft++ owner account");

        if (string.IsNullOrWhiteSpace(password) || password.Length < 6)
            return new AuthenticationResponse(false, null, null, null, "Password must be at least 6 characters");

        // The attempt is counted before the hashing slot is tried, so a refusal for lack of a slot
        // still uses up one of the source's 12 attempts.
        if (!TryRecordPasswordAttempt(attemptSource) || !PasswordHashSlots.Wait(0))
            return new AuthenticationResponse(false, null, null, null, "Too many authentication attempts. Try again shortly.");

        string passwordHash;
        // Hashing runs outside _userLock so slow hashes do not block other account work; the slot
        // is returned even if hashing throws.
        try { passwordHash = PasswordHasher.HashPassword(password); }
        finally { PasswordHashSlots.Release(); }

        lock (_userLock)
        {
            // The name is checked again under the lock, because two registrations for the same
            // name may both have hashed by now.
            if (_usersByUsername.ContainsKey(username))
                return new AuthenticationResponse(false, null, null, null, "Username already exists");

            int userId = _nextUserId++;
            User user = new User(userId, username, passwordHash)
            {
                Email = email
            };

            _usersByUsername[username] = user;
            _usersById[userId] = user;
            PersistUsers();

            // Registration gives no session; the caller must log in afterwards.
            return new AuthenticationResponse(true, null, userId, username, null);
        }
    }

    public AuthenticationResponse Login(string username, string password, string? attemptSource = null)
    {
        // Every attempt counts, including wrong passwords and unknown names.
        if (!TryRecordPasswordAttempt(attemptSource))
            return new AuthenticationResponse(false, null, null, null, "Too many authentication attempts. Try again shortly.");

        User? userSnapshot;
        lock (_userLock)
        {
            // An unknown name and a wrong password give the same message.
            if (!_usersByUsername.TryGetValue(username ?? string.Empty, out userSnapshot))
                return new AuthenticationResponse(false, null, null, null, "Invalid username or password");
            if (!userSnapshot.IsActive)
                return new AuthenticationResponse(false, null, null, null, "User account is disabled");
        }

        if (!PasswordHashSlots.Wait(0))
            return new AuthenticationResponse(false, null, null, null, "Too many authentication attempts. Try again shortly.");

        // The hash is read outside the lock and checked with no lock held, so other account calls
        // can run during it.
        var expectedPasswordHash = userSnapshot.PasswordHash;
        string? replacementHash = null;
        try
        {
            if (!PasswordHasher.VerifyPassword(password, expectedPasswordHash))
                return new AuthenticationResponse(false, null, null, null, "Invalid username or password");
            // If the stored hash asks for a rehash, a new hash is made from the now-checked
            // password and stored under the lock below.
            if (PasswordHasher.NeedsRehash(expectedPasswordHash))
                replacementHash = PasswordHasher.HashPassword(password);
        }
        finally { PasswordHashSlots.Release(); }

        lock (_userLock)
        {
            // Checks that the account was not renamed, replaced or disabled while the password was
            // checked; any change fails the login.
            if (!_usersByUsername.TryGetValue(userSnapshot.Username, out var user) || !ReferenceEquals(user, userSnapshot) ||
                !user.IsActive)
                return new AuthenticationResponse(false, null, null, null, "Invalid username or password");
            if (replacementHash is not null) user.PasswordHash = replacementHash;

            user.LastLoginAt = DateTime.UtcNow;
            PersistUsers();

            // The response holds the username as the caller typed it, which can differ in case
            // from the stored name.
            var result = new AuthenticationResponse(true, _sessionManager.CreateSession(user.UserId), user.UserId, username, null);
            // After success the source's counter is emptied, so a user who mistyped a few times
            // starts again at zero.
            ClearPasswordAttempts(attemptSource);

            return result;
        }
    }

    private bool TryRecordPasswordAttempt(string? source)
    {
        // Calls without a source are never limited.
        if (string.IsNullOrWhiteSpace(source)) return true;
        var key = source.Trim();
        lock (_attemptsLock)
        {
            // When 4096 sources are tracked, a new source first prunes expired entries and is
            // refused if the map is still full; known sources go on.
            if (!_attemptsBySource.ContainsKey(key) && _attemptsBySource.Count >= 4096)
            {
                PruneExpiredPasswordAttempts();
                if (_attemptsBySource.Count >= 4096) return false;
            }
            if (!_attemptsBySource.TryGetValue(key, out var attempts))
                _attemptsBySource[key] = attempts = new Queue<DateTime>();
            var cutoff = DateTime.UtcNow - AttemptWindow;
            while (attempts.Count > 0 && attempts.Peek() <= cutoff) attempts.Dequeue();
            // With 12 attempts in the last minute the 13th is refused and not recorded, so it ends
            // when the oldest one expires.
            if (attempts.Count >= MaxPasswordAttemptsPerWindow) return false;
            attempts.Enqueue(DateTime.UtcNow);
            return true;
        }
    }

    private void ClearPasswordAttempts(string? source)
    {
        if (string.IsNullOrWhiteSpace(source)) return;
        lock (_attemptsLock)
        {
            // The key stays with an empty queue until a later prune removes it.
            if (_attemptsBySource.TryGetValue(source.Trim(), out var attempts)) attempts.Clear();
        }
    }

    /// <summary>
    /// Must be called holding _attemptsLock; it drops expired timestamps and removes sources left
    /// with none.
    /// </summary>
    private void PruneExpiredPasswordAttempts()
    {
        var cutoff = DateTime.UtcNow - AttemptWindow;
        // Keys are copied first because entries are removed while looping.
        foreach (var key in _attemptsBySource.Keys.ToArray())
        {
            var attempts = _attemptsBySource[key];
            while (attempts.Count > 0 && attempts.Peek() <= cutoff) attempts.Dequeue();
            if (attempts.Count == 0) _attemptsBySource.Remove(key);
        }
    }

    public bool ValidateSession(string token)
    {
        return _sessionManager.ValidateSession(token);
    }

    public User? GetUser(int userId)
    {
        lock (_userLock)
        {
            return _usersById.TryGetValue(userId, out var user) ? user : null;
        }
    }

    public User? GetUserByUsername(string username)
    {
        lock (_userLock)
        {
            return _usersByUsername.TryGetValue(username, out var user) ? user : null;
        }
    }

    /// <summary>
    /// Any active account whose role compares at or above Admin counts, as in the admin checks
    /// below.
    /// </summary>
    public bool IsAdmin(int userId)
    {
        lock (_userLock)
            return _usersById.TryGetValue(userId, out var user) && user.IsActive && user.Role >= AccountRole.Admin;
    }

    public IReadOnlyList<AdminUserRecord> ListUsersForAdmin(string? sessionToken)
    {
        // The session is resolved before _userLock is taken; the actor's role and active state are
        // then read again under the lock.
        var actorId = GetAuthenticatedUserId(sessionToken);
        lock (_userLock)
        {
            if (actorId is null || !_usersById.TryGetValue(actorId.Value, out var actor) || !actor.IsActive || actor.Role < AccountRole.Admin)
                return Array.Empty<AdminUserRecord>();
            return _usersById.Values.OrderBy(user => user.UserId)
                .Select(user => new AdminUserRecord(user.UserId, user.Username, user.Email ?? "", user.IsActive, user.Role,
                    user.CreatedAt, user.LastLoginAt)).ToArray();
        }
    }

    public AdminAccountUpdateResult UpdateUserByAdmin(string? sessionToken, int targetUserId, string username, string? email,
        bool isActive, AccountRole role, string? newPassword)
    {
        var actorId = GetAuthenticatedUserId(sessionToken);
        lock (_userLock)
        {
            // Rules are checked in order and the first failure is returned; nothing changes until
            // every check passes.
            if (actorId is null || !_usersById.TryGetValue(actorId.Value, out var actor) || !actor.IsActive || actor.Role < AccountRole.Admin)
                return AdminAccountUpdateResult.Fail("Owner or administrator access is required.");
            if (!_usersById.TryGetValue(targetUserId, out var target)) return AdminAccountUpdateResult.Fail("Account not found.");
            if (target.Role == AccountRole.Owner && actor.Role != AccountRole.Owner)
                return AdminAccountUpdateResult.Fail("Only the owner can manage an owner account.");
            // An administrator may only edit members and must leave the role as Member.
            if (actor.Role == AccountRole.Admin && (target.Role >= AccountRole.Admin || role != AccountRole.Member))
                return AdminAccountUpdateResult.Fail("Administrators can manage member accounts only.");

            username = username?.Trim() ?? "";
            email = email?.Trim() ?? "";
            if (username.Length is < 3 or > 100 || email.Length > 254)
                return AdminAccountUpdateResult.Fail("Username or email length is invalid.");
            // Keeping the target's own name, even in another case, is allowed; a non-owner can
            // never take the owner name in any case.
            if ((_usersByUsername.TryGetValue(username, out var existing) && existing.UserId != targetUserId) ||
                (target.Role != AccountRole.Owner && string.Equals(username, OwnerUsername, StringComparison.OrdinalIgnoreCase)))
                return AdminAccountUpdateResult.Fail("That username is already in use.");
            // For the owner the name must match exactly, case included, and the account must stay
            // active and Owner.
            if (target.Role == AccountRole.Owner && (!string.Equals(username, OwnerUsername, StringComparison.Ordinal) || !isActive ||
                role != AccountRole.Owner))
                return AdminAccountUpdateResult.Fail("The Milavio owner account cannot be renamed, disabled, or demoted.");
            if (role == AccountRole.Owner && target.Role != AccountRole.Owner)
                return AdminAccountUpdateResult.Fail("The protected owner tier cannot be assigned to another account.");
            // An empty or null password leaves the current hash alone; a new one needs 8 to 1024
            // characters.
            if (!string.IsNullOrEmpty(newPassword) && (newPassword.Length < 8 || newPassword.Length > 1024))
                return AdminAccountUpdateResult.Fail("A replacement password must contain 8 to 1024 characters.");
            if (!string.Equals(target.Username, username, StringComparison.Ordinal))
            {
                // The old key is removed before the new one is added, so a change of case alone
                // also re-keys the entry.
                _usersByUsername.Remove(target.Username);
                target.Username = username;
                _usersByUsername[target.Username] = target;
            }
            target.Email = email; target.IsActive = isActive; target.Role = role;
            if (!string.IsNullOrEmpty(newPassword)) target.PasswordHash = PasswordHasher.HashPassword(newPassword);
            PersistUsers();
            // Every successful edit ends the target's sessions, including when admins edit
            // themselves.
            _sessionManager.InvalidateUserSessions(target.UserId);
            return AdminAccountUpdateResult.Ok();
        }
    }

    public bool DisableUser(int userId)
    {
        lock (_userLock)
        {
            if (_usersById.TryGetValue(userId, out var user))
            {
                user.IsActive = false;
                PersistUsers();
                // Disabling also ends open sessions; login already refuses inactive accounts.
                _sessionManager.InvalidateUserSessions(userId);
                return true;
            }
        }

        return false;
    }

    public bool EnableUser(int userId)
    {
        lock (_userLock)
        {
            if (_usersById.TryGetValue(userId, out var user))
            {
                // Enabling restores no sessions, so the user must log in again.
                user.IsActive = true;
                PersistUsers();
                return true;
            }
        }

        return false;
    }

    public bool Logout(string sessionToken)
    {
        return _sessionManager.InvalidateSession(sessionToken);
    }

    public int GetUserCount()
    {
        lock (_userLock)
        {
            return _usersById.Count;
        }
    }

    public SessionManager GetSessionManager()
    {
        return _sessionManager;
    }

    public int? GetAuthenticatedUserId(string? sessionToken)
    {
        return _sessionManager.GetUserIdFromValidSession(sessionToken);
    }

    private void PersistUsers()
    {
        if (_usersStoragePath is null) return;
        // Creates the parent folder if it is missing.
        Directory.CreateDirectory(Path.GetDirectoryName(_usersStoragePath)!);
        var temporary = _usersStoragePath + ".tmp";
        // Writes to a .tmp file and then moves it over the real file, so a failed write leaves the
        // old store in place.
        File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(_usersById.Values.OrderBy(user => user.UserId)));
        File.Move(temporary, _usersStoragePath, overwrite: true);
    }

    public NetworkMessage CreateLoginResponseMessage(AuthenticationResponse authResponse)
    {
        // Null fields become "" or 0 so every key is always present in the message.
        return new NetworkMessage(MessageType.LoginResponse, 0)
        {
            Data = new Dictionary<string, object>
            {
                { "success", authResponse.Success },
                { "sessionToken", authResponse.SessionToken ?? "" },
                { "userId", authResponse.UserId.GetValueOrDefault() },
                { "username", authResponse.Username ?? "" },
                { "errorMessage", authResponse.ErrorMessage ?? "" }
            }
        };
    }

    public NetworkMessage CreateLogoutResponseMessage(bool success)
    {
        return new NetworkMessage(MessageType.LogoutResponse, 0)
        {
            Data = new Dictionary<string, object>
            {
                { "success", success },
                { "reason", success ? "logout" : "error" }
            }
        };
    }
}

/// <summary>
/// Account fields sent to admin screens, without the password hash; a missing email is sent as an
/// empty string.
/// </summary>
public sealed record AdminUserRecord(int UserId, string Username, string Email, bool IsActive, AccountRole Role,
    DateTime CreatedAt, DateTime LastLoginAt);
/// <summary>
/// Result of an admin edit; Error is set only when Success is false.
/// </summary>
public sealed record AdminAccountUpdateResult(bool Success, string? Error)
{
    public static AdminAccountUpdateResult Ok() => new(true, null);
    public static AdminAccountUpdateResult Fail(string error) => new(false, error);
}
