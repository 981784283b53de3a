using System;
using System.Collections.Generic;

namespace codelanguage
{
    /// <summary>
    /// The InterestManager decides which objects are visible to which clients.
    /// This enables:
    /// - Range-based visibility (only visible if within range)
    /// - Per-client visibility (explicit list of clients on the object)
    /// - Player ownership (own objects always visible)
    /// </summary>
    public class InterestManager
    {
        private Dictionary<int, (float X, float Y)> _clientPositions = new();
        private float _visibilityRange = 15f;

        public const float DefaultVisibilityRange = 15f;

        public InterestManager(float visibilityRange = DefaultVisibilityRange)
        {
            _visibilityRange = visibilityRange;
        }

        /// <summary>
        /// Update a client's camera/viewport position
        /// This determines what they can see
        /// </summary>
        public void UpdateClientPosition(int clientId, float x, float y)
        {
            _clientPositions[clientId] = (x, y);
        }

        public void RemoveClient(int clientId)
        {
            _clientPositions.Remove(clientId);
        }

        /// <summary>
        /// Check if a client can see an object
        /// 
        /// Visibility rules (in priority order):
        /// 1. Clients always see their own objects
        /// 2. Clients listed on the object always see it
        /// 3. Clients with no known position see everything
        /// 4. Otherwise clients see objects within visibility range
        /// </summary>
        public bool CanSeeObject(int clientId, ReplicatedObject obj, int? clientPlayerOwnerId = null)
        {
            // Rule 1: Own objects are ALWAYS visible
            if (obj.OwnerClientId == clientId)
                return true;

            // Rule 2: Explicitly granted visibility
            if (obj.VisibleToClients.Contains(clientId))
                return true;

            // Rule 3: Client position unknown = can see everything
            if (!_clientPositions.TryGetValue(clientId, out var clientPos))
                return true;

            // Rule 4: Check range-based visibility
            float distance = (float)Math.Sqrt(
                (obj.X - clientPos.X) * (obj.X - clientPos.X) +
                (obj.Y - clientPos.Y) * (obj.Y - clientPos.Y)
            );

            return distance <= _visibilityRange;
        }

        /// <summary>
        /// Get all client IDs that should see an object
        /// </summary>
        public List<int> GetInterestedClients(ReplicatedObject obj, List<int> allClientIds, 
            int? clientPlayerOwnerId = default)
        {
            var interested = new List<int>();
            
            foreach (var clientId in allClientIds)
            {
                if (CanSeeObject(clientId, obj, clientPlayerOwnerId))
                {
                    interested.Add(clientId);
                }
            }

            return interested;
        }

        public void SetVisibilityRange(float range)
        {
            _visibilityRange = range;
        }

        public float GetVisibilityRange() => _visibilityRange;
    }
}
