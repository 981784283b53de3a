/*
 * Implements script built-in procedures over CraftValue objects: the methods of /regex objects,
 * world and geometry queries, math helpers, proc dispatch, and several procs that only print
 * through OutputCallback and return fixed values. TryRegexMethod reads pattern and flags from the
 * regex object and runs .NET Regex. It writes text, match, index, next and group back into that
 * object, so a later global Find depends on state left by the previous call. The block and bounds
 * queries read world size from WorldAccessor and objects from WorldRegistry. Call and CallExt
 * forward to CurrentContext.Interpreter or TryExternalFunction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace codelanguage;

public static partial class BuiltinProcs
{
    /// <summary>
    /// Returns false when the value is not a /regex instance or the method name is unknown, so the
    /// caller can try other dispatch. It returns true otherwise, even when an ArgumentException is
    /// caught and result is null. Every stored index is 1-based, and 0 means no match.
    /// </summary>
    public static bool TryRegexMethod(CraftValue regex, string method, List<CraftValue> args, out CraftValue result)
    {
        result = CraftValue.Null();
        if (!IsInstanceOfType(regex, "/regex")) return false;
        var pattern = regex.GetVar("pattern")?.ToString() ?? "";
        var flags = regex.GetVar("flags")?.ToString() ?? "";
        var options = RegexOptions.None;
        // Flags are matched as letters anywhere in the string, in either case. The "g" flag is not
        // mapped to an option; each method checks it on its own.
        if (flags.Contains("i", StringComparison.OrdinalIgnoreCase)) options |= RegexOptions.IgnoreCase;
        if (flags.Contains("m", StringComparison.OrdinalIgnoreCase)) options |= RegexOptions.Multiline;
        var input = args.Count > 0 ? args[0].ToString() : "";
        // This is the text stored by the previous call, read before any branch overwrites it. Find
        // compares it with the new input to decide whether to continue a global search.
        var current = regex.GetVar("text")?.ToString() ?? "";
        try
        {
            switch (method)
            {
                // Match searches the whole input. Index and next are UTF-16 positions plus one:
                // "bc" found in "abc" at offset 1 gives index 2 and next 4.
                case "Match":
                    regex.SetVar("text", CraftValue.FromString(input));
                    var match = Regex.Match(input, pattern, options);
                    regex.SetVar("match", CraftValue.FromString(match.Success ? match.Value : ""));
                    regex.SetVar("index", CraftValue.FromNumber(match.Success ? match.Index + 1 : 0));
                    regex.SetVar("next", CraftValue.FromNumber(match.Success ? match.Index + match.Length + 1 : 0));
                    result = CraftValue.FromBool(match.Success);
                    return true;
                case "Find":
                    // An explicit start index comes from the second argument and is raised to at
                    // least 1.
                    var startByteIndex = Math.Max(1, (args.Count > 1 ? (int)args[1].ToNumber() : 1));
                    // This resumes a global search. It applies when the g flag is set, no start is
                    // passed and the text equals the stored text. The search restarts at the
                    // stored next. If the last search failed, next is 0 and the start moves past
                    // the end of the text.
                    if (flags.Contains("g", StringComparison.OrdinalIgnoreCase) && args.Count <= 1 && string.Equals(current, input, StringComparison.Ordinal))
                    {
                        var nextAfterSearch = (int)(regex.GetVar("next")?.ToNumber() ?? 0);
                        startByteIndex = nextAfterSearch > 0 ? nextAfterSearch : input.Length + 1;
                    }
                    regex.SetVar("text", CraftValue.FromString(input));
                    // The regex runs on the input cut at findEnd, starting at findStart. A match
                    // cannot run past findEnd, but lookbehind can still see text before findStart.
                    // An empty range skips matching and yields Match.Empty.
                    var (findStart, findEnd) = CharRange(args, input.Length, startByteIndex, args.Count > 2 ? (int)args[2].ToNumber() : 0);
                    var foundMatch = findStart < findEnd ? new Regex(pattern, options, TimeSpan.FromSeconds(2)).Match(input[..findEnd], findStart) : Match.Empty;
                    var firstMatch = foundMatch.Success ? foundMatch : null;
                    regex.SetVar("match", CraftValue.FromString(firstMatch?.Value ?? ""));
                    regex.SetVar("index", CraftValue.FromNumber(firstMatch == null ? 0 : firstMatch.Index + 1));
                    regex.SetVar("next", CraftValue.FromNumber(firstMatch == null ? 0 : firstMatch.Index + firstMatch.Length + 1));
                    var group = CraftValue.FromList();
                    // Group 0, the whole match, is skipped. Groups that did not take part add
                    // empty strings, so the list length always equals the number of capture
                    // groups.
                    if (firstMatch != null) foreach (Group groupValue in firstMatch.Groups.Cast<Group>().Skip(1)) group.ListItems.Add(CraftValue.FromString(groupValue.Value));
                    regex.SetVar("group", group);
                    result = CraftValue.FromNumber(firstMatch == null ? 0 : firstMatch.Index + 1);
                    return true;
                // This works like Find, but the start argument and the reported index and next
                // count Unicode scalar values (runes), not UTF-16 units. In "😀a", searching for
                // "a" gives index 2 here, where Find would give 3.
                case "Find_char":
                    regex.SetVar("text", CraftValue.FromString(input));
                    var startCharIndex = Math.Max(1, (args.Count > 1 ? (int)args[1].ToNumber() : 1));
                    if (flags.Contains("g", StringComparison.OrdinalIgnoreCase) && args.Count <= 1 && string.Equals(current, input, StringComparison.Ordinal))
                    {
                        var nextAfterSearch = (int)(regex.GetVar("next")?.ToNumber() ?? 0);
                        startCharIndex = nextAfterSearch > 0 ? nextAfterSearch : input.EnumerateRunes().Count() + 1;
                    }
                    // This turns the rune-based start into a UTF-16 offset by summing the lengths
                    // of the first start-1 runes. Start 2 on "😀a" sums 2 and begins at offset 2.
                    // The result is clamped to the input length.
                    var findCharStart = Math.Clamp(input.EnumerateRunes().Take(startCharIndex - 1).Sum(rune => rune.Utf16SequenceLength), 0, input.Length);
                    // This branch has no end bound. A start at or past the end gives no match, so
                    // an empty match at the very end is never reported.
                    var foundCharMatch = findCharStart < input.Length ? new Regex(pattern, options, TimeSpan.FromSeconds(2)).Match(input, findCharStart) : Match.Empty;
                    var charMatch = foundCharMatch.Success ? foundCharMatch : null;
                    // The UTF-16 match position becomes a rune count by counting the runes in the
                    // prefix before the match, then adding one.
                    var charIndex = charMatch is null ? 0 : input[..charMatch.Index].EnumerateRunes().Count() + 1;
                    var charNext = charMatch is null ? 0 : input[..(charMatch.Index + charMatch.Length)].EnumerateRunes().Count() + 1;
                    regex.SetVar("match", CraftValue.FromString(charMatch?.Value ?? ""));
                    regex.SetVar("index", CraftValue.FromNumber(charIndex));
                    regex.SetVar("next", CraftValue.FromNumber(charNext));
                    var charGroup = CraftValue.FromList();
                    if (charMatch != null) foreach (Group groupValue in charMatch.Groups.Cast<Group>().Skip(1)) charGroup.ListItems.Add(CraftValue.FromString(groupValue.Value));
                    regex.SetVar("group", charGroup);
                    result = CraftValue.FromNumber(charIndex);
                    return true;
                // Arguments are text, replacement, optional start and optional end. Without g,
                // only the first match in range is replaced, and Match.Result expands
                // substitutions such as $1. With g, every match inside the slice is replaced and
                // the prefix and suffix are spliced back. Anchors then see the slice edges as the
                // string edges.
                case "Replace":
                    var replacement = args.Count > 1 ? args[1].ToString() : "";
                    var isGlobal = flags.Contains("g", StringComparison.OrdinalIgnoreCase);
                    var (replaceFrom, replaceTo) = CharRange(args, input.Length, args.Count > 2 ? (int)args[2].ToNumber() : 1, args.Count > 3 ? (int)args[3].ToNumber() : 0);
                    var replaceRegex = new Regex(pattern, options);
                    var replacedMatch = replaceRegex.Match(input[..replaceTo], replaceFrom);
                    var replaced = !isGlobal ? (!replacedMatch.Success ? input : input[..replacedMatch.Index] + replacedMatch.Result(replacement) + input[(replacedMatch.Index + replacedMatch.Length)..]) : input[..replaceFrom] + replaceRegex.Replace(input[replaceFrom..replaceTo], replacement) + input[replaceTo..];
                    // The stored text is the replaced string, not the input. A following global
                    // Find on the original input therefore starts fresh.
                    regex.SetVar("text", CraftValue.FromString(replaced));
                    regex.SetVar("match", CraftValue.FromString(replacedMatch.Success ? replacedMatch.Value : ""));
                    regex.SetVar("index", CraftValue.FromNumber(replacedMatch.Success ? replacedMatch.Index + 1 : 0));
                    regex.SetVar("next", CraftValue.FromNumber(replacedMatch.Success ? replacedMatch.Index + replacedMatch.Length + 1 : 0));
                    result = CraftValue.FromString(replaced);
                    return true;
                // This ignores any start and end arguments and always works on the whole input.
                // Index and next are reported as rune counts, while the splice itself uses UTF-16
                // offsets.
                case "Replace_char":
                    var replacementCharacter = args.Count > 1 ? args[1].ToString() : "";
                    var isCharacterGlobal = flags.Contains("g", StringComparison.OrdinalIgnoreCase);
                    var characterMatch = Regex.Match(input, pattern, options);
                    var characterReplaced = !isCharacterGlobal ? (!characterMatch.Success ? input : input[..characterMatch.Index] + characterMatch.Result(replacementCharacter) + input[(characterMatch.Index + characterMatch.Length)..]) : Regex.Replace(input, pattern, replacementCharacter, options);
                    regex.SetVar("text", CraftValue.FromString(characterReplaced));
                    regex.SetVar("match", CraftValue.FromString(characterMatch.Success ? characterMatch.Value : ""));
                    // "😀xb" with pattern "b" matches at UTF-16 offset 3. Two runes come before it,
                    // so index becomes 3 and next becomes 4.
                    regex.SetVar("index", CraftValue.FromNumber(characterMatch.Success ? input[..characterMatch.Index].EnumerateRunes().Count() + 1 : 0));
                    regex.SetVar("next", CraftValue.FromNumber(characterMatch.Success ? input[..(characterMatch.Index + characterMatch.Length)].EnumerateRunes().Count() + 1 : 0));
                    result = CraftValue.FromString(characterReplaced);
                    return true;
                case "Split":
                    result = CraftValue.FromList();
                    // Regex.Split also puts text captured by parenthesised groups into the result.
                    // Split leaves the object's stored vars untouched.
                    foreach (var part in Regex.Split(input, pattern, options)) result.ListItems.Add(CraftValue.FromString(part));
                    return true;
                case "New": // new /regex(pattern, flags) or new /regex(other): set up as regex() builds one
                    var built = ExecuteRegex(args);
                    // Only pattern and flags are copied from the value ExecuteRegex builds. Text,
                    // match, index and next already on this object stay as they were.
                    regex.SetVar("pattern", built.GetVar("pattern")!); regex.SetVar("flags", built.GetVar("flags")!);
                    result = regex;
                    return true;
                default:
                    return false;
            }
        }
        catch (ArgumentException)
        {
            // ArgumentException covers invalid patterns and out-of-range slices and indices,
            // because ArgumentOutOfRangeException derives from it. The script sees null instead of
            // an error.
            result = CraftValue.Null();
            return true;
        }
    }

    /// <summary>
    /// No connection is made. It reports host:port through OutputCallback and returns false only
    /// when no host is given. The port defaults to 0.
    /// </summary>
    private static CraftValue ExecuteLink(List<CraftValue> args)
    {
        if (args.Count == 0) return CraftValue.FromBool(false);
        var host = args[0].ToString();
        var port = args.Count > 1 ? (int)args[1].ToNumber() : 0;
        OutputCallback?.Invoke($"[link] Connecting to {host}:{port}");
        return CraftValue.FromBool(true);
    }
    /// <summary>
    /// Unlink, Export and Import only print a fixed message and return true.
    /// </summary>
    private static CraftValue ExecuteUnlink(List<CraftValue> args) { OutputCallback?.Invoke("[unlink] Disconnected"); return CraftValue.FromBool(true); }
    private static CraftValue ExecuteExport(List<CraftValue> args) { OutputCallback?.Invoke("[Export] World state exported"); return CraftValue.FromBool(true); }
    private static CraftValue ExecuteImport(List<CraftValue> args) { OutputCallback?.Invoke("[Import] World state imported"); return CraftValue.FromBool(true); }
    /// <summary>
    /// Only the first argument is printed, and nothing is printed when there are no arguments.
    /// </summary>
    private static CraftValue ExecuteDebug(List<CraftValue> args) { if (args.Count > 0) OutputCallback?.Invoke("[DEBUG] " + args[0].ToString()); return CraftValue.Null(); }
    /// <summary>
    /// The reported time is always 0.000s and the return value is always 0.
    /// </summary>
    private static CraftValue ExecuteProfile(List<CraftValue> args) { var name = args.Count > 0 ? args[0].ToString() : "main"; OutputCallback?.Invoke($"[profile] {name}: 0.000s"); return CraftValue.FromNumber(0); }

    /// <summary>
    /// The order matters. First it records whether the target is the world's current area, before
    /// its vars are wiped. Then it removes the target from its container's contents and detaches
    /// its children. It runs the script Del proc while the object is still intact, then unregisters
    /// it and clears it in place.
    /// </summary>
    private static CraftValue ExecuteDel(List<CraftValue> args)
    {
        if (args.Count == 0 || args[0].Type == "null") return CraftValue.Null();
        var target = args[0];
        var root = WorldAccessor?.Invoke();
        var deletingCurrentArea = ReferenceEquals(root?.GetVar("area"), target);
        var loc = target.GetVar("loc");
        var locationContents = loc?.GetVar("contents");
        // Removal compares by reference, so a different object that only looks equal stays in the
        // list.
        if (locationContents?.Type == "list") locationContents.ListItems.RemoveAll(item => ReferenceEquals(item, target));
        var contents = target.GetVar("contents");
        if (contents?.Type == "list")
        {
            // Children stay alive and registered, but their loc becomes null and the target's
            // contents list is emptied.
            foreach (var item in contents.ListItems.ToList()) item.SetVar("loc", CraftValue.Null());
            contents.ListItems.Clear();
        }
        if (target.GetProc("Del") != null && CurrentContext?.Interpreter != null)
            CurrentContext.Interpreter.InvokeProcOnObject(target, "Del", new List<CraftValue>()).GetAwaiter().GetResult();
        WorldRegistry.Unregister(target);
        // The same instance is mutated instead of being replaced. Every other variable holding
        // this object therefore now sees type "null" with no vars or procs.
        target.RawValue = null; target.Vars.Clear(); target.Procs.Clear(); target.ListItems.Clear(); target.Type = "null";
        if (deletingCurrentArea && root != null) root.SetVar("area", TypeRegistry.Instantiate("/area"));
        return CraftValue.Null();
    }
    /// <summary>
    /// Arguments are read as key, value pairs, and a trailing unpaired argument is ignored. Keys
    /// are stringified, and a repeated key keeps the last value but appears only once in ListItems.
    /// For alist("a",1,"b",2,"a",3), items are [a,b] and a maps to 3.
    /// </summary>
    private static CraftValue ExecuteAlist(List<CraftValue> args)
    {
        var result = CraftValue.FromList();
        result.IsAlist = true;
        for (var index = 0; index + 1 < args.Count; index += 2)
        {
            var key = args[index].ToString();
            result.ListAssociative[key] = args[index + 1];
            if (!result.ListItems.Any(item => item.ToString().Equals(key, StringComparison.Ordinal)))
                result.ListItems.Add(args[index]);
        }
        return result;
    }
    /// <summary>
    /// The result is in degrees. Input outside -1..1 yields NaN from Math.Acos.
    /// </summary>
    private static CraftValue ExecuteArccos(List<CraftValue> args) => CraftValue.FromNumber(args.Count == 0 ? 0 : Math.Acos(args[0].ToNumber()) * 180 / Math.PI);
    private static CraftValue ExecuteArcsin(List<CraftValue> args) => CraftValue.FromNumber(args.Count == 0 ? 0 : Math.Asin(args[0].ToNumber()) * 180 / Math.PI);
    private static CraftValue ExecuteArctan(List<CraftValue> args)
    {
        if (args.Count == 0) return CraftValue.FromNumber(0);
        if (args.Count >= 2)
        {
            var x = args[0].ToNumber(); var y = args[1].ToNumber(); // arctan(x, y): the angle of the vector (x, y)
            // Math.Atan2 takes y first, so arctan(0, 1) gives 90 and arctan(-1, 0) gives 180.
            return CraftValue.FromNumber(x == 0 && y == 0 ? 0 : Math.Atan2(y, x) * 180 / Math.PI);
        }
        return CraftValue.FromNumber(Math.Atan(args[0].ToNumber()) * 180 / Math.PI);
    }
    /// <summary>
    /// This makes a shallow copy. The new list holds the same item references and associative
    /// entries, and a non-list argument gives an empty list.
    /// </summary>
    private static CraftValue ExecuteArglist(List<CraftValue> args)
    {
        if (args.Count == 0 || args[0].Type != "list") return CraftValue.FromList();
        var result = CraftValue.FromList();
        result.ListItems.AddRange(args[0].ListItems);
        foreach (var item in args[0].ListAssociative) result.ListAssociative[item.Key] = item.Value;
        return result;
    }
    /// <summary>
    /// Without arguments it returns the running proc's arguments through ArgumentsAccessor, or an
    /// empty list when no accessor is set. With arguments it returns them as a list.
    /// </summary>
    private static CraftValue ExecuteArguments(List<CraftValue> args)
    {
        var result = CraftValue.FromList();
        if (args.Count == 0)
        {
            var accessorArguments = CurrentContext?.ArgumentsAccessor?.Invoke();
            if (accessorArguments != null) result.ListItems.AddRange(accessorArguments);
        }
        else result.ListItems.AddRange(args);
        return result;
    }
    private static CraftValue ExecuteAssert(List<CraftValue> args)
    {
        // A missing or falsy first argument throws a RuntimeError, with the optional second
        // argument as the message. Success returns 1.
        if (args.Count == 0 || !IsTruthy(args[0])) throw new RuntimeError(args.Count > 1 ? args[1].ToString() : "Assertion failed.");
        return CraftValue.FromNumber(1);
    }
    private static CraftValue ExecuteBlend(List<CraftValue> args)
    {
        if (args.Count == 0) return CraftValue.Null();
        if (args[0].Type is "/icon" or "/image") return BlendIcon(args);
        // Icons and images go to BlendIcon. Any pair that is not two /color values returns the
        // first argument unchanged.
        if (args[0].Type != "/color" || args.Count < 2 || args[1].Type != "/color") return args[0];
        var amount = args.Count > 2 ? Math.Clamp(args[2].ToNumber(), 0, 1) : .5;
        var result = new CraftValue("/color");
        foreach (var field in new[] { "r", "g", "b", "a" })
        {
            var first = args[0].GetVar(field)?.ToNumber() ?? 0; var second = args[1].GetVar(field)?.ToNumber() ?? 0;
            // Each channel is interpolated linearly, and a missing channel counts as 0. For r 0
            // and 200 with amount .25, the result is 50.
            result.SetVar(field, CraftValue.FromNumber(first + ((second - first) * amount)));
        }
        return result;
    }
    /// <summary>
    /// It accepts two corner objects whose Type starts with "/", read from their x, y and z vars.
    /// It also accepts three to six numbers, where missing or null end coordinates default to the
    /// start. The corners are put in order before use.
    /// </summary>
    private static CraftValue ExecuteBlock(List<CraftValue> args)
    {
        var result = CraftValue.FromList();
        int fromX, fromY, fromZ, toX, toY, toZ;
        if (args.Count >= 2 && args[0].Type.StartsWith("/", StringComparison.Ordinal) && args[1].Type.StartsWith("/", StringComparison.Ordinal))
        { fromX = (int)(args[0].GetVar("x")?.ToNumber() ?? 0); fromY = (int)(args[0].GetVar("y")?.ToNumber() ?? 0); fromZ = (int)(args[0].GetVar("z")?.ToNumber() ?? 0); toX = (int)(args[1].GetVar("x")?.ToNumber() ?? 0); toY = (int)(args[1].GetVar("y")?.ToNumber() ?? 0); toZ = (int)(args[1].GetVar("z")?.ToNumber() ?? 0); }
        else if (args.Count >= 3)
        { fromX = (int)args[0].ToNumber(); fromY = (int)args[1].ToNumber(); fromZ = (int)args[2].ToNumber(); toX = args.Count > 3 && args[3].Type != "null" ? (int)args[3].ToNumber() : fromX; toY = args.Count > 4 && args[4].Type != "null" ? (int)args[4].ToNumber() : fromY; toZ = args.Count > 5 && args[5].Type != "null" ? (int)args[5].ToNumber() : fromZ; }
        else return result;
        var minX = Math.Min(fromX, toX); var maxX = Math.Max(fromX, toX); var minY = Math.Min(fromY, toY); var maxY = Math.Max(fromY, toY); var minZ = Math.Min(fromZ, toZ); var maxZ = Math.Max(fromZ, toZ);
        var root = WorldAccessor?.Invoke();
        var maxX2 = (int)(root?.GetVar("maxx")?.ToNumber() ?? 0);
        var maxY2 = (int)(root?.GetVar("maxy")?.ToNumber() ?? 0);
        var maxZ2 = (int)(root?.GetVar("maxz")?.ToNumber() ?? 1);
        // When the world has no positive maxx or maxy, the limits are widened to the largest
        // coordinates among registered turfs. maxz defaults to 1.
        if (root == null || maxX2 <= 0 || maxY2 <= 0)
        {
            var turfs = WorldRegistry.GetAll().Where(value => TypeRegistry.IsSubtypeOf(value.Type, "/turf")).ToArray();
            if (turfs.Length > 0) { maxX2 = Math.Max(maxX2, turfs.Max(t => (int)(t.GetVar("x")?.ToNumber() ?? 0))); maxY2 = Math.Max(maxY2, turfs.Max(t => (int)(t.GetVar("y")?.ToNumber() ?? 0))); maxZ2 = Math.Max(maxZ2, turfs.Max(t => (int)(t.GetVar("z")?.ToNumber() ?? 1))); }
        }
        // Any corner outside 1..limit returns an empty list instead of a clipped one.
        if (minX < 1 || minY < 1 || minZ < 1 || maxX > maxX2 || maxY > maxY2 || maxZ > maxZ2) return result;
        // x varies fastest, then y, then z. block(1,1,1,2,2,1) yields (1,1), (2,1), (1,2), (2,2).
        // Positions where no turf comes back are skipped.
        for (var z = minZ; z <= maxZ; z++) for (var y = minY; y <= maxY; y++) for (var x = minX; x <= maxX; x++) { var turf = WorldRegistry.GetOrCreateTurfAt(x, y, z); if (turf != null) result.ListItems.Add(turf); }
        return result;
    }
    /// <summary>
    /// It tests boxes in pixel space, with tiles 32 pixels wide. Overlap is strict, so boxes that
    /// only touch do not count. A reference at x=2 spans 32..64, and an object at x=3 starts at 64,
    /// so it is excluded.
    /// </summary>
    private static CraftValue ExecuteBounds(List<CraftValue> args, bool excludeReference)
    {
        var result = CraftValue.FromList();
        double left, top, right, bottom, z;
        CraftValue? reference = null;

        if (args.Count >= 5 && args[0].Type is "num" or "text")
        {
            // In the numeric form, x and y are 1-based pixel positions, so x=1 gives left 0. They
            // are not multiplied by 32.
            left = args[0].ToNumber() - 1;
            top = args[1].ToNumber() - 1;
            var width = args[2].ToNumber();
            var height = args[3].ToNumber();
            z = args[4].ToNumber();
            right = left + width; bottom = top + height;
        }
        else
        {
            // With no arguments, the reference falls back to src, then usr.
            reference = args.Count > 0 ? args[0] : CurrentContext?.SrcAccessor?.Invoke() ?? CurrentContext?.UsrAccessor?.Invoke();
            if (reference == null || reference.Type is "null" or "world") return result;
            z = reference.GetVar("z")?.ToNumber() ?? 0;
            var referenceX = (reference.GetVar("x")?.ToNumber() ?? 0);
            var referenceY = reference.GetVar("y")?.ToNumber() ?? 0;
            left = (referenceX - 1) * 32 + (reference.GetVar("step_x")?.ToNumber() ?? 0) + (reference.GetVar("bound_x")?.ToNumber() ?? 0);
            top = (referenceY - 1) * 32 + (reference.GetVar("step_y")?.ToNumber() ?? 0) + (reference.GetVar("bound_y")?.ToNumber() ?? 0);
            var width = reference.GetVar("bound_width")?.ToNumber() ?? 32;
            var height = reference.GetVar("bound_height")?.ToNumber() ?? 32;
            // Two arguments grow the box by that many pixels on every side. Three or more shift it
            // by dx, dy and add to its width and height.
            if (args.Count == 2) { var grow = args[1].ToNumber(); left -= grow; top -= grow; width += grow * 2; height += grow * 2; }
            else if (args.Count >= 3) { left += args[1].ToNumber(); top += args[2].ToNumber(); if (args.Count > 3) width += args[3].ToNumber(); if (args.Count > 4) height += args[4].ToNumber(); }
            right = left + width; bottom = top + height;
        }
        // A z of 0 or less, or a box with negative size, returns an empty list.
        if (z <= 0 || right < left || bottom < top) return result;
        foreach (var value in WorldRegistry.GetAll())
        {
            // Areas are always skipped. The reference itself is skipped only when called through
            // obounds.
            if (TypeRegistry.IsSubtypeOf(value.Type, "/area") || (excludeReference && ReferenceEquals(value, reference))) continue;
            if ((value.GetVar("z")?.ToNumber() ?? 0) != z) continue;
            var valueX = (value.GetVar("x")?.ToNumber() ?? 0);
            var valueY = value.GetVar("y")?.ToNumber() ?? 0;
            var valueLeft = (valueX - 1) * 32 + (value.GetVar("step_x")?.ToNumber() ?? 0) + (value.GetVar("bound_x")?.ToNumber() ?? 0);
            var valueTop = (valueY - 1) * 32 + (value.GetVar("step_y")?.ToNumber() ?? 0) + (value.GetVar("bound_y")?.ToNumber() ?? 0);
            var valueRight = valueLeft + (value.GetVar("bound_width")?.ToNumber() ?? 32);
            var valueBottom = valueTop + (value.GetVar("bound_height")?.ToNumber() ?? 32);
            if (valueRight > left && valueLeft < right && valueBottom > top && valueTop < bottom) result.ListItems.Add(value);
        }
        return result;
    }
    private static CraftValue ExecuteObounds(List<CraftValue> args) => ExecuteBounds(args, true);
    /// <summary>
    /// Given a lambda, it calls it with the second argument's list items as its arguments.
    /// Otherwise the second argument names the proc. Arguments come from position 2 onward, and
    /// only a list at position 2 is spread. The call is awaited synchronously.
    /// </summary>
    private static CraftValue ExecuteCall(List<CraftValue> args)
    {
        if (args.Count < 2 || CurrentContext?.Interpreter == null) return CraftValue.Null();
        var target = args[0]; var procName = args[1].ToString(); var remaining = new List<CraftValue>();
        if (target.IsLambda) return CurrentContext.Interpreter.InvokeProcValue(target, args[1].ListItems); // call(/proc/name)(args)
        for (var index = 2; index < args.Count; index++)
            if (index == 2 && args[index].Type == "list") remaining.AddRange(args[index].ListItems);
            else remaining.Add(args[index]);
        return CurrentContext.Interpreter.InvokeProcOnObject(target, procName, remaining).GetAwaiter().GetResult();
    }
    /// <summary>
    /// A /proc value supplies library and external_name, with call arguments after it. Otherwise
    /// the first two arguments are the library and function names. If the host has not registered
    /// the function, it throws.
    /// </summary>
    private static CraftValue ExecuteCallExt(List<CraftValue> args)
    {
        if (args.Count == 0) return CraftValue.Null();
        string library, function; int argsOffset;
        if (args[0].Type == "/proc") { function = args[0].GetVar("external_name")?.ToString() ?? ""; library = args[0].GetVar("library")?.ToString() ?? ""; argsOffset = 1; }
        else if (args.Count >= 2) { library = args[0].ToString(); function = args[1].ToString(); argsOffset = 2; }
        else return CraftValue.Null();
        var callArgs = args.Skip(argsOffset).ToList();
        if (!TryExternalFunction(library, function, callArgs, out var result))
            throw new RuntimeError($"External function '{library}:{function}' is not registered by the host.");
        return result;
    }
    /// <summary>
    /// It keeps letters, digits, underscore and hyphen, and preserves case. char.IsLetterOrDigit
    /// also keeps non-ASCII letters, so "Ab c_1!" becomes "Abc_1".
    /// </summary>
    private static CraftValue ExecuteCkeyEx(List<CraftValue> args) => args.Count == 0 ? CraftValue.FromString("") : CraftValue.FromString(new string(args[0].ToString().Where(c => char.IsLetterOrDigit(c) || c is '_' or '-').ToArray()));
}
