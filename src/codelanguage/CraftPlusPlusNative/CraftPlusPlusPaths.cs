/*
 * Resolves the hub data folder, preferring an explicit directory, then CRAFTPLUSPLUS_HUB_DATA,
 * then a per-user local application data folder, and builds the account store path and
 * authentication manager from it.
 */
namespace codelanguage;

public static class CraftPlusPlusPaths
{
    public static string HubDataDirectory(string? overrideDirectory = null)
    {
        // Only null falls through ??, so a blank override skips the environment variable and goes
        // to the default folder.
        var directory = overrideDirectory
                        ?? System.Environment.GetEnvironmentVariable("CRAFTPLUSPLUS_HUB_DATA")
                        ?? "";
        return Path.GetFullPath(!string.IsNullOrWhiteSpace(directory)
            ? directory
            : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "CraftPlusPlus", "Hub"));
    }

    public static string AccountStorePath(string? overrideDirectory = null) =>
        Path.Combine(HubDataDirectory(overrideDirectory), "accounts.json");

    public static AuthenticationManager CreateHubAuthenticationManager(string? overrideDirectory = null)
    {
        var directory = HubDataDirectory(overrideDirectory);
        // Unlike AccountStorePath, this creates the folder first.
        Directory.CreateDirectory(directory);
        return new AuthenticationManager(null, Path.Combine(directory, "accounts.json"), null);
    }
}
