/*
 * Tracks one client's login: SetAuthenticated stores the identity, token and a UTC timestamp,
 * ClearAuthentication resets them, and IsSessionValid combines the flag with time elapsed since
 * that timestamp.
 */
namespace codelanguage;

public class ClientAuthenticationState
{
    public int? UserId { get; set; }
    public string? Username { get; set; }
    public string? SessionToken { get; set; }
    public bool IsAuthenticated { get; set; }
    public DateTime AuthenticatedAt { get; set; }

    public ClientAuthenticationState()
    {
        IsAuthenticated = false;
    }

    public void SetAuthenticated(int userId, string username, string sessionToken)
    {
        UserId = userId;
        Username = username;
        SessionToken = sessionToken;
        IsAuthenticated = true;
        AuthenticatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// AuthenticatedAt keeps its old value, which is harmless because IsSessionValid checks
    /// IsAuthenticated first.
    /// </summary>
    public void ClearAuthentication()
    {
        UserId = null;
        Username = null;
        SessionToken = null;
        IsAuthenticated = false;
    }

    /// <summary>
    /// The default of 1440 minutes is one day, and the strict less-than makes a session exactly
    /// 1440 minutes old invalid.
    /// </summary>
    public bool IsSessionValid(int timeoutMinutes = 1440)
    {
        if (!IsAuthenticated) return false;
        return (DateTime.UtcNow - AuthenticatedAt).TotalMinutes < timeoutMinutes;
    }

    public override string ToString()
    {
        return IsAuthenticated
            ? $"ClientAuthState(User={Username}, Authenticated={IsAuthenticated}, Valid={IsSessionValid()})"
            : "ClientAuthState(Not authenticated)";
    }
}
