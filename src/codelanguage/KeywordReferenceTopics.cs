/*
 * Builds one reference topic for each lexer keyword that has no hand-authored topic, pairing the
 * keyword with a summary, a short sample, related links and a category. Create walks
 * Keywords.GetAllKeywords in case-insensitive alphabetical order and skips names found among
 * ReferenceData's authored titles. It takes descriptive text from a static table, with a generic
 * fallback, and picks a longer example by keyword group. Each topic gets a slug-based id and four
 * fixed sections. Nothing is cached: topics are produced lazily and rebuilt on every enumeration.
 */
namespace codelanguage;

internal static class KeywordReferenceTopics
{
    /// <summary>
    /// Per-keyword text. Related is a comma-separated string passed unchanged to SeeAlso. Category
    /// becomes the first of the topic's two categories, alongside "keywords".
    /// </summary>
    private sealed record Info(string Summary, string Sample, string Related, string Category);

    /// <summary>
    /// The table is keyed case-insensitively, so "IF" would find the "if" entry. Every word in the
    /// lexer table in Keywords has an entry here, so the fallback in Create matters only if a
    /// keyword is added there without one. Keep both tables in step when adding words.
    /// </summary>
    private static readonly Dictionary<string, Info> Known = new Dictionary<string, Info>(StringComparer.OrdinalIgnoreCase)
    {
        ["var"] = new("Declares a variable, optionally with a DM type path and initial value.", "var/health = 100\nvar/list/inventory = list()", "local,global,tmp,static,const", "variables"),
        ["proc"] = new("Declares a procedure on a type or at global scope.", "proc/add(a, b)\n    return a + b", "verb,return,parent-call,var", "procs"),
        ["verb"] = new("Declares a player-invokable procedure.", "mob/verb/Wave()\n    set category = \"Emotes\"\n    world << \"[src] waves.\"", "proc,set,mob,client", "verbs"),
        ["if"] = new("Runs a statement block when its expression is truthy.", "if(health <= 0)\n    die()", "else,while,switch,operator-logical-and", "controlflow"),
        ["else"] = new("Provides the alternate branch for an if statement.", "if(door_open)\n    enter()\nelse\n    knock()", "if,switch", "controlflow"),
        ["for"] = new("Repeats statements using a classic loop or a value/list iteration form.", "for(var/i = 1, i <= 3, i++)\n    world << i\n\nfor(var/item in inventory)\n    inspect(item)", "while,do,in,break,continue", "controlflow"),
        ["while"] = new("Repeats a statement block while its condition is truthy.", "while(remaining > 0)\n    remaining--", "for,do,break,continue", "controlflow"),
        ["do"] = new("Starts a loop body that runs before its condition is checked.", "do\n    attempt += 1\nwhile(attempt < 3)", "while,for,break,continue", "controlflow"),
        ["switch"] = new("Selects a branch by comparing an expression against case labels.", "switch(direction)\n    if(NORTH) move_north()\n    if(SOUTH) move_south()\n    else world << \"Unknown direction\"", "case,default,if,break", "controlflow"),
        ["case"] = new("Labels a branch inside switch syntax.", "switch(result)\n    if(1) world << \"Success\"\n    if(0) world << \"Failure\"", "switch,default", "controlflow"),
        ["default"] = new("Provides a default branch or default argument value, depending on context.", "proc/greet(name = \"friend\")\n    world << \"Hello, [name]\"", "switch,case,proc", "controlflow"),
        ["return"] = new("Ends the current procedure and optionally returns a value.", "proc/double(value)\n    return value * 2", "proc,break,continue", "controlflow"),
        ["new"] = new("Creates a value of a type path and runs its constructor.", "var/obj/item = new/obj/item()", "del,datum,type-inheritance", "types"),
        ["del"] = new("Requests deletion of a datum, atom, or other supported value.", "del(item)", "new,datum,atom", "procs"),
        ["break"] = new("Exits the innermost loop or switch construct.", "for(var/item in inventory)\n    if(item == wanted) break", "for,while,do,continue", "controlflow"),
        ["continue"] = new("Skips to the next iteration of the current loop.", "for(var/item in inventory)\n    if(!item) continue\n    inspect(item)", "for,while,break", "controlflow"),
        ["spawn"] = new("Schedules a block to run asynchronously after a delay.", "spawn(10)\n    world << \"One second later\"", "sleep,proc,return", "procs"),
        ["goto"] = new("Transfers control to a named label in the current proc.", "goto finished\nlabel finished:\nworld << \"Done\"", "label,proc", "controlflow"),
        ["label"] = new("Marks a named destination for goto within a procedure.", "label retry:\nif(!ready) goto retry", "goto,proc", "controlflow"),
        ["try"] = new("Starts a block whose runtime errors or thrown values may be handled by catch.", "try\n    risky_operation()\ncatch(var/error)\n    world << error", "catch,throw,crash", "controlflow"),
        ["catch"] = new("Handles an exception from the associated try block.", "try\n    risky_operation()\ncatch(var/error)\n    world.log << error", "try,throw", "controlflow"),
        ["throw"] = new("Raises an exception value for a surrounding try/catch block.", "if(!account) throw \"Missing account\"", "try,catch,crash", "controlflow"),
        ["global"] = new("Declares a global variable or procedure, visible outside a type scope.", "var/global/server_name = \"Example\"\nproc/server_status()\n    return server_name", "var,proc,static", "variables"),
        ["local"] = new("Declares a local variable in a procedure scope.", "proc/total(items)\n    local/sum = 0\n    for(var/item in items) sum += item\n    return sum", "var,global,tmp,static", "variables"),
        ["tmp"] = new("Marks a variable as temporary for savefile persistence behavior.", "var/tmp/session_cache = list()", "var,global,static,savefile", "variables"),
        ["static"] = new("Declares a value shared at the declaring scope rather than recreated per call or instance.", "proc/next_id()\n    static/id = 0\n    return ++id", "var,global,local", "variables"),
        ["const"] = new("Declares a constant value that should not be reassigned.", "var/const/MAX_PLAYERS = 32", "var,global,static", "variables"),
        ["set"] = new("Sets procedure or verb execution metadata in a proc body.", "mob/verb/Help()\n    set category = \"Information\"\n    set name = \"Help\"", "verb,proc,client", "verbs"),
        ["override"] = new("Marks a member declaration as an override of an inherited member.", "mob/player\n    override/proc/Login()\n        ..()", "type-inheritance,parent-call,proc", "types"),
        ["in"] = new("Tests membership or introduces an iteration value in a list loop.", "if(\"key\" in inventory)\n    use_key()", "for,list,operator-in", "lists"),
        ["as"] = new("Declares or converts a value using a type annotation, depending on the expression form.", "var/value as num\nvalue = input(usr) as num", "to,var,input", "types"),
        ["to"] = new("Introduces a conversion target in supported conversion expressions.", "var/name = value to text", "as,text2num,num2text", "types"),
        ["null"] = new("Represents the absence of a value or object reference.", "var/target = null\nif(isnull(target)) world << \"No target\"", "isnull,operator-equal,operator-not-equal", "syntax"),
        ["true"] = new("Boolean true value.", "var/is_ready = true", "false,if,operator-logical-and", "syntax"),
        ["false"] = new("Boolean false value.", "var/is_ready = false", "true,if,operator-logical-not", "syntax"),
        ["this"] = new("Refers to the current object in syntax that supports this alias.", "world << this", "src,usr,proc", "syntax"),
        ["turf"] = new("Names the built-in /turf map-cell type in type declarations and type paths.", "var/turf/floor = locate(1, 1, 1)", "type-inheritance,area,mob,obj", "types"),
        ["mob"] = new("Names the built-in /mob type for movable, player-like entities.", "mob/player\n    var/health = 100", "datum,atom,movable,client", "types"),
        ["obj"] = new("Names the built-in /obj type for movable world objects such as items and fixtures.", "obj/item/key\n    name = \"Key\"", "datum,atom,movable,mob", "types"),
        ["datum"] = new("Names the base type for non-map values that hold state or behavior.", "datum/session_state\n    var/active = 1", "type-inheritance,var,proc", "types"),
        ["area"] = new("Names the built-in /area type used to group map turfs.", "area/safe_zone\n    name = \"Safe Zone\"", "turf,type-inheritance", "types"),
        ["world"] = new("Names the singleton world object and the world type used for global settings and events.", "world\n    name = \"Example world\"\n\nworld << \"Ready\"", "type-world,world,proc", "types"),
        ["matrix"] = new("Names the matrix value type used for affine visual transforms.", "var/matrix/transform = matrix()", "type-matrix,transform,atom", "types"),
        ["color"] = new("Names color values or color-typed declarations, depending on the expression context.", "var/color/team_color = rgb(30, 120, 220)", "rgb,color,atom", "types"),
        ["savefile"] = new("Names the savefile type used to read and write persistent values.", "var/savefile/data = new/savefile(\"save/player.sav\")", "savefile,datum,read,write", "types"),
        ["topic"] = new("Names topic-link handling syntax or the Topic hook in a declaration context.", "client/Topic(href, list/href_list, hsrc)\n    return ..()", "typeproc-topic,client,params2list", "procs"),
        ["include"] = new("Includes another source file at the current preprocessing location.", "#include \"shared/constants.dm\"", "preprocessor,define,syntax", "preprocessor"),
        ["public"] = new("The lexer reserves `public`, but the current parser does not consume it as a declaration visibility modifier.", "// Not a supported declaration modifier in the current parser.\n// Use ordinary proc/var declarations.", "private,protected,proc", "syntax"),
        ["private"] = new("The lexer reserves `private`, but the current parser does not consume it as a declaration visibility modifier.", "// Not a supported declaration modifier in the current parser.\n// Use ordinary proc/var declarations.", "public,protected,var", "syntax"),
        ["protected"] = new("The lexer reserves `protected`, but the current parser does not consume it as a declaration visibility modifier.", "// Not a supported declaration modifier in the current parser.\n// Use ordinary proc/var declarations.", "public,private,proc", "syntax"),
        ["void"] = new("The lexer reserves `void`, but the current parser does not use it as a procedure return-type declaration.", "// Not a supported return-type form in the current parser.\n// Declare a proc without a return-type prefix.", "proc,return", "procs"),
        ["num"] = new("Names the numeric primitive type for typed variables and parameters.", "var/num/health = 100", "text,list,var", "variables"),
        ["text"] = new("Names the text primitive type for typed variables and parameters.", "var/text/player_name = \"Ada\"", "num,list,var", "variables"),
        ["list"] = new("Names the list type for ordered or associative collections.", "var/list/inventory = list()\ninventory += \"key\"", "in,list,for,builtin-list", "lists"),
        ["icon"] = new("Names the icon resource type used to load or manipulate icon data.", "var/icon/sprite = icon(\"items.dmi\", \"key\")", "type-icon,image,atom", "types"),
        ["sound"] = new("Names the sound resource type used to configure and play audio.", "var/sound/effect = sound(\"open.ogg\")", "type-sound,builtin-sound", "types"),
        ["image"] = new("Names an image overlay value that combines an icon with a location and display properties.", "var/image/marker = image(icon = 'marker.dmi', loc = src)", "type-image,icon,overlays", "types"),
        ["client"] = new("Names the type for a connected user's client session and interface state.", "if(src.client)\n    src.client << \"Welcome\"", "type-client,mob,key", "types"),
        ["regex"] = new("Names the regular-expression value type for pattern matching and replacement.", "var/regex/number_pattern = regex(\"[0-9]+\")", "type-regex,findtext,replacetext", "types"),
        ["define"] = new("Defines a preprocessor macro for later source expansion.", "#define MAX_HEALTH 100", "directive-define,ifdef,undef,preprocessor", "preprocessor"),
        ["undef"] = new("Removes a previously defined preprocessor macro.", "#define TEMP_FLAG 1\n#undef TEMP_FLAG", "directive-undef,define,ifdef", "preprocessor"),
        ["ifdef"] = new("Begins a conditional region when the named macro is defined.", "#ifdef DEBUG\nworld.log << \"Debug build\"\n#endif", "directive-ifdef,ifndef,endif,define", "preprocessor"),
        ["ifndef"] = new("Begins a conditional region when the named macro is not defined.", "#ifndef CONFIG_INCLUDED\n#define CONFIG_INCLUDED 1\n#endif", "directive-ifndef,ifdef,endif,define", "preprocessor"),
        ["endif"] = new("Closes the nearest open #if, #ifdef, or #ifndef region.", "#ifdef DEBUG\nworld.log << \"Debug\"\n#endif", "directive-endif,if,ifdef,ifndef", "preprocessor"),
        ["elif"] = new("Tests another preprocessor expression if earlier branches in the same conditional region failed.", "#if DM_VERSION >= 516\n#define API_LEVEL 516\n#elif DM_VERSION >= 515\n#define API_LEVEL 515\n#endif", "directive-elif,if,else,endif", "preprocessor"),
        ["error"] = new("Stops preprocessing and emits the supplied diagnostic message.", "#ifndef REQUIRED_PATH\n#error REQUIRED_PATH must be defined\n#endif", "directive-error,if,define", "preprocessor"),
        ["pragma"] = new("Changes supported compiler or language settings for following source.", "#pragma syntax DM", "directive-pragma,syntax,preprocessor", "preprocessor")
    };

