/*
 * Native implementations of built-in procs. Each takes the call's arguments as a list of
 * CraftValue and returns a CraftValue, and most answer short or mistyped argument lists with a
 * default rather than an error. Medal, config and score builtins share static dictionaries
 * (_medalValues, _configValues, _scoreValues) keyed by the text of the first argument, so a Set
 * call is seen by later Get calls. Many methods only forward to icon helpers, SavefileOperation or
 * ExecuteEventHook, which runs a proc of the same name on the receiver through
 * CurrentContext.Interpreter. The list builtins change the passed list in place, take 1-based
 * positions and match items through ListValueEquals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace codelanguage
{
    /// <summary>
    /// Built-in DM procedures that execute natively in C#
    /// </summary>
    public static partial class BuiltinProcs
    {
        /// <summary>
        /// Clamps a number, each number in a list, each axis of a vector, or a text value between
        /// two bounds. The bounds may be given in either order. Example: clamp(15, 10, 0) swaps the
        /// bounds to 0 and 10 and returns 10.
        /// </summary>
        private static CraftValue ExecuteClamp(List<CraftValue> args)
        {
            // With fewer than three arguments there is no range to clamp to.
            if (args.Count < 3)
                return CraftValue.Null();

            // These scalar bounds serve the list and plain-number cases; the vector case reads its
            // own per-axis bounds below.
            double a = args[1].ToNumber();
            double b = args[2].ToNumber();
            if (a > b)
                (b, a) = (a, b);

            // A list is changed in place and the same list is returned. Only num and null entries
            // are clamped, through ToNumber; text and object entries keep their values.
            if (args[0].Type == "list")
            {
                CraftValue list = args[0];
                for (int i = 0; i < list.ListItems.Count; i++)
                {
                    CraftValue item = list.ListItems[i];
                    if (item.Type == "num" || item.Type == "null")
                        list.ListItems[i] = CraftValue.FromNumber(Math.Clamp(item.ToNumber(), a, b));
                }
                // The keys are copied with ToList first because the loop assigns into the
                // dictionary, and assigning while enumerating its live Keys would throw.
                foreach (string key in list.ListAssociative.Keys.ToList())
                {
                    CraftValue item = list.ListAssociative[key];
                    if (item.Type == "num" || item.Type == "null")
                        list.ListAssociative[key] = CraftValue.FromNumber(Math.Clamp(item.ToNumber(), a, b));
                }
                return list;
            }

            // The vector branch builds a new vector and leaves the argument as it was. It also
            // runs when only the value is a vector and the bounds are plain numbers.
            if (TypeRegistry.IsSubtypeOf(args[0].Type, "/vector"))
            {
                string[] axes = { "x", "y", "z" };
                // A missing len var counts as 2. The result takes the largest len among the value
                // and any vector bounds, so clamping a 2-axis value against 3-axis bounds gives 3
                // axes, with the missing z read as 0.
                int len = (int)(args[0].GetVar("len")?.ToNumber() ?? 2.0);
                len = Math.Max(len, Math.Max(
                    TypeRegistry.IsSubtypeOf(args[1].Type, "/vector") ? (int)(args[1].GetVar("len")?.ToNumber() ?? 2.0) : 1,
                    TypeRegistry.IsSubtypeOf(args[2].Type, "/vector") ? (int)(args[2].GetVar("len")?.ToNumber() ?? 2.0) : 1));
                var values = new List<CraftValue>(len);
                for (int i = 0; i < len; i++)
                {
                    string axis = axes[i];
                    double value = args[0].GetVar(axis)?.ToNumber() ?? 0.0;
                    // A vector bound supplies its matching component, or 0 if it lacks that axis.
                    // A scalar bound applies to every axis.
                    double min = TypeRegistry.IsSubtypeOf(args[1].Type, "/vector") ? args[1].GetVar(axis)?.ToNumber() ?? 0.0 : args[1].ToNumber();
                    double max = TypeRegistry.IsSubtypeOf(args[2].Type, "/vector") ? args[2].GetVar(axis)?.ToNumber() ?? 0.0 : args[2].ToNumber();
                    // The swap is per axis, so each axis can have its bounds in either order.
                    if (min > max)
                        (min, max) = (max, min);
                    values.Add(CraftValue.FromNumber(Math.Clamp(value, min, max)));
                }
                return ExecuteVector(values);
            }

            // Text is clamped only when all three arguments are text. The comparison is ordinal,
            // so case matters: "B" sorts before "a".
            if (args[0].Type == "text" && args[1].Type == "text" && args[2].Type == "text")
            {
                string value = args[0].ToString();
                string min = args[1].ToString();
                string max = args[2].ToString();
                if (string.CompareOrdinal(min, max) > 0)
                    (min, max) = (max, min);
                return CraftValue.FromString(string.CompareOrdinal(value, min) < 0 ? min : string.CompareOrdinal(value, max) > 0 ? max : value);
            }

            // Any other non-numeric value is handed back unchanged rather than converted to a
            // number.
            if (args[0].Type != "num" && args[0].Type != "null")
                return args[0];
            return CraftValue.FromNumber(Math.Clamp(args[0].ToNumber(), a, b));
        }
        private static CraftValue ExecuteClearMedal(List<CraftValue> args)
        {
            // Removing a medal that was never set does nothing, and the call still reports true.
            if (args.Count > 0) _medalValues.Remove(args[0].ToString());
            return CraftValue.FromBool(true);
        }

        private static CraftValue ExecuteClick(List<CraftValue> args) => ExecuteEventHook("Click", args);
        private static CraftValue ExecuteCmptextEx(List<CraftValue> args)
        {
            // Returns 1 only when every argument after the first matches the first exactly, case
            // included. Fewer than two arguments give 0.
            if (args.Count < 2) return CraftValue.FromNumber(0);
            string first = args[0].ToString();
            return CraftValue.FromNumber(args.Skip(1).All(value => string.Equals(first, value.ToString(), StringComparison.Ordinal)) ? 1 : 0);
        }
        private static CraftValue ExecuteCrop(List<CraftValue> args) => CropIcon(args);

        private static CraftValue ExecuteCross(List<CraftValue> args)
        {
            // With fewer than two arguments, or when the crosser has no Cross proc with a body,
            // the default rule decides. An empty override falls back to DefaultCrossAllows instead
            // of returning the hook default.
            if (args.Count < 2) return CraftValue.FromBool(true);
            CraftValue crosser = args[0], subject = args[1];
            var proc = crosser.GetProc("Cross");
            if (proc != null && proc.Body.Count > 0)
                return ExecuteEventHook("Cross", args, CraftValue.FromBool(true));
            return CraftValue.FromBool(DefaultCrossAllows(crosser, subject));
        }

        /// <summary>
        /// Movement hooks default to true, so an object without the proc allows the move. The
        /// pointer hooks default to null.
        /// </summary>
        private static CraftValue ExecuteCrossed(List<CraftValue> args) => ExecuteEventHook("Crossed", args, CraftValue.FromBool(true));

        private static CraftValue ExecuteDblClick(List<CraftValue> args) => ExecuteEventHook("DblClick", args);
        private static CraftValue ExecuteDrawBox(List<CraftValue> args) => DrawIconBox(args);

        private static CraftValue ExecuteEnter(List<CraftValue> args) => ExecuteEventHook("Enter", args, CraftValue.FromBool(true));
        private static CraftValue ExecuteEntered(List<CraftValue> args) => ExecuteEventHook("Entered", args, CraftValue.FromBool(true));
        private static CraftValue ExecuteExit(List<CraftValue> args) => ExecuteEventHook("Exit", args, CraftValue.FromBool(true));
        private static CraftValue ExecuteExited(List<CraftValue> args) => ExecuteEventHook("Exited", args, CraftValue.FromBool(true));
        /// <summary>
        /// Gives back the whole contents of the file at the given path. A missing file or any I/O
        /// exception gives an empty string.
        /// </summary>
        private static CraftValue ExecuteExportText(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            try { string path = args[0].ToString(); return CraftValue.FromString(File.Exists(path) ? File.ReadAllText(path) : ""); } catch { return CraftValue.FromString(""); }
        }
        private static CraftValue ExecuteFcopyRsc(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.Null();
            try
            {
                // The path text is read before the type check, so a thrown conversion is caught
                // and returns false.
                string path = args[0].ToString();
                // An existing file resource is returned as is, without the resource and path vars
                // being set on it.
                if (args[0].Type == "/file") return args[0];
                var resource = new CraftValue("/file") { RawValue = path };
                resource.SetVar("resource", CraftValue.FromBool(true));
                resource.SetVar("path", CraftValue.FromString(path));
                return resource;
            }
            catch { return CraftValue.FromBool(false); }
        }
        private static CraftValue ExecuteFlist(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromList();
            try
            {
                // Backslashes become the platform separator, so a path written with \ works on
                // either platform.
                string requested = args[0].ToString().Replace('\\', Path.DirectorySeparatorChar);
                string directory;
                string prefix;
                // A trailing separator means the whole directory is listed. Otherwise the last
                // part is a name prefix: "maps/ma" lists entries in maps whose names start with
                // "ma".
                if (EndsWithDirectorySeparator(requested))
                {
                    directory = Path.TrimEndingDirectorySeparator(requested);
                    // If trimming left nothing, the listing falls back to the root separator.
                    if (directory.Length == 0)
                        directory = Path.DirectorySeparatorChar.ToString();
                    prefix = string.Empty;
                }
                else
                {
                    directory = Path.GetDirectoryName(requested) ?? string.Empty;
                    prefix = Path.GetFileName(requested);
                    // A bare prefix with no directory part is looked up in the current working
                    // directory.
                    if (string.IsNullOrEmpty(directory))
                        directory = ".";
                }
                if (!Directory.Exists(directory))
                    return CraftValue.FromList();
                CraftValue result = CraftValue.FromList();
                // Prefix matching and ordering both ignore case, so "Map" and "map" sort together.
                foreach (string entry in Directory.EnumerateFileSystemEntries(directory)
                    .Where(value => string.IsNullOrEmpty(prefix) || Path.GetFileName(value).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(value => Path.GetFileName(value), StringComparer.OrdinalIgnoreCase))
                {
                    string name = Path.GetFileName(entry);
                    // Directories get a trailing "/" so the caller can tell them from files. A
                    // missing directory or any exception yields an empty list.
                    if (Directory.Exists(entry))
                        name += "/";
                    result.ListItems.Add(CraftValue.FromString(name));
                }
                return result;
            }
            catch { return CraftValue.FromList(); }
        }
        /// <summary>
        /// Both variants share FindLastText and differ only in case sensitivity: this one ignores
        /// case, the Ex form does not.
        /// </summary>
        private static CraftValue ExecuteFindlasttext(List<CraftValue> args) => FindLastText(args, StringComparison.OrdinalIgnoreCase);
        private static CraftValue ExecuteFindlasttextEx(List<CraftValue> args) => FindLastText(args, StringComparison.Ordinal);
        private static CraftValue ExecuteSorttext(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromNumber(0);
            // The second argument is compared against the first, so sorttext("a", "b") gives 1.
            // Math.Sign reduces the result to -1, 0 or 1, and arguments past the second are
            // ignored.
            return CraftValue.FromNumber(Math.Sign(string.Compare(args[1].ToString(), args[0].ToString(), StringComparison.OrdinalIgnoreCase))); // 1 when in ascending order
        }
        private static CraftValue ExecuteSorttextEx(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromNumber(0);
            return CraftValue.FromNumber(Math.Sign(string.Compare(args[1].ToString(), args[0].ToString(), StringComparison.Ordinal))); // 1 when in ascending order
        }
        private static CraftValue ExecuteFlip(List<CraftValue> args) => FlipIcon(args);
        private static CraftValue ExecuteScale(List<CraftValue> args) => ScaleIcon(args);
        private static CraftValue ExecuteSetIntensity(List<CraftValue> args) => SetIconIntensity(args);
        private static CraftValue ExecuteShift(List<CraftValue> args) => ShiftIcon(args);
        /// <summary>
        /// Flush and Lock pass their name to SavefileOperation, which does the work.
        /// </summary>
        private static CraftValue ExecuteFlush(List<CraftValue> args) => SavefileOperation(args, "Flush");
        private static CraftValue ExecuteFract(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromNumber(0);
            double value = args[0].ToNumber();
            // The fraction keeps the value's sign: -2.75 gives -0.75, and 3.25 gives 0.25.
            return CraftValue.FromNumber(value - Math.Truncate(value));
        }
        private static CraftValue ExecuteFtime(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromNumber(0);
            try
            {
                string path = args[0].ToString();
                if (!File.Exists(path)) return CraftValue.FromNumber(0);
                // A truthy second argument selects the creation time; otherwise the last write
                // time is used. Both are read in UTC.
                DateTime timestamp = args.Count > 1 && args[1].IsTruthy() ? File.GetCreationTimeUtc(path) : File.GetLastWriteTimeUtc(path);
                var epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // The result counts tenths of a second since 2000-01-01 UTC: a file written one
                // minute after that epoch gives 60000 ms / 100 = 600. A missing file or any
                // exception gives 0.
                return CraftValue.FromNumber((timestamp - epoch).TotalMilliseconds / 100.0);
            }
            catch { return CraftValue.FromNumber(0); }
        }
        private static CraftValue ExecuteFtp(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.Null();
            // A "/file" argument is flagged in place, so its ftp and name vars stay set on the
            // caller's object. Other values are wrapped in a new file resource whose RawValue is
            // their text.
            CraftValue resource = args[0].Type == "/file" ? args[0] : new CraftValue("/file") { RawValue = args[0].ToString() };
            resource.SetVar("ftp", CraftValue.FromBool(true));
            if (args.Count > 1) resource.SetVar("name", CraftValue.FromString(args[1].ToString()));
            return resource;
        }

        // run(File): a file resource the client runs when it is output to it (usr << run(File)).
        private static CraftValue ExecuteRun(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.Null();
            // As with ftp, a "/file" argument is changed in place rather than copied.
            CraftValue resource = args[0].Type == "/file" ? args[0] : new CraftValue("/file") { RawValue = args[0].ToString() };
            resource.SetVar("run", CraftValue.FromBool(true));
            return resource;
        }

        private static CraftValue ExecuteGenerator(List<CraftValue> args)
        {
            // Each setting falls back to a default when its argument is absent: type "num", a = 0,
            // b = 1 and distribution 0.
            var generator = new CraftValue("/generator");
            generator.SetVar("generator_type", CraftValue.FromString(args.Count > 0 ? args[0].ToString() : "num"));
            generator.SetVar("a", args.Count > 1 ? args[1] : CraftValue.FromNumber(0.0));
            generator.SetVar("b", args.Count > 2 ? args[2] : CraftValue.FromNumber(1.0));
            generator.SetVar("distribution", CraftValue.FromNumber(args.Count > 3 ? args[3].ToNumber() : 0.0));
            return generator;
        }

        private static CraftValue ExecuteGetConfig(List<CraftValue> args)
        {
            // An unknown or missing key returns null, the same as a key that SetConfig cleared.
            if (args.Count > 0 && _configValues.TryGetValue(args[0].ToString(), out CraftValue value))
                return value;
            return CraftValue.Null();
        }

        // SetConfig(config_set, [param,] value): stored under config_set, which GetConfig reads; a null value clears it.
        private static CraftValue ExecuteSetConfig(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromBool(false);
            // Only the last argument is stored, so the optional middle parameter has no effect. A
            // call with the key alone also clears the entry.
            if (args.Count < 2 || args[^1].Type == "null") _configValues.Remove(args[0].ToString());
            else _configValues[args[0].ToString()] = args[^1];
            return CraftValue.FromBool(true);
        }

        private static CraftValue ExecuteGetMedal(List<CraftValue> args)
        {
            return args.Count > 0 && _medalValues.TryGetValue(args[0].ToString(), out CraftValue value)
                ? value
                : CraftValue.Null();
        }

        private static CraftValue ExecuteSetMedal(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromBool(false);
            // The medal is always stored as true; nothing past the name is kept.
            _medalValues[args[0].ToString()] = CraftValue.FromBool(true);
            return CraftValue.FromBool(true);
        }

        private static CraftValue ExecuteGetPixel(List<CraftValue> args)
        {
            if (args.Count == 0)
                return CraftValue.Null();
            CraftValue asset = args[0];
            // Only icon and image values have pixels; anything else gives null.
            if (asset.Type is not "/icon" and not "/image")
                return CraftValue.Null();

            CraftValue image = asset;
            // Missing coordinates default to 1, and dir and frame to 0. A null state or movement
            // argument is passed on as C# null, not as a value.
            int x = (int)(args.Count > 1 ? args[1].ToNumber() : 1.0);
            int y = (int)(args.Count > 2 ? args[2].ToNumber() : 1.0);
            string state = args.Count > 3 && args[3].Type != "null" ? args[3].ToString() : null;
            int dir = (int)(args.Count > 4 ? args[4].ToNumber() : 0.0);
            int frame = (int)(args.Count > 5 ? args[5].ToNumber() : 0.0);
            int? movement = args.Count > 6 && args[6].Type != "null" ? (int)args[6].ToNumber() : null;
            return GetIconPixel(image, x, y, state, dir, frame, movement);
        }

        private static CraftValue ExecuteGetScores(List<CraftValue> args)
        {
            CraftValue result = CraftValue.FromList();
            // Each score key appears twice: as a positional item, so the list can be iterated, and
            // as an association key that maps to its stored data.
            foreach (KeyValuePair<string, CraftValue> item in _scoreValues)
            {
                result.ListItems.Add(CraftValue.FromString(item.Key));
                result.ListAssociative[item.Key] = item.Value;
            }
            return result;
        }

        // SetScores(key, data): data replaces the scores kept for key; empty data clears them.
        private static CraftValue ExecuteSetScores(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromBool(false);
            // Uses the local IsTruthy, so null, 0 and empty text all clear the entry instead of
            // being stored.
            if (args.Count < 2 || !IsTruthy(args[1])) _scoreValues.Remove(args[0].ToString());
            else _scoreValues[args[0].ToString()] = args[1];
            return CraftValue.FromBool(true);
        }
        private static CraftValue ExecuteHascall(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromBool(false);
            string name = args[1].ToString();
            // A proc found on the value is enough. Otherwise builtin names count only for the
            // "world" value.
            if (args[0].GetProc(name) != null) return CraftValue.FromBool(true);
            return CraftValue.FromBool(args[0].Type == "world" && IsBuiltin(name));
        }
        private static CraftValue ExecuteHeight(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromNumber(0);
            // When the height var is missing, 32 is returned.
            return CraftValue.FromNumber(args[0].GetVar("height")?.ToNumber() ?? 32.0);
        }
        private static CraftValue ExecuteImportText(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            // Reads in the same way as ExecuteExportText: a missing file or any exception yields
            // an empty string.
            try { string path = args[0].ToString(); return CraftValue.FromString(File.Exists(path) ? File.ReadAllText(path) : ""); } catch { return CraftValue.FromString(""); }
        }
        /// <summary>
        /// Two arguments read the initial value of a var, falling back to its current value and
        /// then to null. Any other count returns the first argument itself.
        /// </summary>
        private static CraftValue ExecuteInitial(List<CraftValue> args) => args.Count == 0 ? CraftValue.Null()
            : args.Count == 2 ? args[0].GetInitialVar(args[1].ToString()) ?? args[0].GetVar(args[1].ToString()) ?? CraftValue.Null() : args[0];

        private static CraftValue ExecuteInsert(List<CraftValue> args)
        {
            if (args.Count < 3 || args[0].Type != "list")
                return CraftValue.Null();
            // The 1-based position is clamped to 1 through Count + 1, so out-of-range positions
            // insert at the front or append.
            int index = Math.Clamp((int)args[1].ToNumber() - 1, 0, args[0].ListItems.Count);
            for (int argIndex = 2; argIndex < args.Count; argIndex++)
            {
                // A list argument is spliced in item by item. Its associations are not copied.
                if (args[argIndex].Type == "list")
                {
                    foreach (CraftValue item in args[argIndex].ListItems)
                        args[0].ListItems.Insert(index++, item);
                }
                else
                {
                    args[0].ListItems.Insert(index++, args[argIndex]);
                }
            }
            // Returns the 1-based position just after the last inserted item. Inserting x and y at
            // 2 into [a, b, c] gives index 3, so the result is 4.
            return CraftValue.FromNumber(index + 1);
        }
        /// <summary>
        /// Always reports that no one is banned, whatever the arguments.
        /// </summary>
        private static CraftValue ExecuteIsBanned(List<CraftValue> args) => CraftValue.FromBool(false);
        private static CraftValue ExecuteIslist(List<CraftValue> args) => CraftValue.FromBool(args.Count > 0 && args[0].Type == "list");

        private static CraftValue ExecuteIsmovable(List<CraftValue> args)
        {
            if (args.Count == 0)
                return CraftValue.FromBool(false);
            foreach (CraftValue value in args)
            {
                // Only object types, which start with "/", can be movable; every argument must
                // pass.
                if (!value.Type.StartsWith("/", StringComparison.Ordinal))
                    return CraftValue.FromBool(false);
                string walkType = value.Type;
                bool movable = false;
                // Walks the parent chain through TypeRegistry until "/atom/movable" matches,
                // ignoring case. A null or empty parent, or an unknown type, ends the walk as not
                // movable.
                while (!string.IsNullOrEmpty(walkType))
                {
                    if (string.Equals(walkType, "/atom/movable", StringComparison.OrdinalIgnoreCase)) { movable = true; break; }
                    walkType = TypeRegistry.Get(walkType)?.ParentPath;
                }
                if (!movable) return CraftValue.FromBool(false);
            }
            return CraftValue.FromBool(true);
        }
        private static CraftValue ExecuteIsnan(List<CraftValue> args) => CraftValue.FromBool(args.Count > 0 && double.IsNaN(args[0].ToNumber()));
        private static CraftValue ExecuteIspointer(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromBool(false);
            CraftValue value = args[0];
            // Text counts as a pointer when it begins with the \ref[ prefix.
            return CraftValue.FromBool(value.Type == "pointer" || (value.Type == "text" && value.ToString().StartsWith("\\ref[", StringComparison.Ordinal)));
        }

        private static CraftValue ExecuteListAdd(List<CraftValue> args)
        {
            if (args.Count == 0 || args[0].Type != "list")
                return CraftValue.Null();
            for (int argIndex = 1; argIndex < args.Count; argIndex++)
            {
                if (args[argIndex].Type == "list")
                {
                    // A list argument adds its items and copies its associations, overwriting
                    // existing keys of the same name. Any other value is added as one item. The
                    // call returns null, not the list.
                    args[0].ListItems.AddRange(args[argIndex].ListItems);
                    foreach (KeyValuePair<string, CraftValue> pair in args[argIndex].ListAssociative)
                        args[0].ListAssociative[pair.Key] = pair.Value;
                }
                else
                {
                    args[0].ListItems.Add(args[argIndex]);
                }
            }
            return CraftValue.Null();
        }

        private static CraftValue ExecuteListCut(List<CraftValue> args)
        {
            if (args.Count == 0 || args[0].Type != "list")
                return CraftValue.FromList();
            CraftValue list = args[0];
            // Start is 1-based and at least 1. A missing or zero end means the end of the list,
            // and the end is exclusive and clamped to Count + 1.
            int start = args.Count > 1 ? Math.Max(1, (int)args[1].ToNumber()) : 1;
            int endExclusive = args.Count > 2 && (int)args[2].ToNumber() != 0 ? (int)args[2].ToNumber() : list.ListItems.Count + 1;
            endExclusive = Math.Clamp(endExclusive, start, list.ListItems.Count + 1);
            // Example: on five items, Cut(2, 4) gives start 2, end 4 and count 2, so items 2 and 3
            // are removed.
            int count = Math.Max(0, Math.Min(endExclusive - start, list.ListItems.Count - (start - 1)));
            if (count == 0)
                return CraftValue.Null();

            // The text of each removed item is also dropped as an association key, ignoring case.
            // The keys are collected before RemoveRange because the items are gone afterwards.
            HashSet<string> removedKeys = list.ListItems.Skip(start - 1).Take(count).Select(item => item.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            list.ListItems.RemoveRange(start - 1, count);
            foreach (string key in removedKeys)
                list.ListAssociative.Remove(key);
            return CraftValue.Null();
        }

        private static CraftValue ExecuteListFind(List<CraftValue> args)
        {
            if (args.Count < 2 || args[0].Type != "list")
                return CraftValue.FromNumber(0);
            // Start and end follow the same rules as Cut, so Find(list, x, 2, 4) checks only
            // positions 2 and 3.
            int start = args.Count > 2 ? Math.Max(1, (int)args[2].ToNumber()) : 1;
            int endExclusive = args.Count > 3 && (int)args[3].ToNumber() != 0 ? (int)args[3].ToNumber() : args[0].ListItems.Count + 1;
            endExclusive = Math.Clamp(endExclusive, start, args[0].ListItems.Count + 1);
            int found = -1;
            for (int i = start - 1; i < endExclusive - 1 && i < args[0].ListItems.Count; i++)
            {
                if (ListValueEquals(args[0].ListItems[i], args[1]))
                {
                    found = i;
                    break;
                }
            }
            // Returns the 1-based position of the first match, or 0 when there is none.
            return CraftValue.FromNumber(found < 0 ? 0 : found + 1);
        }

        private static CraftValue ExecuteListRemove(List<CraftValue> args)
        {
            if (args.Count < 2 || args[0].Type != "list")
                return CraftValue.Null();
            bool removedAny = false;
            // List arguments are flattened into their items, and the sequence is materialised with
            // ToList before the target list is changed.
            foreach (CraftValue removeValue in args.Skip(1).SelectMany(value => value.Type == "list" ? value.ListItems : new List<CraftValue> { value }).ToList())
            {
                string removeKey = removeValue.ToString();
                // The scan runs from the end and stops at the first match, so each value removes
                // only its last occurrence.
                for (int i = args[0].ListItems.Count - 1; i >= 0; i--)
                {
                    if (ListValueEquals(args[0].ListItems[i], removeValue))
                    {
                        args[0].ListItems.RemoveAt(i);
                        removedAny = true;
                        break;
                    }
                }
                // The association entry keyed by the value's text goes as well, even when no
                // positional item matched.
                if (args[0].ListAssociative.Remove(removeKey))
                    removedAny = true;
            }
            return CraftValue.FromBool(removedAny);
        }

        /// <summary>
        /// Values of different types never match. Objects, lists, procs and pointers match only
        /// when they are the same instance, numbers and bools compare numerically, and everything
        /// else compares as text ignoring case.
        /// </summary>
        private static bool ListValueEquals(CraftValue left, CraftValue right)
        {
            if (left.Type != right.Type)
                return false;
            if (left.Type.StartsWith("/", StringComparison.Ordinal) || left.Type is "list" or "proc" or "pointer")
                return ReferenceEquals(left, right);
            if (left.Type is "num" or "bool")
                return left.ToNumber() == right.ToNumber();
            return string.Equals(left.ToString(), right.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        private static CraftValue ExecuteListShuffle(List<CraftValue> args)
        {
            if (args.Count == 0 || args[0].Type != "list")
                return CraftValue.Null();
            // A Fisher–Yates shuffle in place: each position from the end swaps with a random
            // position at or before it. A new Random is created on every call.
            var random = new Random();
            for (int i = args[0].ListItems.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                (args[0].ListItems[i], args[0].ListItems[j]) =
                    (args[0].ListItems[j], args[0].ListItems[i]);
            }
            return args[0];
        }

        private static CraftValue ExecuteListSort(List<CraftValue> args)
        {
            if (args.Count == 0 || args[0].Type != "list")
                return CraftValue.Null();
            // Two numbers compare numerically. Any other pair compares as text ignoring case.
            args[0].ListItems.Sort((a, b) =>
            {
                if (a.Type == "num" && b.Type == "num")
                    return a.ToNumber().CompareTo(b.ToNumber());
                return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
            });
            return args[0];
        }

        private static CraftValue ExecuteListSwap(List<CraftValue> args)
        {
            if (args.Count < 3 || args[0].Type != "list")
                return CraftValue.Null();
            int oneBased = (int)args[1].ToNumber() - 1;
            int twoBased = (int)args[2].ToNumber() - 1;
            // The uint casts turn negative positions into large values, so one check rejects both
            // 0-or-below and past-the-end. Out-of-range positions leave the list unchanged.
            if ((uint)oneBased < args[0].ListItems.Count && (uint)twoBased < args[0].ListItems.Count)
            {
                (args[0].ListItems[oneBased], args[0].ListItems[twoBased]) =
                    (args[0].ListItems[twoBased], args[0].ListItems[oneBased]);
            }
            return CraftValue.Null();
        }

        private static CraftValue ExecuteLoadExt(List<CraftValue> args)
        {
            // Null is returned only when a context exists and TrustedMode is false. With no
            // context the comparison is false and loading goes ahead.
            if (CurrentContext?.TrustedMode == false)
                return CraftValue.Null();
            if (args.Count < 2)
                return CraftValue.Null();
            string library = args[0].ToString();
            string name = args[1].ToString();
            // An unregistered library and name pair raises a RuntimeError instead of returning
            // null.
            if (!IsExternalFunctionRegistered(library, name))
                throw new RuntimeError($"External function '{library}:{name}' could not be loaded by the host.");
            // The result only records the library and name; it is a "/proc" value flagged
            // external.
            var proc = new CraftValue("/proc");
            proc.SetVar("external_name", CraftValue.FromString(name));
            proc.SetVar("library", CraftValue.FromString(library));
            proc.SetVar("external", CraftValue.FromBool(true));
            return proc;
        }
        private static CraftValue ExecuteLoadResource(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.Null();
            // When there is more than one argument and the first is not a resource, the first is
            // skipped: ("x", icon) returns just the icon.
            int first = args.Count > 1 && args[0].Type is not ("/file" or "/icon" or "/sound" or "/image") ? 1 : 0;
            if (first >= args.Count) return CraftValue.Null();
            CraftValue result = CraftValue.FromList();
            for (int i = first; i < args.Count; i++)
            {
                CraftValue arg = args[i];
                // Resource values are flagged in place. Anything else becomes a new "/file" whose
                // raw value and path are the argument's text.
                if (arg.Type == "/file") { arg.SetVar("resource", CraftValue.FromBool(true)); result.ListItems.Add(arg); continue; }
                if (arg.Type is "/icon" or "/sound" or "/image") { arg.SetVar("resource", CraftValue.FromBool(true)); result.ListItems.Add(arg); continue; }
                var resource = new CraftValue("/file") { RawValue = arg.ToString() };
                resource.SetVar("resource", CraftValue.FromBool(true));
                resource.SetVar("path", CraftValue.FromString(arg.ToString()));
                result.ListItems.Add(resource);
            }
            // A single resource is returned on its own rather than as a one-item list.
            return result.ListItems.Count == 1 ? result.ListItems[0] : result;
        }
        private static CraftValue ExecuteLock(List<CraftValue> args) => SavefileOperation(args, "Lock");
        private static CraftValue ExecuteMapColors(List<CraftValue> args) => MapColorsIcon(args);

        private static CraftValue ExecuteMissile(List<CraftValue> args)
        {
            // The type, start and end are stored as given, without checking them.
            if (args.Count < 3)
                return CraftValue.Null();
            var missile = new CraftValue("/missile");
            missile.SetVar("type", args[0]);
            missile.SetVar("start", args[1]);
            missile.SetVar("end", args[2]);
            missile.SetVar("visual", CraftValue.FromBool(true));
            return missile;
        }

        private static CraftValue ExecuteMouseDown(List<CraftValue> args) => ExecuteEventHook("MouseDown", args);
        private static CraftValue ExecuteMouseDrag(List<CraftValue> args) => ExecuteEventHook("MouseDrag", args);
        private static CraftValue ExecuteMouseDrop(List<CraftValue> args) => ExecuteEventHook("MouseDrop", args);
        private static CraftValue ExecuteMouseEntered(List<CraftValue> args) => ExecuteEventHook("MouseEntered", args);
        private static CraftValue ExecuteMouseExited(List<CraftValue> args) => ExecuteEventHook("MouseExited", args);
        private static CraftValue ExecuteMouseMove(List<CraftValue> args) => ExecuteEventHook("MouseMove", args);
        private static CraftValue ExecuteMouseUp(List<CraftValue> args) => ExecuteEventHook("MouseUp", args);
        private static CraftValue ExecuteMouseWheel(List<CraftValue> args) => ExecuteEventHook("MouseWheel", args);
        private static CraftValue ExecuteStatProc(List<CraftValue> args) => ExecuteEventHook("Stat", args);

        /// <summary>
        /// Runs the receiver's proc named after the event, passing the arguments after the
        /// receiver. When there is no interpreter, the receiver is not an object type, or the proc
        /// is missing, it returns defaultResult, which is null unless one is given.
        /// </summary>
        private static CraftValue ExecuteEventHook(string eventName, List<CraftValue> args, CraftValue defaultResult = null)
        {
            defaultResult ??= CraftValue.Null();
            if (args.Count == 0 || CurrentContext?.Interpreter == null)
                return defaultResult;
            CraftValue receiver = args[0];
            if (!receiver.Type.StartsWith("/", StringComparison.Ordinal))
                return defaultResult;
            List<CraftValue> hookArgs = args.Skip(1).ToList();
            if (receiver.GetProc(eventName) is null)
                return defaultResult;
            // The interpreter call is asynchronous and is waited on here, so the builtin returns
            // only after the hook has finished.
            return CurrentContext.Interpreter.InvokeProcOnObject(receiver, eventName, hookArgs).GetAwaiter().GetResult();
        }

        private static CraftValue ExecuteNameof(List<CraftValue> args)
        {
            if (args.Count == 0)
                return CraftValue.FromString("");
            CraftValue value = args[0];
            // Primitive values are named by their own text form.
            if (value.Type is "null" or "num" or "text" or "bool")
                return CraftValue.FromString(value.ToString());
            // Objects use their name var, or else their type path without leading slashes:
            // "/obj/item" gives "obj/item".
            return CraftValue.FromString(value.GetVar("name")?.ToString() ?? value.Type.TrimStart('/'));
        }
        /// <summary>
        /// Null, zero and empty text are false. Any other type, including lists and objects, is
        /// true.
        /// </summary>
        private static bool IsTruthy(CraftValue value) => value.Type switch
        {
            "null" => false,
            "bool" => value.ToNumber() != 0,
            "num" => value.ToNumber() != 0,
            "text" => !string.IsNullOrEmpty(value.ToString()),
            _ => true
        };

        private static CraftValue ExecuteList(List<CraftValue> args)
        {
            var list = CraftValue.FromList();
            foreach (var arg in args)
                list.ListItems.Add(arg);
            return list;
        }

        private static CraftValue ExecuteNewlist(List<CraftValue> args)
        {
            // When every argument is a number, a nested list of those sizes is built. Mixing in
            // any non-number switches to the instantiation path below.
            if (args.Count > 0 && args.All(arg => arg.Type == "num"))
                return CreateSizedList(args, 0);

            var list = CraftValue.FromList();
            foreach (var arg in args)
            {
                // An object argument contributes its own type path, and text contributes its
                // contents. The object itself is not reused: a fresh instance of its type is added
                // instead.
                string typePath = arg.Type.StartsWith("/", StringComparison.Ordinal)
                    ? arg.Type
                    : arg.Type == "text" ? arg.ToString() : "";

                // Only paths known to TypeRegistry are instantiated; any other argument is added
                // unchanged.
                if (typePath.StartsWith("/", StringComparison.Ordinal) && TypeRegistry.Get(typePath) is not null)
                    list.ListItems.Add(TypeRegistry.Instantiate(typePath));
                else
                    list.ListItems.Add(arg);
            }
            return list;
        }

        // newlist(3, 2) / new/list(3, 2): a list of dims[depth] entries, each a sized list of the next dimension, nulls at the last.
        private static CraftValue CreateSizedList(List<CraftValue> dims, int depth)
        {
            var list = CraftValue.FromList();
            // A negative or zero size gives an empty list. Each level recurses once per remaining
            // dimension, so newlist(3, 2) gives three lists of two nulls each.
            for (int i = 0; i < Math.Max(0, (int)dims[depth].ToNumber()); i++)
                list.ListItems.Add(depth + 1 < dims.Count ? CreateSizedList(dims, depth + 1) : CraftValue.Null());
            return list;
        }
    }
}
