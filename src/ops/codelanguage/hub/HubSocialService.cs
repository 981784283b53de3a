/*
 * Keeps an in-memory chat log and a presence table, both guarded by one lock. Sending trims and
 * caps the text, assigns a rising id, keeps only the newest 200 messages and marks the sender
 * present. Clients can poll for messages after the last id they saw. Touch and OnlineUsers drop
 * names not seen within the two-minute window before updating or listing.
 */
using System.Collections.Generic;
using System.Linq;

namespace codelanguage;

public sealed record HubChatMessage(long Id, string Username, string Text, System.DateTimeOffset SentAtUtc);

public sealed class HubSocialService
{
    private const int MaxMessages = 200;
    private const int MaxMessageLength = 500;
    public static readonly System.TimeSpan PresenceWindow = System.TimeSpan.FromMinutes(2);

    private readonly object _gate = new();
    private readonly List<HubChatMessage> _messages = new();
    /// <summary>
    /// Keys compare case-insensitively, so "Dev" and "dev" share one entry.
    /// </summary>
    private readonly Dictionary<string, System.DateTimeOffset> _presence = new(System.StringComparer.OrdinalIgnoreCase);
    private long _nextId = 1;

    public HubChatMessage Send(string username, string text)
    {
        username = (username ?? "").Trim();
        text = (text ?? "").Trim();
        // Blank input stores nothing and consumes no id.
        if (username.Length == 0 || text.Length == 0) return null;
        if (text.Length > MaxMessageLength) text = text.Substring(0, MaxMessageLength);
        lock (_gate)
        {
            var message = new HubChatMessage(_nextId++, username, text, System.DateTimeOffset.UtcNow);
            _messages.Add(message);
            // Ids rise, so the oldest messages sit at the front: with 201 stored, only the first
            // is removed.
            if (_messages.Count > MaxMessages) _messages.RemoveRange(0, _messages.Count - MaxMessages);
            // Send does not prune stale names; only Touch and OnlineUsers do.
            _presence[username] = message.SentAtUtc;
            return message;
        }
    }

    public IReadOnlyList<HubChatMessage> Messages(long sinceId = 0)
    {
        // Returns a copied array, so callers can iterate it outside the lock.
        lock (_gate) return _messages.Where(message => message.Id > sinceId).ToArray();
    }

    public void Touch(string username, System.DateTimeOffset? now = null)
    {
        username = (username ?? "").Trim();
        if (username.Length == 0) return;
        lock (_gate)
        {
            var moment = now ?? System.DateTimeOffset.UtcNow;
            var cutoff = moment - PresenceWindow;
            // The comparison is strict, so an entry exactly at the cutoff is kept.
            foreach (var stale in _presence.Where(pair => pair.Value < cutoff).Select(pair => pair.Key).ToArray()) _presence.Remove(stale);
            _presence[username] = moment;
        }
    }

    public IReadOnlyList<string> OnlineUsers(System.DateTimeOffset? now = null)
    {
        var cutoff = (now ?? System.DateTimeOffset.UtcNow) - PresenceWindow;
        lock (_gate)
        {
            foreach (var stale in _presence.Where(pair => pair.Value < cutoff).Select(pair => pair.Key).ToArray()) _presence.Remove(stale);
            return _presence.Keys.OrderBy(name => name, System.StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }
}
