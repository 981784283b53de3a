/*
 * A saved hub sign-in with the time it was saved.
 */
namespace codelanguage
{
    public sealed record CraftSavedSession(string HubUrl, string Username, string SessionToken, DateTimeOffset SavedAtUtc);
}
