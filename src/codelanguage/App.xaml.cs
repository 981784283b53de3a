/*
 * Sets up process-wide exception logging, then opens one window chosen by the command-line
 * arguments. The checks run in a fixed order: parity check, craft: link, --pager, --daemon,
 * --seeker, --ide, and otherwise the pager, so the first match wins even when several flags are
 * given. Each chosen window becomes MainWindow, closing it ends the app, and its Loaded event
 * starts follow-up work. Any exception thrown while choosing or opening a window is logged, shown
 * and ends the process.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;

namespace codelanguage;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// The three handlers are attached before the startup log line and before base.OnStartup, so
    /// failures anywhere in window creation still reach the log.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += static (_, args) =>
        {
            DiagnosticLog.Write("Unhandled UI dispatcher exception", args.Exception);
            // Setting Handled stops WPF from tearing the app down; the error is logged first, then
            // shown, and the UI keeps running.
            args.Handled = true;
            System.Windows.MessageBox.Show(
                "An unexpected error occurred:\n" + args.Exception.Message +
                "\n\nThe application will continue running.\n\nLog: " + DiagnosticLog.PathName,
                "Craft++ Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        };

        // This handler cannot stop termination and only logs; if ExceptionObject is not an
        // Exception, the cast yields null and only the message is written.
        AppDomain.CurrentDomain.UnhandledException += static (_, args) =>
            DiagnosticLog.Write($"Unhandled process exception (terminating={args.IsTerminating})", args.ExceptionObject as Exception);

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += static (_, args) =>
        {
            DiagnosticLog.Write("Unobserved task exception", args.Exception);
            // The task exception is logged, then marked observed so the scheduler treats it as
            // handled.
            args.SetObserved();
        };

        DiagnosticLog.Write("Craft++ startup; version=" + ApplicationVersion.DisplayVersion + "; args=" + string.Join(" ", e.Args));
        try
        {
            base.OnStartup(e);
            
            // BYOND/DreamMaker parity check mode.
            if (Array.Exists(e.Args, arg => string.Equals(arg, "--parity-check", StringComparison.OrdinalIgnoreCase)))
            {
                // Parity mode opens no window: the process exits with code 0 on success, or 1
                // after writing the exception text to a temp file.
                try
                {
                    ByondParityAudit.EnsureFullParity();
                    System.Environment.Exit(0);
                }
                catch (Exception ex)
                {
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), "craft-parity-failure.log"), ex.ToString());
                    System.Environment.Exit(1);
                }
                return;
            }
            
            // Protocol URI check first (craft:// links)
            var uriArg = Array.Find(e.Args, arg => arg.StartsWith("craft:", StringComparison.OrdinalIgnoreCase));
            if (uriArg != null)
            {
                // Both a false result and a null target count as failure; the parser's error text
                // is shown and the app shuts down without opening any window.
                if (!CraftJoinUri.TryParse(uriArg, out var joinTarget, out var error) || joinTarget == null)
                {
                    System.Windows.MessageBox.Show(error, "Invalid Craft++ join link", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Shutdown();
                    return;
                }

                var seekerWindow = new CraftSeekerWindow();
                MainWindow = seekerWindow;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                // Connecting waits for Loaded so the window is on screen first; this path runs no
                // update check, unlike the flag modes.
                seekerWindow.Loaded += async (_, _) => await seekerWindow.ConnectFromUriAsync(joinTarget);
                seekerWindow.Show();
                return;
            }
            
            // Pager mode check
            if (Array.Exists(e.Args, arg => string.Equals(arg, "--pager", StringComparison.OrdinalIgnoreCase)))
            {
                var pagerWindow = new PagerWindow();
                MainWindow = pagerWindow;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                // Each mode passes its own label and flag to the update check once its window has
                // loaded.
                pagerWindow.Loaded += async (_, _) => await ApplicationUpdateCoordinator.CheckAndApplyAsync(pagerWindow, "Pager", "--pager");
                pagerWindow.Show();
                return;
            }
            
            // Daemon mode check
            if (Array.Exists(e.Args, arg => string.Equals(arg, "--daemon", StringComparison.OrdinalIgnoreCase)))
            {
                var daemonWindow = new DaemonWindow();
                var daemonIndex = Array.FindIndex(e.Args, arg => string.Equals(arg, "--daemon", StringComparison.OrdinalIgnoreCase));
                // The word after --daemon is a world unless it starts with "--". For example,
                // "--daemon w 5000" queues w on 5000, "--daemon w" or "--daemon w abc" queues w on
                // port 0, and "--daemon --ide" queues nothing.
                if (daemonIndex >= 0 && daemonIndex + 1 < e.Args.Length && !e.Args[daemonIndex + 1].StartsWith("--", StringComparison.Ordinal))
                    daemonWindow.QueueWorld(e.Args[daemonIndex + 1], daemonIndex + 2 < e.Args.Length && int.TryParse(e.Args[daemonIndex + 2], out var port) ? port : 0);
                MainWindow = daemonWindow;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                daemonWindow.Loaded += async (_, _) => await ApplicationUpdateCoordinator.CheckAndApplyAsync(daemonWindow, "Daemon", "--daemon");
                daemonWindow.Show();
                return;
            }
            
            // Seeker mode check
            if (Array.Exists(e.Args, arg => string.Equals(arg, "--seeker", StringComparison.OrdinalIgnoreCase)))
            {
                var seekerWindow = new CraftSeekerWindow();
                MainWindow = seekerWindow;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                seekerWindow.Loaded += async (_, _) => await ApplicationUpdateCoordinator.CheckAndApplyAsync(seekerWindow, "Seeker", "--seeker");
                seekerWindow.Show();
                return;
            }
            
            // IDE mode check
            if (Array.Exists(e.Args, arg => string.Equals(arg, "--ide", StringComparison.OrdinalIgnoreCase)))
            {
                var mainWindow = new MainWindow();
                MainWindow = mainWindow;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                mainWindow.Loaded += async (_, _) => await ApplicationUpdateCoordinator.CheckAndApplyAsync(mainWindow, "IDE", "--ide");
                mainWindow.Show();
                return;
            }
            
            // Default: Pager mode
            var serverWindow = new PagerWindow();
            MainWindow = serverWindow;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            serverWindow.Loaded += async (_, _) => await ApplicationUpdateCoordinator.CheckAndApplyAsync(serverWindow, "Pager", "--pager");
            serverWindow.Show();
        }
        catch (Exception ex)
        {
            // Fatal exception - log, report and terminate
            DiagnosticLog.Write("Fatal startup exception", ex);
            // The crash file is best effort: a failed write is swallowed so the message box still
            // appears.
            try
            {
                File.WriteAllText(
                    Path.Combine(Path.GetTempPath(), "craft-fatal-crash.log"),
                    $"[{DateTime.Now:O}] FATAL STARTUP ERROR:\n{ex}\n{ex.StackTrace}");
            }
            catch { /* Best effort */ }
            System.Windows.MessageBox.Show(
                $"A fatal error occurred during startup:\n{ex.Message}",
                "Fatal Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            // Kill ends the process at once, skipping the normal WPF shutdown sequence.
            Process.GetCurrentProcess().Kill();
        }
    }
}
