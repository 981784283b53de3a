/*
 * Builds one ReferenceTopic manual page for each built-in name passed to Create. The text for each
 * page comes from the first source that has the name: the hand-written Entries table, then the
 * editor signature catalog in DmLiveAnalyzer.BuiltinSignatures, then a generic entry made by
 * MakeFallback. Create filters the incoming names and turns each into a slug id. It picks an Entry
 * and derives parameter bullets either from the catalog signature or by parsing the entry's format
 * text, then assembles the sections in a fixed order. DescribeParameter turns each parameter name
 * into a short meaning with an optional or required marker, and Related builds the comma-separated
 * see-also ids by testing substrings of the lowercase name. Lookups in Entries and in the
 * type-method set ignore case.
 */
namespace codelanguage;

/// <summary>
/// Generates interconnected manual pages for the registered built-in procedures and names.
/// </summary>
internal static class BuiltinReferenceTopics
{
    /// <summary>
    /// Holds the hand-written text for one built-in. Summary fills the topic summary and the first
    /// "What it does" paragraph. Signature is the call format shown under "Format", and it is also
    /// parsed for parameter names when the catalog has no signature. Beginner and Expert are DM
    /// code shown verbatim as examples. Notes is the second "What it does" paragraph.
    /// </summary>
    private sealed record Entry(string Summary, string Signature, string Beginner, string Expert, string Notes);

