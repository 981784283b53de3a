/*
 * Extracts zip archives, validates an extracted resource cache against its manifest.json, and
 * finds icon files on disk. Extraction and manifest validation both pass each relative path
 * through TryResolveContainedPath, which must accept it before anything is written or checked.
 * ResolveIconPath probes a fixed order of candidate locations. The class holds no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.IO.Compression;
using System.Linq;

namespace codelanguage;

/// <summary>
/// Lightweight inspection helpers for portable Craft++ artifact packages and resource caches.
/// </summary>
public static class ArtifactPackageInspector
{
    public static bool ExtractArchiveToDirectory(string archivePath, string extractDir, out string error)
    {
        error = null;
        try
        {
            // Every entry is resolved before anything is written, so an entry that would land
            // outside extractDir throws before any file from this archive is created.
            using var archive = ZipFile.OpenRead(archivePath);
            var destinationRoot = Path.GetFullPath(extractDir);
            var resolvedEntries = new List<(ZipArchiveEntry Entry, string DestinationPath)>();

            foreach (var entry in archive.Entries)
            {
                // Entries with an empty Name are directory entries, whose FullName ends in a
                // slash. Their folders are created on demand when a file inside them is extracted.
                if (string.IsNullOrEmpty(entry.FullName) || string.IsNullOrEmpty(entry.Name))
                    continue;

                if (!TryResolveContainedPath(destinationRoot, entry.FullName, out var destPath))
                    throw new InvalidDataException($"Archive entry escapes the extraction directory: '{entry.FullName}'.");

                resolvedEntries.Add((entry, destPath));
            }

            foreach (var (entry, destPath) in resolvedEntries)
            {
                var directory = Path.GetDirectoryName(destPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                using var entryStream = entry.Open();
                using var fileStream = File.Create(destPath);
                entryStream.CopyTo(fileStream);
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including the escape check and I/O errors, returns false with the
            // exception message in error. error is null only on success.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Validates a Craft++ Resource Cache directory. Returns issues (empty = looks valid enough).
    /// </summary>
    public static IReadOnlyList<string> ValidateExtractedResourceCache(string extractedDir, out int manifestResourceCount)
    {
        var issues = new List<string>();
        manifestResourceCount = 0;

        if (string.IsNullOrWhiteSpace(extractedDir) || !Directory.Exists(extractedDir))
        {
            issues.Add("Resource extraction directory does not exist.");
            return issues;
        }

        var manifestPath = Path.Combine(extractedDir, "manifest.json");
        if (!File.Exists(manifestPath))
        {
            issues.Add("Resource cache manifest is missing (manifest.json).");
            return issues;
        }

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
            var root = doc.RootElement;
            if (root.TryGetProperty("format", out var formatEl))
            {
                var format = formatEl.GetString() ?? "";
                // The format is compared ignoring case. A JSON null format reads as empty text and
                // is reported as unexpected.
                if (!string.Equals(format, "Craft++ Resource Cache", StringComparison.OrdinalIgnoreCase))
                    issues.Add($"Unexpected resource format '{format}'.");
            }
            else
            {
                issues.Add("Resource cache manifest does not contain 'format'.");
            }

            if (!root.TryGetProperty("resources", out var resourcesEl) || resourcesEl.ValueKind != JsonValueKind.Array)
            {
                issues.Add("Resource cache manifest does not contain a valid 'resources' array.");
                return issues;
            }

            foreach (var item in resourcesEl.EnumerateArray())
            {
                // Non-string and blank items are skipped without being counted or reported. Every
                // other item is counted, even if it then fails the containment or existence check.
                if (item.ValueKind != JsonValueKind.String)
                    continue;
                var rel = item.GetString();
                if (string.IsNullOrWhiteSpace(rel))
                    continue;
                manifestResourceCount++;
                if (!TryResolveContainedPath(extractedDir, rel, out var full))
                {
                    issues.Add($"Manifest resource path escapes the cache directory: {rel}");
                    continue;
                }

                if (!File.Exists(full))
                    issues.Add($"Manifest resource missing on disk: {rel}");
            }
        }
        catch (Exception ex)
        {
            issues.Add($"Failed to parse resource manifest: {ex.Message}");
        }

        return issues;
    }

    /// <summary>
    /// Example with root /cache: "img\a.png" becomes /cache/img/a.png and passes, "../a.png" fails
    /// on its '..' segment, and an empty path resolves to the root itself, which fails because the
    /// prefix check needs a trailing separator.
    /// </summary>
    private static bool TryResolveContainedPath(string root, string relativePath, out string fullPath)
    {
        fullPath = string.Empty;
        var normalized = relativePath.Replace('\\', '/');
        var platformRelative = normalized.Replace('/', Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(platformRelative)
            || normalized.Split('/').Any(segment => segment == ".."))
        {
            return false;
        }

        var rootFull = Path.GetFullPath(root);
        // Appending the separator stops a sibling such as /cache2 from matching the root /cache by
        // plain prefix.
        var rootWithSeparator = rootFull.EndsWith(Path.DirectorySeparatorChar)
            ? rootFull
            : rootFull + Path.DirectorySeparatorChar;
        fullPath = Path.GetFullPath(Path.Combine(rootFull, platformRelative));
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return fullPath.StartsWith(rootWithSeparator, comparison);
    }

    /// <summary>
    /// Resolves an icon path from a .ccp/package manifest: absolute, relative to the package
    /// directory, or relative to the extracted resource directory (resource/ subfolder).
    /// </summary>
    public static string ResolveIconPath(string iconPath, string resourcePath, string projectPath)
    {
        if (string.IsNullOrWhiteSpace(iconPath)) return null;
        var path = iconPath;
        // A bare name gains the .cpi extension, so "logo" becomes "logo.cpi". A name that already
        // has any extension is left alone.
        if (!Path.HasExtension(path))
            path += ".cpi";

        // A rooted path is returned only if that file exists, and no other location is tried.
        if (Path.IsPathRooted(path))
            return File.Exists(path) ? path : null;

        // Relative paths are tried in this order: under resourcePath/resource, under resourcePath,
        // under projectPath, and finally as given against the current working directory. The first
        // existing file wins; otherwise the result is null.
        if (!string.IsNullOrWhiteSpace(resourcePath))
        {
            var primary = Path.Combine(resourcePath, "resource", path);
            if (File.Exists(primary)) return primary;
            var alt = Path.Combine(resourcePath, path);
            if (File.Exists(alt)) return alt;
        }

        if (!string.IsNullOrWhiteSpace(projectPath))
        {
            var projectIcon = Path.Combine(projectPath, path);
            if (File.Exists(projectIcon)) return projectIcon;
        }

        return File.Exists(path) ? path : null;
    }
}
