using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace codelanguage;

/// <summary>
/// Loads or creates a persistent self-signed certificate for the multiplayer game server.
/// The PFX is kept in the user profile so the same certificate is reused across runs.
/// </summary>
public static class GameCertificateStore
{
    private const string Password = "craftpp";

    public static string DefaultPath =>
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CraftPlusPlus", "game-cert.pfx");

    /// <param name="path">Optional custom file path. Empty/null means default %LOCALAPPDATA%\CraftPlusPlus\game-cert.pfx.</param>
    public static X509Certificate2 LoadOrCreate(string? path = null)
    {
        var pfxPath = string.IsNullOrWhiteSpace(path) ? DefaultPath : path;

        if (File.Exists(pfxPath))
        {
            try
            {
                var loaded = new X509Certificate2(pfxPath, Password,
                    X509KeyStorageFlags.Exportable);
                if (loaded.HasPrivateKey) return loaded;
                loaded.Dispose();
            }
            catch
            {
                // Corrupt or incompatible — regenerate below.
            }
        }

        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest(
            "CN=CraftPlusPlus World",
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        try
        {
            san.AddIpAddress(IPAddress.Any);
        }
        catch
        {
            // Ignore if unsupported in this environment.
        }

        req.CertificateExtensions.Add(san.Build());

        var cert = req.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddMinutes(-5),
            DateTimeOffset.UtcNow.AddYears(5));

        try
        {
            var pfxBytes = cert.Export(X509ContentType.Pfx, Password);
            var dir = Path.GetDirectoryName(pfxPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var tmp = pfxPath + ".tmp";
            File.WriteAllBytes(tmp, pfxBytes);
            File.Move(tmp, pfxPath, overwrite: true);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(pfxPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return new X509Certificate2(pfxBytes, Password,
                X509KeyStorageFlags.Exportable);
        }
        finally
        {
            cert.Dispose();
        }
    }
}

/// <summary>
/// Client-side check of a game server's TLS certificate: a certificate whose public key matches the pinned
/// SHA-256 of its SubjectPublicKeyInfo (the fingerprint a Daemon shows and the hub lists) is accepted;
/// otherwise only a certificate without policy errors.
/// </summary>
public static class GameTransportSecurity
{
    public static bool ValidateCertificate(string host, X509Certificate? certificate, SslPolicyErrors errors, string? pinSha256Hex)
    {
        string pin = HubEntryService.NormalizeFingerprint(pinSha256Hex);
        if (certificate != null && pin.Length > 0)
        {
            using var presented = new X509Certificate2(certificate);
            if (Convert.ToHexString(SHA256.HashData(presented.PublicKey.ExportSubjectPublicKeyInfo())) == pin)
                return true;
        }

        return errors == SslPolicyErrors.None;
    }
}