    /// <summary>
    /// Hand-written entries keyed by built-in name and compared with OrdinalIgnoreCase, so a
    /// request for "ABS" or "replacetextex" finds "abs" or "replacetextEx". A key found here always
    /// wins over the catalog-derived and generic entries. Whether a key is present here also
    /// decides, together with the catalog, whether the fourth section is "Return value" or
    /// "Signature status". ParseParameters reads each Signature between the first '(' and the last
    /// ')', so a single parenthesised argument list parses as intended.
    /// </summary>
    private static readonly Dictionary<string, Entry> Entries = new(StringComparer.OrdinalIgnoreCase)
    {
        ["abs"] = new("Returns the absolute value of a number.", "abs(number)", "var/distance = abs(-12)\nworld << distance  // 12", "proc/within_range(value, limit)\n    return abs(value) <= limit\n\nworld << within_range(-4, 5)  // 1", "The argument is converted to a number by the runtime."),
        ["clamp"] = new("Constrains a number to an inclusive range.", "clamp(value, minimum, maximum)", "world << clamp(15, 0, 10)  // 10", "mob/proc/set_health(value)\n    health = clamp(value, 0, max_health)", "Craft++ helper; check target BYOND version when porting."),
        ["copytext"] = new("Returns a substring using DM's 1-based start and end positions.", "copytext(text, start, end)", "world << copytext(\"dreammaker\", 1, 6)  // dream", "proc/extension(path)\n    var/dot = findtext(path, \".\", -1)\n    if(dot) return copytext(path, dot)\n    return \"\"", "End position is exclusive. Omitted positions use the text boundaries."),
        ["findtext"] = new("Finds a substring and returns its 1-based position, or zero.", "findtext(haystack, needle, start, end)", "world << findtext(\"blue key\", \"key\")  // 6", "proc/has_word(message, word)\n    return findtext(message, word) > 0", "Matching ignores case; use findtextEx when case must match."),
        ["length"] = new("Returns the length of text or the number of entries in a list.", "length(value)", "world << length(\"hello\")  // 5\nworld << length(list(4, 8))  // 2", "proc/is_nonempty(value)\n    return length(value) > 0", "The exact accepted value types depend on the runtime implementation."),
        ["list"] = new("Creates a mutable, 1-indexed DM list.", "list(value1, value2, ...)", "var/list/colors = list(\"red\", \"blue\")\nworld << colors[1]", "var/list/stock = list(\"apple\" = 8, \"pear\" = 3)\nstock[\"apple\"] -= 1\nworld << stock[\"apple\"]", "Associative lists use key = value pairs."),
        ["max"] = new("Returns the greatest of the supplied numeric values.", "max(value1, value2, ...)", "world << max(3, 9)  // 9", "proc/cap_damage(raw, cap)\n    return min(max(raw, 0), cap)", "Craft++ helper with multiple-argument support."),
        ["min"] = new("Returns the least of the supplied numeric values.", "min(value1, value2, ...)", "world << min(3, 9)  // 3", "proc/cap_damage(raw, cap)\n    return min(max(raw, 0), cap)", "Craft++ helper with multiple-argument support."),
        ["num2text"] = new("Converts a number to text, optionally with a requested precision.", "num2text(number, precision)", "world << num2text(12.5)", "var/text/score_text = num2text(round(score, 0.1), 1)\nworld << \"Score: [score_text]\"", "Formatting details may differ by engine version."),
        ["text2num"] = new("Parses a numeric value from text.", "text2num(text)", "var/amount = text2num(\"24\")\nworld << amount + 1  // 25", "proc/read_amount(raw, fallback)\n    var/value = text2num(raw)\n    if(!isnum(value)) return fallback\n    return max(0, round(value))", "Invalid numeric text may produce null or zero depending on engine semantics."),
        ["rand"] = new("Returns a pseudo-random number between the given bounds.", "rand(minimum, maximum)", "world << rand(1, 6)  // one die roll", "proc/roll_damage(low, high, critical)\n    var/damage = rand(low, high)\n    if(critical) damage *= 2\n    return damage", "Integer bounds produce an integer range; decimal bounds produce decimal values."),
        ["round"] = new("Rounds a number to the nearest multiple of a step.", "round(number, step)", "world << round(3.7)  // 3 (one argument rounds down)\nworld << round(3.141, 0.01)  // 3.14", "proc/format_percent(ratio)\n    return \"[round(ratio * 100, 0.1)]%\"", "The optional step controls the precision."),
        ["sleep"] = new("Suspends the current proc for a number of deciseconds.", "sleep(delay)", "world << \"Starting\"\nsleep(10)\nworld << \"One second later\"", "mob/proc/temporary_message(message, duration)\n    src << message\n    sleep(duration)\n    src << \"The message has expired.\"", "DM time values use deciseconds. Sleeping procs resume through the scheduler."),
        ["sqrt"] = new("Returns the square root of a number.", "sqrt(number)", "world << sqrt(81)  // 9", "proc/distance_2d(dx, dy)\n    return sqrt(dx * dx + dy * dy)", "Negative-input behavior can vary by runtime."),
        ["prob"] = new("Succeeds with the requested percentage probability.", "prob(percent)", "if(prob(25))\n    world << \"A rare event!\"", "proc/loot_roll(chance, list/drops)\n    if(prob(chance)) return pick(drops)\n    return null", "The argument is a percentage from 0 through 100."),
        ["pick"] = new("Selects a value from the supplied alternatives.", "pick(value1, value2, ...)", "var/fruit = pick(\"apple\", \"pear\", \"plum\")", "proc/spawn_loot(list/items)\n    if(!items || !items.len) return null\n    return pick(items)", "When passed a list, selection is made from its entries."),
        ["rgb"] = new("Builds a color string from red, green, and blue channel values.", "rgb(red, green, blue, alpha)", "var/red = rgb(255, 0, 0)\nworld << red", "obj/lamp\n    color = rgb(35, 120, 220, 255)", "Channel values are normally in the 0–255 range."),
        ["sin"] = new("Returns the sine of an angle in degrees.", "sin(angle)", "world << sin(90)  // 1", "proc/vertical_offset(angle, amplitude)\n    return sin(angle) * amplitude", "DM trigonometric procs use degrees."),
        ["cos"] = new("Returns the cosine of an angle in degrees.", "cos(angle)", "world << cos(0)  // 1", "proc/horizontal_offset(angle, radius)\n    return cos(angle) * radius", "DM trigonometric procs use degrees."),
        ["turn"] = new("Rotates a direction or vector by an angle.", "turn(direction_or_vector, angle)", "world << turn(NORTH, 90)", "var/vector/heading = vector(1, 0)\nheading = turn(heading, 45)\nworld << \"[heading.x], [heading.y]\"", "Vector overloads and rotation conventions are runtime-specific; verify ported geometry."),
        ["text"] = new("Formats text by substituting bracketed expressions.", "text(format, ...)", "var/name = \"Ada\"\nworld << text(\"Hello, [name]!\")", "proc/status_line(mob/player, hp, max_hp)\n    return text(\"[player.name]: [hp]/[max_hp] HP\")", "For simple interpolation, a quoted string with [expression] is also supported."),
        ["uppertext"] = new("Returns text converted to uppercase.", "uppertext(text)", "world << uppertext(\"hello\")  // HELLO", "proc/normalize_command(raw)\n    return uppertext(trimtext(raw))", "Case conversion is locale and engine dependent."),
        ["lowertext"] = new("Returns text converted to lowercase.", "lowertext(text)", "world << lowertext(\"HELLO\")  // hello", "proc/normalize_command(raw)\n    return lowertext(trimtext(raw))", "Case conversion is locale and engine dependent."),
        ["url_encode"] = new("Escapes text for safe inclusion in a URL component.", "url_encode(text)", "var/query = url_encode(\"blue key\")", "var/url = \"search?term=[url_encode(user_input)]\"\nusr << browse(null, \"window=search;\")", "URL encoding is distinct from HTML encoding."),
        ["url_decode"] = new("Decodes URL-escaped text.", "url_decode(text)", "world << url_decode(\"blue%20key\")", "var/decoded = url_decode(params2list(href)[\"term\"])\nworld << decoded", "Only decode data that is expected to be URL encoded."),
        ["html_encode"] = new("Escapes special characters for safe display in HTML.", "html_encode(text)", "usr << browse(html_encode(user_input))", "var/html = \"<b>[html_encode(title)]</b>\"\nusr << browse(html, \"window=card\")", "Encoding helps prevent user text from being interpreted as markup."),
        ["html_decode"] = new("Converts HTML entities back to their represented characters.", "html_decode(text)", "world << html_decode(\"A &amp; B\")", "var/plain_text = html_decode(saved_html_label)\nworld << plain_text", "This decodes entities; it does not sanitize HTML."),
        ["isnum"] = new("Tests whether a value is numeric.", "isnum(value)", "world << isnum(42)  // true\nworld << isnum(\"42\")  // false", "proc/parse_positive(raw)\n    var/value = text2num(raw)\n    if(!isnum(value) || value <= 0) return null\n    return value", "Use text2num to convert text before checking the result."),
        ["istext"] = new("Tests whether a value is text.", "istext(value)", "world << istext(\"hello\")  // true", "proc/safe_label(value)\n    if(!istext(value)) return \"Unknown\"\n    return copytext(value, 1, 41)", "Type-test helper."),
        ["isnull"] = new("Tests whether a value is null.", "isnull(value)", "var/target\nworld << isnull(target)  // true", "proc/resolve_target(value)\n    if(isnull(value)) return null\n    return value", "Null is distinct from numeric zero and empty text."),
        ["istype"] = new("Tests whether a value is an instance of a type path.", "istype(value, typepath)", "if(istype(src, /mob))\n    world << \"This is a mob.\"", "proc/can_pickup(atom/item)\n    return istype(item, /obj/item) && !item.anchored", "Type paths may refer to a parent type, matching derived instances."),
        ["locate"] = new("Finds an atom by coordinates or an object by type/location.", "locate(x, y, z) or locate(type) in location", "var/turf/floor = locate(5, 5, 1)", "var/obj/item/key = locate(/obj/item/key) in usr\nif(key) usr << \"You have the key.\"", "The returned value is null when no matching atom is found."),
        ["view"] = new("Returns or addresses atoms visible within a view range.", "view(range, center)", "for(var/mob/M in view(5, usr))\n    M << \"You hear a bell.\"", "for(var/mob/player/M in view(7, src))\n    if(M.client) M << sound('bell.ogg')", "View range and visibility rules depend on the world and client view settings."),
        ["fcopy"] = new("Copies a file or resource from one path to another.", "fcopy(source, destination)", "fcopy(\"save/old.txt\", \"save/new.txt\")", "if(fexists(source_path) && fcopy(source_path, archive_path))\n    world.log << \"Archived [source_path]\"", "File access is constrained by the host runtime's resource and security rules."),
        ["fdel"] = new("Deletes a file at the supplied path.", "fdel(path)", "if(fexists(\"cache.tmp\")) fdel(\"cache.tmp\")", "proc/remove_temp(path)\n    if(fexists(path))\n        fdel(path)\n        return !fexists(path)\n    return 1", "Only delete paths your application owns."),
        ["fexists"] = new("Tests whether a file or resource exists.", "fexists(path)", "if(fexists(\"data/config.txt\"))\n    world << \"Config found\"", "proc/load_if_present(path)\n    if(!fexists(path)) return null\n    return file2text(path)", "The meaning of a path depends on the hosting runtime."),
        ["file2text"] = new("Reads a text file or resource into a string.", "file2text(path)", "var/text/data = file2text(\"data/message.txt\")\nworld << data", "if(fexists(config_path))\n    var/list/settings = params2list(file2text(config_path))", "File access can be restricted by the runtime."),
        ["time2text"] = new("Formats a time value using a DM date/time format.", "time2text(time, format)", "world << time2text(world.time, \"hh:mm:ss\")", "world.log << \"Started at [time2text(world.time, \"YYYY-MM-DD hh:mm:ss\")]\"", "DM world.time is measured in deciseconds since world startup."),
        ["typesof"] = new("Returns type paths matching a type path and its descendants.", "typesof(typepath)", "for(var/path in typesof(/obj/item))\n    world << path", "var/list/item_types = typesof(/obj/item)\nfor(var/path in item_types)\n    var/obj/item/example = new path\n    world << example.type", "This is useful for registries; constructing every returned type may have side effects."),
        ["initial"] = new("Reads the initial value of a variable from its type definition.", "initial(variable)", "world << initial(src.name)", "mob/proc/reset_health()\n    health = initial(health)", "Useful when resetting an instance to its declared defaults."),
        ["nameof"] = new("Returns the name of a variable or value expression.", "nameof(expression)", "world << nameof(world)  // world", "world.log << \"Loaded [nameof(src.type)] instance\"", "Exact supported operand forms depend on compiler compatibility."),
        ["map"] = new("Calls a proc for each list item and returns the mapped results.", "map(list, proc)", "proc/double_value(value)\n    return value * 2\n\nvar/list/doubled = map(list(2, 4, 6), /proc/double_value)", "proc/to_label(value)\n    return \"Item [value]\"\n\nvar/list/labels = map(inventory, /proc/to_label)", "Each item is passed to the callback; the source list is not used as the result list."),
        ["filter"] = new("Keeps the list values for which the callback returns true.", "filter(list, proc)", "proc/is_positive(value)\n    return value > 0\n\nvar/list/positive = filter(list(-2, 0, 5), /proc/is_positive)", "proc/is_available(item)\n    return item && item.stock > 0\n\nvar/list/available = filter(catalog, /proc/is_available)", "The callback receives each item and decides whether it remains in the result."),
        ["reduce"] = new("Combines list values into one result by repeatedly calling a reducer proc.", "reduce(list, proc, initial_value)", "proc/add_values(total, value)\n    return total + value\n\nworld << reduce(list(2, 3, 4), /proc/add_values, 0)", "proc/merge_counts(result, entry)\n    result[entry.type] += entry.count\n    return result\n\nvar/list/counts = reduce(items, /proc/merge_counts, list())", "The callback receives the accumulated value and the next list item."),
        ["sort"] = new("Sorts a list in place, optionally using a comparator proc.", "sort(list, comparator)", "var/list/numbers = list(4, 1, 3)\nsort(numbers)\nworld << numbers[1]", "proc/compare_by_score(a, b)\n    return a.score - b.score\nsort(players, /proc/compare_by_score)", "The list is modified. Comparator conventions should be checked for the active runtime."),
        ["shuffle"] = new("Randomizes the order of entries in a list.", "shuffle(list)", "var/list/cards = list(1, 2, 3, 4)\nshuffle(cards)", "shuffle(deck)\nvar/first_card = deck[1]", "The list is modified in place."),
        ["splittext"] = new("Splits text at each occurrence of a delimiter and returns a list.", "splittext(text, delimiter)", "var/list/parts = splittext(\"red,green,blue\", \",\")\nworld << parts[1]", "var/list/fields = splittext(csv_line, \",\")\nif(fields.len >= 3) process_record(fields)", "Use jointext() to combine a list of text values."),
        ["jointext"] = new("Combines text values from a list, inserting an optional delimiter.", "jointext(list, delimiter)", "world << jointext(list(\"red\", \"green\"), \", \")", "var/text/path = jointext(path_parts, \"/\")\nworld << path", "The delimiter is placed between adjacent list entries."),
        ["addtext"] = new("Concatenates its arguments into a single text value.", "addtext(text1, text2, ...)", "world << addtext(\"Hello, \", usr.name)", "var/text/log_line = addtext(\"[world.time] \", category, \": \", message)", "Use text interpolation for simpler formatting."),
        ["replacetext"] = new("Replaces occurrences of one text fragment with another.", "replacetext(text, search, replacement)", "world << replacetext(\"blue key\", \"blue\", \"red\")", "var/text/safe_name = replacetext(user_name, \" \", \"_\")", "Related Ex variants provide extended matching behavior."),
        ["replacetextEx"] = new("Performs text replacement with case-sensitive matching.", "replacetextEx(text, search, replacement)", "world << replacetextEx(\"HELLO\", \"hello\", \"Hi\")", "var/text/normalized = replacetextEx(message, banned_word, \"[censored]\")", "Matching differs from case-insensitive replacetext()."),
        ["findtextEx"] = new("Finds text with case-sensitive matching.", "findtextEx(text, search, start, end)", "world << findtextEx(\"Blue Key\", \"blue\")", "if(findtextEx(command, \"help\"))\n    show_help(usr)", "Returns the 1-based match position or zero when no match is found."),
        ["lentext"] = new("Returns the number of characters in a text string.", "lentext(text)", "world << lentext(\"hello\")  // 5", "if(lentext(player_name) > 24)\n    player_name = copytext(player_name, 1, 25)", "Unlike length(), this specifically measures text."),
        ["trimtext"] = new("Removes leading and trailing whitespace from text.", "trimtext(text)", "world << trimtext(\"  hello  \")", "var/command = lowertext(trimtext(raw_command))\nif(command == \"help\") show_help(usr)", "Use before comparing or parsing player-entered text."),
        ["get_dist"] = new("Returns the distance between two located atoms.", "get_dist(atom1, atom2)", "world << get_dist(usr, target)", "if(get_dist(usr, target) <= weapon.range)\n    weapon.Attack(target)", "The result is based on map coordinates and world dimensionality."),
        ["get_dir"] = new("Returns the direction from one atom or location toward another.", "get_dir(from, to)", "var/direction = get_dir(usr, target)", "var/heading = get_dir(projectile, target)\nprojectile.dir = heading", "The return value is a direction bitmask such as NORTH or EAST."),
        ["step"] = new("Attempts to move a movable atom one step in a direction.", "step(atom, direction)", "step(src, NORTH)", "if(step(enemy, get_dir(enemy, target)))\n    enemy.dir = get_dir(enemy, target)", "The move can fail when blocked or when movement hooks reject it."),
        ["step_to"] = new("Moves a movable atom one step toward a target.", "step_to(atom, target, delay)", "step_to(src, target)", "step_to(guard, intruder, 2)", "Repeated pursuit can be implemented with walk_to()."),
        ["step_towards"] = new("Moves a movable atom one step in the direction of a target.", "step_towards(atom, target)", "step_towards(src, usr)", "if(get_dist(src, target) > 1) step_towards(src, target)", "Direction and collision handling use the world movement rules."),
        ["step_away"] = new("Moves a movable atom one step away from a target.", "step_away(atom, target)", "step_away(src, threat)", "if(get_dist(src, threat) < 4) step_away(src, threat)", "Movement may fail when all retreat directions are blocked."),
        ["step_rand"] = new("Attempts a random one-step move for a movable atom.", "step_rand(atom)", "step_rand(src)", "for(var/i = 1, i <= 3, i++)\n    step_rand(critter)", "The selected move is subject to collision and movement hooks."),
        ["alert"] = new("Shows a message dialog and returns the selected button.", "alert(user, message, title, button1, button2, button3)", "var/answer = alert(usr, \"Save your work?\", \"Confirm\", \"Save\", \"Cancel\")", "if(alert(usr, \"Delete this item?\", \"Confirm\", \"Delete\", \"Keep\") == \"Delete\")\n    del(src)", "Available buttons and window behavior depend on the active client host."),
        ["prompt"] = new("Displays a prompt with a message and returns the user's response.", "prompt(user, message, title, default)", "var/name = prompt(usr, \"What is your name?\", \"Profile\", usr.name)", "var/answer = prompt(usr, \"Enter a number\", \"Configure\", 1) as num\nif(isnum(answer)) set_limit(answer)", "Use input() when a typed choice or list of options is needed."),
        ["input"] = new("Requests a value from a user, optionally constrained by a type or choice list.", "input(user, message, title, default) as type in choices", "var/name = input(usr, \"Name?\") as text", "var/target = input(usr, \"Choose a target\") as null|mob in view()\nif(target) target << \"Selected\"", "The as clause can restrict accepted values."),
        ["browse"] = new("Displays HTML or text in a named client browser window.", "browse(user, html, options)", "usr << browse(\"<b>Hello</b>\", \"window=help\")", "var/html = build_help_page()\nusr << browse(html, \"window=help;size=600x400\")", "Encode untrusted values before placing them into HTML."),
        ["output"] = new("Sends a value to a named client output control.", "output(value, control)", "output(\"Ready\", \"status\")", "for(var/mob/M in world)\n    output(M.name, \"players\")", "This proc targets interface controls configured by the client skin."),
        ["text2path"] = new("Converts text containing a type path or proc path into a path value.", "text2path(text)", "var/typepath = text2path(\"/obj/item/key\")\nvar/item = new typepath", "var/proc_path = text2path(configured_proc)\nif(ispath(proc_path)) call(src, proc_path)()", "Validate paths before constructing or invoking them."),
        ["params2list"] = new("Parses URL-style parameter text into an associative list.", "params2list(text)", "var/list/params = params2list(\"name=Ada&level=3\")\nworld << params[\"name\"]", "client/Topic(href, list/href_list)\n    var/list/parsed = params2list(href)\n    return handle_action(parsed)", "Input text is decoded according to the parameter format."),
        ["list2params"] = new("Encodes an associative list as URL-style parameter text.", "list2params(list)", "var/list/data = list(\"name\" = \"Ada\")\nworld << list2params(data)", "var/href = \"?\" + list2params(list(\"action\" = \"open\", \"id\" = item.id))", "Use params2list() to parse the resulting text."),
        ["json_encode"] = new("Serializes supported values to JSON text.", "json_encode(value)", "var/text/json = json_encode(list(\"name\" = \"Ada\", \"level\" = 3))", "var/text/response = json_encode(list(\"ok\" = 1, \"items\" = inventory))\nworld << response", "Only values supported by the runtime can be encoded."),
        ["json_decode"] = new("Parses JSON text into DM values.", "json_decode(text)", "var/list/data = json_decode(\"{\\\"level\\\":3}\")", "var/list/response = json_decode(file2text(\"cache/response.json\"))\nif(response[\"ok\"]) load_items(response[\"items\"])", "Validate external data and expected field types after parsing."),
        ["md5"] = new("Returns the MD5 digest of text or file data.", "md5(value)", "world << md5(\"hello\")", "var/digest = md5(file2text(path))\nworld.log << digest", "A hash is not encryption or a secure password storage scheme."),
        ["sha1"] = new("Returns the SHA-1 digest of text or file data.", "sha1(value)", "world << sha1(\"hello\")", "var/digest = sha1(serialized_record)\nworld.log << digest", "A hash is not encryption or a secure password storage scheme."),
        ["isfile"] = new("Tests whether a value represents a file resource.", "isfile(value)", "world << isfile(file(\"data.txt\"))", "if(isfile(upload))\n    process_upload(upload)", "Use fexists() to test whether a path exists."),
        ["isicon"] = new("Tests whether a value represents an icon or icon resource.", "isicon(value)", "world << isicon('player.dmi')", "if(isicon(candidate_icon))\n    src.icon = candidate_icon", "The check does not validate that the resource has a particular state."),
        ["ismob"] = new("Tests whether a value is a mob.", "ismob(value)", "if(ismob(target)) target << \"Hello\"", "if(ismob(atom) && atom.client)\n    notify_player(atom)", "Use istype() when checking for a specific subtype."),
        ["isobj"] = new("Tests whether a value is an object atom.", "isobj(value)", "if(isobj(target)) world << target.name", "if(isobj(atom) && atom.density)\n    handle_obstacle(atom)", "Use istype() when checking for a specific subtype."),
        ["isturf"] = new("Tests whether a value is a turf.", "isturf(value)", "if(isturf(location)) world << location.x", "if(isturf(atom.loc))\n    update_map_tile(atom.loc)", "Use istype() when checking for a custom turf subtype."),
        ["isarea"] = new("Tests whether a value is an area.", "isarea(value)", "if(isarea(location)) world << location.name", "if(isarea(atom.loc))\n    apply_area_rules(atom.loc)", "Use istype() when checking for a custom area subtype."),
        ["isclient"] = new("Tests whether a value is a client.", "isclient(value)", "if(isclient(usr.client)) world << \"Connected\"", "if(isclient(connection) && connection.mob)\n    notify_player(connection.mob)", "A client represents a connected user session.")
    };

