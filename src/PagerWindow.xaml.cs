/*
 * Signs a user in to a Craft++ Hub, lists the hub's worlds that have a usable server address and
 * port, and opens the seeker, IDE, daemon and community chat windows. On load, a saved session is
 * validated first, then the hub URL is normalized and the world list fetched, then a silent update
 * check runs; the same silent check repeats every 30 minutes. _signedIn and _hubSession together
 * gate joining games and opening chat, and while signed in the close button hides the window to
 * the tray icon. Only the tray Exit item and PrepareForShutdown set _allowClose so a close can go
 * through.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;

namespace codelanguage;

   public partial class PagerWindow : Window
{
    private const string DefaultHubUrl = HubClient.DefaultHubUrl;

    private readonly HubClient _hubClient = new();
    /// <summary>
    /// Overwritten by session restore, connect, sign-in and refresh; sign-in and refresh read the
    /// raw box text, so ConnectToHubAsync writes its normalized URL back into the box first.
    /// </summary>
    private string _hubUrl = DefaultHubUrl;
    private readonly ObservableCollection<HubEntry> _games = new();
    private readonly ApplicationUpdateService _updateService = new();
    private bool _signedIn;
    private bool _allowClose;
    private bool _checkingForUpdates;
    private HubSession? _hubSession;
    /// <summary>
    /// Remembers the update version already announced, so the periodic check reports each new
    /// version only once; it is reset to null once the app is up to date again.
    /// </summary>
    private string? _lastNotifiedUpdateVersion;
    private readonly NotifyIcon _trayIcon;
    private readonly System.Drawing.Icon _trayDrawingIcon;
    private readonly DispatcherTimer _updateTimer;

    public PagerWindow()
    {
        InitializeComponent();
        GamesList.ItemsSource = _games;
        // Falls back to the shared system application icon when extraction yields null;
        // Window_Closed compares against that instance so the shared icon is not disposed.
        _trayDrawingIcon = System.Drawing.Icon.ExtractAssociatedIcon(System.Environment.ProcessPath ?? "") ?? System.Drawing.SystemIcons.Application;
        _trayIcon = new NotifyIcon
        {
            Icon = _trayDrawingIcon,
            Text = "Craft++",
            Visible = true,
            ContextMenuStrip = CreateTrayMenu()
        };
        // NotifyIcon is a WinForms component, so the restore is run through this window's
        // Dispatcher.
        _trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(RestoreFromTray);

        HubUrlBox.Text = DefaultHubUrl;
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _updateTimer.Tick += async (_, _) => await SilentCheckForUpdatesAsync();
        _updateTimer.Start();
        // Order matters: the restore may put the saved hub URL into HubUrlBox, and the connect
        // step then reads that box.
        Loaded += async (_, _) =>
        {
            await RestoreSavedSessionAsync();
            await ConnectToHubAsync(HubUrlBox.Text.Trim());
            await SilentCheckForUpdatesAsync();
        };
    }

    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a second click while a check is still awaiting.
        if (_checkingForUpdates)
            return;

        _checkingForUpdates = true;
        CheckUpdatesButton.IsEnabled = false;
        StatusText.Text = "Checking for updates...";

        try
        {
            var check = await ApplicationUpdateCoordinator.CheckAndApplyAsync(this, "Pager", "--pager");
            // Shows "Up to date" only when the check found a latest version, with no update and no
            // compatibility notice; otherwise it shows the check's message, or a fallback text
            // when the check is null.
            StatusText.Text = check is { IsUpdateAvailable: false, IsCompatibilityNotice: false, LatestVersion: not null } ? $"Up to date (v{check.InstalledVersion})." : check?.Message ?? "Update check failed.";
        }
        finally
        {
            _checkingForUpdates = false;
            CheckUpdatesButton.IsEnabled = true;
        }
    }

    private async Task SilentCheckForUpdatesAsync()
    {
        try
        {
            var check = await _updateService.CheckAsync();
            // Offline results or an unknown latest version leave the status text untouched.
            if (check.IsOffline || check.LatestVersion == null)
                return;

            if (!check.IsUpdateAvailable)
            {
                // The status is overwritten only if an update had been announced, which replaces
                // the stale notice.
                if (!string.IsNullOrWhiteSpace(_lastNotifiedUpdateVersion))
                    StatusText.Text = $"Up to date (v{check.InstalledVersion}).";
                _lastNotifiedUpdateVersion = null;
                return;
            }

            // Example: a tick 30 minutes later that still sees the same available version returns
            // here without touching the status again.
            if (string.Equals(_lastNotifiedUpdateVersion, check.LatestVersion.ToString(), StringComparison.OrdinalIgnoreCase))
                return;

            _lastNotifiedUpdateVersion = check.LatestVersion.ToString();
            StatusText.Text = $"Update available: {check.LatestVersion} — use Check for Updates.";
        }
        catch
        {
            // Silent background check: offline, DNS issues, or hub unreachable must not spam popups.
        }
    }

    private async Task RestoreSavedSessionAsync()
    {
        // With no saved session the default URL stays in the box and the user signs in by hand.
        CraftSavedSession? saved = CraftSessionStore.Load();
        if (saved == null)
        {
            return;
        }

        // A blank saved URL falls back to the default hub.
        _hubUrl = string.IsNullOrWhiteSpace(saved.HubUrl) ? DefaultHubUrl : saved.HubUrl;
        HubUrlBox.Text = _hubUrl;

        try
        {
            var session = await _hubClient.ValidateSessionAsync(_hubUrl, saved.SessionToken);
            // A null session means the hub rejected the token, so the stored session is removed;
            // an exception instead keeps it for a later retry.
            if (session == null)
            {
                CraftSessionStore.Clear();
                return;
            }

            _hubSession = session;
            _signedIn = true;
            UsernameBox.Text = session.Username;
            PasswordBox.Clear();
            LoginPanel.Visibility = Visibility.Collapsed;
            SignedInPanel.Visibility = Visibility.Visible;
            SignedInText.Text = "Signed in as " + session.Username;
            StatusText.Text = "Restored session for " + session.Username + ".";
            ConnectionStatus.Text = "Signed in: " + session.Username;
            _trayIcon.Text = TruncateTrayText("Craft++ — " + session.Username);
        }
        catch
        {
            // Keep saved session; user can retry when Hub is reachable.
        }
    }

    private async void ConnectHubButton_Click(object sender, RoutedEventArgs e) => await ConnectToHubAsync(HubUrlBox.Text.Trim());

    private async Task ConnectToHubAsync(string hubUrl)
    {
        // Requires an absolute https URL, so an http URL or a bare host name is rejected here.
        if (!Uri.TryCreate(hubUrl, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            StatusText.Text = "Enter the Craft++ Hub HTTPS URL.";
            return;
        }

        // Keeps only the scheme, host and port, dropping any path, query or fragment, then trims a
        // trailing slash.
        _hubUrl = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        HubUrlBox.Text = _hubUrl;

        await RefreshGamesAsync();
    }

    private async void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        // The password uses IsNullOrEmpty, so a password made only of spaces is still sent.
        if (string.IsNullOrWhiteSpace(UsernameBox.Text) || string.IsNullOrEmpty(PasswordBox.Password))
        {
            StatusText.Text = "Enter your hub key and password.";
            return;
        }

        try
        {
            StatusText.Text = "Signing in...";
            // Takes the box text as typed, without the https check and normalization done in
            // ConnectToHubAsync.
            _hubUrl = HubUrlBox.Text.Trim();
            _hubSession = await _hubClient.SignInAsync(_hubUrl, UsernameBox.Text.Trim(), PasswordBox.Password);
            // The session is persisted only after SignInAsync returns, so RestoreSavedSessionAsync
            // can reuse its token on the next launch.
            CraftSessionStore.Save(_hubUrl, _hubSession.Username, _hubSession.SessionToken);
            _signedIn = true;
            UsernameBox.Text = _hubSession.Username;
            PasswordBox.Clear();
            StatusText.Text = "Signed in as " + _hubSession.Username + ". This Hub key will be exposed to games as src.key.";
            ConnectionStatus.Text = "Signed in: " + _hubSession.Username;
            _trayIcon.Text = TruncateTrayText("Craft++ — " + _hubSession.Username);
            LoginPanel.Visibility = Visibility.Collapsed;
            SignedInPanel.Visibility = Visibility.Visible;
            SignedInText.Text = "Signed in as " + _hubSession.Username;
            await RefreshGamesAsync();
        }
        catch (Exception ex)
        {
            // Any exception in the block, including one from saving or refreshing, leaves the
            // window signed out.
            StatusText.Text = "Sign in failed: " + ex.Message;
            _signedIn = false;
            _hubSession = null;
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await RefreshGamesAsync();

    private async Task RefreshGamesAsync()
    {
        try
        {
            StatusText.Text = "Loading worlds...";
            _hubUrl = HubUrlBox.Text.Trim();
            // Drops entries with a blank address or a port of zero or less, so every listed world
            // can be joined.
            var games = (await _hubClient.ListGamesAsync(_hubUrl)).Where(g => !string.IsNullOrWhiteSpace(g.ServerAddress) && g.ServerPort > 0).ToArray();
            _games.Clear();
            foreach (var game in games)
                _games.Add(game);
            StatusText.Text = $"{games.Length} world(s) available.";
            ConnectionStatus.Text = "Connected to Craft++ Hub";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not load hub: " + ex.Message;
            ConnectionStatus.Text = "Hub unavailable";
        }
    }

    private void GamesList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The join button is enabled only for an entry with a non-empty address and a positive
        // port.
        ConnectGameButton.IsEnabled = GamesList.SelectedItem is HubEntry { ServerAddress.Length: > 0, ServerPort: > 0 };
    }

    private void ConnectGameButton_Click(object sender, RoutedEventArgs e)
    {
        if (GamesList.SelectedItem is not HubEntry entry)
            return;
        if (!_signedIn || _hubSession == null)
        {
            StatusText.Text = "Sign in to the Hub before joining a game.";
            return;
        }
        // The address is non-null here because RefreshGamesAsync filtered the list. Joins always
        // use TLS, pinned to the entry's certificate fingerprint when it has one.
        OpenSeeker(
            entry.ServerAddress!,
            entry.ServerPort,
            _hubSession.Username,
            _hubSession.SessionToken,
            useTls: true,
            pin: entry.CertificateFingerprint);
    }

    /// <summary>
    /// The seeker window is shown before the connection is awaited, so it is visible while it
    /// connects.
    /// </summary>
    private async void OpenSeeker(string address, int port, string username, string hubSessionToken, bool useTls, string? pin = null)
    {
        var seeker = new CraftSeekerWindow();
        seeker.Show();
        await seeker.ConnectWithHubSessionAsync(address, port, username, hubSessionToken, useTls, pin);
    }

    private void CreateWorldButton_Click(object sender, RoutedEventArgs e)
    {
        var ide = new MainWindow();
        ide.Show();
    }

    private void PublishButton_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "Publishing requires a running Craft++ world. Host a world from Dream Daemon first.";
    }

    private void OpenIdeButton_Click(object sender, RoutedEventArgs e) => new MainWindow().Show();

    private void OpenDaemonButton_Click(object sender, RoutedEventArgs e) => new DaemonWindow().Show();

    private void OpenSeekerButton_Click(object sender, RoutedEventArgs e) => new CraftSeekerWindow().Show();

    private void OpenCommunityButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_signedIn || _hubSession == null)
        {
            StatusText.Text = "Sign in to open Community Chat.";
            return;
        }
        // Chat uses the current _hubUrl, which holds whatever the box contained at the last
        // refresh or sign-in.
        new CommunityWindow(_hubUrl, _hubSession.SessionToken, _hubSession.Username).Show();
    }

    private ContextMenuStrip CreateTrayMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Craft++", null, (_, _) => Dispatcher.Invoke(RestoreFromTray));
        // Exit clears the saved session, so the next launch needs a fresh sign-in, and sets
        // _allowClose so Window_Closing lets the close go through.
        menu.Items.Add("Exit", null, (_, _) => Dispatcher.Invoke(() =>
        {
            CraftSessionStore.Clear();
            _allowClose = true;
            Close();
        }));
        return menu;
    }

    private void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        CraftSessionStore.Clear();
        _signedIn = false;
        _hubSession = null;
        LoginPanel.Visibility = Visibility.Visible;
        SignedInPanel.Visibility = Visibility.Collapsed;
        SignedInText.Text = "";
        StatusText.Text = "Signed out.";
        ConnectionStatus.Text = "Offline";
        _trayIcon.Text = "Craft++";
    }

    private void MinimizeToTrayButton_Click(object sender, RoutedEventArgs e) => MinimizeToTray();

    private void Window_StateChanged(object sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
            MinimizeToTray();
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // When signed out the window closes normally; when signed in, only a set _allowClose lets
        // it close.
        if (_signedIn && !_allowClose)
        {
            e.Cancel = true;
            MinimizeToTray();
        }
    }

    private void Window_Closed(object sender, EventArgs e)
    {
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        // Disposes the icon only when it was extracted for this process, never the shared system
        // icon.
        if (_trayDrawingIcon != System.Drawing.SystemIcons.Application)
            _trayDrawingIcon.Dispose();
    }

    /// <summary>
    /// Lets application shutdown close the window without it being hidden to the tray.
    /// </summary>
    internal void PrepareForShutdown() => _allowClose = true;

    private void MinimizeToTray()
    {
        Hide();
        _trayIcon.Visible = true;
        // Shows a 1500 ms tray balloon naming the signed-in user, or a generic text when no
        // session is held.
        _trayIcon.ShowBalloonTip(1500, "Craft++",
            _signedIn && _hubSession != null
                ? "Still signed in as " + _hubSession.Username + "."
                : "Pager is still running.",
            ToolTipIcon.Info);
    }

    private void RestoreFromTray()
    {
        Show();
        // Show alone would leave a minimized window minimized, so the state is reset to Normal
        // before activating.
        WindowState = WindowState.Normal;
        Activate();
    }

    private static string TruncateTrayText(string value)
    {
        // Keeps at most 63 characters; for example, a 70-character name line is cut to its first
        // 63.
        return value.Length <= 63 ? value : value[..63];
    }

}
