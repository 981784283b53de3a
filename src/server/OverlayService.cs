using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace codelanguage
{
    /// <summary>
    /// Stores secondary "Overlay" references attached to any game Atom
    /// (Mob, Obj, Turf) without modifying CraftValue's structural type set.
    /// 
    /// Each atom gets a stable hash key from a global counter the first
    /// time any overlay operation is called on it.  The overlay list is
    /// stored in an external ConditionalWeakTable keyed by that string
    /// instance, so both are released together with the atom.
    /// </summary>
    public class OverlayService
    {
        /// <summary>
        /// List keeps insertion order for GetOverlays, and Set provides the duplicate check using
        /// CraftValue's equality. Both must change together, and only while the set is locked.
        /// </summary>
        private class OverlaySet
        {
            public List<CraftValue> List { get; } = new List<CraftValue>();
            public HashSet<CraftValue> Set { get; } = new HashSet<CraftValue>();
        }

        /// <summary>
        /// ConditionalWeakTable compares keys by reference, so lookups must use the exact string
        /// instance stored in _atomKeys. An equal string built elsewhere finds nothing.
        /// </summary>
        private static readonly ConditionalWeakTable<string, OverlaySet> _overlays = new ConditionalWeakTable<string, OverlaySet>();
        /// <summary>
        /// The atom keeps its key string alive, and the key keeps its OverlaySet alive, so all
        /// three are collected together.
        /// </summary>
        private static readonly ConditionalWeakTable<CraftValue, string> _atomKeys = new ConditionalWeakTable<CraftValue, string>();
        private static readonly object _keyLock = new object();
        private static int _nextId;

        /// <summary>
        /// Get or create a stable, GC-owned string key for any atom.
        /// </summary>
        private static string GetAtomKey(CraftValue atom)
        {
            if (atom == null)
                throw new ArgumentNullException("atom");
            // TryGetValue and Add must happen as one step, because ConditionalWeakTable.Add throws
            // when the atom already has a key.
            lock (_keyLock)
            {
                if (_atomKeys.TryGetValue(atom, out var existing))
                    return existing;
                // Example: the first atom seen gets "ovl_1", the next one "ovl_2".
                existing = "ovl_" + Interlocked.Increment(ref _nextId);
                _atomKeys.Add(atom, existing);
                return existing;
            }
        }

        /// <summary>
        /// Add an overlay reference to an atom. No-op if already present.
        /// </summary>
        public static void AddOverlay(CraftValue atom, CraftValue overlay)
        {
            if (atom == null || overlay == null)
                return;

            var key = GetAtomKey(atom);
            // GetValue creates the set atomically, so callers racing on the same atom share one
            // instance.
            var set = _overlays.GetValue(key, _ => new OverlaySet());
            lock (set)
            {
                if (set.Set.Add(overlay))
                    set.List.Add(overlay);
            }
        }

        /// <summary>
        /// Remove an overlay reference from an atom. No-op if not present.
        /// </summary>
        public static void RemoveOverlay(CraftValue atom, CraftValue overlay)
        {
            if (atom == null || overlay == null)
                return;

            // This creates a key even for an atom that never had overlays. A set emptied by
            // removals stays attached, so GetOverlays then returns an empty list instead of null.
            var key = GetAtomKey(atom);
            if (!_overlays.TryGetValue(key, out var set))
                return;
            lock (set)
            {
                if (set.Set.Remove(overlay))
                    set.List.Remove(overlay);
            }
        }

        /// <summary>
        /// Get a copy of all overlays attached to an atom.
        /// Returns null if none exist.
        /// </summary>
        public static List<CraftValue> GetOverlays(CraftValue atom)
        {
            if (atom == null)
                return null;

            var key = GetAtomKey(atom);
            if (!_overlays.TryGetValue(key, out var set))
                return null;
            lock (set)
                return new List<CraftValue>(set.List);
        }
    }

}