    /// <summary>
    /// Yields one topic per distinct name, in the order the caller supplies them. Because the
    /// method uses yield return, none of its body runs until the caller starts enumerating, and
    /// that includes the registry initialization. Each new enumeration repeats the whole pass,
    /// including rebuilding the type-method set.
    /// </summary>
    public static IEnumerable<ReferenceTopic> Create(IEnumerable<string> names)
    {
        // Runs before the registry is queried on the next line, so GetAllTypes and Get read an
        // initialized registry.
        TypeRegistry.EnsureInitialized();
        // Collects every proc and verb name declared on any registered type into one
        // case-insensitive set. A path whose Get returns null contributes nothing. The set is used
        // only by the capitalized-name check below.
        var typeMethods = TypeRegistry.GetAllTypes().SelectMany(path => TypeRegistry.Get(path) is { } definition ? definition.Procs.Keys.Concat(definition.Verbs.Keys) : Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Names differing only in case collapse to the first spelling seen, so "Abs" followed by
        // "abs" yields a single topic titled "Abs()". That topic still finds the "abs" entry,
        // because Entries ignores case.
        foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The names "." and ".." are dropped outright and get no page.
            if (name is "." or "..") continue;
            // A name is skipped when its first character is uppercase and it matches a proc or
            // verb on some registered type. For example, "New" is left out when any type declares
            // "new". A lowercase name such as "step" is kept even if a type defines a proc of that
            // name, because only the first character's case is tested.
            if (name.Length > 0 && char.IsUpper(name[0]) && typeMethods.Contains(name))
                continue;
            // Topic id: "step_to" becomes "builtin-step-to" and "replacetextEx" becomes
            // "builtin-replacetextex".
            var slug = "builtin-" + Slug(name);
            // Uses the hand-written entry when there is one. Otherwise MakeFallback builds an
            // entry from the catalog signature, or from the name alone if the catalog has none.
            var entry = Entries.TryGetValue(name, out var value) ? value : MakeFallback(name);
            // The catalog signature is fetched even when a hand-written entry exists, because its
            // parameter list takes priority and it supplies the declared return type. Null here
            // means the catalog has no entry under this name.
            var signature = DmLiveAnalyzer.BuiltinSignatures.TryGetValue(name, out var s) ? s : null;
            // Parameter bullets come from the catalog's parameter list when present, and otherwise
            // from parsing the entry's format text. Each bullet label drops trailing '?' marks. A
            // parameter counts as optional when the catalog documentation contains its cleaned
            // name followed by '?', or when the raw name ends in '?'. For example, a catalog
            // parameter "end?" becomes "end: the upper bound or end position; ...; optional". When
            // there is no signature, the documentation test compares null with true and gives
            // false, so only a '?' suffix can mark the parameter optional.
            var parameterLines = (signature?.Parameters.ToArray() ?? ParseParameters(entry.Signature)).Select(parameter => (ContentLine)new BulletContentLine(parameter.TrimEnd('?') + ": " + DescribeParameter(name, parameter, signature?.Documentation.Contains(parameter.TrimEnd('?') + "?", StringComparison.OrdinalIgnoreCase) == true))).ToArray();
            // Sections are added in a fixed order: Format, What it does, Parameters, exactly one
            // of "Signature status" or "Return value", the two examples, and Availability.
            // "Signature status" appears only when both the catalog and Entries lack the name.
            // Otherwise "Return value" quotes the catalog return type, or refers back to the notes
            // when only a hand-written entry exists. An empty parameter array, such as from a
            // catalog signature with no parameters, is replaced by one sentence saying the call
            // takes none.
            yield return new ReferenceTopic
            {
                Id = slug, Title = name + "()", Summary = entry.Summary, SeeAlso = Related(name),
                Categories = { "builtins" }, Sections =
                {
                    new("Format", [new ParagraphContentLine(entry.Signature)]),
                    new("What it does", [new ParagraphContentLine(entry.Summary), new ParagraphContentLine(entry.Notes)]),
                    new("Parameters", parameterLines.Length == 0 ? [new ParagraphContentLine("This procedure takes no parameters in the documented call form.")] : parameterLines),
                    signature is null && !Entries.ContainsKey(name) ? new Section("Signature status", [new ParagraphContentLine("This built-in is registered by the runtime, but neither the editor signature catalog nor the hand-authored reference defines its parameter names or return type. The generic argument label in the format is a placeholder, not a literal argument name. Check the runtime implementation before relying on a call shape.")]) : new Section("Return value", [new ParagraphContentLine(signature is null ? "See the summary and notes above; the hand-authored entry documents the behavior, but the signature catalog does not declare a return type." : "The editor signature catalog declares the return type as " + signature.ReturnType + ".")]),
                    new("Beginner example", [new CodeContentLine(entry.Beginner)]),
                    new("Expert example", [new CodeContentLine(entry.Expert)]),
                    new("Availability", [new ParagraphContentLine("This entry is generated from Craft++'s built-in name registry. Registration does not by itself guarantee full behavioral compatibility; consult the related runtime implementation when exact behavior matters.")])
                }
            };
        }
    }

