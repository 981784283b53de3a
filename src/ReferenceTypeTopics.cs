/*
 * Generates reference-documentation topics from the type registry in three passes: one topic per
 * registered type path, then one per variable name and one per procedure or verb name, each merged
 * across every type that declares it. The type pass also fills two case-insensitive name-to-owner
 * maps, and the later passes read those maps. Because Create is an iterator, the variable and
 * procedure topics appear only after every type topic has been enumerated. Topic ids come from
 * TypeId, VarId and ProcId, so cross-links in SeeAlso match ids produced elsewhere in the same
 * run. Prose comes from switch tables keyed on lowercased names, with a generic fallback sentence
 * for unknown names.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace codelanguage;

/// <summary>
/// Stateless helper; every call to Create rebuilds all topics from the current registry contents.
/// </summary>
internal static class TypeReferenceTopics
{
    /// <summary>
    /// Lazy iterator: registry initialization and all work start on the first MoveNext, not at the
    /// call. Output order is type topics, then variable topics, then procedure topics, each sorted
    /// case-insensitively by path or name.
    /// </summary>
    public static IEnumerable<ReferenceTopic> Create()
    {
        TypeRegistry.EnsureInitialized();
        // Paths that differ only in case collapse to one entry. Sorting makes the topic order
        // stable from run to run.
        var paths = TypeRegistry.GetAllTypes().Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        // Keyed case-insensitively, so "Login" on one type and "login" on another share one topic.
        // Each entry records which type declared the name and whether it was a verb there.
        var procedures = new Dictionary<string, List<(string Owner, bool Verb)>>(StringComparer.OrdinalIgnoreCase);
        // Collects every type's default value for a variable name, so the variable topic can list
        // the default per owner.
        var fields = new Dictionary<string, List<(string Owner, CraftValue Value)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            // A path that Get cannot resolve is skipped completely and adds no owners to the
            // shared maps.
            var t = TypeRegistry.Get(path); if (t == null) continue;
            // The title drops leading slashes, so "/atom/movable" becomes "atom/movable", while
            // the id is slugged to "type-atom-movable".
            var id = TypeId(path); var title = path.TrimStart('/');
            var fieldNames = t.DefaultVars.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
            // A name present in both Procs and Verbs is listed once. The Verb flag recorded below
            // is true whenever Verbs holds it.
            var procNames = t.Procs.Keys.Concat(t.Verbs.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
            // Owners are appended in sorted path order, so ownerPaths[0] in the procedure pass is
            // the alphabetically first declaring type.
            foreach (var p in procNames) { if (!procedures.TryGetValue(p, out var list)) procedures[p] = list = new(); list.Add((path, t.Verbs.ContainsKey(p))); }
            foreach (var f in fieldNames) { if (!fields.TryGetValue(f, out var list)) fields[f] = list = new(); list.Add((path, t.DefaultVars[f])); }
            var related = new List<string>();
            // The parent link comes first so it leads the SeeAlso list. Root types have no parent
            // link.
            if (t.ParentPath != null) related.Add(TypeId(t.ParentPath));
            // VarId ignores its path argument, so these links point to the shared name-wide
            // variable topics built in the second pass.
            related.AddRange(fieldNames.Select(v => VarId(path, v)));
            related.AddRange(procNames.Select(ProcId));
            AddSpecialRelated(path, related);
            // SeeAlso is a single comma-joined string of ids, deduplicated case-insensitively,
            // which removes any repeats that AddSpecialRelated introduces.
            var topic = new ReferenceTopic { Id = id, Title = title, Summary = DescribeType(path, t.ParentPath, fieldNames.Length, procNames.Length), SeeAlso = string.Join(",", related.Distinct(StringComparer.OrdinalIgnoreCase)) };
            topic.Categories.Add("types");
            topic.Sections.Add(new("Type path and inheritance", new ParagraphContentLine($"Use {path} in declarations, path checks, and construction. {(t.ParentPath == null ? "This is a root type in the registered hierarchy." : "It inherits the variables and procedures of " + t.ParentPath + ".")}")));
            topic.Sections.Add(new("When to use this type", new ParagraphContentLine(DescribeTypeUsage(path))));
            topic.Sections.Add(new("Declared members", new ParagraphContentLine($"This type declares {fieldNames.Length} variables and {procNames.Length} procedures or verbs. Derived types inherit its members; the linked member pages show defaults and known behavior.")));
            // The sample code uses embedded "\n" line breaks and four-space indentation for the
            // nested line.
            topic.Sections.Add(new("Beginner example", new CodeContentLine($"var/typepath = {path}\nif(istype(src, typepath))\n    world << \"This value is a {title}.\"", "Store a type path, then use istype to check an existing value.")));
            // Identifier turns the title into a proc-name fragment, for example "atom/movable"
            // becomes "is_atom_movable".
            topic.Sections.Add(new("Expert example", new CodeContentLine($"proc/is_{Identifier(title)}(value)\n    return istype(value, {path})", "Put a repeated type check behind a named helper.")));
            yield return topic;
        }
        // Runs only after the type loop has finished, so fields now holds every owner of every
        // variable name.
        foreach (var kv in fields.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)) {
            // Each type adds a given name at most once, so ownerPaths normally matches the owners
            // list. Distinct guards against repeats anyway.
            var name = kv.Key; var owners = kv.Value; var ownerPaths = owners.Select(o => o.Owner).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Every variable topic also links to the general "var" and "syntax" topics.
            var related = ownerPaths.Select(TypeId).Append("var").Append("syntax").ToList();
            // This is a substring test, so any name containing "loc" (for example "loc", "oldloc"
            // or "block") gets the pixloc and locate links.
            if (name.Contains("loc", StringComparison.OrdinalIgnoreCase)) related.AddRange(new[] { "pixloc", "locate" });
            if (name.Contains("icon", StringComparison.OrdinalIgnoreCase) || name.Contains("overlay", StringComparison.OrdinalIgnoreCase)) related.AddRange(new[] { "icon", "image" });
            // The id uses an empty path and is therefore identical to the links that type topics
            // produced with VarId.
            var topic = new ReferenceTopic { Id = VarId("", name), Title = name + " var", Summary = DescribeVar(name) + " Owner types: " + string.Join(", ", ownerPaths) + ".", SeeAlso = string.Join(",", related.Distinct(StringComparer.OrdinalIgnoreCase)) };
            topic.Categories.Add("variables"); topic.Categories.Add("typevars");
            topic.Sections.Add(new("Owners", new ParagraphContentLine(string.Join(", ", ownerPaths))));
            // One entry per owner, not deduplicated. For example, with two owners this gives
            // "/atom: x; /mob: y", each value rendered by SafeValue.
            topic.Sections.Add(new("Default values", new ParagraphContentLine(string.Join("; ", owners.Select(o => o.Owner + ": " + SafeValue(o.Value))))));
            topic.Sections.Add(new("What it is", new ParagraphContentLine(DescribeVar(name) + " Derived types inherit parent variables and may provide their own value.")));
            topic.Sections.Add(new("Beginner example", new CodeContentLine($"var/current_value = src.{name}\nsrc.{name} = current_value", null)));
            // Slug replaces underscores with dashes, so for "icon_state" the helper is named
            // "read_icon-state".
            topic.Sections.Add(new("Expert example", new CodeContentLine($"proc/read_{Slug(name)}()\n    var/current = src.{name}\n    if(isnull(current)) return initial(src.{name})\n    return current", null)));
            yield return topic;
        }
        // Third pass, which runs after the variable topics are complete.
        foreach (var kv in procedures.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)) {
            // Each list holds at least one owner because an entry is created only when a name is
            // added, so indexing [0] cannot fail. The topic is categorised as a verb if any owner
            // declared it as one.
            var name = kv.Key; var owners = kv.Value; var ownerPaths = owners.Select(o => o.Owner).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); var first = ownerPaths[0]; var isVerb = owners.Any(o => o.Verb);
            // The declaration and parameter text depend on whether "/client" is among the owners.
            var hook = DescribeHookParameters(name, ownerPaths);
            var related = ownerPaths.Select(TypeId).Append("parent-call").Append("proc").ToList();
            // Login and Logout link to each other. ProcId lowercases the name, so the links become
            // "typeproc-logout" and "typeproc-login".
            if (name.Equals("Login", StringComparison.OrdinalIgnoreCase)) related.Add(ProcId("Logout"));
            if (name.Equals("Logout", StringComparison.OrdinalIgnoreCase)) related.Add(ProcId("Login"));
            // Because VarId ignores the path, these links resolve to the shared "var-key" and
            // "var-mob" topics, not client-specific ones.
            if (ownerPaths.Contains("/client", StringComparer.OrdinalIgnoreCase)) { related.Add(TypeId("/mob")); related.Add(VarId("/client", "key")); related.Add(VarId("/client", "mob")); }
            var topic = new ReferenceTopic { Id = ProcId(name), Title = name + "()", Summary = DescribeProc(name) + " Owner: " + string.Join(", ", ownerPaths.Select(p => p.TrimStart('/'))) + ".", SeeAlso = string.Join(",", related.Distinct(StringComparer.OrdinalIgnoreCase)) };
            topic.Categories.Add(isVerb ? "verbs" : "procs"); topic.Categories.Add("typeprocs");
            // One section holds two content lines: the comma-separated owner list and the
            // generated declaration as code.
            topic.Sections.Add(new("Owner and declaration", new ParagraphContentLine(string.Join(", ", ownerPaths.Select(p => p.TrimStart('/')))), new CodeContentLine(hook.Declaration, null)));
            topic.Sections.Add(new("What it does", new ParagraphContentLine(DescribeProc(name) + " Override it on a listed owner type to customize the hook. The inherited implementation can be invoked with ..().")));
            topic.Sections.Add(new("Parameters and use", new ParagraphContentLine(hook.Parameters)));
            // The example ends with ParentCall so the inherited handler still runs; for allow/deny
            // hooks, its result is returned.
            topic.Sections.Add(new("Beginner example", new CodeContentLine($"{hook.Declaration}\n    world << \"{name} called on [src].\"\n    {ParentCall(name)}", "Use the callback's documented arguments, then preserve inherited handling.")));
            topic.Sections.Add(new("Expert example", new CodeContentLine(hook.Declaration + "\n    // Add validation or custom behavior using the parameters above.\n    " + ParentCall(name), "Keep the hook contract intact when extending a built-in type.")));
            yield return topic;
        }
    }
    /// <summary>
    /// Example: "/atom/movable" becomes "type-atom-movable".
    /// </summary>
    public static string TypeId(string path) => "type-" + Slug(path);
    /// <summary>
    /// The path is discarded, so every type's "name" variable shares the single id "var-name".
    /// </summary>
    public static string VarId(string path, string name) => "var-" + Slug(name);
    /// <summary>
    /// Example: "Login" becomes "typeproc-login".
    /// </summary>
    public static string ProcId(string name) => "typeproc-" + Slug(name);
    /// <summary>
    /// The match is on the exact lowercased path only, so a subtype such as "/mob/player" gets the
    /// generic "derived from" wording with its parent path.
    /// </summary>
    private static string DescribeType(string path, string? parentPath, int vars, int procs) {
        var kind = path.ToLowerInvariant() switch {
        "/datum" => "the base for non-map game objects and other data values",
        "/atom" => "the base for map entities with location, appearance, and interaction state",
        "/atom/movable" => "the base for atoms that can change location",
        "/mob" => "a movable, player-like game entity",
        "/obj" => "a movable object in the world, such as an item or obstacle",
        "/turf" => "a tile or cell in the world map",
        "/area" => "a region that groups map turfs and supplies area-level state",
        "/world" => "the single global world controller and world configuration object",
        "/client" => "a connected player's client session and presentation settings",
        "/list" => "an ordered collection that can also store key/value entries",
        _ => "a registered Craft++ type derived from " + (parentPath ?? "the root runtime types")
    };
        // Example: "/obj" with parent "/atom/movable", 3 vars and 2 procs yields "...It declares 3
        // variables and 2 procedures or verbs and inherits from /atom/movable."
        return $"{path} is {kind}. It declares {vars} variables and {procs} procedures or verbs" + (parentPath == null ? "." : " and inherits from " + parentPath + ".");
    }
    /// <summary>
    /// Like DescribeType, only the ten listed base paths get specific advice; every other path
    /// falls to the default sentence.
    /// </summary>
    private static string DescribeTypeUsage(string path) => path.ToLowerInvariant() switch {
        "/datum" => "Use datum subtypes for state and behavior that do not need a map location or appearance.",
        "/atom" => "Use atom subtypes for values that exist on the map or participate in atom interactions.",
        "/atom/movable" => "Use movable atom subtypes when the value must change its location during play.",
        "/mob" => "Use mob subtypes for living or controllable entities. Client connection state is optional and may be null.",
        "/obj" => "Use object subtypes for items, fixtures, and other movable map objects that are not mobs.",
        "/turf" => "Use turf subtypes to define map cells and their defaults or interactions.",
        "/area" => "Use area subtypes to group turfs under shared names, settings, or behavior.",
        "/world" => "Use world for global configuration and world-level events; it is a singleton rather than a type to construct repeatedly.",
        "/client" => "Use client state for per-connection UI and preferences; obtain it from a connected mob's client reference.",
        "/list" => "Use lists for ordered values or associative key/value storage. Prefer list literals or list() construction over creating a /list directly.",
        _ => "Use this subtype when its specialized defaults or procedures fit the value you need. Check its parent and member pages before overriding inherited behavior."
    };
    /// <summary>
    /// Returns a display signature and an explanation of its parameters. The name is matched
    /// lowercased, but the declaration keeps the registry's casing for names that are echoed back.
    /// </summary>
    private static (string Declaration, string Parameters) DescribeHookParameters(string name, string[] owners)
    {
        // True if any owner is /client. A name owned by both /client and an atom type therefore
        // gets the client form with the extra object argument.
        bool client = owners.Contains("/client", StringComparer.OrdinalIgnoreCase);
        // For enter/exit and entered/exited, the second argument is named "OldLoc" for enter and
        // entered and "newloc" for exit and exited. Names without a specific case, including stat,
        // read, write, new and del, get an empty argument list.
        var declaration = name.ToLowerInvariant() switch
        {
            "bump" => "Bump(atom/Obstacle)",
            "move" => "Move(NewLoc, Dir=0, step_x=0, step_y=0)",
            "exit" or "enter" => name + "(atom/movable/O, atom/" + (name.Equals("enter", StringComparison.OrdinalIgnoreCase) ? "OldLoc" : "newloc") + ")",
            "entered" or "exited" => name + "(atom/movable/Obj, atom/" + (name.Equals("entered", StringComparison.OrdinalIgnoreCase) ? "OldLoc" : "newloc") + ")",
            "cross" or "uncross" => name + "(atom/movable/O)",
            "crossed" or "uncrossed" => name + "(atom/movable/O)",
            "click" or "dblclick" => client ? name + "(object, location, control, params)" : name + "(location, control, params)",
            "mouseup" or "mousedown" or "mousedrag" or "mousedrop" or "mousemove" or "mouseenter" or "mousewheel" or "mouseentered" or "mouseexited" => client ? name + "(object, location, control, params)" : name + "(location, control, params)",
            "topic" => client ? "Topic(href, list/href_list, hsrc)" : "Topic(href, list/href_list)",
            "stat" or "read" or "write" or "new" or "del" => name + "()",
            _ => name + "()"
        };
        // Chosen separately from the declaration. "new", "del", "stat", "read" and "write" share
        // one declaration arm but get different explanations here.
        var parameters = name.ToLowerInvariant() switch
        {
            "bump" => "Obstacle is the atom blocking movement. This callback reports a failed move; it does not itself grant passage.",
            "move" => "NewLoc is the destination; Dir is a direction; step_x and step_y are pixel-step offsets. Dir and offsets default to zero. The return value indicates whether movement succeeded.",
            "exit" or "enter" => "O is the moving atom and the second argument is its previous or requested location. Return 1 to allow the move or 0 to reject it.",
            "entered" or "exited" => "Obj is the atom that moved; the location argument identifies its previous or new location. These are after-movement notifications.",
            "cross" or "uncross" => "O is the moving atom. Return 1 to allow crossing or 0 to block it.",
            "crossed" or "uncrossed" => "O is the atom that crossed or stopped overlapping this atom. These callbacks report the completed interaction.",
            "click" or "dblclick" => client ? "object is the clicked atom (when applicable); location describes the click location; control names the client control; params carries event parameters." : "location describes the click location; control names the client control; params carries event parameters.",
            "mouseup" or "mousedown" or "mousedrag" or "mousedrop" or "mousemove" or "mouseenter" or "mousewheel" or "mouseentered" or "mouseexited" => client ? "The event arguments identify the affected object, location, control, and event parameter text. The exact object argument depends on whether the hook is on /client or /atom." : "The event arguments identify the affected object, location, control, and event parameter text. The exact object argument depends on whether the hook is on /client or /atom.",
            "topic" => client ? "href is the clicked link data, href_list is its parsed associative list, and hsrc is the referenced object when present." : "href is the clicked link data and href_list is its parsed associative list.",
            "new" => "New() is called during construction. A New hook on an atom can also receive its initial location; check the target engine's type-specific signature.",
            "del" => "Del() runs during deletion. Release references or other owned state here; avoid returning or using the value after deletion.",
            "stat" => "Stat() is called to contribute to a status panel; it normally takes no explicit arguments.",
            "read" or "write" => "These savefile hooks participate in persistence. The registered stub does not describe the savefile argument, so check the target engine signature before overriding.",
            _ => "The type registry includes this procedure name but does not declare formal parameters. Confirm the target engine's signature before overriding it."
        };
        // The same compatibility note is appended to every parameter description, including the
        // fallback.
        return (declaration, parameters + " The Craft++ registry stores these hooks as stubs, so BYOND signatures describe the compatibility target and are not a guarantee that every callback is implemented.");
    }
    /// <summary>
    /// Hooks whose result decides whether a move or crossing is allowed return the inherited
    /// result. All others just call the parent and discard its value.
    /// </summary>
    private static string ParentCall(string name) => name.ToLowerInvariant() switch
    {
        "enter" or "exit" or "cross" or "uncross" or "move" => "return ..()",
        "del" => "..()",
        _ => "..()"
    };
    /// <summary>
    /// Fixed one-sentence summaries keyed by lowercased name. Both "mouseenter" and "mouseentered"
    /// produce the MouseEntered() sentence, and the eight compass directions share one arm that
    /// echoes the name.
    /// </summary>
    private static string DescribeProc(string name)
    {
        return name.ToLowerInvariant() switch
        {
            "new" => "New() runs when a value is constructed and can initialize its state.",
            "del" => "Del() runs during deletion and can release or detach related state.",
            "login" => "Login() runs when a client or mob enters its logged-in state.",
            "logout" => "Logout() runs when a client or mob leaves its logged-in state.",
            "click" => "Click() handles a click on the owning atom or client view.",
            "dblclick" => "DblClick() handles a double-click interaction.",
            "bump" => "Bump() handles a movable atom colliding with a blocking atom.",
            "move" => "Move() attempts to move a movable atom to a destination and reports whether it succeeded.",
            "enter" => "Enter() can accept or reject an atom entering this location.",
            "entered" => "Entered() runs after an atom has entered this location.",
            "exit" => "Exit() can accept or reject an atom leaving this location.",
            "exited" => "Exited() runs after an atom has left this location.",
            "cross" => "Cross() can accept or reject an atom crossing this atom.",
            "crossed" => "Crossed() runs after another atom crosses this atom.",
            "uncross" => "Uncross() can accept or reject an atom uncrossing this atom.",
            "uncrossed" => "Uncrossed() runs after another atom uncrosses this atom.",
            "topic" => "Topic() handles a client or datum topic request, commonly generated by an href action.",
            "stat" => "Stat() contributes status data to the owning mob or object display.",
            "read" => "Read() participates in reading an object's state from a savefile.",
            "write" => "Write() participates in writing an object's state to a savefile.",
            "mousedown" => "MouseDown() handles a pointer button press over the owning atom or client control.",
            "mouseup" => "MouseUp() handles a pointer button release.",
            "mousedrag" => "MouseDrag() handles dragging from one atom or control to another.",
            "mousedrop" => "MouseDrop() handles dropping a dragged value onto the owning atom or control.",
            "mouseenter" => "MouseEntered() runs when the pointer enters the owning atom's hit area.",
            "mouseentered" => "MouseEntered() runs when the pointer enters the owning atom's hit area.",
            "mouseexited" => "MouseExited() runs when the pointer leaves the owning atom's hit area.",
            "mousemove" => "MouseMove() handles pointer movement over the owning atom or client control.",
            "mousewheel" => "MouseWheel() handles a scroll-wheel action over the owning atom or client control.",
            "command" => "Command() handles a client command or submitted command text.",
            "north" or "south" or "east" or "west" or "northeast" or "northwest" or "southeast" or "southwest" => name + "() is a directional movement hook invoked for the corresponding direction.",
            _ => name + "() is a built-in type procedure hook registered on one or more types."
        };
    }
    /// <summary>
    /// Fixed one-sentence variable descriptions. "x", "y" and "z" share an arm that interpolates
    /// the name, and any unlisted name gets a generic sentence.
    /// </summary>
    private static string DescribeVar(string name)
    {
        return name.ToLowerInvariant() switch
        {
            "name" => "The display name used when this value is presented to players or tools.",
            "desc" => "Descriptive text associated with this atom or value.",
            "type" => "The runtime type path of this value.",
            "parent_type" => "The parent type path used for inherited vars and procs.",
            "loc" => "The containing location of a movable atom, commonly a turf or another atom.",
            "contents" => "The list of atoms and values contained by this atom.",
            "client" => "The connected client associated with this mob, or null when disconnected.",
            "mob" => "The mob currently controlled by this client.",
            "key" => "The user's BYOND key associated with this mob or client.",
            "ckey" => "A normalized lowercase form of the user's key.",
            "icon" => "The icon resource used to draw this atom or image.",
            "icon_state" => "The named state selected from the assigned icon resource.",
            "dir" => "The direction used to select directional icon frames and movement orientation.",
            "density" => "Whether this atom blocks movement and participates in collision checks.",
            "opacity" => "Whether this atom blocks sight through its location.",
            "invisibility" => "The visibility threshold that controls which clients can see this atom.",
            "see_invisible" => "The invisibility threshold this mob or client can see.",
            "pixel_x" => "The visual horizontal pixel offset applied when drawing this atom.",
            "pixel_y" => "The visual vertical pixel offset applied when drawing this atom.",
            "pixel_z" => "The visual depth offset used by map formats that support it.",
            "step_x" => "The horizontal pixel movement offset within a tile.",
            "step_y" => "The vertical pixel movement offset within a tile.",
            "x" or "y" or "z" => $"The {name} map coordinate of this atom's location.",
            "overlays" => "Visual values drawn over this atom's base appearance.",
            "underlays" => "Visual values drawn beneath this atom's base appearance.",
            "alpha" => "The opacity channel used to draw this atom, from transparent to opaque.",
            "color" => "The color modulation applied to this atom's appearance.",
            "layer" => "The drawing order of this atom relative to other objects on its plane.",
            "plane" => "The rendering plane that controls compositing and draw grouping.",
            "verbs" => "The player-facing verbs currently associated with this value.",
            "view" => "The map view distance configured for this world or client.",
            "time" => "The current world time value, measured in deciseconds since startup.",
            "fps" => "The target frame rate configured for this client or world.",
            _ => "The built-in " + name + " variable declared on the listed type or types."
        };
    }
    /// <summary>
    /// Adds hand-picked cross-links for four base types. "type-mob" is written literally and equals
    /// TypeId("/mob"), while "world" and "list" are plain ids that do not use the type- prefix.
    /// </summary>
    private static void AddSpecialRelated(string path, List<string> related)
    {
        if (path.Equals("/client", StringComparison.OrdinalIgnoreCase)) { related.Add("type-mob"); related.Add(ProcId("Login")); related.Add(ProcId("Logout")); }
        if (path.Equals("/world", StringComparison.OrdinalIgnoreCase)) related.Add("world");
        if (path.Equals("/list", StringComparison.OrdinalIgnoreCase)) related.Add("list");
        if (path.Equals("/atom", StringComparison.OrdinalIgnoreCase)) related.Add(TypeId("/atom/movable"));
    }
    /// <summary>
    /// List defaults are shown as fixed text instead of their contents. Any exception from reading
    /// Type or from ToString yields the fallback text, so one bad default does not abort the lazy
    /// enumeration.
    /// </summary>
    private static string SafeValue(CraftValue v) { try { return v.Type == "/list" ? "An empty/default list value." : v.ToString(); } catch { return "Runtime-provided default."; } }
    /// <summary>
    /// Trims slashes, lowercases, maps every non-letter-or-digit to '-', then collapses runs and
    /// drops empty pieces. For example "/atom/movable" gives "atom-movable" and "icon__state" gives
    /// "icon-state".
    /// </summary>
    private static string Slug(string value) { var raw=new string(value.Trim('/').ToLowerInvariant().Select(c=>char.IsLetterOrDigit(c)?c:'-').ToArray()); return string.Join('-', raw.Split('-', StringSplitOptions.RemoveEmptyEntries)); }
    /// <summary>
    /// Unlike Slug, this neither lowercases nor collapses runs, so "a//b" becomes "a__b". Letters
    /// outside ASCII pass through because char.IsLetterOrDigit accepts them.
    /// </summary>
    private static string Identifier(string value) => new(value.Trim('/').Select(c=>char.IsLetterOrDigit(c)?c:'_').ToArray());
}
