/*
 * Command-line updater that reads a JSON feed, downloads the archive the feed names into a new
 * temporary folder, checks the archive's SHA-256 against the feed, unpacks it and runs the
 * installer found inside, then waits for that installer to finish. Main only parses flags and
 * passes them to RunAsync. RunAsync does every later step in order, and each step uses the file or
 * folder the step before it produced. Any failure prints to standard error and returns exit code
 * 1; on success the exit code is the installer's own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace RemoteUpdater;

internal class Program
{
    /// <summary>
    /// Only the --feed= and --install-dir= prefixes are recognised and other arguments are ignored.
    /// A repeated flag keeps its last value, so "--feed=a --feed=b" uses b. A bare "--feed=" leaves
    /// an empty string, which RunAsync handles as if the flag were missing.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        // Parse args: --feed=<url> --install-dir=<dir>
        string? feed = null;
        string? installDir = null;
        foreach (var arg in args)
        {
            if (arg.StartsWith("--feed=")) feed = arg.Substring("--feed=".Length);
            else if (arg.StartsWith("--install-dir=")) installDir = arg.Substring("--install-dir=".Length);
        }

        return await RunAsync(feed, installDir);
    }

    static async Task<int> RunAsync(string? feed, string? installDir)
    {
        // Resolve feed URL
        if (string.IsNullOrWhiteSpace(feed))
            feed = Environment.GetEnvironmentVariable("CRAFTPLUSPLUS_UPDATE_URL")
                   ?? "https://updates.example/updateddata/version.json";

        Console.WriteLine($"Fetching feed: {feed}");

        using var http = new HttpClient();
        try
        {
            string json = await http.GetStringAsync(feed);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Both fields must exist on the root object. The GetString calls below expect string
            // values, so a value of another JSON kind throws and reaches the outer catch as a
            // fatal error.
            if (!root.TryGetProperty("updateArchiveUrl", out var urlEl) ||
                !root.TryGetProperty("updateArchiveSha256", out var shaEl))
            {
                Console.Error.WriteLine("Feed missing required fields.");
                return 1;
            }

            string archiveUrl = urlEl.GetString()!;
            string expectedSha = shaEl.GetString()!;

            Console.WriteLine($"Downloading archive: {archiveUrl}");

            // Download to temp
            string tempRoot = Path.Combine(Path.GetTempPath(), "CraftRemoteUpdate_" + Guid.NewGuid().ToString("N"));
            // The GUID suffix gives each run its own folder, so update.zip and the extracted files
            // from different runs do not collide.
            Directory.CreateDirectory(tempRoot);
            string zipPath = Path.Combine(tempRoot, "update.zip");

            using (var resp = await http.GetAsync(archiveUrl))
            {
                resp.EnsureSuccessStatusCode();
                using var stream = await resp.Content.ReadAsStreamAsync();
                using var outFile = File.Create(zipPath);
                await stream.CopyToAsync(outFile);
            }

            // Verify hash
            using var sha = SHA256.Create();
            using var zipStream = File.OpenRead(zipPath);
            // BitConverter produces text like "3F-A0-..."; removing the dashes gives "3FA0...".
            // The comparison ignores case, so a lowercase hash in the feed still matches.
            string actualSha = BitConverter.ToString(await sha.ComputeHashAsync(zipStream)).Replace("-", "");
            if (!actualSha.Equals(expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine($"Hash mismatch! Expected {expectedSha}, got {actualSha}");
                return 1;
            }
            Console.WriteLine("Hash verified.");

            // Extract
            string extractDir = Path.Combine(tempRoot, "extracted");
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extractDir);

            // Locate installer inside archive.
            string? installerExe = Directory.EnumerateFiles(extractDir, "CraftUpdateInstaller.exe", SearchOption.AllDirectories)
                                            .FirstOrDefault();
            if (installerExe == null)
            {
                Console.Error.WriteLine("Installer not found in archive.");
                return 1;
            }

            // Resolve installDir
            if (string.IsNullOrWhiteSpace(installDir))
                installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            installDir = Path.GetFullPath(installDir); // the installer runs in its own folder

            Console.WriteLine($"Installing to: {installDir}");

            // Launch installer and wait
            var psi = new ProcessStartInfo(installerExe)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(installerExe)!
            };
            // The installer is given the unpacked folder, the destination, the program path inside
            // the destination and this process's id.
            psi.ArgumentList.Add("--source");
            psi.ArgumentList.Add(Path.Combine(extractDir));
            psi.ArgumentList.Add("--destination");
            psi.ArgumentList.Add(installDir);
            psi.ArgumentList.Add("--executable");
            psi.ArgumentList.Add(Path.Combine(installDir, "codelanguage.exe"));
            psi.ArgumentList.Add("--parent-pid");
            psi.ArgumentList.Add(Environment.ProcessId.ToString());

            // Exceptions thrown while starting the installer are reported as a launch error here
            // rather than as the outer "Fatal" message; both paths return 1.
            try
            {
                using var proc = Process.Start(psi);
                if (proc == null)
                {
                    Console.Error.WriteLine("Failed to launch installer.");
                    return 1;
                }

                Console.WriteLine("Installer launched. Waiting for it to finish…");
                // This call blocks until the installer exits, so the updater stays alive for the
                // whole install and can return the installer's exit code.
                proc.WaitForExit();
                Console.WriteLine($"Installer exited with code {proc.ExitCode}");
                return proc.ExitCode;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Error starting installer: {ex.Message}");
                return 1;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Fatal: {ex.Message}");
            return 1;
        }
    }
}
