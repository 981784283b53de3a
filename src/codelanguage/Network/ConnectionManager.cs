/*
 * Tracks a server's clients in a concurrent dictionary keyed by ids from Interlocked.Increment, so
 * the first client gets 1. Each ClientConnection serializes writes to its stream under a lock, so
 * concurrent sends do not interleave frames. SendToClient frames the message first and drops it if
 * framing throws, and removes and closes the client if the write throws. BroadcastToClients sends
 * to every connected client in id order.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;

namespace codelanguage;

/// <summary>A player's connection to a <see cref="NetworkServer"/>: its transport, heartbeat and login state.</summary>
public sealed class ClientConnection : ClientConnectionState
{
    /// <summary>
    /// Held across both the write and the flush of one frame.
    /// </summary>
    private readonly object _sendGate = new();
    private readonly Stream _stream;

    internal ClientConnection(int clientId, Stream stream, IPEndPoint? remoteEndPoint)
    {
        ClientId = clientId;
        _stream = stream;
        RemoteEndPoint = remoteEndPoint;
        IsConnected = true;
    }

    public IPEndPoint? RemoteEndPoint { get; }
    public string Username { get; internal set; } = "";
    public int UserId { get; internal set; }

    /// <summary>The player's mob once logged in.</summary>
    public CraftValue? Player { get; internal set; }

    internal void Send(NetworkMessage message) => Write(NetworkTransportFraming.Frame(message));

    internal void Write(byte[] frame)
    {
        lock (_sendGate)
        {
            _stream.Write(frame);
            _stream.Flush();
        }
    }

    internal void Close()
    {
        // Marks the connection closed before disposing the stream, and any exception from Dispose
        // is swallowed.
        IsConnected = false;
        try { _stream.Dispose(); } catch { }
    }
}

/// <summary>The connected clients of a server, by client id; safe to use from any thread.</summary>
public sealed class ConnectionManager
{
    private readonly ConcurrentDictionary<int, ClientConnection> _clients = new();
    private int _lastClientId;

    internal ClientConnection Add(Stream stream, IPEndPoint? remoteEndPoint)
    {
        var connection = new ClientConnection(Interlocked.Increment(ref _lastClientId), stream, remoteEndPoint);
        _clients[connection.ClientId] = connection;
        return connection;
    }

    internal void Remove(int clientId)
    {
        // Only a client still present is closed, so a second Remove of the same id does nothing.
        if (_clients.TryRemove(clientId, out var connection))
            connection.Close();
    }

    public ClientConnection? GetConnection(int clientId) => _clients.TryGetValue(clientId, out var connection) ? connection : null;

    /// <summary>
    /// Returns a snapshot ordered by id; later adds or removals do not change the returned list.
    /// </summary>
    public List<ClientConnection> GetConnectedClients() => _clients.Values.OrderBy(client => client.ClientId).ToList();

    public List<ClientConnection> GetAuthenticatedClients() =>
        _clients.Values.Where(client => client.IsAuthenticated).OrderBy(client => client.ClientId).ToList();

    /// <summary>Sends to one client; a message that cannot be framed is dropped, a failed write closes the connection.</summary>
    public bool SendToClient(int clientId, NetworkMessage message)
    {
        var connection = GetConnection(clientId);
        if (connection == null) return false;
        byte[] frame;
        try { frame = NetworkTransportFraming.Frame(message); }
        catch (Exception) { return false; }
        try
        {
            connection.Write(frame);
            return true;
        }
        catch (Exception)
        {
            Remove(clientId);
            return false;
        }
    }

    public void BroadcastToClients(NetworkMessage message)
    {
        // A client whose write fails is removed during the loop, which is unaffected because it
        // runs over a snapshot.
        foreach (var client in GetConnectedClients())
            SendToClient(client.ClientId, message);
    }
}