    /// <summary>
    /// This is an iterator, so nothing runs until the result is enumerated. GetAuthoredTitles is
    /// read on the first MoveNext, and each new enumeration reads it again and rebuilds every
    /// topic.
    /// </summary>
    public static IEnumerable<ReferenceTopic> Create()
    {
        // Each keyword's exact spelling is tested against the authored titles. A keyword that
        // already has an authored page produces no generated topic, so its title appears only
        // once.
        var authored = ReferenceData.GetAuthoredTitles();
        // Sorting makes the output order independent of the dictionary's key order. With
        // all-lowercase keys this is plain alphabetical order, for example "area", "as", "break".
        foreach (var name in Keywords.GetAllKeywords().OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            if (authored.Contains(name)) continue;
            // This returns the table entry or a generic fallback. The fallback's summary and
            // sample embed the name, its category is "syntax" and its related links are
            // "syntax,proc,var". An unlisted keyword therefore still yields a complete topic.
            var info = Known.GetValueOrDefault(name, new("`" + name + "` is recognized as a language keyword by the Craft++ lexer. This reference does not yet assign it a dedicated meaning or usage form; do not assume its behavior from the spelling alone.", "// `" + name + "` is reserved by the lexer.\n// Check the parser/runtime implementation before using it.", "syntax,proc,var", "syntax"));
            // Unlike the Known lookup, this switch matches exact, case-sensitive strings. Loop and
            // branch words share one loop example, storage modifiers share a global-registry
            // example, and declaration words share an override example. Every other keyword,
            // including "return", "case" and the preprocessor words, gets a generic proc named by
            // its slug; for example, "define" yields "proc/reference_define(value)".
            var expression = name switch
            {
                "if" or "do" or "else" or "for" or "while" or "switch" => "proc/process(values)\n    for(var/value in values)\n        if(isnull(value)) continue\n        if(value == 0) break\n        world << value",
                "var" or "tmp" or "local" or "const" or "global" or "static" => "var/global/list/registry = list()\nproc/register(key, value)\n    registry[key] = value\n    return registry[key]",
                "proc" or "verb" or "override" => "mob/player\n    override/proc/Topic(href, list/href_list)\n        ..()\n        return href_list[\"action\"]",
                _ => "proc/reference_" + Slug(name) + "(value)\n    if(isnull(value)) return null\n    return value",
            };
            // Id is "keyword-" plus the slug, for example "keyword-ifdef", while Title keeps the
            // raw name. Categories and Sections use collection-initializer syntax, so they add to
            // collections ReferenceTopic already holds rather than replacing them. Categories
            // receives info.Category and then "keywords". The summary is used twice, as the topic
            // summary and as the "What it does" paragraph. The sections are added in a fixed
            // order: form, meaning, beginner example, expert example.
            yield return new ReferenceTopic
            {
                Id="keyword-"+Slug(name), Title=name, Summary=info.Summary,
                Categories={info.Category,"keywords"}, SeeAlso=info.Related,
                Sections={
                    new("Language form",[new CodeContentLine(name)]),
                    new("What it does",[new ParagraphContentLine(info.Summary)]),
                    new("Beginner example",[new CodeContentLine(info.Sample)]),
                    new("Expert example",[new CodeContentLine(expression)])
                }
            };
        }
    }
    /// <summary>
    /// Lowercases with the invariant culture, replaces each character that is not a letter or digit
    /// with '-', and trims dashes only at the ends; runs of dashes inside are kept. For example, "
    /// Foo Bar!" becomes "-foo-bar-" and then "foo-bar", and "a  b" becomes "a--b". Non-ASCII
    /// letters pass through unchanged. For the current all-lowercase keywords the slug equals the
    /// name.
    /// </summary>
    private static string Slug(string value)=>new string([.. value.ToLowerInvariant().Select(c=>char.IsLetterOrDigit(c)?c:'-')]).Trim('-');
}
