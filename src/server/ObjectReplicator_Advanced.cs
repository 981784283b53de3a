/*
 * Keeps a lock-guarded table of replicated objects keyed by increasing integer ids and turns their
 * state into spawn, update and despawn messages sent through the ConnectionManager. The
 * InterestManager decides which objects each client can see. The central path is GetDeltaUpdates:
 * for each client, it compares every visible object against the last snapshot recorded for that
 * client. It then emits a spawn for unseen objects, a property delta for changed ones and a
 * despawn for ones that left view. MarkDirty and UpdateObjectVariable flag objects so their next
 * delta lists every property. BroadcastObjectUpdate pushes immediate full updates only to clients
 * whose baseline already holds the object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace codelanguage
{
    /// <summary>
    /// Handles automatic object replication across clients
    /// </summary>
    public class ObjectReplicator
    {
        /// <summary>
        /// Value copy of the fields a client was last sent for one object. GetDeltaUpdates compares
        /// these copies rather than live objects, so later changes to an object's fields or its
        /// variable dictionary do not alter the baseline.
        /// </summary>
        private sealed class ObjectSyncBaseline
        {
            public float X { get; set; }
            public float Y { get; set; }
            public float Z { get; set; }
            public int Direction { get; set; }
            public string Icon { get; set; }
            public string IconState { get; set; }
            /// <summary>
            /// True when either movement destination has a value; it is compared alongside the
            /// destinations, so gaining or losing movement always counts as a change.
            /// </summary>
            public bool HasMovement { get; set; }
            public int? MovementDestX { get; set; }
            public int? MovementDestY { get; set; }
            public int? MovementDuration { get; set; }
            /// <summary>
            /// Keys compare ordinally here, whatever comparer the live object's Variables
            /// dictionary uses.
            /// </summary>
            public Dictionary<string, object> Variables { get; set; } = new Dictionary<string, object>(StringComparer.Ordinal);
        }

        private InterestManager _interestManager;
        private ConnectionManager _connectionManager;
        /// <summary>
        /// Guarded by _objectLock, as are the two per-client and forced-sync collections below.
        /// </summary>
        private Dictionary<int, ReplicatedObject> _objects = new Dictionary<int, ReplicatedObject>();
        /// <summary>
        /// Ids start at 1 and only grow. Neither deletion nor ClearAllObjects resets this counter,
        /// so an id is never handed out twice.
        /// </summary>
        private int _nextObjectId = 1;
        private object _objectLock = new object();
        /// <summary>
        /// Maps clientId to (objectId to the snapshot last sent to that client). An object's
        /// presence here means the client has been given its spawn. GetDeltaUpdates fills these
        /// maps, while disconnect, DespawnObject and ClearAllObjects remove entries.
        /// </summary>
        private readonly Dictionary<int, Dictionary<int, ObjectSyncBaseline>> _clientSyncBaselines = new Dictionary<int, Dictionary<int, ObjectSyncBaseline>>();
        /// <summary>
        /// Ids whose next delta must list every scalar property. GetDeltaUpdates clears an id from
        /// here the first time it processes that object for any client.
        /// </summary>
        private readonly HashSet<int> _forcedSyncObjects = new HashSet<int>();

        /// <summary>
        /// Initialize the object replicator
        /// </summary>
        public ObjectReplicator(ConnectionManager connectionManager, InterestManager interestManager = null)
        {
            _connectionManager = connectionManager;
            // Without an injected manager, a default InterestManager is built with the argument
            // 15f.
            _interestManager = interestManager ?? new InterestManager(15f);
        }

        /// <summary>
        /// Create and register a new replicated object
        /// </summary>
        public ReplicatedObject CreateObject(string objectType, float x = 0f, float y = 0f, float z = 0f, int? ownerClientId = null)
        {
            lock (_objectLock)
            {
                // Post-increment under the lock gives each call a distinct id: the first object
                // gets 1 and the next gets 2.
                int objectId = _nextObjectId++;
                var obj = new ReplicatedObject(objectId, objectType)
                {
                    X = x,
                    Y = y,
                    Z = z,
                    OwnerClientId = ownerClientId
                };

                _objects[objectId] = obj;
                return obj;
            }
        }

        /// <summary>
        /// Get a replicated object by ID
        /// </summary>
        public ReplicatedObject GetObject(int objectId)
        {
            lock (_objectLock)
            {
                _objects.TryGetValue(objectId, out var obj);
                return obj;
            }
        }

        /// <summary>
        /// Delete a replicated object
        /// </summary>
        public bool DeleteObject(int objectId)
        {
            lock (_objectLock)
            {
                return _objects.Remove(objectId);
            }
        }

        /// <summary>
        /// Get all replicated objects
        /// </summary>
        public List<ReplicatedObject> GetAllObjects()
        {
            lock (_objectLock)
            {
                // Returns a copy, so callers can iterate without holding the lock while other
                // threads add or remove objects.
                return new List<ReplicatedObject>(_objects.Values);
            }
        }

        /// <summary>
        /// Get objects visible to a client
        /// </summary>
        public List<ReplicatedObject> GetVisibleObjects(int clientId)
        {
            lock (_objectLock)
            {
                var connectedClients = _connectionManager.GetConnectedClients().Select(c => c.ClientId).ToList();
                var visibleObjects = new List<ReplicatedObject>();

                foreach (var obj in _objects.Values)
                {
                    // Visibility here comes only from the interest manager; no distance test is
                    // applied, unlike the overload that takes coordinates.
                    if (_interestManager.CanSeeObject(clientId, obj))
                    {
                        visibleObjects.Add(obj);
                    }
                }

                return visibleObjects;
            }
        }

        /// <summary>
        /// Send all visible objects to a reconnecting client
        /// </summary>
        public void SendVisibleObjectsToClient(int clientId)
        {
            // Sends an OBJECT_SPAWN for each visible object straight away. It does not touch
            // _clientSyncBaselines, which only GetDeltaUpdates fills.
            var visibleObjects = GetVisibleObjects(clientId);

            foreach (var obj in visibleObjects)
            {
                Dictionary<string, object> variables;
                // The variable dictionary is copied under the lock so the message holds its own
                // dictionary; the other fields are read without the lock.
                lock (_objectLock)
                    variables = new Dictionary<string, object>(obj.Variables);
                // A null icon or icon state falls back to "default.cpi" or "0". Movement fields
                // are not included here, unlike in CreateObjectSpawnMessage.
                var msg = new NetworkMessage(MessageType.OBJECT_SPAWN)
                {
                    Data = new Dictionary<string, object>
                    {
                        { "objectId", obj.ObjectId },
                        { "type", obj.ObjectType },
                        { "x", obj.X },
                        { "y", obj.Y },
                        { "z", obj.Z },
                        { "icon", obj.Icon ?? "default.cpi" },
                        { "iconState", obj.IconState ?? "0" },
                        { "direction", obj.Direction },
                        { "variables", variables }
                    }
                };

                _connectionManager.SendToClient(clientId, msg);
            }
        }

        /// <summary>
        /// Broadcast object update to interested clients
        /// </summary>
        public void BroadcastObjectUpdate(int objectId)
        {
            // An unknown id, whether deleted or never created, makes the call a no-op.
            var obj = GetObject(objectId);
            if (obj == null)
                return;

            // The client list is taken outside the lock, so it can go stale before the sends
            // below.
            var allClients = _connectionManager.GetConnectedClients();
            var allClientIds = allClients.Select(c => c.ClientId).ToList();
            List<int> interestedClients;
            Dictionary<string, object> variables;
            lock (_objectLock) // a client hears of changes to an object once it was sent its spawn (GetDeltaUpdates)
            {
                interestedClients = _interestManager.GetInterestedClients(obj, allClientIds)
                    .Where(clientId => _clientSyncBaselines.TryGetValue(clientId, out var sent) && sent.ContainsKey(objectId)).ToList();
                variables = new Dictionary<string, object>(obj.Variables);
            }

            // The message carries full position, direction and variables rather than a delta. It
            // is built once, and the same instance is sent to every interested client.
            var updateMessage = new NetworkMessage(MessageType.OBJECT_UPDATE)
            {
                Data = new Dictionary<string, object>
                {
                    { "objectId", obj.ObjectId },
                    { "x", obj.X },
                    { "y", obj.Y },
                    { "z", obj.Z },
                    { "direction", obj.Direction },
                    { "variables", variables }
                }
            };

            foreach (var clientId in interestedClients)
            {
                _connectionManager.SendToClient(clientId, updateMessage);
            }

            // The dirty flag is cleared even when no client qualified. The per-client baselines
            // are not updated here, so a later GetDeltaUpdates still compares against its older
            // snapshot and can send a delta for the same change.
            obj.IsDirty = false;
        }

        /// <summary>
        /// Broadcast object despawn
        /// </summary>
        public void BroadcastObjectDespawn(int objectId)
        {
            // Sent to every connected client regardless of visibility. The object and any
            // baselines holding it are left in place.
            var allClients = _connectionManager.GetConnectedClients();
            var despawnMessage = new NetworkMessage(MessageType.OBJECT_DESPAWN)
            {
                Data = new Dictionary<string, object>
                {
                    { "objectId", objectId }
                }
            };

            foreach (var client in allClients)
            {
                _connectionManager.SendToClient(client.ClientId, despawnMessage);
            }
        }

        /// <summary>
        /// Move an object and broadcast the update
        /// </summary>
        public void MoveObject(int objectId, float newX, float newY, float newZ = 0f, int durationMs = 0)
        {
            var obj = GetObject(objectId);
            if (obj == null)
                return;

            // The coordinates are written without the lock before BroadcastObjectUpdate reads
            // them.
            obj.X = newX;
            obj.Y = newY;
            obj.Z = newZ;
            // A duration of 0 or less keeps whatever duration the object already had. Movement
            // destinations are never set here.
            if (durationMs > 0)
                obj.MovementDuration = durationMs;

            BroadcastObjectUpdate(objectId);
        }

        /// <summary>
        /// Update a client's position and check for visibility changes
        /// </summary>
        public void UpdateClientPosition(int clientId, float x, float y)
        {
            // Only records the position; nothing is sent here. A resulting change in what
            // CanSeeObject reports is acted on by a later GetDeltaUpdates.
            _interestManager.UpdateClientPosition(clientId, x, y);
        }

        /// <summary>
        /// Clean up when a client disconnects
        /// </summary>
        public void HandleClientDisconnect(int clientId)
        {
            _interestManager.RemoveClient(clientId);

            lock (_objectLock)
            {
                // Dropping the baseline makes a returning client look new: its next
                // GetDeltaUpdates sends a spawn for every visible object.
                _clientSyncBaselines.Remove(clientId);
            }
        }

        /// <summary>
        /// Get object replication statistics
        /// </summary>
        public int GetObjectCount()
        {
            lock (_objectLock)
            {
                return _objects.Count;
            }
        }

        /// <summary>
        /// Clear all objects (useful for world reset)
        /// </summary>
        public void ClearAllObjects()
        {
            lock (_objectLock)
            {
                // Baselines and forced flags are cleared with the objects. As a result,
                // GetDeltaUpdates afterwards sends no despawn for the removed objects, only spawns
                // for new ones.
                _objects.Clear();
                _clientSyncBaselines.Clear();
                _forcedSyncObjects.Clear();
            }
        }

        /// <summary>
        /// Spawn an object for a specific owner (alias for CreateObject with ownership)
        /// </summary>
        public ReplicatedObject SpawnObject(string objectType, int ownerId, int x, int y, int z = 0)
        {
            // The int coordinates widen to float. The owner is always set here, whereas in
            // CreateObject it defaults to null.
            return CreateObject(objectType, x, y, z, ownerId);
        }

        /// <summary>
        /// Delete an object (alias for DeleteObject)
        /// </summary>
        public bool DespawnObject(int objectId)
        {
            bool deleted = DeleteObject(objectId);
            if (deleted)
            {
                lock (_objectLock)
                {
                    // Removing the id from every baseline stops GetDeltaUpdates from sending a
                    // second despawn later. That method despawns any baselined id that is no
                    // longer visible.
                    foreach (var baselineMap in _clientSyncBaselines.Values)
                        baselineMap.Remove(objectId);
                }
                var despawnMessage = new NetworkMessage(MessageType.OBJECT_DESPAWN)
                {
                    Data = new Dictionary<string, object> { { "objectId", objectId } }
                };
                // Goes to all clients through BroadcastToClients, whether or not they held the
                // object. The send is skipped when no ConnectionManager was supplied.
                if (_connectionManager != null)
                    _connectionManager.BroadcastToClients(despawnMessage);
            }
            return deleted;
        }

        /// <summary>
        /// Update a single object variable
        /// </summary>
        public bool UpdateObjectVariable(int objectId, string variableName, object value)
        {
            var obj = GetObject(objectId);
            if (obj == null)
                return false;

            // The variable is written under the lock, then MarkDirty takes the lock again
            // separately, so another thread can run between the two steps.
            lock (_objectLock)
                obj.Variables[variableName] = value;
            // Forces the next delta to list every scalar property, not only the variable that
            // changed.
            MarkDirty(objectId);
            return true;
        }

        /// <summary>
        /// Mark an object as dirty (needs replication)
        /// </summary>
        public void MarkDirty(int objectId)
        {
            lock (_objectLock)
            {
                // The id is queued even when no such object exists. It stays queued until a
                // GetDeltaUpdates call processes the object, ClearDirtyFlag removes it, or
                // ClearAllObjects runs.
                _forcedSyncObjects.Add(objectId);

                var obj = _objects.TryGetValue(objectId, out var replicatedObject) ? replicatedObject : null;
                if (obj != null)
                {
                    obj.IsDirty = true;
                    obj.MarkDirty();
                }
            }
        }

        /// <summary>
        /// Clear the dirty flag for an object
        /// </summary>
        public void ClearDirtyFlag(int objectId)
        {
            lock (_objectLock)
            {
                // Also drops any pending full-update request, so the next GetDeltaUpdates sends
                // only real differences.
                _forcedSyncObjects.Remove(objectId);

                if (_objects.TryGetValue(objectId, out var obj))
                {
                    obj.IsDirty = false;
                }
            }
        }

        /// <summary>
        /// Get objects visible within a radius
        /// </summary>
        public List<ReplicatedObject> GetVisibleObjects(float x, float y, float z, float radius)
        {
            lock (_objectLock)
            {
                var visibleObjects = new List<ReplicatedObject>();
                foreach (var obj in _objects.Values)
                {
                    // Simple distance check
                    float dx = obj.X - x;
                    float dy = obj.Y - y;
                    float dz = obj.Z - z;
                    float distSq = dx * dx + dy * dy + dz * dz;

                    // Squared distances avoid a square root and make the edge inclusive. For
                    // example, an object at (3,4,0) queried from the origin with radius 5 gives
                    // distSq 25, which passes 25 <= 25.
                    if (distSq <= radius * radius)
                    {
                        visibleObjects.Add(obj);
                    }
                }
                return visibleObjects;
            }
        }

        /// <summary>
        /// Get a replicated object by ID (alias for GetObject)
        /// </summary>
        public ReplicatedObject GetObjectById(int objectId)
        {
            return GetObject(objectId);
        }

        /// <summary>
        /// Get delta updates for a client based on changes since last update
        /// </summary>
        public List<NetworkMessage> GetDeltaUpdates(int clientId)
        {
            // The messages are returned, not sent, and the caller delivers them. The client's
            // baseline is updated as though they were delivered.
            var updates = new List<NetworkMessage>();

            lock (_objectLock)
            {
                // Check if client is still connected
                var connection = _connectionManager.GetConnection(clientId);
                // When GetConnection returns null, an empty list comes back and no baseline is
                // created for the client.
                if (connection == null)
                    return updates;

                var connectedClientIds = _connectionManager.GetConnectedClients()
                    .Select(connection => connection.ClientId)
                    .ToList();
                var visibleObjects = new List<ReplicatedObject>();

                foreach (var obj in _objects.Values)
                {
                    if (_interestManager.CanSeeObject(clientId, obj))
                    {
                        visibleObjects.Add(obj);
                    }
                }

                // A client's first call starts from an empty baseline, so every visible object
                // goes out as a spawn.
                if (!_clientSyncBaselines.TryGetValue(clientId, out var previousSnapshot))
                {
                    previousSnapshot = new Dictionary<int, ObjectSyncBaseline>();
                    _clientSyncBaselines[clientId] = previousSnapshot;
                }

                // Copied before the loop overwrites entries. It is used afterwards to find ids
                // that were baselined but are no longer visible.
                var previousObjectIds = new HashSet<int>(previousSnapshot.Keys);
                var currentObjectIds = new HashSet<int>();
                foreach (var obj in visibleObjects)
                {
                    currentObjectIds.Add(obj.ObjectId);

                    var currentObjectSnapshot = CreateSyncSnapshot(obj);
                    // Remove both tests and clears the forced flag in one step, so a later call
                    // for a different client no longer sees it as forced.
                    bool forceFullUpdate = _forcedSyncObjects.Remove(obj.ObjectId);
                    // When the id is absent, previousObjectSnapshot stays null, and the branch
                    // below uses that to choose a spawn over a delta.
                    bool hasPreviousSnapshot = previousSnapshot.TryGetValue(obj.ObjectId, out var previousObjectSnapshot);

                    // An object that is unchanged and not forced produces no message. Its snapshot
                    // is still rewritten below.
                    if (!hasPreviousSnapshot || forceFullUpdate || IsDeltaSnapshotChanged(previousObjectSnapshot, currentObjectSnapshot))
                    {
                        // Check if this is a new object (not in baseline)
                        if (previousObjectSnapshot == null)
                        {
                            // New object - send full spawn data instead of delta
                            updates.Add(CreateObjectSpawnMessage(obj));
                        }
                        else
                        {
                            // Existing object with changes - send delta update
                            var deltaProperties = CreateObjectDeltaProperties(previousObjectSnapshot, currentObjectSnapshot, forceFullUpdate);

                            var updateMessage = new NetworkMessage(MessageType.OBJECT_UPDATE)
                            {
                                Data = new Dictionary<string, object>
                                {
                                    { "objectId", obj.ObjectId },
                                    { "changedProperties", deltaProperties }
                                }
                            };
                            updates.Add(updateMessage);
                        }
                    }

                    // A snapshot is stored for every visible object, changed or not, so the next
                    // comparison is against this call's state.
                    previousSnapshot[obj.ObjectId] = currentObjectSnapshot;
                }

                // Ids in the old baseline that are not visible now get an OBJECT_DESPAWN and leave
                // the baseline. This covers objects out of interest and objects deleted without
                // DespawnObject. For example, a previous baseline of {1,2,3} and a current set of
                // {2,3} produce a despawn for 1 only.
                foreach (int removedObjectId in previousObjectIds.Except(currentObjectIds))
                {
                    updates.Add(new NetworkMessage(MessageType.OBJECT_DESPAWN)
                    {
                        Data = new Dictionary<string, object>
                        {
                            { "objectId", removedObjectId }
                        }
                    });
                    previousSnapshot.Remove(removedObjectId);
                }
            }

            return updates;
        }

        /// <summary>
        /// Copies the fields and variable entries into a new baseline. Variable values are shared
        /// references, so a mutable value changed in place compares equal to its snapshot.
        /// </summary>
        private static ObjectSyncBaseline CreateSyncSnapshot(ReplicatedObject replicatedObject)
        {
            var variableSnapshot = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var variable in replicatedObject.Variables)
                variableSnapshot[variable.Key] = variable.Value;

            return new ObjectSyncBaseline
            {
                X = replicatedObject.X,
                Y = replicatedObject.Y,
                Z = replicatedObject.Z,
                Direction = replicatedObject.Direction,
                Icon = replicatedObject.Icon,
                IconState = replicatedObject.IconState,
                HasMovement = replicatedObject.MovementDestX.HasValue || replicatedObject.MovementDestY.HasValue,
                MovementDestX = replicatedObject.MovementDestX,
                MovementDestY = replicatedObject.MovementDestY,
                MovementDuration = replicatedObject.MovementDuration,
                Variables = variableSnapshot
            };
        }

        /// <summary>
        /// Returns true when any compared field or variable differs. Strings compare by value, and
        /// nullable ints match only when both are null or both hold the same number.
        /// </summary>
        private static bool IsDeltaSnapshotChanged(ObjectSyncBaseline previousSnapshot, ObjectSyncBaseline currentSnapshot)
        {
            return !(previousSnapshot.X.Equals(currentSnapshot.X)
                && previousSnapshot.Y.Equals(currentSnapshot.Y)
                && previousSnapshot.Z.Equals(currentSnapshot.Z)
                && previousSnapshot.Direction == currentSnapshot.Direction
                && previousSnapshot.Icon == currentSnapshot.Icon
                && previousSnapshot.IconState == currentSnapshot.IconState
                && previousSnapshot.HasMovement == currentSnapshot.HasMovement
                && previousSnapshot.MovementDestX == currentSnapshot.MovementDestX
                && previousSnapshot.MovementDestY == currentSnapshot.MovementDestY
                && previousSnapshot.MovementDuration == currentSnapshot.MovementDuration
                && AreVariableSnapshotsEqual(previousSnapshot.Variables, currentSnapshot.Variables));
        }

        /// <summary>
        /// With forceFullUpdate, every scalar key is written even if unchanged, but variables still
        /// carry only differences. A change in HasMovement writes all three movement keys.
        /// </summary>
        private static Dictionary<string, object> CreateObjectDeltaProperties(ObjectSyncBaseline previousSnapshot, ObjectSyncBaseline currentSnapshot, bool forceFullUpdate = false)
        {
            var deltaProperties = new Dictionary<string, object>(StringComparer.Ordinal);

            if (forceFullUpdate || previousSnapshot.X != currentSnapshot.X)
                deltaProperties["x"] = currentSnapshot.X;

            if (forceFullUpdate || previousSnapshot.Y != currentSnapshot.Y)
                deltaProperties["y"] = currentSnapshot.Y;

            if (forceFullUpdate || previousSnapshot.Z != currentSnapshot.Z)
                deltaProperties["z"] = currentSnapshot.Z;

            if (forceFullUpdate || previousSnapshot.Direction != currentSnapshot.Direction)
                deltaProperties["direction"] = currentSnapshot.Direction;

            if (forceFullUpdate || previousSnapshot.Icon != currentSnapshot.Icon)
                deltaProperties["icon"] = currentSnapshot.Icon;

            if (forceFullUpdate || previousSnapshot.IconState != currentSnapshot.IconState)
                deltaProperties["iconState"] = currentSnapshot.IconState;

            if (forceFullUpdate || previousSnapshot.HasMovement != currentSnapshot.HasMovement || previousSnapshot.MovementDestX != currentSnapshot.MovementDestX)
                deltaProperties["movementDestX"] = currentSnapshot.MovementDestX;

            if (forceFullUpdate || previousSnapshot.HasMovement != currentSnapshot.HasMovement || previousSnapshot.MovementDestY != currentSnapshot.MovementDestY)
                deltaProperties["movementDestY"] = currentSnapshot.MovementDestY;

            if (forceFullUpdate || previousSnapshot.HasMovement != currentSnapshot.HasMovement || previousSnapshot.MovementDuration != currentSnapshot.MovementDuration)
                deltaProperties["movementDuration"] = currentSnapshot.MovementDuration;

            // Example: a previous {hp:10, name:"a"} and a current {hp:8, mana:5} yield {hp:8,
            // mana:5, name:null}.
            var changedVariables = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var variable in currentSnapshot.Variables)
            {
                if (!previousSnapshot.Variables.TryGetValue(variable.Key, out var previousValue) || !Equals(previousValue, variable.Value))
                    changedVariables[variable.Key] = variable.Value;
            }

            // A variable that disappeared is reported with a null value, so the receiver can tell
            // it was removed.
            foreach (var previousVariable in previousSnapshot.Variables)
            {
                if (!currentSnapshot.Variables.ContainsKey(previousVariable.Key))
                    changedVariables[previousVariable.Key] = null;
            }

            // The "variables" key is omitted entirely when no variable changed, so a forced delta
            // can lack it.
            if (changedVariables.Count > 0)
                deltaProperties["variables"] = changedVariables;

            return deltaProperties;
        }

        private static bool AreVariableSnapshotsEqual(Dictionary<string, object> leftSnapshot, Dictionary<string, object> rightSnapshot)
        {
            // Checking the count first makes a one-way lookup enough: equal counts plus every left
            // key found in right with an equal value means the key sets match.
            if (leftSnapshot.Count != rightSnapshot.Count)
                return false;

            foreach (var variable in leftSnapshot)
            {
                // Values compare with object.Equals, so a boxed int 5 and a boxed long 5 count as
                // different.
                if (!rightSnapshot.TryGetValue(variable.Key, out var rightValue) || !Equals(rightValue, variable.Value))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Used by GetDeltaUpdates the first time a client sees an object. Unlike
        /// SendVisibleObjectsToClient, it includes movement fields, sending absent values as 0.
        /// Variables are copied while the caller holds _objectLock.
        /// </summary>
        private static NetworkMessage CreateObjectSpawnMessage(ReplicatedObject replicatedObject)
        {
            return new NetworkMessage(MessageType.OBJECT_SPAWN)
            {
                Data = new Dictionary<string, object>
                {
                    { "objectId", replicatedObject.ObjectId },
                    { "type", replicatedObject.ObjectType },
                    { "x", replicatedObject.X },
                    { "y", replicatedObject.Y },
                    { "z", replicatedObject.Z },
                    { "icon", replicatedObject.Icon ?? "default.cpi" },
                    { "iconState", replicatedObject.IconState ?? "0" },
                    { "direction", replicatedObject.Direction },
                    { "variables", new Dictionary<string, object>(replicatedObject.Variables) },
                    { "movementDestX", replicatedObject.MovementDestX ?? 0 },
                    { "movementDestY", replicatedObject.MovementDestY ?? 0 },
                    { "movementDuration", replicatedObject.MovementDuration ?? 0 }
                }
            };
        }

        /// <summary>
        /// Get the interest manager for visibility management
        /// </summary>
        public InterestManager GetInterestManager()
        {
            // Returns the shared instance, so position and client changes made through it affect
            // every visibility check in this class.
            return _interestManager;
        }
    }
}
