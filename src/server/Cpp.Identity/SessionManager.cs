using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace codelanguage;

/// <summary>
/// Manages user sessions and validation with optional disk persistence so restarts
/// don't invalidate every logged-in user.
/// </summary>
public class SessionManager
{
    private sealed class SessionRecord
    {
        public string Token { get; set; } = "";
        public int UserId { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime LastActivityUtc { get; set; }
    }

    private readonly string _storagePath;
    private Dictionary<string, (int UserId, DateTime CreatedAt, DateTime LastActivity)> _sessions = new();
    private object _sessionLock = new object();
    private readonly object _persistLock = new object();
    private TimeSpan _sessionTimeout = TimeSpan.FromHours(24);
    private DateTime _lastPersistUtc = DateTime.MinValue;

    public SessionManager(string storagePath = null)
    {
        _storagePath = string.IsNullOrWhiteSpace(storagePath)
            ? null
            : Path.GetFullPath(storagePath);
        LoadSessions();
    }

    /// <summary>
    /// Generates a new session token
    /// </summary>
    public string GenerateSessionToken()
    {
        return Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    }

    /// <summary>
    /// Creates a new session for a user and returns the session token
    /// </summary>
    public string CreateSession(int userId)
    {
        var token = GenerateSessionToken();
        lock (_sessionLock)
        {
            _sessions[token] = (userId, DateTime.UtcNow, DateTime.UtcNow);
        }
        PersistSessions();
        return token;
    }

    /// <summary>
    /// Validates a session token. Refreshes LastActivity on every call but writes
    /// to disk at most once per minute.
    /// </summary>
    public bool ValidateSession(string token)
    {
        bool valid;
        bool expired = false;
        lock (_sessionLock)
        {
            if (!_sessions.TryGetValue(token, out var session))
                return false;

            if (DateTime.UtcNow - session.LastActivity > _sessionTimeout)
            {
                _sessions.Remove(token);
                expired = true;
                valid = false;
            }
            else
            {
                _sessions[token] = (session.UserId, session.CreatedAt, DateTime.UtcNow);
                valid = true;
            }
        }
        if (expired || (valid && ShouldPersist()))
            PersistSessions();
        return valid;
    }

    /// <summary>
    /// Gets the UserId associated with a session token
    /// </summary>
    public int? GetUserIdFromSession(string token)
    {
        lock (_sessionLock)
        {
            return _sessions.TryGetValue(token, out var session) ? session.UserId : null;
        }
    }

    /// <summary>
    /// Validates the token and returns the user id under a single session-lock
    /// acquisition. Use this in request pipelines that would otherwise call
    /// ValidateSession followed by GetUserIdFromSession (each of which
    /// takes the same lock).
    /// </summary>
    public int? GetUserIdFromValidSession(string token)
    {
        int? userId;
        bool expired = false;
        lock (_sessionLock)
        {
            if (string.IsNullOrWhiteSpace(token) || !_sessions.TryGetValue(token, out var session))
                return null;
            if (DateTime.UtcNow - session.LastActivity > _sessionTimeout)
            {
                _sessions.Remove(token);
                expired = true;
                userId = null;
            }
            else
            {
                _sessions[token] = (session.UserId, session.CreatedAt, DateTime.UtcNow);
                userId = session.UserId;
            }
        }
        if (expired || (userId.HasValue && ShouldPersist()))
            PersistSessions();
        return userId;
    }

    /// <summary>
    /// Invalidates a session (logout)
    /// </summary>
    public bool InvalidateSession(string token)
    {
        bool removed;
        lock (_sessionLock)
        {
            removed = _sessions.Remove(token);
        }
        if (removed) PersistSessions();
        return removed;
    }

    /// <summary>
    /// Gets the count of active sessions
    /// </summary>
    public int GetActiveSessionCount()
    {
        lock (_sessionLock)
        {
            return _sessions.Count;
        }
    }

    /// <summary>
    /// Sets the session timeout duration
    /// </summary>
    public void SetSessionTimeout(TimeSpan timeout)
    {
        _sessionTimeout = timeout;
    }

    /// <summary>
    /// Gets all active sessions
    /// </summary>
    public List<string> GetAllSessions()
    {
        lock (_sessionLock)
        {
            return new List<string>(_sessions.Keys);
        }
    }

    /// <summary>
    /// Clears all sessions
    /// </summary>
    public void ClearAllSessions()
    {
        lock (_sessionLock)
        {
            _sessions.Clear();
        }
        PersistSessions();
    }

    /// <summary>
    /// Invalidates all sessions for a specific user
    /// </summary>
    public void InvalidateUserSessions(int userId)
    {
        lock (_sessionLock)
        {
            var keysToRemove = _sessions
                .Where(pair => pair.Value.UserId == userId)
                .Select(pair => pair.Key)
                .ToArray();

            foreach (var key in keysToRemove)
            {
                _sessions.Remove(key);
            }
        }
        PersistSessions();
    }

    private bool ShouldPersist()
    {
        lock (_persistLock)
        {
            var now = DateTime.UtcNow;
            if (now - _lastPersistUtc < TimeSpan.FromMinutes(1)) return false;
            _lastPersistUtc = now;
            return true;
        }
    }

    private void PersistSessions()
    {
        if (_storagePath == null) return;
        List<SessionRecord> snapshot;
        lock (_sessionLock)
        {
            snapshot = _sessions.Select(pair => new SessionRecord
            {
                Token = pair.Key,
                UserId = pair.Value.UserId,
                CreatedAtUtc = pair.Value.CreatedAt,
                LastActivityUtc = pair.Value.LastActivity
            }).ToList();
        }
        lock (_persistLock)
        {
            try
            {
                var dir = Path.GetDirectoryName(_storagePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var tmp = _storagePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(snapshot));
                File.Move(tmp, _storagePath, overwrite: true);
                if (!OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(_storagePath,
                        UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
            }
            catch { /* best effort */ }
        }
    }

    private void LoadSessions()
    {
        if (_storagePath == null || !File.Exists(_storagePath)) return;
        try
        {
            var json = File.ReadAllText(_storagePath);
            var snapshot = JsonSerializer.Deserialize<List<SessionRecord>>(json);
            if (snapshot == null) return;
            var now = DateTime.UtcNow;
            lock (_sessionLock)
            {
                foreach (var rec in snapshot)
                {
                    if (string.IsNullOrWhiteSpace(rec.Token) || rec.UserId <= 0) continue;
                    if (now - rec.LastActivityUtc > _sessionTimeout) continue;
                    _sessions[rec.Token] = (rec.UserId, rec.CreatedAtUtc, rec.LastActivityUtc);
                }
            }
        }
        catch { /* best effort */ }
    }
}
