/*
 * Holds the outcome of an authentication attempt in settable properties. Only Success is required
 * by the constructor and the rest default to null. ToString shows the username or the error, never
 * the token.
 */
namespace codelanguage;

public class AuthenticationResponse
{
    public bool Success { get; set; }
    public string SessionToken { get; set; }
    public int? UserId { get; set; }
    public string Username { get; set; }
    public string ErrorMessage { get; set; }

    public AuthenticationResponse(bool success, string sessionToken = null, int? userId = null, string username = null, string errorMessage = null)
    {
        Success = success;
        SessionToken = sessionToken;
        UserId = userId;
        Username = username;
        ErrorMessage = errorMessage;
    }

    public override string ToString()
        => Success
            ? $"AuthResponse(Success=true, User={Username})"
            : $"AuthResponse(Success=false, Error={ErrorMessage})";
}
