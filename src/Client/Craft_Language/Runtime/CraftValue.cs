/*
 * Runtime values for the scripting language, held in one class. It covers primitives, lists with
 * both a positional and an associative part, lambdas, pointers and game objects whose variables
 * live in a name-keyed dictionary. The constructor seeds default variables according to the type
 * path. GetVar and SetVar add computed variables and side effects on top of that dictionary:
 * keeping loc and contents lists in step, linking clients and mobs in both directions, reporting
 * changes to the replication and world registries, and registering movable atoms in the turfs
 * their pixel bounds cover. GetIndex and SetIndex handle list, vector and savefile indexing, and
 * CaptureInitialState takes the snapshot that GetInitialVar reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace codelanguage
{
    /// <summary>
    /// Type holds either a primitive tag ("num", "text", "bool", "null", "list", "proc", "pointer")
    /// or an object path starting with "/". Behavior branches on that string and on TypeRegistry
    /// subtype checks, not on subclasses.
    /// </summary>
    public class CraftValue
    {
        public string Type { get; set; } = "null";
        public object RawValue { get; set; }
        /// <summary>
        /// When set, SetIndex and GetIndex treat numeric indices as associative keys (their text
        /// form) instead of 1-based positions.
        /// </summary>
        public bool IsAlist { get; set; }
        public Dictionary<string, CraftValue> Vars { get; } = new();
        /// <summary>
        /// Snapshot filled by CaptureInitialState and read by GetInitialVar. It holds clones, so
        /// later writes to Vars do not alter it.
        /// </summary>
        private readonly Dictionary<string, CraftValue> _initialVars = new();
        /// <summary>
        /// Turfs whose contents lists currently hold this atom because its pixel box overlaps them.
        /// This lets SynchronizePhysicalTurfContents remove the atom from exactly those turfs
        /// before it registers again.
        /// </summary>
        private readonly List<CraftValue> _physicalTurfContents = [];
        /// <summary>
        /// Bit tested against appearance_flags in SetVar; when it is set on a movable atom, the
        /// pixel-movement geometry is reset.
        /// </summary>
        public const int TileMoverAppearanceFlag = 2048;
        /// <summary>
        /// Names of bound_width/bound_height that were assigned explicitly. While a name is absent,
        /// GetVar reports the world tile size for movable atoms instead of the stored value.
        /// </summary>
        private readonly HashSet<string> _explicitBoundVars = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True only inside SetTypeDefaultVar, so that type default bounds written through SetVar
        /// are not recorded as explicit assignments.
        /// </summary>
        private bool _loadingTypeDefaults;
        internal RuntimeIconData? IconData { get; set; }
        /// <summary>
        /// With IconData present, the getter returns frame 0 of the first state. The setter always
        /// stores the bytes in the backing field and, if a first state with at least one frame
        /// exists, also replaces that frame, with null becoming an empty array.
        /// </summary>
        public byte[]? IconPixels
        {
            get => IconData is not null ? IconData.States.FirstOrDefault()?.Frame(0, 0) : _iconPixels;
            set
            {
                _iconPixels = value;
                RuntimeIconState? state = IconData?.States.FirstOrDefault();
                if (state is not null && state.Frames.Count > 0)
                {
                    state.Frames[0] = value ?? [];
                }
            }
        }
        private byte[]? _iconPixels;

        public Dictionary<string, ProcStmt> Procs { get; } = new();
        public List<CraftValue> ListItems { get; } = new();
        public Dictionary<string, CraftValue> ListAssociative { get; } = new();
        /// <summary>
        /// Write-back hook set only on the list that GetVar("vars") builds. Associative string-key
        /// writes through SetIndex are forwarded to the owner's SetVar.
        /// </summary>
        private Action<string, CraftValue>? _listAssignment;

        public bool IsLambda { get; set; }
        public List<string> LambdaParameters { get; set; } = new();
        public List<Stmt> LambdaBody { get; set; } = new();
        public Environment? LambdaEnv { get; set; }
        public Token? LambdaToken { get; set; }
        /// <summary>
        /// Names marked with MarkConstant. SetVar rejects them, but only after its vector and list
        /// length special cases have had their chance to return.
        /// </summary>
        private readonly HashSet<string> _constants = new();

        /// <summary>
        /// Primitive tags return with no Vars. Every other type, including any path, gets the
        /// common atom defaults first and then the extras for its path family. Family blocks run
        /// after the common block, so they override it: a /filter gets name "" instead of its type
        /// path, and transform null instead of "".
        /// </summary>
        public CraftValue(string type)
        {
            Type = type;
            if (type == "list")
            {
                // Lists carry a true raw value, though IsTruthy and ToString check for "list"
                // before they look at it.
                RawValue = true;
                return;
            }

            if (type == "null" || type == "num" || type == "text" || type == "bool" || type == "proc")
            {
                return;
            }

            Vars["loc"] = CraftValue.Null();
            Vars["contents"] = CraftValue.FromList();
            Vars["density"] = CraftValue.FromNumber(0);
            Vars["layer"] = CraftValue.FromNumber(5);
            Vars["icon"] = CraftValue.FromString("");
            Vars["icon_state"] = CraftValue.FromString("");
            Vars["opacity"] = CraftValue.FromNumber(0);
            Vars["invisibility"] = CraftValue.FromNumber(0);
            Vars["pixel_x"] = CraftValue.FromNumber(0);
            Vars["pixel_y"] = CraftValue.FromNumber(0);
            Vars["pixel_z"] = CraftValue.FromNumber(0);
            Vars["icon_w"] = CraftValue.FromNumber(0);
            Vars["icon_z"] = CraftValue.FromNumber(0);
            Vars["bound_x"] = CraftValue.FromNumber(0);
            Vars["bound_y"] = CraftValue.FromNumber(0);
            Vars["bound_width"] = CraftValue.FromNumber(32);
            Vars["bound_height"] = CraftValue.FromNumber(32);
            Vars["dir"] = CraftValue.FromNumber(2);
            Vars["gender"] = CraftValue.FromString("neuter");
            // Defaults the display name to the type path itself, for example "/obj/item".
            Vars["name"] = CraftValue.FromString(type);
            Vars["desc"] = CraftValue.FromString("");
            Vars["screen_loc"] = CraftValue.FromString("");
            Vars["transform"] = CraftValue.FromString("");
            Vars["overlay"] = CraftValue.FromList();
            Vars["underlay"] = CraftValue.FromList();
            Vars["overlays"] = CraftValue.FromList();
            Vars["underlays"] = CraftValue.FromList();
            Vars["filters"] = CraftValue.FromList();
            Vars["x"] = CraftValue.FromNumber(0);
            Vars["y"] = CraftValue.FromNumber(0);
            Vars["z"] = CraftValue.FromNumber(0);
            if (type == "/mob" || type.StartsWith("/mob/"))
            {
                Vars["client"] = CraftValue.Null();
            }
            else if (type == "/client" || type.StartsWith("/client/"))
            {
                Vars["mob"] = CraftValue.Null();
                Vars["key"] = CraftValue.FromString("");
                Vars["ckey"] = CraftValue.FromString("");
                Vars["screen"] = CraftValue.FromList();
                Vars["images"] = CraftValue.FromList();
                Vars["mobs"] = CraftValue.FromList();
                Vars["verbs"] = CraftValue.FromList();
            }
            else if (type == "/matrix" || type.StartsWith("/matrix/"))
            {
                Vars["a"] = CraftValue.FromNumber(1);
                Vars["b"] = CraftValue.FromNumber(0);
                Vars["c"] = CraftValue.FromNumber(0);
                Vars["d"] = CraftValue.FromNumber(0);
                Vars["e"] = CraftValue.FromNumber(1);
                Vars["f"] = CraftValue.FromNumber(0);
                Vars["g"] = CraftValue.FromNumber(0);
                Vars["h"] = CraftValue.FromNumber(0);
                Vars["i"] = CraftValue.FromNumber(1);
                Vars["x"] = CraftValue.FromNumber(0);
                Vars["y"] = CraftValue.FromNumber(0);
                Vars["z"] = CraftValue.FromNumber(0);
            }
            else if (type == "/color" || type.StartsWith("/color/"))
            {
                Vars["r"] = CraftValue.FromNumber(255);
                Vars["g"] = CraftValue.FromNumber(255);
                Vars["b"] = CraftValue.FromNumber(255);
                Vars["a"] = CraftValue.FromNumber(255);
            }
            else if (type == "/savefile" || type.StartsWith("/savefile/"))
            {
                Vars["path"] = CraftValue.FromString("");
                Vars["open"] = CraftValue.FromNumber(0);
            }
            else if (type == "/filter" || type.StartsWith("/filter/"))
            {
                Vars["type"] = CraftValue.FromString("");
                Vars["name"] = CraftValue.FromString("");
                Vars["color"] = CraftValue.FromString("");
                Vars["size"] = CraftValue.FromNumber(0);
                Vars["offset"] = CraftValue.FromNumber(0);
                Vars["radius"] = CraftValue.FromNumber(0);
                Vars["angle"] = CraftValue.FromNumber(0);
                Vars["transform"] = CraftValue.Null();
            }
            else if (type == "/particles" || type.StartsWith("/particles/"))
            {
                Vars["count"] = CraftValue.FromNumber(0);
                Vars["spawning"] = CraftValue.FromNumber(0);
                Vars["position"] = CraftValue.Null();
                Vars["velocity"] = CraftValue.Null();
                Vars["gravity"] = CraftValue.Null();
                Vars["color"] = CraftValue.FromString("");
                Vars["icon"] = CraftValue.FromString("");
                Vars["icon_state"] = CraftValue.FromString("");
                Vars["fade"] = CraftValue.FromNumber(0);
                Vars["life"] = CraftValue.FromNumber(0);
            }
            else if (type == "/appearance" || type.StartsWith("/appearance/"))
            {
                // Appearance variables are first set to "" or 0 in two groups. Then dir and alpha
                // receive their real defaults of 2 and 255, and the list-valued ones replace the
                // text defaults.
                foreach (string name in new[] { "icon", "icon_state", "name", "color", "transform", "screen_loc", "render_source", "render_target" })
                {
                    Vars[name] = CraftValue.FromString("");
                }
                foreach (string name in new[] { "dir", "layer", "plane", "alpha", "invisibility", "appearance_flags", "blend_mode", "pixel_x", "pixel_y", "pixel_z", "icon_w", "icon_z" })
                {
                    Vars[name] = CraftValue.FromNumber(0);
                }
                Vars["dir"] = CraftValue.FromNumber(2);
                Vars["alpha"] = CraftValue.FromNumber(255);
                Vars["overlays"] = CraftValue.FromList();
                Vars["underlays"] = CraftValue.FromList();
                Vars["filters"] = CraftValue.FromList();
            }

            if (type.StartsWith("/") && type != "/world" && type != "/client" && type != "/savefile" && type != "/matrix" && type != "/color" && type != "/icon" && type != "/sound" && type != "/image" && type != "/screen" && type != "/filter" && type != "/particles" && type != "/appearance")
            {
                if (!Vars.ContainsKey("x")) Vars["x"] = CraftValue.FromNumber(1);
                if (!Vars.ContainsKey("y")) Vars["y"] = CraftValue.FromNumber(1);
                if (!Vars.ContainsKey("z")) Vars["z"] = CraftValue.FromNumber(1);
            }
        }
        /// <summary>
        /// Used by the factory methods to set a raw value directly. It skips the default-variable
        /// seeding that the public constructor does for path types.
        /// </summary>
        private CraftValue(string type, object raw)
        {
            Type = type;
            RawValue = raw;
        }

        public static CraftValue FromNumber(double d) => new("num", d);
        public static CraftValue FromString(string s) => new("text", s);
        public static CraftValue FromBool(bool b) => new("bool", b);
        /// <summary>
        /// A pointer's raw value is a CraftPointer holding the read and write delegates, so
        /// dereferencing goes through the captured closures.
        /// </summary>
        public static CraftValue FromPointer(Func<CraftValue?> read, Action<CraftValue> write) => new("pointer", new CraftPointer { Read = read, Write = write });
        /// <summary>
        /// Null values carry type "null" and a null raw value. IsTruthy treats them as false and
        /// ToString renders them as "".
        /// </summary>
        public static CraftValue Null() => new("null", null);
        /// <summary>
        /// The given items are copied into a fresh ListItems, so the caller's list object is not
        /// kept. The associative part always starts empty.
        /// </summary>
        public static CraftValue FromList(List<CraftValue>? items = null)
        {
            CraftValue list = new("list");
            if (items is not null)
            {
                list.ListItems.AddRange(items);
            }
            return list;
        }

        public bool IsConstant(string name) => _constants.Contains(name);
        public void MarkConstant(string name) => _constants.Add(name);

        /// <summary>
        /// Computed names are checked in a fixed order before stored Vars, so a stored variable of
        /// the same name is hidden where a branch applies: locs, bounds, world contents, vector
        /// size, list len, vars and procs. Returns null when nothing matches, not a null value.
        /// </summary>
        public CraftValue? GetVar(string name)
        {
            if (name.Equals("locs", StringComparison.OrdinalIgnoreCase)
                && IsMovableAtom())
            {
                return BuildLocs();
            }
            if ((name == "bound_width" || name == "bound_height")
                && IsMovableAtom()
                && !_explicitBoundVars.Contains(name))
            {
                // Unless bound_width/height were set explicitly, movable atoms report the world's
                // current tile size. A later change of tile size is then reflected without
                // rewriting each atom.
                return FromNumber(name == "bound_width" ? WorldRegistry.TileWidth : WorldRegistry.TileHeight);
            }
            if (name.Equals("type", StringComparison.OrdinalIgnoreCase)
                && !Vars.ContainsKey(name))
            {
                return FromString(Type);
            }
            if (name == "contents" && Type.Equals("/world", StringComparison.OrdinalIgnoreCase))
            {
                return WorldRegistry.GetWorldContents();
            }
            if (name.Equals("parent_type", StringComparison.OrdinalIgnoreCase)
                && !Vars.ContainsKey(name))
            {
                return FromString(TypeRegistry.Get(Type)?.ParentPath ?? "");
            }
            // Vector size is the Euclidean length computed from x, y and z. For example, x=3, y=4,
            // z=0 gives sqrt(9+16)=5.
            if (TypeRegistry.IsSubtypeOf(Type, "/vector")
                && name.Equals("size", StringComparison.OrdinalIgnoreCase))
            {
                double x = Vars.TryGetValue("x", out CraftValue? xv) ? xv.ToNumber() : 0;
                double y = Vars.TryGetValue("y", out CraftValue? yv) ? yv.ToNumber() : 0;
                double z = Vars.TryGetValue("z", out CraftValue? zv) ? zv.ToNumber() : 0;
                return FromNumber(Math.Sqrt(x * x + y * y + z * z));
            }
            // A list's length is the larger of its two parts. With 2 positional items and 3
            // associative keys it reports 3.
            if (Type == "list" && name == "len")
            {
                return FromNumber(Math.Max(ListItems.Count, ListAssociative.Count));
            }
            // Built lazily from the atom's current visual variables and then cached in Vars. Later
            // reads return the cached object until appearance is set back to null. The copied
            // values are the same objects the atom holds, because SetVar stores the value it is
            // given.
            if (name == "appearance"
                && TypeRegistry.IsSubtypeOf(Type, "/atom")
                && (!Vars.TryGetValue(name, out CraftValue? existingAppearance)
                    || existingAppearance.Type == "null"))
            {
                CraftValue appearance = new("/appearance");
                foreach (string variableName in new[]
                {
                    "icon", "icon_state", "color", "transform", "screen_loc",
                    "render_source", "render_target", "overlays", "underlays", "filters",
                    "dir", "layer", "plane", "alpha", "invisibility", "appearance_flags",
                    "blend_mode", "pixel_x", "pixel_y", "pixel_z", "icon_w", "icon_z"
                })
                {
                    if (Vars.TryGetValue(variableName, out CraftValue? variableValue))
                    {
                        appearance.SetVar(variableName, variableValue);
                    }
                }
                Vars[name] = appearance;
                return appearance;
            }
            // A fresh list on every read. Keys are listed positionally as text, and the
            // associative part maps each name to the live variable object. String-key assignments
            // on it reach SetVar through _listAssignment; numeric-index writes do not.
            if (name == "vars"
                && Type != "list" && Type != "null" && Type != "num" && Type != "text" && Type != "bool")
            {
                CraftValue vars = FromList();
                foreach (KeyValuePair<string, CraftValue> variable in Vars)
                {
                    vars.ListAssociative[variable.Key] = variable.Value;
                    vars.ListItems.Add(FromString(variable.Key));
                }
                vars._listAssignment = (key, value) => SetVar(key, value);
                return vars;
            }
            // Lists proc names positionally and maps each name to a "proc" value wrapping the
            // ProcStmt. Changes to this list do not affect Procs.
            if (name == "procs"
                && Type != "list" && Type != "null" && Type != "num" && Type != "text" && Type != "bool")
            {
                CraftValue procs = FromList();
                foreach (KeyValuePair<string, ProcStmt> proc in Procs)
                {
                    procs.ListItems.Add(FromString(proc.Key));
                    procs.ListAssociative[proc.Key] = new CraftValue("proc") { RawValue = proc.Value };
                }
                return procs;
            }
            return Vars.TryGetValue(name, out CraftValue? value) ? value : null;
        }

        /// <summary>
        /// Order matters. The read-only check and the vector/list length cases return before the
        /// constant check and before anything is stored or replicated. Everything after the store
        /// at the Vars assignment sees the new value, which is what stops the client/mob link
        /// updates from recursing forever.
        /// </summary>
        public void SetVar(string name, CraftValue value)
        {
            if (TypeRegistry.IsReadOnlyVariable(Type, name))
            {
                throw new RuntimeError($"The '{name}' variable is read-only.");
            }
            // Rescales x, y and z so the length matches the requested size. For (3,4,0) with size
            // 5, setting 10 gives scale 2 and (6,8,0). A zero-length vector is left unchanged,
            // because there is no direction to scale.
            if (TypeRegistry.IsSubtypeOf(Type, "/vector") && name == "size")
            {
                double current = GetVar("size")?.ToNumber() ?? 0;
                double requested = value.ToNumber();
                if (current != 0)
                {
                    double scale = requested / current;
                    Vars["x"] = FromNumber((GetVar("x")?.ToNumber() ?? 0) * scale);
                    Vars["y"] = FromNumber((GetVar("y")?.ToNumber() ?? 0) * scale);
                    Vars["z"] = FromNumber((GetVar("z")?.ToNumber() ?? 0) * scale);
                }
                return;
            }
            if (TypeRegistry.IsSubtypeOf(Type, "/vector") && name == "len")
            {
                // Length is clamped to 2..3, so 5 becomes 3 and 1 becomes 2. Shrinking to 2 zeroes
                // z, so the size computation no longer counts it.
                int length = Math.Clamp((int)value.ToNumber(), 2, 3);
                Vars["len"] = FromNumber(length);
                if (length == 2) Vars["z"] = FromNumber(0);
                return;
            }
            // Truncating removes the associative keys of the dropped items, matched
            // case-insensitively by text. Trimming list("a","b","c") to 1 drops the keys "b" and
            // "c". Growing pads with null values, and negative counts act as 0.
            if (Type == "list" && name == "len")
            {
                int requestedCount = (int)value.ToNumber();
                if (requestedCount < 0) requestedCount = 0;
                if (requestedCount < ListItems.Count && !IsAlist)
                {
                    foreach (string key in ListItems.Skip(requestedCount).Select(item => item.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase))
                    {
                        ListAssociative.Remove(key);
                    }
                }
                while (ListItems.Count < requestedCount)
                {
                    ListItems.Add(CraftValue.Null());
                }
                while (ListItems.Count > requestedCount)
                {
                    ListItems.RemoveAt(ListItems.Count - 1);
                }
                return;
            }
            if (_constants.Contains(name))
            {
                throw new RuntimeError($"Cannot reassign constant '{name}'.");
            }
            // Any ordinary assignment of a bound size marks it explicit. From then on GetVar
            // returns the stored value instead of the tile size.
            if (!_loadingTypeDefaults && (name == "bound_width" || name == "bound_height"))
            {
                _explicitBoundVars.Add(name);
            }
            // Removes this object from the old location's contents list by reference before the
            // new loc is stored. A null or "world" old loc has no contents to update.
            if (name == "loc" && Vars.TryGetValue("loc", out CraftValue? previousLoc)
                && previousLoc.Type != "null" && previousLoc.Type != "world")
            {
                CraftValue? previousContents = previousLoc.GetVar("contents");
                if (previousContents?.Type == "list")
                {
                    previousContents.ListItems.RemoveAll(item => item == this);
                }
            }
            // A single /filter assigned to filters is wrapped in a one-item list. It is also keyed
            // by its name when it has one, so filters["glow"] can find it.
            if (name == "filters" && value.Type == "/filter")
            {
                CraftValue filters = CraftValue.FromList();
                string filterName = value.GetVar("name")?.ToString() ?? "";
                if (!string.IsNullOrEmpty(filterName)) filters.ListAssociative[filterName] = value;
                filters.ListItems.Add(value);
                value = filters;
            }
            // The previous value is captured before the store, because the client/mob linking
            // needs to know what was replaced.
            CraftValue previous = Vars.TryGetValue(name, out CraftValue? oldValue) ? oldValue : CraftValue.Null();
            Vars[name] = value;
            ReplicationService.NotifyVariableChanged(this, name, value);
            if (IsClientType() && name.Equals("mob", StringComparison.OrdinalIgnoreCase))
            {
                UpdateClientMob(previous, value);
            }
            else if (IsClientType() && name.Equals("key", StringComparison.OrdinalIgnoreCase))
            {
                // A client's key and ckey are mirrored onto its current mob, but only when that
                // mob is a /mob subtype.
                CraftValue mob = Vars.TryGetValue("mob", out CraftValue? currentMob) ? currentMob : CraftValue.Null();
                if (IsMobValue(mob)) mob.SetVar("key", value);
            }
            else if (IsClientType() && name.Equals("ckey", StringComparison.OrdinalIgnoreCase))
            {
                CraftValue mob = Vars.TryGetValue("mob", out CraftValue? currentMob) ? currentMob : CraftValue.Null();
                if (IsMobValue(mob)) mob.SetVar("ckey", value);
            }
            else if (IsMobType() && name.Equals("client", StringComparison.OrdinalIgnoreCase))
            {
                UpdateMobClient(previous, value);
            }
            if (name == "particles" && TypeRegistry.IsSubtypeOf(Type, "/atom"))
            {
                if (value.Type == "null") ParticleRuntime.Detach(this);
                else ParticleRuntime.Attach(this, value);
            }
            // Appends this object to the new location's contents unless it is already there by
            // reference, so assigning the same loc twice adds no duplicate.
            if (name == "loc" && value.Type != "null" && value.Type != "world")
            {
                CraftValue? newContents = value.GetVar("contents");
                if (newContents?.Type == "list" && !newContents.ListItems.Any(item => item == this))
                {
                    newContents.ListItems.Add(this);
                }
            }
            // Entering a turf, area or movable copies that container's positive coordinates onto
            // this object. Zero or missing coordinates leave the old ones in place.
            if (name == "loc" && IsLocationType(value.Type) && !TypeRegistry.IsSubtypeOf(Type, "/turf")) // a turf keeps its cell in its area
            {
                double destinationX = value.GetVar("x")?.ToNumber() ?? 0;
                double destinationY = value.GetVar("y")?.ToNumber() ?? 0;
                double destinationZ = value.GetVar("z")?.ToNumber() ?? 0;
                if (destinationX > 0) Vars["x"] = FromNumber(destinationX);
                if (destinationY > 0) Vars["y"] = FromNumber(destinationY);
                if (destinationZ > 0) Vars["z"] = FromNumber(destinationZ);
                WorldRegistry.UpdatePosition(this);
            }
            // Coordinate writes update the world registry's spatial position. Other writes on
            // atoms are reported as general changes instead.
            if (name == "x" || name == "y" || name == "z")
            {
                WorldRegistry.UpdatePosition(this);
            }
            else if (TypeRegistry.IsSubtypeOf(Type, "/atom"))
            {
                WorldRegistry.NotifyObjectChanged(this);
            }
            // Any change to position, step offsets or bounds recomputes the set of turfs that list
            // this movable atom in their contents.
            if (IsMovableAtom() && name is "loc" or "step_x" or "step_y"
                or "bound_x" or "bound_y" or "bound_width" or "bound_height" or "x" or "y" or "z")
            {
                SynchronizePhysicalTurfContents();
            }
            // Changing the world's icon size or map format changes tile geometry, so every atom in
            // the world's contents recomputes the turfs it covers.
            if (Type.Equals("/world", StringComparison.OrdinalIgnoreCase)
                && (name.Equals("icon_size", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("map_format", StringComparison.OrdinalIgnoreCase)))
            {
                foreach (CraftValue movable in WorldRegistry.Contents)
                {
                    movable.RefreshPhysicalTurfContents();
                }
            }
            // Switching the world to tile movement mode clears pixel offsets and custom bounds on
            // every object in its contents.
            if (Type.Equals("/world", StringComparison.OrdinalIgnoreCase)
                && name.Equals("movement_mode", StringComparison.OrdinalIgnoreCase)
                && value.ToText().Equals("TILE_MOVEMENT_MODE", StringComparison.OrdinalIgnoreCase))
            {
                foreach (CraftValue movable in WorldRegistry.Contents)
                {
                    movable.ResetPixelMovementGeometry();
                }
            }
            if (IsMovableAtom()
                && name.Equals("appearance_flags", StringComparison.OrdinalIgnoreCase)
                && ((int)value.ToNumber() & TileMoverAppearanceFlag) != 0)
            {
                ResetPixelMovementGeometry();
            }
        }

        private bool IsClientType() => TypeRegistry.IsSubtypeOf(Type, "/client");
        private bool IsMobType() => TypeRegistry.IsSubtypeOf(Type, "/mob");
        private static bool IsMobValue(CraftValue value) => value is not null && TypeRegistry.IsSubtypeOf(value.Type, "/mob");
        private static bool IsClientValue(CraftValue value) => value is not null && TypeRegistry.IsSubtypeOf(value.Type, "/client");
        private static bool IsLocationType(string type) =>
            TypeRegistry.IsSubtypeOf(type, "/turf")
            || TypeRegistry.IsSubtypeOf(type, "/area")
            || TypeRegistry.IsSubtypeOf(type, "/atom/movable");

        /// <summary>
        /// Unlinks the client's previous mob if that mob still points back to this client, clearing
        /// its key and ckey and dropping it from mobs. Then it links the new mob: any other client
        /// it had is detached, and this client's key and ckey are copied onto it. The nested SetVar
        /// calls terminate because this client's mob was already stored before this method ran.
        /// </summary>
        private void UpdateClientMob(CraftValue previousMob, CraftValue newMob)
        {
            if (IsMobValue(previousMob) && !ReferenceEquals(previousMob, newMob))
            {
                if (ReferenceEquals(previousMob.GetVar("client"), this))
                {
                    previousMob.SetVar("client", CraftValue.Null());
                    previousMob.SetVar("key", CraftValue.FromString(""));
                    previousMob.SetVar("ckey", CraftValue.FromString(""));
                }
                if (Vars.TryGetValue("mobs", out CraftValue? previousMobs) && previousMobs.Type == "list")
                {
                    previousMobs.ListItems.RemoveAll(mob => ReferenceEquals(mob, previousMob));
                }
            }
            if (!IsMobValue(newMob)) return;
            CraftValue? oldClient = newMob.GetVar("client");
            if (oldClient is not null && oldClient.Type != "null" && !ReferenceEquals(oldClient, this) && IsClientValue(oldClient))
            {
                oldClient.SetVar("mob", CraftValue.Null());
            }
            // Triggers UpdateMobClient on the mob. That stops at once, because this client's mob
            // already refers to the mob.
            newMob.SetVar("client", this);
            newMob.SetVar("key", Vars.TryGetValue("key", out CraftValue? key) ? key : CraftValue.FromString(""));
            newMob.SetVar("ckey", Vars.TryGetValue("ckey", out CraftValue? ckey) ? ckey : CraftValue.FromString(""));
            if (Vars.TryGetValue("mobs", out CraftValue? mobs) && mobs.Type == "list"
                && !mobs.ListItems.Any(mob => ReferenceEquals(mob, newMob)))
            {
                mobs.ListItems.Add(newMob);
            }
        }

        /// <summary>
        /// Mirror of UpdateClientMob for assignments made on the mob side. The client's mob is
        /// written only when it does not already refer to this mob, which keeps the two methods
        /// from calling each other endlessly.
        /// </summary>
        private void UpdateMobClient(CraftValue previousClient, CraftValue newClient)
        {
            if (!IsMobValue(this)) return;
            if (IsClientValue(previousClient) && !ReferenceEquals(previousClient, newClient))
            {
                CraftValue oldMob = previousClient.Vars.TryGetValue("mob", out CraftValue? mob) ? mob : CraftValue.Null();
                if (ReferenceEquals(oldMob, this)) previousClient.SetVar("mob", CraftValue.Null());
                // Losing a client clears the mob's key and ckey even when the old client had
                // already moved on to another mob.
                SetVar("key", CraftValue.FromString(""));
                SetVar("ckey", CraftValue.FromString(""));
            }
            if (!IsClientValue(newClient)) return;
            CraftValue currentMob = newClient.Vars.TryGetValue("mob", out CraftValue? value) ? value : CraftValue.Null();
            if (!ReferenceEquals(currentMob, this)) newClient.SetVar("mob", this);
        }

        /// <summary>
        /// Writes Vars directly rather than through SetVar. This avoids marking the bounds explicit
        /// and avoids replication and registry notifications for these fields. The turf
        /// registration is then refreshed explicitly.
        /// </summary>
        private void ResetPixelMovementGeometry()
        {
            if (!IsMovableAtom()) return;
            Vars["step_x"] = CraftValue.FromNumber(0);
            Vars["step_y"] = CraftValue.FromNumber(0);
            Vars["bound_x"] = CraftValue.FromNumber(0);
            Vars["bound_y"] = CraftValue.FromNumber(0);
            _explicitBoundVars.Remove("bound_width");
            _explicitBoundVars.Remove("bound_height");
            Vars["bound_width"] = CraftValue.FromNumber(WorldRegistry.TileWidth);
            Vars["bound_height"] = CraftValue.FromNumber(WorldRegistry.TileHeight);
            SynchronizePhysicalTurfContents();
        }

        /// <summary>
        /// Bound defaults go through SetVar with the loading flag set, so they stay implicit unless
        /// the caller passes isExplicitBoundDefault. The finally block clears the flag even when
        /// SetVar throws for a read-only or constant name.
        /// </summary>
        internal void SetTypeDefaultVar(string name, CraftValue value, bool isExplicitBoundDefault)
        {
            if (name == "bound_width" || name == "bound_height")
            {
                if (isExplicitBoundDefault) _explicitBoundVars.Add(name);
                _loadingTypeDefaults = true;
                try
                {
                    SetVar(name, value);
                }
                finally
                {
                    _loadingTypeDefaults = false;
                }
                return;
            }
            SetVar(name, value);
        }

        private bool IsMovableAtom() => TypeRegistry.IsSubtypeOf(Type, "/atom/movable");

        /// <summary>
        /// A loc that is not a turf is returned alone. For a turf, the atom's pixel box is mapped
        /// to the tile range it overlaps. Invalid coordinates or geometry return an empty list.
        /// </summary>
        private CraftValue BuildLocs()
        {
            CraftValue result = FromList();
            if (!Vars.TryGetValue("loc", out CraftValue loc) || loc.Type == "null")
            {
                return result;
            }
            if (!TypeRegistry.IsSubtypeOf(loc.Type, "/turf"))
            {
                result.ListItems.Add(loc);
                return result;
            }
            double tileWidth = WorldRegistry.TileWidth;
            double tileHeight = WorldRegistry.TileHeight;
            // Coordinates come from the turf, falling back to the atom's own x/y/z only when the
            // turf lacks them.
            double centerX = loc.GetVar("x")?.ToNumber() ?? GetVar("x")?.ToNumber() ?? 0;
            double centerY = loc.GetVar("y")?.ToNumber() ?? GetVar("y")?.ToNumber() ?? 0;
            double centerZ = loc.GetVar("z")?.ToNumber() ?? GetVar("z")?.ToNumber() ?? 0;
            double stepX = GetVar("step_x")?.ToNumber() ?? 0;
            double stepY = GetVar("step_y")?.ToNumber() ?? 0;
            double boundX = GetVar("bound_x")?.ToNumber() ?? 0;
            double boundY = GetVar("bound_y")?.ToNumber() ?? 0;
            double boundWidth = GetVar("bound_width")?.ToNumber() ?? tileWidth;
            double boundHeight = GetVar("bound_height")?.ToNumber() ?? tileHeight;
            if (centerX <= 0 || centerY <= 0 || centerZ <= 0
                || !double.IsFinite(tileWidth) || !double.IsFinite(tileHeight)
                || tileWidth <= 0 || tileHeight <= 0
                || !double.IsFinite(boundWidth) || !double.IsFinite(boundHeight)
                || !double.IsFinite(stepX) || !double.IsFinite(stepY)
                || !double.IsFinite(boundX) || !double.IsFinite(boundY)
                || boundWidth <= 0 || boundHeight <= 0)
            {
                return result;
            }
            // Worked example with 32x32 tiles, loc at (3,2), no offsets and a 32x32 box: left 64,
            // right 96, bottom 32, top 64. That gives x range floor(2)+1=3 to ceil(3)=3 and y
            // range 2 to 2, a single tile. With step_x 16 the box spans 80..112, so the x range
            // becomes 3..4.
            double areaLeft = (centerX - 1) * tileWidth + stepX + boundX;
            double areaBottom = (centerY - 1) * tileHeight + stepY + boundY;
            double areaRight = areaLeft + boundWidth;
            double areaTop = areaBottom + boundHeight;
            int minX = (int)Math.Floor(areaLeft / tileWidth) + 1;
            int minY = (int)Math.Floor(areaBottom / tileHeight) + 1;
            int maxX = (int)Math.Ceiling(areaRight / tileWidth);
            int maxY = (int)Math.Ceiling(areaTop / tileHeight);
            int z = (int)Math.Round(centerZ);
            foreach (CraftValue turf in WorldRegistry.GetTurfsInBox(minX, maxX, minY, maxY, z))
            {
                result.ListItems.Add(turf);
            }
            // The loc turf is placed first when its rounded cell lies inside the box but the
            // registry did not return it, for example when the loc turf itself is not registered
            // in the box lookup.
            int centerTileX = (int)Math.Round(centerX);
            int centerTileY = (int)Math.Round(centerY);
            if (centerTileX >= minX && centerTileX <= maxX
                && centerTileY >= minY && centerTileY <= maxY
                && !result.ListItems.Any(turf => ReferenceEquals(turf, loc)))
            {
                result.ListItems.Insert(0, loc);
            }
            return result;
        }

        /// <summary>
        /// First removes this atom from every turf recorded last time, then re-adds it to each turf
        /// in the current locs and records those turfs. A turf kept across moves is therefore
        /// removed and re-added, not duplicated.
        /// </summary>
        private void SynchronizePhysicalTurfContents()
        {
            foreach (CraftValue oldTurf in _physicalTurfContents)
            {
                oldTurf.GetVar("contents")?.ListItems.RemoveAll(item => item == this);
            }
            _physicalTurfContents.Clear();
            CraftValue locs = BuildLocs();
            foreach (CraftValue candidate in locs.ListItems)
            {
                if (!TypeRegistry.IsSubtypeOf(candidate.Type, "/turf")) continue;
                CraftValue? contents = candidate.GetVar("contents");
                // Turfs whose contents variable is missing or not a list are skipped and not
                // recorded, so they are never cleaned up later.
                if (contents?.Type != "list") continue;
                if (!contents.ListItems.Any(item => ReferenceEquals(item, this)))
                {
                    contents.ListItems.Add(this);
                }
                _physicalTurfContents.Add(candidate);
            }
        }

        internal void RefreshPhysicalTurfContents()
        {
            if (IsMovableAtom()) SynchronizePhysicalTurfContents();
        }

        /// <summary>
        /// Removes the atom from every registered turf without computing new ones, leaving
        /// _physicalTurfContents empty.
        /// </summary>
        internal void ClearPhysicalTurfContents()
        {
            foreach (CraftValue oldTurf in _physicalTurfContents)
            {
                oldTurf.GetVar("contents")?.ListItems.RemoveAll(item => item == this);
            }
            _physicalTurfContents.Clear();
        }

        /// <summary>
        /// Replaces any earlier snapshot with clones of the current variables. GetInitialVar
        /// returns null for names added after this call, or for every name if it was never called.
        /// </summary>
        public void CaptureInitialState()
        {
            _initialVars.Clear();
            foreach (KeyValuePair<string, CraftValue> variable in Vars)
            {
                _initialVars[variable.Key] = CloneInitialValue(variable.Value);
            }
        }

        public CraftValue? GetInitialVar(string name)
        {
            return _initialVars.TryGetValue(name, out CraftValue? value) ? value : null;
        }

        /// <summary>
        /// Lists are cloned recursively, including their associative part and alist flag. Other
        /// values get a new instance of the same type carrying the raw value and copies of the icon
        /// data. For object paths the constructor seeds fresh defaults instead of copying the
        /// source's Vars, and only width and height are carried over for icons and images.
        /// </summary>
        internal static CraftValue CloneInitialValue(CraftValue value)
        {
            if (value.Type == "list")
            {
                CraftValue list = FromList(value.ListItems.Select(CloneInitialValue).ToList());
                list.IsAlist = value.IsAlist;
                foreach (KeyValuePair<string, CraftValue> item in value.ListAssociative)
                {
                    list.ListAssociative[item.Key] = CloneInitialValue(item.Value);
                }
                return list;
            }
            // IconPixels is assigned while IconData is still null, so the bytes go to the backing
            // field. IconData is set afterwards.
            CraftValue clone = new(value.Type) { RawValue = value.RawValue, IconPixels = value.IconPixels?.ToArray(), IconData = value.IconData?.Clone() };
            if (TypeRegistry.IsSubtypeOf(value.Type, "/icon")
                || TypeRegistry.IsSubtypeOf(value.Type, "/image"))
            {
                foreach (string variableName in new[] { "width", "height" })
                {
                    if (value.GetVar(variableName) is CraftValue variableValue)
                    {
                        clone.SetVar(variableName, CloneInitialValue(variableValue));
                    }
                }
            }
            return clone;
        }

        public ProcStmt? GetProc(string name)
        {
            return Procs.TryGetValue(name, out ProcStmt? proc) ? proc : null;
        }

        public void SetProc(string name, ProcStmt proc)
        {
            Procs[name] = proc;
        }

        /// <summary>
        /// Vectors are 1-based over x, y, z, limited by len, which defaults to 2. List numeric
        /// indices are 1-based, and negatives count from the end: -1 on three items reads item 3.
        /// Index 0 or an out-of-range index yields null. Text indices read the associative part.
        /// </summary>
        public CraftValue GetIndex(CraftValue index)
        {
            if (TypeRegistry.IsSubtypeOf(Type, "/vector"))
            {
                if (index.Type != "num") return Null();
                int slot = (int)index.ToNumber();
                int length = (int)(GetVar("len")?.ToNumber() ?? 2);
                if (slot < 1 || slot > length) return Null();
                return slot switch
                {
                    1 => GetVar("x") ?? Null(),
                    2 => GetVar("y") ?? Null(),
                    3 => GetVar("z") ?? Null(),
                    _ => Null(),
                };
            }
            if (Type == "list")
            {
                if (index.Type == "num")
                {
                    if (IsAlist)
                    {
                        return ListAssociative.TryGetValue(index.ToString(), out CraftValue? value) ? value : Null();
                    }
                    int position = (int)index.ToNumber();
                    int lookup = position > 0 ? position - 1 : ListItems.Count + position;
                    return lookup >= 0 && lookup < ListItems.Count ? ListItems[lookup] : Null();
                }

                string key = index.ToString();
                return ListAssociative.TryGetValue(key, out CraftValue? associativeValue) ? associativeValue : Null();
            }
            if (TypeRegistry.IsSubtypeOf(Type, "/savefile"))
            {
                // Savefiles reload from disk before every indexed read, so the value reflects the
                // file rather than a cached copy.
                SavefileSync.LoadSavefileFromDisk(this);
                string key = index.ToString();
                return ListAssociative.TryGetValue(key, out CraftValue? value) ? value : Null();
            }

            throw new RuntimeError("Cannot index a non-list value.");
        }

        public void SetIndex(CraftValue index, CraftValue value)
        {
            // Writing slot 3 first raises len to 3 so that z becomes visible to GetIndex. Values
            // are coerced to numbers, and indices outside 1..3 or non-numeric ones are ignored.
            if (TypeRegistry.IsSubtypeOf(Type, "/vector"))
            {
                if (index.Type != "num") return;
                int slot = (int)index.ToNumber();
                if (slot < 1 || slot > 3) return;
                if (slot == 3) SetVar("len", FromNumber(3));
                string variableName = slot switch { 1 => "x", 2 => "y", _ => "z" };
                SetVar(variableName, FromNumber(value.ToNumber()));
                return;
            }
            if (Type == "list")
            {
                if (index.Type == "num")
                {
                    // In an alist, a null value removes the key but leaves its positional entry. A
                    // non-null value adds the index positionally only when no item has the same
                    // text.
                    if (IsAlist)
                    {
                        string key = index.ToString();
                        if (value.Type == "null") ListAssociative.Remove(key);
                        else ListAssociative[key] = value;
                        if (value.Type != "null" && !ListItems.Any(item => item.ToString() == key)) ListItems.Add(index);
                        return;
                    }
                    // Positional writes past the end pad with nulls: setting item 5 of a two-item
                    // list grows it to five. Negative indices beyond the start are ignored.
                    int position = (int)index.ToNumber();
                    int lookup = position > 0 ? position - 1 : ListItems.Count + position;
                    if (lookup >= 0)
                    {
                        while (ListItems.Count <= lookup) ListItems.Add(Null());
                        ListItems[lookup] = value;
                    }
                    return;
                }

                string associativeKey = index.ToString();
                // Clearing a key removes every positional item whose text matches
                // case-insensitively. Adding a key checks for an existing item with exact,
                // case-sensitive text before appending the index.
                if (value.Type == "null")
                {
                    ListAssociative.Remove(associativeKey);
                    ListItems.RemoveAll(item => string.Equals(item.ToString(), associativeKey, StringComparison.OrdinalIgnoreCase));
                    _listAssignment?.Invoke(associativeKey, value);
                }
                else
                {
                    ListAssociative[associativeKey] = value;
                    _listAssignment?.Invoke(associativeKey, value);
                    bool found = false;
                    foreach (CraftValue item in ListItems)
                    {
                        if (item.ToString() == associativeKey)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found) ListItems.Add(index);
                }
                return;
            }
            if (TypeRegistry.IsSubtypeOf(Type, "/savefile"))
            {
                // Savefile writes store the key in the associative part and then push the whole
                // value to disk immediately.
                string key = index.ToString();
                ListAssociative[key] = value;
                SavefileSync.SyncSavefileToDisk(this);
                return;
            }

            throw new RuntimeError("Cannot index a non-list value.");
        }

        public bool IsTruthy()
        {
            if (Type == "list") return true;
            return RawValue switch
            {
                // An object (datum, atom, client) keeps its state in Vars: only null, 0 and "" are false, and the
                // interpreter's stand-in usr before anyone logs in (type "mob", no path) is no player.
                null => Type is not ("null" or "num" or "text" or "bool" or "mob"),
                bool b => b,
                double d => d != 0,
                string s => s.Length > 0,
                _ => true
            };
        }

        /// <summary>
        /// Text is parsed with invariant culture and float syntax, so "2.5" gives 2.5 regardless of
        /// locale, and unparsable text gives 0. Booleans map to 1 and 0, and objects, lists and
        /// nulls map to 0.
        /// </summary>
        public double ToNumber()
        {
            return RawValue switch
            {
                double d => d,
                string s => double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double result) ? result : 0,
                bool b => b ? 1 : 0,
                _ => 0
            };
        }

        public bool ToBool() => IsTruthy();

        // Text of a value embedded in text ("[src] waves."): an atom or datum reads as its name, a client as its key.
        public string ToText() => RawValue == null && Vars.TryGetValue(Type == "/client" || Type.StartsWith("/client/") ? "key" : "name", out CraftValue? name) ? name.ToString() : ToString();

        /// <summary>
        /// Whole numbers print without a decimal part, so 3.0 becomes "3", while 2.5 prints as
        /// "2.5". Infinity and NaN use the "G" format. Objects with no raw value print as "", and
        /// other raw values such as pointers or procs print as "&lt;type&gt;".
        /// </summary>
        public override string ToString()
        {
            if (Type == "list")
            {
                List<string> items = new();
                foreach (CraftValue item in ListItems)
                {
                    items.Add(item.ToString());
                }
                return "list(" + string.Join(", ", items) + ")";
            }
            return RawValue switch
            {
                null => "",
                bool b => b ? "1" : "0",
                double d => d == Math.Floor(d) && !double.IsInfinity(d) ? ((long)d).ToString(System.Globalization.CultureInfo.InvariantCulture) : d.ToString("G", System.Globalization.CultureInfo.InvariantCulture),
                string s => s,
                _ => $"<{Type}>"
            };
        }
    }
}
