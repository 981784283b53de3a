/*
 * A WPF window that opens a world file, hosts it on a chosen port through one WorldHost, and keeps
 * its labels and buttons in step with that host. Host log and hub-status events reach the controls
 * through Dispatcher.Invoke. A five-second timer polls the authenticated players while hosting
 * runs. A world must be open before Start. Every start, stop or load ends either in the running
 * state or in ShowStopped.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace codelanguage;

public partial class DaemonWindow : Window
{
    readonly WorldHost _host = new();
    readonly DispatcherTimer _statusTimer = new();
    /// <summary>
    /// Holds the last path requested, set even when that load fails, so Start can retry it.
    /// </summary>
    string _worldPath = "";

    public DaemonWindow()
    {
        InitializeComponent();
        _host.Logged += Log;
        _host.HubStatusChanged += ShowHubStatus;
        _statusTimer.Interval = TimeSpan.FromSeconds(5);
        _statusTimer.Tick += (_, _) => RefreshPlayers();
        // The handlers are detached before disposal, and the disposal is waited on synchronously,
        // which blocks the UI thread until the host finishes.
        Closed += (_, _) => { _host.Logged -= Log; _host.HubStatusChanged -= ShowHubStatus; _host.DisposeAsync().AsTask().GetAwaiter().GetResult(); };
    }

    // With a port (--daemon world port, as startup(File, Port) starts it) the world is hosted on it once it is open.
    public void QueueWorld(string path, int port = 0) => Loaded += async (_, _) =>
    {
        try
        {
            await OpenWorldAsync(path);
            // Calling the click handler reuses its port and hub checks; because it is async void,
            // failures after its first await are logged inside it rather than caught here.
            if (port > 0) { PortBox.Text = port.ToString(); StartButton_Click(this, new RoutedEventArgs()); }
        }
        catch (Exception ex) { Log(ex.Message); }
    };

    void RefreshPlayers()
    {
        // With no server the list is empty, so the labels read "0 players" and "No authenticated
        // players".
        var players = _host.Server?.Connections.GetAuthenticatedClients() ?? [];
        var names = players.Select(player => player.Username).ToArray();
        // One name gives "1 player"; three give "3 players".
        PlayerCountLabel.Text = names.Length == 1 ? "1 player" : $"{names.Length} players";
        OnlinePlayersLabel.Text = names.Length == 0 ? "No authenticated players" : string.Join(", ", names);
    }
    void ShowHubStatus(string message) => Dispatcher.Invoke(() => HubStatusLabel.Text = message);
    /// <summary>
    /// Blank messages are dropped; the rest get a local HH:mm:ss stamp, and the box scrolls to the
    /// newest line.
    /// </summary>
    void Log(string message) { if (!string.IsNullOrWhiteSpace(message)) Dispatcher.Invoke(() => { LogBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}\n"); LogBox.ScrollToEnd(); }); }
    WorldHostOptions ReadOptions() => new()
    {
        PublishToHub = PublishToHubBox.IsChecked == true,
        HubUrl = HubUrlBox.Text.Trim(),
        HubPath = HubPathBox.Text.Trim(),
        HubPassword = HubPasswordBox.Password,
        HubTitle = HubTitleBox.Text.Trim(),
        HubStatus = string.IsNullOrWhiteSpace(HubStatusBox.Text) ? "Online" : HubStatusBox.Text.Trim()
    };

    async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        // A second click while hosting does nothing.
        if (_host.Server?.IsRunning == true) return;
        if (!int.TryParse(PortBox.Text.Trim(), out var port) || port is < 1 or > 65535) { Log("Invalid port."); return; }
        if (string.IsNullOrWhiteSpace(_worldPath)) { Log("Open a world before starting."); return; }
        var options = ReadOptions();
        // Hub Path is required only when publishing; a missing URL or title is not checked here.
        if (options.PublishToHub && string.IsNullOrWhiteSpace(options.HubPath)) { Log("Hub Path is required when publishing to Hub."); return; }
        try
        {
            // This reloads the world when an earlier load left nothing loaded.
            if (!_host.IsWorldLoaded) await OpenWorldAsync(_worldPath);
            Log($"Starting world host on port {port}...");
            HubStatusLabel.Text = options.PublishToHub ? "Hub: registering..." : "Hub: not publishing.";
            await _host.StartAsync(port, options);
            if (_host.Server?.ServerCertificate is { } certificate)
            {
                // Uppercase hex of the SHA-256 of the key's SubjectPublicKeyInfo, 64 characters,
                // so it depends only on the public key.
                var fingerprint = Convert.ToHexString(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));
                FingerprintLabel.Text = fingerprint;
                Log($"Hosting certificate fingerprint: {fingerprint}");
            }
            StatusLabel.Text = "Running"; StatusLabel.Foreground = System.Windows.Media.Brushes.Green;
            // The port and hub fields are locked because the options are read only at start.
            StartButton.IsEnabled = false; StopButton.IsEnabled = true; PortBox.IsEnabled = false; SetHubInputsEnabled(false);
            _statusTimer.Start();
        }
        catch (Exception ex)
        {
            Log("Failed to start: " + ex.Message);
            // Resets every control so the window does not show a half-started host.
            ShowStopped();
        }
    }

    async void StopButton_Click(object sender, RoutedEventArgs e)
    {
        // Stopping the timer first keeps the player poll from running while the host shuts down.
        _statusTimer.Stop();
        try { await _host.StopHostingAsync(); }
        catch (Exception ex) { Log("Stop error: " + ex.Message); }
        // Runs even when stopping threw, so the UI always returns to the stopped state.
        ShowStopped();
    }

    void ShowStopped()
    {
        StatusLabel.Text = "Stopped"; StatusLabel.Foreground = System.Windows.Media.Brushes.Red;
        StartButton.IsEnabled = true; StopButton.IsEnabled = false; PortBox.IsEnabled = true; SetHubInputsEnabled(true);
        PlayerCountLabel.Text = "0 players"; OnlinePlayersLabel.Text = "No authenticated players"; HubStatusLabel.Text = "Hub: not publishing.";
    }

    async void OpenWorldButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Open Craft++ World", Filter = "Craft++ World (*.cpp;*.dm;*.dme;*.cpe;*.craft;*.cp)|*.cpp;*.dm;*.dme;*.cpe;*.craft;*.cp|All Files (*.*)|*.*" };
        if (dialog.ShowDialog() != true) return;
        try { await OpenWorldAsync(dialog.FileName); }
        catch (Exception ex) { Log("Failed to open world: " + ex.Message); }
    }

    // Loading stops hosting and, when it fails, leaves no world loaded: the window shows what the host now is.
    async Task OpenWorldAsync(string path)
    {
        // The path is stored before loading, so a failed load can still be retried by Start.
        _worldPath = path;
        try { await _host.LoadAsync(path); }
        finally
        {
            WorldPathBox.Text = _host.IsWorldLoaded ? Path.GetFileName(_host.WorldPath) : "";
            // The UI is reset only when no server object remains after the load.
            if (_host.Server == null) { _statusTimer.Stop(); ShowStopped(); }
        }
    }

    void SetHubInputsEnabled(bool enabled)
    {
        HubUrlBox.IsEnabled = enabled;
        HubPathBox.IsEnabled = enabled;
        HubPasswordBox.IsEnabled = enabled;
        HubTitleBox.IsEnabled = enabled;
        HubStatusBox.IsEnabled = enabled;
        PublishToHubBox.IsEnabled = enabled;
    }
}
