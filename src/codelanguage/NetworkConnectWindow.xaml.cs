/*
 * A connection dialog that collects a server address, port, username, password, TLS choice and
 * certificate pin, and can prefill them from a hub's list of published games. When the window
 * loads (if LoadHubOnOpen is set) or the load button is clicked, games are fetched from the hub
 * URL and only entries with an address and a positive port are listed. Picking one copies its
 * address, port and fingerprint into the fields and turns TLS on. Connect sets DialogResult to
 * true once an address and username are present, and the caller then reads the public properties.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace codelanguage
{
    public partial class NetworkConnectWindow : Window
    {
        private readonly HubClient _hubClient = new(null);
        /// <summary>
        /// Stops overlapping fetches when Loaded and a click, or repeated clicks, arrive together;
        /// the finally block clears it even after a failure.
        /// </summary>
        private bool _loadingGames;

        public string Address
        {
            get { return AddressBox.Text.Trim(); }
            set { AddressBox.Text = value; }
        }

        public bool LoadHubOnOpen { get; set; } = true;

        public string Username
        {
            get { return UsernameBox.Text.Trim(); }
        }

        public string Password
        {
            get { return PasswordBox.Password; }
        }

        public int Port
        {
            get
            {
                // Empty or non-numeric text falls back to 6112, but the number is not
                // range-checked, so "0" or "70000" passes through.
                if (!int.TryParse(PortBox.Text, out int port))
                {
                    return 6112;
                }

                return port;
            }
            set { PortBox.Text = value.ToString(); }
        }

        public bool? UseTls
        {
            // An unchecked box yields null, not false.
            get { return SecureConnectionBox.IsChecked == true ? true : null; }
            set { SecureConnectionBox.IsChecked = value == true; }
        }

        public string PublicKeyPin
        {
            get { return string.IsNullOrWhiteSpace(CertificatePinBox.Text) ? null : CertificatePinBox.Text.Trim(); }
            set { CertificatePinBox.Text = value ?? ""; }
        }

        public NetworkConnectWindow()
        {
            InitializeComponent();
            HubUrlBox.Text = HubClient.DefaultHubUrl;
            Port = 6112;
            AddressBox.Focus();
            AddressBox.SelectAll();
            // The click handler is reused for Loaded and tells the two apart by e.RoutedEvent.
            Loaded += LoadGamesButton_Click;
        }

        private async void LoadGamesButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the Loaded-triggered fetch obeys LoadHubOnOpen; a manual click always fetches
            // unless one is already running.
            if ((!LoadHubOnOpen && e.RoutedEvent == LoadedEvent) || _loadingGames)
            {
                return;
            }
            _loadingGames = true;
            try
            {
                ErrorText.Text = "Loading public games...";
                var games = await _hubClient.ListGamesAsync(HubUrlBox.Text);
                // For example, an entry with port 0 or a blank address is left out.
                var playable = games.Where(
                    game => !string.IsNullOrWhiteSpace(game.ServerAddress) && game.ServerPort > 0
                ).ToArray();
                GamesBox.ItemsSource = playable;
                ErrorText.Text = playable.Length == 0
                    ? "No published games with a server address were found."
                    : "Select a game, then sign in to connect.";
            }
            catch (Exception ex)
            {
                ErrorText.Text = "Could not load hub: " + ex.Message;
            }
            finally
            {
                _loadingGames = false;
            }
        }

        private void GamesBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (GamesBox.SelectedItem is not HubEntry game)
            {
                return;
            }

            AddressBox.Text = game.ServerAddress;
            PortBox.Text = game.ServerPort.ToString();
            // A null fingerprint empties the pin box through the setter.
            PublicKeyPin = game.CertificateFingerprint;
            UseTls = true;
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // The password is not required here and may be empty.
            if (string.IsNullOrWhiteSpace(Address) || string.IsNullOrWhiteSpace(Username))
            {
                ErrorText.Text = "Enter a server address and a username.";
                return;
            }
            DialogResult = true;
        }
    }
}
