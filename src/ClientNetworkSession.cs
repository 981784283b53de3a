/*
 * Wraps a NetworkClient transport with session state. ConnectAsync opens the transport, marks the
 * connection and starts a background heartbeat loop; LoginAsync or LoginWithHubSessionAsync then
 * sends a request and waits for the response, which arrives through HandleTransportMessage. Each
 * inbound message, from the transport event or pushed in through HandleMessage, first updates the
 * client id, authentication, heartbeat and latency or resource bundle according to its type, then
 * goes to the replication manager and finally to MessageReceived. Disconnects started by the
 * caller or by the transport share one lifecycle task, so cleanup and the Disconnected event
 * happen once per connection. Procedure calls require an authenticated session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace codelanguage
{
    /// <summary>
    /// Client-side networking orchestration layer.
    ///
    /// Responsibilities:
    /// - Connect/disconnect lifecycle via NetworkClient.
    /// - Login handshake and authenticated session state.
    /// - Inbound replication object create/update/remove.
    /// - RPC call generation for the current player object.
    /// - Heartbeat loop management.
    /// - UI-friendly state and events for connection/auth/replication updates.
    /// - Safe disposal of tasks, handlers, and transport.
    /// </summary>
    public class ClientNetworkSession : IDisposable
    {
        /// <summary>
        /// Cancelled only by Dispose; it is linked into every heartbeat token, so disposing stops a
        /// running heartbeat loop whatever the per-connection source is doing.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        private readonly object _pendingLoginLock = new object();
        private readonly object _connectionLifecycleLock = new object();
        /// <summary>
        /// Recreated on each successful connect as a child of _lifetime and cancelled by the
        /// disconnect lifecycle, so each connection has its own heartbeat loop.
        /// </summary>
        private CancellationTokenSource _heartbeatCancellation;
        private Task _heartbeatTask;
        /// <summary>
        /// Holds the one outstanding login wait; HandleTransportMessage completes it when a
        /// LoginResponse arrives, and every access goes through _pendingLoginLock.
        /// </summary>
        private TaskCompletionSource<NetworkMessage> _pendingLogin;
        /// <summary>
        /// Shared task for the current connection's disconnect; ConnectAsync sets it back to null
        /// so a later disconnect can run again.
        /// </summary>
        private Task _disconnectLifecycleTask;
        /// <summary>
        /// Set by the first lifecycle run to reach its finally block, so state is cleared and
        /// Disconnected raised only once until the next connect resets it.
        /// </summary>
        private volatile bool _disconnectLifecycleStarted;

        /// <summary>
        /// Any null argument gets a default instance, which is why the parameterless subclasses
        /// pass four nulls. The two transport handlers subscribed here are removed again in
        /// Dispose.
        /// </summary>
        public ClientNetworkSession(NetworkClient client = null, ClientReplicationManager replication = null, ClientConnectionState connection = null, ClientAuthenticationState authentication = null)
        {
            Client = client ?? new NetworkClient();
            Replication = replication ?? new ClientReplicationManager();
            Connection = connection ?? new ClientConnectionState();
            Authentication = authentication ?? new ClientAuthenticationState();

            Client.MessageReceived += HandleTransportMessage;
            Client.Disconnected += HandleTransportDisconnected;
            // The lambdas read the event fields when raised, so subscribers added after
            // construction are still reached, and InvokeSafely keeps one throwing subscriber from
            // blocking the rest.
            Replication.ObjectSpawned += replicatedObject => InvokeSafely(ObjectSpawned, replicatedObject);
            Replication.ObjectUpdated += replicatedObject => InvokeSafely(ObjectUpdated, replicatedObject);
            Replication.ObjectDespawned += objectId => InvokeSafely(ObjectDespawned, objectId);
        }

        public NetworkClient Client { get; }
        public ClientReplicationManager Replication { get; }
        public ClientAuthenticationState Authentication { get; }
        public ClientConnectionState Connection { get; }

        /// <summary>
        /// IsAuthenticated reads the Authentication object, which is separate from the
        /// Connection.IsAuthenticated flag that login and disconnect also set.
        /// </summary>
        public bool IsConnected => Connection.IsConnected;
        public bool IsAuthenticated => Authentication.IsAuthenticated;
        public int ClientId => Connection.ClientId;

        /// <summary>Player's own replicated object id (server-assigned).</summary>
        public int PlayerObjectId { get; private set; }

        /// <summary>Verbs the server tells us are callable from the client.</summary>
        public IReadOnlyList<RemoteVerb> RemoteVerbs { get; private set; } = Array.Empty<RemoteVerb>();
        /// <summary>
        /// Read on every heartbeat loop iteration and by Tick, so a change takes effect at the next
        /// wait.
        /// </summary>
        public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>The project resource bundle received from the server;
        /// null until a bundle arrives.</summary>
        public byte[] ResourceBundle { get; private set; }

        /// <summary>
        /// Collects resource-bundle push, chunk and end messages; it is reset on connect and on
        /// transport disconnect so a partial bundle never carries over.
        /// </summary>
        private readonly ResourceBundleTransfer.Receiver _resourceBundleReceiver =
            new ResourceBundleTransfer.Receiver();

        /// <summary>
        /// Raised directly rather than through InvokeSafely, so a throwing subscriber stops later
        /// subscribers; HandleTransportMessage swallows the exception.
        /// </summary>
        public event Action<NetworkMessage> MessageReceived;
        public event Action<ClientReplicatedObject> ObjectSpawned;
        public event Action<ClientReplicatedObject> ObjectUpdated;
        public event Action<int> ObjectDespawned;
        public event Action Connected;
        public event Action Disconnected;
        public event Action<byte[]> ResourceBundleReceived;

        /// <summary>
        /// When already connected it returns true and changes nothing. Otherwise the bundle and
        /// verbs are cleared before the transport connects, so data from an earlier server is not
        /// visible. If Client.ConnectAsync throws, the exception propagates and IsConnected stays
        /// false, although ServerAddress and ServerPort are already updated. Every path that does
        /// not throw returns true.
        /// </summary>
        public async Task<bool> ConnectAsync(string host, int port, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException("The server host must be supplied.", nameof(host));
            if (port <= 0 || port > 65535) throw new ArgumentOutOfRangeException(nameof(port));
            if (Connection.IsConnected) return true;

            Connection.ServerAddress = host;
            Connection.ServerPort = port;
            ResourceBundle = null;
            _resourceBundleReceiver.Reset();
            RemoteVerbs = Array.Empty<RemoteVerb>();

            await Client.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
            lock (_connectionLifecycleLock)
            {
                _disconnectLifecycleTask = null;
                _disconnectLifecycleStarted = false;
            }
            // The previous connection's heartbeat source is disposed here and replaced with a new
            // one linked to _lifetime.
            _heartbeatCancellation?.Dispose();
            _heartbeatCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);

            Connection.IsConnected = true;
            Connection.ConnectedAt = DateTime.UtcNow;
            Connection.LastHeartbeat = DateTime.UtcNow;
            InvokeSafely(Connected);

            // Not awaited; the loop sends its first heartbeat only after one full
            // HeartbeatInterval, and the disconnect lifecycle awaits it after cancelling.
            _heartbeatTask = HeartbeatLoopAsync(_heartbeatCancellation.Token);
            return true;
        }

        public Task<bool> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
        {
            return LoginCoreAsync(username, password, hubSessionToken: null, cancellationToken);
        }

        public Task<bool> LoginWithHubSessionAsync(string username, string hubSessionToken, CancellationToken cancellationToken = default)
        {
            return LoginCoreAsync(username, password: null, hubSessionToken, cancellationToken);
        }

        /// <summary>
        /// Sends the request, then races the pending completion source against a 60-second delay.
        /// The response itself is delivered by HandleTransportMessage, which also stores the player
        /// id, verbs and credentials before completing the wait.
        /// </summary>
        private async Task<bool> LoginCoreAsync(string username, string password, string hubSessionToken, CancellationToken cancellationToken)
        {
            if (!Connection.IsConnected)
            {
                throw new InvalidOperationException("The client must be connected before logging in.");
            }

            TaskCompletionSource<NetworkMessage> pendingLogin;
            lock (_pendingLoginLock)
            {
                // A completed source left from an earlier attempt is simply replaced; only one
                // still waiting blocks a new login.
                if (_pendingLogin != null && !_pendingLogin.Task.IsCompleted)
                {
                    throw new InvalidOperationException("A login request is already pending.");
                }
                // Asynchronous continuations keep TrySetResult, called under the lock on the
                // receive path, from running this method's continuation inline on that thread.
                _pendingLogin = new TaskCompletionSource<NetworkMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
                pendingLogin = _pendingLogin;
            }

            NetworkMessage response;
            try
            {
                // An empty or whitespace hub token falls back to a password login, and a null
                // password is sent as an empty string.
                if (string.IsNullOrWhiteSpace(hubSessionToken))
                {
                    Client.SendLoginRequest(username, password ?? string.Empty);
                }
                else
                {
                    Client.SendHubLoginRequest(username, hubSessionToken);
                }
                // If the token is cancelled, the delay completes first as cancelled, and the
                // IsCancellationRequested check tells cancellation apart from a plain timeout.
                var timeout = Task.Delay(60000, cancellationToken);
                var completed = await Task.WhenAny(pendingLogin.Task, timeout).ConfigureAwait(false);
                if (completed != pendingLogin.Task)
                {
                    if (cancellationToken.IsCancellationRequested) throw new OperationCanceledException(cancellationToken);
                    throw new TimeoutException("The login response was not received before the heartbeat timeout expired.");
                }
                response = await pendingLogin.Task.ConfigureAwait(false);
            }
            catch
            {
                // Clears the field only if it still holds this attempt's source, so another
                // attempt's wait is never discarded.
                lock (_pendingLoginLock)
                {
                    if (ReferenceEquals(_pendingLogin, pendingLogin))
                    {
                        _pendingLogin = null;
                    }
                }
                throw;
            }
            lock (_pendingLoginLock)
            {
                _pendingLogin = null;
            }
            // Success is decided by Client.ApplyLoginResponse on the received message; a failure
            // also clears the stored credentials.
            bool success = Client.ApplyLoginResponse(response);
            if (success) { Connection.IsAuthenticated = true; }
            else { Connection.IsAuthenticated = false; Authentication.ClearAuthentication(); }
            return success;
        }

        /// <summary>
        /// Lets callers feed messages through the same path as the transport; only a null message
        /// throws, because processing errors are swallowed inside HandleTransportMessage.
        /// </summary>
        public void HandleMessage(NetworkMessage message)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            HandleTransportMessage(message);
        }

        /// <summary>
        /// Always returns true, so the result does not show whether the message was actually
        /// applied.
        /// </summary>
        public bool ApplyMessage(NetworkMessage message) { HandleMessage(message); return true; }
        public void ProcessMessage(NetworkMessage message) { HandleMessage(message); }
        public void ReceiveMessage(NetworkMessage message) { HandleMessage(message); }

        /// <summary>Calls a procedure on the player's own object (PlayerObjectId).</summary>
        public long SendProcedureCall(string procName, params object[] args)
        {
            // PlayerObjectId stays 0 until a LoginResponse carries a playerObjectId.
            return SendProcedureCall(PlayerObjectId, procName, args);
        }

        /// <summary>Calls a procedure registered via RpcCallRegistry on the
        /// server, targeting the given replicated object.</summary>
        public long SendProcedureCall(int targetObjectId, string procName, params object[] args)
        {
            // Both checks run before a call id is generated. The generated id is placed in the
            // call message and also returned, and null args become an empty array.
            if (string.IsNullOrWhiteSpace(procName)) throw new ArgumentException("A procedure name is required.", nameof(procName));
            if (!Connection.IsAuthenticated) throw new InvalidOperationException("The session must be authenticated before calling world procedures.");
            long callId = Replication.Rpc.GenerateCallId();
            Client.Send(Replication.Rpc.CreateCallMessage(callId, procName, targetObjectId, args ?? Array.Empty<object>()));
            return callId;
        }

        /// <summary>
        /// Parses the server's verbs payload. Each entry is a dictionary
        /// {name,label,category,parameters:[{name,type}...]}. Legacy plain-string
        /// entries are tolerated.
        /// </summary>
        private static IReadOnlyList<RemoteVerb> ParseRemoteVerbs(object raw)
        {
            // Input that is not an enumerable of objects, including null when the verbs key is
            // missing, gives an empty list. Dictionary entries with no name and parameters with no
            // name are skipped. For example, {name:"look"} becomes Name "look", Label "look",
            // Category "" and no parameters, while a plain string "say" sets only Name and Label.
            if (!(raw is IEnumerable<object> list)) return Array.Empty<RemoteVerb>();
            var result = new List<RemoteVerb>();
            foreach (var item in list)
            {
                if (item is Dictionary<string, object> dict)
                {
                    string name = dict.TryGetValue("name", out var n) ? n?.ToString() ?? string.Empty : string.Empty;
                    if (name.Length == 0) continue;
                    var parameters = new List<RemoteVerbParameter>();
                    if (dict.TryGetValue("parameters", out var p) && p is IEnumerable<object> pe)
                    {
                        foreach (var pi in pe)
                        {
                            if (pi is Dictionary<string, object> pd)
                            {
                                string pname = pd.TryGetValue("name", out var pn) ? pn?.ToString() ?? string.Empty : string.Empty;
                                if (pname.Length == 0) continue;
                                string ptype = pd.TryGetValue("type", out var pt) ? pt?.ToString() ?? string.Empty : string.Empty;
                                parameters.Add(new RemoteVerbParameter { Name = pname, Type = ptype });
                            }
                        }
                    }
                    string category = dict.TryGetValue("category", out var c) ? c?.ToString() ?? string.Empty : string.Empty;
                    // A missing label key or a null label value both fall back to the verb name.
                    string label = dict.TryGetValue("label", out var l) ? l?.ToString() ?? name : name;
                    result.Add(new RemoteVerb { Name = name, Label = label, Category = category, Parameters = parameters });
                }
                else if (item is string s && s.Length > 0)
                {
                    result.Add(new RemoteVerb { Name = s, Label = s });
                }
            }
            return result;
        }

        public void SendHeartbeat()
        {
            // A no-op while the connection state is not connected; the payload carries the current
            // Unix time in milliseconds and the last known latency.
            if (!Connection.IsConnected) return;
            var message = new NetworkMessage(MessageType.Heartbeat, Connection.ClientId)
            {
                Data = new Dictionary<string, object>
                {
                    ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    ["latency"] = Connection.Latency
                }
            };
            if (Connection.ClientId > 0 && message.ClientId == 0)
            {
                message.ClientId = Connection.ClientId;
            }
            Client.Send(message);
        }

        /// <summary>Periodic client housekeeping: sends a heartbeat once the interval has elapsed.</summary>
        public void Tick(DateTime now = default)
        {
            // A default argument means the current UTC time. SendHeartbeat does not move
            // LastHeartbeat, only an inbound Heartbeat does, so with a 30-second interval and
            // LastHeartbeat at 12:00:00, every Tick from 12:00:30 on sends again until the server
            // answers.
            if (now == default) now = DateTime.UtcNow;
            if (Client.IsConnected && now - Connection.LastHeartbeat >= HeartbeatInterval)
            {
                SendHeartbeat();
                return;
            }
        }

        /// <summary>
        /// Concurrent or repeated calls all await the same lifecycle task until the next successful
        /// connect resets it.
        /// </summary>
        public async Task DisconnectAsync()
        {
            await EnsureDisconnectLifecycleAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The lock ensures only one lifecycle task is created; Task.Run starts it off the caller's
        /// thread, and the transport handler starts it without awaiting it.
        /// </summary>
        private Task EnsureDisconnectLifecycleAsync()
        {
            lock (_connectionLifecycleLock)
            {
                if (_disconnectLifecycleTask == null)
                {
                    _disconnectLifecycleTask = Task.Run(RunDisconnectLifecycleAsync);
                }
                return _disconnectLifecycleTask;
            }
        }

        private async Task RunDisconnectLifecycleAsync()
        {
            try
            {
                // Captured locally, and later cleared only if it is still the current source, so a
                // connect that replaced the field keeps its new source.
                var heartbeatCancellation = _heartbeatCancellation;
                heartbeatCancellation?.Cancel();
                try
                {
                    // The loop is awaited before its source is disposed; the loop catches its own
                    // cancellation, and these catches guard the await as well.
                    var heartbeatTask = _heartbeatTask;
                    if (heartbeatTask != null) await heartbeatTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                if (heartbeatCancellation != null)
                {
                    try { heartbeatCancellation.Dispose(); } catch { }
                    if (ReferenceEquals(_heartbeatCancellation, heartbeatCancellation))
                    {
                        _heartbeatCancellation = null;
                    }
                }
                // If this throws, the finally block still clears state and notifies, and the
                // exception faults the shared task, so DisconnectAsync rethrows it.
                await Client.DisconnectAsync().ConfigureAwait(false);
            }
            finally
            {
                bool shouldNotify;
                lock (_connectionLifecycleLock)
                {
                    // Only the first lifecycle run to get here since the last connect clears state
                    // and raises Disconnected.
                    shouldNotify = !_disconnectLifecycleStarted;
                    if (shouldNotify) _disconnectLifecycleStarted = true;
                }
                if (shouldNotify)
                {
                    Connection.IsConnected = false;
                    Connection.IsAuthenticated = false;
                    Authentication.ClearAuthentication();
                    InvokeSafely(Disconnected);
                }
            }
        }

        /// <summary>
        /// Stops the heartbeat through _lifetime, unsubscribes the transport handlers so later
        /// messages are ignored, and disposes the client. It does not raise Disconnected or reset
        /// the connection and authentication state.
        /// </summary>
        public void Dispose()
        {
            _heartbeatCancellation?.Cancel();
            _heartbeatCancellation?.Dispose();
            _heartbeatCancellation = null;
            _lifetime.Cancel();
            try
            {
                Client.MessageReceived -= HandleTransportMessage;
                Client.Disconnected -= HandleTransportDisconnected;
            }
            catch { }
            try { Client.Dispose(); } catch { }
        }

        /// <summary>
        /// Handles by message type first, then passes every message, whatever its type, to
        /// replication and MessageReceived. Any exception, including one from a subscriber, is
        /// swallowed, and the later steps for that message are skipped.
        /// </summary>
        private void HandleTransportMessage(NetworkMessage message)
        {
            try
            {
                // A ConnectResponse without a clientId leaves ClientId unchanged and is still
                // passed on to replication.
                if (message.Type == MessageType.ConnectResponse && message.Data.TryGetValue("clientId", out var clientIdObj))
                {
                    Connection.ClientId = AsInt(clientIdObj);
                }
                else if (message.Type == MessageType.LoginResponse)
                {
                    if (message.Data.TryGetValue("playerObjectId", out var poid))
                    {
                        PlayerObjectId = AsInt(poid);
                    }
                    // Verbs are replaced on every LoginResponse, failed ones included, and become
                    // empty when the key is absent.
                    RemoteVerbs = ParseRemoteVerbs(message.Data.TryGetValue("verbs", out var vs) ? vs : null);
                    bool success = Client.ApplyLoginResponse(message);
                    SetAuthenticationState(success, message);
                    lock (_pendingLoginLock)
                    {
                        // _pendingLogin is null when no login is waiting, and TrySetResult ignores
                        // a source that is already completed.
                        _pendingLogin?.TrySetResult(message);
                    }
                }
                else if (message.Type == MessageType.Heartbeat)
                {
                    // Uses local receive time; Tick measures the heartbeat interval from this
                    // value.
                    Connection.LastHeartbeat = DateTime.UtcNow;
                    if (message.Data.TryGetValue("latency", out var latencyObj) && latencyObj != null)
                    {
                        Connection.Latency = AsInt(latencyObj);
                    }
                }
                else if (message.Type == MessageType.ResourceBundlePush ||
                         message.Type == MessageType.ResourceBundleChunk ||
                         message.Type == MessageType.ResourceBundleEnd)
                {
                    // Only a true result with a non-null Bundle publishes it; anything else leaves
                    // ResourceBundle as it was.
                    if (_resourceBundleReceiver.Accept(message))
                    {
                        byte[] bundle = _resourceBundleReceiver.Bundle;
                        if (bundle != null)
                        {
                            ResourceBundle = bundle;
                            InvokeSafely(ResourceBundleReceived, bundle);
                        }
                    }
                }

                Replication.ApplyMessage(message);
                MessageReceived?.Invoke(message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs when the transport reports a disconnect; the lifecycle task is not awaited, so its
        /// exceptions stay in that task.
        /// </summary>
        private void HandleTransportDisconnected()
        {
            _resourceBundleReceiver.Reset();
            // Use the shared idempotent disconnect lifecycle. This avoids
            // racing a user-initiated disconnect, so Connected/Disconnected
            // notifications and cleanup cannot happen twice.
            EnsureDisconnectLifecycleAsync();
        }

        /// <summary>
        /// Missing keys keep the current Authentication values; a response with userId 7 but no
        /// username sets the user id to 7 and keeps the stored username, or "" if there is none.
        /// </summary>
        private void SetAuthenticationState(bool success, NetworkMessage response)
        {
            if (success)
            {
                Authentication.SetAuthenticated(
                    response.Data.TryGetValue("userId", out var uid) ? AsInt(uid) : Authentication.UserId ?? 0,
                    response.Data.TryGetValue("username", out var uname) ? uname?.ToString() ?? string.Empty : Authentication.Username ?? string.Empty,
                    response.Data.TryGetValue("sessionToken", out var sessionToken) ? sessionToken?.ToString() ?? string.Empty : Authentication.SessionToken ?? string.Empty
                );
                Connection.IsAuthenticated = true;
            }
            else
            {
                Authentication.ClearAuthentication();
                Connection.IsAuthenticated = false;
            }
        }

        /// <summary>
        /// Links the per-connection token with _lifetime, waits one interval before each heartbeat,
        /// checks Client.IsConnected every time, and ends quietly on cancellation or disposal.
        /// </summary>
        private async Task HeartbeatLoopAsync(CancellationToken cancellationToken)
        {
            using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
            CancellationToken linkedToken = linkedCancellation.Token;
            try
            {
                while (!linkedToken.IsCancellationRequested)
                {
                    await Task.Delay(HeartbeatInterval, linkedToken).ConfigureAwait(false);
                    if (Client.IsConnected) SendHeartbeat();
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Walks a snapshot of the invocation list and calls each handler separately, discarding
        /// its exception so the rest still run.
        /// </summary>
        private static void InvokeSafely(Action handler)
        {
            if (handler == null) return;
            foreach (Action d in handler.GetInvocationList().Cast<Action>())
            {
                try { d(); } catch { }
            }
        }

        private static void InvokeSafely<T>(Action<T> handler, T argument)
        {
            if (handler == null) return;
            foreach (Action<T> d in handler.GetInvocationList().Cast<Action<T>>())
            {
                try { d(argument); } catch { }
            }
        }

        /// <summary>
        /// Null gives 0, int passes through and long is cast directly. A double is rounded half to
        /// even (2.5 gives 2) and an out-of-range double throws OverflowException. Anything else is
        /// parsed as an invariant integer string, so "42" gives 42 and "4.2" gives 0.
        /// </summary>
        private static int AsInt(object value)
        {
            if (value == null) return 0;
            if (value is int i) return i;
            if (value is long l) return (int)l;
            if (value is double dbl) return checked((int)Math.Round(dbl));
            if (int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                return parsed;
            return 0;
        }
    }

    /// <summary>Backwards-compatible alias for ClientNetworkSession.</summary>
    public class ClientSession : ClientNetworkSession
    {
        /// <summary>
        /// Passing nulls makes the base constructor create default components.
        /// </summary>
        public ClientSession() : base(null, null, null, null)
        {
        }
    }

    /// <summary>Backwards-compatible alias for ClientNetworkSession.</summary>
    public class NetworkClientSession : ClientNetworkSession
    {
        /// <summary>
        /// Passing nulls makes the base constructor create default components.
        /// </summary>
        public NetworkClientSession() : base(null, null, null, null)
        {
        }
    }

    /// <summary>Client-side replicated object cache.</summary>
    public sealed class ClientReplicatedObject
    {
        public int ObjectId { get; set; }
        public string ObjectType { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        public string IconState { get; set; } = string.Empty;
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public int Direction { get; set; }
        /// <summary>
        /// Nullable, so a missing movement value can be told apart from zero.
        /// </summary>
        public int? MovementDestX { get; set; }
        public int? MovementDestY { get; set; }
        public int? MovementDuration { get; set; }
        /// <summary>
        /// Keys are compared ordinally and so are case-sensitive.
        /// </summary>
        public Dictionary<string, object> Variables { get; } =
            new Dictionary<string, object>(StringComparer.Ordinal);
        /// <summary>
        /// Starts as the instance's creation time in UTC.
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;

        public override string ToString() =>
            $"ClientReplicatedObject(Id={ObjectId}, Type={ObjectType}, Pos=({X},{Y},{Z}), Dir={Direction})";
    }
}
