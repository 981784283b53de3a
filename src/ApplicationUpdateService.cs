/*
 * Checks a JSON release feed for a newer version, downloads and verifies the matching update
 * archive, and hands it to a separate installer process. CheckAsync tries each allowed feed
 * address through a shared client and keeps the newest parsed result. The caller then passes the
 * archive address and hash from that result to DownloadArchiveAsync, which stages an extracted
 * package on a drive with enough space. LaunchInstaller is called last, with the staged package
 * folder. Every HTTP request goes through CreateHttpClient, and every host check goes through the
 * same normalization of alias names to one official address.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace codelanguage;

/// <summary>
/// Checks the live release feed and launches the separate installer process.
/// </summary>
public sealed class ApplicationUpdateService
{
    /// <summary>
    /// Used as the fallback feed, and again by FeedCandidates as a second source when the
    /// configured feed is on another host.
    /// </summary>
    private const string DefaultFeed = "https://updates.example/updateddata/version.json";
    private const string OfficialUpdateHostName = "updates.example";
    /// <summary>
    /// Every alias is treated as the official host by NormalizeUpdateHost. This array must stay
    /// declared above DefaultFeedUri: static initializers run in textual order, and
    /// GetDefaultFeedUri reads it through IsOfficialUpdateHost.
    /// </summary>
    private static readonly string[] OfficialUpdateHostAliases =
    {
        "updates.example",
        "updates-mirror.example", "mirror.example"
    };
    /// <summary>
    /// The value that NormalizeUpdateHost maps each alias to. A host is official when its
    /// normalized form equals this value, so the literal address itself also counts as official.
    /// </summary>
    private const string OfficialUpdateAddress = "203.0.113.79";

    // SHA-256 of the update server's public key (SubjectPublicKeyInfo).

    private const string HubPublicKeySha256 = "B452C36DFE45280DE7907B8F56492842889CDE1946E35105F01D5E9B471B4CF2";
    private readonly Uri _feedUri;
    private readonly Func<Version> _installedVersionFactory;
    private readonly string _runtimeIdentifier;

    public ApplicationUpdateService(Uri? feedUri = null, Func<Version>? installedVersionFactory = null)
    {
        _feedUri = feedUri ?? DefaultFeedUri;
        // The factory is called on every check rather than cached, so tests can supply a changing
        // installed version. Without one, the assembly version is used, falling back to 0.1.0.0.
        _installedVersionFactory = installedVersionFactory ?? (() => typeof(ApplicationUpdateService).Assembly.GetName().Version ?? new Version(0, 1, 0, 0));
        _runtimeIdentifier = BuildRuntimeIdentifier();
    }

    public Uri FeedUri => _feedUri;
    public static readonly Uri DefaultFeedUri = GetDefaultFeedUri();

    private static Uri GetDefaultFeedUri()
    {
        // An override from an environment variable is accepted only if it is absolute, uses HTTPS,
        // is on an official host and has exactly the feed path. Anything else silently yields the
        // built-in feed.
        var configuredUrl = System.Environment.GetEnvironmentVariable("CRAFTPLUSPLUS_UPDATE_URL");
        if (Uri.TryCreate(configuredUrl, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && IsOfficialUpdateHost(uri.Host)
            && uri.AbsolutePath == "/updateddata/version.json")
            return uri;

        return new Uri(DefaultFeed, UriKind.Absolute);
    }

    private static string CreateUpdateStagingDirectory(long archiveBytes)
    {
        // Adds 64 MiB of headroom to a known archive size. For example, a 100 MiB archive needs
        // 164 MiB free. An unknown or zero length requires nothing, so any writable candidate
        // qualifies.
        var requiredFreeBytes = archiveBytes <= 0 ? 0L : checked(archiveBytes + 64L * 1024 * 1024);
        var firstError = TryCreateUpdateStagingDirectory(requiredFreeBytes, excludeRoot: null);
        // A non-null result from the helper is the created staging folder, not an error. Null
        // means no candidate worked, which leads to the exception.
        if (firstError is not null)
            return firstError;

        throw new IOException(
            "No writable temporary drive has enough space to download the Craft++ update. " +
            $"At least {FormatBytes(requiredFreeBytes)} free space is required.");
    }

    private static string? TryCreateUpdateStagingDirectory(long requiredFreeBytes, string? excludeRoot)
    {
        // Any writable drive with enough free space can stage the temporary update files.
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddCandidate(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            try
            {
                candidates.Add(Path.GetFullPath(path));
            }
            catch
            {
                // Ignore invalid paths; another candidate may be usable.
            }
        }

        AddCandidate(Path.GetTempPath());
        AddCandidate(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Temp"));
        // Besides the two temp folders, each ready fixed or removable drive contributes a folder
        // at its root.
        foreach (var drive in DriveInfo.GetDrives().Where(drive =>
                     drive.IsReady && drive.DriveType is DriveType.Fixed or DriveType.Removable))
            AddCandidate(Path.Combine(drive.RootDirectory.FullName, "CraftPlusPlusUpdateTemp"));

        // When a root to exclude is given, candidates on that same volume are dropped.
        var excludedVolume = excludeRoot is null ? null : Path.GetPathRoot(Path.GetFullPath(excludeRoot));
        foreach (var candidate in candidates
                     .Where(path => excludedVolume is null || !string.Equals(Path.GetPathRoot(path), excludedVolume, StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(TryGetAvailableSpace))
        {
            try
            {
                if (TryGetAvailableSpace(candidate) < requiredFreeBytes)
                    continue;

                Directory.CreateDirectory(candidate);
                // Space is checked again after the folder is created, and a candidate that now
                // falls short is skipped.
                if (TryGetAvailableSpace(candidate) < requiredFreeBytes)
                    continue;

                // A new GUID per call keeps concurrent or leftover staging folders from colliding.
                var root = Path.Combine(candidate, $"CraftPlusPlusUpdate_{Guid.NewGuid():N}");
                Directory.CreateDirectory(root);
                return root;
            }
            catch
            {
                // Try the next drive.
            }
        }

        return null;
    }

    private static long TryGetAvailableSpace(string path)
    {
        try
        {
            return GetAvailableSpace(path);
        }
        catch
        {
            return 0L;
        }
    }

    private static long GetAvailableSpace(string path)
    {
        var root = Path.GetPathRoot(Path.GetFullPath(path));
        // Free space is that of the ready drive whose root matches the path's root. A path on no
        // listed drive reports 0.
        return DriveInfo.GetDrives()
            .FirstOrDefault(candidate => candidate.IsReady && string.Equals(candidate.RootDirectory.FullName, root, StringComparison.OrdinalIgnoreCase))
            ?.AvailableFreeSpace ?? 0;
    }

    /// <summary>
    /// Divides down to gibibytes with up to two decimals. For example, 1610612736 bytes prints as
    /// "1.5 GiB".
    /// </summary>
    private static string FormatBytes(long bytes) => $"{bytes / 1024d / 1024d / 1024d:0.##} GiB";

    /// <summary>
    /// Downloads the update archive from the feed's server, checks its SHA-256 and extracts it into a staging folder.
    /// <paramref name="progress"/> hears the percentage received when the server sends the archive's length.
    /// </summary>
    public async Task<StagedUpdate> DownloadArchiveAsync(string url, string sha256, Action<double>? progress = null)
    {
        var archiveUri = new Uri(url, UriKind.Absolute);
        // The archive host is checked against the feed before any request, and checked again after
        // the response.
        if (!AreTrustedUpdateHosts(_feedUri, archiveUri))
            throw new InvalidDataException("The update archive is not hosted by the Craft++ update server.");

        using var client = CreateHttpClient(TimeSpan.FromMinutes(10));
        using var response = await client.GetAsync(archiveUri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // The response's request URI reflects any automatic redirect, so an archive redirected to
        // another host is rejected here.
        if (!AreTrustedUpdateHosts(_feedUri, response.RequestMessage?.RequestUri ?? archiveUri))
            throw new InvalidDataException("The update archive was redirected away from the Craft++ update server.");

        // The staging size comes from the Content-Length header. Without that header, no space
        // requirement is applied.
        var temporaryDirectory = CreateUpdateStagingDirectory(response.Content.Headers.ContentLength ?? 0);
        try
        {
            var archivePath = Path.Combine(temporaryDirectory, "update.zip");
            await using (var file = File.Create(archivePath))
            await using (var download = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            {
                var length = response.Content.Headers.ContentLength ?? 0;
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await download.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                    received += read;
                    // Progress is only reported when the length is known. For example, 40960 of
                    // 81920 bytes reports 50.
                    if (length > 0) progress?.Invoke(received * 100.0 / length);
                }
            }

            await using (var file = File.OpenRead(archivePath))
                if (!Convert.ToHexString(await SHA256.HashDataAsync(file).ConfigureAwait(false)).Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The downloaded update archive does not match its SHA-256 checksum.");

            var sourceDirectory = Path.Combine(temporaryDirectory, "package");
            System.IO.Compression.ZipFile.ExtractToDirectory(archivePath, sourceDirectory);
            return new StagedUpdate(temporaryDirectory, sourceDirectory);
        }
        catch
        {
            // Any failure after staging began, including a hash mismatch or a bad zip, removes the
            // whole staging folder before rethrowing.
            TryDeleteDirectory(temporaryDirectory);
            throw;
        }
    }

    /// <summary>
    /// Starts the standalone installer, which replaces package files and relaunches.
    /// </summary>
    public void LaunchInstaller(
        string installerPath,
        string sourceDirectory,
        string installDirectory,
        string exeName,
        string restartArgument)
    {
        // UseShellExecute must be true for the "runas" verb below to request elevation.
        var startInfo = new ProcessStartInfo(installerPath)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(installerPath)!
        };
        // The installer receives the package source, the install target, the full executable path,
        // this process's id, the temp path and a restart argument, all as separate arguments.
        startInfo.ArgumentList.Add("--source"); startInfo.ArgumentList.Add(sourceDirectory);
        startInfo.ArgumentList.Add("--destination"); startInfo.ArgumentList.Add(installDirectory);
        startInfo.ArgumentList.Add("--executable"); startInfo.ArgumentList.Add(Path.Combine(installDirectory, exeName));
        startInfo.ArgumentList.Add("--parent-pid");
        startInfo.ArgumentList.Add(System.Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add("--temp"); startInfo.ArgumentList.Add(Path.GetTempPath());
        startInfo.ArgumentList.Add("--restart-argument"); startInfo.ArgumentList.Add(restartArgument);
        var programFiles = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86);
        // Elevation is requested only when the install directory starts with either Program Files
        // path. Other locations run the installer without a prompt.
        if ((!string.IsNullOrWhiteSpace(programFiles) && installDirectory.StartsWith(programFiles, StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(programFilesX86) && installDirectory.StartsWith(programFilesX86, StringComparison.OrdinalIgnoreCase)))
        {
            startInfo.Verb = "runas";
        }

        // Process.Start returns null when no new process was started, which is reported as an
        // error.
        if (Process.Start(startInfo) is null)
            throw new InvalidOperationException("Windows did not start the Craft++ update installer.");
    }

    /// <summary>
    /// Best effort: blank paths, missing folders and delete failures all return without an
    /// exception.
    /// </summary>
    public static void TryDeleteDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch
        {
            // Temporary update staging is intentionally disposable.
        }
    }

    /// <summary>
    /// One lazily created client with a 5-second timeout is shared by every update check. It
    /// carries a fixed User-Agent, which the download client does not.
    /// </summary>
    private static readonly Lazy<HttpClient> Client = new(() =>
    {
        var client = CreateHttpClient(TimeSpan.FromSeconds(5));
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Craft++ Update Checker/1.0");
        return client;
    });

    public static Version InstalledVersion => typeof(ApplicationUpdateService).Assembly.GetName().Version ?? new Version(0, 1, 0, 0);

    /// <summary>
    /// Returning false makes CheckAsync report offline without sending any request.
    /// </summary>
    public Func<bool> IsNetworkAvailableProvider { get; set; } = () => true;

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (!IsNetworkAvailableProvider())
        {
            return UpdateCheckResult.Offline(CurrentInstalledVersion);
        }

        // Up to three rounds over all feed candidates. The waits between rounds grow linearly:
        // 1000 ms after the first round and 2000 ms after the second.
        var maxRetries = 3;
        var delayMs = 1000;

        for (var attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                UpdateCheckResult? newestResult = null;
                foreach (var candidate in FeedCandidates())
                {
                    try
                    {
                        // Each feed has its own five seconds: one that stalls leaves the next its full time.
                        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        cts.CancelAfter(TimeSpan.FromSeconds(5));
                        using var request = new HttpRequestMessage(HttpMethod.Get, candidate);
                        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };

                        using var response = await Client.Value.SendAsync(request, cts.Token).ConfigureAwait(false);
                        var requestSource = response.RequestMessage?.RequestUri;
                        // The final URI after redirects must still pass the allow-list, otherwise
                        // this feed is skipped.
                        if (requestSource is null || !IsAllowedUpdateUri(requestSource))
                            continue;
                        if (!response.IsSuccessStatusCode)
                            continue;

                        var body = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                        // Each feed is parsed against the current installed version and this
                        // platform's identifier.
                        var result = ParseFeed(body, CurrentInstalledVersion, _runtimeIdentifier);
                        if (result.LatestVersion is null)
                            continue;
                        // Of several feeds that answer, the one with the highest version wins,
                        // whether or not it is applicable here.
                        if (newestResult?.LatestVersion is null || result.LatestVersion > newestResult.LatestVersion)
                            newestResult = result;
                    }
                    catch
                    {
                        // Try the next configured/default feed. This keeps a stale user config
                        // or temporary DNS failure for one candidate from blocking updates.
                    }
                }

                if (newestResult is not null)
                    return newestResult;

                // A final round in which no feed yielded a version gives an unavailable result
                // rather than an exception.
                if (attempt == maxRetries)
                    return UpdateCheckResult.Unavailable(CurrentInstalledVersion, null, $"Could not retrieve an update feed after {maxRetries} attempts. Check your connection.");
            }
            catch
            {
                // Only errors escaping the per-feed handling reach here. They are retried, and
                // rethrown on the last round.
                if (attempt == maxRetries)
                {
                    throw;
                }
            }

            // Cancelling during this wait throws instead of returning a result.
            await Task.Delay(delayMs * attempt, cancellationToken);
        }

        return UpdateCheckResult.Unavailable(CurrentInstalledVersion, null, "Update check failed.");
    }

    private IEnumerable<Uri> FeedCandidates()
    {
        // The configured feed is tried first, if it passes the allow-list.
        if (IsAllowedUpdateUri(_feedUri))
            yield return _feedUri;

        // The built-in feed is added as a fallback unless the configured feed is local or already
        // on the main host name. For example, a feed on "mirror.example" yields the mirror, then
        // the default feed.
        if (!IsLoopbackUpdateHost(_feedUri.Host) && !string.Equals(_feedUri.Host, OfficialUpdateHostName, StringComparison.OrdinalIgnoreCase) &&
            Uri.TryCreate(DefaultFeed, UriKind.Absolute, out var defaultFeed) &&
            IsAllowedUpdateUri(defaultFeed))
            yield return defaultFeed;
    }

    /// <summary>
    /// Allows HTTPS to any official host, or plain HTTP to a loopback host on port 8787 under the
    /// "/updateddata/" path.
    /// </summary>
    private static bool IsAllowedUpdateUri(Uri uri)
        => uri.Scheme == Uri.UriSchemeHttps && IsOfficialUpdateHost(uri.Host)
            || uri.Scheme == Uri.UriSchemeHttp
                && uri.AbsolutePath.StartsWith("/updateddata/", StringComparison.Ordinal)
                && IsLoopbackUpdateHost(uri.Host) && uri.Port == 8787;

    private static bool SameTrustedUpdateHost(Uri candidate, Uri feed)
    {
        // When both hosts are official, any pair of aliases matches, because both normalize to the
        // same address. So an archive on a mirror is accepted for a feed on the main name.
        if (IsOfficialUpdateHost(candidate.Host) && IsOfficialUpdateHost(feed.Host))
            return string.Equals(candidate.IdnHost, feed.IdnHost, StringComparison.OrdinalIgnoreCase)
                || string.Equals(NormalizeUpdateHost(candidate.IdnHost), NormalizeUpdateHost(feed.IdnHost), StringComparison.OrdinalIgnoreCase);

        // Otherwise the feed must be local HTTP on port 8787. Its archive may then be on an
        // official host over HTTPS, or on a loopback host with the feed's scheme and port.
        return IsLoopbackUpdateHost(feed.Host)
            && feed.Scheme == Uri.UriSchemeHttp
            && feed.Port == 8787
            && (IsOfficialUpdateHost(candidate.Host)
                ? candidate.Scheme == Uri.UriSchemeHttps
                : IsLoopbackUpdateHost(candidate.Host) && candidate.Scheme == feed.Scheme && candidate.Port == feed.Port);
    }

    /// <summary>
    /// The argument order is swapped to match SameTrustedUpdateHost.
    /// </summary>
    public static bool AreTrustedUpdateHosts(Uri feed, Uri archive) => SameTrustedUpdateHost(archive, feed);

    private static bool IsOfficialUpdateHost(string host)
        => string.Equals(NormalizeUpdateHost(host), OfficialUpdateAddress, StringComparison.OrdinalIgnoreCase);

    private static bool IsLoopbackUpdateHost(string host)
        => string.Equals(host.TrimEnd('.'), "localhost", StringComparison.OrdinalIgnoreCase)
            || IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address);

    private static string NormalizeUpdateHost(string host)
    {
        // The trailing dot is dropped so that "updates.example." matches its alias entry.
        var trimmed = host.TrimEnd('.');
        return OfficialUpdateHostAliases.Contains(trimmed, StringComparer.OrdinalIgnoreCase)
            ? OfficialUpdateAddress
            : trimmed;
    }

    internal static HttpClient CreateHttpClient(TimeSpan timeout)
    {
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback =
                (request, certificate, _, errors) =>
                {
                    // Certificates that pass normal validation are accepted for any host.
                    if (errors == SslPolicyErrors.None)
                        return true;
                    // A certificate that fails validation is only considered further for official
                    // hosts.
                    if (certificate is null || !IsOfficialUpdateHost(request?.RequestUri?.Host ?? ""))
                        return false;
                    try
                    {
                        using var hubCertificate = new X509Certificate2(certificate);
                        // The hash covers the certificate's SubjectPublicKeyInfo and is compared
                        // with the pinned constant. FixedTimeEquals takes the same time wherever
                        // the bytes differ.
                        var actual = SHA256.HashData(hubCertificate.PublicKey.ExportSubjectPublicKeyInfo());
                        return CryptographicOperations.FixedTimeEquals(
                            actual,
                            Convert.FromHexString(HubPublicKeySha256));
                    }
                    catch { return false; }
                }
        };
        return new HttpClient(handler) { Timeout = timeout };
    }

    private Version CurrentInstalledVersion => _installedVersionFactory();


    /// <summary>
    /// Never throws for bad input. Empty text, a non-object root, a missing or unparsable version,
    /// or any JSON error all return an unavailable result for the installed version.
    /// </summary>
    public static UpdateCheckResult ParseFeed(
        string feedJson,
        Version installedVersion,
        string runtimeIdentifier)
    {
        if (string.IsNullOrWhiteSpace(feedJson))
        {
            return UpdateCheckResult.Unavailable(installedVersion);
        }

        try
        {
            using var doc = JsonDocument.Parse(feedJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return UpdateCheckResult.Unavailable(installedVersion);
            }

            // GetString throws for a non-string version value. The outer catch turns that into an
            // unavailable result.
            if (!root.TryGetProperty("version", out var versionElement) ||
                !TryParseVersion(versionElement.GetString(), out var latestVersion))
            {
                return UpdateCheckResult.Unavailable(installedVersion);
            }

            var title = ReadOptional(root, "title") ?? "Craft++ update available";

            // Component names compare case-insensitively, so a later duplicate name replaces an
            // earlier one. Non-object component entries are ignored.
            var components = new Dictionary<string, ComponentInfo>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("components", out var componentsEl) && componentsEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in componentsEl.EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.Object)
                    {
                        components[prop.Name] = ParseComponent(prop.Value);
                    }
                }
            }

            var downloadUrl = ReadOptional(root, "downloadUrl");
            var updateArchiveUrl = ReadOptional(root, "updateArchiveUrl");
            var updateArchiveSha256 = ReadOptional(root, "updateArchiveSha256");
            var releaseNotesUrl = ReadOptional(root, "releaseNotesUrl");
            var message = ReadOptional(root, "message") ?? "A newer Craft++ version is available.";
            var minimumSupportedVersion = ReadOptional(root, "minimumSupportedVersion");
            var platformCompatible = RuntimeIsCompatible(root, runtimeIdentifier);

            // An installed version below minimumSupportedVersion marks the release as
            // incompatible. An unparsable minimum is ignored.
            if (!string.IsNullOrWhiteSpace(minimumSupportedVersion) &&
                TryParseVersion(minimumSupportedVersion, out var minimumVersion))
            {
                platformCompatible &= installedVersion >= minimumVersion;
            }

            var available = latestVersion > installedVersion && platformCompatible;
            return new UpdateCheckResult(
                available,
                installedVersion,
                latestVersion,
                title,
                message,
                downloadUrl,
                updateArchiveUrl,
                updateArchiveSha256,
                releaseNotesUrl,
                isCompatibilityNotice: !platformCompatible && latestVersion > installedVersion, isOffline: false,
                components: components);
        }
        catch
        {
            return UpdateCheckResult.Unavailable(installedVersion);
        }
    }

    private static bool RuntimeIsCompatible(JsonElement root, string runtimeIdentifier)
    {
        // A missing or non-array "platforms" field means every runtime is compatible.
        if (!root.TryGetProperty("platforms", out var platformsElement) ||
            platformsElement.ValueKind != JsonValueKind.Array)
        {
            return true;
        }

        foreach (var platform in platformsElement.EnumerateArray())
        {
            // A non-string entry makes GetString throw, which ParseFeed's catch turns into an
            // unavailable result. Null entries are skipped.
            var value = platform.GetString();
            if (string.IsNullOrWhiteSpace(value))
                continue;

            // Matches exactly, or as a prefix followed by a dash. For example, the entry "win"
            // matches the identifier "win-x64".
            if (string.Equals(value, runtimeIdentifier, StringComparison.OrdinalIgnoreCase) ||
                runtimeIdentifier.StartsWith(value + "-", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static ComponentInfo ParseComponent(JsonElement elem)
    {
        // Missing or non-string fields fall back to a default executable name and an empty restart
        // argument.
        var exe = ReadOptional(elem, "exe") ?? "codelanguage.exe";
        var arg = ReadOptional(elem, "restartArgument") ?? "";
        return new ComponentInfo(exe, arg);
    }

    /// <summary>
    /// Yields only a bare OS name, so feed platform entries with an architecture suffix never match
    /// it.
    /// </summary>
    private static string BuildRuntimeIdentifier()
    {
        if (OperatingSystem.IsWindows())
        {
            return "win";
        }

        if (OperatingSystem.IsLinux())
        {
            return "linux";
        }

        if (OperatingSystem.IsMacOS())
        {
            return "macos";
        }

        return "unknown";
    }

    private static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // One or more leading "v" characters are removed. For example, " v1.4-beta " becomes
        // "1.4-beta".
        var cleaned = text.Trim().TrimStart('v', 'V');

        // Remove pre-release metadata like "1.1.0-alpha"
        var dashIndex = cleaned.IndexOfAny(['-', '+']);
        if (dashIndex >= 0)
        {
            cleaned = cleaned.Substring(0, dashIndex);
        }
        
        // This counts dot-separated parts, not dots. Version.TryParse rejects a single part, so
        // "1" becomes "1.0", and "1.4" becomes "1.4.0".
        var dotCount = cleaned.Split('.', StringSplitOptions.None).Length;
        if (dotCount == 1)
        {
            cleaned += ".0";
        }
        else if (dotCount == 2)
        {
            cleaned += ".0";
        }

        return Version.TryParse(cleaned, out version);
    }

    private static string? ReadOptional(JsonElement element, string propertyName)
    {
        // Only string values are returned. Numbers, objects and nulls all read as absent.
        return element.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;
    }
}