    /// <summary>
    /// Builds an Entry for a name absent from Entries. With a catalog signature, the text is cut
    /// out of the catalog documentation and parameter list. Without one, the name is sorted into a
    /// broad area by fixed name lists, and every field says the call shape is undeclared.
    /// </summary>
    private static Entry MakeFallback(string name)
    {
        if (DmLiveAnalyzer.BuiltinSignatures.TryGetValue(name, out var signature))
        {
            // The code below expects documentation of the form "format — purpose" but still
            // produces text when the dash is absent.
            var doc = signature.Documentation;
            // The purpose is the documentation after the first " — ", skipping its three
            // characters, so "foo(a, b) — Does X." gives "Does X.". Without that separator, the
            // purpose becomes a generic sentence naming the declared return type, such as "foo is
            // a T built-in procedure.".
            var purpose = doc.Contains(" — ", StringComparison.Ordinal) ? doc[(doc.IndexOf(" — ", StringComparison.Ordinal) + 3)..] : name + " is a " + signature.ReturnType + " built-in procedure.";
            // Searches for the dash character alone. A dash without surrounding spaces therefore
            // still splits off the format, even though the purpose above has already fallen back
            // to the generic sentence.
            var split = doc.IndexOf('—');
            // The format is the trimmed text before the dash, "foo(a, b)" in the example above.
            // Without a dash, it is rebuilt from the name and the catalog parameters joined with
            // ", ".
            var format = split >= 0 ? doc[..split].Trim() : name + "(" + string.Join(", ", signature.Parameters) + ")";
            var sampleArguments = signature.Parameters.Where(static p => p != "...").Select(static p => "/* " + p + " */");
            var expression = name + "(" + string.Join(", ", sampleArguments) + ")";
            // The Beginner example assigns the call to a variable, and the Expert example wraps it
            // in a proc named use_ plus the built-in's name. The notes put "Returns T." before the
            // full documentation, so the return type is stated even when the documentation omits
            // it.
            return new(purpose, format, "// Replace each placeholder with a value of the documented kind.\nvar/result = " + expression, $"proc/use_{name}()\n    // Check inputs before using this result.\n    var/result = {expression}\n    return result", "Returns " + signature.ReturnType + ". " + doc);
        }
        // The name lists below are compared in lowercase, so "WinSet" and "winset" land in the
        // same area.
        var normalized = name.ToLowerInvariant();
        // Lists are tested top to bottom and the first match wins. For instance, "walk_to" gives
        // "atom movement" and "savefile" gives "savefile data". Any unlisted name gets "language
        // or runtime utility".
        var area = normalized is
                "browse" or "output" or "winget" or "winset" or "browse_rsc" or "winclone" or "winexists" or "winshow" ? "client interface and output"
            : normalized is
                "fcopy_rsc" or "file2text" or "text2file" or "fexists" or "fcopy" or "flist" or "ftime" or "fdel" or "file" ? "file and resource access"
            : normalized is
                "step_away" or "walk_away" or "step_rand" or "walk_rand" or "step_to" or "walk_to" or "step" or "walk" or "step_towards" or "walk_towards" ? "atom movement"
            : normalized is
                "matrix" or "vector" or "pixloc" or "image" or "sound" or "flick" or "icon" or "rgba" or "rgb" ? "visual, audio, or spatial data"
            : normalized is
                "prompt" or "alert" or "input" ? "interactive input"
            : normalized is
                "unlock" or "exporttext" or "importtext" or "savefile" or "flush" or "write" or "read" or "lock" ? "savefile data"
            : "language or runtime utility";
        // Generic entry for a name with neither a hand-written entry nor a catalog signature. Its
        // format "name(arguments...)" parses to the single parameter "arguments...".
        // DescribeParameter recognizes that parameter, so these topics still show one bullet.
        // Create pairs them with the "Signature status" section.
        return new(
            $"The {name} built-in provides {area} functionality in the Craft++ runtime.",
            name + "(arguments...)",
            "// Call shape is runtime-specific; confirm the arguments before use.\n// " + name + "(value, ...)",
            "proc/use_" + name + "(value)\n    // This registered name has no editor signature entry.\n    // Confirm accepted arguments and return value in the runtime implementation.\n    return value",
            "The name is registered, but this reference cannot infer a safe signature from the name alone. Argument order, optional values, side effects, and return type are not declared in the editor signature catalog; inspect the runtime implementation before relying on them.");
    }

