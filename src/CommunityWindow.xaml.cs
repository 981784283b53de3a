/*
 * Shows a chat window fed by a hub: a first refresh runs when the window loads, then a timer
 * refreshes every 5 seconds, appending only messages newer than the last one seen and replacing
 * the online list with the presence ping's reply. Sending posts the trimmed text and refreshes at
 * once rather than waiting for the timer. Failures land in StatusText instead of propagating, and
 * closing the window stops the timer.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;

namespace codelanguage;

public partial class CommunityWindow : Window
{
    private readonly HubClient _hubClient = new();
    private readonly string _hubUrl;
    private readonly string _sessionToken;
    private readonly ObservableCollection<string> _messages = new();
    private readonly DispatcherTimer _pollTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Highest message Id shown so far; it starts at 0, is sent to the hub as the starting point
    /// and drops repeats so each message is appended once.
    /// </summary>
    private long _lastMessageId;

    public CommunityWindow(string hubUrl, string sessionToken, string username)
    {
        InitializeComponent();
        _hubUrl = hubUrl;
        _sessionToken = sessionToken;
        Title = "Craft++ Community Chat — " + username;
        MessagesList.ItemsSource = _messages;
        _pollTimer.Tick += async (_, _) => await RefreshAsync();
        Loaded += async (_, _) =>
        {
            // Refreshing before the timer starts fills the list on open instead of after the first
            // 5-second tick.
            await RefreshAsync();
            _pollTimer.Start();
        };
    }

    private async Task RefreshAsync()
    {
        try
        {
            foreach (var message in await _hubClient.GetChatMessagesAsync(_hubUrl, _lastMessageId))
            {
                // A message whose Id is not above the last seen one is skipped, e.g. Id 7 again
                // after _lastMessageId became 7.
                if (message.Id <= _lastMessageId)
                    continue;
                _lastMessageId = message.Id;
                _messages.Add($"[{message.SentAtUtc.ToLocalTime():HH:mm}] {message.Username}: {message.Text}");
            }
            if (_messages.Count > 0)
                MessagesList.ScrollIntoView(_messages[^1]);
            // The ping's reply becomes the online list on every refresh; a successful pass clears
            // any earlier error text.
            OnlineList.ItemsSource = await _hubClient.PingPresenceAsync(_hubUrl, _sessionToken);
            StatusText.Text = "";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Hub unavailable: " + ex.Message;
        }
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        var text = MessageInput.Text.Trim();
        if (text.Length == 0)
            return;

        // Disabled while sending so a second click cannot post the same text twice; the finally
        // block re-enables it on every path, the early return included.
        SendButton.IsEnabled = false;
        try
        {
            // A null reply counts as rejection; the input keeps its text so it can be sent again
            // after signing in.
            if (await _hubClient.SendChatAsync(_hubUrl, _sessionToken, text) == null)
            {
                StatusText.Text = "The Hub did not accept the message. Sign in again from the Pager.";
                return;
            }
            MessageInput.Clear();
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not send: " + ex.Message;
        }
        finally
        {
            SendButton.IsEnabled = true;
        }
    }

    private void Window_Closed(object sender, EventArgs e) => _pollTimer.Stop();
}
