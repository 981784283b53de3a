/*
 * Implements script built-ins for colors, hashing, list ordering, file copying, text folding,
 * JSON, CSV and regular expressions; each takes the call's positional CraftValue arguments and
 * returns a CraftValue. ParseColor turns color text or a /color datum into RGBA channels, and
 * ExecuteGradient blends two of them before handing the result to ExecuteRgb. CraftValueToJson and
 * JsonToCraftValue/JsonElementToCraftValue form a round trip that carries non-finite numbers as
 * {"__number__": "..."} objects. ExecuteSortTim and ExecuteListClearNulls change the list they are
 * given rather than a copy. Many procedures return a neutral value (null, false, 0, an empty
 * string or list, or the input) on missing arguments or caught exceptions instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace codelanguage
{
    public static partial class BuiltinProcs
    {
        // Parse a color string (#RRGGBB, #RGB, CSS name) or /color object into RGB
        private static (int R, int G, int B, int A) ParseColor(CraftValue val)
        {
            // The text form is taken before the type check; for a /color datum it goes unused
            // because that branch returns first.
            var s = val.ToString();
            
            // Support /color objects with full channels (including alpha)
            if (val.Type == "/color")
            {
                // Each channel the datum lacks defaults to 255, so a /color with only r set to 10
                // yields (10, 255, 255, 255); values are truncated by the int cast and not clamped
                // to 0-255.
                int r = (int)(val.GetVar("r")?.ToNumber() ?? 255);
                int g = (int)(val.GetVar("g")?.ToNumber() ?? 255);
                int b = (int)(val.GetVar("b")?.ToNumber() ?? 255);
                int a = (int)(val.GetVar("a")?.ToNumber() ?? 255);
                return (r, g, b, a);
            }
            
            // Expand shorthand #RGB → #RRGGBB and #RGBA → #RRGGBBAA
            if (s.StartsWith("#") && (s.Length == 4 || s.Length == 5))
            {
                // Each character after '#' is doubled, so "#F0A" becomes "#FF00AA" and "#F0A8"
                // becomes "#FF00AA88"; this runs before the name lookup and applies to any 4- or
                // 5-character text starting with '#', hex or not.
                s = "#" + string.Concat(s.Skip(1).SelectMany(c => new[] { c, c }));
            }

            // Named color lookup (CSS named colors subset)
            if (!s.StartsWith("#",StringComparison.Ordinal))
            {
                // Matching is case-insensitive; an unknown name leaves s without a leading '#', so
                // it skips the hex parse and ends as white.
                var lower = s.ToLowerInvariant();
                switch(lower)
                {
                    case "black": s = "#000000"; break;
                    case "silver": s = "#C0C0C0"; break;
                    case "gray": case "grey": s = "#808080"; break;
                    case "white": s = "#FFFFFF"; break;
                    case "maroon": s = "#800000"; break;
                    case "red": s = "#FF0000"; break;
                    case "purple": s = "#800080"; break;
                    case "fuchsia": case "magenta": s = "#FF00FF"; break;
                    case "green": s = "#00C000"; break;
                    case "lime": s = "#00FF00"; break; 
                    case "olive": s = "#808000"; break;
                    case "yellow": s = "#FFFF00"; break;
                    case "navy": s = "#000080"; break;
                    case "blue": s = "#0000FF"; break;
                    case "teal": s = "#008080"; break;
                    case "aqua": case "cyan": s = "#00FFFF"; break;
                    case "gold": s = "#808000"; break;
                    default: break;
                }
            }

            // Parse the hex digits following the # prefix
            try {
                // Only the 7- and 9-character forms are parsed; Convert.ToInt32 with base 16
                // throws on a non-hex pair, and the empty catch sends that to the white fallback.
                if (s.StartsWith("#")) 
                {
                    if (s.Length == 7 || s.Length == 9)
                    {
                        if (s.Length == 9) // #RRGGBBAA
                        {
                            int r = Convert.ToInt32(s.Substring(1, 2), 16);
                            int g = Convert.ToInt32(s.Substring(3, 2), 16);
                            int b = Convert.ToInt32(s.Substring(5, 2), 16);
                            int a = Convert.ToInt32(s.Substring(7, 2), 16);
                            return (r, g, b, a);
                        }
                        else // #RRGGBB
                        {
                            int r = Convert.ToInt32(s.Substring(1, 2), 16);
                            int g = Convert.ToInt32(s.Substring(3, 2), 16);
                            int b = Convert.ToInt32(s.Substring(5, 2), 16);
                            return (r, g, b, 255);
                        }
                    }
                }
            } catch {}
            // Reached by any other length, unknown name or bad digit, e.g. "#12345" (six
            // characters) or "chartreuse", both giving opaque white.
            return (255, 255, 255, 255); // Default to white on parse failure
        }

        // gradient(stop1, stop2, ..., index) or gradient(list(stops), index): a stop is a color, optionally preceded by its
        // position; unplaced stops spread evenly (first 0, last 1). "loop" wraps the index; the color between stops is mixed.
        private static CraftValue ExecuteGradient(List<CraftValue> args, IReadOnlyDictionary<string, CraftValue>? named)
        {
            // Works on a copy so that removing the index and "loop" entries leaves the caller's
            // argument list intact.
            var items = args.ToList();
            CraftValue? indexValue = null;
            // A named "index" argument wins; when there is none, or named is null, the last
            // positional argument is taken as the index and removed from the stops.
            if (named?.TryGetValue("index", out indexValue) != true && items.Count > 0) { indexValue = items[^1]; items.RemoveAt(items.Count - 1); }
            // A single remaining list is unpacked, so gradient(list(stops), index) is handled
            // exactly like stops passed one by one.
            if (items.Count == 1 && items[0].Type == "list") items = items[0].ListItems.ToList();
            // Every "loop" text anywhere among the stops is removed, and finding at least one
            // turns on wrapping.
            bool loop = items.RemoveAll(item => item.Type == "text" && item.ToString() == "loop") > 0;
            var positions = new List<double?>();
            var colors = new List<(int R, int G, int B, int A)>();
            double? placed = null;
            // A number only sets the position for the next color: of two numbers in a row only the
            // second counts, and a trailing number with no color after it is dropped. Any
            // non-number item, text included, goes through ParseColor as a color.
            foreach (var item in items)
            {
                if (item.Type == "num") { placed = item.ToNumber(); continue; }
                positions.Add(placed);
                colors.Add(ParseColor(item));
                placed = null;
            }
            // No colors at all, e.g. only numbers or only "loop", gives null.
            if (colors.Count == 0) return CraftValue.Null();
            // The last stop is filled before the first so that a lone stop, which is both, gets
            // position 0 rather than 1; with two or more stops, unplaced ends become 0 and 1.
            positions[^1] ??= colors.Count == 1 ? 0 : 1;
            positions[0] ??= 0;
            // Each unplaced stop splits the gap to the next placed one evenly; a placed one always
            // exists because the last position was set above. For [0, null, null, 1]: i=1 finds
            // next=3 and gets 0 + 1/3 = 0.333; i=2 gets 0.333 + 0.667/2 = 0.667.
            for (int i = 1; i < positions.Count; i++)
            {
                if (positions[i] != null) continue;
                int next = positions.FindIndex(i, p => p != null);
                positions[i] = positions[i - 1] + (positions[next] - positions[i - 1]) / (next - i + 1);
            }
            // A missing or null index counts as 0; span is the distance from the first stop's
            // position to the last.
            double index = indexValue?.ToNumber() ?? 0, first = positions[0]!.Value, span = positions[^1]!.Value - first;
            // Wrapping keeps the index in [first, first+span); the extra "+ span) % span" corrects
            // C#'s negative remainder, so with first 0 and span 1 an index of -0.25 becomes (-0.25
            // + 1) % 1 = 0.75.
            if (loop && span > 0) index = first + ((index - first) % span + span) % span;
            // upper is the first stop at or past the index, or -1 when the index is beyond every
            // position. Upper 0 makes both ends the first color, and -1 makes both the last color
            // in effect, since t is then 1 and only the "to" color counts.
            int upper = positions.FindIndex(p => p >= index);
            (int R, int G, int B, int A) from = colors[upper <= 0 ? 0 : upper - 1], to = colors[upper < 0 ? ^1 : upper];
            // With upper at 0 there is no previous stop, so gap stays 0.
            double gap = upper <= 0 ? 0 : positions[upper]!.Value - positions[upper - 1]!.Value;
            // t is the fraction of the way from the previous stop to this one; stops red at 0 and
            // blue at 1 with index 0.25 give upper 1, gap 1, t 0.25. A zero gap (coincident stops
            // or upper 0) gives t = 1, taking the later color.
            double t = upper < 0 ? 1 : gap > 0 ? (index - positions[upper - 1]!.Value) / gap : 1;
            // Straight-line blend of one channel; the three color channels go on unrounded, and
            // only alpha is rounded before the call.
            double Mix(int a, int b) => a + (b - a) * t;
            return ExecuteRgb([CraftValue.FromNumber(Mix(from.R, to.R)), CraftValue.FromNumber(Mix(from.G, to.G)),
                CraftValue.FromNumber(Mix(from.B, to.B)), CraftValue.FromNumber(Math.Round(Mix(from.A, to.A)))]);
        }

        // Return a /icon value with icon file, state, dimensions, and overlay count
        private static CraftValue ExecuteGetFlatIcon(List<CraftValue> args)
        {
            // With no argument there is no source icon, so null is returned instead of an empty
            // /icon.
            if (args.Count < 1)
                return CraftValue.Null();
                
            var iconValue = args[0];
            var ret = TypeRegistry.Instantiate("/icon", null, null);
            
            // Copy icon file and state from source
            string iconFile = iconValue.GetVar("icon")?.ToString() ?? "";
            // A missing icon or icon_state is stored as empty text rather than left unset.
            string iconState = iconValue.GetVar("icon_state")?.ToString() ?? "";
            
            ret.SetVar("icon", CraftValue.FromString(iconFile));
            ret.SetVar("icon_state", CraftValue.FromString(iconState));
            
            // Width and height come from the icon variable's own width/height when present,
            // otherwise 32.
            ret.SetVar("width", iconValue.GetVar("icon")?.GetVar("width") ?? CraftValue.FromNumber(32));
            ret.SetVar("height", iconValue.GetVar("icon")?.GetVar("height") ?? CraftValue.FromNumber(32));
            
            // Count overlays as the "flat" representation
            var overlay = iconValue.GetVar("overlay");
            // overlay_count is set only for a non-empty overlay list; otherwise the new /icon
            // simply lacks that variable.
            if (overlay != null && overlay.Type == "list" && overlay.ListItems.Count > 0)
            {
                ret.SetVar("overlay_count", CraftValue.FromNumber(overlay.ListItems.Count));
            }
            
            return ret;
        }

        // Compute the angle in degrees from the first two argument positions
        private static CraftValue ExecuteGetAngle(List<CraftValue> args)
        {
            // Fewer than two positions gives 0 instead of an error.
            if (args.Count < 2)
                return CraftValue.FromNumber(0);
                
            // Each position is read through its x and y variables, with 0 for a missing one or a
            // value without them.
            double x1 = args[0].GetVar("x")?.ToNumber() ?? 0;
            double y1 = args[0].GetVar("y")?.ToNumber() ?? 0;
            double x2 = args[1].GetVar("x")?.ToNumber() ?? 0;
            double y2 = args[1].GetVar("y")?.ToNumber() ?? 0;
            
            double dx = x2 - x1;
            double dy = y2 - y1;
            
            // Two identical points have no direction, so 0 is returned directly.
            if (dx == 0 && dy == 0)
                return CraftValue.FromNumber(0);
            
            // Calculate angle in degrees, 0 = East, 90 = North, 180 = West, 270 = South
            double angle = Math.Atan2(dy, dx) * (180.0 / Math.PI);
            // Atan2 yields angles in (-180, 180]; adding 360 to negatives maps them into [0, 360),
            // e.g. dx 0, dy -1 gives -90 and then 270.
            if (angle < 0)
                angle += 360;
                
            return CraftValue.FromNumber(angle);
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the first argument's text form and returns the digest as 32
        /// lowercase hex characters; with no argument it returns empty text, not the hash of an
        /// empty string.
        /// </summary>
        private static CraftValue ExecuteMd5(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            string input = args[0].ToString();
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
                byte[] hash = md5.ComputeHash(inputBytes);
                return CraftValue.FromString(Convert.ToHexString(hash).ToLower());
            }
        }

        /// <summary>
        /// Same steps with SHA-1, giving 40 lowercase hex characters.
        /// </summary>
        private static CraftValue ExecuteSha1(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            string input = args[0].ToString();
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            {
                byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
                byte[] hash = sha1.ComputeHash(inputBytes);
                return CraftValue.FromString(Convert.ToHexString(hash).ToLower());
            }
        }

        /// <summary>
        /// Same steps with SHA-256, giving 64 lowercase hex characters.
        /// </summary>
        private static CraftValue ExecuteSha256(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            string input = args[0].ToString();
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
                byte[] hash = sha256.ComputeHash(inputBytes);
                return CraftValue.FromString(Convert.ToHexString(hash).ToLower());
            }
        }

        /// <summary>
        /// Same steps with SHA-384, giving 96 lowercase hex characters.
        /// </summary>
        private static CraftValue ExecuteSha384(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            string input = args[0].ToString();
            using (var sha384 = System.Security.Cryptography.SHA384.Create())
            {
                byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
                byte[] hash = sha384.ComputeHash(inputBytes);
                return CraftValue.FromString(Convert.ToHexString(hash).ToLower());
            }
        }

        /// <summary>
        /// Same steps with SHA-512, giving 128 lowercase hex characters.
        /// </summary>
        private static CraftValue ExecuteSha512(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            string input = args[0].ToString();
            using (var sha512 = System.Security.Cryptography.SHA512.Create())
            {
                byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
                byte[] hash = sha512.ComputeHash(inputBytes);
                return CraftValue.FromString(Convert.ToHexString(hash).ToLower());
            }
        }

        // Alphabetical sort (sorttim); second arg > 0 = ascending, else descending
        private static CraftValue ExecuteSortTim(List<CraftValue> args)
        {
            // A missing or non-list first argument gives a new empty list, not the argument.
            if (args.Count < 1) return CraftValue.FromList(null);
            
            var listVal = args[0];
            if (listVal.Type != "list") return CraftValue.FromList(null);

            // Ascending unless a second argument is given and is 0 or negative.
            bool ascending = args.Count >= 2 ? args[1].ToNumber() > 0 : true;

            var list = new List<CraftValue>(listVal.ListItems);
            
            if (ascending)
            {
                // Items are compared by their text with ordinal comparison, so "B" sorts before
                // "a" and "10" before "9"; List.Sort is not stable, so items with equal text may
                // change their relative order.
                list.Sort((a, b) => string.Compare(a.ToString(), b.ToString(), StringComparison.Ordinal));
            }
            else
            {
                list.Sort((a, b) => string.Compare(b.ToString(), a.ToString(), StringComparison.Ordinal));
            }

            // The sorted items are written back into the argument's own list, and that same value
            // is returned, so the caller sees the change.
            listVal.ListItems.Clear();
            listVal.ListItems.AddRange(list);

            return listVal;
        }

        // Remove all null entries from a list in-place and return it
        private static CraftValue ExecuteListClearNulls(List<CraftValue> args)
        {
            if (args.Count < 1) return CraftValue.Null();
            var listVal = args[0];
            // A non-list argument is handed back unchanged; only a missing argument gives null.
            if (listVal.Type != "list") return listVal;

            // Only items whose type is "null" are removed, in place, on the caller's list.
            listVal.ListItems.RemoveAll(item => item.Type == "null");
            
            return listVal;
        }

        // Copy a single file; returns true on success
        private static CraftValue ExecuteCopyFile(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromBool(false);
            try
            {
                string sourceFile = args[0].ToString();
                string destFile = args[1].ToString();
                // The destination is overwritten if it exists; a missing source, a bad path or a
                // permission failure is caught and reported as false.
                File.Copy(sourceFile, destFile, true);
                return CraftValue.FromBool(true);
            }
            catch
            {
                return CraftValue.FromBool(false);
            }
        }

        // Copy a directory tree recursively; returns true on success
        private static CraftValue ExecuteCopyDir(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromBool(false);
            
            string sourceDir = args[0].ToString();
            string destDir = args[1].ToString();
            
            try
            {
                // A missing source gives false before anything is created at the destination.
                if (!Directory.Exists(sourceDir))
                {
                    return CraftValue.FromBool(false);
                }

                // A failure partway through returns false but leaves the files already copied in
                // place.
                CopyDirectoryRecursive(sourceDir, destDir);
                return CraftValue.FromBool(true);
            }
            catch
            {
                return CraftValue.FromBool(false);
            }
        }

        /// <summary>
        /// Creates the destination (no error if it exists), copies this level's files over any of
        /// the same name, then recurses into each subdirectory under the same name; exceptions
        /// reach the caller, which is ExecuteCopyDir's catch.
        /// </summary>
        private static void CopyDirectoryRecursive(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(destDir);

            foreach (var file in Directory.GetFiles(sourceDir))
            {
                string fileName = Path.GetFileName(file);
                string destFile = Path.Combine(destDir, fileName);
                File.Copy(file, destFile, true);
            }

            foreach (var subDir in Directory.GetDirectories(sourceDir))
            {
                string dirName = Path.GetFileName(subDir);
                string destSubDir = Path.Combine(destDir, dirName);
                CopyDirectoryRecursive(subDir, destSubDir);
            }
        }

        // Split text into chunks of at most maxLen characters (foldtext)
        private static CraftValue ExecuteFoldText(List<CraftValue> args)
        {
            if (args.Count < 1) return CraftValue.FromList(null);
            string text = args[0].ToString();
            // The length is truncated by the int cast, and a missing, zero or negative length
            // becomes 80; a 170-character text with length 80 splits into 80, 80 and 10
            // characters.
            int maxLen = args.Count >= 2 ? (int)args[1].ToNumber() : 80;
            if (maxLen <= 0) maxLen = 80;

            var result = CraftValue.FromList(null);
            int offset = 0;
            // Splits purely by character count, not at spaces; empty text gives an empty list.
            while (offset < text.Length)
            {
                int len = Math.Min(text.Length - offset, maxLen);
                result.ListItems.Add(CraftValue.FromString(text.Substring(offset, len)));
                offset += len;
            }
            return result;
        }

        // Concatenate all list elements into a plain string (unfoldtext)
        private static CraftValue ExecuteUnfoldText(List<CraftValue> args)
        {
            if (args.Count < 1) return CraftValue.FromString("");
            
            var listVal = args[0];
            // A non-list argument is returned as its text form.
            if (listVal.Type != "list") return CraftValue.FromString(listVal.ToString());

            var sb = new System.Text.StringBuilder();
            foreach (var item in listVal.ListItems)
            {
                // Items are joined with no separator, so unfolding the output of foldtext gives
                // back the original text.
                sb.Append(item.ToString());
            }
            
            return CraftValue.FromString(sb.ToString());
        }

        // Serialize a CraftValue to a JSON string; optional nonzero second arg = pretty-print
        private static CraftValue ExecuteJsonEncode(List<CraftValue> args)
        {
            // With nothing to encode, the JSON literal null is returned as text.
            if (args.Count == 0) return CraftValue.FromString("null");
            
            var source = args[0];
            var json = CraftValueToJson(source);
            
            // Pretty-printing parses the compact JSON and writes it back indented, using default
            // serializer options rather than JsonTextOptions, so its escaping can differ from the
            // compact form; if that parse fails the compact text is returned.
            if (args.Count > 1 && args[1].ToNumber() != 0)
            {
                try {
                    using var doc = System.Text.Json.JsonDocument.Parse(json);
                    return CraftValue.FromString(System.Text.Json.JsonSerializer.Serialize(doc.RootElement, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                } catch {}
            }
            
            return CraftValue.FromString(json);
        }

        // Parse a JSON string into a CraftValue
        private static CraftValue ExecuteJsonDecode(List<CraftValue> args)
        {
            // Missing input gives null, and so does malformed JSON through JsonToCraftValue, the
            // same as a valid JSON null.
            if (args.Count == 0) return CraftValue.Null();
            var jsonString = args[0].ToString();
            return JsonToCraftValue(jsonString);
        }

        // Alias for json_decode
        private static CraftValue ExecuteJsonParse(List<CraftValue> args)
        {
            // Same arguments and result as json_decode.
            return ExecuteJsonDecode(args);
        }

        // Text is written as DM writes it: only quotes, backslashes and control characters escaped.
        private static readonly System.Text.Json.JsonSerializerOptions JsonTextOptions = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        // Internal: CraftValue -> JSON string
        private static string CraftValueToJson(CraftValue val)
        {
            // Recurses through lists, building the JSON text bottom-up.
            switch (val.Type)
            {
                case "null":
                    return "null";
                case "bool":
                    // Booleans become true/false, but decoding turns those into the numbers 1 and
                    // 0, so they come back as numbers.
                    return val.ToBool() ? "true" : "false";
                case "num":
                    // JSON has no NaN or infinity, so these are wrapped in a "__number__" object
                    // that JsonElementToCraftValue recognizes and turns back into the number.
                    if (double.IsNaN(val.ToNumber())) return "{\"__number__\":\"NaN\"}";
                    if (double.IsPositiveInfinity(val.ToNumber())) return "{\"__number__\":\"Infinity\"}";
                    if (double.IsNegativeInfinity(val.ToNumber())) return "{\"__number__\":\"-Infinity\"}";
                    // Invariant culture keeps '.' as the decimal separator whatever the current
                    // culture.
                    return val.ToNumber().ToString(System.Globalization.CultureInfo.InvariantCulture);
                case "text":
                    return System.Text.Json.JsonSerializer.Serialize(val.ToString(), JsonTextOptions);
                case "list":
                    // Any associative entry turns the whole list into a JSON object built only
                    // from the associative map, so the plain items are then left out. Each value
                    // is serialized to text and parsed back into a node to nest it in the object.
                    if (val.ListAssociative.Count > 0)
                    {
                        var obj = new System.Text.Json.Nodes.JsonObject();
                        foreach (var kvp in val.ListAssociative)
                        {
                            obj[kvp.Key] = System.Text.Json.Nodes.JsonNode.Parse(CraftValueToJson(kvp.Value));
                        }
                        return obj.ToJsonString(JsonTextOptions);
                    }
                    var arrayItems = new List<string>();
                    foreach (var item in val.ListItems)
                    {
                        arrayItems.Add(CraftValueToJson(item));
                    }
                    // Without associative entries the items are written in order as a JSON array.
                    return "[" + string.Join(",", arrayItems) + "]";
                default:
                    // Typepaths and every other type are written as a JSON string of their text
                    // form; both branches produce the same result.
                    if (val.Type.StartsWith("/"))
                    {
                        // Represent typepath as string
                        return System.Text.Json.JsonSerializer.Serialize(val.ToString(), JsonTextOptions);
                    }
                    return System.Text.Json.JsonSerializer.Serialize(val.ToString(), JsonTextOptions);
            }
        }

        // Internal: JSON string -> CraftValue
        private static CraftValue JsonToCraftValue(string json)
        {
            try
            {
                // Comments are skipped and trailing commas accepted; any other malformed input
                // throws and is caught below.
                var options = new System.Text.Json.JsonDocumentOptions
                {
                    CommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                };
                using var doc = System.Text.Json.JsonDocument.Parse(json, options);
                return JsonElementToCraftValue(doc.RootElement);
            }
            catch
            {
                return CraftValue.Null();
            }
        }

        /// <summary>
        /// Maps one parsed element to a CraftValue, recursing into arrays and objects.
        /// </summary>
        private static CraftValue JsonElementToCraftValue(System.Text.Json.JsonElement element)
        {
            switch (element.ValueKind)
            {
                case System.Text.Json.JsonValueKind.Null:
                    return CraftValue.Null();
                case System.Text.Json.JsonValueKind.True:
                    // JSON true and false become the numbers 1 and 0.
                    return CraftValue.FromNumber(1);
                case System.Text.Json.JsonValueKind.False:
                    return CraftValue.FromNumber(0);
                case System.Text.Json.JsonValueKind.Number:
                    return CraftValue.FromNumber(element.GetDouble());
                case System.Text.Json.JsonValueKind.String:
                    return CraftValue.FromString(element.GetString() ?? "");
                case System.Text.Json.JsonValueKind.Array:
                    var list = CraftValue.FromList();
                    foreach (var item in element.EnumerateArray())
                    {
                        list.ListItems.Add(JsonElementToCraftValue(item));
                    }
                    return list;
                case System.Text.Json.JsonValueKind.Object:
                    // An object with a string "__number__" property is read back as NaN or an
                    // infinity and its other properties are ignored; an unknown string there gives
                    // null. If "__number__" is not a string, the object is converted as an
                    // ordinary one.
                    if (element.TryGetProperty("__number__", out var numProp) && numProp.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        var str = numProp.GetString();
                        return str switch
                        {
                            "NaN" => CraftValue.FromNumber(double.NaN),
                            "Infinity" => CraftValue.FromNumber(double.PositiveInfinity),
                            "-Infinity" => CraftValue.FromNumber(double.NegativeInfinity),
                            _ => CraftValue.Null()
                        };
                    }
                    // An object becomes a list whose items are its keys in order and whose
                    // associative map holds their values; a repeated key keeps the later value but
                    // appears twice among the items.
                    var assocList = CraftValue.FromList();
                    foreach (var prop in element.EnumerateObject())
                    {
                        var val = JsonElementToCraftValue(prop.Value);
                        assocList.ListAssociative[prop.Name] = val;
                        assocList.ListItems.Add(CraftValue.FromString(prop.Name));
                    }
                    return assocList;
                default:
                    return CraftValue.Null();
            }
        }

        // Internal: Parse CSV string into nested list (optional delimiter char)
        private static CraftValue ExecuteCsv2List(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromList();
            string csv = args[0].ToString();
            // The delimiter is the first character of the second argument's text.
            char delimiter = args.Count > 1 ? args[1].ToString()[0] : ',';

            var result = CraftValue.FromList();
            var row = CraftValue.FromList();
            // A quote toggles quoted mode wherever it appears, not only at the start of a field,
            // so a"b"c reads as abc; inside quotes the delimiter and newlines are kept as text.
            bool inQuotes = false;
            var field = new System.Text.StringBuilder();

            // Closes the current field as text and clears the buffer for the next one.
            void FinishField()
            {
                row.ListItems.Add(CraftValue.FromString(field.ToString()));
                field.Clear();
            }

            // The local functions share row and field with the loop, so replacing row here starts
            // the next record for both.
            void FinishRow()
            {
                FinishField();
                result.ListItems.Add(row);
                row = CraftValue.FromList();
            }

            for (int i = 0; i < csv.Length; i++)
            {
                char c = csv[i];

                if (c == '"')
                {
                    // A doubled quote inside a quoted field stands for one literal quote, and the
                    // second quote is skipped.
                    if (inQuotes && i + 1 < csv.Length && csv[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (c == delimiter && !inQuotes)
                {
                    FinishField();
                }
                else if (c == '\n' && !inQuotes)
                {
                    // A carriage return directly before an unquoted newline is dropped, so CRLF
                    // input gives the same rows as LF input.
                    if (field.Length > 0 && field[field.Length - 1] == '\r')
                    {
                        field.Length--;
                    }
                    FinishRow();
                }
                else
                {
                    field.Append(c);
                }
            }

            // The last record is flushed unless the input ended with an unquoted newline and
            // nothing is pending, so "a,b\n" and "a,b" both give [[a,b]], while empty input gives
            // one row holding one empty field.
            if (field.Length > 0 || row.ListItems.Count > 0 || csv.Length == 0 || (csv.Length > 0 && csv[csv.Length - 1] != '\n'))
            {
                FinishRow();
            }

            return result;
        }

        // Internal: Convert nested list to CSV string (optional delimiter char)
        private static CraftValue ExecuteList2Csv(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            var source = args[0];
            // A non-list source gives empty text.
            if (source.Type != "list") return CraftValue.FromString("");

            char delimiter = args.Count > 1 ? args[1].ToString()[0] : ',';
            var sb = new System.Text.StringBuilder();

            bool firstRow = true;
            foreach (var rowItem in source.ListItems)
            {
                // Rows are separated by '\n' with no trailing newline; the separator is written
                // before a non-list row is skipped, so such a row shows up as an empty line.
                if (!firstRow) sb.Append('\n');
                firstRow = false;

                if (rowItem.Type != "list") continue;

                bool firstField = true;
                foreach (var fieldItem in rowItem.ListItems)
                {
                    if (!firstField) sb.Append(delimiter);
                    firstField = false;

                    string fieldStr = fieldItem.ToString();
                    // Fields containing the delimiter, a quote, CR or LF are wrapped in quotes
                    // with inner quotes doubled, the form Csv2List reads back; he said "hi"
                    // becomes "he said ""hi""".
                    if (fieldStr.Contains(delimiter) || fieldStr.Contains('"') || fieldStr.Contains('\n') || fieldStr.Contains('\r'))
                    {
                        sb.Append('"').Append(fieldStr.Replace("\"", "\"\"")).Append('"');
                    }
                    else
                    {
                        sb.Append(fieldStr);
                    }
                }
            }

            return CraftValue.FromString(sb.ToString());
        }

        // Return true if the input string matches the given regex pattern
        private static CraftValue ExecuteRegexMatch(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromBool(false);

            string input = args[0].ToString();
            string pattern = args[1].ToString();
            // A truthy third argument turns on case-insensitive matching.
            bool caseInsensitive = args.Count > 2 && args[2].IsTruthy();

            try
            {
                var options = caseInsensitive ? System.Text.RegularExpressions.RegexOptions.IgnoreCase : System.Text.RegularExpressions.RegexOptions.None;
                // The match can occur anywhere in the input unless the pattern is anchored; an
                // invalid pattern throws and gives false.
                return CraftValue.FromBool(System.Text.RegularExpressions.Regex.IsMatch(input, pattern, options));
            }
            catch
            {
                return CraftValue.FromBool(false);
            }
        }

        // Replace all matches of pattern in input with replacement string
        private static CraftValue ExecuteRegexReplace(List<CraftValue> args)
        {
            // With fewer than three arguments the first argument itself is returned unchanged, not
            // as text.
            if (args.Count < 3) return args.Count > 0 ? args[0] : CraftValue.FromString("");

            string input = args[0].ToString();
            string pattern = args[1].ToString();
            string replacement = args[2].ToString();
            bool caseInsensitive = args.Count > 3 && args[3].IsTruthy();

            try
            {
                var options = caseInsensitive ? System.Text.RegularExpressions.RegexOptions.IgnoreCase : System.Text.RegularExpressions.RegexOptions.None;
                // The replacement uses .NET substitution syntax, so $0 and $1 insert the match and
                // its first group; an invalid pattern gives back the input text.
                return CraftValue.FromString(System.Text.RegularExpressions.Regex.Replace(input, pattern, replacement, options));
            }
            catch
            {
                return CraftValue.FromString(input);
            }
        }

        // Find all regex matches; returns nested list of [match, group1, group2, ...]
        private static CraftValue ExecuteRegexFind(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromList();

            string input = args[0].ToString();
            string pattern = args[1].ToString();
            bool caseInsensitive = args.Count > 2 && args[2].IsTruthy();

            var result = CraftValue.FromList();

            try
            {
                var options = caseInsensitive ? System.Text.RegularExpressions.RegexOptions.IgnoreCase : System.Text.RegularExpressions.RegexOptions.None;
                var matches = System.Text.RegularExpressions.Regex.Matches(input, pattern, options);

                // Each match becomes a list of the whole match followed by each group's value in
                // group order; a group that took no part in the match gives empty text.
                foreach (System.Text.RegularExpressions.Match match in matches)
                {
                    var matchList = CraftValue.FromList();
                    matchList.ListItems.Add(CraftValue.FromString(match.Value));

                    foreach (System.Text.RegularExpressions.Group group in match.Groups.Cast<System.Text.RegularExpressions.Group>().Skip(1))
                    {
                        matchList.ListItems.Add(CraftValue.FromString(group.Value));
                    }

                    result.ListItems.Add(matchList);
                }
            }
            catch { }

            return result;
        }

        // Split input string by regex pattern; returns list of tokens
        private static CraftValue ExecuteRegexSplit(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromList();

            string input = args[0].ToString();
            string pattern = args[1].ToString();
            bool caseInsensitive = args.Count > 2 && args[2].IsTruthy();

            var result = CraftValue.FromList();

            try
            {
                var options = caseInsensitive ? System.Text.RegularExpressions.RegexOptions.IgnoreCase : System.Text.RegularExpressions.RegexOptions.None;
                // Regex.Split also places captured group text among the pieces, so a pattern with
                // parentheses yields the separators too.
                var parts = System.Text.RegularExpressions.Regex.Split(input, pattern, options);
                foreach (var part in parts)
                {
                    result.ListItems.Add(CraftValue.FromString(part));
                }
            }
            catch
            {
                // An invalid pattern gives a one-item list holding the whole input.
                result.ListItems.Add(CraftValue.FromString(input));
            }

            return result;
        }

        // regex(pattern, flags) or regex(existing regex): a /regex datum holding the pattern and flags its methods read
        private static CraftValue ExecuteRegex(List<CraftValue> args)
        {
            var regex = TypeRegistry.Instantiate("/regex");
            // Copying applies when the first argument is already a /regex: its pattern is reused,
            // and its flags too unless a second argument supplies new ones; missing variables
            // become empty text. Otherwise the pattern and flags are the first and second
            // arguments' text, empty when absent.
            bool copy = args.Count > 0 && args[0].Type == "/regex";
            regex.SetVar("pattern", copy ? args[0].GetVar("pattern") ?? CraftValue.FromString("") : CraftValue.FromString(args.Count > 0 ? args[0].ToString() : ""));
            regex.SetVar("flags", copy && args.Count < 2 ? args[0].GetVar("flags") ?? CraftValue.FromString("") : CraftValue.FromString(args.Count > 1 ? args[1].ToString() : ""));
            return regex;
        }

        // REGEX_QUOTE(text): text with the regex special characters escaped so a pattern matches it literally
        private static CraftValue ExecuteRegexQuote(List<CraftValue> args) =>
            CraftValue.FromString(args.Count == 0 ? "" : System.Text.RegularExpressions.Regex.Replace(args[0].ToString(), @"[\\^$.|?*+()\[\]{}/-]", @"\$0"));
    }
}
