/*
 * Implements built-in procedures as static handlers. Each takes a list of CraftValue arguments and
 * returns one CraftValue. They cover path tests, angle and trigonometry helpers, dice and seeded
 * randomness, a repeatable hash, color parsing and conversion, icon and client variable lookups,
 * and grid and pixel geometry for stepping, turning and walking. Nearly every handler first checks
 * its argument count and returns a neutral value (zero, null, false, an empty list or infinity)
 * instead of throwing. Positions are read from the x, y, z, step_x and step_y variables, with a
 * missing variable counting as 0. State comes from elsewhere in the partial class: _random is
 * replaced by randseed and drawn on by turn, and walk hands off to WalkCommandAction or
 * VectorWalkCommandAction when they are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace codelanguage
{
    /// <summary>
    /// Built-in DM procedures that are implemented in C#
    /// </summary>
    public static partial class BuiltinProcs
    {
        /// <summary>
        /// Text becomes a path only if it names a proc or verb path or a type TypeRegistry knows;
        /// otherwise the result is null. With no argument at all the result is empty text, not
        /// null.
        /// </summary>
        private static CraftValue ExecuteText2Path(List<CraftValue> args)
        {
            if (args.Count < 1) return CraftValue.FromString("");
            string input = args[0].ToString();
            // The slash is added before the registry lookup, so "obj/item" is looked up and
            // returned as "/obj/item".
            if (!input.StartsWith("/")) input = "/" + input;
            if (!input.Contains("/proc/") && !input.Contains("/verb/") && TypeRegistry.Get(input) == null) return CraftValue.Null(); // text naming no type is no path
            return CraftValue.FromString(input);
        }

        /// <summary>
        /// With one argument this only checks for a leading slash. With two, the target comes from
        /// the second value's Type when that is a path, so an instance is tested against its type;
        /// otherwise the target is its text. The path and each ancestor are then compared to the
        /// target case-insensitively.
        /// </summary>
        private static CraftValue ExecuteIsPath(List<CraftValue> args)
        {
            if (args.Count < 1) return CraftValue.FromBool(false);
            string p = args[0].ToString();
            if (!p.StartsWith("/", StringComparison.Ordinal)) return CraftValue.FromBool(false);
            if (args.Count < 2) return CraftValue.FromBool(true);
            string target = args[1].Type.StartsWith("/", StringComparison.Ordinal) ? args[1].Type : args[1].ToString();
            if (string.Equals(p, target, StringComparison.OrdinalIgnoreCase)) return CraftValue.FromBool(true);
            // Ancestors are found by following ParentPath through TypeRegistry. The walk stops at
            // the first unregistered path or empty parent, so an unregistered path only matches a
            // target equal to itself. E.g. if /obj/item/sword is registered under /obj/item, and
            // that under /obj, then testing against /obj matches on the second step.
            string cur = TypeRegistry.Get(p)?.ParentPath;
            while (!string.IsNullOrEmpty(cur)) {
                if (string.Equals(cur, target, StringComparison.OrdinalIgnoreCase)) return CraftValue.FromBool(true);
                cur = TypeRegistry.Get(cur)?.ParentPath;
            }
            return CraftValue.FromBool(false);
        }

        private static CraftValue ExecuteDegrees(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromNumber(0);
            // Multiplies by 180/π, so an argument of π gives 180.
            return CraftValue.FromNumber(args[0].ToNumber() * (180.0 / Math.PI));
        }

        private static CraftValue ExecuteRadians(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromNumber(0);
            // Multiplies by π/180, so 180 gives π.
            return CraftValue.FromNumber(args[0].ToNumber() * (Math.PI / 180.0));
        }

        private static CraftValue ExecuteCot(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromNumber(0);
            double d = args[0].ToNumber();
            // The argument is in degrees and is converted before Math.Tan. At 0 degrees tan is
            // exactly 0, so the division gives positive infinity rather than throwing.
            return CraftValue.FromNumber(1.0 / Math.Tan(DegreesToRadians(d)));
        }

        private static CraftValue ExecuteArcangle(List<CraftValue> args)
        {
            // Arguments are taken in Atan2 order, y first and then x.
            if (args.Count < 2) return CraftValue.FromNumber(0);
            double y = args[0].ToNumber();
            double x = args[1].ToNumber();
            double angle = RadiansToDegrees(Math.Atan2(y, x));
            // Atan2 gives angles in (-180, 180], and negative ones are shifted into [0, 360). E.g.
            // y = -1, x = 0 gives -90, which becomes 270.
            if (angle < 0) angle += 360;
            return CraftValue.FromNumber(angle);
        }

        private static CraftValue ExecuteIsInf(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromBool(false);
            // Only infinities count; NaN gives false.
            return CraftValue.FromBool(double.IsInfinity(args[0].ToNumber()));
        }

        private static CraftValue ExecuteRandseed(List<CraftValue> args)
        {
            // Replaces the shared _random with one seeded from the number truncated to int, so
            // later draws from _random repeat for the same seed. With no argument the generator is
            // left unchanged; either way the result is null.
            if (args.Count >= 1) {
                _random = new Random((int)(args[0].ToNumber()));
                return CraftValue.Null();
            }
            return CraftValue.Null();
        }

        /// <summary>
        /// Alternate casing that forwards to the same handler.
        /// </summary>
        private static CraftValue ExecuteRandSeed(List<CraftValue> args) => ExecuteRandseed(args);

        // roll(ndice, sides) or roll("3d6+2"): the sum of the dice thrown plus the modifier (from the rand() generator).
        private static CraftValue ExecuteRoll(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromNumber(0);
            // dice starts at 1, so a single numeric argument means one die with that many sides.
            int dice = 1, sides, bonus = 0;
            if (args[0].Type == "text") {
                // Spaces are stripped before matching, so " 2d6 + 1 " gives 2 dice, 6 sides and
                // bonus +1. The count may be left out, so "d20" is one die, and "D" works as well
                // as "d". Text that fails the pattern, such as "3x6", returns 0.
                var m = System.Text.RegularExpressions.Regex.Match(args[0].ToString().Replace(" ", ""), @"^(\d*)d(\d+)([+-]\d+)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (!m.Success) return CraftValue.FromNumber(0);
                dice = m.Groups[1].Length > 0 ? int.Parse(m.Groups[1].Value) : 1;
                sides = int.Parse(m.Groups[2].Value);
                bonus = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
            }
            else if (args.Count > 1) {
                dice = (int)args[0].ToNumber();
                sides = (int)args[1].ToNumber();
            }
            else sides = (int)args[0].ToNumber();
            int total = bonus;
            // The total starts from the bonus and adds one NextInclusive(1, sides) per die. The
            // bonus stands even when nothing is thrown: "0d6+3" returns 3, and sides of 0 or less
            // skip every throw.
            for (int i = 0; i < dice && sides > 0; i++) total += NextInclusive(1, sides);
            return CraftValue.FromNumber(total);
        }

        // noise_hash(x, y, ...): a repeatable pseudo-random number in [0, 1) for the given numbers (splitmix64 over their bits).
        private static CraftValue ExecuteNoiseHash(List<CraftValue> args)
        {
            // The fixed start and the per-argument mixing make the result depend only on the
            // numbers and their order. With no arguments the starting constant alone is turned
            // into the output.
            ulong hash = 0x9E3779B97F4A7C15;
            foreach (var arg in args) {
                // Mixing the raw IEEE bit pattern rather than the value means 0 and -0 feed in
                // different bits.
                hash ^= (ulong)BitConverter.DoubleToInt64Bits(arg.ToNumber());
                hash = (hash ^ (hash >> 30)) * 0xBF58476D1CE4E5B9;
                hash = (hash ^ (hash >> 27)) * 0x94D049BB133111EB;
                hash ^= hash >> 31;
            }
            // Keeps the top 53 bits and divides by 2^53. That count fits a double's mantissa
            // exactly, so the result stays strictly below 1.
            return CraftValue.FromNumber((hash >> 11) / (double)(1UL << 53));
        }

        private static CraftValue ExecuteRgbarray(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromList(null);
            // Each channel is clamped to 0–255 and then truncated, so 300.7 becomes 255, 12.9
            // becomes 12 and -5 becomes 0. Missing green or blue count as 0.
            int r = (int)Math.Clamp(args[0].ToNumber(), 0, 255);
            int g = args.Count > 1 ? (int)Math.Clamp(args[1].ToNumber(), 0, 255) : 0;
            int b = args.Count > 2 ? (int)Math.Clamp(args[2].ToNumber(), 0, 255) : 0;
            int alpha = args.Count > 3 ? (int)Math.Clamp(args[3].ToNumber(), 0, 255) : 255;
            var result = CraftValue.FromList(null);
            result.ListItems.Add(CraftValue.FromNumber(r));
            result.ListItems.Add(CraftValue.FromNumber(g));
            result.ListItems.Add(CraftValue.FromNumber(b));
            // Alpha is appended only when a fourth argument was passed, so the list has three
            // items otherwise.
            if (args.Count > 3) result.ListItems.Add(CraftValue.FromNumber(alpha));
            return result;
        }

        /// <summary>
        /// Converts a color object into a number, or a color string into a list
        /// in the RGB, HSL or HSV color space:
        /// - RGB: list (r, g, b, [a])
        /// - HSL: list (h, s, l, [a])
        /// - HSV: list (h, s, v, [a])
        /// </summary>
        private static CraftValue ExecuteRgb2Num(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromList(null);

            // Only the exact type /color is packed, into r*65536 + g*256 + b with missing channels
            // as 0. E.g. r=255, g=128, b=0 gives 16744448.
            if (args[0].Type == "/color") {
                int cr = (int)Math.Clamp(args[0].GetVar("r")?.ToNumber() ?? 0, 0, 255);
                int cg = (int)Math.Clamp(args[0].GetVar("g")?.ToNumber() ?? 0, 0, 255);
                int cb = (int)Math.Clamp(args[0].GetVar("b")?.ToNumber() ?? 0, 0, 255);
                return CraftValue.FromNumber((cr << 16) | (cg << 8) | cb);
            }

            string hex = args[0].ToString().Trim();
            // Three-digit shorthand is doubled before the name lookup, so "#f80" becomes
            // "#ff8800".
            if (hex.Length == 4 && hex[0] == '#')
                hex = $"#{hex[1]}{hex[1]}{hex[2]}{hex[2]}{hex[3]}{hex[3]}";

            // Names match case-insensitively. Other text keeps its own case, which base-16 parsing
            // accepts.
            hex = hex.ToLowerInvariant() switch {
                "black" => "#000000",
                "white" => "#ffffff",
                "red" => "#ff0000",
                "green" => "#008000",
                "blue" => "#0000ff",
                "yellow" => "#ffff00",
                "cyan" or "aqua" => "#00ffff",
                "magenta" or "fuchsia" => "#ff00ff",
                "gray" or "grey" => "#808080",
                "orange" => "#ffa500",
                "purple" => "#800080",
                _ => hex
            };

            // Only #rrggbb or #rrggbbaa get past here. Anything else, including unknown names,
            // returns an empty list.
            if (hex.StartsWith("#") && (hex.Length == 7 || hex.Length == 9)) {
                int r = Convert.ToInt32(hex.Substring(1, 2), 16);
                int g = Convert.ToInt32(hex.Substring(3, 2), 16);
                int b = Convert.ToInt32(hex.Substring(5, 2), 16);

                var result = CraftValue.FromList(null);
                // The second argument picks the space. As a number, 1 is hsl, 2 is hsv, 3 is hcy
                // and anything else is rgb. As text it is trimmed and lower-cased, so "HSV" and
                // "colorspace_hsv" both select HSV. Any space the branch below does not name gets
                // the RGB list.
                string colorSpace = args.Count > 1 ?
                    (args[1].Type == "num" ?
                        (int)args[1].ToNumber() switch { 1 => "hsl", 2 => "hsv", 3 => "hcy", _ => "rgb" } :
                        args[1].ToString().Trim().ToLowerInvariant())
                    : "rgb";

                // Channels are scaled to 0..1, and the hue formula depends on the largest channel.
                // E.g. #ff8000 has max 1, min 0 and delta 1, so h = 60 * ((0.502 - 0) / 1 % 6) ≈
                // 30.1.
                if (colorSpace == "hsl" || colorSpace == "colorspace_hsl" || colorSpace == "hsv" || colorSpace == "colorspace_hsv") {
                    double rf = r / 255.0;
                    double gf = g / 255.0;
                    double bf = b / 255.0;
                    double max = Math.Max(rf, Math.Max(gf, bf));
                    double min = Math.Min(rf, Math.Min(gf, bf));
                    double delta = max - min;
                    double h = 0;
                    if (delta != 0) {
                        if (max == rf)
                            h = 60 * (((gf - bf) / delta) % 6);
                        else if (max == gf)
                            h = 60 * (((bf - rf) / delta) + 2);
                        else
                            h = 60 * (((rf - gf) / delta) + 4);
                        // C# % keeps the sign of its left operand. So when red is largest and blue
                        // exceeds green, as in #ff0080, h comes out negative and is wrapped into
                        // [0, 360).
                        if (h < 0)
                            h += 360;
                    }
                    double l = (max + min) / 2.0;
                    // Grays get saturation 0. HSV divides delta by max, HSL by 1 - |2l - 1|. For
                    // #ff8000 both give 1, l is 0.5 and v is 1. So HSL returns about (30.1, 100,
                    // 50) and HSV about (30.1, 100, 100).
                    double s = delta == 0 ? 0
                        : (colorSpace == "hsv" || colorSpace == "colorspace_hsv") ? delta / max
                        : delta / (1 - Math.Abs(2 * l - 1));
                    double v = max;
                    double hueDegrees = h;
                    result.ListItems.Add(CraftValue.FromNumber(hueDegrees));
                    result.ListItems.Add(CraftValue.FromNumber(s * 100));
                    result.ListItems.Add(CraftValue.FromNumber((colorSpace == "hsv" || colorSpace == "colorspace_hsv" ? v : l) * 100));
                    // The alpha pair is passed through on its 0–255 scale. Saturation, lightness
                    // and value are on 0–100.
                    if (hex.Length == 9)
                        result.ListItems.Add(CraftValue.FromNumber(Convert.ToInt32(hex.Substring(7, 2), 16)));
                    return result;
                }

                // The RGB result lists the parsed 0–255 channels in r, g, b order, then alpha if
                // present.
                result.ListItems.Add(CraftValue.FromNumber(r));
                result.ListItems.Add(CraftValue.FromNumber(g));
                result.ListItems.Add(CraftValue.FromNumber(b));
                if (hex.Length == 9)
                    result.ListItems.Add(CraftValue.FromNumber(Convert.ToInt32(hex.Substring(7, 2), 16)));
                return result;
            }

            return CraftValue.FromList(null);
        }

        private static CraftValue ExecuteIconWidth(List<CraftValue> args)
        {
            // No argument gives 0.
            if (args.Count < 1) return CraftValue.FromNumber(0);
            var icon = args[0];
            // A /icon subtype returns its width variable as stored, whatever its type. A missing
            // width, or any value that is not an icon, gives 32.
            if (TypeRegistry.IsSubtypeOf(icon.Type, "/icon")) {
                var v = icon.GetVar("width");
                return v ?? CraftValue.FromNumber(32);
            }
            return CraftValue.FromNumber(32); // default
        }

        private static CraftValue ExecuteIconHeight(List<CraftValue> args)
        {
            // Same lookup as the width handler, using the height variable and the same fallbacks.
            if (args.Count < 1) return CraftValue.FromNumber(0);
            var icon = args[0];
            if (TypeRegistry.IsSubtypeOf(icon.Type, "/icon")) {
                var v = icon.GetVar("height");
                return v ?? CraftValue.FromNumber(32);
            }
            return CraftValue.FromNumber(32);
        }

        private static CraftValue ExecuteIconStates(List<CraftValue> args)
        {
            if (args.Count < 1) return CraftValue.FromList(null);
            var icon = args[0];
            if (TypeRegistry.IsSubtypeOf(icon.Type, "/icon")) {
                var states = icon.GetVar("states");
                // An existing states list is returned as the same value, not a new list. Otherwise
                // the result is a one-item list holding a text icon_state, or an empty list.
                if (states is { Type: "list" }) return states;
                var list = CraftValue.FromList(null);
                var cur = icon.GetVar("icon_state");
                if (cur?.Type == "text")
                    list.ListItems.Add(CraftValue.FromString(cur.ToString()));
                return list;
            }
            return CraftValue.FromList(null);
        }

        private static CraftValue ExecuteSoundPanning(List<CraftValue> args)
        {
            if (args.Count < 1) return CraftValue.FromNumber(0);
            // Clamps to -100..100; e.g. 150 gives 100 and -250 gives -100.
            return CraftValue.FromNumber(Math.Clamp(args[0].ToNumber(), -100, 100));
        }

        private static CraftValue ExecuteViewer(List<CraftValue> args)
        {
            if (args.Count < 1) return CraftValue.FromNumber(0);
            var client = args[0];
            // A /client subtype returns its view variable unchanged. An absent view, or a value
            // that is not a client, gives 6.
            if (TypeRegistry.IsSubtypeOf(client.Type, "/client")) {
                var view = client.GetVar("view");
                return view ?? CraftValue.FromNumber(6); // default view 6
            }
            return CraftValue.FromNumber(6);
        }

        private static CraftValue ExecuteEye(List<CraftValue> args)
        {
            if (args.Count < 1) return CraftValue.Null();
            var client = args[0];
            // Acts as getter and, with a second argument, setter. The new eye is written before
            // the read, so the result reflects the value just stored. An absent eye gives empty
            // text.
            if (TypeRegistry.IsSubtypeOf(client.Type, "/client")) {
                if (args.Count >= 2)
                    client.SetVar("eye", args[1]);
                return client.GetVar("eye") ?? CraftValue.FromString("");
            }
            return CraftValue.Null();
        }

        private static CraftValue ExecuteGetStep(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.Null();
            var loc = args[0];
            int dir = (int)args[1].ToNumber();
            // The world value, null and directions IsValidDirection rejects all give null before
            // any coordinates are read.
            if (loc.Type == "world" || loc.Type == "null" || !IsValidDirection(dir))
                return CraftValue.Null();

            double x = loc.GetVar("x")?.ToNumber() ?? 0;
            double y = loc.GetVar("y")?.ToNumber() ?? 0;
            double z = loc.GetVar("z")?.ToNumber() ?? 0;

            double dx, dy;
            // Directions are bit flags: 1 is +y, 2 is -y, 4 is +x, 8 is -x, and diagonals are
            // sums, e.g. 5 is +x and +y.
            switch (dir) {
                case 1: (dx, dy) = (0, 1); break;
                case 2: (dx, dy) = (0, -1); break;
                case 4: (dx, dy) = (1, 0); break;
                case 8: (dx, dy) = (-1, 0); break;
                case 5: (dx, dy) = (1, 1); break;
                case 6: (dx, dy) = (1, -1); break;
                case 9: (dx, dy) = (-1, 1); break;
                case 10: (dx, dy) = (-1, -1); break;
                default: (dx, dy) = (0, 0); break;
            }

            // Coordinates are truncated after the offset: x = 3.7 moved by +1 gives tile 4. z
            // stays on its layer.
            int tileX = (int)(x + dx);
            int tileY = (int)(y + dy);
            int tileZ = (int)z;

            if (!WorldRegistry.IsWithinWorldBounds(tileX, tileY, tileZ))
                return CraftValue.Null();

            // A tile inside the bounds is returned as its turf, created by WorldRegistry if
            // needed, or null if none comes back.
            return WorldRegistry.GetOrCreateTurfAt(tileX, tileY, tileZ) ?? CraftValue.Null();
        }

        private static CraftValue ExecuteGetDir(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromNumber(0);
            double ax = args[0].GetVar("x")?.ToNumber() ?? 0;
            double ay = args[0].GetVar("y")?.ToNumber() ?? 0;
            double bx = args[1].GetVar("x")?.ToNumber() ?? 0;
            double by = args[1].GetVar("y")?.ToNumber() ?? 0;
            // Values on different z layers give 0, the same result as identical positions.
            if ((args[0].GetVar("z")?.ToNumber() ?? 0) != (args[1].GetVar("z")?.ToNumber() ?? 0))
                return CraftValue.FromNumber(0);
            double dx = bx - ax;
            double dy = by - ay;
            if (dx == 0 && dy == 0) return CraftValue.FromNumber(0);
            int dir;
            if (dx != 0 && dy != 0) {
                // Cardinal within 22.5° of an axis, diagonal otherwise.
                double ratio = Math.Abs(dx / dy);
                // E.g. dx = 3, dy = 1 gives ratio 3, above 2.414, so EAST (4). dx = 2, dy = 2
                // gives ratio 1, between the limits, so NORTHEAST (5).
                if (ratio > 2.414213562373095) { dir = dx > 0 ? 4 : 8; }          // EAST or WEST
                else if (ratio < 0.4142135623730951) { dir = dy > 0 ? 1 : 2; }    // NORTH or SOUTH
                else if (dx > 0 && dy > 0) dir = 5; // NORTHEAST
                else if (dx > 0) dir = 6; // SOUTHEAST
                else if (dy > 0) dir = 9; // NORTHWEST
                else dir = 10; // SOUTHWEST
            }
            else if (dx != 0) dir = dx > 0 ? 4 : 8;
            else dir = dy > 0 ? 1 : 2;
            return CraftValue.FromNumber(dir);
        }

        private static CraftValue ExecuteGetDist(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromNumber(0);
            double ax = args[0].GetVar("x")?.ToNumber() ?? 0;
            double ay = args[0].GetVar("y")?.ToNumber() ?? 0;
            double bx = args[1].GetVar("x")?.ToNumber() ?? 0;
            double by = args[1].GetVar("y")?.ToNumber() ?? 0;
            double az = args[0].GetVar("z")?.ToNumber() ?? 0;
            double bz = args[1].GetVar("z")?.ToNumber() ?? 0;
            // Passing the same value twice returns -1 before any map check.
            if (ReferenceEquals(args[0], args[1])) return CraftValue.FromNumber(-1);
            // If either position has no mapped turf, the distance is positive infinity.
            if (!HasMappedTurf(ax, ay, az) || !HasMappedTurf(bx, by, bz)) return CraftValue.FromNumber(double.PositiveInfinity);
            double dx = bx - ax;
            double dy = by - ay;
            double dz = bz - az;
            // The distance is the largest per-axis difference: from (1,1) to (4,3) on one layer it
            // is 3.
            return CraftValue.FromNumber(Math.Max(Math.Max(Math.Abs(dx), Math.Abs(dy)), Math.Abs(dz)));
        }

        /// <summary>
        /// Truncates each coordinate to int and counts a null from WorldRegistry.GetTurfAt as
        /// unmapped.
        /// </summary>
        private static bool HasMappedTurf(double x, double y, double z) =>
            WorldRegistry.GetTurfAt((int)x, (int)y, (int)z) != null;

        private static CraftValue ExecuteBoundsDist(List<CraftValue> args)
        {
            // Null, number and text arguments have no bounds, so they give positive infinity, as
            // do differing z values below.
            if (args.Count < 2 || args[0].Type is "null" or "num" or "text" || args[1].Type is "null" or "num" or "text")
                return CraftValue.FromNumber(double.PositiveInfinity);
            var a = args[0]; var b = args[1];
            double az = a.GetVar("z")?.ToNumber() ?? 0, bz = b.GetVar("z")?.ToNumber() ?? 0;
            if (az != bz) return CraftValue.FromNumber(double.PositiveInfinity);

            // Boxes come from PixelBounds using each atom's tile and step offsets.
            var ab = PixelBounds(a, a.GetVar("x")?.ToNumber() ?? 0, a.GetVar("y")?.ToNumber() ?? 0,
                a.GetVar("step_x")?.ToNumber() ?? 0, a.GetVar("step_y")?.ToNumber() ?? 0);
            var bb = PixelBounds(b, b.GetVar("x")?.ToNumber() ?? 0, b.GetVar("y")?.ToNumber() ?? 0,
                b.GetVar("step_x")?.ToNumber() ?? 0, b.GetVar("step_y")?.ToNumber() ?? 0);
            // Each gap is the larger of the two one-sided separations, floored at 0. E.g. x
            // extents 0–32 and 40–72 give gap_x = 8. Separated boxes return the straight-line
            // length of the x and y gaps.
            double gap_x = Math.Max(Math.Max(ab.Left - bb.Right, bb.Left - ab.Right), 0);
            double gap_y = Math.Max(Math.Max(ab.Top - bb.Bottom, bb.Top - ab.Bottom), 0);
            if (gap_x > 0 || gap_y > 0) return CraftValue.FromNumber(Math.Sqrt((gap_x * gap_x) + (gap_y * gap_y)));
            // Reached only when both gaps are 0, so both overlaps are at least 0. E.g. x extents
            // 0–32 and 20–52 overlap by 12, and identical y extents of 32 overlap by 32, giving
            // -12. Touching boxes give 0.
            double overlap_x = Math.Min(ab.Right, bb.Right) - Math.Max(ab.Left, bb.Left);
            double overlap_y = Math.Min(ab.Bottom, bb.Bottom) - Math.Max(ab.Top, bb.Top);
            return CraftValue.FromNumber(-Math.Min(overlap_x, overlap_y));
        }

        private static CraftValue ExecuteStep(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromNumber(0);
            var atom = args[0];
            // The world value and null cannot move, so they return 0.
            if (atom.Type == "world" || atom.Type == "null") return CraftValue.FromNumber(0);

            if (TypeRegistry.IsSubtypeOf(args[1].Type, "/vector")) {
                double dx = args[1].GetVar("x")?.ToNumber() ?? 0;
                double dy = args[1].GetVar("y")?.ToNumber() ?? 0;
                // Tile-locked atoms round each component to whole tiles, halves away from zero.
                // With 32-pixel tiles, 48 becomes 64 and 15 becomes 0. A vector that rounds to
                // nothing returns 0 without moving.
                if (IsTileLocked(atom)) {
                    dx = Math.Round(dx / MovementTileWidth, MidpointRounding.AwayFromZero) * MovementTileWidth;
                    dy = Math.Round(dy / MovementTileHeight, MidpointRounding.AwayFromZero) * MovementTileHeight;
                    if (dx == 0 && dy == 0) return CraftValue.FromNumber(0);
                }
                if (!TryMoveByPixels(atom, dx, dy, 0, out _)) return CraftValue.FromNumber(0);
                return CraftValue.FromNumber(1);
            }

            // Without a vector, the second argument is a direction and the optional third is a
            // speed, both passed to StepThroughMove. A successful move gives 1.
            int direction = (int)args[1].ToNumber();
            double speed = args.Count >= 3 ? args[2].ToNumber() : 0;
            if (!StepThroughMove(atom, direction, speed)) return CraftValue.FromNumber(0);
            return CraftValue.FromNumber(1);
        }

        private static CraftValue ExecuteTurn(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.Null();

            // turn has three forms, chosen by argument type: rotate a /vector, rotate a direction
            // number by an angle, or set an atom's dir.
            if (TypeRegistry.IsSubtypeOf(args[0].Type, "/vector")) {
                var target = args[0];
                double x = target.GetVar("x")?.ToNumber() ?? 0;
                double y = target.GetVar("y")?.ToNumber() ?? 0;
                double z = target.GetVar("z")?.ToNumber() ?? 0;

                // A numeric angle rotates about the z axis (0, 0, 1). A vector second argument
                // supplies the axis, and its negated length is the angle passed along.
                double ax = 0, ay = 0, az = 1, angle;
                if (TypeRegistry.IsSubtypeOf(args[1].Type, "/vector")) {
                    var axis = args[1];
                    ax = axis.GetVar("x")?.ToNumber() ?? 0;
                    ay = axis.GetVar("y")?.ToNumber() ?? 0;
                    az = axis.GetVar("z")?.ToNumber() ?? 0;
                    angle = -Math.Sqrt(ax * ax + ay * ay + az * az);
                }
                else {
                    angle = args[1].ToNumber();
                }

                var (nx, ny, nz) = RotateVectorComponents(x, y, z, ax, ay, az, angle);
                var result = ExecuteVector(new List<CraftValue> { CraftValue.FromNumber(nx), CraftValue.FromNumber(ny), CraftValue.FromNumber(nz) });
                // len is 3 when an axis vector was given. Otherwise it copies the source vector's
                // len, defaulting to 2.
                int len = TypeRegistry.IsSubtypeOf(args[1].Type, "/vector")
                    ? 3
                    : (int)(target.GetVar("len")?.ToNumber() ?? 2);
                result.SetVar("len", CraftValue.FromNumber(len));
                return result;
            }

            if (args[0].Type == "num") {
                int fromDir = (int)args[0].ToNumber();
                // The angle snaps to a multiple of 45 degrees, halves away from zero: 60 becomes
                // 45 and 67.5 becomes 90.
                double angle = Math.Round(args[1].ToNumber() / 45, MidpointRounding.AwayFromZero) * 45;
                double radians = angle * Math.PI / 180;

                // A starting direction IsValidDirection rejects gives 0 for angle 0. Any other
                // angle picks one of the eight directions at random from the shared _random.
                if (!IsValidDirection(fromDir)) {
                    if (angle == 0) return CraftValue.FromNumber(0);
                    int[] dirs = { 1, 2, 4, 8, 5, 6, 9, 10 };
                    return CraftValue.FromNumber(dirs[_random.Next(dirs.Length)]);
                }

                var (x, y) = DirectionOffset(fromDir);
                // Rotates the direction's offset counter-clockwise, then rounds to 6 places so
                // cos/sin residue like 6e-17 does not set a sign. If DirectionOffset gives north
                // as (0, 1), a 90-degree turn gives (-1, 0), which is 8.
                double rx = x * Math.Cos(radians) - y * Math.Sin(radians);
                double ry = x * Math.Sin(radians) + y * Math.Cos(radians);
                int rdx = Math.Sign(Math.Round(rx, 6));
                int rdy = Math.Sign(Math.Round(ry, 6));
                int result =
                    rdx == 0 && rdy == 1 ? 1 :
                    rdx == 0 && rdy == -1 ? 2 :
                    rdx == 1 && rdy == 0 ? 4 :
                    rdx == -1 && rdy == 0 ? 8 :
                    rdx == 1 && rdy == 1 ? 5 :
                    rdx == 1 && rdy == -1 ? 6 :
                    rdx == -1 && rdy == 1 ? 9 :
                    rdx == -1 && rdy == -1 ? 10 : 0;
                return CraftValue.FromNumber(result);
            }

            // Any other first value is taken as an atom. Its dir is set to the truncated number,
            // which is also returned.
            var atom = args[0];
            int dir = (int)args[1].ToNumber();
            if (atom.Type == "world" || atom.Type == "null") return CraftValue.Null();
            atom.SetVar("dir", CraftValue.FromNumber(dir));
            return CraftValue.FromNumber(dir);
        }

        private static CraftValue ExecuteWalk(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromNumber(0);
            var atom = args[0];
            // The world value and null return 0 before any hook is called.
            if (atom.Type == "world" || atom.Type == "null")
                return CraftValue.FromNumber(0);

            int speed = args.Count > 2 ? (int)args[2].ToNumber() : 0;
            // When a walk hook is set, the handler delegates to it and returns null. Only without
            // a hook does it move directly and return 1 or 0.
            if (TypeRegistry.IsSubtypeOf(args[1].Type, "/vector")) {
                var vector = args[1];
                var normalized = ExecuteVector(new List<CraftValue> {
                    CraftValue.FromNumber(vector.GetVar("x")?.ToNumber() ?? 0),
                    CraftValue.FromNumber(vector.GetVar("y")?.ToNumber() ?? 0)
                });
                double dx = normalized.GetVar("x")?.ToNumber() ?? 0;
                double dy = normalized.GetVar("y")?.ToNumber() ?? 0;
                // A zero or non-finite vector is treated as a stop. Each hook that is set is
                // called with direction 0 or a null vector, and the result is null.
                if (!double.IsFinite(dx) || !double.IsFinite(dy) || (dx == 0 && dy == 0)) {
                    WalkCommandAction?.Invoke(atom, 0, speed, 0);
                    VectorWalkCommandAction?.Invoke(atom, CraftValue.Null(), speed);
                    return CraftValue.Null();
                }

                // The hook is read into a local once, so the delegate that is null-checked is the
                // one invoked.
                var vectorWalk = VectorWalkCommandAction;
                if (vectorWalk != null) {
                    vectorWalk(atom, normalized, speed);
                    return CraftValue.Null();
                }
                // Without a vector hook, the vector's x and y are used directly as pixel offsets.
                if (!TryMoveByPixels(atom, dx, dy, 0, out _)) return CraftValue.FromNumber(0);
                return CraftValue.FromNumber(1);
            }
            int direction = (int)args[1].ToNumber();
            // The fourth argument is a separate speed that only the hook receives; the direct step
            // ignores both speeds.
            double invokeSpeed = args.Count > 3 ? args[3].ToNumber() : 0;
            var walkHandler = WalkCommandAction;
            if (walkHandler != null) {
                walkHandler(atom, direction, speed, invokeSpeed);
                return CraftValue.Null();
            }

            // Direction 0 reaches a hook as a stop. Without a hook it only returns 0.
            if (direction == 0) return CraftValue.FromNumber(0);

            if (!TryStep(atom, direction, out _, 0)) return CraftValue.FromNumber(0);
            return CraftValue.FromNumber(1);
        }

        /// <summary>
        /// Works out where one walk step lands. On success moveArguments holds the target turf, the
        /// direction, and the new step_x and step_y inside that turf. It returns false for the
        /// world value, null, a direction outside the eight, or a null turf. Tile-locked atoms move
        /// a whole tile and get offsets of 0.
        /// </summary>
        internal static bool TryGetWalkMoveArguments(CraftValue atom, int direction, double speed, out List<CraftValue> moveArguments)
        {
            moveArguments = new List<CraftValue>();
            if (atom.Type == "world" || atom.Type == "null") return false;
            if (direction is not (1 or 2 or 4 or 5 or 6 or 8 or 9 or 10)) return false;

            double x = atom.GetVar("x")?.ToNumber() ?? 0;
            double y = atom.GetVar("y")?.ToNumber() ?? 0;
            double z = atom.GetVar("z")?.ToNumber() ?? 0;
            var (dx, dy) = DirectionOffset(direction);
            double tileWidth = MovementTileWidth;
            double tileHeight = MovementTileHeight;
            // For free-moving atoms, speed wins when positive. Otherwise step_size is used, or one
            // tile width if that variable is absent.
            double effectiveSpeed = IsTileLocked(atom)
                ? 0
                : (speed > 0) ? speed 
                : atom.GetVar("step_size")?.ToNumber() ?? tileWidth;
            // A non-finite or negative effective speed falls back to one tile width.
            if (!double.IsFinite(effectiveSpeed) || effectiveSpeed < 0) effectiveSpeed = tileWidth;
            // Positions become absolute pixels, with tile 1 starting at pixel 0. With 32-pixel
            // tiles, x = 3 and step_x = 10 moving east by 8 gives 2*32 + 10 + 8 = 82.
            double pixelX = (x - 1) * tileWidth + (IsTileLocked(atom) ? 0 : atom.GetVar("step_x")?.ToNumber() ?? 0) + dx * (IsTileLocked(atom) ? tileWidth : effectiveSpeed);
            double pixelY = (y - 1) * tileHeight + (IsTileLocked(atom) ? 0 : atom.GetVar("step_y")?.ToNumber() ?? 0) + dy * (IsTileLocked(atom) ? tileHeight : effectiveSpeed);
            // Floor, not truncation, puts negative pixels in the tile to the left. 82 gives tile 3
            // with step 18, while -4 gives tile 0 with step 28.
            int tileX = (int)Math.Floor(pixelX / tileWidth) + 1;
            int tileY = (int)Math.Floor(pixelY / tileHeight) + 1;
            // The turf comes from GetOrCreateTurfAt. A null result returns false with
            // moveArguments left empty.
            var turf = WorldRegistry.GetOrCreateTurfAt(tileX, tileY, (int)z);
            if (turf == null) return false;
            double stepX = pixelX - (tileX - 1) * tileWidth;
            double stepY = pixelY - (tileY - 1) * tileHeight;
            moveArguments.Add(turf);
            moveArguments.Add(CraftValue.FromNumber(direction));
            moveArguments.Add(CraftValue.FromNumber(stepX));
            moveArguments.Add(CraftValue.FromNumber(stepY));
            return true;
        }
    }
}
