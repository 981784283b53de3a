/*
 * Checks the application update flow against a local HTTP feed: finding a newer version,
 * downloading and verifying the archive, staging it and launching its installer, both in-process
 * and through the RemoteUpdater program. The constructor builds the archive, computes its SHA-256
 * and starts a listener that serves the feed and archive. Tests then poll for the argument file
 * that the fake installer writes, and Dispose stops the listener and removes the temporary folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace codelanguage.Tests;

// Serves version.json and an update archive on 127.0.0.1; the archive's installer is a shell script that
// records its arguments and exits 7.
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Every test instance works in its own temporary folder, which holds the args file and the
    /// install target.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("craft-update-test").FullName;
    private readonly string _argsFile, _installDir, _base, _sha;
    private readonly HttpListener _http = new();

    public UpdateTests()
    {
        _argsFile = Path.Combine(_dir, "args.txt");
        _installDir = Path.Combine(_dir, "install");
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            var entry = archive.CreateEntry("UpdateInstaller/CraftUpdateInstaller.exe");
            // Zip external attributes keep the Unix mode in their high 16 bits, so octal 755 marks
            // the script as executable once it is extracted.
            entry.ExternalAttributes = Convert.ToInt32("755", 8) << 16;
            using var writer = new StreamWriter(entry.Open());
            // The script writes to a .tmp file and then renames it, so RecordedArgs sees the args
            // file only once it is complete.
            writer.Write($"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{_argsFile}.tmp' && mv '{_argsFile}.tmp' '{_argsFile}'\nexit 7\n");
        }
        // The hash covers the whole archive and is uppercase hex, and the feed publishes it as
        // updateArchiveSha256.
        _sha = Convert.ToHexString(SHA256.HashData(zip.ToArray()));
        _base = "http://127.0.0.1:8787/updateddata/"; // the loopback feed the service accepts
        // The keys are URL paths, and the request loop looks up AbsolutePath in this map.
        var files = new Dictionary<string, byte[]>
        {
            ["/updateddata/update.zip"] = zip.ToArray(),
            ["/updateddata/version.json"] = Encoding.UTF8.GetBytes($$$"""
                {"components":{"Daemon":{"exe":"craftd.exe","restartArgument":"--daemon"}},"version":"2.0","title":"T",
                 "message":"M","updateArchiveUrl":"{{{_base}}}update.zip","updateArchiveSha256":"{{{_sha}}}"}
                """),
        };
        _http.Prefixes.Add(_base);
        _http.Start();
        // Each request is served one at a time until the listener closes. Unknown paths get 404
        // with an empty body, and the empty catch keeps the loop alive when a request fails or
        // GetContextAsync throws because Close was called.
        _ = Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                try
                {
                    var context = await _http.GetContextAsync();
                    if (!files.TryGetValue(context.Request.Url!.AbsolutePath, out var body)) { context.Response.StatusCode = 404; body = []; }
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
                catch { }
            }
        });
    }

    public void Dispose()
    {
        // The listener is closed before the folder is deleted, which ends the serving loop because
        // IsListening becomes false.
        _http.Close();
        Directory.Delete(_dir, true);
    }

    private async Task<string[]> RecordedArgs()
    {
        // Polls every 100 ms for up to about 10 seconds, because the installer runs as a separate
        // process. If the file never appears, ReadAllLines throws.
        for (var i = 0; i < 100 && !File.Exists(_argsFile); i++) await Task.Delay(100);
        return File.ReadAllLines(_argsFile);
    }

    [Fact]
    public async Task ServiceFindsNewerVersionThenDownloadsVerifiesStagesAndLaunchesInstaller()
    {
        // The current version is reported as 1.0, so feed version "2.0" is newer, and it parses to
        // 2.0.0.
        var service = new ApplicationUpdateService(new Uri(_base + "version.json"), () => new Version(1, 0));
        var result = await service.CheckAsync();
        Assert.True(result.IsUpdateAvailable);
        Assert.Equal(new Version(2, 0, 0), result.LatestVersion);

        var percents = new List<double>();
        var staged = await service.DownloadArchiveAsync(result.UpdateArchiveUrl!, result.UpdateArchiveSha256!, percents.Add);
        Assert.Equal(100, percents[^1]); // the IDE's status bar shows this progress
        var component = result.Components!["Daemon"];
        service.LaunchInstaller(Path.Combine(staged.SourceDirectory, "UpdateInstaller", "CraftUpdateInstaller.exe"),
            staged.SourceDirectory, _installDir, component.ExeName, component.RestartArgument);
        // The executable path is the install directory joined with the component's exe. The parent
        // pid is this test process, and the restart argument comes from the feed's Daemon
        // component.
        Assert.Equal(new[] { "--source", staged.SourceDirectory, "--destination", _installDir, "--executable", Path.Combine(_installDir, "craftd.exe"),
            "--parent-pid", System.Environment.ProcessId.ToString(), "--temp", Path.GetTempPath(), "--restart-argument", "--daemon" }, await RecordedArgs());
        ApplicationUpdateService.TryDeleteDirectory(staged.TemporaryDirectory);
    }

    [Fact]
    public async Task DownloadRefusesWrongShaAndForeignHostAndLeavesNoStaging()
    {
        var service = new ApplicationUpdateService(new Uri(_base + "version.json"));
        var staging = Directory.GetDirectories(Path.GetTempPath(), "CraftPlusPlusUpdate_*").Length;
        // The first call passes a digest that does not match the archive and the second points to
        // a host that is not the loopback feed. Both must throw and leave the number of
        // CraftPlusPlusUpdate_ staging folders unchanged.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadArchiveAsync(_base + "update.zip", new string('0', 64)));
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadArchiveAsync("http://localhost:1/updateddata/update.zip", _sha));
        Assert.Equal(staging, Directory.GetDirectories(Path.GetTempPath(), "CraftPlusPlusUpdate_*").Length);
    }

    [Fact]
    public void FeedForOtherPlatformOrTooOldInstallIsCompatibilityNoticeNotUpdate()
    {
        foreach (var extra in new[] { "\"platforms\":[\"plan9\"]", "\"minimumSupportedVersion\":\"1.5\"" })
        {
            // A platforms list without "linux", or a minimum supported version of 1.5 above the
            // installed 1.0, turns a newer feed into a compatibility notice.
            var result = ApplicationUpdateService.ParseFeed($"{{\"version\":\"2.0\",{extra}}}", new Version(1, 0), "linux");
            Assert.False(result.IsAvailable);
            Assert.True(result.IsCompatibilityNotice);
        }
    }

    [Fact]
    public void FeedComponentWithoutExeOrRestartArgumentKeepsTheUpdate()
    {
        var result = ApplicationUpdateService.ParseFeed(
            """{"version":"2.0","components":{"Daemon":{"exe":"craftd.exe"},"IDE":{"restartArgument":"--ide"}}}""", new Version(1, 0), "linux");
        Assert.True(result.IsAvailable);
        // A missing restartArgument becomes an empty string, and a component without exe is given
        // codelanguage.exe.
        Assert.Equal(new ComponentInfo("craftd.exe", ""), result.Components!["Daemon"]);
        Assert.Equal(new ComponentInfo("codelanguage.exe", "--ide"), result.Components["IDE"]);
    }

    [Fact]
    public async Task RemoteUpdaterInstallsFromFeedAndExitsWithInstallerCode()
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory); // tests/codelanguage.Tests/bin/<Configuration>/net8.0
        // Five Parent steps climb from net8.0 through the configuration, bin, the test project and
        // tests to the repository root. The RemoteUpdater build is then taken from the same
        // configuration name.
        var dll = Path.Combine(output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, "src/RemoteUpdater/bin", output.Parent.Name, "net8.0/RemoteUpdater.dll");
        // The working directory is the test folder, so the relative --install-dir=install resolves
        // to _installDir.
        var start = new ProcessStartInfo(System.Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardError = true, WorkingDirectory = _dir };
        foreach (var arg in new[] { dll, $"--feed={_base}version.json", "--install-dir=install" }) start.ArgumentList.Add(arg); // relative to where it is run
        using var process = Process.Start(start)!;
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();

        // Exit code 7 is the fake installer's, so it shows RemoteUpdater ran the installer and
        // passed its exit code on.
        Assert.True(process.ExitCode == 7, error);
        var args = await RecordedArgs();
        // Only the arguments after --source and its value are compared as a list, and --parent-pid
        // is the RemoteUpdater process, not this test.
        Assert.Equal(new[] { "--destination", _installDir, "--executable", Path.Combine(_installDir, "codelanguage.exe"), "--parent-pid", process.Id.ToString() }, args[2..]);
        Assert.Equal("--source", args[0]);
        Assert.True(File.Exists(Path.Combine(args[1], "UpdateInstaller", "CraftUpdateInstaller.exe")));
        // args[1] is the staged source inside a temporary staging folder, and that parent folder
        // is what gets deleted.
        Directory.Delete(Path.GetDirectoryName(args[1])!, true);
    }
}
