/*
 * Builds help topics for the language's special forms from a fixed table: receivers and proc
 * metadata such as src, usr and args, preprocessor macros, verb and proc settings, out parameters
 * and raw strings. Create walks the Entries array in order and turns each record into a
 * ReferenceTopic. Each topic gets an id prefixed with "special-", one category, a see-also string
 * and four sections: the summary, usage text looked up by the unprefixed id in DescribeUsage, and
 * a beginner and an expert code sample. Both the table and the switch are keyed by the same ids,
 * so an entry without a matching switch arm gets the generic fallback paragraph.
 */
namespace codelanguage;

/// <summary>
/// It holds no state except the readonly table, so Create can be enumerated any number of times
/// with the same result.
/// </summary>
internal static class SpecialSyntaxTopics {
    /// <summary>
    /// Each positional field feeds one part of a topic. Id is both the topic id suffix and the
    /// DescribeUsage key. Beginner and Expert hold whole code snippets, with \n line breaks and
    /// four-space indents. Related is one comma-separated string passed on unchanged to SeeAlso.
    /// Category is the single category the topic gets.
    /// </summary>
    private sealed record Entry(string Id, string Title, string Summary, string Beginner, string Expert, string Related, string Category);
    /// <summary>
    /// Returns the "Usage and values" paragraph for a raw entry id without the special- prefix. The
    /// string switch matches ids exactly and case-sensitively, so "SRC" or "special-src" would both
    /// fall to the generic text rather than fail.
    /// </summary>
    private static string DescribeUsage(string id) => id switch {
        "src" => "src is the current receiver: the object whose proc is running, or the current type context in a type-level proc. It is not a parameter; use it to read or update the current instance's variables.",
        "usr" => "usr is the mob associated with the current user action, when there is one. It can be null in timers, background work, startup code, and other non-user contexts; check it before using usr.client or sending it output.",
        "args" => "args is the positional argument list for the currently running proc. It contains only the values actually passed; use args.len to inspect the count and args[index] for a 1-based positional lookup. Named parameters are clearer when the call shape is known.",
        "caller" => "caller describes the proc that invoked the current proc. It is runtime introspection, not a caller-supplied argument, and may be null when there is no caller proc frame.",
        "callee" => "callee describes the currently executing proc. Its fields provide proc metadata such as name, owner, and argument information; it is not the proc's return value.",
        "dm-version" => "DM_VERSION is a compile-time version value. Compare it in a preprocessor condition; it is not a runtime variable and should not be used as a proc argument.",
        "dm-build" => "DM_BUILD is a compile-time compiler build number. Compare it in a preprocessor condition to gate build-specific syntax or behavior.",
        "macro-file" => "__FILE__ expands to the source file at the macro location. It takes no arguments and is useful in log messages and diagnostics.",
        "macro-line" => "__LINE__ expands to the source line number at the macro location. It takes no arguments; convert or interpolate it when building diagnostic text.",
        "macro-proc" => "__PROC__ refers to the current procedure at compile time. It takes no arguments and can be combined with nameof() for a readable proc name.",
        "macro-type" => "__TYPE__ expands to the type path currently being compiled. It takes no arguments; use it in type-specific logging or registration code.",
        "macro-implied-type" => "__IMPLIED_TYPE__ is resolved from a typed expression context. It takes no arguments; it is meaningful only where the compiler can infer that expected type.",
        "set-category" => "set category takes a quoted display name and applies to the verb declared by the current proc. It is declaration metadata, not a runtime assignment to an arbitrary verb.",
        "set-name" => "set name takes the quoted display label for the current verb. It does not rename the proc's source identifier.",
        "set-desc" => "set desc takes quoted help text shown for the current verb. Keep it short and describe what a player invoking the verb can expect.",
        "set-hidden" => "set hidden takes a truth value for the current verb's visibility in the verb panel. Hidden does not itself enforce permissions; check authorization inside the verb too.",
        "set-waitfor" => "set waitfor takes a truth value controlling whether a caller waits for this proc's spawned or sleeping work. Set it in the proc declaration body before starting asynchronous work.",
        "set-background" => "set background takes a truth value for the proc's execution mode where supported. It changes scheduling behavior, not the proc's arguments or return type.",
        "out-parameter" => "out marks a formal proc parameter that the called proc may assign. The caller passes a writable variable or slot; it is filled by reference-like output behavior rather than returned as an additional ordinary result.",
        "raw-string" => "A raw string uses @ before its quoted text. Its content is preserved without normal escape processing or bracket interpolation; the opening and closing quotes still delimit the string.",
        _ => "This is a special language form rather than a regular proc argument. Check the example for its required declaration or expression context."
    };
    /// <summary>
    /// The order here is the order in which Create yields topics. Ids must match the DescribeUsage
    /// arms to get specific usage text. Create does not check for duplicates, so two entries with
    /// the same id would produce two topics with the same special- id.
    /// </summary>
    private static readonly Entry[] Entries = {
        new("src", "src", "The object or type context on which the current proc is running.", "mob/proc/show_name()\n    world << src.name", "mob/player/TakeDamage(amount)\n    if(src.health <= 0)\n        del(src)", "proc,client,mob", "procs"),
        new("usr", "usr", "The mob associated with the current user action, commonly the player who invoked a verb.", "mob/verb/WhoAmI()\n    usr << \"You are [usr.name].\"", "mob/verb/Inspect(target as mob in view())\n    if(!usr || !target) return\n    usr << \"[target.name]: [target.health] HP\"", "verb,client,mob", "procs"),
        new("args", "args", "The list of positional arguments passed to the current proc.", "proc/show_args()\n    world << args.len", "proc/log_call()\n    world.log << \"[src].[nameof(callee)] has [args.len] arguments\"", "proc,arglist,arguments", "procs"),
        new("caller", "caller", "Proc metadata describing the proc that called the current proc.", "proc/show_caller()\n    world << caller.name", "proc/trace_call()\n    if(caller)\n        world.log << \"Called by [caller.name] on [caller.src]\"", "callee,proc", "procs"),
        new("callee", "callee", "Proc metadata for the currently executing proc.", "proc/show_current_proc()\n    world << callee.name", "world/Error(message)\n    world.log << \"[callee.name]: [message]\"\n    return ..()", "caller,proc", "procs"),
        new("dm-version", "DM_VERSION", "The compiler compatibility version macro used by conditional compilation.", "#if DM_VERSION >= 516\n#define HAS_516_FEATURES 1\n#endif", "#if DM_VERSION < 516\n#error This source requires DM version 516.\n#endif", "#if,#define,#pragma compatibility", "preprocessor"),
        new("dm-build", "DM_BUILD", "The compiler build number macro used for build-specific conditional compilation.", "#if DM_BUILD >= 1680\n#define HAS_RECENT_FIX 1\n#endif", "#if DM_BUILD < 1600\n#error Update the compiler build.\n#endif", "#if,#define,DM_VERSION", "preprocessor"),
        new("macro-file", "__FILE__", "Expands to the source file name at the current location.", "world.log << __FILE__", "proc/log_error(message)\n    world.log << \"[__FILE__]:[__LINE__] [message]\"", "__LINE__,__PROC__,__TYPE__", "preprocessor"),
        new("macro-line", "__LINE__", "Expands to the current source line number.", "world.log << __LINE__", "proc/log_error(message)\n    world.log << \"[__FILE__]:[__LINE__] [message]\"", "__FILE__,__PROC__,__TYPE__", "preprocessor"),
        new("macro-proc", "__PROC__", "Expands to a reference to the current procedure.", "world.log << nameof(__PROC__)", "proc/debug_value(value)\n    world.log << \"[nameof(__PROC__)]: [value]\"", "__FILE__,__LINE__,__TYPE__", "preprocessor"),
        new("macro-type", "__TYPE__", "Expands to the type path currently being compiled.", "world.log << __TYPE__", "mob/player/DebugState()\n    world.log << \"Type=[__TYPE__], key=[key]\"", "__FILE__,__PROC__,type-paths", "preprocessor"),
        new("macro-implied-type", "__IMPLIED_TYPE__", "Expands to the type path inferred from the current typed expression context.", "var/obj/item/example = new __IMPLIED_TYPE__", "proc/create_default(typepath)\n    var/__IMPLIED_TYPE__/instance = new typepath\n    return instance", "new,istype,astype", "preprocessor"),
        new("set-category", "set category", "Places the current verb in a named verb-panel category.", "mob/verb/Help()\n    set category = \"Information\"\n    usr << \"Help text\"", "mob/verb/Moderation/Review()\n    set category = \"Administration\"\n    set name = \"Review reports\"", "verb,client,mob", "verbs"),
        new("set-name", "set name", "Sets the display name of the current verb.", "mob/verb/Wave()\n    set name = \"Wave hello\"", "mob/verb/Moderation/Review()\n    set name = \"Review reports\"\n    set category = \"Administration\"", "verb,set category,set desc", "verbs"),
        new("set-desc", "set desc", "Sets descriptive help text for the current verb.", "mob/verb/Help()\n    set desc = \"Show help for this world.\"", "mob/verb/Moderation/Review()\n    set desc = \"Review submitted player reports.\"\n    set category = \"Administration\"", "verb,set name,set category", "verbs"),
        new("set-hidden", "set hidden", "Controls whether a verb is hidden from the visible verb panel.", "mob/verb/InternalCheck()\n    set hidden = 1", "mob/verb/DebugInfo()\n    set hidden = !world.debug\n    world.log << src.type", "verb,client", "verbs"),
        new("set-waitfor", "set waitfor", "Controls whether the caller waits for a spawned or sleeping proc context.", "mob/verb/RunTask()\n    set waitfor = 0\n    spawn() long_task()", "mob/proc/start_background_job()\n    set waitfor = 0\n    spawn() process_queue()", "proc,spawn,sleep", "procs"),
        new("set-background", "set background", "Sets the execution priority/background mode for supported proc contexts.", "proc/background_job()\n    set background = 1\n    process_queue()", "proc/rebuild_cache()\n    set background = 1\n    for(var/key in all_keys) rebuild_entry(key)", "proc,spawn,sleep", "procs"),
        new("out-parameter", "out parameter", "Marks a procedure parameter as an output value that can be assigned by the called proc.", "proc/get_pair(out/first, out/second)\n    first = 1\n    second = 2", "proc/try_parse(text, out/value)\n    value = text2num(text)\n    return isnum(value)\n\nvar/result\nif(try_parse(\"42\", result)) world << result", "proc-arguments,var,return", "syntax"),
        new("raw-string", "Raw text strings", "Uses @-quoted text so the contained characters are not interpreted as normal string escapes or interpolation.", "var/text/path = @\"C:\\games\\data\"", "var/text/script = @\"Line one\n[not_interpolated]\"\nworld << script", "strings,interpolation,comments", "syntax"),
    };

