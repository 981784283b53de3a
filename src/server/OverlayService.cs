using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace codelanguage
{
    /// <summary>
    /// Stores secondary "Overlay" references attached to any game Atom
    /// (Mob, Obj, Turf) without modifying CraftValue's structural type set.
    /// 
    /// Each atom gets a stable hash key from a global counter the first
    /// time any overlay operation is called on it.  The overlay list is
    /// stored in an external ConcurrentDictionary.
    /// </summary>
    public class OverlayService
    {
        private class OverlaySet
        {
            public List<CraftValue> List { get; } = new List<CraftValue>();
            public HashSet<CraftValue> Set { get; } = new HashSet<CraftValue>();
        }

        private static readonly ConcurrentDictionary<string, OverlaySet> _overlays = new ConcurrentDictionary<string, OverlaySet>();
        private static readonly ConcurrentDictionary<CraftValue, string> _atomKeys = new ConcurrentDictionary<CraftValue, string>();
        private static readonly object _keyLock = new object();
        private static int _nextId;

        /// <summary>
        /// Get or create a stable, GC-owned string key for any atom.
        /// </summary>
        private static string GetAtomKey(CraftValue atom)
        {
            if (atom == null)
                throw new ArgumentNullException("atom");
            lock (_keyLock)
            {
                if (_atomKeys.TryGetValue(atom, out var existing))
                    return existing;
                existing = "ovl_" + Interlocked.Increment(ref _nextId);
                _atomKeys.TryAdd(atom, existing);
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
            var set = _overlays.GetOrAdd(key, _ => new OverlaySet());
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
