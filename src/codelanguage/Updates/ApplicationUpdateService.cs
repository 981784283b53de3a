/*
 * Defines the immutable result of an update check and the per-component restart details taken from
 * the update archive. Two factory methods build the cases where no update is offered. Both leave
 * the latest version, the archive link and the hash null and use an empty component map that
 * ignores case. Callers that check those fields therefore find nothing to install.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace codelanguage;

/// <summary>
/// Information about a child component inside the update archive.
/// </summary>
public sealed record ComponentInfo(
    string ExeName,
    string RestartArgument);

public sealed record UpdateCheckResult
{
    public bool IsAvailable { get; }

    /// <summary>
    /// Returns the same value as IsAvailable, under the name the update coordinator reads.
    /// </summary>
    public bool IsUpdateAvailable => IsAvailable;

    public Version InstalledVersion { get; }

    public Version? LatestVersion { get; }

    public string Title { get; }

    public string Message { get; }

    public string? DownloadUrl { get; }

    public string? UpdateArchiveUrl { get; }

    public string? UpdateArchiveSha256 { get; }

    public string? ReleaseNotesUrl { get; }

    public bool IsCompatibilityNotice { get; }

    public bool IsOffline { get; }

    /// <summary>
    /// Looked up by the mode key the coordinator passes in; the constructor accepts null here.
    /// </summary>
    public IReadOnlyDictionary<string, ComponentInfo>? Components { get; }

    public UpdateCheckResult(
        bool isAvailable,
        Version installedVersion,
        Version? latestVersion,
        string title,
        string message,
        string? downloadUrl,
        string? updateArchiveUrl,
        string? updateArchiveSha256,
        string? releaseNotesUrl,
        bool isCompatibilityNotice,
        bool isOffline,
        IReadOnlyDictionary<string, ComponentInfo>? components)
    {
        IsAvailable = isAvailable;
        InstalledVersion = installedVersion;
        LatestVersion = latestVersion;
        Title = title;
        Message = message;
        DownloadUrl = downloadUrl;
        UpdateArchiveUrl = updateArchiveUrl;
        UpdateArchiveSha256 = updateArchiveSha256;
        ReleaseNotesUrl = releaseNotesUrl;
        IsCompatibilityNotice = isCompatibilityNotice;
        IsOffline = isOffline;
        Components = components;
    }

    /// <summary>
    /// Flags the result as offline with a fixed message and IsAvailable set to false.
    /// </summary>
    public static UpdateCheckResult Offline(Version installedVersion) => new(false, installedVersion, null, "Craft++", "Offline mode: update check skipped.", null, null, null, null, false, true, new Dictionary<string, ComponentInfo>(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Message precedence is an explicit message first, then the status code, then a generic text.
    /// For example, a status code of 503 with no message gives "Update check unavailable (HTTP
    /// 503).".
    /// </summary>
    public static UpdateCheckResult Unavailable(Version installedVersion, HttpStatusCode? statusCode = null, string? message = null) => new(false, installedVersion, null, "Craft++", message ?? (statusCode.HasValue ? $"Update check unavailable (HTTP {(int)statusCode.Value})." : "Update check unavailable."), null, null, null, null, false, false, new Dictionary<string, ComponentInfo>(StringComparer.OrdinalIgnoreCase));
}