    /// <summary>
    /// Extracts parameter names from a format string. It takes the text between the first '(' and
    /// the last ')' and splits it on commas. It is used only when the catalog has no signature for
    /// the name.
    /// </summary>
    private static string[] ParseParameters(string signature)
    {
        var open = signature.IndexOf('(');
        var close = signature.LastIndexOf(')');
        // A missing '(' yields no parameters. So does a ')' placed at or before the position right
        // after the '(': in "foo()", open is 3 and close is 4, so close <= open + 1 holds. A
        // format whose only ')' precedes its '(' also ends here.
        if (open < 0 || close <= open + 1) return [];
        // Entries are trimmed and blanks removed. "clamp(value, minimum, maximum)" yields value,
        // minimum, maximum, and "max(value1, value2, ...)" keeps "..." as its own entry.
        return signature[(open + 1)..close].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Returns a one-line meaning for a parameter, followed by an optional or required marker. The
    /// meaning depends only on the cleaned parameter name.
    /// </summary>
    private static string DescribeParameter(string proc, string parameter, bool optional)
    {
        // Cleaning strips surrounding whitespace, trailing '?' and leading '$', so " $path? " is
        // matched as "path".
        var clean = parameter.Trim().TrimEnd('?').TrimStart('$');
        // The lowercase cleaned name is matched against fixed synonym groups, so "Minimum" and
        // "low" share one description. "x", "y" and "z" reuse the name in uppercase, giving "the X
        // coordinate or component". Unrecognized names fall through to a generic sentence that
        // repeats the name: "comparator" gives "the comparator argument (see the procedure
        // description for its role)".
        string meaning = clean.ToLowerInvariant() switch
        {
            "low" or "min" or "minimum" or "start" => "the lower bound or first position to consider",
            "max" or "end" or "maximum" or "high" => "the upper bound or end position; check the procedure format for whether it is inclusive",
            "num" or "value" or "number" or "amount" or "n" => "the value the procedure operates on",
            "message" or "text" or "body" or "string" or "t" => "the text or content to process",
            "items" or "list" or "l" => "the list or collection to process",
            "file" or "path" or "filename" => "the file resource or path used by the operation",
            "usr" or "user" or "player" => "the client or mob that receives or performs the operation",
            "obj" or "ref" or "atom" or "object" or "target" => "the object or atom the operation acts on",
            "dir" or "direction" => "the direction, usually a DM direction constant such as NORTH",
            "delay" or "time" or "duration" => "the duration; DM delays are commonly measured in deciseconds",
            "type" or "typepath" => "the type path used to identify or construct a type",
            "options" or "format" or "params" => "formatting or option text interpreted by this procedure",
            "needle" => "the text or value to search for",
            "haystack" => "the text or collection searched",
            "replacement" => "the value substituted for a match",
            "x" or "y" or "z" => "the " + clean.ToUpperInvariant() + " coordinate or component",
            "..." or "arguments..." => "one or more arguments accepted by this procedure; their count and meaning are not declared here",
            _ => "the " + clean + " argument (see the procedure description for its role)"
        };
        // The parameter is optional when the caller found it marked with '?' in the catalog
        // documentation, or when the raw parameter still ends with '?'. The raw value is checked
        // because the cleaning above removed the mark. Otherwise the text says it is required in
        // this call form.
        return meaning + (optional || parameter.EndsWith("?", StringComparison.Ordinal) ? "; optional" : "; required in this call form");
    }

    /// <summary>
    /// Builds SeeAlso as a comma-separated list of topic ids. Two ids always lead, then groups are
    /// appended by substring and exact-name tests on the lowercase name. A name can hit several
    /// groups, and the list can contain the name itself; "rand", for example, lists "rand".
    /// </summary>
    private static string Related(string name)
    {
        var list = name.ToLowerInvariant();
        // These two ids start every list, ahead of any group matched below.
        var related = new List<string> { "builtins-index", "proc" };
        // Local helper that appends to the shared list without removing duplicates; duplicates are
        // removed only at the end.
        void Add(params string[] values) => related.AddRange(values);
        // Text group: "text2num", "params2list" and "json_encode" all match here by substring.
        if (list.Contains("text") || list.Contains("ascii") || list.Contains("params") || list.Contains("json")) Add("copytext", "findtext", "text2num", "num2text", "url_encode", "html_encode");
        // File group, entered by "file", by "resource", or by any name starting with "f". So
        // "findtext" and "filter" also gain these file topics, in addition to their text or list
        // topics.
        if (list.Contains("file") || list.StartsWith("f") || list.Contains("resource")) Add("file", "fexists", "fcopy", "fdel", "file2text", "text2file");
        // Movement and spatial group: "step_to" matches through "step", and any name containing
        // "bound" or "hear" is included as well.
        if (list.Contains("step") || list.Contains("walk") || list.Contains("view") || list.Contains("hear") || list.Contains("bound")) Add("mob", "obj", "turf", "locate", "view", "range");
        if (list.Contains("icon") || list.Contains("image") || list.Contains("sound") || list.Contains("color") || list.Contains("matrix")) Add("icon", "image", "sound", "matrix", "color");
        // Interface group: "win" catches names such as "winset" and "winget", and "stat" catches
        // "statpanel".
        if (list.Contains("input") || list.Contains("browse") || list.Contains("win") || list.Contains("stat") || list.Contains("output")) Add("client", "world", "browse", "input", "statpanel");
        // List group, mixing a substring test ("list", which also matches "params2list") with
        // exact names for the callback procs.
        if (list.Contains("list") || list is "sort" or "filter" or "map" or "reduce" or "pick") Add("list", "for", "in", "operator-index");
        // Numeric and random group; "rand" also catches "step_rand".
        if (list.Contains("rand") || list.Contains("prob") || list is "min" or "max" or "round" or "abs" or "sin" or "cos") Add("pick", "rand", "prob", "operator-add", "operator-multiply");
        // Type and object group, matched by exact name only.
        if (list is "new" or "del" or "call" or "initial" or "typesof" or "istype") Add("datum", "mob", "obj", "type-inheritance", "var");
        // Dialog procs add mob, client and world. "input" has already matched the interface group,
        // so client and world appear twice until the Distinct below.
        if (list is "alert" or "prompt" or "input") Add("mob", "client", "world");
        // Distinct keeps first occurrences, so the order follows the group order above. For
        // "input" the result is builtins-index, proc, client, world, browse, input, statpanel,
        // mob.
        return string.Join(",", related.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lowercases the value and turns every character that is not a letter or digit into '-'. Runs
    /// of dashes inside the value are kept, so "a__b" becomes "a--b".
    /// </summary>
    private static string Slug(string value)
    {
        var word = value.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray();
        // Only dashes at the two ends are trimmed, so "_tick_" becomes "tick" while "step_to"
        // keeps its inner dash as "step-to".
        return new string(word).Trim('-');
    }
}
