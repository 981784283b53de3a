/*
 * Keeps one process-wide table of type definitions keyed by slash-separated path, such as
 * "/atom/movable". The table is seeded with a fixed set of standard types, each carrying default
 * variable values and empty placeholder procs, and it grows later through Register and
 * GetOrCreate. Lookups and registration call EnsureInitialized first, so the standard set is in
 * place before any other entry is read or written, and the dictionary is touched only while
 * holding one lock. Each definition names its parent through ParentPath: IsSubtypeOf,
 * IsReadOnlyVariable and ResolveVar climb that chain, while Instantiate applies it from the root
 * down so that a subtype's values replace its ancestors'. Paths registered during seeding are
 * remembered separately for IsBuiltinType.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace codelanguage {
    /// <summary>
    /// All state is static, so every caller in the process shares one registry. Code that needs a
    /// fresh table calls Reset, and the next lookup after that seeds the standard types again.
    /// </summary>
    public static class TypeRegistry {
        /// <summary>
        /// Seeds the table at most once per Reset. The flag check and the seeding both run inside
        /// the lock, so a second thread calling at the same moment waits on the lock and then
        /// returns at the flag check instead of seeding twice.
        /// </summary>
        public static void EnsureInitialized() {
            lock (_typesLock) {
                // The _initializing test stops recursion. InitializeTypes calls Register, and
                // Register calls this method again on the same thread. Because the lock is
                // reentrant for the thread that owns it, that nested call gets past the lock;
                // without the flag it would start seeding again and never finish.
                if (_initialized || _initializing) return;
                _initializing = true;
                try {
                    InitializeTypes();
                    // Set only after InitializeTypes returns normally. If seeding throws, this
                    // line is skipped, and the next call starts seeding again from the beginning.
                    _initialized = true;
                } finally {
                    // Cleared in finally so that a thrown exception cannot leave the registry
                    // stuck in the seeding state. In that state EnsureInitialized would return
                    // early forever and Register would keep marking new paths as built-in.
                    _initializing = false;
                }
            }
        }

        /// <summary>
        /// Empties the table and clears both flags under the lock. The next call to any method that
        /// calls EnsureInitialized reseeds the standard types, and definitions added by a program
        /// are dropped and must be registered again.
        /// </summary>
        public static void Reset() {
            lock (_typesLock) {
                _types.Clear();
                _initialized = false;
                _initializing = false;
            }
        }

        /// <summary>
        /// Builds each standard definition, fills its DefaultVars and Procs, and hands it to
        /// Register. Because this runs while _initializing is true, every path registered here is
        /// also added to _builtinPaths. The dictionary does not need parents registered before
        /// children, since parents are only looked up later, when a chain is walked.
        /// </summary>
        private static void InitializeTypes() {
            // The caller, EnsureInitialized, already holds this lock. Taking it again on the same
            // thread succeeds at once.
            lock (_typesLock) {
                // A null parent makes "/datum" a root, so the chain walks in ResolveVar,
                // IsReadOnlyVariable and PopulateInheritedMembers stop here. Every definition that
                // reaches "/datum", directly or through its ancestors, inherits its tag default
                // and these five procs.
                var datum = new TypeDefinition("/datum", null);
                datum.DefaultVars["tag"] = CraftValue.FromString("");
                // Each name gets its own proc object from CreateEmptyProc. Assigning through the
                // indexer means a name repeated for the same type replaces the earlier entry
                // instead of throwing.
                string[] datumEmptyProcNames = { "New", "Del", "Read", "Write", "Topic" };
                foreach (var n in datumEmptyProcNames) datum.Procs[n] = CreateEmptyProc(n);
                Register(datum);

                // "/list" inherits from "/datum", so a list instance first receives datum's tag
                // default and its New, Del, Read, Write and Topic procs, and then the list procs
                // below.
                var list = new TypeDefinition("/list", "/datum");
                list.DefaultVars["len"] = CraftValue.FromNumber(0);
                string[] listProcNames = { "Add", "Copy", "Cut", "Find", "Insert", "Join", "Remove", "RemoveAll", "Splice", "Swap" };
                foreach (var n in listProcNames) list.Procs[n] = CreateEmptyProc(n);
                Register(list);

                // "/atom" is the shared parent of "/turf" and "/area", and through "/atom/movable"
                // of "/mob" and "/obj". Values set here are what those subtypes get unless they
                // set the same key themselves.
                var atom = new TypeDefinition("/atom", "/datum");
                atom.DefaultVars["name"] = CraftValue.FromString("");
                atom.DefaultVars["desc"] = CraftValue.FromString("");
                atom.DefaultVars["x"] = CraftValue.FromNumber(1);
                atom.DefaultVars["y"] = CraftValue.FromNumber(1);
                atom.DefaultVars["z"] = CraftValue.FromNumber(1);
                string[] atomEmptyProcNames = {
                    "New", "Del", "Click", "DblClick", "MouseDown", "MouseDrag", "MouseDrop",
                    "MouseEntered", "MouseExited", "MouseMove", "MouseUp", "MouseWheel",
                    "Enter", "Entered", "Exit", "Exited", "Cross", "Crossed", "Uncross", "Uncrossed", "Bump", "Stat"
                };
                // Procs and variables live in separate dictionaries, so mixing the proc loop in
                // among the variable assignments does not change the result. Within one dictionary
                // only the last assignment to a key counts.
                foreach (var n in atomEmptyProcNames) atom.Procs[n] = CreateEmptyProc(n);
                atom.DefaultVars["icon"] = CraftValue.FromString("");
                atom.DefaultVars["icon_state"] = CraftValue.FromString("");
                atom.DefaultVars["dir"] = CraftValue.FromNumber(2);
                atom.DefaultVars["layer"] = CraftValue.FromNumber(2);
                atom.DefaultVars["plane"] = CraftValue.FromNumber(0);
                atom.DefaultVars["density"] = CraftValue.FromBool(false);
                atom.DefaultVars["opacity"] = CraftValue.FromBool(false);
                atom.DefaultVars["invisibility"] = CraftValue.FromNumber(0);
                atom.DefaultVars["see_invisible"] = CraftValue.FromNumber(0);
                // This default is Null, unlike the empty-string defaults around it, so an atom
                // instance starts with no location value rather than an empty string.
                atom.DefaultVars["loc"] = CraftValue.Null();
                atom.DefaultVars["pixel_x"] = CraftValue.FromNumber(0);
                atom.DefaultVars["pixel_y"] = CraftValue.FromNumber(0);
                atom.DefaultVars["pixel_z"] = CraftValue.FromNumber(0);
                atom.DefaultVars["icon_w"] = CraftValue.FromNumber(0);
                atom.DefaultVars["icon_z"] = CraftValue.FromNumber(0);
                atom.DefaultVars["bound_x"] = CraftValue.FromNumber(0);
                atom.DefaultVars["bound_y"] = CraftValue.FromNumber(0);
                atom.DefaultVars["bound_width"] = CraftValue.FromNumber(32);
                atom.DefaultVars["bound_height"] = CraftValue.FromNumber(32);
                // List-valued defaults, like every default, pass through
                // CraftValue.CloneInitialValue in PopulateInheritedMembers before they are placed
                // on an instance.
                atom.DefaultVars["contents"] = CraftValue.FromList();
                atom.DefaultVars["verbs"] = CraftValue.FromList();
                atom.DefaultVars["gender"] = CraftValue.FromString("neuter");
                atom.DefaultVars["suffix"] = CraftValue.FromString("");
                atom.DefaultVars["text"] = CraftValue.FromString("");
                atom.DefaultVars["underlays"] = CraftValue.FromList();
                atom.DefaultVars["overlays"] = CraftValue.FromList();
                atom.DefaultVars["visibility"] = CraftValue.FromNumber(1);
                atom.DefaultVars["luminosity"] = CraftValue.FromNumber(0);
                atom.DefaultVars["infra_luminosity"] = CraftValue.FromNumber(0);
                atom.DefaultVars["alpha"] = CraftValue.FromNumber(255);
                atom.DefaultVars["color"] = CraftValue.FromString("");
                atom.DefaultVars["transform"] = CraftValue.FromString("");
                atom.DefaultVars["maptext"] = CraftValue.FromString("");
                atom.DefaultVars["maptext_width"] = CraftValue.FromNumber(0);
                atom.DefaultVars["maptext_height"] = CraftValue.FromNumber(0);
                atom.DefaultVars["maptext_x"] = CraftValue.FromNumber(0);
                atom.DefaultVars["maptext_y"] = CraftValue.FromNumber(0);
                atom.DefaultVars["mouse_over_pointer"] = CraftValue.FromString("");
                atom.DefaultVars["mouse_drag_pointer"] = CraftValue.FromString("");
                atom.DefaultVars["mouse_drop_pointer"] = CraftValue.FromString("");
                atom.DefaultVars["mouse_drop_zone"] = CraftValue.FromString("");
                atom.DefaultVars["mouse_opacity"] = CraftValue.FromNumber(1);
                atom.DefaultVars["parent_type"] = CraftValue.FromString("");
                atom.DefaultVars["pixloc"] = CraftValue.FromString("");
                atom.DefaultVars["render_source"] = CraftValue.FromString("");
                atom.DefaultVars["render_target"] = CraftValue.FromString("");
                // Repeats the "tag" default already set on "/datum". Since "/atom" sits below
                // "/datum", ResolveVar and PopulateInheritedMembers take this entry for atoms and
                // their subtypes.
                atom.DefaultVars["tag"] = CraftValue.FromString("");
                // Instantiate overwrites "type" and "parent_type" on every instance with the real
                // path and parent. These empty defaults are therefore visible only through
                // ResolveVar; for example, ResolveVar("/atom", "type") yields the empty string.
                atom.DefaultVars["type"] = CraftValue.FromString("");
                atom.DefaultVars["vars"] = CraftValue.FromList();
                atom.DefaultVars["appearance"] = CraftValue.Null();
                atom.DefaultVars["appearance_flags"] = CraftValue.FromNumber(0);
                atom.DefaultVars["blend_mode"] = CraftValue.FromNumber(0);
                atom.DefaultVars["screen_loc"] = CraftValue.FromString("");
                atom.DefaultVars["animate_movement"] = CraftValue.FromNumber(0);
                atom.DefaultVars["glide_size"] = CraftValue.FromNumber(0);
                atom.DefaultVars["particles"] = CraftValue.FromList();
                atom.DefaultVars["filters"] = CraftValue.FromList();
                atom.DefaultVars["vis_contents"] = CraftValue.FromList();
                atom.DefaultVars["vis_flags"] = CraftValue.FromNumber(0);
                atom.DefaultVars["vis_locs"] = CraftValue.FromList();
                Register(atom);

                // The path "/atom/movable" and its ParentPath "/atom" agree with the slash
                // structure. IsSubtypeOf therefore reaches "/atom" the same way whether it follows
                // ParentPath or trims the last segment.
                var movable = new TypeDefinition("/atom/movable", "/atom");
                string[] movableEmptyProcNames = { "Move", "Bump" };
                foreach (var n in movableEmptyProcNames) movable.Procs[n] = CreateEmptyProc(n);
                movable.DefaultVars["step_size"] = CraftValue.FromNumber(32);
                movable.DefaultVars["step_x"] = CraftValue.FromNumber(0);
                movable.DefaultVars["step_y"] = CraftValue.FromNumber(0);
                // These repeat the "/atom" values at this level. PopulateInheritedMembers treats
                // "/atom" and "/atom/movable" as the two levels whose bound_width and bound_height
                // are passed with wasExplicit false.
                movable.DefaultVars["bound_width"] = CraftValue.FromNumber(32);
                movable.DefaultVars["bound_height"] = CraftValue.FromNumber(32);
                movable.DefaultVars["bound_x"] = CraftValue.FromNumber(0);
                movable.DefaultVars["bound_y"] = CraftValue.FromNumber(0);
                movable.DefaultVars["locs"] = CraftValue.FromList();
                // "locs" is the only variable the standard set marks read-only. IsReadOnlyVariable
                // returns true for "locs" on "/atom/movable" and on "/mob" and "/obj" below it,
                // but false for "/turf" and "/area", which descend from "/atom" directly. At
                // instantiation this value is written straight into instance.Vars instead of going
                // through SetTypeDefaultVar.
                movable.ReadOnlyVars.Add("locs");
                movable.DefaultVars["pixel_x"] = CraftValue.FromNumber(0);
                movable.DefaultVars["pixel_y"] = CraftValue.FromNumber(0);
                movable.DefaultVars["pixel_z"] = CraftValue.FromNumber(0);
                movable.DefaultVars["pixel_step_size"] = CraftValue.FromNumber(0);
                movable.DefaultVars["animate_movement"] = CraftValue.FromNumber(0);
                movable.DefaultVars["glide_size"] = CraftValue.FromNumber(0);
                movable.DefaultVars["particles"] = CraftValue.FromList();
                movable.DefaultVars["screen_loc"] = CraftValue.FromString("");
                Register(movable);

                // The path "/mob" has no slash-derived parent, so its place under "/atom/movable"
                // comes only from this ParentPath. IsSubtypeOf("/mob", "/atom") succeeds by
                // following ParentPath through the registered definition.
                var mob = new TypeDefinition("/mob", "/atom/movable");
                // Overrides the "/atom" layer of 2. ResolveVar("/mob", "layer") collects /mob,
                // /atom/movable, /atom and /datum, then applies them root first, so the 2 from
                // "/atom" is replaced by this 4.
                mob.DefaultVars["layer"] = CraftValue.FromNumber(4);
                
                mob.Procs["Click"] = CreateEmptyProc("Click");
                mob.Procs["Bump"] = CreateEmptyProc("Bump");
                mob.Procs["Enter"] = CreateEmptyProc("Enter");
                mob.Procs["Exit"] = CreateEmptyProc("Exit");
                mob.Procs["Topic"] = CreateEmptyProc("Topic");
                mob.DefaultVars["alpha"] = CraftValue.FromNumber(255);
                mob.DefaultVars["appearance"] = CraftValue.Null();
                mob.DefaultVars["appearance_flags"] = CraftValue.FromNumber(0);
                mob.DefaultVars["blend_mode"] = CraftValue.FromNumber(0);
                mob.DefaultVars["color"] = CraftValue.FromString("");
                mob.DefaultVars["contents"] = CraftValue.FromList();
                // Mobs start dense, unlike "/atom" and "/obj", which both default density to
                // false.
                mob.DefaultVars["density"] = CraftValue.FromBool(true);
                mob.DefaultVars["desc"] = CraftValue.FromString("");
                mob.DefaultVars["dir"] = CraftValue.FromNumber(2);
                mob.DefaultVars["filters"] = CraftValue.FromList();
                mob.DefaultVars["gender"] = CraftValue.FromString("neuter");
                mob.DefaultVars["group"] = CraftValue.FromList();
                mob.DefaultVars["icon"] = CraftValue.FromString("");
                mob.DefaultVars["icon_state"] = CraftValue.FromString("");
                mob.DefaultVars["invisibility"] = CraftValue.FromNumber(0);
                mob.DefaultVars["key"] = CraftValue.FromString("");
                mob.DefaultVars["ckey"] = CraftValue.FromString("");
                mob.DefaultVars["client"] = CraftValue.Null();
                mob.DefaultVars["mouse_drop_pointer"] = CraftValue.FromString("");
                mob.DefaultVars["mouse_drop_zone"] = CraftValue.FromString("");
                mob.DefaultVars["mouse_opacity"] = CraftValue.FromNumber(1);
                mob.DefaultVars["mouse_over_pointer"] = CraftValue.FromString("");
                mob.DefaultVars["mouse_drag_pointer"] = CraftValue.FromString("");
                mob.DefaultVars["name"] = CraftValue.FromString("");
                mob.DefaultVars["opacity"] = CraftValue.FromBool(false);
                // Instances never keep this value, because Instantiate sets "parent_type" from
                // ParentPath after populating. ResolveVar("/mob", "parent_type") still returns it,
                // and here both give "/atom/movable".
                mob.DefaultVars["parent_type"] = CraftValue.FromString("/atom/movable");
                mob.DefaultVars["pixloc"] = CraftValue.FromString("");
                mob.DefaultVars["plane"] = CraftValue.FromNumber(0);
                mob.DefaultVars["render_source"] = CraftValue.FromString("");
                mob.DefaultVars["render_target"] = CraftValue.FromString("");
                mob.DefaultVars["sight"] = CraftValue.FromNumber(0);
                mob.DefaultVars["suffix"] = CraftValue.FromString("");
                mob.DefaultVars["tag"] = CraftValue.FromString("");
                mob.DefaultVars["text"] = CraftValue.FromString("");
                mob.DefaultVars["transform"] = CraftValue.FromString("");
                mob.DefaultVars["type"] = CraftValue.FromString("");
                mob.DefaultVars["vars"] = CraftValue.FromList();
                mob.DefaultVars["verbs"] = CraftValue.FromList();
                Register(mob);

                // Same parent as "/mob". The definition repeats most atom-level defaults with
                // layer 3 and density false, and adds the same five placeholder procs that "/mob"
                // adds.
                var obj = new TypeDefinition("/obj", "/atom/movable");
                obj.DefaultVars["layer"] = CraftValue.FromNumber(3);
                
                obj.Procs["Click"] = CreateEmptyProc("Click");
                obj.Procs["Bump"] = CreateEmptyProc("Bump");
                obj.Procs["Enter"] = CreateEmptyProc("Enter");
                obj.Procs["Exit"] = CreateEmptyProc("Exit");
                obj.Procs["Topic"] = CreateEmptyProc("Topic");
                obj.DefaultVars["alpha"] = CraftValue.FromNumber(255);
                obj.DefaultVars["appearance"] = CraftValue.Null();
                obj.DefaultVars["appearance_flags"] = CraftValue.FromNumber(0);
                obj.DefaultVars["blend_mode"] = CraftValue.FromNumber(0);
                obj.DefaultVars["color"] = CraftValue.FromString("");
                obj.DefaultVars["contents"] = CraftValue.FromList();
                obj.DefaultVars["density"] = CraftValue.FromBool(false);
                obj.DefaultVars["desc"] = CraftValue.FromString("");
                obj.DefaultVars["dir"] = CraftValue.FromNumber(2);
                obj.DefaultVars["filters"] = CraftValue.FromList();
                obj.DefaultVars["gender"] = CraftValue.FromString("neuter");
                obj.DefaultVars["icon"] = CraftValue.FromString("");
                obj.DefaultVars["icon_state"] = CraftValue.FromString("");
                obj.DefaultVars["invisibility"] = CraftValue.FromNumber(0);
                obj.DefaultVars["mouse_drop_pointer"] = CraftValue.FromString("");
                obj.DefaultVars["mouse_drop_zone"] = CraftValue.FromString("");
                obj.DefaultVars["mouse_opacity"] = CraftValue.FromNumber(1);
                obj.DefaultVars["mouse_over_pointer"] = CraftValue.FromString("");
                obj.DefaultVars["mouse_drag_pointer"] = CraftValue.FromString("");
                obj.DefaultVars["name"] = CraftValue.FromString("");
                obj.DefaultVars["opacity"] = CraftValue.FromBool(false);
                obj.DefaultVars["parent_type"] = CraftValue.FromString("/atom/movable");
                obj.DefaultVars["pixloc"] = CraftValue.FromString("");
                obj.DefaultVars["plane"] = CraftValue.FromNumber(0);
                obj.DefaultVars["render_source"] = CraftValue.FromString("");
                obj.DefaultVars["render_target"] = CraftValue.FromString("");
                obj.DefaultVars["suffix"] = CraftValue.FromString("");
                obj.DefaultVars["tag"] = CraftValue.FromString("");
                obj.DefaultVars["text"] = CraftValue.FromString("");
                obj.DefaultVars["transform"] = CraftValue.FromString("");
                obj.DefaultVars["type"] = CraftValue.FromString("");
                obj.DefaultVars["vars"] = CraftValue.FromList();
                obj.DefaultVars["verbs"] = CraftValue.FromList();
                Register(obj);
                // "/turf" hangs directly off "/atom" and skips "/atom/movable". Turf instances
                // therefore get neither the Move proc nor the read-only "locs" variable.
                var turf = new TypeDefinition("/turf", "/atom");
                turf.DefaultVars["layer"] = CraftValue.FromNumber(2);
                
                turf.Procs["Click"] = CreateEmptyProc("Click");
                turf.Procs["Bump"] = CreateEmptyProc("Bump");
                turf.Procs["Enter"] = CreateEmptyProc("Enter");
                turf.Procs["Exit"] = CreateEmptyProc("Exit");
                turf.DefaultVars["alpha"] = CraftValue.FromNumber(255);
                turf.DefaultVars["appearance"] = CraftValue.Null();
                turf.DefaultVars["appearance_flags"] = CraftValue.FromNumber(0);
                turf.DefaultVars["blend_mode"] = CraftValue.FromNumber(0);
                turf.DefaultVars["color"] = CraftValue.FromString("");
                turf.DefaultVars["contents"] = CraftValue.FromList();
                turf.DefaultVars["density"] = CraftValue.FromBool(false);
                turf.DefaultVars["desc"] = CraftValue.FromString("");
                turf.DefaultVars["dir"] = CraftValue.FromNumber(2);
                turf.DefaultVars["filters"] = CraftValue.FromList();
                turf.DefaultVars["gender"] = CraftValue.FromString("neuter");
                turf.DefaultVars["icon"] = CraftValue.FromString("");
                turf.DefaultVars["icon_state"] = CraftValue.FromString("");
                turf.DefaultVars["invisibility"] = CraftValue.FromNumber(0);
                turf.DefaultVars["mouse_drop_pointer"] = CraftValue.FromString("");
                turf.DefaultVars["mouse_drop_zone"] = CraftValue.FromString("");
                turf.DefaultVars["mouse_opacity"] = CraftValue.FromNumber(1);
                turf.DefaultVars["mouse_over_pointer"] = CraftValue.FromString("");
                turf.DefaultVars["mouse_drag_pointer"] = CraftValue.FromString("");
                turf.DefaultVars["name"] = CraftValue.FromString("");
                turf.DefaultVars["opacity"] = CraftValue.FromBool(false);
                turf.DefaultVars["parent_type"] = CraftValue.FromString("/atom");
                turf.DefaultVars["pixloc"] = CraftValue.FromString("");
                turf.DefaultVars["plane"] = CraftValue.FromNumber(0);
                turf.DefaultVars["render_source"] = CraftValue.FromString("");
                turf.DefaultVars["render_target"] = CraftValue.FromString("");
                turf.DefaultVars["suffix"] = CraftValue.FromString("");
                turf.DefaultVars["tag"] = CraftValue.FromString("");
                turf.DefaultVars["text"] = CraftValue.FromString("");
                turf.DefaultVars["transform"] = CraftValue.FromString("");
                turf.DefaultVars["type"] = CraftValue.FromString("");
                turf.DefaultVars["vars"] = CraftValue.FromList();
                turf.DefaultVars["verbs"] = CraftValue.FromList();
                Register(turf);

                // No procs are added at this level, so an "/area" instance carries only the procs
                // inherited from "/atom" and "/datum". Its layer default of 1 is the lowest among
                // the atom subtypes here: area 1, turf 2, obj 3, mob 4.
                var area = new TypeDefinition("/area", "/atom");
                area.DefaultVars["layer"] = CraftValue.FromNumber(1);
                
                area.DefaultVars["alpha"] = CraftValue.FromNumber(255);
                area.DefaultVars["appearance"] = CraftValue.Null();
                area.DefaultVars["appearance_flags"] = CraftValue.FromNumber(0);
                area.DefaultVars["blend_mode"] = CraftValue.FromNumber(0);
                area.DefaultVars["color"] = CraftValue.FromString("");
                area.DefaultVars["contents"] = CraftValue.FromList();
                area.DefaultVars["density"] = CraftValue.FromBool(false);
                area.DefaultVars["desc"] = CraftValue.FromString("");
                area.DefaultVars["dir"] = CraftValue.FromNumber(2);
                area.DefaultVars["filters"] = CraftValue.FromList();
                area.DefaultVars["gender"] = CraftValue.FromString("neuter");
                area.DefaultVars["icon"] = CraftValue.FromString("");
                area.DefaultVars["icon_state"] = CraftValue.FromString("");
                area.DefaultVars["icon_w"] = CraftValue.FromNumber(0);
                area.DefaultVars["icon_z"] = CraftValue.FromNumber(0);
                area.DefaultVars["invisibility"] = CraftValue.FromNumber(0);
                area.DefaultVars["mouse_drop_pointer"] = CraftValue.FromString("");
                area.DefaultVars["mouse_drop_zone"] = CraftValue.FromString("");
                area.DefaultVars["mouse_opacity"] = CraftValue.FromNumber(1);
                area.DefaultVars["mouse_over_pointer"] = CraftValue.FromString("");
                area.DefaultVars["mouse_drag_pointer"] = CraftValue.FromString("");
                area.DefaultVars["name"] = CraftValue.FromString("");
                area.DefaultVars["opacity"] = CraftValue.FromBool(false);
                area.DefaultVars["parent_type"] = CraftValue.FromString("/atom");
                area.DefaultVars["pixloc"] = CraftValue.FromString("");
                area.DefaultVars["plane"] = CraftValue.FromNumber(0);
                area.DefaultVars["render_source"] = CraftValue.FromString("");
                area.DefaultVars["render_target"] = CraftValue.FromString("");
                area.DefaultVars["suffix"] = CraftValue.FromString("");
                area.DefaultVars["tag"] = CraftValue.FromString("");
                area.DefaultVars["text"] = CraftValue.FromString("");
                area.DefaultVars["transform"] = CraftValue.FromString("");
                area.DefaultVars["type"] = CraftValue.FromString("");
                area.DefaultVars["vars"] = CraftValue.FromList();
                area.DefaultVars["verbs"] = CraftValue.FromList();
                Register(area);

                // Also a root with a null parent, so "/world" shares nothing with "/datum".
                // IsSubtypeOf("/world", "/datum") is false, and a world instance gets none of
                // datum's defaults or procs.
                var world = new TypeDefinition("/world", null);
                world.DefaultVars["maxx"] = CraftValue.FromNumber(255);
                world.DefaultVars["maxy"] = CraftValue.FromNumber(255);
                world.DefaultVars["maxz"] = CraftValue.FromNumber(1);
                world.DefaultVars["name"] = CraftValue.FromString("");
                world.DefaultVars["time"] = CraftValue.FromNumber(0);
                world.DefaultVars["tick_lag"] = CraftValue.FromNumber(1);
                world.DefaultVars["fps"] = CraftValue.FromNumber(20);
                // Evaluated once, when seeding runs, as whole seconds since the Unix epoch in UTC.
                // Every later instance and every ResolveVar call sees that fixed number until a
                // Reset causes a reseed.
                world.DefaultVars["realtime"] = CraftValue.FromNumber(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                // These defaults hold type paths as plain strings. Each path named here is one
                // that this method registers.
                world.DefaultVars["mob"] = CraftValue.FromString("/mob");
                world.DefaultVars["area"] = new CraftValue("/area");
                world.DefaultVars["turf"] = CraftValue.FromString("/turf");
                world.DefaultVars["obj"] = CraftValue.FromString("/obj");
                world.DefaultVars["client"] = CraftValue.FromString("/client");
                world.DefaultVars["list"] = CraftValue.FromString("/list");
                world.DefaultVars["matrix"] = CraftValue.FromString("/matrix");
                world.DefaultVars["color"] = CraftValue.FromString("/color");
                world.DefaultVars["savefile"] = CraftValue.FromString("/savefile");
                world.DefaultVars["icon"] = CraftValue.FromString("/icon");
                world.DefaultVars["sound"] = CraftValue.FromString("/sound");
                world.DefaultVars["image"] = CraftValue.FromString("/image");
                world.DefaultVars["screen"] = CraftValue.FromString("/screen");
                world.DefaultVars["address"] = CraftValue.FromString("");
                world.DefaultVars["contents"] = CraftValue.FromList();
                world.DefaultVars["byond_build"] = CraftValue.FromNumber(1688);
                world.DefaultVars["byond_version"] = CraftValue.FromString("516");
                world.DefaultVars["cache_lifespan"] = CraftValue.FromNumber(30);
                world.DefaultVars["cpu"] = CraftValue.FromNumber(0);
                world.DefaultVars["executor"] = CraftValue.Null();
                world.DefaultVars["game_state"] = CraftValue.FromNumber(0);
                world.DefaultVars["host"] = CraftValue.FromString("");
                world.DefaultVars["hub"] = CraftValue.FromString("");
                world.DefaultVars["hub_password"] = CraftValue.FromString("");
                world.DefaultVars["icon_size"] = CraftValue.FromNumber(32);
                world.DefaultVars["internet_address"] = CraftValue.FromString("");
                world.DefaultVars["loop_checks"] = CraftValue.FromNumber(1);
                world.DefaultVars["log"] = CraftValue.FromString("");
                world.DefaultVars["map_cpu"] = CraftValue.FromNumber(0);
                world.DefaultVars["map_format"] = CraftValue.FromString("TOPDOWN_MAP");
                world.DefaultVars["movement_mode"] = CraftValue.FromString("LEGACY_MOVEMENT_MODE");
                world.DefaultVars["params"] = CraftValue.FromList();
                world.DefaultVars["port"] = CraftValue.FromNumber(0);
                world.DefaultVars["process"] = CraftValue.FromString("");
                world.DefaultVars["reachable"] = CraftValue.FromNumber(0);
                world.DefaultVars["sleep_offline"] = CraftValue.FromNumber(0);
                world.DefaultVars["status"] = CraftValue.FromString("");
                world.DefaultVars["system_type"] = CraftValue.FromString("");
                world.DefaultVars["tick_usage"] = CraftValue.FromNumber(0);
                world.DefaultVars["timeofday"] = CraftValue.FromString("0:00");
                world.DefaultVars["timezone"] = CraftValue.FromNumber(0);
                world.DefaultVars["url"] = CraftValue.FromString("");
                world.DefaultVars["version"] = CraftValue.FromString("");
                world.DefaultVars["visibility"] = CraftValue.FromNumber(1);
                world.DefaultVars["view"] = CraftValue.FromString("");
                string[] worldEmptyProcNames = {
                    "New", "Del", "Tick", "Topic", "Error", "Export", "Import",
                    "AddCredits", "ClearMedal", "GetCredits", "GetConfig", "GetMedal", "GetScores",
                    "IsBanned", "IsSubscribed", "OpenPort", "PayCredits", "Profile", "Reboot", "Repop",
                    "SetConfig", "SetMedal", "SetScores"
                };
                // Each world proc is an empty body from CreateEmptyProc, so the entries exist for
                // lookup by name but run no statements.
                foreach (var n in worldEmptyProcNames) world.Procs[n] = CreateEmptyProc(n);
                Register(world);

                // "/client" descends from "/datum", not "/atom", so it inherits only tag and
                // datum's procs. Atom-like names such as dir, pixel_x and gender are its own
                // defaults here.
                var client = new TypeDefinition("/client", "/datum");
                client.DefaultVars["mob"] = CraftValue.FromString("/mob");
                client.DefaultVars["address"] = CraftValue.FromString("");
                client.DefaultVars["color"] = CraftValue.FromString("");
                client.DefaultVars["dir"] = CraftValue.FromNumber(2);
                client.DefaultVars["glide_size"] = CraftValue.FromNumber(0);
                client.DefaultVars["pixel_w"] = CraftValue.FromNumber(0);
                client.DefaultVars["tick_lag"] = CraftValue.FromNumber(0);
                client.DefaultVars["timezone"] = CraftValue.FromNumber(0);
                client.DefaultVars["ckey"] = CraftValue.FromString("");
                client.DefaultVars["key"] = CraftValue.FromString("");
                client.DefaultVars["view"] = CraftValue.FromNumber(6);
                client.DefaultVars["step_size"] = CraftValue.FromNumber(4);
                client.DefaultVars["step_lag"] = CraftValue.FromNumber(0);
                client.DefaultVars["move_lag"] = CraftValue.FromNumber(0);
                client.DefaultVars["perspective"] = CraftValue.FromString("MOB");
                client.DefaultVars["eye"] = CraftValue.FromString("");
                client.DefaultVars["verbs"] = CraftValue.FromList();
                client.DefaultVars["show_verb_panel"] = CraftValue.FromBool(true);
                client.DefaultVars["statpanel"] = CraftValue.FromString("default");
                client.DefaultVars["stat_tabs"] = CraftValue.FromList();
                client.DefaultVars["mob"] = CraftValue.Null();
                client.DefaultVars["mobs"] = CraftValue.FromList();
                client.DefaultVars["byond_version"] = CraftValue.FromString("516");
                client.DefaultVars["byond_build"] = CraftValue.FromNumber(1688);
                client.DefaultVars["computer_id"] = CraftValue.FromString("");
                client.DefaultVars["CGI"] = CraftValue.FromString("");
                client.DefaultVars["connection"] = CraftValue.FromString("");
                client.DefaultVars["fps"] = CraftValue.FromNumber(0);
                client.DefaultVars["bounds"] = CraftValue.FromString("");
                client.DefaultVars["authenticate"] = CraftValue.FromBool(false);
                client.DefaultVars["command_text"] = CraftValue.FromString("");
                client.DefaultVars["control_freak"] = CraftValue.FromNumber(0);
                client.DefaultVars["default_verb_category"] = CraftValue.FromString("");
                client.DefaultVars["edge_limit"] = CraftValue.FromNumber(0);
                client.DefaultVars["gender"] = CraftValue.FromString("neuter");
                client.DefaultVars["images"] = CraftValue.FromList();
                client.DefaultVars["inactivity"] = CraftValue.FromNumber(0);
                client.DefaultVars["lazy_eye"] = CraftValue.FromNumber(0);
                client.DefaultVars["mouse_pointer_icon"] = CraftValue.FromString("");
                client.DefaultVars["pixel_step_size"] = CraftValue.FromNumber(0);
                client.DefaultVars["pixel_x"] = CraftValue.FromNumber(0);
                client.DefaultVars["pixel_y"] = CraftValue.FromNumber(0);
                client.DefaultVars["pixel_z"] = CraftValue.FromNumber(0);
                client.DefaultVars["preload_rsc"] = CraftValue.FromString("");
                client.DefaultVars["screen"] = CraftValue.FromList();
                client.DefaultVars["script"] = CraftValue.FromString("");
                client.DefaultVars["show_map"] = CraftValue.FromNumber(1);
                client.DefaultVars["show_popup_menus"] = CraftValue.FromNumber(1);
                client.DefaultVars["dpi"] = CraftValue.FromNumber(1);
                client.DefaultVars["statobj"] = CraftValue.Null();
                client.DefaultVars["virtual_eye"] = CraftValue.Null();
                client.DefaultVars["URL"] = CraftValue.FromString("");
                string[] clientEmptyProcNames = {
                    "New", "Login", "Logout", "Move", "Center",
                    "North", "Northeast", "East", "Southeast", "South", "Southwest", "West", "Northwest",
                    "AllowUpload", "CheckPassport", "Click", "Command", "DblClick", "GetAPI", "IsByondMember",
                    "MeasureText", "MouseDown", "MouseDrag", "MouseDrop", "MouseEntered", "MouseExited",
                    "MouseMove", "MouseUp", "RenderIcon", "SendPage", "SetAPI", "SoundQuery", "Stat", "Topic"
                };
                // PopulateInheritedMembers applies these after the inherited "/datum" procs, so
                // for a shared name such as "Topic" or "New" the client entry is handed to SetProc
                // last.
                foreach (var n in clientEmptyProcNames) client.Procs[n] = CreateEmptyProc(n);
                Register(client);

                // "/savefile" defines its own Read and Write, which are applied after the ones
                // inherited from "/datum".
                var savefile = new TypeDefinition("/savefile", "/datum");
                savefile.DefaultVars["dir"] = CraftValue.FromString("");
                savefile.DefaultVars["path"] = CraftValue.FromString("");
                string[] savefileEmptyProcNames = { "ExportText", "ImportText", "Lock", "Unlock", "Flush", "Read", "Write" };
                foreach (var n in savefileEmptyProcNames) savefile.Procs[n] = CreateEmptyProc(n);
                Register(savefile);

                var database = new TypeDefinition("/database", "/datum");
                database.DefaultVars["connection"] = CraftValue.FromString("");
                database.DefaultVars["error"] = CraftValue.FromNumber(0);
                database.DefaultVars["error_msg"] = CraftValue.FromString("");
                database.Procs["New"] = CreateEmptyProc("New");
                database.Procs["Connect"] = CreateEmptyProc("Connect");
                database.Procs["Open"] = CreateEmptyProc("Open");
                database.Procs["Close"] = CreateEmptyProc("Close");
                database.Procs["Query"] = CreateEmptyProc("Query");
                database.Procs["Error"] = CreateEmptyProc("Error");
                database.Procs["ErrorMsg"] = CreateEmptyProc("ErrorMsg");
                Register(database);
                
                // Child of "/database", so a query instance first receives the database defaults
                // (connection, error, error_msg) and procs, then these. "error" and "error_msg"
                // are set again here with the same values.
                var query = new TypeDefinition("/database/query", "/database");
                query.DefaultVars["error"] = CraftValue.FromNumber(0);
                query.DefaultVars["error_msg"] = CraftValue.FromString("");
                query.DefaultVars["rows_affected"] = CraftValue.FromNumber(0);
                query.DefaultVars["columns"] = CraftValue.FromList();
                query.DefaultVars["rows"] = CraftValue.FromNumber(0);
                string[] dbqueryEmptyProcNames = {
                    "Add", "Clear", "Close", "Columns", "Error", "ErrorMsg", "Execute",
                    "GetColumn", "GetRowData", "New", "NextRow", "Reset", "RowsAffected"
                };
                foreach (var n in dbqueryEmptyProcNames) query.Procs[n] = CreateEmptyProc(n);
                Register(query);

                // "type" defaults to "/callee", which matches what Instantiate writes for this
                // path anyway.
                var callee = new TypeDefinition("/callee", "/datum");
                callee.DefaultVars["name"] = CraftValue.FromString("");
                callee.DefaultVars["owner"] = CraftValue.FromString("");
                callee.DefaultVars["args"] = CraftValue.FromList();
                callee.DefaultVars["proc"] = CraftValue.FromString("");
                callee.DefaultVars["src"] = CraftValue.Null();
                callee.DefaultVars["usr"] = CraftValue.Null();
                callee.DefaultVars["caller"] = CraftValue.Null();
                callee.DefaultVars["type"] = CraftValue.FromString("/callee");
                Register(callee);

                var matrix = new TypeDefinition("/matrix", "/datum");
                matrix.DefaultVars["a"] = CraftValue.FromNumber(1);
                matrix.DefaultVars["b"] = CraftValue.FromNumber(0);
                matrix.DefaultVars["c"] = CraftValue.FromNumber(0);
                matrix.DefaultVars["d"] = CraftValue.FromNumber(0);
                matrix.DefaultVars["e"] = CraftValue.FromNumber(1);
                matrix.DefaultVars["f"] = CraftValue.FromNumber(0);
                matrix.DefaultVars["g"] = CraftValue.FromNumber(0);
                matrix.DefaultVars["h"] = CraftValue.FromNumber(0);
                matrix.DefaultVars["i"] = CraftValue.FromNumber(1);
                string[] matrixEmptyProcNames = {
                    "New", "Turn", "Scale", "Translate", "Multiply", "Add", "Subtract", "Invert", "Interpolate"
                };
                foreach (var n in matrixEmptyProcNames) matrix.Procs[n] = CreateEmptyProc(n);
                Register(matrix);

                var generator = new TypeDefinition("/generator", "/datum");
                // A string default followed by numeric a and b. "Rand" is the only proc added
                // beyond those inherited from "/datum".
                generator.DefaultVars["generator_type"] = CraftValue.FromString("num");
                generator.DefaultVars["a"] = CraftValue.FromNumber(0);
                generator.DefaultVars["b"] = CraftValue.FromNumber(1);
                generator.DefaultVars["distribution"] = CraftValue.FromNumber(0);
                generator.Procs["Rand"] = CreateEmptyProc("Rand");
                Register(generator);

                // "/vector" does not descend from "/list", so its "len" default of 2 is
                // independent of the list default of 0.
                var vector = new TypeDefinition("/vector", "/datum");
                vector.DefaultVars["x"] = CraftValue.FromNumber(0);
                vector.DefaultVars["y"] = CraftValue.FromNumber(0);
                vector.DefaultVars["z"] = CraftValue.FromNumber(0);
                vector.DefaultVars["len"] = CraftValue.FromNumber(2);
                vector.DefaultVars["size"] = CraftValue.FromNumber(0);
                string[] vectorEmptyProcNames = { "Dot", "Cross", "Normalize", "Interpolate", "Turn", "Copy" };
                foreach (var n in vectorEmptyProcNames) vector.Procs[n] = CreateEmptyProc(n);
                Register(vector);

                var regex = new TypeDefinition("/regex", "/datum");
                regex.DefaultVars["pattern"] = CraftValue.FromString("");
                regex.DefaultVars["flags"] = CraftValue.FromString("");
                regex.DefaultVars["group"] = CraftValue.FromString("");
                regex.DefaultVars["index"] = CraftValue.FromNumber(0);
                regex.DefaultVars["match"] = CraftValue.FromString("");
                regex.DefaultVars["next"] = CraftValue.FromNumber(0);
                regex.DefaultVars["text"] = CraftValue.FromString("");
                regex.DefaultVars["name"] = CraftValue.FromString("");
                string[] regexEmptyProcNames = { "New", "Match", "Find", "Replace", "Split" };
                foreach (var n in regexEmptyProcNames) regex.Procs[n] = CreateEmptyProc(n);
                Register(regex);

                // "loc" defaults to Null here, as it does on "/atom".
                var pixloc = new TypeDefinition("/pixloc", "/datum");
                pixloc.DefaultVars["x"] = CraftValue.FromNumber(0);
                pixloc.DefaultVars["y"] = CraftValue.FromNumber(0);
                pixloc.DefaultVars["z"] = CraftValue.FromNumber(0);
                pixloc.DefaultVars["step_x"] = CraftValue.FromNumber(0);
                pixloc.DefaultVars["step_y"] = CraftValue.FromNumber(0);
                pixloc.DefaultVars["loc"] = CraftValue.Null();
                pixloc.Procs["Copy"] = CreateEmptyProc("Copy");
                Register(pixloc);

                // "/file", "/proc" and "/missile" add variables only, so their instances carry
                // just the five procs inherited from "/datum".
                var file = new TypeDefinition("/file", "/datum");
                file.DefaultVars["path"] = CraftValue.FromString("");
                file.DefaultVars["name"] = CraftValue.FromString("");
                file.DefaultVars["ftp"] = CraftValue.FromBool(false);
                file.DefaultVars["resource"] = CraftValue.FromBool(false);
                Register(file);

                var proc = new TypeDefinition("/proc", "/datum");
                proc.DefaultVars["external_name"] = CraftValue.FromString("");
                proc.DefaultVars["library"] = CraftValue.FromString("");
                proc.DefaultVars["external"] = CraftValue.FromBool(false);
                Register(proc);

                var missile = new TypeDefinition("/missile", "/datum");
                // Instantiate still replaces this Null "type" with the path string on every
                // instance.
                missile.DefaultVars["type"] = CraftValue.Null();
                missile.DefaultVars["start"] = CraftValue.Null();
                missile.DefaultVars["end"] = CraftValue.Null();
                missile.DefaultVars["visual"] = CraftValue.FromBool(false);
                Register(missile);

                var color = new TypeDefinition("/color", "/datum");
                color.DefaultVars["r"] = CraftValue.FromNumber(255);
                color.DefaultVars["g"] = CraftValue.FromNumber(255);
                color.DefaultVars["b"] = CraftValue.FromNumber(255);
                color.DefaultVars["a"] = CraftValue.FromNumber(255);
                Register(color);

                var icon = new TypeDefinition("/icon", "/datum");
                icon.DefaultVars["width"] = CraftValue.FromNumber(32);
                icon.DefaultVars["height"] = CraftValue.FromNumber(32);
                icon.DefaultVars["frames"] = CraftValue.FromNumber(1);
                icon.DefaultVars["dirs"] = CraftValue.FromNumber(1);
                string[] iconEmptyProcNames = {
                    "New", "IconStates", "Turn", "Flip", "Shift", "SetIntensity", "Blend",
                    "SwapColor", "DrawBox", "MapColors", "Scale", "Crop", "GetPixel", "Width", "Height", "Insert"
                };
                foreach (var n in iconEmptyProcNames) icon.Procs[n] = CreateEmptyProc(n);
                Register(icon);

                var sound = new TypeDefinition("/sound", "/datum");
                sound.DefaultVars["file"] = CraftValue.FromString("");
                sound.DefaultVars["volume"] = CraftValue.FromNumber(100);
                sound.DefaultVars["channel"] = CraftValue.FromNumber(0);
                sound.DefaultVars["priority"] = CraftValue.FromNumber(50);
                sound.DefaultVars["status"] = CraftValue.FromNumber(0);
                sound.DefaultVars["frequency"] = CraftValue.FromNumber(0);
                sound.DefaultVars["atom"] = CraftValue.Null();
                sound.DefaultVars["transform"] = CraftValue.Null();
                sound.DefaultVars["x"] = CraftValue.FromNumber(0);
                sound.DefaultVars["y"] = CraftValue.FromNumber(0);
                sound.DefaultVars["z"] = CraftValue.FromNumber(0);
                sound.DefaultVars["wait"] = CraftValue.FromNumber(0);
                sound.DefaultVars["repeat"] = CraftValue.FromNumber(0);
                sound.DefaultVars["falloff"] = CraftValue.FromNumber(0);
                sound.DefaultVars["offset"] = CraftValue.FromNumber(0);
                sound.DefaultVars["len"] = CraftValue.FromNumber(0);
                sound.DefaultVars["pan"] = CraftValue.FromNumber(0);
                sound.DefaultVars["params"] = CraftValue.FromList();
                sound.DefaultVars["pitch"] = CraftValue.FromNumber(0);
                sound.DefaultVars["environment"] = CraftValue.FromNumber(0);
                sound.DefaultVars["echo"] = CraftValue.FromNumber(0);
                // Only Play and Stop are added on top of the inherited "/datum" procs.
                sound.Procs["Play"] = CreateEmptyProc("Play");
                sound.Procs["Stop"] = CreateEmptyProc("Stop");
                Register(sound);

                var image = new TypeDefinition("/image", "/datum");
                image.DefaultVars["icon"] = CraftValue.FromString("");
                image.DefaultVars["icon_state"] = CraftValue.FromString("");
                // "loc" is an empty string here, whereas "/atom" and "/pixloc" default it to Null.
                image.DefaultVars["loc"] = CraftValue.FromString("");
                image.DefaultVars["layer"] = CraftValue.FromNumber(0);
                image.DefaultVars["pixel_x"] = CraftValue.FromNumber(0);
                image.DefaultVars["pixel_y"] = CraftValue.FromNumber(0);
                image.DefaultVars["dir"] = CraftValue.FromNumber(2);
                image.DefaultVars["appearance"] = CraftValue.Null();
                image.DefaultVars["appearance_flags"] = CraftValue.FromNumber(0);
                image.DefaultVars["mouse_opacity"] = CraftValue.FromNumber(1);
                image.DefaultVars["override"] = CraftValue.FromBool(false);
                image.DefaultVars["plane"] = CraftValue.FromNumber(0);
                image.DefaultVars["alpha"] = CraftValue.FromNumber(255);
                image.DefaultVars["color"] = CraftValue.FromString("");
                image.DefaultVars["blend_mode"] = CraftValue.FromNumber(0);
                image.Procs["New"] = CreateEmptyProc("New");
                image.Procs["Copy"] = CreateEmptyProc("Copy");
                Register(image);

                var filter = new TypeDefinition("/filter", "/datum");
                filter.DefaultVars["type"] = CraftValue.FromString("");
                filter.DefaultVars["name"] = CraftValue.FromString("");
                filter.DefaultVars["color"] = CraftValue.FromString("");
                filter.DefaultVars["x"] = CraftValue.FromNumber(0);
                filter.DefaultVars["y"] = CraftValue.FromNumber(0);
                filter.DefaultVars["size"] = CraftValue.FromNumber(0);
                filter.DefaultVars["offset"] = CraftValue.FromNumber(0);
                filter.DefaultVars["radius"] = CraftValue.FromNumber(0);
                filter.DefaultVars["angle"] = CraftValue.FromNumber(0);
                filter.DefaultVars["transform"] = CraftValue.Null();
                Register(filter);

                var particles = new TypeDefinition("/particles", "/datum");
                particles.DefaultVars["count"] = CraftValue.FromNumber(0);
                particles.DefaultVars["spawning"] = CraftValue.FromNumber(0);
                particles.DefaultVars["position"] = CraftValue.Null();
                particles.DefaultVars["velocity"] = CraftValue.Null();
                particles.DefaultVars["gravity"] = CraftValue.Null();
                particles.DefaultVars["color"] = CraftValue.FromString("");
                particles.DefaultVars["icon"] = CraftValue.FromString("");
                particles.DefaultVars["icon_state"] = CraftValue.FromString("");
                particles.DefaultVars["fade"] = CraftValue.FromNumber(0);
                particles.DefaultVars["life"] = CraftValue.FromNumber(0);
                Register(particles);

                // Built from two name lists: every name in the first list gets an empty string,
                // every name in the second gets 0, and then selected names are reassigned.
                var appearance = new TypeDefinition("/appearance", "/datum");
                string[] appearanceEmptyStrVars = {
                    "icon","icon_state","name","color","transform",
                    "screen_loc","render_source","render_target"
                };
                foreach (var n in appearanceEmptyStrVars) appearance.DefaultVars[n] = CraftValue.FromString("");
                string[] appearanceZeroVars = {
                    "dir","layer","plane","alpha","invisibility","appearance_flags",
                    "blend_mode","pixel_x","pixel_y","pixel_z","icon_w","icon_z"
                };
                foreach (var n in appearanceZeroVars) appearance.DefaultVars[n] = CraftValue.FromNumber(0);
                // These two lines must follow the zero-fill loop. Placed before it, they would be
                // reset to 0, because the indexer keeps the last write. The result is dir 2, alpha
                // 255 and every other numeric entry 0.
                appearance.DefaultVars["dir"] = CraftValue.FromNumber(2);
                appearance.DefaultVars["alpha"] = CraftValue.FromNumber(255);
                appearance.DefaultVars["overlays"] = CraftValue.FromList();
                appearance.DefaultVars["underlays"] = CraftValue.FromList();
                appearance.DefaultVars["filters"] = CraftValue.FromList();
                Register(appearance);

                // Only "name" and "desc" are added; procs come entirely from "/datum".
                var exc = new TypeDefinition("/exception", "/datum");
                exc.DefaultVars["name"] = CraftValue.FromString("");
                exc.DefaultVars["desc"] = CraftValue.FromString("");
                Register(exc);

                var screen = new TypeDefinition("/screen", "/datum");
                screen.DefaultVars["icon"] = CraftValue.FromString("");
                screen.DefaultVars["icon_state"] = CraftValue.FromString("");
                screen.DefaultVars["screen_loc"] = CraftValue.FromString("");
                screen.DefaultVars["layer"] = CraftValue.FromNumber(0);
                screen.DefaultVars["pixel_x"] = CraftValue.FromNumber(0);
                screen.DefaultVars["pixel_y"] = CraftValue.FromNumber(0);
                screen.DefaultVars["dir"] = CraftValue.FromNumber(2);
                screen.DefaultVars["appearance"] = CraftValue.Null();
                screen.DefaultVars["invisibility"] = CraftValue.FromNumber(0);
                screen.DefaultVars["mouse_opacity"] = CraftValue.FromNumber(1);
                screen.DefaultVars["name"] = CraftValue.FromString("");
                screen.DefaultVars["suffix"] = CraftValue.FromString("");
                screen.DefaultVars["desc"] = CraftValue.FromString("");
                // "/screen" descends from "/datum", not "/atom", so its icon and layer defaults
                // are its own and none of the atom procs apply.
                screen.Procs["New"] = CreateEmptyProc("New");
                screen.Procs["Copy"] = CreateEmptyProc("Copy");
                Register(screen);
            }
        }

        /// <summary>
        /// Builds a placeholder ProcStmt whose identifier token carries the given name, with empty
        /// token and statement lists and the remaining three arguments null. Each call returns a
        /// new object, so no two types share a proc instance.
        /// </summary>
        private static ProcStmt CreateEmptyProc(string name) {
            return new ProcStmt(
                new Token(TokenType.Identifier, name, 0, 0, ""),
                new List<Token>(),
                new List<Stmt>(),
                null,
                null,
                null
            );
        }

        /// <summary>
        /// Maps a full path to its definition. Keys use the default string comparer, which is
        /// case-sensitive, so "/Mob" and "/mob" are different entries. Registering a path again
        /// replaces the earlier definition.
        /// </summary>
        private static readonly Dictionary<string, TypeDefinition> _types = new();
        /// <summary>
        /// Guards _types, _builtinPaths and both flags, and every method here that touches them
        /// takes it. Nested acquisition on one thread is allowed, which Register relies on when it
        /// is called from InitializeTypes.
        /// </summary>
        private static readonly object _typesLock = new();
        /// <summary>
        /// Becomes true when a seeding run finishes, and only Reset sets it back to false.
        /// </summary>
        private static bool _initialized = false;
        /// <summary>
        /// True only for the duration of InitializeTypes. Register reads it to decide whether a
        /// path counts as built-in.
        /// </summary>
        private static bool _initializing = false;
        /// <summary>
        /// Filled only by Register while _initializing is true, so it holds the paths seeded by
        /// InitializeTypes. Definitions created by GetOrCreate never appear here, because that
        /// method writes _types directly.
        /// </summary>
        private static readonly HashSet<string> _builtinPaths = new();

        /// <summary>
        /// Adds or replaces a definition by its Path. Called from outside, it first forces seeding,
        /// so a later seeding pass cannot overwrite a program's type without a Reset in between.
        /// For example, registering a custom "/mob" replaces the built-in one, and
        /// IsBuiltinType("/mob") still answers true because the path stays in _builtinPaths.
        /// </summary>
        public static void Register(TypeDefinition type) {
            EnsureInitialized();
            lock (_typesLock) {
                _types[type.Path] = type;
                // During seeding this call runs nested inside EnsureInitialized with the flag set,
                // which is how standard paths are told apart. After seeding the flag is false and
                // nothing is added.
                if (_initializing) _builtinPaths.Add(type.Path);
            }
        }

        /// <summary>True for the standard types the registry starts with (not ones a program declared).</summary>
        public static bool IsBuiltinType(string path) {
            // Forces seeding first, so a query made before any other call still sees the standard
            // paths. The answer depends only on the path string, not on which definition is
            // currently stored for it.
            EnsureInitialized();
            lock (_typesLock) {
                return _builtinPaths.Contains(path);
            }
        }

        /// <summary>
        /// Returns the stored definition, or null when the path is unknown. Unlike GetOrCreate it
        /// never adds an entry. The path must not be null, since Dictionary rejects a null key.
        /// </summary>
        public static TypeDefinition? Get(string path) {
            EnsureInitialized();
            lock (_typesLock) {
                return _types.TryGetValue(path, out var t) ? t : null;
            }
        }

        /// <summary>
        /// Reports whether basePath appears on the ancestor chain of candidatePath, the path itself
        /// included. Registered paths are followed through ParentPath and unknown ones by trimming
        /// their last segment, so an undeclared path still resolves through its nearest registered
        /// ancestor. For example, "/obj/item/sword" against "/datum": the two unknown levels trim
        /// to "/obj", then ParentPath leads through "/atom/movable" and "/atom" to "/datum", which
        /// matches.
        /// </summary>
        public static bool IsSubtypeOf(string candidatePath, string basePath) {
            // Null, empty or whitespace-only arguments answer false at once, before seeding is
            // triggered.
            if (string.IsNullOrWhiteSpace(candidatePath) || string.IsNullOrWhiteSpace(basePath)) return false;
            EnsureInitialized();
            lock (_typesLock) {
                var visited = new HashSet<string>(StringComparer.Ordinal);
                string? current = candidatePath;
                // visited.Add returns false for a path already seen, which ends the loop if parent
                // links form a cycle. Matching is ordinal, so letter case must agree exactly.
                while (!string.IsNullOrEmpty(current) && visited.Add(current)) {
                    if (string.Equals(current, basePath, StringComparison.Ordinal)) return true;
                    if (_types.TryGetValue(current, out var def)) {
                        // A root definition such as "/datum" or "/world" has a null ParentPath,
                        // which ends the loop with a false result.
                        current = def.ParentPath;
                    } else {
                        // For an unknown single-segment path like "/foo", the last slash is at
                        // index 0, so current becomes null and the walk ends. "/foo/bar" becomes
                        // "/foo".
                        int lastSlash = current.LastIndexOf('/');
                        current = lastSlash > 0 ? current.Substring(0, lastSlash) : null;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Climbs from path through ParentPath and answers true if any definition on the way lists
        /// the variable as read-only, so a flag on an ancestor holds for all registered
        /// descendants. Unlike IsSubtypeOf, it stops at the first unknown path instead of trimming
        /// it. IsReadOnlyVariable("/mob", "locs") is true via "/atom/movable", while an
        /// unregistered "/mob/player" answers false. Each step takes the lock separately through
        /// Get.
        /// </summary>
        public static bool IsReadOnlyVariable(string path, string variable) {
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string? current = path;
            while (!string.IsNullOrEmpty(current) && visited.Add(current)) {
                var def = Get(current);
                if (def == null) break;
                if (def.ReadOnlyVars.Contains(variable)) return true;
                current = def.ParentPath;
            }
            return false;
        }

        /// <summary>
        /// Returns the default a type would give a variable, or null when no definition on its
        /// chain has it. It first collects the chain from path up to its root, stopping at the
        /// first unknown path, then scans that chain from the root back down. Each later match
        /// replaces the earlier one, so the most derived definition wins.
        /// </summary>
        public static CraftValue? ResolveVar(string path, string varName) {
            EnsureInitialized();
            lock (_typesLock) {
                CraftValue? resolved = null;
                string? current = path;
                var visited = new HashSet<string>();
                var chain = new List<TypeDefinition>();
                while (!string.IsNullOrEmpty(current) && visited.Add(current)) {
                    // Stops at the first unregistered path without trimming.
                    // ResolveVar("/obj/item", "layer") returns null if "/obj/item" was never
                    // registered or created, even though "/obj" has a layer.
                    if (!_types.TryGetValue(current, out var def)) break;
                    chain.Add(def);
                    current = def.ParentPath;
                }
                // For "/mob" and "layer", the chain is /mob, /atom/movable, /atom, /datum.
                // Scanning backwards, /datum has none, /atom sets 2, /atom/movable has none and
                // /mob sets 4, so the result is 4. Only DefaultVars are read here; DefaultInits
                // expressions are not evaluated.
                for (int i = chain.Count - 1; i >= 0; i--) {
                    if (chain[i].DefaultVars.TryGetValue(varName, out var val)) resolved = val;
                }
                return resolved;
            }
        }

        /// <summary>
        /// Returns the definition for path, creating it and any missing ancestors when absent, so
        /// the result is never null. A created definition takes its parent from the slash structure
        /// and is stored directly in _types, so it is not counted as built-in.
        /// </summary>
        public static TypeDefinition GetOrCreate(string path) {
            EnsureInitialized();
            lock (_typesLock) {
                if (_types.TryGetValue(path, out var existing))
                    return existing;
                
                // Take "/obj/item/sword" when only "/obj" is known: the recursion first creates
                // "/obj/item" with parent "/obj", then "/obj/item/sword" with parent "/obj/item".
                // A path with no leading slash, or a single-segment path like "/foo" whose last
                // slash is at index 0, falls through and is created as a root with a null parent.
                if (path.StartsWith("/") && path.Contains("/")) {
                    int lastSlash = path.LastIndexOf('/');
                    if (lastSlash > 0) {
                        var parentPath = path.Substring(0, lastSlash);
                        // The parent is created before the child, so the path stored in ParentPath
                        // is present in the table when this returns. The recursive call reenters
                        // the lock this thread already holds.
                        GetOrCreate(parentPath);
                        var def = new TypeDefinition(path, parentPath);
                        _types[path] = def;
                        return def;
                    }
                }
                
                var newDef = new TypeDefinition(path, null);
                _types[path] = newDef;
                return newDef;
            }
        }

        /// <summary>
        /// Creates a CraftValue for path and fills its variables and procs from its definition and
        /// all registered ancestors. It then stamps "type" and "parent_type" and calls
        /// CaptureInitialState only after all of those writes. Unknown paths are created first
        /// through GetOrCreate, so instantiating "/obj/item" also registers it under "/obj". When
        /// evalDefaultInit is null, DefaultInits expressions are skipped and only the static
        /// DefaultVars apply.
        /// </summary>
        public static CraftValue Instantiate(
            string path,
            Environment env = null,
            Func<Expr, CraftValue> evalDefaultInit = null
        ) {
            EnsureInitialized();
            var def = GetOrCreate(path);
            if (def == null) return CraftValue.Null();
            var instance = new CraftValue(path);
            PopulateInheritedMembers(path, instance, env, evalDefaultInit);
            // Written after population, so these two values replace whatever a definition put in
            // DefaultVars or DefaultInits for the same names. For "/mob", parent_type becomes
            // "/atom/movable"; for a root like "/datum", it becomes the empty string.
            instance.SetVar("type", CraftValue.FromString(path));
            instance.SetVar("parent_type", CraftValue.FromString(def.ParentPath ?? ""));
            instance.CaptureInitialState();
            return instance;
        }

        /// <summary>
        /// Applies one level of the chain to instance, after recursing so that the whole parent
        /// chain has been applied first. Each later write for the same name therefore comes from a
        /// more derived type. Within one level the order is static defaults, then evaluated
        /// initializers, then procs, then verbs. The walk ends quietly at an unregistered path.
        /// </summary>
        private static void PopulateInheritedMembers(
            string path,
            CraftValue instance,
            Environment env,
            Func<Expr, CraftValue> evalDefaultInit = null
        ) {
            var def = Get(path);
            if (def == null) return;
            // Recursion happens before this level's own values. For "/mob", layer first receives 2
            // from "/atom" and then 4 from "/mob".
            if (def.ParentPath != null) {
                PopulateInheritedMembers(def.ParentPath, instance, env, evalDefaultInit);
            }
            foreach (var kvp in def.DefaultVars) {
                // Each default goes through CloneInitialValue before use. A name listed in this
                // level's Constants is then marked on the value with MarkConstant.
                var clonedVal = CraftValue.CloneInitialValue(kvp.Value);
                if (def.Constants.Contains(kvp.Key)) {
                    clonedVal.MarkConstant(kvp.Key);
                }
                // Read-only names, such as "locs" on "/atom/movable", are written straight into
                // instance.Vars, bypassing SetTypeDefaultVar.
                if (def.ReadOnlyVars.Contains(kvp.Key)) {
                    instance.Vars[kvp.Key] = clonedVal;
                } else {
                    // wasExplicit is true only for bound_width or bound_height coming from a type
                    // other than "/atom" and "/atom/movable". The standard defaults of 32 on those
                    // two levels pass false, while a program type that sets bound_width to 64
                    // passes true. Every other name passes false.
                    bool protect = kvp.Key == "bound_width" || kvp.Key == "bound_height";
                    bool wasExplicit = protect && def.Path != "/atom" && def.Path != "/atom/movable";
                    instance.SetTypeDefaultVar(kvp.Key, clonedVal, wasExplicit);
                }
            }
            // Initializer expressions are evaluated per level, after that level's static defaults,
            // so they replace those defaults. A descendant's static default for the same name is
            // applied later, however, and replaces the evaluated value. An expression that throws
            // leaves the name with whatever value it already held.
            if (evalDefaultInit != null) {
                foreach (var kvp in def.DefaultInits) {
                    try {
                        var val = evalDefaultInit(kvp.Value);
                        instance.SetVar(kvp.Key, val);
                    } catch {} // Ignore initialization errors
                }
            }
            // Procs and then verbs are both attached with SetProc, level by level from the root
            // down. For a name like "New", the "/datum" entry is handed to SetProc first and the
            // "/atom" entry afterwards.
            foreach (var kvp in def.Procs)
                instance.SetProc(kvp.Key, kvp.Value);
            foreach (var kvp in def.Verbs)
                instance.SetProc(kvp.Key, kvp.Value);
        }

        /// <summary>
        /// Returns a copy of the keys made under the lock, so the caller can enumerate it while
        /// other threads register types. Later registrations do not appear in the returned list.
        /// Built-in, registered and GetOrCreate paths are all included.
        /// </summary>
        public static IEnumerable<string> GetAllTypes() {
            EnsureInitialized();
            lock (_typesLock) {
                return _types.Keys.ToList();
            }
        }
    }
}
