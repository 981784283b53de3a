/*
 * Measures how much of a documented reference API surface the program's own registries cover, in
 * three passes. The first checks global procedure names against BuiltinProcs. The second checks
 * per-type fields against TypeRegistry default vars, following inheritance. The third checks
 * per-type procedures against each type's own proc table. Each pass counts documented and
 * implemented entries and collects the missing ones as names, which the result records turn into a
 * percentage; EnsureFullParity stops at the first pass below 100 percent, while MeasureApiSurface
 * returns all three for reporting.
 */
using System.Linq;

namespace codelanguage;

/// <summary>
/// Result of the global procedure pass; MissingProcedures holds bare procedure names, deduplicated
/// and sorted ordinally by Measure.
/// </summary>
public sealed record ByondParityAuditResult(
    int DocumentedProcedures,
    int ImplementedProcedures,
    IReadOnlyList<string> MissingProcedures)
{
    public const string ReferenceVersion = "516.1688";

    /// <summary>
    /// Multiplying by 100.0 forces floating-point division, so 150 implemented of 200 documented
    /// gives 75.0 instead of a truncated integer; the zero check returns 0 where 0 * 100.0 / 0
    /// would otherwise produce NaN.
    /// </summary>
    public double Percentage =>
        DocumentedProcedures == 0
            ? 0
            : ImplementedProcedures * 100.0 / DocumentedProcedures;
}

/// <summary>
/// Shared by the field pass and the type-procedure pass, so for procedures MissingFields holds
/// entries such as /regex.Split; each entry is the type path, a dot, then the member name, in the
/// order the entries were checked.
/// </summary>
public sealed record ByondTypeSurfaceAuditResult(
    int DocumentedFields,
    int ImplementedFields,
    IReadOnlyList<string> MissingFields)
{
    /// <summary>
    /// Same zero guard as the global result: with no documented entries the percentage is 0, which
    /// EnsureFullParity treats as below 100 and so as a failure.
    /// </summary>
    public double Percentage =>
        DocumentedFields == 0
            ? 0
            : ImplementedFields * 100.0 / DocumentedFields;
}

/// <summary>
/// Bundles the three passes so a caller can report coverage together without going through the
/// exceptions that EnsureFullParity raises.
/// </summary>
public sealed record ByondApiSurfaceInventoryResult(
    ByondParityAuditResult GlobalProcedures,
    ByondTypeSurfaceAuditResult ModernTypeSurface,
    ByondTypeSurfaceAuditResult TypeProcedures);

public static class ByondParityAudit
{
    /// <summary>
    /// Documented BYOND 516.1688 global procedures. This list mirrors the Dream Maker
    /// language reference, deliberately excluding sub-rule types such as label.begin
    /// and regex.group because they are not global procedure surfaces.
    /// </summary>
    private static readonly string[] DocumentedGlobalProcedures =
    [
        "ASSERT", "CRASH", "abs", "addtext", "alert", "alist", "animate", "arccos", "arcsin", "arctan", "arglist", "arguments", "ascii2text", "astype",
        "block", "bound_pixloc", "bounds", "bounds_dist", "browse", "browse_rsc", "call", "call_ext", "ceil", "ckey", "ckeyEx", "clamp", "cmptext", "cmptextEx", "copytext", "cos",
        "del", "fcopy", "fcopy_rsc", "fdel", "fexists", "file", "file2text", "filter", "findlasttext", "findlasttextEx", "findtext", "findtextEx", "flick", "flist", "floor", "fract", "ftime", "ftp",
        "generator", "get_dir", "get_dist", "get_step", "get_step_away", "get_step_rand", "get_step_to", "get_step_towards", "get_steps_to", "gradient",
        "hascall", "hearers", "html_decode", "html_encode",
        "icon", "icon_states", "image", "initial", "input", "isarea", "isfile", "isicon", "isinf", "islist", "isloc", "ismob", "ismovable", "isnan", "isnull", "isnum", "isobj", "ispath", "ispointer", "issaved", "istext", "isturf", "istype",
        "jointext", "json_decode", "json_encode",
        "length", "lentext", "lerp", "link", "list", "list2params", "load_ext", "load_resource", "locate", "log", "lowertext",
        "max", "md5", "min", "missile", "nameof", "newlist", "noise_hash", "nonspantext", "num2text", "obounds", "ohearers", "orange", "output", "oview", "oviewers",
        "params2list", "pick", "pixloc", "prob", "rand", "rand_seed", "range", "ref", "refcount", "regex", "REGEX_QUOTE", "replacetext", "replacetextEx", "rgb", "rgb2num", "roll", "round", "run",
        "shell", "shutdown", "sign", "sin", "sleep", "sorttext", "sorttextEx", "sound", "spantext", "splicetext", "splittext", "sqrt", "startup", "stat", "statpanel", "step", "step_away", "step_rand", "step_to", "step_towards", "tan", "text2ascii", "text2file", "text2num", "text2path", "time2text", "trimtext", "trunc", "turn", "typesof", "uppertext", "url_decode", "url_encode",
        "values_cut_over", "values_cut_under", "values_dot", "values_product", "values_sum", "view", "viewers", "walk", "walk_away", "walk_rand", "walk_to", "walk_towards", "winclone", "winexists", "winget", "winset", "winshow"
    ];

