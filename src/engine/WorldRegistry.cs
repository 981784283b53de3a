/*
 * Keeps the set of game objects that exist in a world and answers where-and-what queries about
 * them. Each flow reads its world from an async-local slot and falls back to one process-wide
 * world, while a single shared lock guards the indexes of every world. Register, Unregister and
 * UpdatePosition keep the object set, the per-type lists and two position indexes (exact tiles and
 * 32-tile cells) in step. They also bump a version that invalidates the cached contents snapshot,
 * and they raise change events only after the lock is released. Queries read those indexes, while
 * CaptureInitialPopulation and Repopulate record and restore the starting mobs and objects.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace codelanguage
{
    /// <summary>
    /// Central registry tracking every game object currently living in the world.
    /// </summary>
    public static class WorldRegistry
    {
        /// <summary>
        /// Width and height, in tiles, of one SpatialGrid cell; z is not bucketed. Example: tile
        /// (70, 5, 2) falls in cell (2, 0, 2).
        /// </summary>
        private const int GridCellSize = 32;
        /// <summary>
        /// World for every flow that has not entered its own through Enter; State falls back to it
        /// whenever the async-local slot is null.
        /// </summary>
        private static readonly WorldState _processState = new WorldState();
        /// <summary>
        /// Per-flow override of the current world; an AsyncLocal value flows into tasks and async
        /// calls started afterwards, while changes made inside them do not flow back to the caller.
        /// </summary>
        private static readonly AsyncLocal<WorldState?> _stateLocal = new AsyncLocal<WorldState?>();
        /// <summary>
        /// Per-flow source of the world object whose vars (icon_size, map_format, maxx, maxy, maxz,
        /// turf) steer tile size, bounds and the default turf type.
        /// </summary>
        private static readonly AsyncLocal<Func<CraftValue?>?> _worldAccessorLocal = new AsyncLocal<Func<CraftValue?>?>();
        /// <summary>
        /// One lock shared by every world, held around each read and write of a WorldState; the
        /// change events are raised after it is released.
        /// </summary>
        private static readonly object _lock = new();

        /// <summary>
        /// Saved copy of one mob or object taken by CaptureInitialPopulation: its type, the
        /// repopulation id stamped on the live object, and copies of all its vars, read back by
        /// Repopulate.
        /// </summary>
        private sealed class InitialMapObject
        {
            public string Type { get; init; } = "/obj";
            public string Id { get; init; } = string.Empty;
            public Dictionary<string, CraftValue> Vars { get; } = new Dictionary<string, CraftValue>();
        }

        /// <summary>A world of its own, apart from the one every flow of the process shares (see <see cref="Enter"/>).</summary>
        public abstract class World
        {
            /// <summary>
            /// The private protected constructor allows derivation only from this assembly, so
            /// callers obtain worlds through NewWorld and Enter can cast them to WorldState.
            /// </summary>
            private protected World() { }
        }

        /// <summary>
        /// Handle returned by Enter; disposing it writes back whatever world the flow had before
        /// that Enter, so nested Enter calls unwind correctly only when disposed in reverse order.
        /// </summary>
        private sealed class Scope : IDisposable
        {
            private readonly WorldState? _previous;
            public Scope(WorldState? previous) => _previous = previous;
            public void Dispose() => _stateLocal.Value = _previous;
        }

        /// <summary>
        /// Everything one world holds. Contents keeps registration order, ObjectSet answers
        /// membership, ByType groups by exact type path, and TileIndex and SpatialGrid bucket by
        /// tile and by cell. ObjectTiles and ObjectCells remember the key each object was filed
        /// under, so it can be taken out after its x, y or z have changed.
        /// </summary>
        private class WorldState : World
        {
            public int Version { get; set; }
            public List<CraftValue>? SnapshotCache { get; set; }
            public List<CraftValue> Contents { get; } = new();
            public HashSet<CraftValue> ObjectSet { get; } = new();
            public Dictionary<string, List<CraftValue>> ByType { get; } = new();
            public Dictionary<(int X, int Y, int Z), List<CraftValue>> TileIndex { get; } = new();
            public Dictionary<(int X, int Y, int Z), List<CraftValue>> SpatialGrid { get; } = new();
            public Dictionary<CraftValue, (int X, int Y, int Z)> ObjectTiles { get; } = new();
            public Dictionary<CraftValue, (int X, int Y, int Z)> ObjectCells { get; } = new();
            /// <summary>
            /// Minus one matches no Version, so a snapshot is built fresh until one has been taken
            /// at the current version.
            /// </summary>
            public int SnapshotVersion { get; set; } = -1;
            public List<InitialMapObject> InitialMapObjects { get; } = new();
        }

        private static WorldState State => _stateLocal.Value ?? _processState;

        /// <summary>
        /// Returns a new, empty world that no flow uses until it is passed to Enter.
        /// </summary>
        public static World NewWorld() => new WorldState();

        /// <summary>
        /// Makes <paramref name="world"/> (null: the process's shared world) the world of this flow and of the flows it
        /// starts, until the returned scope is disposed or the async method that entered it returns.
        /// </summary>
        public static IDisposable Enter(World? world)
        {
            // Saved so the Scope can restore it; null here means the flow was on the process-wide
            // world.
            var previous = _stateLocal.Value;
            // Passing null clears the override, which makes State fall back to the process-wide
            // world.
            _stateLocal.Value = (WorldState?)world;
            return new Scope(previous);
        }

        /// <summary>
        /// Stored in an AsyncLocal, so setting it affects only this flow and the flows it starts
        /// afterwards.
        /// </summary>
        public static Func<CraftValue?>? WorldAccessor
        {
            get => _worldAccessorLocal.Value;
            set => _worldAccessorLocal.Value = value;
        }

        /// <summary>
        /// Each read calls the world accessor again, so the width and height are computed
        /// separately on every access.
        /// </summary>
        public static double TileWidth => GetTileDimensions().TileWidth;
        public static double TileHeight => GetTileDimensions().TileHeight;

        /// <summary>
        /// Reads icon_size and map_format from the world object on every call; without a world
        /// accessor or usable values the tiles are 32 by 32.
        /// </summary>
        private static (double TileWidth, double TileHeight) GetTileDimensions()
        {
            var world = WorldAccessor?.Invoke();
            var iconSize = world?.GetVar("icon_size");
            var tileWidth = 32.0;
            var tileHeight = 32.0;
            if (iconSize is { Type: not "null" })
            {
                if (iconSize.Type == "text")
                {
                    // Text forms are "W" or "WxH" with either case of x, parsed with the invariant
                    // culture: "32x48" gives 32 by 48 and "64" gives 64 by 64. Three or more
                    // parts, or a width that is not a positive finite number, keep the 32 by 32
                    // default.
                    var parts = iconSize.ToText().Split('x', 'X');
                    if (parts.Length is 1 or 2 &&
                        double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var width) &&
                        double.IsFinite(width) && width > 0)
                    {
                        tileWidth = width;
                        tileHeight = tileWidth;
                        // A bad height after a good width leaves the tile square: "40x-1" gives 40
                        // by 40.
                        if (parts.Length == 2 &&
                            double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var height) &&
                            double.IsFinite(height) && height > 0)
                        {
                            tileHeight = height;
                        }
                    }
                }
                else
                {
                    // Any non-text value is read as one number used for both sides; a non-positive
                    // or non-finite result keeps the default.
                    var uniform = iconSize.ToNumber();
                    if (double.IsFinite(uniform) && uniform > 0)
                        tileWidth = tileHeight = uniform;
                }
            }

            var format = world?.GetVar("map_format")?.ToText() ?? "TOPDOWN_MAP";
            // Only these two formats, in any case, keep a separate height; any other format
            // squares the tile to its width, so "32x48" becomes 32 by 32.
            if (!format.Equals("TOPDOWN_MAP", StringComparison.OrdinalIgnoreCase) &&
                !format.Equals("TILED_ICON_MAP", StringComparison.OrdinalIgnoreCase))
            {
                tileHeight = tileWidth;
            }
            return (tileWidth, tileHeight);
        }
        /// <summary>
        /// Tile key from the object's current x, y and z, with each missing var counting as 0 and
        /// fractions cut off by the int cast: x = 3.7 files under 3.
        /// </summary>
        private static (int X, int Y, int Z) GetTileKey(CraftValue obj) =>
            ((int)(obj.GetVar("x")?.ToNumber() ?? 0), (int)(obj.GetVar("y")?.ToNumber() ?? 0), (int)(obj.GetVar("z")?.ToNumber() ?? 0));
        /// <summary>
        /// Integer division truncates toward zero, so tiles -31 through 31 all share cell 0 on each
        /// axis; z is kept as is.
        /// </summary>
        private static (int X, int Y, int Z) GetCellKey(int x, int y, int z) => (x / GridCellSize, y / GridCellSize, z);

        /// <summary>
        /// Monotonic counter incremented every time the registry changes.
        /// Observers use it to skip redundant snapshot rebuilds during batches
        /// of AddObject/RemoveObject notifications.
        /// </summary>
        public static int Version => State.Version;

        /// <summary>
        /// Called inside the lock after each change; dropping the cache and bumping Version makes
        /// the next snapshot request copy Contents again.
        /// </summary>
        private static void MarkDirty()
        {
            State.Version++;
            State.SnapshotCache = null;
        }

        /// <summary>
        /// Callers must hold _lock. Returns the cached copy while no change has been made since it
        /// was built, so repeated reads between changes share one list; that list is separate from
        /// Contents, and later changes build a new one instead of altering it.
        /// </summary>
        private static IReadOnlyList<CraftValue> GetContentsSnapshotLocked()
        {
            var cached = State.SnapshotCache;
            if (cached != null && State.SnapshotVersion == State.Version)
                return cached;
            cached = new List<CraftValue>(State.Contents);
            State.SnapshotCache = cached;
            State.SnapshotVersion = State.Version;
            return cached;
        }

        /// <summary>Re-keys a moved object and raises the changed-object notification.</summary>
        public static void UpdatePosition(CraftValue obj)
        {
            if (obj == null)
                return;
            bool objectPresent;
            lock (_lock)
            {
                // Checked before reindexing so that only registered objects raise the event; the
                // reindex itself runs whatever the answer is.
                objectPresent = State.ObjectSet.Contains(obj);
                // Removal uses the keys saved at the last indexing, so the old tile and cell are
                // found even though x, y or z already hold new values.
                RemoveFromSpatialGrid(obj);
                UpdateSpatialGrid(obj);
                MarkDirty();
            }
            // Moving is a change: let observers refresh their per-tile index.
            if (objectPresent) OnObjectChanged?.Invoke(obj);
        }

        /// <summary>
        /// Pings registry observers that a registered object's appearance or
        /// position changed without needing a spatial reindex.
        /// </summary>
        public static void NotifyObjectChanged(CraftValue obj)
        {
            if (obj == null)
                return;
            lock (_lock)
            {
                // Unknown objects leave the version unchanged and raise nothing.
                if (!State.ObjectSet.Contains(obj))
                    return;
                MarkDirty();
            }
            OnObjectChanged?.Invoke(obj);
        }

        /// <summary>
        /// Clears the registry. Used on world initialization so the map-editor's WORLD
        /// starts empty for each new session.
        /// </summary>
        public static void Reset()
        {
            // Clears only the calling flow's current world; other worlds keep their objects.
            lock (_lock)
            {
                State.Contents.Clear();
                State.ObjectSet.Clear();
                State.ByType.Clear();
                State.TileIndex.Clear();
                State.SpatialGrid.Clear();
                State.ObjectTiles.Clear();
                State.ObjectCells.Clear();
                State.SnapshotCache = null;
                State.Version = 0;
                State.SnapshotVersion = -1;
                State.InitialMapObjects.Clear();
            }
            // Clears the accessor for this flow only; until it is set again, tile size falls back
            // to 32 by 32 and bounds checks accept any coordinates of 1 or more.
            WorldAccessor = null;
        }

        public static void CaptureInitialPopulation()
        {
            lock (_lock)
            {
                // A second capture replaces the first, and every live mob or object is stamped
                // with a new id.
                State.InitialMapObjects.Clear();
                foreach (var obj in State.Contents)
                {
                    if (!IsRepopulatable(obj))
                        continue;
                    // The "N" format writes the Guid as 32 hex digits without hyphens; the id
                    // links the live object to its saved copy.
                    var id = Guid.NewGuid().ToString("N");
                    obj.SetVar("__craftpp_repop_id", CraftValue.FromString(id));
                    var snapshot = new InitialMapObject { Type = obj.Type, Id = id };
                    // Every var is stored, loc and contents included; Repopulate skips those when
                    // restoring.
                    foreach (var pair in obj.Vars)
                        snapshot.Vars[pair.Key] = CraftValue.CloneInitialValue(pair.Value);
                    State.InitialMapObjects.Add(snapshot);
                }
            }
        }

        /// <summary>
        /// Recreates each captured entry for which no registered object of its type or a subtype
        /// carries its id, and returns how many it created: with three captured and one since
        /// unregistered, it returns 1.
        /// </summary>
        public static int Repopulate()
        {
            List<InitialMapObject> initial;
            // The list is copied under the lock and walked outside it, so Instantiate and the
            // OnObjectRegistered handlers raised by Register run without the lock held.
            lock (_lock)
                initial = State.InitialMapObjects.ToList();
            var created = 0;
            foreach (var snapshot in initial)
            {
                // Missing coordinates count as 0, which IsWithinWorldBounds rejects, so such a
                // clone gets a null loc.
                var x = (int)(snapshot.Vars.TryGetValue("x", out var xValue) ? xValue.ToNumber() : 0);
                var y = (int)(snapshot.Vars.TryGetValue("y", out var yValue) ? yValue.ToNumber() : 0);
                var z = (int)(snapshot.Vars.TryGetValue("z", out var zValue) ? zValue.ToNumber() : 0);
                var alreadyPresent = GetAllOfType(snapshot.Type).Any(obj =>
                    string.Equals(obj.GetVar("__craftpp_repop_id")?.ToString(), snapshot.Id, StringComparison.Ordinal));
                if (alreadyPresent)
                    continue;
                var clone = TypeRegistry.Instantiate(snapshot.Type);
                foreach (var pair in snapshot.Vars)
                {
                    // loc is set from the saved coordinates below, contents is not restored, and
                    // read-only vars keep what Instantiate gave them.
                    if (pair.Key is "loc" or "contents" ||
                        TypeRegistry.IsReadOnlyVariable(snapshot.Type, pair.Key))
                        continue;
                    clone.SetVar(pair.Key, CraftValue.CloneInitialValue(pair.Value));
                }
                clone.SetVar("__craftpp_repop_id", CraftValue.FromString(snapshot.Id));
                var loc = GetTurfAt(x, y, z);
                // No turf at the saved tile gives the clone a null loc rather than skipping it.
                clone.SetVar("loc", loc ?? CraftValue.Null());
                Register(clone);
                created++;
            }
            return created;
        }

        /// <summary>
        /// Only types that TypeRegistry reports as subtypes of /mob or /obj are captured and
        /// restored.
        /// </summary>
        private static bool IsRepopulatable(CraftValue obj) =>
            TypeRegistry.IsSubtypeOf(obj.Type, "/mob") || TypeRegistry.IsSubtypeOf(obj.Type, "/obj");

        /// <summary>
        /// Fired when a new object enters the world. Subscribers should be lightweight
        /// and avoid running CraftScript directly (the registry may be mid-parse).
        /// </summary>
        public static event Action<CraftValue>? OnObjectRegistered;
        /// <summary>
        /// Raised after the lock is released, and only when Unregister actually removed a
        /// registered object.
        /// </summary>
        public static event Action<CraftValue>? OnObjectUnregistered;

        /// <summary>Fired when a registered object's position or appearance changes.</summary>
        public static event Action<CraftValue>? OnObjectChanged;

        /// <summary>
        /// Ignores null and the built-in value types listed below, compared after leading slashes
        /// are trimmed, so "/list" and "list" are both skipped; a second Register of the same
        /// object does nothing.
        /// </summary>
        public static void Register(CraftValue obj)
        {
            if (obj == null)
                return;

            var typePath = obj.Type;
            if (typePath.TrimStart('/') is "world" or "color" or "sound" or "image" or "client" or "matrix"
                or "screen" or "savefile" or "icon" or "list" or "null" or "text" or "bool" or "proc"
                or "num")
                return;

            var registered = false;
            lock (_lock)
            {
                // ObjectSet guards against duplicates; the other structures are touched only the
                // first time.
                if (State.ObjectSet.Add(obj))
                {
                    State.Contents.Add(obj);
                    // ByType is keyed by exact type path; subtype queries walk parent paths
                    // instead (see Locate and GetAllOfType).
                    State.ByType.TryAdd(typePath, new List<CraftValue>());
                    State.ByType[typePath].Add(obj);
                    // Clears any index entry left by an UpdatePosition call made before
                    // registration, so the object is filed at exactly one tile and one cell.
                    RemoveFromSpatialGrid(obj);
                    UpdateSpatialGrid(obj);
                    MarkDirty();
                    registered = true;
                }
            }
            if (registered) OnObjectRegistered?.Invoke(obj);
        }

        public static void Unregister(CraftValue obj)
        {
            if (obj == null)
                return;
            var removed = false;
            lock (_lock)
            {
                // Index entries are cleared even when the object was not in the set, but only an
                // actual removal bumps Version and raises OnObjectUnregistered.
                removed = State.ObjectSet.Remove(obj);
                State.Contents.Remove(obj);
                // Uses the object's current type; a type list left empty stays in ByType, which is
                // why Locate checks its count.
                if (State.ByType.TryGetValue(obj.Type, out var list))
                    list.Remove(obj);
                RemoveFromSpatialGrid(obj);
                if (removed)
                    MarkDirty();
            }
            if (removed) OnObjectUnregistered?.Invoke(obj);
        }

        /// <summary>
        /// Files the object under its current tile and cell and records both keys; callers remove
        /// the old entries first, otherwise the object would sit in two buckets.
        /// </summary>
        private static void UpdateSpatialGrid(CraftValue obj)
        {
            var tileKey = GetTileKey(obj);
            State.ObjectTiles[obj] = tileKey;
            State.TileIndex.TryAdd(tileKey, new List<CraftValue>());
            State.TileIndex[tileKey].Add(obj);
            var cellKey = GetCellKey(tileKey.X, tileKey.Y, tileKey.Z);
            State.ObjectCells[obj] = cellKey;
            State.SpatialGrid.TryAdd(cellKey, new List<CraftValue>());
            State.SpatialGrid[cellKey].Add(obj);
        }

        /// <summary>
        /// Looks up the saved keys, not the current coordinates, and drops buckets that become
        /// empty, which keeps TileIndex limited to occupied tiles for the scan in GetTurfsInBox.
        /// </summary>
        private static void RemoveFromSpatialGrid(CraftValue obj)
        {
            if (State.ObjectTiles.TryGetValue(obj, out var tileKey))
            {
                if (State.TileIndex.TryGetValue(tileKey, out var tile))
                {
                    tile.Remove(obj);
                    if (tile.Count == 0)
                        State.TileIndex.Remove(tileKey);
                }
                State.ObjectTiles.Remove(obj);
            }
            if (State.ObjectCells.TryGetValue(obj, out var key))
            {
                if (State.SpatialGrid.TryGetValue(key, out var cell))
                {
                    cell.Remove(obj);
                    if (cell.Count == 0)
                        State.SpatialGrid.Remove(key);
                }
                State.ObjectCells.Remove(obj);
            }
        }

        /// <summary>Snapshot of every registered object. Safe to enumerate without holding the registry lock.</summary>
        public static IReadOnlyList<CraftValue> Contents
        {
            get
            {
                lock (_lock)
                {
                    // Same cached snapshot as GetAll returns.
                    return GetContentsSnapshotLocked();
                }
            }
        }

        /// <summary>
        /// First registered object whose declared type matches <paramref name="typePath"/>.
        /// Returns null if no such object exists.
        /// </summary>
        public static CraftValue? Locate(string typePath)
        {
            lock (_lock)
            {
                // Fast path: the earliest-registered, still-present object of exactly this type.
                if (State.ByType.TryGetValue(typePath, out var specific) && specific.Count > 0)
                    return specific[0];

                // fallback: objects created via Instantiate also match ancestor paths
                foreach (var obj in State.Contents)
                {
                    // Walks each object's parent chain: an object of /a/b/c whose parents are /a/b
                    // and then /a matches /a on the second step; the walk stops at a type
                    // TypeRegistry.Get does not know.
                    string? t = obj.Type;
                    if (t == typePath)
                        return obj;
                    while (t != null)
                    {
                        var def = TypeRegistry.Get(t);
                        if (def == null)
                            break;
                        if (def.ParentPath == typePath)
                            return obj;
                        t = def.ParentPath;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves a <c>\ref[0x...]</c> value or DreamMaker tag to a registered object.
        /// </summary>
        public static CraftValue? LocateTagOrReference(string value)
        {
            lock (_lock)
            {
                var hash = 0;
                // The prefix test ignores case, so "\REF[0X" also counts; any other value is
                // treated as a tag.
                var isRef = value.StartsWith(@"\ref[0x", StringComparison.OrdinalIgnoreCase) && value.EndsWith("]", StringComparison.Ordinal);
                if (isRef)
                {
                    // Strips the seven-character prefix and the closing bracket: "\ref[0x1A]"
                    // yields "1A", parsed as 26; a failed parse leaves hash at 0.
                    var hex = value[7..^1];
                    _ = int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out hash);
                }

                foreach (var obj in State.Contents)
                {
                    // Compares with the identity hash from RuntimeHelpers.GetHashCode, which
                    // ignores any GetHashCode override; the first object in registration order
                    // with that hash wins.
                    if (isRef && System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj) == hash)
                        return obj;
                    if (!isRef)
                    {
                        // Tags are compared with ordinal, case-sensitive equality.
                        var tag = obj.GetVar("tag")?.ToString();
                        if (string.Equals(tag, value, StringComparison.Ordinal))
                            return obj;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Counts how many times a value is reachable as a standalone value or as a direct
        /// var/list reference from the current world graph.
        /// </summary>
        public static int CountReferences(CraftValue target)
        {
            // Values of these types are never counted, so the answer for them is 0.
            if (target.Type is "null" or "num" or "text" or "bool")
                return 0;
            lock (_lock)
            {
                var count = 0;
                // Shared across all roots, so each value's vars and lists are walked once even
                // when many objects point to it.
                var visited = new HashSet<CraftValue>();
                foreach (var obj in State.Contents)
                {
                    count += CountValue(obj, target, visited);
                }
                return count;
            }
        }

        private static int CountValue(CraftValue value, CraftValue target, HashSet<CraftValue> visited)
        {
            // The match is counted before the visited check, so every slot pointing at the target
            // adds one while the target's own contents are walked once: a registered target also
            // held in one other object's var counts 2.
            var count = ReferenceEquals(value, target) ? 1 : 0;
            if (!visited.Add(value))
                return count;
            // Follows var values, list items and associative values; associative keys are not
            // followed.
            foreach (var nested in value.Vars.Values)
            {
                count += CountValue(nested, target, visited);
            }
            foreach (var nested in value.ListItems)
            {
                count += CountValue(nested, target, visited);
            }
            foreach (var nested in value.ListAssociative.Values)
            {
                count += CountValue(nested, target, visited);
            }
            return count;
        }

        /// <summary>
        /// All registered objects whose tile coordinates fall inside the rectangular box on the given
        /// z-level. Bounds are inclusive.
        /// </summary>
        public static List<CraftValue> InBox(int minX, int maxX, int minY, int maxY, int z)
        {
            var result = new List<CraftValue>();
            lock (_lock)
            {
                // Cost grows with the box area, one dictionary lookup per tile; min greater than
                // max yields an empty list, and objects are found at the tile they were last
                // indexed at.
                for (var x = minX; x <= maxX; x++)
                {
                    for (var y = minY; y <= maxY; y++)
                    {
                        if (State.TileIndex.TryGetValue((x, y, z), out var list))
                            result.AddRange(list);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Objects within a square radius around <paramref name="center"/>, measured in
        /// tiles. Z must match center's z.
        /// </summary>
        public static List<CraftValue> View(double range, CraftValue center)
        {
            var result = new List<CraftValue>();
            if (center == null)
                return result;
            var cx = center.GetVar("x")?.ToNumber() ?? 0;
            var cy = center.GetVar("y")?.ToNumber() ?? 0;
            var cz = center.GetVar("z")?.ToNumber() ?? 0;
            lock (_lock)
            {
                // The cell range covers the square around the centre, and the +1 adds a margin
                // cell. Example: cx 40 and range 10 give cells 0 to 2 on x.
                var minCellX = (int)((cx - range) / GridCellSize);
                var maxCellX = (int)((cx + range) / GridCellSize) + 1;
                var minCellY = (int)((cy - range) / GridCellSize);
                var maxCellY = (int)((cy + range) / GridCellSize) + 1;
                var zInt = (int)cz;
                var seen = new HashSet<CraftValue>();
                for (var cellX = minCellX; cellX <= maxCellX; cellX++)
                {
                    for (var cellY = minCellY; cellY <= maxCellY; cellY++)
                    {
                        var key = (cellX, cellY, zInt);
                        if (!State.SpatialGrid.TryGetValue(key, out var cell))
                            continue;
                        foreach (var obj in cell)
                        {
                            // seen keeps an object from being added twice.
                            if (!seen.Add(obj))
                                continue;
                            // The exact test uses each object's current coordinates and the larger
                            // of the x and y gaps, so range 2 includes (cx+2, cy+2); z is compared
                            // as a number, while the cell key used the truncated cz.
                            var tx = obj.GetVar("x")?.ToNumber() ?? 0;
                            var ty = obj.GetVar("y")?.ToNumber() ?? 0;
                            var tz = obj.GetVar("z")?.ToNumber() ?? 0;
                            if (cz != tz)
                                continue;
                            if (Math.Max(Math.Abs(cx - tx), Math.Abs(cy - ty)) <= range)
                                result.Add(obj);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Mobs within a square radius around <paramref name="center"/>, the center itself included.
        /// </summary>
        public static List<CraftValue> Hearers(double range, CraftValue center)
        {
            // The centre itself is included when it is a registered mob, since its distance to
            // itself is 0.
            var result = new List<CraftValue>();
            if (center == null)
                return result;
            var cx = center.GetVar("x")?.ToNumber() ?? 0;
            var cy = center.GetVar("y")?.ToNumber() ?? 0;
            var cz = center.GetVar("z")?.ToNumber() ?? 0;
            lock (_lock)
            {
                var minCellX = (int)((cx - range) / GridCellSize);
                var maxCellX = (int)((cx + range) / GridCellSize) + 1;
                var minCellY = (int)((cy - range) / GridCellSize);
                var maxCellY = (int)((cy + range) / GridCellSize) + 1;
                var zInt = (int)cz;
                var seen = new HashSet<CraftValue>();
                for (var cellX = minCellX; cellX <= maxCellX; cellX++)
                {
                    for (var cellY = minCellY; cellY <= maxCellY; cellY++)
                    {
                        var key = (cellX, cellY, zInt);
                        if (!State.SpatialGrid.TryGetValue(key, out var cell))
                            continue;
                        foreach (var obj in cell)
                        {
                            if (!seen.Add(obj))
                                continue;
                            // The type filter runs before coordinates are read, so non-mobs are
                            // skipped early.
                            if (!TypeRegistry.IsSubtypeOf(obj.Type, "/mob"))
                                continue;
                            var tx = obj.GetVar("x")?.ToNumber() ?? 0;
                            var ty = obj.GetVar("y")?.ToNumber() ?? 0;
                            var tz = obj.GetVar("z")?.ToNumber() ?? 0;
                            if (cz != tz)
                                continue;
                            if (Math.Max(Math.Abs(cx - tx), Math.Abs(cy - ty)) <= range)
                                result.Add(obj);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// All objects within a range of a center (inclusive). Uses the same square-radius
        /// metric as <see cref="View"/> but then filters by descendants of <c>/mob</c>.
        /// </summary>
        public static List<CraftValue> Viewers(double range, CraftValue center)
        {
            // Gives the same objects as Hearers, but builds the full View list first and then
            // filters it.
            return View(range, center).Where(obj => TypeRegistry.IsSubtypeOf(obj.Type, "/mob")).ToList();
        }

        /// <summary>Objects at a precise tile coordinate, any type.</summary>
        public static List<CraftValue> LocateAt(int x, int y, int z)
        {
            var result = new List<CraftValue>();
            lock (_lock)
            {
                // Re-checks current coordinates against the key, so objects whose x, y or z
                // changed without UpdatePosition are left out.
                if (State.TileIndex.TryGetValue((x, y, z), out var tile) && tile.Count > 0)
                    result.AddRange(tile.Where(obj =>
                        (int)(obj.GetVar("x")?.ToNumber() ?? 0) == x &&
                        (int)(obj.GetVar("y")?.ToNumber() ?? 0) == y &&
                        (int)(obj.GetVar("z")?.ToNumber() ?? 0) == z));
            }
            return result;
        }

        /// <summary>True iff any object at (x,y,z) has a nonzero <c>density</c>.</summary>
        public static bool IsDenseAt(int x, int y, int z, CraftValue? ignore = null)
        {
            lock (_lock)
            {
                if (!State.TileIndex.TryGetValue((x, y, z), out var tile))
                    return false;
                foreach (var obj in tile)
                {
                    // The ignored object is matched by reference, letting a mover test a tile
                    // without being blocked by itself; a missing density counts as 0.
                    if (ignore != null && ReferenceEquals(obj, ignore))
                        continue;
                    if (obj != null && (obj.GetVar("density")?.ToNumber() ?? 0) != 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any mover is blocked by a dense object on the target tile. A dense mover is also blocked
        /// by one on any tile of the rectangle between its own tile and the target, on the target
        /// z. Example: from (5,5) to (6,6) also checks (5,5), (5,6) and (6,5).
        /// </summary>
        public static bool CheckDensityBlocked(CraftValue mover, int tx, int ty, int tz)
        {
            if (IsDenseAt(tx, ty, tz, mover))
                return true;

            var fx = (int)(mover.GetVar("x")?.ToNumber() ?? 0);
            var fy = (int)(mover.GetVar("y")?.ToNumber() ?? 0);
            // Only dense movers check diagonal corners.
            if ((mover.GetVar("density")?.ToNumber() ?? 0) == 0)
                return false;
            var minX = Math.Min(fx, tx);
            var maxX = Math.Max(fx, tx);
            var minY = Math.Min(fy, ty);
            var maxY = Math.Max(fy, ty);
            for (var ix = minX; ix <= maxX; ix++)
            {
                for (var iy = minY; iy <= maxY; iy++)
                {
                    if (ix == tx && iy == ty)
                        continue;
                    if (IsDenseAt(ix, iy, tz, mover))
                        return true;
                }
            }
            return false;
        }

        /// <summary>Returns every object currently in the world as an immutable snapshot.</summary>
        public static IReadOnlyList<CraftValue> GetAll()
        {
            lock (_lock)
            {
                return GetContentsSnapshotLocked();
            }
        }

        /// <summary>
        /// Returns every object that belongs to the given type (including descendants).
        /// Pass null/empty or "/atom" to return everything.
        /// </summary>
        public static IReadOnlyList<CraftValue> GetAllOfType(string typePath)
        {
            var all = GetAll();
            // "world" also returns everything.
            if (string.IsNullOrEmpty(typePath) || typePath == "/atom" || typePath == "world")
                return all;
            // For client types, each registered object's client var is read and those whose type
            // is a subtype of typePath are returned, not the objects themselves.
            if (TypeRegistry.IsSubtypeOf(typePath, "/client")) // clients are not in the world: the clients of its mobs
                return all.Select(obj => obj.GetVar("client")).Where(client => client != null && TypeRegistry.IsSubtypeOf(client.Type, typePath)).ToList()!;
            // Same parent walk as Locate, ending when a type or its parent path is unknown.
            return all.Where(obj =>
            {
                var t = obj.Type;
                if (t == typePath)
                    return true;
                while (true)
                {
                    var def = TypeRegistry.Get(t);
                    if (def?.ParentPath == null)
                        return false;
                    if (def.ParentPath == typePath)
                        return true;
                    t = def.ParentPath;
                }
            }).ToList();
        }

        /// <summary>Returns the first object whose tile coordinates match.</summary>
        public static CraftValue? GetAt(int x, int y, int z)
        {
            lock (_lock)
            {
                // First in the order objects were filed at this tile, of any type.
                if (State.TileIndex.TryGetValue((x, y, z), out var tile) && tile.Count > 0)
                    return tile[0];
            }
            return null;
        }

        /// <summary>Returns the turf at the given coordinates, or null if no turf exists.</summary>
        public static CraftValue? GetTurfAt(int x, int y, int z)
        {
            // Out-of-bounds coordinates return null before the lock is taken, even if a turf is
            // indexed there.
            if (!IsWithinWorldBounds(x, y, z))
                return null;
            lock (_lock)
            {
                if (State.TileIndex.TryGetValue((x, y, z), out var tile))
                {
                    // The first turf filed at this tile; any further turfs there are ignored.
                    return tile.FirstOrDefault(o => TypeRegistry.IsSubtypeOf(o.Type, "/turf"));
                }
            }
            return null;
        }

        /// <summary>
        /// Returns all turfs in the given box (inclusive), ordered x then y.
        /// </summary>
        public static List<CraftValue> GetTurfsInBox(int minX, int maxX, int minY, int maxY, int z)
        {
            if (maxX < minX || maxY < minY)
                return new List<CraftValue>();
            lock (_lock)
            {
                // Scans every occupied tile rather than every coordinate in the box, so cost
                // follows the number of occupied tiles; Distinct drops repeats, and sorting uses
                // current x and then y.
                return State.TileIndex
                    .Where(entry => entry.Key.Z == z && entry.Key.X >= minX && entry.Key.X <= maxX &&
                                    entry.Key.Y >= minY && entry.Key.Y <= maxY)
                    .SelectMany(entry => entry.Value)
                    .Where(obj => TypeRegistry.IsSubtypeOf(obj.Type, "/turf"))
                    .Distinct()
                    .OrderBy(obj => obj.GetVar("x")?.ToNumber() ?? 0)
                    .ThenBy(obj => obj.GetVar("y")?.ToNumber() ?? 0)
                    .ToList();
            }
        }

        /// <summary>
        /// Coordinates are 1-based. Without a world accessor only the lower bound applies; with
        /// one, maxx, maxy and maxz must all be positive, so a world missing any of them puts every
        /// tile out of bounds. Example: maxx 10 accepts x 10 and rejects x 11.
        /// </summary>
        public static bool IsWithinWorldBounds(int x, int y, int z)
        {
            if (x < 1 || y < 1 || z < 1)
                return false;
            var world = WorldAccessor?.Invoke();
            if (world == null)
                return true;
            var maxX = (int)(world.GetVar("maxx")?.ToNumber() ?? 0);
            var maxY = (int)(world.GetVar("maxy")?.ToNumber() ?? 0);
            var maxZ = (int)(world.GetVar("maxz")?.ToNumber() ?? 0);
            return maxX > 0 && maxY > 0 && maxZ > 0 && x <= maxX && y <= maxY && z <= maxZ;
        }

        /// <summary>Returns the existing turf at (x,y,z) or instantiates a new one.</summary>
        public static CraftValue? GetOrCreateTurfAt(int x, int y, int z)
        {
            if (!IsWithinWorldBounds(x, y, z))
                return null;
            var existing = GetTurfAt(x, y, z);
            if (existing != null)
                return existing;
            // The turf type comes from the world's turf var, else "/turf".
            var created = TypeRegistry.Instantiate(WorldAccessor?.Invoke()?.GetVar("turf")?.ToString() ?? "/turf"); // world.turf
            created.SetVar("x", CraftValue.FromNumber(x));
            created.SetVar("y", CraftValue.FromNumber(y));
            created.SetVar("z", CraftValue.FromNumber(z));
            // Coordinates are set before Register, so the new turf is filed at (x, y, z).
            Register(created);
            return created;
        }

        /// <summary>A turf made on a turf's cell takes its place (new /turf/T(locate(x,y,z))): what stood there stands on it,
        /// and it stands in the replaced turf's area.</summary>
        public static void TakeTurfPlace(CraftValue turf, CraftValue replaced)
        {
            // Copies x, y, z and loc from the replaced turf; this method does not call Register or
            // UpdatePosition for the new turf.
            foreach (var coordinate in new[] { "x", "y", "z", "loc" })
                turf.SetVar(coordinate, replaced.GetVar(coordinate)!);
            replaced.SetVar("loc", CraftValue.Null());
            // ToList copies the items first, so the loop runs over a fixed set while each item's
            // loc changes.
            foreach (var item in replaced.GetVar("contents")!.ListItems.ToList())
                item.SetVar("loc", turf);
            // Unregistered last, after its contents have moved.
            Unregister(replaced);
        }

        /// <summary>What an atom holds for in, for-in and locate-in: its contents; an area's also what stands on its turfs.</summary>
        public static List<CraftValue> ContentsOf(CraftValue atom)
        {
            // A contents var that is missing or not a list counts as empty.
            var contents = atom.GetVar("contents") is { Type: "list" } list ? list.ListItems.ToList() : new List<CraftValue>();
            if (TypeRegistry.IsSubtypeOf(atom.Type, "/area"))
                contents.AddRange(contents.SelectMany(turf => turf.GetVar("contents")?.ListItems ?? new List<CraftValue>()).ToList());
            return contents;
        }

        /// <summary>Returns all registered objects as a CraftValue list (world.contents).</summary>
        public static CraftValue GetWorldContents()
        {
            // Builds a new list on each call, holding the registered objects in registration
            // order; changing it does not register or unregister anything.
            var all = GetAll();
            var list = CraftValue.FromList();
            foreach (var obj in all)
                list.ListItems.Add(obj);
            return list;
        }
    }
}
