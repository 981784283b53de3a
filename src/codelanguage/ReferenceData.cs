/*
 * Builds and serves the IDE's Craft++ language reference. On the first GetAllTopics call, the
 * hand-written topics in _topics are combined with topics from the type, built-in, language,
 * keyword, preprocessor, special-syntax and index generators. The combined list is merged by id
 * and then by exact title, '..' is folded into parent-call, the built-in index is linked to every
 * built-in name() page, and each topic gets Beginner and Expert example sections. A Lazy caches
 * the result, and GetTopic, ResolveTopic and GetRelatedTopics all search that one cached list.
 * Building rewrites the titles of the authored topic objects in place, so those objects are shared
 * between the authored list and the built one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace codelanguage;

/// <summary>
/// Central data source for the IDE language reference: authored topics, topic navigation,
/// and a built-in proc summary.
/// </summary>
public static class ReferenceData
{
    /// <summary>
    /// Names reported by BuiltinProcs, captured once when the class is first used and kept in the
    /// order returned. BuildTopics uses this list in three ways: as the case-insensitive membership
    /// test that retitles authored built-in topics to name(), as the input to
    /// BuiltinReferenceTopics.Create, and, through the next field, as the formatted summary.
    /// Membership is a linear Enumerable.Contains scan with a comparer, so an id differing only in
    /// case from a registered name still counts as implemented.
    /// </summary>
    private static readonly List<string> _implementedBuiltins = BuiltinProcs.GetBuiltinNames().ToList();
    /// <summary>
    /// Joined once from the list above with a comma and a space, so names sleep and spawn give
    /// "sleep, spawn". GetBuiltinsFormatted hands back this cached string, and reading it never
    /// forces the topic list to be built.
    /// </summary>
    private static readonly string _builtinsFormatted = string.Join(", ", _implementedBuiltins);

    /// <summary>
    /// Holds the finished topic list. The Lazy defers BuildTopics until the first GetAllTopics
    /// call, and that deferral matters: this field is declared before _topics, and static
    /// initializers run in textual order, so calling BuildTopics directly here would read _topics
    /// while it is still null. The Func-only Lazy constructor uses ExecutionAndPublication mode, so
    /// concurrent first callers wait for a single build and every caller gets the same list
    /// instance.
    /// </summary>
    private static readonly Lazy<List<ReferenceTopic>> _allTopics = new(BuildTopics);

    /// <summary>
    /// Hand-written topics, which are never returned as they are. BuildTopics retitles these same
    /// objects in place and then adds them last to the combined list, so on any id or title
    /// collision a generated topic comes first and absorbs the authored one through MergeTopics.
    /// Some ids appear twice here, for example locate, world, sound, savefile and matrix. Each such
    /// pair is folded into one topic by the same merge, and the earlier entry keeps its title and
    /// summary unless a generated topic with that id comes first. Authored types topics whose title
    /// matches a generated type page are dropped before merging.
    /// </summary>
    private static readonly List<ReferenceTopic> _topics = new()
    {
        new ReferenceTopic
        {
            // Id is the lookup and merge key, compared case-insensitively by GetTopic and by the
            // id grouping in BuildTopics. SeeAlso is a comma-separated list of keys, trimmed per
            // entry, and each key is resolved by ResolveTopic through title, id, alias, name() or
            // the "name var" form. Categories decide which title rewrites BuildTopics applies and
            // which extra links GetRelatedTopics adds. The "all" category used here triggers none
            // of those rules.
            Id = "language-overview",
            Title = "Craft++ Language Overview",
            Summary = "Starting point for the Craft++ language reference.",
            Categories = { "all" },
            SeeAlso = "syntax, builtins-index, types-index, operators-index, controlflow-index",
            Sections =
            {
                new Section("Start here", new ContentLine[] { new ParagraphContentLine("Choose one language element from the contents list, or search for its name. Each language entry is documented on its own page.") }),
            },
        },
        new ReferenceTopic
        {
            Id = "builtins-index",
            Title = "Built-in Proc Index",
            Summary = "Navigation page for the individual built-in procedure articles.",
            Categories = { "builtins" },
            SeeAlso = "proc, types, preprocessor",
            Sections =
            {
                new Section("Browse the procedures", new ContentLine[] { new ParagraphContentLine("Every registered built-in proc has its own article with a format, explanation, Beginner example, Expert example, and links to related language topics. Search by proc name or choose an entry from the topic list.") }),
            },
        },
        new ReferenceTopic
        {
            Id = "var",
            Title = "var",
            Summary = "Declares a variable with optional type path.",
            Categories = { "variables", "procs" },
            SeeAlso = "local, global, tmp, static, const",
            Sections =
            {
                new Section("Syntax", new ContentLine[] { new ParagraphContentLine("Declares a variable. The optional type path documents the expected value and does not restrict runtime assignment.") }),
                new Section("Form", new ContentLine[] { new CodeContentLine("var/type/path name = expression", "Variable declaration") }),
                new Section("Examples", new ContentLine[] { new CodeContentLine("var/number = 1") }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("If no type path is given, the variable is untyped."),
                    new BulletContentLine("A namespaced variable declaration has its own reference topic."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "new",
            Title = "new",
            Summary = "Creates an instance of a type.",
            Categories = { "procs", "builtins" },
            SeeAlso = "proc, list",
            Sections =
            {
                new Section("Syntax", new ContentLine[] { new ParagraphContentLine("Creates a new instance and returns it. Arguments are passed to the type's New() proc.") }),
                new Section("Examples", new ContentLine[] { new CodeContentLine("var/obj/item/key = new/obj/item/key()") }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("The type path is slash-separated and case-insensitive in paths."),
                    new BulletContentLine("Missing parent types are auto-created."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "proc",
            Title = "proc",
            Summary = "Defines a procedure.",
            Categories = { "procs" },
            SeeAlso = "verb, ..()",
            Sections =
            {
                new Section("Syntax", new ContentLine[] { new ParagraphContentLine("Defines a procedure. Procedures may be global or attached to a type path.") }),
                new Section("Form", new ContentLine[] { new CodeContentLine("proc/name(arg1, arg2)\n    return arg1") }),
                new Section("Examples", new ContentLine[] { new CodeContentLine("proc/add(a, b)\n    return a + b") }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("Use ..() to call the parent implementation when overriding."),
                    new BulletContentLine("Return values are optional; the proc returns the last expression if no return is used."),
                    new BulletContentLine("Each verb property such as set category or set hidden has its own topic."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "verb",
            Title = "verb",
            Summary = "Defines a player-facing verb on a type.",
            Categories = { "verbs", "procs" },
            SeeAlso = "proc",
            Sections =
            {
                new Section("Syntax", new ContentLine[] { new ParagraphContentLine("Verbs are procedures exposed to the player. They can be attached to any type.") }),
                new Section("Examples", new ContentLine[]
                {
                    new CodeContentLine("mob/verb/Say(msg as text)\n    set category = \"Communication\"\n    world << \"[src.name]: [msg]\""),
                    new CodeContentLine("mob/verb/Emote(msg as text)\n    set category = \"Communication\"\n    world << \"[src.name] [msg]\""),
                }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("Use set category, set desc, and set hidden to control the verb panel."),
                    new BulletContentLine("The first argument can declare an expected type, e.g., as text or as /obj/item in the user's hand."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "list",
            Title = "list",
            Summary = "A 1-based DM-style list.",
            Categories = { "types" },
            SeeAlso = "len, +=, -=, sort, filter",
            Sections =
            {
                new Section("Syntax", new ContentLine[] { new ParagraphContentLine("Lists can be numeric-indexed or associative. They start at index 1.") }),
                new Section("Examples", new ContentLine[]
                {
                    new CodeContentLine("var/list/L = list(1, 2, 3)\nvar/list/assoc = list(\"key\" = \"value\")"),
                    new CodeContentLine("L += \"new item\"\nL -= 1\nL[1] = \"replaced\""),
                }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("Lists are reference types; copying a list variable copies the reference."),
                    new BulletContentLine("Use CopyText or a manual loop to duplicate list contents."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "world",
            Title = "world",
            Summary = "The global world object.",
            Categories = { "types", "builtins" },
            SeeAlso = "locate, view, <<",
            Sections =
            {
                new Section("Common Variables", new ContentLine[]
                {
                    new BulletContentLine("world.name — world name"),
                    new BulletContentLine("world.maxx / world.maxy / world.maxz — map bounds"),
                    new BulletContentLine("world.time — world tick counter"),
                    new BulletContentLine("world.tick_lag — delay between ticks"),
                    new BulletContentLine("world.fps — frames per second"),
                    new BulletContentLine("world.mob / world.area / world.turf / world.obj — default root types"),
                }),
                new Section("Output", new ContentLine[]
                {
                    new ParagraphContentLine("world << value writes to the world output stream."),
                    new CodeContentLine("world << \"Hello, world!\""),
                }),
                new Section("Saving", new ContentLine[] { new ParagraphContentLine("world.savefile returns the world's savefile.") }),
            },
        },
        new ReferenceTopic
        {
            Id = "locate",
            Title = "locate",
            Summary = "Locates an object by coordinates, type, or variable.",
            Categories = { "builtins" },
            SeeAlso = "view, world",
            Sections =
            {
                new Section("Syntax", new ContentLine[] { new ParagraphContentLine("Searches the world for an object matching the given criteria.") }),
                new Section("Examples", new ContentLine[]
                {
                    new CodeContentLine("var/atom/a = locate(/obj/item) in world\nvar/atom/b = locate(x, y, z) in world"),
                    new CodeContentLine("var/mob/m = locate(/mob/player) in oview(5, src)"),
                }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("in limits the search to a container or view."),
                    new BulletContentLine("Returns null if nothing matches."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "view",
            Title = "view",
            Summary = "Returns the current viewer or a list of atoms in view.",
            Categories = { "builtins" },
            SeeAlso = "locate, oview",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("var/list/seen = view(src, 7)\nvar/mob/target = locate(/mob) in view(src)") }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("view() without arguments returns the client's view distance."),
                    new BulletContentLine("view(atom, range) returns atoms within range."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "sleep",
            Title = "sleep",
            Summary = "Pauses the current proc for a number of ticks.",
            Categories = { "builtins" },
            SeeAlso = "spawn",
            Sections =
            {
                new Section("Syntax", new ContentLine[] { new ParagraphContentLine("Pauses execution for the given number of ticks. The world continues ticking.") }),
                new Section("Examples", new ContentLine[] { new CodeContentLine("world << \"Waiting...\"\nsleep(10)\nworld << \"Done.\"") }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("sleep(0) yields to other suspended procs."),
                    new BulletContentLine("The current proc can be woken by events such as alerts."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "spawn",
            Title = "spawn",
            Summary = "Runs a proc or block asynchronously after a delay.",
            Categories = { "builtins" },
            SeeAlso = "sleep",
            Sections =
            {
                new Section("Syntax", new ContentLine[] { new ParagraphContentLine("Spawns a new concurrent execution. The current proc continues immediately.") }),
                new Section("Examples", new ContentLine[]
                {
                    new CodeContentLine("spawn(10)\n    world << \"Delayed\""),
                    new CodeContentLine("spawn()\n    // runs on next tick"),
                }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("The delay is in ticks. Use 0 for next tick."),
                    new BulletContentLine("Spawned procs inherit the source's src and usr context."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "alert",
            Title = "alert",
            Summary = "Shows a modal alert dialog and returns the clicked button.",
            Categories = { "builtins" },
            SeeAlso = "prompt, input",
            Sections =
            {
                new Section("Syntax", new ContentLine[] { new ParagraphContentLine("Displays a message box with one or more buttons.") }),
                new Section("Examples", new ContentLine[]
                {
                    new CodeContentLine("var/choice = alert(\"Continue?\", \"Confirm\", \"Yes\", \"No\")"),
                    new CodeContentLine("if (alert(\"Attack?\") == \"Yes\")\n    Attack()"),
                }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("The first argument is the message. Optional title, then button labels."),
                    new BulletContentLine("Returns the button label the user clicked."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "prompt",
            Title = "prompt",
            Summary = "Shows a modal input dialog and returns the entered text.",
            Categories = { "builtins" },
            SeeAlso = "alert, input",
            Sections =
            {
                new Section("Syntax", new ContentLine[] { new ParagraphContentLine("Displays a text input dialog.") }),
                new Section("Examples", new ContentLine[]
                {
                    new CodeContentLine("var/name = prompt(\"Enter your name:\", \"Name\", \"Player\")"),
                    new CodeContentLine("if (name)\n    world << \"Hello, [name]\""),
                }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("The third argument is the default text."),
                    new BulletContentLine("Returns null if the user cancels."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "input",
            Title = "input",
            Summary = "Gets a single key or text input from the user.",
            Categories = { "builtins" },
            SeeAlso = "alert, prompt",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("var/key = input(\"Press a key:\", \"Input\") as null|anything\nworld << \"You pressed: [key]\"") }),
                new Section("Notes", new ContentLine[] { new BulletContentLine("Can accept text, numbers, files, colors, or key codes depending on the as clause.") }),
            },
        },
        new ReferenceTopic
        {
            Id = "stat",
            Title = "stat",
            Summary = "Adds or clears entries on a stat panel.",
            Categories = { "builtins" },
            SeeAlso = "statpanel, stat_tabs",
            Sections =
            {
                new Section("Examples", new ContentLine[]
                {
                    new CodeContentLine("stat(\"Health\", hp)\nstat(\"Name\", name)"),
                    new CodeContentLine("stat(null)  // clears all stats in the current panel"),
                }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("Use statpanel(\"panelname\") to switch panels."),
                    new BulletContentLine("Stats update automatically when the client repaints."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "icon",
            Title = "icon",
            Summary = "The icon file type (.cpi).",
            Categories = { "types" },
            SeeAlso = "image, flick, icon_state",
            Sections =
            {
                new Section("Built-in Vars", new ContentLine[]
                {
                    new BulletContentLine("icon.width — frame width"),
                    new BulletContentLine("icon.height — frame height"),
                    new BulletContentLine("icon.frames — frame count"),
                    new BulletContentLine("icon.dirs — direction count"),
                }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("Icons are loaded from .cpi files in the project directory."),
                    new BulletContentLine("Use the Icon Editor to edit states and directions."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "image",
            Title = "image",
            Summary = "An overlay image with appearance properties.",
            Categories = { "types" },
            SeeAlso = "icon, overlay, underlay",
            Sections =
            {
                new Section("Default Variables", new ContentLine[]
                {
                    new BulletContentLine("image.icon, image.icon_state"),
                    new BulletContentLine("image.layer, image.plane, image.alpha"),
                    new BulletContentLine("image.pixel_x, image.pixel_y"),
                    new BulletContentLine("image.dir, image.color"),
                }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("Images are created with new/image()."),
                    new BulletContentLine("Append to mob.overlays or mob.underlays to display."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "savefile",
            Title = "savefile",
            Summary = "Persistent JSON-based save data.",
            Categories = { "types" },
            SeeAlso = "ExportText, ImportText",
            Sections =
            {
                new Section("Examples", new ContentLine[]
                {
                    new CodeContentLine("var/savefile/S = new/savefile()\nS[\"key\"] << \"value\"\nS.ExportText(\"/\", file(\"save.txt\"))"),
                    new CodeContentLine("var/savefile/S = new/savefile()\nS.ImportText(\"/\", file(\"save.txt\"))\nvar/value = S[\"key\"]"),
                }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("Save data is stored as JSON."),
                    new BulletContentLine("Index access with [key] reads and writes."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "matrix",
            Title = "matrix",
            Summary = "A 3x3 transformation matrix.",
            Categories = { "types" },
            SeeAlso = "Turn, Scale, Translate, Multiply",
            Sections =
            {
                new Section("Default Variables", new ContentLine[] { new BulletContentLine("matrix.a through matrix.i — nine transform components") }),
                new Section("Notes", new ContentLine[] { new BulletContentLine("Identity matrix: 1,0,0, 0,1,0, 0,0,1") }),
            },
        },
        new ReferenceTopic
        {
            Id = "sound",
            Title = "sound",
            Summary = "A sound resource.",
            Categories = { "types" },
            SeeAlso = "SPlaySound, BroadcastSound",
            Sections =
            {
                new Section("Default Variables", new ContentLine[]
                {
                    new BulletContentLine("sound.file, sound.volume"),
                    new BulletContentLine("sound.channel, sound.priority"),
                    new BulletContentLine("sound.status, sound.frequency"),
                }),
                new Section("Notes", new ContentLine[] { new BulletContentLine("SoundService manages MediaPlayer playback.") }),
            },
        },
        new ReferenceTopic
        {
            Id = "if",
            Title = "if",
            Summary = "Conditional branching.",
            Categories = { "controlflow" },
            SeeAlso = "else, switch",
            Sections =
            {
                new Section("Syntax", new ContentLine[] { new ParagraphContentLine("Executes a block when the condition is true.") }),
                new Section("Examples", new ContentLine[]
                {
                    new CodeContentLine("if (x > 0)\n    world << \"positive\"\nelse\n    world << \"non-positive\""),
                    new CodeContentLine("if (x)\n    world << \"truthy\"\nelse if (x == 2)\n    world << \"two\"\nelse\n    world << \"other\""),
                }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("Indented DM-style branches without braces are supported."),
                    new BulletContentLine("else if and else are optional."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "while",
            Title = "while",
            Summary = "Repeats while a condition is true.",
            Categories = { "controlflow" },
            SeeAlso = "do, for, break",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("while (i > 0)\n    world << i\n    i--") }),
            },
        },
        new ReferenceTopic
        {
            Id = "do",
            Title = "do while",
            Summary = "Repeats a block at least once, then while a condition is true.",
            Categories = { "controlflow" },
            SeeAlso = "while, for, break",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("do\n    world << i\n    i--\nwhile (i > 0)") }),
            },
        },
        new ReferenceTopic
        {
            Id = "for",
            Title = "for",
            Summary = "C-style and list iteration loop.",
            Categories = { "controlflow" },
            SeeAlso = "while, foreach, break",
            Sections =
            {
                new Section("Examples", new ContentLine[]
                {
                    new CodeContentLine("for (var/x = 1; x <= 10; x++)\n    world << x"),
                    new CodeContentLine("for (var/item in items)\n    world << item"),
                }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("The list form iterates over any list-like value."),
                    new BulletContentLine("break and continue work inside both forms."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "switch",
            Title = "switch",
            Summary = "Branches based on a value.",
            Categories = { "controlflow" },
            SeeAlso = "if, case",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("switch (cmd)\n    if (\"north\", \"n\")\n        dir = NORTH\n    if (\"south\", \"s\")\n        dir = SOUTH\n    else\n        world << \"Unknown\"") }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("case labels are if expressions within the switch block."),
                    new BulletContentLine("The first matching branch executes; fallthrough is not automatic."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "break",
            Title = "break",
            Summary = "Exits the innermost loop.",
            Categories = { "controlflow" },
            SeeAlso = "continue, return",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("for (var/i = 0; i < 100; i++)\n    if (i == 10)\n        break") }),
            },
        },
        new ReferenceTopic
        {
            Id = "continue",
            Title = "continue",
            Summary = "Skips to the next loop iteration.",
            Categories = { "controlflow" },
            SeeAlso = "break, return",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("for (var/i = 0; i < 100; i++)\n    if (i % 2)\n        continue\n    world << i") }),
            },
        },
        new ReferenceTopic
        {
            Id = "return",
            Title = "return",
            Summary = "Returns from the current proc.",
            Categories = { "controlflow" },
            SeeAlso = "break, spawn",
            Sections =
            {
                new Section("Examples", new ContentLine[]
                {
                    new CodeContentLine("proc/add(a, b)\n    return a + b"),
                    new CodeContentLine("proc/Main()\n    if (done)\n        return\n    DoWork()"),
                }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("A bare return exits without a value."),
                    new BulletContentLine("If omitted, the last expression value is returned when possible."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "try",
            Title = "try / catch",
            Summary = "Catches runtime errors and thrown exceptions.",
            Categories = { "controlflow" },
            SeeAlso = "throw, crash",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("try\n    risky()\ncatch (var/e)\n    world << \"Error: [e]\"") }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("catch without an argument catches any runtime error."),
                    new BulletContentLine("crash() raises an uncatchable runtime error."),
                    new BulletContentLine("throw(value) raises a catchable exception."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "throw",
            Title = "throw",
            Summary = "Throws a catchable exception.",
            Categories = { "controlflow" },
            SeeAlso = "try, catch, crash",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("if (invalid)\n    throw(\"bad input\")") }),
                new Section("Notes", new ContentLine[] { new BulletContentLine("The argument is converted to a CraftValue and passed to catch.") }),
            },
        },
        new ReferenceTopic
        {
            Id = "..",
            Title = "..()",
            Summary = "Calls the parent proc implementation.",
            Categories = { "procs" },
            SeeAlso = "proc, verb",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("mob/Login()\n    ..()\n    world << \"Welcome back\"") }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("..() forwards the current arguments by default."),
                    new BulletContentLine("You can pass explicit arguments: ..(arg1, arg2)."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "locate",
            Title = "locate",
            Summary = "Finds an object by type or coordinates.",
            Categories = { "builtins" },
            SeeAlso = "view, oview, range",
            Sections =
            {
                new Section("Syntax", new ContentLine[] { new ParagraphContentLine("Returns the first object matching the type, or the atom at the given coordinates.") }),
                new Section("Examples", new ContentLine[]
                {
                    new CodeContentLine("var/obj/o = locate(/obj/item) in world\nvar/turf/t = locate(5, 5, 1) in world"),
                    new CodeContentLine("var/mob/m = locate(/mob) in view(src, 7)"),
                }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("Combine with in to limit scope."),
                    new BulletContentLine("Returns null when nothing matches."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "text",
            Title = "text",
            Summary = "Formats a message with embedded expressions.",
            Categories = { "builtins" },
            SeeAlso = "num2text, text2num, time2text",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("text(\"Hello, [name]!\")\ntext(\"Score: [score]\")") }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("[expr] interpolation is supported in string literals."),
                    new BulletContentLine("text() is optional when using \"[expr]\" directly."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "rand",
            Title = "rand",
            Summary = "Returns a random number.",
            Categories = { "builtins" },
            SeeAlso = "pick",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("var/n = rand(1, 100)\nvar/f = rand()  // 0.0 to 1.0") }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("rand(max) returns 1 to max inclusive."),
                    new BulletContentLine("rand(min, max) returns min to max inclusive."),
                    new BulletContentLine("rand() with no arguments returns a fractional value 0-1."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "pick",
            Title = "pick",
            Summary = "Returns a random element from a list or arguments.",
            Categories = { "builtins" },
            SeeAlso = "rand, shuffle",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("var/color = pick(\"red\", \"green\", \"blue\")\nvar/item = pick(items)") }),
            },
        },
        new ReferenceTopic
        {
            Title = "is...()",
            Summary = "Type-checking built-in procs.",
            Categories = { "builtins" },
            Id = "istype",
            SeeAlso = "as, to",
            Sections =
            {
                new Section("Implemented Checks", new ContentLine[]
                {
                    new BulletContentLine("istype(A, /type) — generic hierarchy check"),
                    new BulletContentLine("ismob(A), isobj(A), isturf(A), isarea(A)"),
                    new BulletContentLine("issaved(A) — has /var/saved"),
                    new BulletContentLine("isloc(A), isfile(A), isicon(A), isclient(A)"),
                }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("The second argument defaults to /mob for the single-arg forms."),
                    new BulletContentLine("as casts return null on mismatch; to checks return a boolean."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "rgb",
            Title = "rgb / rgba",
            Summary = "Creates a color from components.",
            Categories = { "builtins" },
            SeeAlso = "color",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("var/c = rgb(255, 0, 0)\nvar/c2 = rgb(255, 0, 0, 128)") }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("rgb takes 3 or 4 arguments: red, green, blue, optional alpha."),
                    new BulletContentLine("Values are clamped to 0-255."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "turn",
            Title = "turn",
            Summary = "Rotates a direction or matrix.",
            Categories = { "builtins" },
            SeeAlso = "matrix",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("dir = turn(dir, 45)\ndir = turn(dir, 90)") }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("Angles are in degrees."),
                    new BulletContentLine("Supports SOUTH, NORTH, EAST, WEST, SOUTHEAST, etc."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "flick",
            Title = "flick",
            Summary = "Shows an icon state briefly.",
            Categories = { "builtins" },
            SeeAlso = "icon, icon_state",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("flick(src, \"attack\")") }),
                new Section("Notes", new ContentLine[] { new BulletContentLine("After the delay, the previous icon_state is restored.") }),
            },
        },
        new ReferenceTopic
        {
            Id = "browse",
            Title = "browse",
            Summary = "Shows an HTML browse window for a client.",
            Categories = { "builtins" },
            SeeAlso = "show_browser, hide_browser",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("browse(src, \"<html><body>Hello</body></html>\", \"window=info\")") }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("The second argument can be a window name."),
                    new BulletContentLine("Cleared by browse(src, null) or browse_rsc."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "url_encode",
            Title = "url_encode / url_decode",
            Summary = "Encodes or decodes URL-unsafe characters.",
            Categories = { "builtins" },
            SeeAlso = "html_encode, html_decode",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("var/encoded = url_encode(\"a b&c=d\")\nvar/decoded = url_decode(encoded)") }),
            },
        },
        new ReferenceTopic
        {
            Id = "html_encode",
            Title = "html_encode / html_decode",
            Summary = "Escapes or unescapes HTML entities.",
            Categories = { "builtins" },
            SeeAlso = "url_encode, url_decode",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("html_encode(\"<b>bold</b>\")  // &lt;b&gt;bold&lt;/b&gt;") }),
            },
        },
        new ReferenceTopic
        {
            Id = "sound",
            Title = "sound",
            Summary = "Plays a sound resource.",
            Categories = { "builtins" },
            SeeAlso = "sound type, BroadcastSound",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("sound.play('boom.wav')\nsound.stop()") }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("SoundService wraps MediaPlayer playback."),
                    new BulletContentLine("Paths are resolved relative to the project directory."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "overlay",
            Title = "overlay / underlay",
            Summary = "Attaches an image overlay to an atom.",
            Categories = { "builtins" },
            SeeAlso = "image, flick",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("var/image/i = new/image()\ni.icon = 'blood.cpi'\ni.icon_state = \"splat\"\nsrc.overlays += i") }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("underlays render below the base icon; overlays render above."),
                    new BulletContentLine("Multiple overlays are supported."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "mob",
            Title = "/mob",
            Summary = "Mobile object type.",
            Categories = { "types" },
            SeeAlso = "obj, turf, area",
            Sections =
            {
                new Section("Default Variables", new ContentLine[]
                {
                    new BulletContentLine("mob.name — display name"),
                    new BulletContentLine("mob.icon, mob.icon_state — appearance"),
                    new BulletContentLine("mob.x, mob.y, mob.z — map position"),
                    new BulletContentLine("mob.density — collision"),
                    new BulletContentLine("mob.dir — facing direction"),
                    new BulletContentLine("mob.overlays, mob.underlays — image lists"),
                }),
                new Section("Procs", new ContentLine[]
                {
                    new BulletContentLine("Login() — called when a mob enters the world"),
                    new BulletContentLine("Logout() — called when a mob leaves"),
                    new BulletContentLine("Life() — called every tick"),
                    new BulletContentLine("Click() — called on mouse click"),
                    new BulletContentLine("Bump(atom/A) — called on collision"),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "obj",
            Title = "/obj",
            Summary = "Object type for items and world objects.",
            Categories = { "types" },
            SeeAlso = "mob, turf, image",
            Sections =
            {
                new Section("Default Variables", new ContentLine[]
                {
                    new BulletContentLine("obj.name, obj.icon, obj.icon_state"),
                    new BulletContentLine("obj.x, obj.y, obj.z"),
                    new BulletContentLine("obj.density, obj.dir"),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "turf",
            Title = "/turf",
            Summary = "Map tile type.",
            Categories = { "types" },
            SeeAlso = "obj, area, map.cpm",
            Sections =
            {
                new Section("Default Variables", new ContentLine[]
                {
                    new BulletContentLine("turf.name, turf.icon, turf.icon_state"),
                    new BulletContentLine("turf.x, turf.y, turf.z"),
                    new BulletContentLine("turf.density"),
                }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("Turfs are edited in the Map Editor and saved to .cpm files."),
                    new BulletContentLine("Use turf/floor, turf/wall, etc. to define subtypes."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "area",
            Title = "/area",
            Summary = "Non-solid area type.",
            Categories = { "types" },
            SeeAlso = "turf, obj",
            Sections =
            {
                new Section("Default Variables", new ContentLine[] { new BulletContentLine("area.name, area.icon, area.icon_state") }),
            },
        },
        new ReferenceTopic
        {
            Id = "client",
            Title = "/client",
            Summary = "Player connection type.",
            Categories = { "types" },
            SeeAlso = "mob, statpanel, browse",
            Sections =
            {
                new Section("Default Variables", new ContentLine[]
                {
                    new BulletContentLine("client.mob — the connected mob"),
                    new BulletContentLine("client.ckey — lowercase key"),
                    new BulletContentLine("client.view — view radius"),
                    new BulletContentLine("client.statpanel — active stat panel"),
                    new BulletContentLine("client.verbs — visible verb list"),
                    new BulletContentLine("client.show_verb_panel"),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "world",
            Title = "/world",
            Summary = "The world singleton type.",
            Categories = { "types" },
            SeeAlso = "locate, view, sleep, spawn",
            Sections =
            {
                new Section("Default Variables", new ContentLine[]
                {
                    new BulletContentLine("world.name, world.time, world.tick_lag, world.fps"),
                    new BulletContentLine("world.maxx, world.maxy, world.maxz"),
                    new BulletContentLine("world.mob, world.obj, world.turf, world.area"),
                    new BulletContentLine("world.client, world.list, world.matrix, world.color, world.savefile, world.icon, world.sound, world.image, world.screen"),
                }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("world << value outputs text."),
                    new BulletContentLine("world.savefile returns the world savefile."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "preprocessor",
            Title = "Preprocessor",
            Summary = "Compile-time directives.",
            Categories = { "builtins" },
            SeeAlso = "#include, #define, #undef, #ifdef",
            Sections =
            {
                new Section("Directives", new ContentLine[]
                {
                    new BulletContentLine("#include \"file.dm\" — includes a source file"),
                    new BulletContentLine("#define NAME value — defines a macro"),
                    new BulletContentLine("#undef NAME — undefines a macro"),
                    new BulletContentLine("#ifdef NAME / #ifndef NAME — conditional compilation"),
                }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("Includes are relative to the current file's directory."),
                    new BulletContentLine("Macros expand inside [bracket] interpolation."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "#include",
            Title = "#include",
            Summary = "Includes a source file at compile time.",
            Categories = { "preprocessor" },
            SeeAlso = "#define, #ifdef",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("#include \"code.dm\"\n#include <world.dm>") }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("Quoted includes are relative to the current file."),
                    new BulletContentLine("Angle-bracket includes use the project include path."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "#define",
            Title = "#define",
            Summary = "Defines a preprocessor macro.",
            Categories = { "preprocessor" },
            SeeAlso = "#undef, #ifdef",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("#define MAX_PLAYERS 16\n#define GREETING \"Hello, [name]!\"") }),
                new Section("Notes", new ContentLine[] { new BulletContentLine("Macros expand in [bracket] interpolation.") }),
            },
        },
        new ReferenceTopic
        {
            Id = "#ifdef",
            Title = "#ifdef / #ifndef",
            Summary = "Conditional compilation blocks.",
            Categories = { "preprocessor" },
            SeeAlso = "#define, #undef, #else, #endif",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("#ifdef DEBUG\n    world << \"Debug mode\"\n#endif") }),
            },
        },
        new ReferenceTopic
        {
            Id = "icon_state",
            Title = "icon_state",
            Summary = "Selects a state from an icon file.",
            Categories = { "builtins" },
            SeeAlso = "icon, flick, image",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("obj/coin\n    icon = \"obj.cpi\"\n    icon_state = \"gold_coin\"") }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("icon_state matches the state name in the .cpi Description chunk."),
                    new BulletContentLine("Use the Icon Editor to add or rename states."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "dir",
            Title = "dir",
            Summary = "Atom facing direction.",
            Categories = { "builtins" },
            SeeAlso = "turn, SOUTH, NORTH, EAST, WEST",
            Sections =
            {
                new Section("Directions", new ContentLine[]
                {
                    new BulletContentLine("SOUTH = 1, NORTH = 2, EAST = 4, WEST = 8"),
                    new BulletContentLine("SOUTHEAST = 5, SOUTHWEST = 9, NORTHEAST = 6, NORTHWEST = 10"),
                }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("dir affects which icon frame is displayed."),
                    new BulletContentLine("turn() rotates by angle; turn(src, 90) turns east to north."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "pixel_x",
            Title = "pixel_x / pixel_y",
            Summary = "Pixel offset for fine positioning.",
            Categories = { "builtins" },
            SeeAlso = "icon_state, image",
            Sections =
            {
                new Section("Range", new ContentLine[]
                {
                    new BulletContentLine("pixel_x: -16 to 16"),
                    new BulletContentLine("pixel_y: -16 to 16"),
                }),
                new Section("Examples", new ContentLine[] { new CodeContentLine("obj/bullet\n    pixel_x = rand(-4, 4)\n    pixel_y = rand(-4, 4)") }),
            },
        },
        new ReferenceTopic
        {
            Id = "density",
            Title = "density",
            Summary = "Collision flag.",
            Categories = { "builtins" },
            SeeAlso = "Bump, Click, Enter, Exit",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("turf/wall\n    density = 1\nturf/floor\n    density = 0") }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("Dense atoms block movement."),
                    new BulletContentLine("Bump() is called when a dense movable hits a dense atom."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "Click",
            Title = "Click",
            Summary = "Called when an atom is clicked.",
            Categories = { "verbs" },
            SeeAlso = "Bump, Enter, Exit",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("obj/button\n    Click()\n        world << \"Button clicked\"") }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("Click() is a proc on the clicked atom."),
                    new BulletContentLine("src is the atom; usr is the clicking mob."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "Bump",
            Title = "Bump",
            Summary = "Called when a movable bumps into a dense atom.",
            Categories = { "verbs" },
            SeeAlso = "Click, Enter, Exit",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("obj/wall\n    density = 1\n    Bump(atom/A)\n        world << \"Bumped [A]\"") }),
                new Section("Notes", new ContentLine[] { new BulletContentLine("Only triggered when both objects are density.") }),
            },
        },
        new ReferenceTopic
        {
            Id = "Enter",
            Title = "Enter / Exit",
            Summary = "Called when a movable enters or exits an atom's footprint.",
            Categories = { "verbs" },
            SeeAlso = "Click, Bump",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("turf/lava\n    Enter(atom/movable/A)\n        if (ismob(A))\n            A.hp -= 1\n        return ..()") }),
            },
        },
        new ReferenceTopic
        {
            Id = "statpanel",
            Title = "statpanel",
            Summary = "Selects the active stat panel.",
            Categories = { "builtins" },
            SeeAlso = "stat, stat_tabs",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("statpanel(\"mob\")\nstat(\"Name\", name)\nstat(\"HP\", hp)") }),
                new Section("Notes", new ContentLine[] { new BulletContentLine("Stat panels appear in the Dream Seeker sidebar.") }),
            },
        },
        new ReferenceTopic
        {
            Id = "savefile",
            Title = "savefile",
            Summary = "Persistent key-value save data.",
            Categories = { "types" },
            SeeAlso = "ExportText, ImportText",
            Sections =
            {
                new Section("Examples", new ContentLine[] { new CodeContentLine("var/savefile/S = new/savefile()\nS[\"player\"] << name\nS[\"score\"] << score\nS.ExportText(\"/\", file(\"save.txt\"))") }),
                new Section("Notes", new ContentLine[]
                {
                    new BulletContentLine("ExportText gives the savefile as key = value lines, written to a file when one is given."),
                    new BulletContentLine("Use ImportText() to load."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "matrix",
            Title = "matrix",
            Summary = "3x3 transformation matrix for 2D transforms.",
            Categories = { "types" },
            SeeAlso = "Turn, Scale, Translate",
            Sections =
            {
                new Section("Default Variables", new ContentLine[] { new BulletContentLine("matrix.a, matrix.b, matrix.c\nmatrix.d, matrix.e, matrix.f\nmatrix.g, matrix.h, matrix.i") }),
                new Section("Examples", new ContentLine[] { new CodeContentLine("var/matrix/M = new/matrix()\nM.Turn(45)\nM.Scale(2, 2)") }),
            },
        },
        new ReferenceTopic
        {
            Id = "color",
            Title = "color",
            Summary = "RGBA color value.",
            Categories = { "types" },
            SeeAlso = "rgb, rgba",
            Sections =
            {
                new Section("Default Variables", new ContentLine[] { new BulletContentLine("color.r, color.g, color.b, color.a — 0 to 255") }),
                new Section("Examples", new ContentLine[] { new CodeContentLine("var/color/c = new/color(255, 0, 0, 255)  // red") }),
            },
        },
        new ReferenceTopic
        {
            Id = "list-comprehension",
            Title = "List transformations",
            Summary = "Choose a single-purpose list operation. Each operation has its own article.",
            Categories = { "lists" },
            SeeAlso = "list,sort(),filter(),map(),reduce()",
            Sections =
            {
                new Section("Choose an operation", new ContentLine[] { new ParagraphContentLine("Use sort() to order entries, filter() to select entries, map() to transform entries, or reduce() to combine entries into one value. Each linked page documents only that operation.") }),
                new Section("Beginner example", new ContentLine[] { new CodeContentLine("var/list/numbers = list(3, 1, 2)\nsort(numbers)\nworld << numbers[1]") }),
                new Section("Expert example", new ContentLine[] { new CodeContentLine("var/list/positive = filter(values, /proc/is_positive)\nvar/list/labels = map(positive, /proc/format_value)\nvar/total = reduce(positive, /proc/add_values, 0)") }),
            },
        },
        new ReferenceTopic
        {
            Id = "syntax",
            Title = "Craft++ Syntax",
            Summary = "Quick reference for language syntax.",
            Categories = { "all" },
            SeeAlso = "var,proc,if,for,switch,try,operators-index,type-paths,strings,comments",
            Sections =
            {
                new Section("Structure", new ContentLine[]
                {
                    new BulletContentLine("Blocks can use braces or DM-style indentation."),
                    new BulletContentLine("Statements end with newline or semicolon."),
                    new BulletContentLine("Comments: // single line"),
                    new BulletContentLine("Strings use double quotes; [expr] interpolates."),
                }),
                new Section("Type Paths", new ContentLine[]
                {
                    new BulletContentLine("Type paths are slash-separated: /mob/player"),
                    new BulletContentLine("Declare with a type path: var/mob/player/p = new/mob/player()"),
                    new BulletContentLine("Inherit with colons: turf/wall : turf"),
                }),
                new Section("Indentation", new ContentLine[]
                {
                    new BulletContentLine("Indentation is parsed into block structure when braces are omitted."),
                    new BulletContentLine("Mixed brace + indentation style is supported."),
                }),
            },
        },
        new ReferenceTopic
        {
            Id = "byond-516-modern-apis",
            Title = "BYOND 516 Modern APIs",
            Summary = "Compatibility notes for the current BYOND 516 language and runtime additions supported by Craft++.",
            Categories = { "builtins", "types", "operators", "preprocessor" },
            SeeAlso = "vector, pixloc, alist, matrix, preprocessor",
            Sections =
            {
                new Section("Language additions", new ContentLine[]
                {
                    new BulletContentLine("vector() and pixloc() provide numeric movement/location primitives."),
                    new BulletContentLine("/vector values expose x, y, z, len, and size fields with Dot, Cross, Normalize, Interpolate, and Turn methods."),
                    new BulletContentLine("vector(existing_vector) constructs a vector from an existing vector; a /vector.Copy() proc is not listed in the BYOND 516 reference."),
                    new BulletContentLine("pixloc(existing_pixloc) constructs a pixloc copy; confirm whether Craft++'s separate Copy() method is available before relying on it."),
                    new BulletContentLine("/client.Login() and /client.Logout() expose typed connection lifecycle hooks and update the headless connected state."),
                    new BulletContentLine("Client movement methods Move, Center, and the eight directional helpers are registered and return headless movement success."),
                    new BulletContentLine("Client command, topic, stat, mouse, sound, API, upload, passport, and rendering procedure names are registered for overrides and dynamic dispatch."),
                    new BulletContentLine("Atom lifecycle, mouse, collision, entry/exit, click, stat, and movable movement hooks are registered through the /atom hierarchy."),
                    new BulletContentLine("The documented /list type is registered with len and Add/Copy/Cut/Find/Insert/Join/Remove/RemoveAll/Splice/Swap procedures for IDE type resolution."),
                    new BulletContentLine("The /matrix type includes the documented New constructor hook alongside its transformation procedures."),
                    new BulletContentLine("The /regex type includes the documented New constructor hook alongside its matching procedures."),
                    new BulletContentLine("Client identity/runtime fields include byond_build, connection, fps, bounds, and authenticate for current 516 compatibility."),
                    new BulletContentLine("World lifecycle, administration, credits, medal, configuration, topic, and import/export procedure names are registered for dynamic dispatch and overrides."),
                    new BulletContentLine("Base /datum New, Del, Read, Write, and Topic hooks are registered and inherited by typed datums."),
                    new BulletContentLine("Datum reflection exposes live type, parent_type, tag, vars, and procs values for runtime introspection."),
                    new BulletContentLine("/generator values expose generator_type, a, b, and distribution and support Rand()."),
                    new BulletContentLine("/regex values expose pattern, flags, match metadata, and Match, Find, Replace, and Split methods."),
                    new BulletContentLine("/matrix exposes Turn, Scale, Translate, Multiply, Add, Subtract, Invert, and Interpolate methods."),
                    new BulletContentLine("/sound exposes Play and Stop methods alongside linked and 3D sound fields."),
                    new BulletContentLine("/savefile exposes ExportText, ImportText, Lock, Unlock, Flush, Read, and Write methods."),
                    new BulletContentLine("Specialized datum methods are available through both dotted calls and dynamic call()/event dispatch."),
                    new BulletContentLine("List methods, including Length, Add, Remove, Find, Sort, and related helpers, are also available through dynamic dispatch."),
                    new BulletContentLine("Core typed datums /image, /screen, /matrix, /color, /icon, and /savefile expose their registered fields to completion and the parity audit."),
                    new BulletContentLine("The API inventory reports registered global handlers, modern type fields, and typed procedures separately; registration does not prove behavior parity."),
                    new BulletContentLine("ByondHeadlessSmoke.VerifyAsync provides a WPF-free audit and dynamic-dispatch smoke check for CI and headless environments."),
                    new BulletContentLine("Launching the headless net8.0 target with --parity-smoke runs the compatibility smoke check without WPF or the IDE window."),
                    new BulletContentLine("The command prints registration counts for each API layer before reporting PASS; it does not calculate an overall parity percentage."),
                    new BulletContentLine("The smoke check also exercises database connection, query creation, execution, columns, row iteration, and column retrieval through a host adapter."),
                    new BulletContentLine("The smoke check additionally validates compatibility pragmas, screen_loc pixel layout, and particle attach/detach lifecycle."),
                    new BulletContentLine("The smoke check validates the 516.1688 world metadata, live world.area object, and /callee introspection fields."),
                    new BulletContentLine("The /callee smoke check compiles and invokes a real object procedure that reads callee.name."),
                    new BulletContentLine("Nested procedure invocation is smoke-tested through caller.name as well."),
                    new BulletContentLine("nameof() is smoke-tested against callee and world values, including their runtime names."),
                    new BulletContentLine("Headless sound Play and Stop preserve /sound status semantics even when no audio backend is present."),
                    new BulletContentLine("/sound exposes extended 516 fields including offset, len, pan, params, pitch, environment, and echo."),
                    new BulletContentLine("The smoke check exercises the /filter typed datum and /particles field mutation for modern appearance APIs."),
                    new BulletContentLine("filter(type, name?) constructs a /filter appearance datum; filter(list, ...) remains the list operation."),
                    new BulletContentLine("Assigning a named /filter to atom.filters stores it in a keyed filter list for name lookup."),
                    new BulletContentLine("Named filter syntax such as filter(type=\"blur\", name=\"foo\", size=1) is parsed and evaluated into a /filter datum."),
                    new BulletContentLine("The smoke check exercises global vector() and generator() construction with Dot() and Rand() dispatch."),
                    new BulletContentLine("vector() accepts numeric components and string forms separated by commas or x/X."),
                    new BulletContentLine("The smoke check validates regex Replace/Split and matrix Scale/Invert behavior in addition to their registered APIs."),
                    new BulletContentLine("lerp() interpolates numbers, vectors, pixlocs, and matrices using their typed fields; all three object forms are smoke-tested."),
                    new BulletContentLine("The /pixloc typed datum exposes tile coordinates, step offsets, and loc for 516 movement/location APIs."),
                    new BulletContentLine("Deleting the built-in world.area now creates a replacement /area instance, matching BYOND 516.1688."),
                    new BulletContentLine("world.contents, world.log, and world.view are exposed as typed world members and included in the parity audit."),
                    new BulletContentLine("The client audit covers identity, camera, view, images, screen, DPI, and BYOND version fields."),
                    new BulletContentLine("Modern atom.pixloc includes bound_x and bound_y offsets, matching bound_pixloc(atom, SOUTHWEST)."),
                    new BulletContentLine("Runtime-created /file, /proc, and /missile values are registered for semantic analysis, completion, and parity auditing."),
                    new BulletContentLine("newlist(N) creates N null slots; newlist(value1, value2, ...) preserves item-construction behavior."),
                    new BulletContentLine("Negative numeric newlist sizes safely produce an empty list, matching current BYOND behavior."),
                    new BulletContentLine("Sized list forms with multiple numeric dimensions create nested null-filled lists, matching new/list(width, height, ...)."),
                    new BulletContentLine("typesof(type1, type2, ...) returns the deduplicated descendants of every supplied base type."),
                    new BulletContentLine("Procedure calls accept named arguments such as Proc(second=2, first=1); named values bind by parameter name while positional values retain their order."),
                    new BulletContentLine("arguments() with no explicit values exposes the active procedure's passed argument list; arguments(a, b) constructs an explicit list."),
                    new BulletContentLine("list(key=value, ...) creates an associative list; positional and named entries may be mixed."),
                    new BulletContentLine("List.Copy(Start=..., End=...) and List.Cut(Start=..., End=...) accept BYOND-style named bounds."),
                    new BulletContentLine("List.Add(list) appends the list's items, preserves source associations, and returns null rather than inserting a nested list, matching BYOND."),
                    new BulletContentLine("List.Cut(Start, End) removes the selected range from the source list and returns null."),
                    new BulletContentLine("List.Insert(Index, ...) flattens list arguments and returns the index following the inserted items."),
                    new BulletContentLine("List.Remove(...) flattens list arguments, removes one matching item per argument from the end, and returns a boolean success value."),
                    new BulletContentLine("List.RemoveAll(...) flattens list arguments, removes every matching occurrence, and returns the number removed."),
                    new BulletContentLine("List.Find(Elem, Start, End) searches only the half-open requested index range."),
                    new BulletContentLine("List.Splice(Start, End, ...) mutates the source, flattens inserted list arguments, and performs cut-and-insert replacement."),
                    new BulletContentLine("List.Join(Glue, Start, End) joins only the requested half-open list range."),
                    new BulletContentLine("List.Swap(Index1, Index2) exchanges items in place and returns null."),
                    new BulletContentLine("Typed matrix and vector methods normalize documented named parameters such as Scale(x=2, y=3) and Interpolate(vector=v, amount=0.5)."),
                    new BulletContentLine("The in operator is parsed as an expression and tests membership in positional or associative lists."),
                    new BulletContentLine("alist() is marked associative-only: key lookup works, while numeric random access returns null."),
                    new BulletContentLine("values_dot() matches associative keys; values_cut_over/under preserve qualifying key/value pairs."),
                    new BulletContentLine("values_cut_over/under also preserve the filtered associative keys for list iteration."),
                    new BulletContentLine("alist() creates an associative-only list; values_sum(), values_product(), values_dot(), values_cut_over(), and values_cut_under() operate on associated values."),
                    new BulletContentLine("astype() performs a typed conditional cast, and <=> is the three-way comparison operator."),
                    new BulletContentLine("load_ext() can preload an external procedure for call_ext()."),
                    new BulletContentLine("#pragma syntax C enables C-style for/switch behavior; #pragma compatibility selects a BYOND compatibility target."),
                }),
                new Section("Runtime/display additions", new ContentLine[]
                {
                    new BulletContentLine("Appearance anchor vars icon_w and icon_z are supported in the type system."),
                    new BulletContentLine("/filter and /particles typed datums expose the documented appearance and particle fields for headless and graphical runtimes."),
                    new BulletContentLine("/appearance provides a reusable render description with icon, transform, overlay, underlay, filter, and anchor fields."),
                    new BulletContentLine("Reading atom.appearance materializes an /appearance snapshot from the atom's current visual fields."),
                    new BulletContentLine("Assigning atom.particles attaches a particle set; assigning null detaches it and clears the active attachment."),
                    new BulletContentLine("516.1680+ browser controls expose browser-options, inner-background-color, mouse-pos variants, and the byond-ready event."),
                    new BulletContentLine("Predefined compatibility macros DM_VERSION=516, BYOND_VERSION=516, and BYOND_BUILD=1688 are available to conditional compilation."),
                    new BulletContentLine("#pragma compatibility N updates DM_VERSION/BYOND_VERSION for version guards; #pragma push and #pragma pop restore the compatibility state."),
                    new BulletContentLine("#pragma math fast|accurate and #pragma syntax C|DM expose the selected DM_MATH and DM_SYNTAX modes to conditional compilation."),
                    new BulletContentLine("#pragma warn NAME records a warning; #pragma ignore NAME and #pragma error NAME record the selected warning policy."),
                    new BulletContentLine("#pragma multiple permits a previously included source file to be included again."),
                    new BulletContentLine("world.byond_version and world.byond_build identify the active compatibility baseline as 516.1688."),
                    new BulletContentLine("world.area is initialized as a live /area instance so map ownership and area replacement remain object-backed."),
                    new BulletContentLine("screen_loc parsing accepts numeric coordinates, CENTER/MIDDLE and directional anchors, SCREEN_* anchors, map prefixes, percentage-style offsets, and pixel offsets."),
                    new BulletContentLine("ScreenLocLayout.Resolve converts parsed locations into viewport pixel coordinates for HUD/map renderers."),
                    new BulletContentLine("client.screen is a collection of screen objects; ScreenLocLayout.TryResolve provides the renderer-facing coordinate conversion."),
                    new BulletContentLine("Named animation/filter features and ANIMATION_END_LOOP are represented by the runtime compatibility surface."),
                    new BulletContentLine("SCREEN_* screen location keywords, MIDDLE positioning, browser mouse coordinates, and DPI are documented compatibility targets."),
                    new BulletContentLine("sound.atom and sound.transform support moving/3D-linked sounds where the active client runtime provides them."),
                }),
                new Section("Database API surface", new ContentLine[]
                {
                    new BulletContentLine("/database and /database/query types are available for host database adapters."),
                    new BulletContentLine("Query methods include Add, Clear, Close, Columns, Error, ErrorMsg, Execute, GetColumn, GetRowData, New, NextRow, Reset, and RowsAffected."),
                    new BulletContentLine("Proc introspection exposes /callee values through callee and caller in invoked procedures."),
                }),
                new Section("Compatibility", new ContentLine[] { new ParagraphContentLine("Craft++ tracks official BYOND 516 behavior in measured phases. A recognized API is not treated as behaviorally complete until its conformance tests pass.") }),
            },
        },
    };

    /// <summary>
    /// Returns the string cached at type initialization. It does not touch _allTopics, so it is
    /// cheap and never triggers BuildTopics.
    /// </summary>
    public static string GetBuiltinsFormatted() => _builtinsFormatted;

    /// <summary>
    /// The first call runs BuildTopics through the Lazy, and later calls return the same List
    /// instance. Every caller shares that instance, so adding, removing or editing topics in it
    /// changes what every later lookup in this class sees.
    /// </summary>
    public static List<ReferenceTopic> GetAllTopics() => _allTopics.Value;

    /// <summary>
    /// Finds a topic by id or alias only and returns the first match in built order, or null when
    /// nothing matches. Unlike ResolveTopic it never compares titles, so a title such as "is...()"
    /// finds nothing unless that text is also an id or alias. Ids compare ignoring case, while
    /// alias matching follows whatever comparer the Aliases set carries.
    /// </summary>
    public static ReferenceTopic? GetTopic(string id)
    {
        // Aliases hold the ids of topics folded in by MergeTopics and by the ..() consolidation.
        // An id that was merged away therefore still resolves here to the surviving topic; for
        // example, '..' finds parent-call once both exist and have been combined.
        return GetAllTopics().FirstOrDefault(t => t.Id.Equals(id, StringComparison.OrdinalIgnoreCase) || t.Aliases.Contains(id));
    }

    /// <summary>
    /// Titles of the authored topics only, as a case-insensitive set, so duplicated entries with
    /// the same title collapse to one. Once GetAllTopics has run, these titles include BuildTopics'
    /// in-place rewrites: "/mob" reads "mob", and an implemented built-in such as sleep reads
    /// "sleep()". Before that first call they are the titles exactly as written above.
    /// </summary>
    internal static HashSet<string> GetAuthoredTitles() =>
        _topics.Select(t => t.Title).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a topic's link list in three stages: its own SeeAlso keys first, then category and
    /// id-prefix extras, then a fixed fallback when nothing was found. Order is preserved, so
    /// declared links always come before the extras. For example, a builtins topic whose SeeAlso is
    /// "spawn" yields spawn's topic first, then proc, list and world. Each of those is added only
    /// when a topic with that id exists, is not the topic itself and is not already listed.
    /// </summary>
    public static List<ReferenceTopic> GetRelatedTopics(ReferenceTopic topic)
    {
        // Reading the cached list means this call builds all topics if nothing has asked for them
        // yet. Each SeeAlso key below goes through the title-first ResolveTopic, unresolved keys
        // are dropped and the topic itself is removed. DistinctBy then keeps the first of any keys
        // that resolve to the same id, so "locate, locate()" gives one entry.
        var all = GetAllTopics();

        // Navigate declared semantic links first.
        var related = (topic.SeeAlso ?? "")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(key => ResolveTopic(all, key))
            .Where(t => t != null)
            .Cast<ReferenceTopic>()
            .Where(t => t.Id != topic.Id)
            .DistinctBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Ids beginning "typeproc-" link to the parent-call page, and ids beginning "var-" link to
        // the var page. The else makes the two exclusive, and the prefix test ignores case.
        if (topic.Id.StartsWith("typeproc-", StringComparison.OrdinalIgnoreCase))
            AddRelatedById("parent-call");
        else if (topic.Id.StartsWith("var-", StringComparison.OrdinalIgnoreCase))
            AddRelatedById("var");

        // Operator topics get syntax, var and proc. Each category block is a separate if, so
        // several can fire for one topic, and the duplicate check in AddRelatedById keeps a page
        // such as proc from being listed twice.
        if (topic.Categories.Contains("operators"))
        {
            AddRelatedById("syntax");
            AddRelatedById("var");
            AddRelatedById("proc");
        }

        // Built-in topics get proc, list and world. A topic in both builtins and controlflow
        // receives proc here, and then only syntax and var from the next block, because proc is
        // already present.
        if (topic.Categories.Contains("builtins"))
        {
            // The call order sets the display order of these extras: proc, then list, then world.
            AddRelatedById("proc");
            AddRelatedById("list");
            AddRelatedById("world");
        }

        // keywords and controlflow share one rule, and either category alone triggers it.
        if (topic.Categories.Contains("keywords") || topic.Categories.Contains("controlflow"))
        {
            AddRelatedById("syntax");
            AddRelatedById("proc");
            AddRelatedById("var");
        }

        // Fallback for a topic that got nothing from SeeAlso or from any rule above. It gives the
        // topic some navigation as long as syntax, proc or var exists and is not the topic itself;
        // on the syntax page itself, only proc and var could be added.
        if (related.Count == 0)
        {
            AddRelatedById("syntax");
            AddRelatedById("proc");
            AddRelatedById("var");
        }

        // The local function below appends to 'related' through its closure, so the list returned
        // here already holds every extra it added.
        return related;

        // Looks up only by exact id, ignoring case, not by title or alias, so an id that was
        // merged into another topic's aliases is silently skipped. The match is added only when it
        // is not the topic being viewed and no listed topic already has the same id, compared
        // ignoring case.
        void AddRelatedById(string id)
        {
            var match = all.FirstOrDefault(t => t.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (match != null && match.Id != topic.Id && related.All(t => !t.Id.Equals(match.Id, StringComparison.OrdinalIgnoreCase)))
                related.Add(match);
        }
    }

    /// <summary>The topic a word names (the word under the IDE's caret): by id, alias, title, name() or "name var".</summary>
    public static ReferenceTopic? ResolveTopic(string word) =>
        string.IsNullOrWhiteSpace(word) ? null : ResolveTopic(GetAllTopics(), word);

    /// <summary>
    /// Tries four matches in turn and returns the first topic found, or null. In the first stage a
    /// topic matching either the bare title or the title plus "()" wins by its position in the
    /// list, not by which form matched. The second stage checks id, alias, then title ignoring
    /// case. The third matches name() titles by their stem ignoring case, so "RAND" reaches
    /// whichever of "rand()" or "Rand()" comes first in the list. The fourth matches titles of the
    /// form "key var".
    /// </summary>
    private static ReferenceTopic? ResolveTopic(List<ReferenceTopic> all, string key)
    {
        // The name as written first (rand() is not /generator's Rand(), new is not New()), then by id, alias or title in any case.
        var topic = all.FirstOrDefault(t => t.Title == key || t.Title == key + "()") ?? all.FirstOrDefault(t =>
            t.Id.Equals(key, StringComparison.OrdinalIgnoreCase) ||
            t.Aliases.Contains(key) ||
            t.Title.Equals(key, StringComparison.OrdinalIgnoreCase));
        // Returning here keeps the stem match and the "var" match from overriding a hit on title,
        // id or alias.
        if (topic != null)
            return topic;

        // Title[..^2] drops the trailing "()". This is in range because EndsWith has just
        // confirmed the title is at least two characters long, and the && stops the slice from
        // running on other titles.
        topic = all.FirstOrDefault(t =>
            t.Title.EndsWith("()", StringComparison.OrdinalIgnoreCase) &&
            t.Title[..^2].Equals(key, StringComparison.OrdinalIgnoreCase));
        if (topic != null)
            return topic;

        // Last resort: the key "layer" would match a title "layer var", ignoring case. When no
        // such title exists the method returns null.
        return all.FirstOrDefault(t =>
            t.Title.Equals(key + " var", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Runs once under the Lazy. It collects callable proc and verb names from the type registry
    /// and retitles the authored topics in place. It then concatenates the generated topic sets
    /// with the remaining authored ones and appends index topics. Finally it merges by id and then
    /// by title, folds '..' into parent-call, points builtins-index at the built-in name() pages
    /// and adds example sections. Each step reads the output of the one before, so the index topics
    /// see the unmerged list and then go through the same merges as everything else.
    /// </summary>
    private static List<ReferenceTopic> BuildTopics()
    {
        // EnsureInitialized is called first so that GetAllTypes and Get below read a registry that
        // has been set up.
        TypeRegistry.EnsureInitialized();
        // Union of proc and verb names across every registered type, ignoring case, so "click" on
        // one type and "Click" on another count once. It is used only to decide which authored
        // procs and verbs are retitled in name() form.
        var callableTypeProcs = TypeRegistry.GetAllTypes()
            .SelectMany(path =>
            {
                // A path that Get cannot resolve contributes an empty array instead of throwing
                // inside SelectMany.
                var type = TypeRegistry.Get(path);
                return type == null ? Array.Empty<string>() : type.Procs.Keys.Concat(type.Verbs.Keys);
            })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Mutates the authored objects themselves before they enter the combined list. The
        // rewritten titles therefore take part in the title grouping below and are what
        // GetAuthoredTitles reports afterwards. Because these objects are static, a second run
        // would see titles that were already rewritten; the Lazy keeps this loop to a single run.
        foreach (var topic in ReferenceData._topics)
        {
            // "/mob" becomes "mob", the slash-free form that the type-title exclusion below
            // compares against generated type pages. TrimStart removes every leading slash, not
            // just the first.
            if (topic.Categories.Contains("types") && topic.Title.StartsWith('/'))
                topic.Title = topic.Title.TrimStart('/');
            // An authored built-in whose id is an implemented builtin gets the title id + "()".
            // For example, the istype topic titled "is...()" becomes "istype()", and "rgb / rgba"
            // becomes "rgb()", when istype and rgb are registered. Topics that are also in types,
            // such as the first world topic, keep their title.
            if (topic.Categories.Contains("builtins") && !topic.Categories.Contains("types") &&
                ReferenceData._implementedBuiltins.Contains(topic.Id, StringComparer.OrdinalIgnoreCase))
                topic.Title = topic.Id + "()";
            // Procs and verbs whose id some registered type declares get the same name() form, so
            // "Click" becomes "Click()". If the built-in rule already fired, the result is
            // identical, so the two rules cannot disagree.
            if ((topic.Categories.Contains("verbs") || topic.Categories.Contains("procs")) &&
                callableTypeProcs.Contains(topic.Id))
                topic.Title = topic.Id + "()";
        }

        // TypeReferenceTopics.Create() returns IEnumerable<ReferenceTopic> — materialize it.
        var generated      = TypeReferenceTopics.Create().ToList();
        // Titles of the generated type pages, ignoring case. Any authored types topic whose
        // slash-trimmed title is in this set is left out entirely, before merging, so its sections
        // do not reach the final topic. Only authored type topics with no generated counterpart
        // survive.
        var generatedTypeTitles = generated
            .Where(t => t.Categories.Contains("types"))
            .Select(t => t.Title)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The concatenation order sets precedence. Generated type topics come first, then the
        // built-in, language, keyword, preprocessor and special-syntax sets, and the authored
        // topics last. Because MergeTopics keeps the first topic of each group, an earlier
        // source's title, summary and same-heading sections win over a later one's. The final
        // Where removes any topic with the exact, case-sensitive id "byond-516-modern-apis",
        // whichever source it came from.
        var combined       = generated
            .Concat(BuiltinReferenceTopics.Create(_implementedBuiltins))
            .Concat(LanguageReferenceTopics.Create())
            .Concat(KeywordReferenceTopics.Create())
            .Concat(PreprocessorReferenceTopics.Create())
            .Concat(SpecialSyntaxTopics.Create())
            .Concat(_topics.Where(t => !t.Categories.Contains("types") || !generatedTypeTitles.Contains(t.Title.TrimStart('/'))))
            .Where(t => t.Id != "byond-516-modern-apis")
            .ToList();

        // Index topics are created from the combined but still unmerged list, then appended to it
        // so they pass through the same id and title merges as every other topic.
        combined.AddRange(ReferenceIndexTopics.Create(combined));

        // The first merge collapses topics that share an id, ignoring case; for example, the two
        // authored locate entries are combined with any generated locate. The second merge then
        // collapses distinct ids that share an exact title, and the later ids become aliases.
        // GroupBy yields groups in order of first appearance, so the result keeps the source order
        // set up above.
        var result = combined
            .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => MergeTopics(g))
            .GroupBy(t => t.Title, StringComparer.Ordinal) // DM names are case-sensitive: rand() and Rand() are two topics
            .Select(g => MergeTopics(g))
            .ToList();

        // Consolidate ..() into parent-call.
        var dotdot = result.FirstOrDefault(t => t.Id == "..");
        // parent-call is looked up after merging, so it may already carry sections and aliases
        // from several sources.
        var parentCall = result.FirstOrDefault(t => t.Id == "parent-call");
        // When both exist, '..' becomes an alias of parent-call, its own aliases carry over, and
        // only sections with a heading parent-call lacks are appended. parent-call keeps its own
        // title, summary and SeeAlso. When either topic is missing, the '..' topic stays as a page
        // of its own.
        if (dotdot != null && parentCall != null)
        {
            parentCall.Aliases.Add(dotdot.Id);
            parentCall.Aliases.UnionWith(dotdot.Aliases);
            // Headings compare ignoring case, so a '..' section headed "Examples" is dropped when
            // parent-call already has one headed "examples"; its lines are not combined.
            foreach (var section in dotdot.Sections)
            {
                if (!parentCall.Sections.Any(s => string.Equals(s.Heading, section.Heading, StringComparison.OrdinalIgnoreCase)))
                    parentCall.Sections.Add(section);
            }
            // Removed by reference. Afterwards GetTopic("..") still reaches parent-call through
            // the alias added above.
            result.Remove(dotdot);
        }

        // Connect the built-in index to the individual built-in proc articles.
        var builtinsIndex = result.FirstOrDefault(t => t.Id == "builtins-index");
        // The SeeAlso written on the authored builtins-index is replaced, not extended. It becomes
        // the comma-joined ids of every builtins topic whose title ends in "()", so built-ins left
        // under a plain title are not linked. This runs after merging, so each merged topic
        // appears once.
        if (builtinsIndex != null)
            builtinsIndex.SeeAlso = string.Join(",", result.Where(t => t.Categories.Contains("builtins") && t.Title.EndsWith("()", StringComparison.OrdinalIgnoreCase) && t.Id != "builtins-index").Select(t => t.Id));
        // Runs last, on the final merged topics, so a topic gains placeholder sections only when
        // no source supplied a Beginner or Expert heading.
        foreach (var topic in result)
            EnsureBeginnerAndExpertExamples(topic);

        // This list is the instance the Lazy caches and GetAllTopics returns.
        return result;
    }

    /// <summary>
    /// Folds a group into its first topic, mutating and returning that object, and discards the
    /// rest. Groups produced by GroupBy always contain at least one topic, so all[0] exists. The
    /// first topic keeps its id, title and summary; only aliases, categories, sections and SeeAlso
    /// grow.
    /// </summary>
    private static ReferenceTopic MergeTopics(IEnumerable<ReferenceTopic> source)
    {
        // Materialized so the group can be indexed and skipped without enumerating it twice.
        var all = source.ToList();
        var first = all[0];
        foreach (var topic in all.Skip(1))
        {
            // The absorbed topic's id becomes an alias, which is how GetTopic and ResolveTopic
            // still find a topic whose id was merged away. Blank ids are not added.
            if (!string.IsNullOrWhiteSpace(topic.Id)) first.Aliases.Add(topic.Id);
            // Aliases of absorbed topics carry over as well, so after the id merge and then the
            // title merge, every earlier id is still reachable.
            first.Aliases.UnionWith(topic.Aliases);
            // Categories are appended in the absorbed topic's order, skipping any already present.
            // The merged topic then triggers the title and link rules of every category its parts
            // had.
            foreach (var category in topic.Categories)
            {
                if (!first.Categories.Contains(category)) first.Categories.Add(category);
            }
            // A section is added only when the first topic has no section with the same heading,
            // ignoring case. The lines of a same-heading section are discarded, not combined.
            foreach (var section in topic.Sections)
            {
                if (!first.Sections.Any(s => string.Equals(s.Heading, section.Heading, StringComparison.OrdinalIgnoreCase)))
                    first.Sections.Add(section);
            }
            // Collects the SeeAlso keys from both topics, trimmed, and removes duplicates ignoring
            // case while keeping the first spelling. Example: "view, world" merged with "view,
            // oview, range" gives "view,world,oview,range".
            var related = (first.SeeAlso ?? "")
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Concat((topic.SeeAlso ?? "")
                    .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Rejoined with a bare comma. Every reader in this class splits with TrimEntries, so
            // the missing space makes no difference.
            first.SeeAlso = string.Join(",", related);
        }
        return first;
    }

    /// <summary>
    /// Makes sure every topic has sections headed "Beginner example" and "Expert example". Existing
    /// sections with those headings are left alone; missing ones are filled from the topic's own
    /// code or from a generated placeholder.
    /// </summary>
    private static void EnsureBeginnerAndExpertExamples(ReferenceTopic topic)
    {
        // Headings are matched ignoring case, so a source's "beginner Example" counts as present
        // and no second section is added.
        const string beginnerHeading = "Beginner example";
        const string expertHeading = "Expert example";

        // The first code line across all sections, in order, becomes the beginner snippet. For the
        // while topic, whose only code is its loop example, this pick and the expert pick are the
        // same snippet.
        var firstCode = topic.Sections
            .SelectMany(s => s.Lines)
            .OfType<CodeContentLine>()
            .FirstOrDefault();

        // Placeholder used when the topic has no code at all. For the language-overview topic it
        // produces world << "Reference topic: Craft++ Language Overview".
        string beginner = firstCode?.Code ?? $"world << \"Reference topic: {topic.Title}\"";
        // The last code line becomes the expert snippet. Both picks are made before any section is
        // appended, so the beginner section added below can never become the expert source.
        var lastCode = topic.Sections
            .SelectMany(s => s.Lines)
            .OfType<CodeContentLine>()
            .LastOrDefault();

        // Placeholder expert proc named after the id, with hyphens changed to underscores.
        // language-overview gives proc/reference_language_overview(), which returns the title as a
        // string.
        string expert = lastCode?.Code ?? $"proc/reference_{topic.Id.Replace('-', '_')}()\n    return \"{topic.Title}\"";

        // The two headings are checked separately, so a topic that already has one of them gains
        // only the other.
        if (!topic.Sections.Any(s => string.Equals(s.Heading, beginnerHeading, StringComparison.OrdinalIgnoreCase)))
            topic.Sections.Add(new Section(beginnerHeading, new ContentLine[] { new CodeContentLine(beginner) }));

        if (!topic.Sections.Any(s => string.Equals(s.Heading, expertHeading, StringComparison.OrdinalIgnoreCase)))
            topic.Sections.Add(new Section(expertHeading, new ContentLine[] { new CodeContentLine(expert) }));
    }

    /// <summary>
    /// Wraps the given lines in a Section with only Lines set. ToList copies the array into a new
    /// list, so later changes to the array do not reach the section.
    /// </summary>
    private static Section Section(params ContentLine[] lines) => new() { Lines = lines.ToList() };
}
