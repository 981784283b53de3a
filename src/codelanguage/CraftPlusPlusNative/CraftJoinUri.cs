using System.Net;
using System.Net.Sockets;

namespace codelanguage;

public sealed record CraftJoinTarget(string Host, int Port, string CertificateFingerprint, string GameName);

public static class CraftJoinUri
{
    public static string Create(HubEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (!entry.IsLive)
        {
            throw new InvalidOperationException("An offline game does not have a join URI.");
        }
        var host = IPAddress.TryParse(entry.ServerAddress, out var address) &&
                   address.AddressFamily == AddressFamily.InterNetworkV6
            ? $"[{entry.ServerAddress}]"
            : entry.ServerAddress;
        var parameters = new List<string>
        {
            "tls=1",
            "game=" + Uri.EscapeDataString(entry.HubPath)
        };
        // The pin parameter is left out for a null or whitespace fingerprint.
        if (!string.IsNullOrWhiteSpace(entry.CertificateFingerprint))
        {
            parameters.Add("pin=" + Uri.EscapeDataString(entry.CertificateFingerprint));
        }
        return $"craft://{host}:{entry.ServerPort}/?{string.Join("&", parameters)}";
    }

    /// <summary>Reads a link made by <see cref="Create"/>: craft://host:port/?tls=1&amp;game=…[&amp;pin=…].</summary>
    public static bool TryParse(string uri, out CraftJoinTarget? target, out string error)
    {
        target = null;
        // The scheme matches regardless of case, and the port must be positive.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed) ||
            !parsed.Scheme.Equals("craft", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrEmpty(parsed.Host) || parsed.Port <= 0)
        {
            error = "The join link is not of the form craft://host:port/?tls=1&game=…";
            return false;
        }
        var query = ParseQuery(parsed.Query);
        if (!query.TryGetValue("tls", out var tls) || tls != "1")
        {
            error = "The join link does not ask for an encrypted (tls=1) connection.";
            return false;
        }
        if (!query.TryGetValue("game", out var game) || string.IsNullOrWhiteSpace(game))
        {
            error = "The join link does not name a game.";
            return false;
        }
        // Brackets are stripped so an IPv6 host comes back bare; CertificateFingerprint is null
        // when the link had no pin.
        target = new CraftJoinTarget(parsed.Host.Trim('[', ']'), parsed.Port, query.GetValueOrDefault("pin"), game);
        error = "";
        return true;
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = part.IndexOf('=');
            // A part without '=' becomes a key with an empty value; keys match case-insensitively
            // and a repeated key keeps its last value.
            var key = Uri.UnescapeDataString(separator < 0 ? part : part[..separator]);
            var value = Uri.UnescapeDataString(separator < 0 ? "" : part[(separator + 1)..]);
            // Lengths are checked after unescaping, and oversized pairs are dropped silently.
            if (key.Length <= 64 && value.Length <= 512)
            {
                result[key] = value;
            }
        }
        return result;
    }
}