    /// <summary>
    /// A documented name counts as implemented when BuiltinProcs recognises it, and the implemented
    /// figure is derived as the array length minus the number of missing names rather than counted
    /// directly.
    /// </summary>
    public static ByondParityAuditResult Measure()
    {
        // Ordinal comparison puts uppercase before lowercase, so a missing REGEX_QUOTE would be
        // listed ahead of a missing abs; Distinct collapses any name repeated in the list to a
        // single entry.
        string[] missing = DocumentedGlobalProcedures
            .Where(name => !BuiltinProcs.IsBuiltin(name))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();

        return new ByondParityAuditResult(
            DocumentedGlobalProcedures.Length,
            DocumentedGlobalProcedures.Length - missing.Length,
            missing);
    }

    public static ByondTypeSurfaceAuditResult MeasureModernTypeSurface()
    {
        // Must run before the TypeRegistry.Get calls below so the lookups see registered
        // definitions.
        TypeRegistry.EnsureInitialized();
        // Type path keys compare case-insensitively, while field names are passed unchanged to
        // HasField; a field may be listed on both a type and its parent, as particles is on /atom
        // and /atom/movable, and each listing is counted separately.
        var documented = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["/atom"] =
            [
                "alpha", "appearance", "appearance_flags", "blend_mode", "color", "contents", "density", "desc", "dir", "filters", "gender", "icon", "icon_state",
                "icon_w", "icon_z", "infra_luminosity", "invisibility", "layer", "loc", "luminosity", "maptext", "maptext_width", "maptext_height", "maptext_x", "maptext_y",
                "mouse_drag_pointer", "mouse_drop_pointer", "mouse_drop_zone", "mouse_opacity", "mouse_over_pointer", "name", "opacity", "overlays", "plane", "pixloc",
                "render_source", "render_target", "screen_loc", "suffix", "text", "transform", "underlays", "verbs", "vis_contents", "vis_flags", "vis_locs", "x", "y", "z", "particles"
            ],
            ["/atom/movable"] = ["animate_movement", "bound_x", "bound_y", "bound_width", "bound_height", "glide_size", "locs", "particles", "pixel_x", "pixel_y", "pixel_z", "screen_loc", "step_size", "step_x", "step_y"],
            ["/sound"] = ["atom", "transform", "x", "y", "z", "wait", "repeat", "falloff", "offset", "len", "pan", "params", "pitch", "environment", "echo"],
            ["/client"] =
            [
                "address", "authenticate", "bounds", "byond_build", "byond_version", "CGI", "ckey", "color", "command_text",
                "connection", "control_freak", "computer_id", "default_verb_category", "dir", "edge_limit", "eye", "fps", "gender", "glide_size", "images",
                "inactivity", "key", "lazy_eye", "mob", "mouse_pointer_icon", "perspective", "pixel_x", "pixel_y", "pixel_w", "pixel_z", "preload_rsc", "screen",
                "script", "show_map", "show_popup_menus", "show_verb_panel", "statobj", "statpanel", "tick_lag", "timezone", "verbs", "view", "virtual_eye", "URL"
            ],
            ["/filter"] = ["type", "name", "color", "size", "offset", "radius", "angle", "transform"],
            ["/particles"] = ["count", "spawning", "position", "velocity", "gravity", "color", "icon", "icon_state", "fade", "life"],
            ["/callee"] = ["name", "owner", "args"],
            ["/appearance"] = ["icon", "icon_state", "color", "transform", "screen_loc", "overlays", "underlays", "filters", "icon_w", "icon_z"],
            ["/generator"] = ["generator_type", "a", "b", "distribution"],
            ["/vector"] = ["x", "y", "z", "len", "size"],
            ["/regex"] = ["pattern", "flags", "group", "index", "match", "next", "text", "name"],
            ["/matrix"] = ["a", "b", "c", "d", "e", "f", "g", "h", "i"],
            ["/color"] = ["r", "g", "b", "a"],
            ["/icon"] = ["width", "height", "frames", "dirs"],
            ["/image"] = ["icon", "icon_state", "loc", "layer", "pixel_x", "pixel_y", "dir", "appearance", "appearance_flags", "mouse_opacity", "override", "plane", "alpha", "color", "blend_mode"],
            ["/screen"] = ["icon", "icon_state", "screen_loc", "layer", "pixel_x", "pixel_y", "dir", "appearance", "invisibility", "mouse_opacity", "name", "suffix", "desc"],
            ["/savefile"] = ["dir", "path"],
            ["/pixloc"] = ["x", "y", "z", "step_x", "step_y", "loc"],
            ["/file"] = ["path", "name", "ftp", "resource"],
            ["/proc"] = ["external_name", "library", "external"],
            ["/missile"] = ["type", "start", "end", "visual"],
            ["/world"] =
            [
                "address", "area", "byond_build", "byond_version", "cache_lifespan", "contents", "cpu", "executor", "fps", "game_state",
                "host", "hub", "hub_password", "icon_size", "internet_address", "log", "loop_checks", "map_cpu", "map_format", "maxx", "maxy", "maxz", "mob",
                "movement_mode", "name", "params", "port", "process", "reachable", "realtime", "sleep_offline", "status", "system_type", "tick_lag", "tick_usage",
                "time", "timeofday", "timezone", "turf", "url", "version", "view", "visibility"
            ]
        };

