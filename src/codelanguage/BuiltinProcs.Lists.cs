/*
 * Implements the built-in list methods and several list, graphics and utility procs for the
 * scripting runtime. TryListMethod dispatches on a method name, in either capitalised or
 * lower-case spelling, and works directly on a list value's positional items (ListItems) and its
 * key/value table (ListAssociative). Positions follow the 1-based, end-exclusive convention of the
 * Coord helper, so most range methods share the same clamping and swapping of arguments. The
 * Execute* helpers build or transform values for standalone procs. Lambda arguments are run
 * through the current context's interpreter, and animations schedule a timer that later restores
 * an atom's icon state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace codelanguage
{
    public static partial class BuiltinProcs
    {
        /// <summary>
        /// Returns false when the value is not a list or the method name is unknown, so the caller
        /// can fall back to other handling; otherwise it sets result and returns true. Some methods
        /// change the list in place and return it, and others return Null, a number or a new list.
        /// </summary>
        public static bool TryListMethod(CraftValue list, string method, List<CraftValue> args, out CraftValue result)
        {
            // Gives the out parameter a value on every path, including the early false returns.
            result = CraftValue.Null();
            if (list.Type != "list") return false;
            // DM list position: negative counts back from the end (-1 = last); clamped to 1..len+1.
            int Coord(int position) => Math.Clamp(position < 0 ? list.ListItems.Count + 1 + position : position, 1, list.ListItems.Count + 1);
            // Each method has two or four case labels so that either spelling of its name reaches
            // the same code.
            switch (method)
            {
                case "Length":
                case "length":
                case "Len":
                // Uses the larger of the two counts, so a list that holds only associations still
                // reports a non-zero length.
                case "len": result = CraftValue.FromNumber(Math.Max(list.ListItems.Count, list.ListAssociative.Count)); return true;
                // Sorts a copy of the items and then writes it back, so the list keeps its
                // identity. A lambda comparator is called with (left, right), and only the sign of
                // its numeric result counts. Without a lambda, CompareListValues is used.
                case "sort": { var items = new List<CraftValue>(list.ListItems); if (args.Count > 0 && args[0].Type == "/proc" && args[0].IsLambda) { var comparator = args[0]; items.Sort((left, right) => Math.Sign(CurrentContext!.Interpreter!.ExecuteLambdaForVm(comparator, new[] { left, right }, comparator.LambdaEnv).ToNumber())); } else items.Sort(CompareListValues); list.ListItems.Clear(); list.ListItems.AddRange(items); result = list; return true; }
                // Shuffles in place with a Fisher–Yates pass. Each slot i from the end is swapped
                // with a random slot in 0..i, so every ordering is reachable.
                case "shuffle": { var items = list.ListItems; var rnd = new Random(); for (var i = items.Count - 1; i > 0; i--) { var j = rnd.Next(i + 1); (items[i], items[j]) = (items[j], items[i]); } result = list; return true; }
                case "Reverse":
                case "reverse": list.ListItems.Reverse(); result = list; return true;
                case "Clone":
                case "clone":
                {
                    // Only the containers are new: the items and the associated values are placed
                    // in the clone as they are, and no element is cloned.
                    var clone = CraftValue.FromList(list.ListItems.ToList());
                    foreach (var entry in list.ListAssociative) clone.ListAssociative[entry.Key] = entry.Value;
                    result = clone;
                    return true;
                }
                case "Copy":
                case "copy":
                {
                    // With no arguments the range defaults to the whole list, because end 0 means
                    // "past the last item".
                    var start = args.Count > 0 ? (int)args[0].ToNumber() : 1;
                    var end = args.Count > 1 ? (int)args[1].ToNumber() : 0;
                    start = Coord(start);
                    // For a 5-item list, Copy(2,4) gives start 2 and end 4, so indices 1 and 2 are
                    // copied (items 2 and 3). The end position is exclusive.
                    end = Coord(end == 0 ? list.ListItems.Count + 1 : end);
                    // Reversed bounds are swapped, so Copy(4,2) returns the same items as
                    // Copy(2,4).
                    if (end < start) (start, end) = (end, start);
                    var copy = CraftValue.FromList(null);
                    for (var i = start - 1; i < end - 1 && i < list.ListItems.Count; i++)
                        if (i >= 0) copy.ListItems.Add(list.ListItems[i]);
                    // An association is carried over only when its key matches the string form of
                    // a copied item, ignoring case.
                    foreach (var entry in list.ListAssociative)
                        if (copy.ListItems.Any(item => string.Equals(item.ToString(), entry.Key, StringComparison.OrdinalIgnoreCase))) copy.ListAssociative[entry.Key] = entry.Value;
                    result = copy;
                    return true;
                }
                case "Join":
                case "join":
                {
                    // With no separator the items are joined with nothing between them.
                    var separator = args.Count > 0 ? args[0].ToString() : "";
                    var start = args.Count > 1 ? (int)args[1].ToNumber() : 1;
                    var end = args.Count > 2 ? (int)args[2].ToNumber() : 0;
                    // Negative positions count back from the end here too. Unlike Copy, the end is
                    // clamped to at least start rather than swapped with it, so a reversed range
                    // gives an empty string.
                    if (start < 0) start = list.ListItems.Count + 1 + start;
                    if (end < 0) end = list.ListItems.Count + 1 + end;
                    start = Math.Clamp(start, 1, list.ListItems.Count + 1);
                    end = Math.Clamp(end == 0 ? list.ListItems.Count + 1 : end, start, list.ListItems.Count + 1);
                    // Joins the string forms of the items from position start up to, but not
                    // including, position end.
                    result = CraftValue.FromString(string.Join(separator, list.ListItems.Skip(start - 1).Take(Math.Max(0, end - start)).Select(item => item.ToString())));
                    return true;
                }
                case "Add":
                case "add":
                    foreach (var value in args)
                    {
                        // A list argument is flattened: its items are appended one by one, and its
                        // associations are merged in, overwriting keys that already exist.
                        if (value.Type == "list")
                        {
                            list.ListItems.AddRange(value.ListItems);
                            foreach (var entry in value.ListAssociative) list.ListAssociative[entry.Key] = entry.Value;
                        }
                        else list.ListItems.Add(value);
                    }
                    result = CraftValue.Null();
                    return true;
                case "Remove":
                case "remove":
                    {
                        var removed = false;
                        foreach (var value in args)
                        {
                            // A list argument removes each of its elements; any other argument is
                            // treated as a single target.
                            foreach (var target in value.Type == "list" ? value.ListItems : new List<CraftValue> { value })
                            {
                                // Scans from the end and stops at the first match, so each target
                                // removes only its last occurrence. An associative key equal to
                                // the target's string form is also dropped.
                                for (var i = list.ListItems.Count - 1; i >= 0; i--)
                                    if (ListValueEquals(list.ListItems[i], target)) { list.ListItems.RemoveAt(i); removed = true; break; }
                                if (list.ListAssociative.Remove(target.ToString())) removed = true;
                            }
                        }
                        // Returns true when at least one item or key was removed.
                        result = CraftValue.FromBool(removed);
                        return true;
                    }
                case "RemoveAll":
                case "removeall":
                    {
                        var removedCount = 0;
                        foreach (var value in args)
                        {
                            foreach (var target in value.Type == "list" ? value.ListItems : new List<CraftValue> { value })
                            {
                                var before = list.ListItems.Count;
                                // Removes every matching item. The count adds one per removed
                                // item, plus one when the associative key is also removed.
                                list.ListItems.RemoveAll(existing => ListValueEquals(existing, target));
                                removedCount += before - list.ListItems.Count;
                                removedCount += list.ListAssociative.Remove(target.ToString()) ? 1 : 0;
                            }
                        }
                        result = CraftValue.FromNumber(removedCount);
                        return true;
                    }
                case "Find":
                case "find":
                {
                    // With nothing to search for, the result is 0, which means "not found".
                    if (args.Count == 0) { result = CraftValue.FromNumber(0); return true; }
                    var start = args.Count > 1 ? (int)args[1].ToNumber() : 1;
                    var end = args.Count > 2 ? (int)args[2].ToNumber() : 0;
                    if (start < 0) start = list.ListItems.Count + 1 + start;
                    if (end < 0) end = list.ListItems.Count + 1 + end;
                    start = Math.Clamp(start, 1, list.ListItems.Count + 1);
                    end = Math.Clamp(end == 0 ? list.ListItems.Count + 1 : end, start, list.ListItems.Count + 1);
                    var index = -1;
                    // Searches only within [start, end). The index is 0-based here and is
                    // converted to a 1-based position below.
                    for (var i = start - 1; i < end - 1 && i < list.ListItems.Count; i++)
                    {
                        if (ListValueEquals(list.ListItems[i], args[0])) { index = i; break; }
                    }

                    if (index >= 0)
                    {
                        result = CraftValue.FromNumber(index + 1);
                    }
                    else
                    {
                        // When no item matches, the search moves to the associated values and
                        // returns the key of the first match. FirstOrDefault gives a default pair
                        // with a null key when nothing matches, so the result is then 0.
                        var association = list.ListAssociative.FirstOrDefault(entry => ListValueEquals(entry.Value, args[0]));
                        var key = association.Key;
                        result = string.IsNullOrEmpty(key) ? CraftValue.FromNumber(0) : CraftValue.FromString(key);
                    }
                    return true;
                }
                case "IndexOf":
                case "indexof":
                {
                    if (args.Count == 0) { result = CraftValue.FromNumber(0); return true; }
                    // Always searches the whole item list; unlike Find, it does not look at
                    // associations. It returns a 1-based position, or 0 when the value is absent.
                    var index = list.ListItems.FindIndex(item => ListValueEquals(item, args[0]));
                    result = CraftValue.FromNumber(index < 0 ? 0 : index + 1);
                    return true;
                }
                case "First":
                // An empty list yields Null instead of throwing.
                case "first": result = list.ListItems.Count > 0 ? list.ListItems[0] : CraftValue.Null(); return true;
                case "Last":
                case "last": result = list.ListItems.Count > 0 ? list.ListItems[^1] : CraftValue.Null(); return true;
                case "Sum":
                case "sum":
                    // Items are converted with ToNumber. An empty list sums to 0, and its product
                    // below starts from 1.
                    result = CraftValue.FromNumber(list.ListItems.Sum(item => item.ToNumber()));
                    return true;
                case "Product":
                case "product":
                    result = CraftValue.FromNumber(list.ListItems.Aggregate(1.0, (total, item) => total * item.ToNumber()));
                    return true;
                case "Min":
                case "min":
                    // Min and Max return Null for an empty list, because the LINQ Min and Max
                    // calls throw on an empty sequence.
                    result = list.ListItems.Count == 0 ? CraftValue.Null() : CraftValue.FromNumber(list.ListItems.Min(item => item.ToNumber()));
                    return true;
                case "Max":
                case "max":
                    result = list.ListItems.Count == 0 ? CraftValue.Null() : CraftValue.FromNumber(list.ListItems.Max(item => item.ToNumber()));
                    return true;
                case "Cut":
                case "cut":
                {
                    var first = args.Count > 0 ? (int)args[0].ToNumber() : 1;
                    var last = args.Count > 1 ? (int)args[1].ToNumber() : 0;
                    // Cut uses the same range rules as Copy. On a 5-item list, Cut(2,4) removes
                    // items 2 and 3, and Cut() empties the item list.
                    first = Coord(first);
                    last = Coord(last == 0 ? list.ListItems.Count + 1 : last);
                    if (last < first) (first, last) = (last, first);
                    // Limits the count to the items that lie from first onward, so RemoveRange
                    // stays within bounds.
                    var count = Math.Max(0, Math.Min(last - first, list.ListItems.Count - (first - 1)));
                    if (count > 0)
                    {
                        // Collects the string forms of the items before they are removed, so their
                        // associative entries can be dropped afterwards.
                        var removedKeys = list.ListItems.Skip(first - 1).Take(count).Select(item => item.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                        list.ListItems.RemoveRange(first - 1, count);
                        foreach (var key in removedKeys) list.ListAssociative.Remove(key);
                    }
                    result = CraftValue.Null();
                    return true;
                }
                case "swap":
                case "Swap":
                    if (args.Count >= 2)
                    {
                        // Swap takes 1-based positions. The uint casts below reject negative
                        // values as well as values that are too large, and invalid positions leave
                        // the list unchanged.
                        var firstIndex = (int)args[0].ToNumber() - 1;
                        var secondIndex = (int)args[1].ToNumber() - 1;
                        if ((uint)firstIndex < list.ListItems.Count && (uint)secondIndex < list.ListItems.Count)
                        {
                            var firstKey = list.ListItems[firstIndex].ToString();
                            var secondKey = list.ListItems[secondIndex].ToString();
                            // Saves each item's associated value before the swap. After the keys
                            // are removed, each value is stored again under its own item's string
                            // form, so associations stay attached to their items.
                            list.ListAssociative.TryGetValue(firstKey, out var firstValue);
                            list.ListAssociative.TryGetValue(secondKey, out var secondValue);
                            (list.ListItems[firstIndex], list.ListItems[secondIndex]) = (list.ListItems[secondIndex], list.ListItems[firstIndex]);
                            list.ListAssociative.Remove(firstKey);
                            list.ListAssociative.Remove(secondKey);
                            if (secondValue is not null) list.ListAssociative[list.ListItems[firstIndex].ToString()] = secondValue;
                            if (firstValue is not null) list.ListAssociative[list.ListItems[secondIndex].ToString()] = firstValue;
                        }
                    }
                    result = CraftValue.Null();
                    return true;
                case "Keys":
                // Keys are returned as text values, in the order the dictionary enumerates them.
                case "keys": result = CraftValue.FromList(list.ListAssociative.Keys.Select(CraftValue.FromString).ToList()); return true;
                case "Values":
                case "values": result = CraftValue.FromList(list.ListAssociative.Values.ToList()); return true;
                case "Contains":
                // True when the value equals an item or when its string form is an associative
                // key.
                case "contains": result = CraftValue.FromBool(args.Count > 0 && (list.ListItems.Any(item => ListValueEquals(item, args[0])) || list.ListAssociative.ContainsKey(args[0].ToString()))); return true;
                case "ContainsKey":
                case "containskey": result = CraftValue.FromBool(args.Count > 0 && list.ListAssociative.ContainsKey(args[0].ToString())); return true;
                case "Clear":
                // Empties both the items and the associations and returns the same list.
                case "clear": list.ListItems.Clear(); list.ListAssociative.Clear(); result = list; return true;
                case "Get":
                case "get":
                    // A numeric argument is read as a 1-based position. Any other argument is
                    // looked up as a key. Either way, an optional second argument is the default
                    // returned when there is no match.
                    if (args.Count > 0 && args[0].Type == "num")
                    {
                        var id = (int)args[0].ToNumber() - 1;
                        result = id >= 0 && id < list.ListItems.Count ? list.ListItems[id] : args.Count > 1 ? args[1] : CraftValue.Null();
                    }
                    else if (args.Count > 0 && list.ListAssociative.TryGetValue(args[0].ToString(), out var value)) result = value;
                    else result = args.Count > 1 ? args[1] : CraftValue.Null();
                    return true;
                case "Set":
                case "set":
                    if (args.Count >= 2)
                    {
                        if (args[0].Type == "num")
                        {
                            // Setting a position past the end pads the list with Null. For
                            // example, Set(5, x) on a 2-item list appends three Nulls and then
                            // stores x at position 5. A position of 0 or less does nothing.
                            var id = (int)args[0].ToNumber() - 1;
                            if (id >= 0)
                            {
                                while (list.ListItems.Count <= id)
                                    list.ListItems.Add(CraftValue.Null());
                                list.ListItems[id] = args[1];
                            }
                        }
                        else
                        {
                            var key = args[0].ToString();
                            // Assigning null to a key deletes the association and also removes
                            // every item whose string form equals the key, ignoring case.
                            if (args[1].Type == "null")
                            {
                                list.ListAssociative.Remove(key);
                                list.ListItems.RemoveAll(entry => string.Equals(entry.ToString(), key, StringComparison.OrdinalIgnoreCase));
                                result = list;
                                return true;
                            }
                            list.ListAssociative[key] = args[1];
                            // A new key is also appended to the items, unless an equal item is
                            // already there, so the key shows up in positional iteration.
                            if (!list.ListItems.Any(entry => string.Equals(entry.ToString(), key, StringComparison.OrdinalIgnoreCase))) list.ListItems.Add(args[0]);
                        }
                    }
                    result = list;
                    return true;
                case "Insert":
                case "insert":
                {
                    if (args.Count < 2) { result = CraftValue.Null(); return true; }
                    // The position is clamped to 0..Count, so out-of-range values insert at the
                    // start or the end.
                    var index = Math.Clamp((int)args[0].ToNumber() - 1, 0, list.ListItems.Count);
                    for (var i = 1; i < args.Count; i++)
                    {
                        if (args[i].Type == "list")
                            foreach (var item in args[i].ListItems) list.ListItems.Insert(index++, item);
                        else list.ListItems.Insert(index++, args[i]);
                    }
                    // Returns the 1-based position just after the last inserted value.
                    // Insert(2,a,b) on [x,y,z] gives [x,a,b,y,z] and returns 4.
                    result = CraftValue.FromNumber(index + 1);
                    return true;
                }
                case "Splice":
                case "splice":
                {
                    var first = args.Count > 0 ? (int)args[0].ToNumber() : 1;
                    var last = args.Count > 1 ? (int)args[1].ToNumber() : 0;
                    // The range to remove is computed the same way as in Cut, and the new values
                    // are then inserted where the removed range began.
                    first = Coord(first);
                    last = Coord(last == 0 ? list.ListItems.Count + 1 : last);
                    if (last < first) (first, last) = (last, first);
                    var index = first - 1;
                    var count = Math.Max(0, last - first);
                    if (count > 0)
                    {
                        var removedKeys = list.ListItems.Skip(index).Take(count).Select(item => item.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                        list.ListItems.RemoveRange(index, count);
                        foreach (var key in removedKeys) list.ListAssociative.Remove(key);
                    }
                    // Arguments from the third one on are inserted in order, and list arguments
                    // are flattened as in Insert.
                    for (var i = 2; i < args.Count; i++)
                    {
                        if (args[i].Type == "list")
                            foreach (var item in args[i].ListItems) list.ListItems.Insert(index++, item);
                        else list.ListItems.Insert(index++, args[i]);
                    }
                    result = CraftValue.Null();
                    return true;
                }
                case "Pop":
                case "pop":
                    if (list.ListItems.Count == 0) result = CraftValue.Null();
                    else
                    {
                        // Defaults to the last item.
                        var popIndex = args.Count > 0 ? (int)args[0].ToNumber() - 1 : list.ListItems.Count - 1;
                        // Negative positions count back from the end. Pop(-1) gives -2 + Count +
                        // 1, which is the last index. Pop(-2) gives the one before it. Pop(0)
                        // gives -1, which is mapped to the last item as well.
                        if (popIndex < 0) popIndex += list.ListItems.Count + (popIndex == -1 ? 0 : 1);
                        // An index that is still out of range yields Null and leaves the list
                        // unchanged.
                        if ((uint)popIndex < list.ListItems.Count) { result = list.ListItems[popIndex]; list.ListItems.RemoveAt(popIndex); }
                        else result = CraftValue.Null();
                    }
                    return true;
                case "RemoveAt":
                case "removeat":
                    if (args.Count > 0)
                    {
                        var removeIndex = (int)args[0].ToNumber() - 1;
                        // Positions are 1-based; out-of-range positions are ignored, and the list
                        // is returned either way.
                        if (removeIndex >= 0 && removeIndex < list.ListItems.Count) list.ListItems.RemoveAt(removeIndex);
                    }
                    result = list;
                    return true;
                // Unknown methods return false, and result stays Null.
                default: return false;
            }
        }

        /// <summary>
        /// Two numbers compare by value. Every other pair, including a number against text,
        /// compares by string form, ignoring case.
        /// </summary>
        private static int CompareListValues(CraftValue left, CraftValue right)
        {
            if (left.Type == "num" && right.Type == "num") return left.ToNumber().CompareTo(right.ToNumber());
            return string.Compare(left.ToString(), right.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets only the channels that were supplied, in the order r, g, b, a, each converted to a
        /// number.
        /// </summary>
        private static CraftValue ExecuteColor(List<CraftValue> args)
        {
            var color = new CraftValue("/color");
            if (args.Count >= 1) color.SetVar("r", CraftValue.FromNumber(args[0].ToNumber()));
            if (args.Count >= 2) color.SetVar("g", CraftValue.FromNumber(args[1].ToNumber()));
            if (args.Count >= 3) color.SetVar("b", CraftValue.FromNumber(args[2].ToNumber()));
            if (args.Count >= 4) color.SetVar("a", CraftValue.FromNumber(args[3].ToNumber()));
            return color;
        }

        /// <summary>
        /// Builds a savefile value whose path is the first argument's string form, when one is
        /// given.
        /// </summary>
        private static CraftValue ExecuteSavefile(List<CraftValue> args)
        {
            var file = new CraftValue("/savefile");
            if (args.Count >= 1) file.SetVar("path", CraftValue.FromString(args[0].ToString()));
            return file;
        }

        private static CraftValue ExecuteBrowse(List<CraftValue> args)
        {
            // With no content there is nothing to show, so the result is Null.
            if (args.Count == 0) return CraftValue.Null();
            var html = args[0].ToString();
            // The second argument is parsed as a parameter string by ExecuteParams2list. Its
            // "window" entry names the target window, and "default" is used when it is missing or
            // when there is no second argument.
            var windowId = args.Count >= 2 && ExecuteParams2list([args[1]]).ListAssociative.TryGetValue("window", out var window) ? window.ToString() : "default";
            BrowserService.SetWindow(windowId, html, "usr");
            var client = ClientAccessor?.Invoke();
            // The client's browser variable is recorded only when the accessor returns a value
            // whose type is /client or a subtype of it.
            if (client is not null && TypeRegistry.IsSubtypeOf(client.Type, "/client"))
                client.SetVar("browser", CraftValue.FromString(windowId));
            // Returns a text summary giving the window id and the HTML length.
            return CraftValue.FromString($"[browse] window='{windowId}' html_length={html.Length}");
        }

        /// <summary>
        /// Holds a reference to each pending animation timer until its callback runs, so the timer
        /// stays alive until it fires. Only the keys are used; the byte value is a placeholder.
        /// </summary>
        private static readonly ConcurrentDictionary<System.Threading.Timer, byte> _animationTimers = new();

        private static CraftValue ExecuteAnimate(List<CraftValue> args)
        {
            // An animation needs a target and a state name. A loop count of zero or less does
            // nothing and returns 0.
            if (args.Count < 2) return CraftValue.Null();
            var target = args[0];
            var animState = args[1].ToString();
            var loops = args.Count >= 3 ? (int)args[2].ToNumber() : 1;
            if (loops <= 0) return CraftValue.FromNumber(0);
            // Only atom and client types can be animated. Null and world return Null, and any
            // other type returns 0.
            switch (target.Type)
            {
                case "null":
                case "world":
                    return CraftValue.Null();
                case "/mob":
                case "/obj":
                case "/turf":
                case "/area":
                case "/client":
                    break;
                default:
                    return CraftValue.FromNumber(0);
            }

            var icon = target.GetVar("icon")?.ToString() ?? "";
            var iconState = target.GetVar("icon_state")?.ToString() ?? "";
            // Remembers the previous anim_state so it can be restored. If the atom had none, the
            // new state is used.
            var previousAnimState = target.GetVar("anim_state")?.ToString() ?? animState;
            target.SetVar("icon", CraftValue.FromString(icon));
            target.SetVar("icon_state", CraftValue.FromString(animState));
            target.SetVar("anim_state", CraftValue.FromString(animState));
            // Each loop lasts half a second, so 3 loops give 1.5 seconds and a 1500 ms timer.
            var duration = loops * 0.5;
            // The atom is keyed by name, then by ref, then by type name, so atoms with the same
            // name share one entry.
            var atomId = target.GetVar("name")?.ToString() ?? target.GetVar("ref")?.ToString() ?? target.Type;
            _animatingAtoms[atomId] = (icon, iconState, previousAnimState, DateTime.UtcNow.AddSeconds(duration));

            System.Threading.Timer? timer = null;
            // The timer is created disabled so that the callback cannot run before the timer
            // variable is assigned and the timer is registered. Change starts it afterwards.
            timer = new System.Threading.Timer(_ =>
            {
                // The callback runs once: it unregisters and disposes of its timer, clears the
                // animation entry, and restores the saved icon_state and anim_state.
                if (timer is not null && _animationTimers.TryRemove(timer, out byte _)) timer.Dispose();
                _animatingAtoms.Remove(atomId);
                target.SetVar("icon_state", CraftValue.FromString(iconState));
                target.SetVar("anim_state", CraftValue.FromString(previousAnimState ?? string.Empty));
            }, null, Timeout.Infinite, Timeout.Infinite);
            _animationTimers[timer] = 0;
            timer.Change((int)(duration * 1000), Timeout.Infinite);
            return CraftValue.FromNumber(1);
        }

        private static CraftValue ExecuteFilter(List<CraftValue> args)
        {
            if (args.Count < 1) return CraftValue.FromList(null);
            var value = args[0];
            // A text argument creates a new /filter with that text as its type. An existing
            // /filter is returned as the same value. In both cases a text second argument sets the
            // name.
            if (value.Type is "text" or "/filter")
            {
                var filter = value.Type == "/filter" ? value : TypeRegistry.Instantiate("/filter", null, null);
                if (value.Type == "text") filter.SetVar("type", value);
                if (args.Count > 1 && args[1].Type == "text") filter.SetVar("name", args[1]);
                return filter;
            }

            if (value.Type != "list") return CraftValue.FromList(null);
            // Without a second argument the result is a shallow copy of the list, including its
            // associations.
            if (args.Count < 2)
            {
                var copy = CraftValue.FromList(null);
                copy.ListItems.AddRange(value.ListItems);
                foreach (var entry in value.ListAssociative) copy.ListAssociative[entry.Key] = entry.Value;
                return copy;
            }

            var filtered = CraftValue.FromList(null);
            foreach (var item in value.ListItems)
            {
                // A lambda second argument decides each item by the truthiness of its result. Any
                // other second argument falls back to built-in truthiness: null is false, bool and
                // num are true when non-zero, text is true when non-empty, and every other type is
                // true.
                var include = args[1].Type == "/proc" && args[1].IsLambda
                    ? CurrentContext!.Interpreter!.ExecuteLambdaForVm(args[1], new[] { item }, args[1].LambdaEnv).IsTruthy()
                    : item.Type switch { "null" => false, "bool" => item.ToNumber() != 0, "num" => item.ToNumber() != 0, "text" => !string.IsNullOrEmpty(item.ToString()), _ => true };
                if (!include) continue;
                filtered.ListItems.Add(item);
                // Kept items also keep their associated value, looked up by the item's string
                // form.
                if (value.ListAssociative.TryGetValue(item.ToString(), out var associated)) filtered.ListAssociative[item.ToString()] = associated;
            }
            return filtered;
        }

        private static CraftValue ExecuteMap(List<CraftValue> args)
        {
            if (args.Count < 1) return CraftValue.FromList(null);
            var value = args[0];
            if (value.Type != "list") return CraftValue.FromList(null);
            if (args.Count < 2)
            {
                var copy = CraftValue.FromList(null);
                copy.ListItems.AddRange(value.ListItems);
                foreach (var entry in value.ListAssociative) copy.ListAssociative[entry.Key] = entry.Value;
                return copy;
            }

            var transformed = CraftValue.FromList(null);
            // A lambda second argument is applied to each item. Any other second argument copies
            // the items unchanged.
            foreach (var item in value.ListItems)
                transformed.ListItems.Add(args[1].Type == "/proc" && args[1].IsLambda ? CurrentContext!.Interpreter!.ExecuteLambdaForVm(args[1], new[] { item }, args[1].LambdaEnv) : item);
            if (args[1].Type == "/proc" && args[1].IsLambda)
                foreach (var entry in value.ListAssociative)
                {
                    // The lambda is also applied to every associated value, and the keys are kept
                    // as they are.
                    var result = CurrentContext!.Interpreter!.ExecuteLambdaForVm(args[1], new[] { entry.Value }, args[1].LambdaEnv);
                    transformed.ListAssociative[entry.Key] = result;
                }
            else foreach (var entry in value.ListAssociative) transformed.ListAssociative[entry.Key] = entry.Value;
            return transformed;
        }

        private static CraftValue ExecuteReduce(List<CraftValue> args)
        {
            if (args.Count < 1) return CraftValue.Null();
            var value = args[0];
            if (value.Type != "list") return CraftValue.Null();
            // An empty list returns the initial value (the third argument) when one is given, and
            // Null otherwise.
            if (value.ListItems.Count == 0) return args.Count >= 3 ? args[2] : CraftValue.Null();
            if (args.Count >= 2 && args[1].Type == "/proc" && args[1].IsLambda)
            {
                var startIndex = 0;
                // Without an initial value, the first item seeds the accumulator and folding
                // starts at the second item. For [1,2,3] with an adding lambda, the accumulator
                // goes 1, 3, 6.
                var accumulator = args.Count >= 3 ? args[2] : value.ListItems[startIndex++];
                for (var i = startIndex; i < value.ListItems.Count; i++)
                    accumulator = CurrentContext!.Interpreter!.ExecuteLambdaForVm(args[1], new[] { accumulator, value.ListItems[i] }, args[1].LambdaEnv);
                return accumulator;
            }
            // Without a lambda, the result is simply the first item.
            return value.ListItems[0];
        }

        private static CraftValue ExecuteShuffle(List<CraftValue> args)
        {
            if (args.Count < 1) return CraftValue.FromList(null);
            var value = args[0];
            if (value.Type != "list") return CraftValue.FromList(null);
            // Shuffles a copy with Fisher–Yates and returns a new list, so the argument is
            // unchanged. Associations are not carried over.
            var items = new List<CraftValue>(value.ListItems);
            var rnd = new Random();
            for (var i = items.Count - 1; i > 0; i--)
            {
                var j = rnd.Next(i + 1);
                (items[i], items[j]) = (items[j], items[i]);
            }
            var result = CraftValue.FromList(null);
            result.ListItems.AddRange(items);
            return result;
        }

        private static CraftValue ExecuteSum(List<CraftValue> args)
        {
            if (args.Count < 1) return CraftValue.FromNumber(0);
            var value = args[0];
            // Returns 0 for a missing argument or a non-list argument. Otherwise it adds up each
            // item's ToNumber value.
            if (value.Type != "list") return CraftValue.FromNumber(0);
            var total = 0.0;
            foreach (var item in value.ListItems) total += item.ToNumber();
            return CraftValue.FromNumber(total);
        }

        private static CraftValue ExecuteHex2Num(List<CraftValue> args)
        {
            if (args.Count < 1) return CraftValue.FromNumber(0);
            var text = args[0].ToString().Trim();
            // Strips an optional 0x prefix, in either case, before parsing as base 16.
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) text = text.Substring(2);
            if (text.StartsWith("0X")) text = text.Substring(2);
            // Any text that Convert.ToInt64 rejects, including an empty string or an out-of-range
            // value, yields 0 instead of an error.
            try { return CraftValue.FromNumber(Convert.ToInt64(text, 16)); }
            catch { return CraftValue.FromNumber(0); }
        }
    }
}
