/*
 * Tracks one client's link to a server: address, auth state, session token, latency and incoming
 * and outgoing message queues. The constructor stamps both times with the current UTC time,
 * TouchHeartbeat refreshes the heartbeat, and IsTimedOut measures against it.
 */
using System;
using System.Collections.Concurrent;

namespace codelanguage
{
    public class ClientConnectionState
    {
        public int ClientId { get; set; }
        public string ServerAddress { get; set; }
        public int ServerPort { get; set; }
        public bool IsConnected { get; set; }
        public bool IsAuthenticated { get; set; }
        public string SessionToken { get; set; }
        public DateTime ConnectedAt { get; set; }
        public DateTime LastHeartbeat { get; set; }
        public int Latency { get; set; }
        public MessageQueue IncomingMessages { get; set; } = new MessageQueue();
        public MessageQueue OutgoingMessages { get; set; } = new MessageQueue();

        public ClientConnectionState()
        {
            ConnectedAt = DateTime.UtcNow;
            LastHeartbeat = DateTime.UtcNow;
        }

        public bool IsTimedOut()
        {
            // Strictly greater than 60000 ms, so exactly 60 seconds since the last touch is not
            // yet timed out.
            return (DateTime.UtcNow - LastHeartbeat).TotalMilliseconds > 60000;
        }

        public void TouchHeartbeat(int latency = -1)
        {
            LastHeartbeat = DateTime.UtcNow;
            // The default -1 means no measurement: a negative value refreshes only the heartbeat,
            // while 0 is stored.
            if (latency >= 0)
                Latency = latency;
        }

        public override string ToString()
        {
            return $"ClientConnectionState(Id={ClientId}, Server={ServerAddress}:{ServerPort}, Connected={IsConnected}, Auth={IsAuthenticated})";
        }
    }
}
