/*
 * Manages one client connection to a game server: ConnectAsync opens a TCP socket, wraps it in TLS
 * for non-loopback hosts unless told otherwise, and starts a background receive loop that raises
 * MessageReceived for each framed message read. Send and SendAsync frame messages through
 * NetworkTransportFraming and serialize writes on one semaphore, so frames from different callers
 * never interleave. Connect and disconnect bodies are serialized by a second semaphore, while a
 * monitor lock guards the swap of the socket, receive task and cancellation source. The
 * Disconnected event fires at most once per connection, from whichever of the receive loop or
 * DisconnectAsync finishes first. The login helpers build LoginRequest messages, and
 * ApplyLoginResponse copies the server's reply into AuthenticationState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace codelanguage
{
    public class NetworkClient : IDisposable
    {
        /// <summary>
        /// Guards the socket, receive task and cancellation source together, so connect, disconnect
        /// and the receive loop see them change as a set.
        /// </summary>
        private readonly object _socketLock = new();
        /// <summary>
        /// One permit shared by the sync and async send paths, so one whole frame is written and
        /// flushed before the next begins.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        /// <summary>
        /// Lets only one ConnectAsync or DisconnectAsync body run at a time; SemaphoreSlim is not
        /// reentrant, so neither body may call the other while holding it.
        /// </summary>
        private readonly SemaphoreSlim _lifecycleLock = new(1, 1);

        private TcpClient? _socket;
        private Stream? _stream;
        private Task? _receiveTask;
        private CancellationTokenSource? _receiveCancellation;
        private volatile bool _isConnected;
        /// <summary>
        /// Holds 0 or 1 and is an int so Interlocked.Exchange can test and set it in one step;
        /// ConnectAsync resets it to 0.
        /// </summary>
        private volatile int _disconnectSignaled;
        private volatile bool _disposed;

        /// <summary>
        /// Null means decide from the host: TLS for remote hosts, plain TCP for loopback.
        /// </summary>
        public bool? UseTls { get; set; }

        /// <summary>
        /// Read inside the certificate callback, so its value at handshake time is the one passed
        /// to the validator.
        /// </summary>
        public string? TrustedPublicKeySha256 { get; set; }

        /// <summary>
        /// False when the connection is plain TCP or no stream is open.
        /// </summary>
        public bool IsEncrypted => _stream is SslStream { IsEncrypted: true };

        public int Port { get; private set; }
        public string Host { get; private set; } = string.Empty;
        public bool IsConnected { get => _isConnected; private set => _isConnected = value; }
        public ClientAuthenticationState AuthenticationState { get; } = new ClientAuthenticationState();
        public ConnectionManager ServerConnections { get; }

        public event Action<NetworkMessage>? MessageReceived;
        public event Action? Disconnected;
        public event Action<NetworkMessage>? DisconnectedReason;
        
        public async Task ConnectAsync(
            string host,
            int port,
            CancellationToken cancellationToken = default)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(NetworkClient));
            if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException("The server host must be supplied.", nameof(host));
            if (port <= 0 || port > 65535) throw new ArgumentOutOfRangeException(nameof(port));
            if (IsConnected) return;
            // Runs before the lifecycle lock is taken because DisconnectAsync takes that lock
            // itself. This covers a socket left behind after the receive loop ended on a remote
            // close.
            if (_socket is not null) await DisconnectAsync().ConfigureAwait(false);
            await _lifecycleLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Checked again because another caller may have disposed the client or connected
                // while this one waited for the lock.
                if (_disposed) throw new ObjectDisposedException(nameof(NetworkClient));
                if (IsConnected) return;
                Host = host;
                Port = port;
                var loopback = string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) || (IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address));
                bool tlsRequired = UseTls ?? !loopback;
                if (!tlsRequired && !loopback) throw new InvalidOperationException("Remote game connections require TLS.");

                // One 15-second budget covers both the TCP connect and the TLS handshake; linking
                // it keeps the caller's token able to cancel sooner.
                using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                connectTimeout.CancelAfter(TimeSpan.FromSeconds(15));
                var socket = new TcpClient();
                Stream? stream = null;
                // On any failure the half-built stream and socket are disposed and the exception
                // is rethrown before any field is set, so the client stays disconnected.
                try
                {
                    ConfigureSocket(socket);
                    await socket.ConnectAsync(host, port, connectTimeout.Token).ConfigureAwait(false);
                    stream = socket.GetStream();
                    if (tlsRequired)
                    {
                        // Passing false makes disposing the SslStream also dispose the network
                        // stream beneath it.
                        var ssl = new SslStream(stream, false, (_, certificate, _, errors) => GameTransportSecurity.ValidateCertificate(host, certificate, errors, TrustedPublicKeySha256));
                        stream = ssl;
                        await ssl.AuthenticateAsClientAsync(
                            new SslClientAuthenticationOptions
                            {
                                TargetHost = host,
                                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
                            },
                            connectTimeout.Token).ConfigureAwait(false);
                    }
                }
                catch { stream?.Dispose(); socket.Dispose(); throw; }
                lock (_socketLock)
                {
                    if (_socket is not null) throw new InvalidOperationException("A TCP client connection is already active.");
                    // Re-arms the one-shot Disconnected signal for the new connection.
                    Interlocked.Exchange(ref _disconnectSignaled, 0);
                    _socket = socket;
                    _stream = stream;
                    IsConnected = true;
                    var source = new CancellationTokenSource();
                    _receiveCancellation = source;
                    // Started inside the lock; Monitor is reentrant and the loop runs
                    // synchronously until its first await, so it reads the socket and stream just
                    // stored.
                    _receiveTask = ReceiveLoopAsync(_receiveCancellation.Token);
                }
            }
            finally
            {
                _lifecycleLock.Release();
            }
        }

       
        /// <summary>
        /// Sends synchronously through Send, so it throws if the client is not connected.
        /// </summary>
        public void SendLoginRequest(string username, string password)
        {
            var loginMsg = new NetworkMessage(MessageType.LoginRequest)
            {
                Data = new Dictionary<string, object>
                {
                    {"username", username},
                    {"password", password}
                }
            };
            Send(loginMsg);
        }

        /// <summary>
        /// Uses the same message type as password login but sends a hubSessionToken entry in place
        /// of a password.
        /// </summary>
        public void SendHubLoginRequest(string username, string hubSessionToken)
        {
            Send(new NetworkMessage(MessageType.LoginRequest)
            {
                Data = new Dictionary<string, object>
                {
                    {"username", username},
                    {"hubSessionToken", hubSessionToken}
                }
            });
        }

        /// <summary>
        /// A message of another type returns false and leaves the authentication state untouched.
        /// Success needs a boxed bool true, so a string "true" counts as failure. The user id must
        /// be a boxed int; a long 42 yields 0.
        /// </summary>
        public bool ApplyLoginResponse(NetworkMessage response)
        {
            if (response.Type != MessageType.LoginResponse)
            {
                return false;
            }

            bool success =
                response.Data.TryGetValue("success", out var successObj) &&
                successObj is bool successBool &&
                successBool;

            // A missing key or a null value both give an empty token.
            string sessionToken = response.Data.TryGetValue("sessionToken", out var tokenObj)
                ? tokenObj?.ToString() ?? string.Empty
                : string.Empty;

            int userId = response.Data.TryGetValue("userId", out var userObj) && userObj is int parsedUserId
                ? parsedUserId
                : 0;

            string username = response.Data.TryGetValue("username", out var usernameObj)
                ? usernameObj?.ToString() ?? string.Empty
                : string.Empty;

            if (success)
            {
                this.AuthenticationState.SetAuthenticated(userId, username, sessionToken);
            }
            else
            {
                // Any failed login response clears earlier authentication.
                this.AuthenticationState.ClearAuthentication();
            }

            return success;
        }
        
        /// <summary>
        /// Framing runs before the lock is taken. Wait blocks the calling thread until any other
        /// send finishes.
        /// </summary>
        public void Send(NetworkMessage message)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            if (_disposed) throw new ObjectDisposedException(nameof(NetworkClient));
            var framed = NetworkTransportFraming.Frame(message);
            _sendLock.Wait();
            try
            {
                // Checked inside the lock because a disconnect may have happened while this call
                // waited.
                if (Volatile.Read(ref _socket) is null || !IsConnected) throw new InvalidOperationException("Client is not connected.");
                // Copied to a local because DisconnectAsync clears _stream without taking the send
                // lock.
                var stream = _stream;
                if (stream is null) throw new IOException("Connection closed.");
                stream.Write(framed, 0, framed.Length);
                stream.Flush();
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Argument checks and framing run before the task is created, so these errors are thrown
        /// directly to the caller rather than stored in the returned task.
        /// </summary>
        public Task SendAsync(NetworkMessage message, CancellationToken cancellationToken = default)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            if (_disposed) throw new ObjectDisposedException(nameof(NetworkClient));
            cancellationToken.ThrowIfCancellationRequested();
            var framed = NetworkTransportFraming.Frame(message);
            return SendFramedAsync(framed, cancellationToken);
        }

        private async Task SendFramedAsync(byte[] framed, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // If cancelled while waiting, the permit is never taken, so the finally block is not
            // reached and nothing is released.
            await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (Volatile.Read(ref _socket) is null || !IsConnected) throw new InvalidOperationException("Client is not connected.");
                var stream = _stream;
                if (stream is null) throw new IOException("Connection closed.");
                await stream.WriteAsync(framed, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Returns at once when nothing is connected, so repeated calls and the disconnect at the
        /// start of ConnectAsync cost nothing.
        /// </summary>
        public async Task DisconnectAsync()
        {
            if (!IsConnected && _socket is null && _receiveTask is null) return;
            await _lifecycleLock.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                if (!IsConnected && _socket is null && _receiveTask is null) return;
                TcpClient? socket;
                Task? receiveTask;
                CancellationTokenSource? cancellation;
                // Fields are detached under the lock so the receive loop and a new connect never
                // see a half-cleared connection.
                lock (_socketLock)
                {
                    socket = _socket;
                    receiveTask = _receiveTask;
                    cancellation = _receiveCancellation;
                    _socket = null;
                    _receiveTask = null;
                    _receiveCancellation = null;
                    IsConnected = false;
                }
                // Cancelling and then disposing the stream ends the loop's pending read, so
                // awaiting the receive task below can finish.
                cancellation?.Cancel();
                try { _stream?.Dispose(); } catch { }
                _stream = null;
                try { socket?.Close(); } catch { }
                if (receiveTask is not null)
                {
                    // The loop already catches these exception types; any other exception escapes
                    // DisconnectAsync before Disconnected is raised here.
                    try { await receiveTask.ConfigureAwait(false); }
                    catch (OperationCanceledException) { }
                    catch (IOException) { }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }
                }
                try { socket?.Close(); } catch { }
                try { cancellation?.Dispose(); } catch { }
                // Does nothing if the receive loop already raised Disconnected for this
                // connection.
                TryInvokeDisconnected();
            }
            finally
            {
                _lifecycleLock.Release();
            }
        }

        private void TryInvokeDisconnected()
        {
            if (Interlocked.Exchange(ref _disconnectSignaled, 1) == 0)
            {
                try { Disconnected?.Invoke(); } catch { }
            }
        }

        /// <summary>
        /// Each option is set on its own and failures are ignored, so an unsupported option never
        /// stops the connect.
        /// </summary>
        private static void ConfigureSocket(TcpClient socket)
        {
            if (socket is null) return;
            try { socket.NoDelay = true; } catch { }
            try { socket.ReceiveBufferSize = 65536; } catch { }
            try { socket.SendBufferSize = 65536; } catch { }
            try { socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); } catch { }
        }

        /// <summary>
        /// Ends on cancellation, a lost socket, a null message or an I/O error. Subscriber
        /// exceptions are swallowed so they cannot end the loop. On exit it only marks the client
        /// disconnected and raises the event; the socket stays set until DisconnectAsync runs.
        /// </summary>
        private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
        {
            TcpClient? socket;
            lock (_socketLock) { socket = _socket; }
            if (socket is null) return;
            try
            {
                var stream = _stream;
                if (stream is null) return;
                while (!cancellationToken.IsCancellationRequested && socket.Connected)
                {
                    var message = await NetworkTransportFraming.ReadAsync(stream, cancellationToken).ConfigureAwait(false);
                    if (message is null) break;
                    try { MessageReceived?.Invoke(message); }
                    catch { }
                }
            }
            catch (OperationCanceledException) { }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                IsConnected = false;
                TryInvokeDisconnected();
            }
        }
        /// <summary>
        /// Blocks on DisconnectAsync, marks the client disposed even if that fails, then disposes
        /// both semaphores. Later sends throw ObjectDisposedException from their first checks.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            try
            {
                DisconnectAsync().GetAwaiter().GetResult();
            }
            catch
            {
                /* shutdown cleanup must not throw */
            }
            finally
            {
                _disposed = true;
            }

            try
            {
                _sendLock.Dispose();
            }
            catch
            {
                /* shutdown cleanup must not throw */
            }

            try { _lifecycleLock.Dispose(); }
            catch { /* disposal paths must be best-effort */ }
        }
    }
}