    /// <summary>
    /// This is a lazy iterator: topics are built one at a time as the caller enumerates. Each
    /// enumeration creates new ReferenceTopic objects, so changes made to one pass's topics do not
    /// show up in the next pass.
    /// </summary>
    public static IEnumerable<ReferenceTopic> Create() {
        foreach (var entry in Entries) {
            // For example, the entry with Id "macro-file" becomes topic id "special-macro-file",
            // titled "__FILE__", with the one-line summary as Summary.
            var topic = new ReferenceTopic { Id="special-"+entry.Id, Title=entry.Title, Summary=entry.Summary };
            // A Related value such as "__LINE__,__PROC__,__TYPE__" is assigned whole and is not
            // split into separate names here.
            topic.Categories.Add(entry.Category); topic.SeeAlso = entry.Related;
            // Sections are added in reading order. The summary appears twice: as the topic's
            // Summary and as this first section's paragraph.
            topic.Sections.Add(new("What it is", new ParagraphContentLine(entry.Summary)));
            // The lookup passes entry.Id rather than topic.Id, because the switch arms are keyed
            // without the special- prefix.
            topic.Sections.Add(new("Usage and values", new ParagraphContentLine(DescribeUsage(entry.Id))));
            // Samples are wrapped as CodeContentLine rather than ParagraphContentLine, and each
            // string carries a whole multi-line snippet. For example, the src beginner sample is a
            // proc header followed by an indented world << src.name line.
            topic.Sections.Add(new("Beginner example", new CodeContentLine(entry.Beginner)));
            // Expert samples can contain a blank line; the out-parameter one uses it to separate
            // the proc definition from the code that calls it.
            topic.Sections.Add(new("Expert example", new CodeContentLine(entry.Expert)));
            // Each topic is handed to the caller as soon as it is built, before the next entry is
            // read.
            yield return topic;
        }
    }
}
