namespace codelanguage
{
    /// <summary>
    /// Service that handles automatic state replication when object variables change.
    /// This bridges the gap between local variable changes and network broadcasts.
    /// </summary>
    public static class ReplicationService
    {
        static ObjectReplicator? _replicator;
        static readonly System.Collections.Concurrent.ConcurrentDictionary<CraftValue, int> _objectToIdMap = new();

        /// <summary>
        /// Initialize the replication service with an ObjectReplicator.
        /// </summary>
        public static void Initialize(ObjectReplicator replicator)
        {
            _replicator = replicator;
        }

        /// <summary>
        /// Register an object value with its network ID so changes can be replicated.
        /// </summary>
        public static void RegisterObject(CraftValue value, int objectId)
        {
            if (value == null) return;
            _objectToIdMap[value] = objectId;
        }

        /// <summary>
        /// Called when a variable is changed on a registered object.
        /// The replicator's next pass sends the change to all subscribed clients.
        /// </summary>
        public static void NotifyVariableChanged(CraftValue target, string varName, CraftValue newValue)
        {
            if (_replicator == null) return;
            
            if (_objectToIdMap.TryGetValue(target, out int objectId))
            {
                // Update the replicator's copy (marked dirty); a broadcast from here could reach a client ahead of the object's spawn
                // that a pass is sending it
                _replicator.UpdateObjectVariable(objectId, varName, newValue?.RawValue);
            }
        }

        /// <summary>
        /// Get the network ID for a CraftValue, if it exists.
        /// </summary>
        public static int? GetObjectId(CraftValue? value)
        {
            if (value != null && _objectToIdMap.TryGetValue(value, out int id))
                return id;
            return null;
        }
    }
}
