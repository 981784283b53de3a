/*
 * Runs the update flow for one window: check for an update, ask the user, download and verify the
 * archive, start its installer and shut this application down. A failed check returns null without
 * showing anything. In every other case the check result is returned, whether or not an update was
 * applied.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace codelanguage;

internal static class ApplicationUpdateCoordinator
{
    public static async Task<UpdateCheckResult?> CheckAndApplyAsync(Window owner, string componentKey, string restartArgument)
    {
        var service = new ApplicationUpdateService();
        UpdateCheckResult result;

        try
        {
            result = await service.CheckAsync();
        }
        catch
        {
            return null;
        }

        // With no available update, or no archive URL or hash, there is nothing to install, so the
        // result is returned without prompting. Results built by Offline and Unavailable always
        // return here, because their IsAvailable is false.
        if (!result.IsUpdateAvailable ||
            string.IsNullOrWhiteSpace(result.UpdateArchiveUrl) ||
            string.IsNullOrWhiteSpace(result.UpdateArchiveSha256))
        {
            return result;
        }

        var answer = System.Windows.MessageBox.Show(
            owner,
            $"{result.Message}\n\nUpdate {result.LatestVersion} is available. Update the complete Craft++ installation and restart this mode now?",
            result.Title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (answer != MessageBoxResult.Yes)
        {
            return result;
        }

        try
        {
            // The IDE shows the download in its status bar.
            var started = DateTime.UtcNow;
            // Only the IDE window receives progress. Each progress callback is queued onto that
            // window's dispatcher together with the time elapsed since the download started.
            var staged = await service.DownloadArchiveAsync(result.UpdateArchiveUrl, result.UpdateArchiveSha256!, owner is MainWindow ide
                ? percent => ide.Dispatcher.BeginInvoke(() => ide.ShowDownloadProgress(percent, DateTime.UtcNow - started))
                : null);
            var installer = Path.Combine(staged.SourceDirectory, "UpdateInstaller", "CraftUpdateInstaller.exe");

            if (!File.Exists(installer))
            {
                throw new InvalidDataException("The update archive is missing CraftUpdateInstaller.exe.");
            }

            var installDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);

            var executableName = "codelanguage.exe";
            var finalArgument = restartArgument;

            // A component entry for this mode replaces the executable name, and also replaces the
            // restart argument when that value is not blank. Without an entry, codelanguage.exe
            // and the caller's flag are used.
            if (result.Components != null && result.Components.TryGetValue(componentKey, out var info))
            {
                executableName = info.ExeName;
                if (!string.IsNullOrWhiteSpace(info.RestartArgument)) finalArgument = info.RestartArgument;
            }

            service.LaunchInstaller(installer, staged.SourceDirectory, installDirectory, executableName, finalArgument);

            // Waits 750 ms after launching the installer before closing; a pager window is
            // prepared for shutdown first.
            await Task.Delay(750);

            if (owner is PagerWindow pager)
            {
                pager.PrepareForShutdown();
            }

            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            (owner as MainWindow)?.HideDownloadProgress();
            // Failures from the download, a missing installer or the launch clear the IDE's
            // progress display and appear as a warning; the application keeps running.
            System.Windows.MessageBox.Show(
                owner,
                "The Craft++ update could not be applied:\n" + ex.Message,
                "Craft++ Update",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        return result;
    }
}
