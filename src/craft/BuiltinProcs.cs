/*
 * Implements built-in procedures for the script interpreter; each one takes its arguments as a
 * list of CraftValue and returns a CraftValue, and many fall back to null, false, zero or an empty
 * string when arguments are missing. The procedures cover type tests, random choice, sleeping
 * through SleepAction, world lookups through WorldAccessor and WorldRegistry, line reads that
 * share the locked _openFiles table, time formatting and math. Floor, ceil, round and sign send
 * vectors through ApplyVectorComponents. Every pixel-location path ends in RoundPixloc, which
 * BoundPixloc and ExecutePixloc feed with a /pixloc value they build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace codelanguage
{
    public static partial class BuiltinProcs
    {
        private static CraftValue ExecuteIstext(List<CraftValue> args)
        {
            // With no argument the answer is false rather than null, so callers always get a
            // boolean.
            if (args.Count == 0)
                return CraftValue.FromBool(false);
            var val = args[0];
            // Only the exact type name "text" counts; the test never converts the value.
            return CraftValue.FromBool(val.Type == "text");
        }

        /// <summary>
        /// Sleeps through the SleepAction callback; when no callback is set, or no argument is
        /// given, nothing happens and null is returned.
        /// </summary>
        private static CraftValue ExecuteSleep(List<CraftValue> args)
        {
            if (args.Count > 0)
            {
                double seconds = args[0].ToNumber();
                // NaN and infinities become 0, so an unparseable or overflowing duration never
                // reaches the callback.
                if (!double.IsFinite(seconds))
                    seconds = 0;
                // -1 is passed through unchanged as a distinct signal to the callback; every other
                // negative, such as -5, is clamped to 0 below.
                if (seconds == -1)
                {
                    SleepAction?.Invoke(-1);
                }
                else
                {
                    seconds = Math.Max(0, seconds);
                    SleepAction?.Invoke(seconds);
                }
            }
            return CraftValue.Null();
        }

        /// <summary>
        /// Random selection: one list argument picks one of its elements, and several arguments
        /// pick one argument, each with equal chance.
        /// </summary>
        private static CraftValue ExecutePick(List<CraftValue> args)
        {
            if (args.Count == 0)
                return CraftValue.Null();

            if (args.Count == 1)
            {
                var list = args[0];
                // An empty list yields null, because _random.Next(0) would return 0 and indexing
                // would then fail.
                if (list.Type == "list" && list.ListItems.Count == 0 && list.ListAssociative.Count == 0)
                    return CraftValue.Null();

                if (list.Type == "list" && list.ListItems.Count > 0)
                {
                    int index = _random.Next(list.ListItems.Count);
                    return list.ListItems[index];
                }
                else if (list.Type == "list" && list.ListAssociative.Count > 0)
                {
                    var keys = list.ListAssociative.Keys.ToList();
                    return CraftValue.FromString(keys[_random.Next(keys.Count)]);
                }
                // A single argument that is not a list is returned as is, since it is the only
                // choice.
                return list;
            }

            // Next takes an exclusive upper bound, so with three arguments idx is 0, 1 or 2.
            int idx = _random.Next(args.Count);
            return args[idx];
        }

        /// <summary>
        /// Returns true with the given percent chance.
        /// </summary>
        private static CraftValue ExecuteProb(List<CraftValue> args)
        {
            if (args.Count == 0)
                return CraftValue.FromBool(false);

            double percent = args[0].ToNumber();
            // The bounds are decided without a draw, so 0 is never true and 100 is always true.
            if (percent <= 0)
                return CraftValue.FromBool(false);
            if (percent >= 100)
                return CraftValue.FromBool(true);

            // NextDouble is in [0, 1); for 25 the result is true when the draw times 100 is below
            // 25, about one call in four.
            return CraftValue.FromBool(_random.NextDouble() * 100 < percent);
        }

        /// <summary>
        /// Overloaded lookup chosen by argument shapes: three numbers give a turf, a path plus
        /// three numbers search one tile, a path plus a container search that container, and a path
        /// alone searches the whole world.
        /// </summary>
        private static CraftValue ExecuteLocate(List<CraftValue> args)
        {
            if (args.Count == 0)
                return CraftValue.Null();

            if (args.Count >= 3 && args[0].Type == "num" && args[1].Type == "num" && args[2].Type == "num")
            {
                // The casts truncate toward zero, so 2.9 addresses tile 2.
                int x = (int)args[0].ToNumber();
                int y = (int)args[1].ToNumber();
                int z = (int)args[2].ToNumber();
                var world = WorldAccessor?.Invoke();
                // Without a world, maxx and maxy default to 0, so every coordinate fails the
                // bounds check below; maxz defaults to 1.
                int maxX = (int?)(world?.GetVar("maxx")?.ToNumber()) ?? 0;
                int maxY = (int?)(world?.GetVar("maxy")?.ToNumber()) ?? 0;
                int maxZ = (int?)(world?.GetVar("maxz")?.ToNumber()) ?? 1;
                if (x < 1 || y < 1 || z < 1 || x > maxX || y > maxY || z > maxZ)
                {
                    return CraftValue.Null();
                }
                // An existing turf is preferred; only when none is stored is one created at the
                // coordinates.
                return WorldRegistry.GetTurfAt(x, y, z) ?? WorldRegistry.GetOrCreateTurfAt(x, y, z) ?? CraftValue.Null();
            }

            var typePath = args[0].ToString();
            if (args.Count >= 4 && args[1].Type == "num" && args[2].Type == "num" && args[3].Type == "num")
            {
                int centerX = (int)args[1].ToNumber();
                int centerY = (int)args[2].ToNumber();
                int z = (int)args[3].ToNumber();
                // The box has equal low and high bounds on each axis, so only objects on the
                // single tile at the centre coordinates are candidates.
                foreach (var candidate in WorldRegistry.InBox(centerX, centerX, centerY, centerY, z))
                {
                    // Walks the candidate's type and then each parent type, so asking for a parent
                    // path also matches subtypes; the walk ends when a type has no registered
                    // parent.
                    for (var cur = candidate.Type; !string.IsNullOrEmpty(cur); cur = TypeRegistry.Get(cur)?.ParentPath ?? "")
                        if (string.Equals(cur, typePath, StringComparison.OrdinalIgnoreCase))
                            return candidate;
                }
                return CraftValue.Null();
            }
            // The container can be a list, the world itself, or any value that carries a contents
            // variable.
            if (args.Count >= 2 && (args[1].Type is "list" or "world" or "/world" || args[1].Vars.ContainsKey("contents")))
            {
                var container = args[1].Type == "list" ? args[1].ListItems.ToArray() :
                    args[1].Type is "world" or "/world" ? WorldRegistry.Contents :
                    WorldRegistry.ContentsOf(args[1]).ToArray();
                foreach (var candidate in container)
                {
                    // A leading slash means the first argument is a type path matched through the
                    // parent chain; otherwise it is compared exactly, case-sensitively, with each
                    // candidate's tag variable.
                    if (typePath.StartsWith("/", StringComparison.Ordinal))
                    {
                        for (var cur = candidate.Type; !string.IsNullOrEmpty(cur); cur = TypeRegistry.Get(cur)?.ParentPath)
                            if (string.Equals(cur, typePath, StringComparison.OrdinalIgnoreCase))
                                return candidate;
                    }
                    else if (string.Equals(candidate.GetVar("tag")?.ToString(), typePath, StringComparison.Ordinal))
                    {
                        return candidate;
                    }
                }
                return CraftValue.Null();
            }

            // Whole-world search: type paths go to Locate, anything else is tried as a tag or
            // reference.
            return (typePath.StartsWith("/", StringComparison.Ordinal)
                ? WorldRegistry.Locate(typePath)
                : WorldRegistry.LocateTagOrReference(typePath)) ?? CraftValue.Null();
        }

        /// <summary>
        /// Arguments are (Depth) or (Center, Depth) or (Depth, Center); a value whose type starts
        /// with a slash is taken as the centre.
        /// </summary>
        private static CraftValue ExecuteView(List<CraftValue> args)
        {
            double distance = GetWorldViewRadius();
            CraftValue? center = null;
            if (args.Count >= 1 && args[0].Type.StartsWith("/", StringComparison.Ordinal))
                center = args[0];
            else if (args.Count >= 1) distance = args[0].ToNumber();
            if (args.Count >= 2 && center != null) distance = args[1].ToNumber(); // view(Center, Depth)
            else if (args.Count >= 2) center = args[1];
            // With no centre given, the current user from the context is used, and the text "usr"
            // when none is available.
            center ??= CurrentContext?.UsrAccessor?.Invoke() ?? CraftValue.FromString("usr");
            return CraftValue.FromList(WorldRegistry.View(distance, center));
        }

        /// <summary>
        /// Arguments may come in any order and are classified by type; when several of one kind are
        /// given, the last one wins.
        /// </summary>
        private static CraftValue ExecuteRange(List<CraftValue> args)
        {
            double distance = GetWorldViewRadius();
            CraftValue? center = null;
            double? boxWidth = null, boxHeight = null;
            foreach (var arg in args)
            {
                if (arg.Type.StartsWith("/", StringComparison.Ordinal))
                    center = arg;
                else if (arg.Type == "text" && TryParseRangeBox(arg.ToString(), out var width, out var height))
                    (boxWidth, boxHeight) = (width, height);
                else if (arg.Type is "num" or "bool")
                    distance = arg.ToNumber();
            }

            center ??= CurrentContext?.UsrAccessor?.Invoke() ?? CraftValue.FromString("usr");
            // The query radius must cover the larger half-extent: for 5x3 it is max(2, 1) = 2, and
            // the narrower axis is trimmed below.
            double viewDistance = boxWidth.HasValue && boxHeight.HasValue
                ? Math.Max((boxWidth.Value - 1) / 2, (boxHeight.Value - 1) / 2)
                : distance;
            var values = WorldRegistry.View(viewDistance, center);
            if (boxWidth.HasValue && boxHeight.HasValue && center != null)
            {
                double centerX = center.GetVar("x")?.ToNumber() ?? 0, centerY = center.GetVar("y")?.ToNumber() ?? 0;
                // Drops items outside the box: for 5x3 anything more than 2 tiles away in x or 1
                // in y is removed. Missing coordinates count as 0.
                values.RemoveAll(value => Math.Abs(centerX - (value.GetVar("x")?.ToNumber() ?? 0)) > (boxWidth.Value - 1) / 2
                    || Math.Abs(centerY - (value.GetVar("y")?.ToNumber() ?? 0)) > (boxHeight.Value - 1) / 2);
            }
            return CraftValue.FromList(values);
        }

        /// <summary>
        /// Parses "WxH" with either case of x, using invariant culture so the decimal point does
        /// not depend on locale.
        /// </summary>
        private static bool TryParseRangeBox(string value, out double width, out double height)
        {
            width = height = 0;
            var parts = value.Split('x', 'X');
            // Exactly two parts are needed and both must be positive, so "5x0", "5" or "1x2x3" all
            // return false.
            return parts.Length == 2 && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out width)
                && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out height)
                && width > 0 && height > 0;
        }

        private static CraftValue ExecuteHearers(List<CraftValue> args)
        {
            // Depth and Center may be in either order; the centre is the first argument whose type
            // starts with a slash.
            var center = args.FirstOrDefault(arg => arg.Type.StartsWith("/", StringComparison.Ordinal)); // (Depth, Center) in either order
            // Distance comes from the first argument that is not the centre object; with only a
            // centre given, the world view radius is used.
            double distance = args.FirstOrDefault(arg => !ReferenceEquals(arg, center))?.ToNumber() ?? GetWorldViewRadius();
            center ??= CurrentContext?.UsrAccessor?.Invoke() ?? CraftValue.FromString("usr");
            return CraftValue.FromList(WorldRegistry.Hearers(distance, center));
        }

        /// <summary>
        /// Argument handling matches ExecuteView; only the registry query differs.
        /// </summary>
        private static CraftValue ExecuteViewers(List<CraftValue> args)
        {
            double distance = GetWorldViewRadius();
            CraftValue? center = null;
            if (args.Count >= 1 && args[0].Type.StartsWith("/", StringComparison.Ordinal))
                center = args[0];
            else if (args.Count >= 1) distance = args[0].ToNumber();
            if (args.Count >= 2 && center != null) distance = args[1].ToNumber(); // view(Center, Depth)
            else if (args.Count >= 2) center = args[1];
            center ??= CurrentContext?.UsrAccessor?.Invoke() ?? CraftValue.FromString("usr");
            return CraftValue.FromList(WorldRegistry.Viewers(distance, center));
        }

        private static CraftValue ExecuteFexists(List<CraftValue> args)
        {
            if (args.Count == 0)
                return CraftValue.FromBool(false);
            // File.Exists reports false for bad or unreachable paths rather than throwing.
            return CraftValue.FromBool(File.Exists(args[0].ToString()));
        }

        /// <summary>
        /// Reads one line: from an already opened stream when the path is in _openFiles, otherwise
        /// the first line of the file on disk.
        /// </summary>
        private static CraftValue ExecuteFget(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            string path = args[0].ToString();
            // Holding the lock keeps a read from interleaving with other code that locks the same
            // table.
            lock (_openFiles)
            {
                if (_openFiles.TryGetValue(path, out var stream))
                {
                    try
                    {
                        using var readAhead = new MemoryStream();
                        int byteRead;
                        // Reads byte by byte and stops after consuming the newline, so the stream
                        // is left at the start of the next line and the next call returns that
                        // line.
                        while ((byteRead = stream.ReadByte()) >= 0)
                        {
                            if (byteRead == '\n') break;
                            // Carriage returns are dropped, so a CRLF line ends up like an LF
                            // line.
                            if (byteRead != '\r') readAhead.WriteByte((byte)byteRead);
                        }
                        return CraftValue.FromString(Encoding.UTF8.GetString(readAhead.ToArray()));
                    }
                    catch { return CraftValue.FromString(""); }
                }
            }
            try
            {
                if (File.Exists(path))
                {
                    // A fresh reader always starts at the top, so repeated calls on a file that is
                    // not open return the same first line; the byte-order mark is detected and
                    // skipped.
                    using var reader = new StreamReader(path, Encoding.UTF8, true);
                    return CraftValue.FromString(reader.ReadLine() ?? "");
                }
            }
            catch { }
            return CraftValue.FromString("");
        }

        /// <summary>
        /// Builds a /file value that only records the path; the file is not opened or checked here.
        /// </summary>
        private static CraftValue ExecuteFile(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.Null();
            var path = args[0].ToString();
            return new CraftValue("/file") { RawValue = path };
        }

        /// <summary>
        /// Formats a time value measured in tenths of a second since 2000-01-01 UTC, or the current
        /// time when no value is given.
        /// </summary>
        private static CraftValue ExecuteTime2text(List<CraftValue> args)
        {
            var epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var time = DateTime.UtcNow;
            if (args.Count >= 1)
            {
                double byondTime = args[0].ToNumber();
                // Tenths of a second times 100 gives milliseconds: 36000 becomes 3,600,000 ms,
                // that is 01:00:00 on the epoch day.
                time = epoch.AddMilliseconds(byondTime * 100);
            }
            // An explicit third argument overrides the world's timezone variable, and the offset
            // in hours is added to the time itself.
            double timezone = args.Count >= 3 ? args[2].ToNumber() : (WorldAccessor?.Invoke()?.GetVar("timezone")?.ToNumber() ?? 0);
            time = time.AddHours(timezone);

            var culture = System.Globalization.CultureInfo.InvariantCulture;
            var format = args.Count >= 2 ? args[1].ToString() : "hh:mm:ss";
            var sb = new StringBuilder(format.Length);
            // Tokens are tried longest first, so "MONTH" wins over "MM" and "YYYY" over "YY", and
            // each branch advances i past the rest of its token.
            for (int i = 0; i < format.Length; i++)
            {
                if (i + 5 <= format.Length && format.AsSpan(i, 5) is "MONTH" or "am/pm")
                {
                    sb.Append(format.AsSpan(i, 5) switch
                    {
                        "MONTH" => time.ToString("MMMM", culture).ToUpper(),
                        "am/pm" => time.ToString("tt", culture).ToLower(),
                        _ => format.Substring(i, 5)
                    });
                    // Together with the loop increment this moves past all five characters.
                    i += 4;
                }
                else if (i + 4 <= format.Length && format.AsSpan(i, 4) is "YYYY" or "AMPM")
                {
                    sb.Append(format.AsSpan(i, 4) switch
                    {
                        "YYYY" => time.Year.ToString("D4"),
                        "AMPM" => time.ToString("tt", culture).ToUpper(),
                        _ => format.Substring(i, 4)
                    });
                    i += 3;
                }
                else if (i + 3 <= format.Length && format.AsSpan(i, 3) is "DDD" or "MMM" or "Day" or "DAY")
                {
                    sb.Append(format.AsSpan(i, 3) switch
                    {
                        "DDD" => time.ToString("ddd", culture),
                        "MMM" => time.ToString("MMM", culture),
                        "Day" => time.ToString("dddd", culture),
                        "DAY" => time.ToString("dddd", culture).ToUpper(),
                        _ => format.Substring(i, 3)
                    });
                    i += 2;
                }
                else if (i + 2 <= format.Length && format.AsSpan(i, 2) is "YY" or "MM" or "DD" or "hh" or "mm" or "ss" or "am" or "pm")
                {
                    sb.Append(format.AsSpan(i, 2) switch
                    {
                        "YY" => (time.Year % 100).ToString("D2"),
                        "MM" => time.Month.ToString("D2"),
                        "DD" => time.Day.ToString("D2"),
                        "hh" => time.Hour.ToString("D2"),
                        "mm" => time.Minute.ToString("D2"),
                        "ss" => time.Second.ToString("D2"),
                        "am" => time.ToString("tt", culture).ToLower(),
                        "pm" => time.ToString("tt", culture).ToLower(),
                        _ => format.Substring(i, 2)
                    });
                    i++;
                }
                else if (format[i] is 'D' or 'M' or 'h' or 'm' or 's')
                {
                    sb.Append(format[i] switch
                    {
                        'M' => time.Month.ToString(),
                        'D' => time.Day.ToString(),
                        'h' => time.Hour.ToString(),
                        'm' => time.Minute.ToString(),
                        's' => time.Second.ToString(),
                        _ => format[i].ToString()
                    });
                }
                else
                {
                    // Any other character, including unmatched letters, is copied unchanged.
                    sb.Append(format[i]);
                }
            }
            return CraftValue.FromString(sb.ToString());
        }

        /// <summary>
        /// The trig procedures take degrees, so this conversion runs before each Math call.
        /// </summary>
        private static double DegreesToRadians(double value)
        {
            return value * Math.PI / 180.0;
        }

        private static double RadiansToDegrees(double value)
        {
            return value * 180.0 / Math.PI;
        }

        private static CraftValue ExecuteSin(List<CraftValue> args)
        {
            if (args.Count == 0)
                return CraftValue.FromNumber(0);
            var value = args[0];
            // Degrees in: sin(90) gives 1.
            return CraftValue.FromNumber(Math.Sin(DegreesToRadians(value.ToNumber())));
        }

        private static CraftValue ExecuteCos(List<CraftValue> args)
        {
            if (args.Count == 0)
                return CraftValue.FromNumber(0);
            var value = args[0];
            return CraftValue.FromNumber(Math.Cos(DegreesToRadians(value.ToNumber())));
        }

        private static CraftValue ExecuteTan(List<CraftValue> args)
        {
            if (args.Count == 0)
                return CraftValue.FromNumber(0);
            var value = args[0];
            return CraftValue.FromNumber(Math.Tan(DegreesToRadians(value.ToNumber())));
        }

        private static CraftValue ExecuteSqrt(List<CraftValue> args)
        {
            if (args.Count == 0)
                return CraftValue.FromNumber(0);
            var value = args[0];
            // Negative input gives NaN rather than an error.
            return CraftValue.FromNumber(Math.Sqrt(value.ToNumber()));
        }

        private static CraftValue ExecuteLog(List<CraftValue> args)
        {
            if (args.Count == 0)
                return CraftValue.FromNumber(0);
            // With two arguments the base comes first: log(2, 8) gives 3. With one argument it is
            // the natural logarithm.
            if (args.Count > 1)
            {
                var baseArg = args[0];
                var value = args[1];
                var baseNum = baseArg.ToNumber();
                var valueNum = value.ToNumber();
                return CraftValue.FromNumber(Math.Log(valueNum, baseNum));
            }
            var arg = args[0];
            return CraftValue.FromNumber(Math.Log(arg.ToNumber()));
        }

        private static CraftValue ExecuteExp(List<CraftValue> args)
        {
            if (args.Count == 0)
                return CraftValue.FromNumber(0);
            var arg = args[0];
            return CraftValue.FromNumber(Math.Exp(arg.ToNumber()));
        }

        /// <summary>
        /// Floors to a multiple of the step, which defaults to 1: floor(7, 5) gives 5. A step of 0
        /// gives 0 instead of dividing by zero.
        /// </summary>
        private static CraftValue ExecuteFloor(List<CraftValue> args)
        {
            if (args.Count == 0)
                return CraftValue.FromNumber(0);
            // Vectors are floored component by component, with the step applied per component.
            if (TypeRegistry.IsSubtypeOf(args[0].Type, "/vector"))
                return ApplyVectorComponents(args[0], args.Count > 1 ? args[1] : null, (value, step) => step == 0 ? 0 : Math.Floor(value / step) * step);
            var arg = args[0];
            var step = args.Count > 1 ? args[1].ToNumber() : 1;
            if (step == 0)
                return CraftValue.FromNumber(0);
            return CraftValue.FromNumber(Math.Floor(arg.ToNumber() / step) * step);
        }

        /// <summary>
        /// Rounds up to a multiple of the step: ceil(7, 5) gives 10; a step of 0 gives 0.
        /// </summary>
        private static CraftValue ExecuteCeil(List<CraftValue> args)
        {
            if (args.Count == 0)
                return CraftValue.FromNumber(0);
            if (TypeRegistry.IsSubtypeOf(args[0].Type, "/vector"))
                return ApplyVectorComponents(args[0], args.Count > 1 ? args[1] : null, (value, step) => step == 0 ? 0 : Math.Ceiling(value / step) * step);
            var arg = args[0];
            var step = args.Count > 1 ? args[1].ToNumber() : 1;
            if (step == 0)
                return CraftValue.FromNumber(0);
            return CraftValue.FromNumber(Math.Ceiling(arg.ToNumber() / step) * step);
        }

        private static CraftValue ExecuteRound(List<CraftValue> args)
        {
            if (args.Count == 0)
                return CraftValue.FromNumber(0);
            // Pixel locations are checked before vectors and go through the pixel grid rounding in
            // RoundPixloc.
            if (args[0].Type == "/pixloc")
                return RoundPixloc(args[0], args.Count > 1 ? args[1] : null);
            if (TypeRegistry.IsSubtypeOf(args[0].Type, "/vector"))
                return ApplyVectorComponents(args[0], args.Count > 1 ? args[1] : null, (value, step) => step == 0 ? 0 : Math.Round(value / step, MidpointRounding.AwayFromZero) * step);
            var arg = args[0];
            var value = arg.ToNumber();
            // With only one argument the value is floored, so 2.7 gives 2 and -2.5 gives -3.
            if (args.Count == 1)
                return CraftValue.FromNumber(Math.Floor(value));
            var step = args[1].ToNumber();
            if (step == 0)
                return CraftValue.FromNumber(0);
            // Midpoints round away from zero: round(7.5, 5) is 1.5 steps, rounded to 2, giving 10.
            return CraftValue.FromNumber(Math.Round(value / step, MidpointRounding.AwayFromZero) * step);
        }
        /// <summary>
        /// Converts tile coordinates plus step offsets to 1-based world pixels with 32 pixels per
        /// tile, rounds them, and splits them back. Example: x=3, step_x=5 gives (3-1)*32+5+1 = 70,
        /// which stays 70 with no step.
        /// </summary>
        private static CraftValue RoundPixloc(CraftValue source, CraftValue? step)
        {
            double x = ((source.GetVar("x")?.ToNumber() ?? 1) - 1) * 32 + (source.GetVar("step_x")?.ToNumber() ?? 0) + 1;
            double y = ((source.GetVar("y")?.ToNumber() ?? 1) - 1) * 32 + (source.GetVar("step_y")?.ToNumber() ?? 0) + 1;
            // A vector step gives separate x and y steps; a number applies to both; no step means
            // plain flooring.
            double stepX = step == null ? 1 : TypeRegistry.IsSubtypeOf(step.Type, "/vector") ? step.GetVar("x")?.ToNumber() ?? 0 : step.ToNumber();
            double stepY = step == null ? 1 : TypeRegistry.IsSubtypeOf(step.Type, "/vector") ? step.GetVar("y")?.ToNumber() ?? 0 : step.ToNumber();
            // With step 4, pixel 70 is 17.5 steps, which rounds away from zero to 18, giving pixel
            // 72.
            x = step == null ? Math.Floor(x) : stepX == 0 ? 0 : Math.Round(x / stepX, MidpointRounding.AwayFromZero) * stepX;
            y = step == null ? Math.Floor(y) : stepY == 0 ? 0 : Math.Round(y / stepY, MidpointRounding.AwayFromZero) * stepY;
            // Pixel 72 gives tile floor(71/32)+1 = 3 and step_x 72-1-64 = 7, so step offsets stay
            // within 0 to 31 of their tile.
            double turfX = Math.Floor((x - 1) / 32) + 1, turfY = Math.Floor((y - 1) / 32) + 1;
            return new CraftValue("/pixloc")
            {
                Vars =
                {
                    ["x"] = CraftValue.FromNumber(turfX),
                    ["y"] = CraftValue.FromNumber(turfY),
                    ["z"] = source.GetVar("z") ?? CraftValue.FromNumber(0),
                    ["step_x"] = CraftValue.FromNumber(x - 1 - (turfX - 1) * 32),
                    ["step_y"] = CraftValue.FromNumber(y - 1 - (turfY - 1) * 32),
                    ["loc"] = WorldRegistry.GetTurfAt((int)turfX, (int)turfY, (int)(source.GetVar("z")?.ToNumber() ?? 0)) ?? CraftValue.Null()
                }
            };
        }


        // pixloc(Atom): the lower-left corner of its bounding box; pixloc(x, y, z): 1-based world pixel coordinates.
        private static CraftValue ExecutePixloc(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.Null();
            // A value whose type starts with a slash is an atom or pixloc; direction 10 makes
            // BoundPixloc use the lower-left corner.
            if (args[0].Type.StartsWith("/", StringComparison.Ordinal))
                return args[0].Type == "/pixloc" ? RoundPixloc(args[0], null) : BoundPixloc(args[0], 10);
            // Numbers are world pixels, expressed here as tile 1 plus an offset. Example: x=40
            // gives step_x 39, which RoundPixloc turns into tile 2 with step_x 7.
            var source = new CraftValue("/pixloc");
            source.SetVar("x", CraftValue.FromNumber(1));
            source.SetVar("y", CraftValue.FromNumber(1));
            source.SetVar("z", args.Count > 2 ? args[2] : CraftValue.FromNumber(1));
            source.SetVar("step_x", CraftValue.FromNumber(args[0].ToNumber() - 1));
            source.SetVar("step_y", CraftValue.FromNumber(args.Count > 1 ? args[1].ToNumber() - 1 : 0));
            return RoundPixloc(source, null);
        }

        // bound_pixloc(Atom, Dir): the edge or corner of the bounding box toward Dir; 0 is its center.
        private static CraftValue ExecuteBoundPixloc(List<CraftValue> args) =>
            args.Count == 0 || !args[0].Type.StartsWith("/", StringComparison.Ordinal) ? CraftValue.Null()
                : BoundPixloc(args[0], args.Count > 1 ? (int)args[1].ToNumber() : 0);

        /// <summary>
        /// Finds a point on the atom's bounding box as a pixloc; direction bits choose the side,
        /// and a box without bound sizes counts as 32 by 32.
        /// </summary>
        private static CraftValue BoundPixloc(CraftValue atom, int dir)
        {
            double width = atom.GetVar("bound_width")?.ToNumber() ?? 32, height = atom.GetVar("bound_height")?.ToNumber() ?? 32;
            // Bit 4 picks the right edge, bit 8 the left edge, and neither the middle: width 32
            // with dir 0 gives offset 16.
            double offsetX = (dir & 4) != 0 ? width - 1 : (dir & 8) != 0 ? 0 : Math.Floor(width / 2);
            // Bit 1 picks the top edge and bit 2 the bottom, so dir 10 (8 plus 2) gives offsets
            // 0,0, the lower-left corner.
            double offsetY = (dir & 1) != 0 ? height - 1 : (dir & 2) != 0 ? 0 : Math.Floor(height / 2);
            var source = new CraftValue("/pixloc");
            foreach (var key in new[] { "x", "y", "z" })
                source.SetVar(key, atom.GetVar(key) ?? CraftValue.FromNumber(0));
            // The atom's step offset, bound offset and edge offset are summed; RoundPixloc then
            // carries whole tiles into x and y.
            source.SetVar("step_x", CraftValue.FromNumber((atom.GetVar("step_x")?.ToNumber() ?? 0) + (atom.GetVar("bound_x")?.ToNumber() ?? 0) + offsetX));
            source.SetVar("step_y", CraftValue.FromNumber((atom.GetVar("step_y")?.ToNumber() ?? 0) + (atom.GetVar("bound_y")?.ToNumber() ?? 0) + offsetY));
            return RoundPixloc(source, null);
        }

        private static CraftValue ExecuteSign(List<CraftValue> args)
        {
            if (args.Count == 0)
                return CraftValue.FromNumber(0);
            // Vectors take the sign per component; Math.Sign throws on a NaN component.
            if (TypeRegistry.IsSubtypeOf(args[0].Type, "/vector"))
                return ApplyVectorComponents(args[0], null, (value, _) => Math.Sign(value));
            var arg = args[0];
            var n = arg.ToNumber();
            // A NaN scalar is neither above nor below zero, so it gives 0.
            if (n > 0)
                return CraftValue.FromNumber(1);
            else if (n < 0)
                return CraftValue.FromNumber(-1);
            else
                return CraftValue.FromNumber(0);
        }

        /// <summary>
        /// Builds a new vector by applying the operation to x, y and z; the source vector is not
        /// modified.
        /// </summary>
        private static CraftValue ApplyVectorComponents(CraftValue vector, CraftValue? step, Func<double, double, double> operation)
        {
            var result = TypeRegistry.Instantiate("/vector")!;
            foreach (var component in new[] { "x", "y", "z" })
            {
                double value = vector.GetVar(component)?.ToNumber() ?? 0;
                // The step defaults to 1; a vector step is used per component, with a missing
                // component counting as 1, and any other step is one number for all three.
                double componentStep = step == null ? 1 :
                    TypeRegistry.IsSubtypeOf(step.Type, "/vector") ? step.GetVar(component)?.ToNumber() ?? 1 : step.ToNumber();
                result.SetVar(component, CraftValue.FromNumber(operation(value, componentStep)));
            }
            // The length is copied from the source, or 3 when it has none.
            result.SetVar("len", vector.GetVar("len") ?? CraftValue.FromNumber(3));
            return result;
        }
    }
}
