/*
 * Handles the chat box and shutdown for a game window. Pressing Enter in the chat input sends the
 * text one of three ways: a slash command goes to a local handler, plain text goes out as a chat
 * message over an active network session, and with no session the text is echoed and run through
 * the player's "Say" verb. Verbs become remote procedure calls in a remote session; otherwise they
 * run through the interpreter on a worker thread, and UI updates are marshalled back through the
 * Dispatcher. Closing the window closes its sub-windows, disconnects, stops the game loop, clears
 * drawing state and unregisters the window from the shared list.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

namespace codelanguage
{
    public partial class CraftSeekerWindow : Window
    {
        private void ChatInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(ChatInput.Text))
            {
                var text = ChatInput.Text;
                // The box is cleared before dispatching, so it ends up empty even when the command
                // or send fails.
                ChatInput.Text = "";

                if (text.StartsWith("/"))
                {
                    HandleCommand(text);
                }
                else if (_networkSession != null)
                {
                    try
                    {
                        // Messages longer than 512 characters are rejected here and never sent; a
                        // message of exactly 512 characters still goes through.
                        if (text.Length > 512)
                        {
                            AppendChat("[ERROR] Chat messages can contain up to 512 characters.");
                            return;
                        }
                        _networkSession.Client.Send(new NetworkMessage(MessageType.Chat, _networkSession.ClientId)
                        {
                            Data = new Dictionary<string, object>
                            {
                                ["message"] = text
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        AppendChat("[ERROR] Could not send chat: " + ex.Message);
                    }
                }
                else
                {
                    // With no network session the text is echoed locally and passed as the single
                    // string argument to the Say verb.
                    AppendChat("> " + text + "\n");
                    ExecuteVerb("Say", text);
                }
                ChatScroll.ScrollToBottom();
                e.Handled = true;
            }
        }

        private void HandleCommand(string command)
        {
            // Splitting on single spaces turns doubled spaces into empty parts, so "/move  1 2"
            // gives an empty parts[1] that fails to parse, and the move is skipped without output.
            var parts = command.Split(' ');
            // Only the command word is lowercased, so "/MOVE 1 2" matches "/move".
            var cmd = parts[0].ToLower();
            
            switch (cmd)
            {
                case "/move":
                case "/m":
                    if (parts.Length >= 3 && 
                        int.TryParse(parts[1], out int dx) && 
                        int.TryParse(parts[2], out int dy))
                    {
                        AppendChat($"Moving ({dx}, {dy})\n");
                        if (_player != null)
                        {
                            // Missing coordinates count as 0; for example, "/m 2 -1" with x=5 and
                            // y=3 sets x to 7 and y to 2.
                            var x = _player.GetVar("x")?.ToNumber() ?? 0;
                            var y = _player.GetVar("y")?.ToNumber() ?? 0;
                            _player.SetVar("x", CraftValue.FromNumber(x + dx));
                            _player.SetVar("y", CraftValue.FromNumber(y + dy));
                            RenderWorld();
                        }
                    }
                    break;
                    
                case "/clear":
                    ChatOutput.Text = "";
                    break;
                    
                case "/help":
                    AppendChat("Commands:\n");
                    AppendChat("  /move dx dy - Move player\n");
                    AppendChat("  Arrow keys / WASD - Move controlled mob\n");
                    AppendChat("  /clear - Clear chat\n");
                    AppendChat("  /help - Show this help\n");
                    break;
                    
                default:
                    AppendChat("Unknown command: " + cmd + "\n");
                    break;
            }
            ChatScroll.ScrollToBottom();
        }

        private void ExecuteVerb(string verbName, string? arg = null)
        {
            // Without a player or a connection the verb is dropped silently.
            if (_player == null || !_isConnected) return;

            if (IsRemoteSession)
            {
                try
                {
                    if (arg != null)
                        _networkSession!.SendProcedureCall(verbName, arg);
                    else
                        _networkSession!.SendProcedureCall(verbName);
                }
                catch (Exception ex)
                {
                    AppendChat($"[ERROR] {ex.Message}\n");
                    ChatScroll.ScrollToBottom();
                }
                return;
            }

            // The interpreter runs off the UI thread, so every UI update below goes through
            // Dispatcher.Invoke.
            Task.Run(async () =>
            {
                try
                {
                    var args = new List<CraftValue>();
                    if (arg != null)
                        args.Add(CraftValue.FromString(arg));

                    var client = _interpreter.GetClient();
                    // The player is the default target; the client is used only when the player
                    // lacks the verb and the client has it.
                    await _interpreter.CallProc(_player.GetProc(verbName) == null && client?.GetProc(verbName) != null ? client : _player, verbName, args.ToArray()); // a client/verb runs on the client

                    Dispatcher.Invoke(() =>
                    {
                        RenderWorld();
                        UpdateWorldInfo();
                    });
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() =>
                    {
                        AppendChat($"[ERROR] {ex.Message}\n");
                        ChatScroll.ScrollToBottom();
                    });
                }
            });
        }

        protected override void OnClosed(EventArgs e)
        {
            // Iterating over a copy keeps the loop valid even if closing a sub-window removes it
            // from the list.
            foreach (var subWindow in _runtimeSubWindows.ToArray())
                subWindow.Close();
            _runtimeSubWindows.Clear();
            // Clearing the flag first makes any later ExecuteVerb call return early while teardown
            // proceeds.
            _isConnected = false;
            DisconnectNetworkSession();
            _gameLoop?.Stop();
            _mapDrawing.Children.Clear();
            if (_mapImage != null) _mapImage.Source = null;
            if (_hoverHighlight != null) _hoverHighlight.Visibility = Visibility.Collapsed;
            lock (_allWindowsLock)
            {
                // Under the shared lock, this removes this window's entry and also prunes every
                // weak reference whose target has already been collected.
                _allWindows.RemoveAll(w => !w.TryGetTarget(out var target) || target == this);
            }
            base.OnClosed(e);
        }
    }
}
