/*
 * Keeps a client-side copy of networked objects keyed by positive integer ids and brings it up to
 * date from incoming network messages. ApplyMessage picks a private handler by message type; the
 * handlers spawn, update, move, change variables on or despawn objects, or pass RPC replies on to
 * Rpc. Each handler reads message.Data through lenient converters that turn missing or unreadable
 * values into 0, an empty string or null. The dictionary is only touched under _objectLock, while
 * object fields are written and events raised after that lock is released. Handlers return true
 * when the message was applied and false when it was ignored.
 */
using System.Collections.Concurrent;

namespace codelanguage
{
    public class ClientReplicationManager
    {
        /// <summary>
        /// Guarded by _objectLock on every read and write; the objects stored in it are shared
        /// instances, not copies.
        /// </summary>
        private readonly Dictionary<int, ClientReplicatedObject> _objects = new();
        private readonly object _objectLock = new();

        public ClientRpcInvoker Rpc { get; } = new();

        public int Count
        {
            get
            {
                lock (_objectLock) return _objects.Count;
            }
        }

        public IReadOnlyDictionary<int, ClientReplicatedObject> Objects
        {
            get
            {
                // Returns a snapshot copy so callers can enumerate without holding the lock; later
                // spawns and despawns do not show in it, but field changes on the shared objects
                // do.
                lock (_objectLock) return new Dictionary<int, ClientReplicatedObject>(_objects);
            }
        }

        public event Action<ClientReplicatedObject>? ObjectSpawned;
        public event Action<ClientReplicatedObject>? ObjectUpdated;
        public event Action<int>? ObjectDespawned;

        public bool TryGetObject(int objectId, out ClientReplicatedObject? replicatedObject)
        {
            lock (_objectLock)
                return _objects.TryGetValue(objectId, out replicatedObject);
        }

        /// <summary>
        /// Returns null when no object has that id.
        /// </summary>
        public ClientReplicatedObject? GetObject(int objectId)
        {
            TryGetObject(objectId, out var replicatedObject);
            return replicatedObject;
        }