        var missing = new List<string>();
        int documentedCount = 0;
        int implementedCount = 0;
        foreach (var (typePath, fields) in documented)
        {
            // A path absent from the registry yields null, and HasField then reports every field
            // listed for that path as missing instead of throwing.
            TypeDefinition? type = TypeRegistry.Get(typePath);
            foreach (string field in fields)
            {
                documentedCount++;
                if (HasField(type, field))
                    implementedCount++;
                else
                    missing.Add(typePath + "." + field);
            }
        }

        return new ByondTypeSurfaceAuditResult(documentedCount, implementedCount, missing);
    }

    /// <summary>
    /// Returns true when the field is a DefaultVars key on the given type or on any ancestor
    /// reached through ParentPath, so inherited fields count as implemented; a null type returns
    /// false at once.
    /// </summary>
    private static bool HasField(TypeDefinition? type, string field)
    {
        // The walk ends when a type has no ParentPath or its parent path is not registered; for
        // example, checking name on /atom/movable looks first at its own DefaultVars, then climbs
        // parent by parent until some ancestor holds the key or the chain runs out.
        for (TypeDefinition? current = type; current is not null; current = current.ParentPath is null ? null : TypeRegistry.Get(current.ParentPath))
        {
            if (current.DefaultVars.ContainsKey(field))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Unlike the field pass, only the type's own Procs table is consulted and no parent chain is
    /// walked, so /atom/movable.Move counts only if that type's definition itself holds Move.
    /// </summary>
    public static ByondTypeSurfaceAuditResult MeasureTypeProcedures()
    {
        TypeRegistry.EnsureInitialized();
        var documented = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["/database"] = ["New", "Connect", "Close", "Query"],
            ["/database/query"] = ["Add", "Clear", "Close", "Columns", "Error", "ErrorMsg", "Execute", "GetColumn", "GetRowData", "New", "NextRow", "Reset", "RowsAffected"],
            ["/generator"] = ["Rand"],
            ["/vector"] = ["Dot", "Cross", "Normalize", "Interpolate", "Turn"],
            ["/pixloc"] = ["Copy"],
            ["/regex"] = ["New", "Match", "Find", "Replace", "Split"],
            ["/matrix"] = ["New", "Turn", "Scale", "Translate", "Multiply", "Add", "Subtract", "Invert", "Interpolate"],
            ["/icon"] = ["New", "IconStates", "Turn", "Flip", "Shift", "SetIntensity", "Blend", "SwapColor", "DrawBox", "MapColors", "Scale", "Crop", "GetPixel", "Width", "Height", "Insert"],
            ["/image"] = ["New", "Copy"],
            ["/screen"] = ["New", "Copy"],
            ["/sound"] = ["Play", "Stop"],
            ["/savefile"] = ["ExportText", "ImportText", "Lock", "Unlock", "Flush", "Read", "Write"],
            ["/client"] = ["Login", "Logout", "Move", "Center", "North", "Northeast", "East", "Southeast", "South", "Southwest", "West", "Northwest", "AllowUpload", "CheckPassport", "Click", "Command", "DblClick", "GetAPI", "IsByondMember", "MeasureText", "MouseDown", "MouseDrag", "MouseDrop", "MouseEntered", "MouseExited", "MouseMove", "MouseUp", "RenderIcon", "SendPage", "SetAPI", "SoundQuery", "Stat", "Topic"],
            ["/world"] = ["New", "Del", "Tick", "Topic", "Error", "Export", "Import", "AddCredits", "ClearMedal", "GetCredits", "GetConfig", "GetMedal", "GetScores", "IsBanned", "IsSubscribed", "OpenPort", "PayCredits", "Profile", "Reboot", "Repop", "SetConfig", "SetMedal", "SetScores"],
            ["/datum"] = ["New", "Del", "Read", "Write", "Topic"],
            ["/atom"] = ["New", "Del", "Click", "DblClick", "MouseDown", "MouseDrag", "MouseDrop", "MouseEntered", "MouseExited", "MouseMove", "MouseUp", "MouseWheel", "Enter", "Entered", "Exit", "Exited", "Cross", "Crossed", "Uncross", "Uncrossed", "Bump", "Stat"],
            ["/atom/movable"] = ["Move", "Bump"],
            ["/list"] = ["Add", "Copy", "Cut", "Find", "Insert", "Join", "Remove", "RemoveAll", "Splice", "Swap"]
        };

        var missing = new List<string>();
        int documentedCount = 0;
        int implementedCount = 0;
        foreach (var (typePath, procedures) in documented)
        {
            TypeDefinition? type = TypeRegistry.Get(typePath);
            foreach (string procedure in procedures)
            {
                documentedCount++;
                // Comparing against true turns a null type into a miss, so an unregistered path
                // adds all of its listed procedures to the missing list.
                if (type?.Procs.ContainsKey(procedure) == true)
                    implementedCount++;
                else
                    missing.Add(typePath + "." + procedure);
            }
        }

        return new ByondTypeSurfaceAuditResult(documentedCount, implementedCount, missing);
    }

    /// <summary>
    /// Runs the passes in a fixed order: global procedures, then type fields, then type procedures;
    /// the first pass under 100 percent throws, and the passes after it are not measured.
    /// </summary>
    public static void EnsureFullParity()
    {
        ByondParityAuditResult result = Measure();
        if (result.Percentage < 100)
        {
            // With fcopy and ftp missing, the message would read Missing 2 global procedures:
            // fcopy, ftp.
            throw new InvalidOperationException(
                "Missing "
                + result.MissingProcedures.Count
                + " global procedures: "
                + string.Join(", ", result.MissingProcedures));
        }

        ByondTypeSurfaceAuditResult fields = MeasureModernTypeSurface();
        if (fields.Percentage < 100)
        {
            throw new InvalidOperationException(
                "Missing "
                + fields.MissingFields.Count
                + " type fields: "
                + string.Join(", ", fields.MissingFields));
        }

        ByondTypeSurfaceAuditResult typeProcedures = MeasureTypeProcedures();
        if (typeProcedures.Percentage < 100)
        {
            throw new InvalidOperationException(
                "Missing "
                + typeProcedures.MissingFields.Count
                + " type procedures: "
                + string.Join(", ", typeProcedures.MissingFields));
        }
    }

    /// <summary>
    /// Runs all three passes regardless of their results and does not throw on gaps, for callers
    /// that want the coverage numbers rather than a failure.
    /// </summary>
    public static ByondApiSurfaceInventoryResult MeasureApiSurface() =>
        new(Measure(), MeasureModernTypeSurface(), MeasureTypeProcedures());
}
