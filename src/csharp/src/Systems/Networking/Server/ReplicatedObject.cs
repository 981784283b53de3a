/*
 * Holds the replicated state of one networked object: its identity, position, icon, owner, a bag
 * of named variables, a dirty flag with a UTC timestamp, and an optional movement target.
 * InterestManager reads OwnerClientId, VisibleToClients, X and Y to decide which clients see it.
 */
using System;
using System.Collections.Generic;

namespace codelanguage
{
  
    public class ReplicatedObject
    {
        public int ObjectId { get; set; }
        public string ObjectType { get; set; }
        
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        public string? Icon { get; set; }
        public string? IconState { get; set; }
        public int Direction { get; set; }
        
        public int? OwnerClientId { get; set; }

        public Dictionary<string, object> Variables { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Starts true, so a new object counts as changed; MarkDirty sets it again, and nothing in
        /// this class clears it.
        /// </summary>
        public bool IsDirty { get; set; } = true;
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Any client listed here sees the object regardless of range, per
        /// InterestManager.CanSeeObject.
        /// </summary>
        public List<int> VisibleToClients { get; set; } = new List<int>();

        public int? MovementDestX { get; set; }
        public int? MovementDestY { get; set; }
        public int? MovementDuration { get; set; }

        public ReplicatedObject(int objectId, string objectType)
        {
            ObjectId = objectId;
            ObjectType = objectType;
            LastUpdated = DateTime.UtcNow;
        }

        /// <summary>
        /// Planar distance from X and Y only, ignoring Z: (0,0,5) to (3,4,0) gives 5.
        /// </summary>
        public float Distance(ReplicatedObject other)
        {
            float dx = X - other.X;
            float dy = Y - other.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        public void MarkDirty()
        {
            IsDirty = true;
            LastUpdated = DateTime.UtcNow;
        }

        public override string ToString()
        {
            return $"ReplicatedObject(Id={ObjectId}, Type={ObjectType}, Pos=({X},{Y},{Z}), Owner={OwnerClientId})";
        }
    }
}