        /// <summary>
        /// Applies a network message. HandleMessage, ProcessMessage and ReceiveMessage are aliases of this method.
        /// </summary>
        public bool ApplyMessage(NetworkMessage message)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));

            // Unknown message types return false instead of throwing; RpcResponse and Response
            // both go to ApplyRpcResponse.
            return message.Type switch
            {
                MessageType.ObjectSpawned => ApplySpawned(message),
                MessageType.ObjectUpdated => ApplyUpdated(message),
                MessageType.ObjectDespawned => ApplyDespawned(message),
                MessageType.ObjectMove => ApplyMoved(message),
                MessageType.VariableChanged => ApplyVariableChanged(message),
                MessageType.RpcResponse or MessageType.Response => ApplyRpcResponse(message),
                _ => false
            };
        }

        public bool HandleMessage(NetworkMessage message) => ApplyMessage(message);
        public bool ProcessMessage(NetworkMessage message) => ApplyMessage(message);
        public bool ReceiveMessage(NetworkMessage message) => ApplyMessage(message);

        private bool ApplySpawned(NetworkMessage message)
        {
            // A missing objectId reads as 0, so the check below rejects it along with negative
            // ids.
            int objectId = GetInt32(message, "objectId");
            if (objectId <= 0) return false;

            // Every property is set from the message and absent fields become 0, an empty string
            // or null, so a repeated spawn for an existing id replaces the whole object rather
            // than merging.
            var obj = new ClientReplicatedObject
            {
                ObjectId = objectId,
                ObjectType = GetString(message, "type"),
                X = GetFloat(message, "x"),
                Y = GetFloat(message, "y"),
                Z = GetFloat(message, "z"),
                Icon = GetString(message, "icon"),
                IconState = GetString(message, "iconState"),
                Direction = GetInt32(message, "direction"),
                MovementDestX = GetNullableInt(message, "movementDestX"),
                MovementDestY = GetNullableInt(message, "movementDestY"),
                MovementDuration = GetNullableInt(message, "movementDuration")
            };

            // Only apply variables explicitly sent.
            if (message.Data.TryGetValue("variables", out var variablesObj) && variablesObj is IDictionary<string, object?> vars)
            {
                // Spawn copies variables as sent, null values included, whereas the update paths
                // treat a null value as removal.
                foreach (var pair in vars)
                    obj.Variables[pair.Key] = pair.Value;
            }

            lock (_objectLock)
            {
                // Overwrites any object already stored under this id.
                _objects[objectId] = obj;
            }

            // Runs subscribers without holding _objectLock.
            ObjectSpawned?.Invoke(obj);
            return true;
        }

        private bool ApplyUpdated(NetworkMessage message)
        {
            int objectId = GetInt32(message, "objectId");
            if (objectId <= 0) return false;

            ClientReplicatedObject? obj;
            lock (_objectLock)
            {
                // An update for an unknown id creates a blank object with default fields, which
                // then stays in the map even if the message changes nothing.
                if (!_objects.TryGetValue(objectId, out obj))
                {
                    // If an update arrives before spawn, create the object from the update.
                    obj = new ClientReplicatedObject { ObjectId = objectId };
                    _objects[objectId] = obj;
                }
            }

            IDictionary<string, object?>? changedProperties = null;
            // The nested changedProperties dictionary wins over top-level fields; only the keys it
            // contains are applied.
            if (message.Data.TryGetValue("changedProperties", out var changedObj) &&
                changedObj is IDictionary<string, object?> changed)
            {
                changedProperties = changed;
            }

            if (changedProperties != null)
            {
                ApplyChangedProperties(obj, changedProperties);
                obj.LastUpdated = DateTime.UtcNow;
                ObjectUpdated?.Invoke(obj);
                return true;
            }

            // Backwards-compatible fallback: apply known simple top-level fields.
            if (message.Data.TryGetValue("x", out _) ||
                message.Data.TryGetValue("y", out _) ||
                message.Data.TryGetValue("z", out _))
            {
                // The whole Data dictionary is passed, so other known top-level keys are applied
                // too; for example {objectId: 5, x: 2.0, icon: "a"} sets X to 2 and Icon to "a"
                // and leaves Y unchanged.
                ApplyChangedProperties(obj, message.Data);
                obj.LastUpdated = DateTime.UtcNow;
                ObjectUpdated?.Invoke(obj);
                return true;
            }

            // Heartbeat update: no actual property change. Don't fire an update event.
            obj.LastUpdated = DateTime.UtcNow;
            // A heartbeat only refreshes LastUpdated, raises no event and reports false.
            return false;
        }

        private static void ApplyChangedProperties(ClientReplicatedObject replicatedObject, IDictionary<string, object?> changedProperties)
        {
            // A field changes only when its key is present; a key present with null sets X, Y, Z
            // and Direction to 0, the icons to an empty string and the movement fields to null.
            if (changedProperties.TryGetValue("x", out var xObj)) replicatedObject.X = AsFloat(xObj);
            if (changedProperties.TryGetValue("y", out var yObj)) replicatedObject.Y = AsFloat(yObj);
            if (changedProperties.TryGetValue("z", out var zObj)) replicatedObject.Z = AsFloat(zObj);
            if (changedProperties.TryGetValue("direction", out var directionObj)) replicatedObject.Direction = AsInt(directionObj);
            if (changedProperties.TryGetValue("icon", out var iconObj)) replicatedObject.Icon = iconObj?.ToString() ?? string.Empty;
            if (changedProperties.TryGetValue("iconState", out var iconStateObj)) replicatedObject.IconState = iconStateObj?.ToString() ?? string.Empty;

            if (changedProperties.TryGetValue("movementDestX", out var movementDestXObj)) replicatedObject.MovementDestX = AsNullableInt(movementDestXObj);
            if (changedProperties.TryGetValue("movementDestY", out var movementDestYObj)) replicatedObject.MovementDestY = AsNullableInt(movementDestYObj);
            if (changedProperties.TryGetValue("movementDuration", out var movementDurationObj)) replicatedObject.MovementDuration = AsNullableInt(movementDurationObj);

            // A null value deletes the variable; any other value adds or replaces it.
            if (changedProperties.TryGetValue("variables", out var variablesObj) && variablesObj is IDictionary<string, object?> vars)
            {
                foreach (var pair in vars)
                {
                    if (pair.Value == null)
                        replicatedObject.Variables.Remove(pair.Key);
                    else
                        replicatedObject.Variables[pair.Key] = pair.Value;
                }
            }
        }

        private bool ApplyDespawned(NetworkMessage message)
        {
            int objectId = GetInt32(message, "objectId");
            if (objectId <= 0) return false;

            bool removed;
            lock (_objectLock)
                removed = _objects.Remove(objectId);

            // The event fires only when an object was actually removed, so an unknown id returns
            // false silently.
            if (removed)
                ObjectDespawned?.Invoke(objectId);

            return removed;
        }

        private bool ApplyMoved(NetworkMessage message)
        {
            int objectId = GetInt32(message, "objectId");
            if (objectId <= 0) return false;

            ClientReplicatedObject? obj;
            lock (_objectLock)
            {
                // Unlike updates, a move for an unknown id is ignored rather than creating the
                // object.
                if (!_objects.TryGetValue(objectId, out obj))
                    return false;
            }

            // Missing coordinates are written as 0, not kept; missing movement fields become null,
            // and each one also accepts a short key such as destX.
            obj.X = GetFloat(message, "x");
            obj.Y = GetFloat(message, "y");
            obj.Z = GetFloat(message, "z");
            obj.MovementDestX = GetNullableInt(message, "movementDestX", "destX");
            obj.MovementDestY = GetNullableInt(message, "movementDestY", "destY");
            obj.MovementDuration = GetNullableInt(message, "movementDuration", "duration");
            obj.LastUpdated = DateTime.UtcNow;

            ObjectUpdated?.Invoke(obj);
            return true;
        }

        private bool ApplyVariableChanged(NetworkMessage message)
        {
            int objectId = GetInt32(message, "objectId");
            // The name comes from the first of variableName, variable or name that has a non-null
            // value.
            string variableName = GetString(message, "variableName", "variable", "name");
            if (objectId <= 0 || string.IsNullOrWhiteSpace(variableName)) return false;

            ClientReplicatedObject? obj;
            lock (_objectLock)
            {
                if (!_objects.TryGetValue(objectId, out obj))
                    return false;
            }

            // Without a value key the variables stay unchanged, yet the update event still fires
            // and true is returned.
            if (message.Data.TryGetValue("value", out var value))
            {
                if (value == null)
                    obj.Variables.Remove(variableName);
                else
                    obj.Variables[variableName] = value;
            }

            obj.LastUpdated = DateTime.UtcNow;
            ObjectUpdated?.Invoke(obj);
            return true;
        }

        private bool ApplyRpcResponse(NetworkMessage message)
        {
            // Uses callId when present, else the message's own id; a callId sent as the string
            // "42" parses to 42.
            long callId = message.Data.TryGetValue("callId", out var value)
                ? AsLong(value)
                : message.MessageId;

            // Every response is stored and true is returned, whether or not a call with that id is
            // pending.
            var response = Rpc.ParseResponseMessage(message);
            Rpc.StoreResponse(callId, response);
            return true;
        }

        private static int GetInt32(NetworkMessage message, string first, params string[] fallbacks)
        {
            // The first key present wins even if its value is null, which gives 0; GetString
            // instead skips null values and tries the next key.
            foreach (var name in new[] { first }.Concat(fallbacks))
            {
                if (message.Data.TryGetValue(name, out var value))
                    return AsInt(value);
            }
            return 0;
        }

        private static string GetString(NetworkMessage message, string first, params string[] fallbacks)
        {
            foreach (var name in new[] { first }.Concat(fallbacks))
            {
                if (message.Data.TryGetValue(name, out var value) && value != null)
                    return value.ToString() ?? string.Empty;
            }
            return string.Empty;
        }

        private static float GetFloat(NetworkMessage message, string name)
        {
            return message.Data.TryGetValue(name, out var value) ? AsFloat(value) : 0f;
        }

        /// <summary>
        /// Skips keys whose value is null and returns null when none of the names has a value.
        /// </summary>
        private static int? GetNullableInt(NetworkMessage message, params string[] names)
        {
            foreach (var name in names)
            {
                if (message.Data.TryGetValue(name, out var value) && value != null)
                    return AsNullableInt(value);
            }
            return null;
        }

        private static int? AsNullableInt(object? value)
        {
            if (value == null) return null;
            return AsInt(value);
        }

        /// <summary>
        /// Out-of-range long or double values throw OverflowException, which escapes ApplyMessage.
        /// Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4. The string "12" parses
        /// to 12, but "12.5" gives 0 because integer style rejects a decimal point.
        /// </summary>
        private static int AsInt(object? value)
        {
            if (value == null) return 0;
            return value switch
            {
                int i => i,
                long l => checked((int)l),
                double d => checked((int)Math.Round(d)),
                float f => checked((int)Math.Round(f)),
                _ => int.TryParse(value.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : 0
            };
        }

        /// <summary>
        /// A double beyond float range becomes infinity. Strings parse in the invariant culture
        /// without thousands separators, so "1.5" gives 1.5 and "1,5" gives 0.
        /// </summary>
        private static float AsFloat(object? value)
        {
            if (value == null) return 0f;
            return value switch
            {
                float f => f,
                double d => (float)d,
                int i => i,
                long l => l,
                _ => float.TryParse(value.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : 0f
            };
        }

        /// <summary>
        /// Floats have no case here and are parsed from their text in the current culture, so 3f
        /// gives 3 but 3.5f gives 0; doubles are rounded with an overflow check.
        /// </summary>
        private static long AsLong(object? value)
        {
            if (value == null) return 0L;
            return value switch
            {
                long l => l,
                int i => i,
                double d => checked((long)Math.Round(d)),
                _ => long.TryParse(value.ToString(), out var parsed) ? parsed : 0L
            };
        }
    }

    // Alternative names for ClientReplicationManager.
    public class ClientReplicatedWorld : ClientReplicationManager { }
    /// <summary>
    /// Declares no members, so it behaves exactly like ClientReplicationManager.
    /// </summary>
    public class ClientNetworkWorld : ClientReplicationManager { }
}
