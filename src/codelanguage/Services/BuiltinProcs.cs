/*
 * Implements the text and number builtins of an interpreted language: number parsing and
 * formatting in bases 2 to 36, searching, replacing, splitting and joining text, HTML and URL
 * encoding, interpolation, and object reference text. Most text positions are 1-based byte offsets
 * into the UTF-8 encoding of the text. A negative position counts back from the end, and an end of
 * 0 means the end of the text. Substring windows are clamped so that 0 <= start <= end <= length.
 * Regex arguments are values of type "/regex" that carry "pattern" and "flags" vars. Proc
 * replacements are invoked through CurrentContext.ProcInvoker, so they need an active interpreter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace codelanguage
{
    public static partial class BuiltinProcs
    {
        /// <summary>
        /// Parses a number from text in one of three ways. A second argument in 2..36 forces
        /// parsing in that base. Otherwise a "0x" or "0b" prefix selects base 16 or 2. Otherwise
        /// the leading decimal number is read. Returns null when no digits can be read.
        /// </summary>
        private static CraftValue ExecuteText2num(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.Null();
            string text = args[0].ToString();
            if (args.Count > 1)
            {
                // The cast truncates a fractional radix, and a radix outside 2..36 is ignored, so
                // the prefix and decimal rules below still apply.
                int radix = (int)args[1].ToNumber();
                if (radix >= 2 && radix <= 36) return ParseRadixNumber(text, radix);
            }

            string trimmed = text.Trim();
            // The sign is stripped only to look for a prefix; the full text goes to
            // ParseRadixNumber, which handles the sign itself, so "-0x10" gives -16.
            string unsigned = trimmed.StartsWith("+", StringComparison.Ordinal) || trimmed.StartsWith("-", StringComparison.Ordinal) ? trimmed[1..] : trimmed;
            if (unsigned.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || unsigned.StartsWith("0b", StringComparison.OrdinalIgnoreCase))
            {
                int radix = unsigned.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? 16 : 2;
                return ParseRadixNumber(text, radix);
            }

            // Anchored only at the start, so trailing text is ignored: "3.5kg" gives 3.5, ".5"
            // gives 0.5 and "1e3x" gives 1000.
            Match m = Regex.Match(text, @"^[\s]*[+-]?(?:(?:\d+(?:\.\d*)?)|(?:\.\d+))(?:[eE][+-]?\d+)?");
            // Invariant culture keeps "." as the decimal separator whatever the machine's locale.
            if (m.Success && double.TryParse(m.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double n))
                return CraftValue.FromNumber(n);
            return CraftValue.Null();
        }

        /// <summary>
        /// Reads digits until the first character that is not a digit of the radix, so "1z" in base
        /// 16 gives 1 and "ff" gives 15*16+15 = 255. The value builds up in a double, so very long
        /// inputs lose precision instead of overflowing.
        /// </summary>
        private static CraftValue ParseRadixNumber(string text, int radix)
        {
            // Only leading whitespace is removed; trailing whitespace ends the digit loop anyway.
            string digits = text.TrimStart();
            bool negative = false;
            if (digits.StartsWith("+", StringComparison.Ordinal) || digits.StartsWith("-", StringComparison.Ordinal))
            {
                negative = digits[0] == '-';
                digits = digits[1..];
            }
            // A prefix is skipped only when it matches the radix; "0x1f" read in base 10 parses
            // "0" and stops at 'x'.
            if (radix == 16 && digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) digits = digits[2..];
            else if (radix == 2 && digits.StartsWith("0b", StringComparison.OrdinalIgnoreCase)) digits = digits[2..];

            const string symbols = "0123456789abcdefghijklmnopqrstuvwxyz";
            double value = 0;
            int parsed = 0;
            foreach (char c in digits)
            {
                int digit = symbols.IndexOf(char.ToLowerInvariant(c));
                if (digit < 0 || digit >= radix) break;
                value = value * radix + digit;
                parsed++;
            }
            // A null result means no digit was read, as with a bare "0x" or "zz" in base 10.
            if (parsed == 0) return CraftValue.Null();
            return CraftValue.FromNumber(negative ? -value : value);
        }

        /// <summary>
        /// Has three forms. With one argument it formats to 6 significant figures. With two, the
        /// second gives significant figures, clamped to 1..99. With three, it writes integer digits
        /// in a base and pads them to a minimum digit count: num2text(255, 4, 16) gives "00ff".
        /// </summary>
        private static CraftValue ExecuteNum2text(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            double n = args[0].ToNumber();
            if (args.Count >= 3)
            {
                int minDigits = (int)args[1].ToNumber();
                int radix = (int)args[2].ToNumber();
                if (radix < 2 || radix > 36) return CraftValue.Null();
                string text;
                // The cast to long drops any fraction. For bases 2, 8 and 16, Convert.ToString
                // writes a negative value as its two's-complement digits with no minus sign; base
                // 10 and ToRadixText write a leading minus.
                try { text = radix is 2 or 8 or 10 or 16 ? Convert.ToString((long)n, radix) : ToRadixText((long)n, radix); }
                catch { return CraftValue.Null(); }
                // Padding counts digits only, and the zeros go after any minus sign: -5 with 3
                // digits in base 10 gives "-005".
                if (minDigits > text.TrimStart('-').Length)
                {
                    int minusOffset = text.StartsWith("-", StringComparison.Ordinal) ? 1 : 0;
                    text = text.Insert(minusOffset, new string('0', minDigits - text.TrimStart('-').Length));
                }
                return CraftValue.FromString(text);
            }

            if (args.Count >= 2)
            {
                int figures = Math.Clamp((int)args[1].ToNumber(), 1, 99);
                return CraftValue.FromString(FormatSignificantNumber(n, figures));
            }

            return CraftValue.FromString(FormatSignificantNumber(n, 6));
        }

        /// <summary>
        /// Produces digits from least to most significant by repeated division, inserting each one
        /// at the front: 35 in base 36 is "z" and 36 is "10".
        /// </summary>
        private static string ToRadixText(long value, int radix)
        {
            if (value == 0) return "0";
            const string symbols = "0123456789abcdefghijklmnopqrstuvwxyz";
            var sb = new StringBuilder();
            // The magnitude is computed as -(value+1)+1 in unsigned arithmetic, so long.MinValue,
            // whose negation does not fit in a long, still converts. For -10 this is 9 + 1 = 10.
            ulong u = value < 0 ? (ulong)(-(value + 1)) + 1 : (ulong)value;
            while (u > 0) { sb.Insert(0, symbols[(int)(u % (ulong)radix)]); u /= (ulong)radix; }
            if (value < 0) sb.Insert(0, '-');
            return sb.ToString();
        }

        /// <summary>
        /// Formats with .NET's "G" specifier and rewrites any exponent into the short "e" form:
        /// 1234567 at 6 figures gives "1.23457E+06" from .NET and "1.23457e6" here.
        /// </summary>
        private static string FormatSignificantNumber(double value, int significantFigures)
        {
            string text = value.ToString($"G{significantFigures}", System.Globalization.CultureInfo.InvariantCulture);
            int e = text.IndexOfAny(new[] { 'E', 'e' });
            // With one figure and an exponent, the mantissa is recomputed and shown with two
            // figures: 12345 gives "1E+04", exponent 4, mantissa 1.2345, so the result is "1.2e4".
            if (significantFigures == 1 && e >= 0)
            {
                _ = int.TryParse(text[(e + 1)..], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int onlyExponent);
                double mantissa = value / Math.Pow(10, onlyExponent);
                return mantissa.ToString("G2", System.Globalization.CultureInfo.InvariantCulture) + "e" + onlyExponent.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            // Without an exponent the "G" text is returned as it is, so 3.14159265 at 6 figures
            // gives "3.14159".
            if (e < 0) return text;
            string mantissaText = text[..e];
            // int.TryParse accepts the "+06" sign form; if the exponent cannot be parsed, the .NET
            // text is returned unchanged.
            if (!int.TryParse(text[(e + 1)..], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int exponent)) return text;
            return mantissaText + "e" + exponent.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps only letters and digits and lowercases them, so "Hello World!" becomes
        /// "helloworld". The test runs on single UTF-16 units, so characters stored as surrogate
        /// pairs are dropped.
        /// </summary>
        private static CraftValue ExecuteCkey(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            string raw = args[0].ToString();
            var sb = new StringBuilder();
            foreach (char c in raw)
                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToLowerInvariant(c));
            return CraftValue.FromString(sb.ToString());
        }

        /// <summary>
        /// Replaces non-overlapping matches of the needle inside the byte window [Start, End) and
        /// copies the text outside the window unchanged. Matching steps rune by rune, so a match
        /// never begins inside a multibyte character. With fewer than three arguments the first
        /// argument comes back unchanged.
        /// </summary>
        private static CraftValue ExecuteReplacetext(List<CraftValue> args, bool caseSensitive)
        {
            if (args.Count < 3) return args.Count > 0 ? args[0] : CraftValue.FromString("");
            string haystack = args[0].ToString();
            if (args[1].Type == "/regex") return ExecuteRegexReplacetext(args, haystack);
            string needle = args[1].ToString();
            // A proc replacement starts as an empty placeholder; the proc's result for each match
            // replaces it further down.
            string replacement = args[2].Type == "/proc" ? "" : args[2].ToString();
            var bytes = Encoding.UTF8.GetBytes(haystack);
            int begin = args.Count > 3 ? (int)args[3].ToNumber() : 1;
            int end = args.Count > 4 ? (int)args[4].ToNumber() : 0;
            // Window example: for "abcdef", Start 2 and End -1 give bytes 1 to 5, that is "bcde".
            // An End of 0 covers up to byte 6.
            int startByte = begin < 0 ? bytes.Length + begin : begin - 1;
            int endByte = end == 0 ? bytes.Length : end < 0 ? bytes.Length + end : end - 1;
            startByte = Math.Clamp(startByte, 0, bytes.Length);
            endByte = Math.Clamp(endByte, startByte, bytes.Length);

            // An empty needle ignores the window and puts the replacement between characters:
            // "abc" with "-" gives "a-b-c". An empty haystack returns the replacement alone. A
            // proc is called once, with "".
            if (string.IsNullOrEmpty(needle))
            {
                Rune[] sourceRunesForReplacement = haystack.EnumerateRunes().ToArray();
                string separator = args[2].Type == "/proc" ? InvokeReplacementProc(args[2], "") : replacement;
                if (sourceRunesForReplacement.Length == 0) return CraftValue.FromString(separator);
                return CraftValue.FromString(string.Join(separator, sourceRunesForReplacement.Select(r => r.ToString())));
            }

            var needleBytes = Encoding.UTF8.GetBytes(needle);
            Rune[] sourceRunes = haystack.EnumerateRunes().ToArray();
            // runeStarts[i] is the byte offset of rune i, and the extra last entry is the total
            // byte length; for "aé" it is [0, 1, 3].
            int[] runeStarts = new int[sourceRunes.Length + 1];
            for (int i = 0; i < sourceRunes.Length; i++) runeStarts[i + 1] = runeStarts[i] + sourceRunes[i].Utf8SequenceLength;
            Rune[] needleRunes = needle.EnumerateRunes().ToArray();
            var output = new List<byte>(bytes.Length);
            // Bytes before the window are copied verbatim.
            output.AddRange(bytes[..startByte]);
            int pos = startByte;
            while (pos < endByte)
            {
                int matchRuneIndex = -1;
                // Each pass rescans the runes from the first one and skips those before pos. The
                // scan stops when the needle's byte length would run past endByte.
                for (int runeIndex = 0; runeIndex < sourceRunes.Length; runeIndex++)
                {
                    int candidate = runeStarts[runeIndex];
                    if (candidate < pos) continue;
                    if (candidate >= endByte || candidate < startByte || candidate + needleBytes.Length > endByte) break;
                    // A needle that would extend past the last rune of the haystack cannot match
                    // here.
                    bool ok = runeIndex + needleRunes.Length <= sourceRunes.Length;
                    for (int j = 0; ok && j < needleRunes.Length; j++)
                    {
                        var a = sourceRunes[runeIndex + j];
                        var b = needleRunes[j];
                        // Case-insensitive mode compares the invariant lowercase of each rune.
                        ok = caseSensitive ? a == b : Rune.ToLowerInvariant(a) == Rune.ToLowerInvariant(b);
                    }
                    if (ok) { matchRuneIndex = runeIndex; break; }
                }
                if (matchRuneIndex < 0) break;
                int matchStart = runeStarts[matchRuneIndex];
                // Copies the unmatched stretch between the previous position and this match.
                output.AddRange(bytes[pos..matchStart]);
                string original = string.Concat(sourceRunes.Skip(matchRuneIndex).Take(needleRunes.Length).Select(r => r.ToString()));
                string val = replacement;
                // Case copying applies only when the search ignores case and the needle is all
                // lowercase: needle "cat" with replacement "dog" turns "CAT" into "DOG" and "Cat"
                // into "Dog".
                if (!caseSensitive && needle == needle.ToLowerInvariant()) val = MatchReplacementCase(original, replacement);
                // A proc result takes precedence over the case-adjusted text and receives the
                // matched text as it appears in the haystack.
                if (args[2].Type == "/proc") val = InvokeReplacementProc(args[2], original);
                output.AddRange(Encoding.UTF8.GetBytes(val));
                // Scanning resumes after the match in the source runes, so replacement text is
                // never searched again.
                pos = runeStarts[matchRuneIndex + needleRunes.Length];
            }
            // The rest of the window after the last match is copied, then everything after the
            // window.
            output.AddRange(bytes[pos..endByte]);
            output.AddRange(bytes[endByte..]);
            return CraftValue.FromString(Encoding.UTF8.GetString(output.ToArray()));
        }

        // Case-insensitive replacement keeps the found text's case: ALL CAPS stays all caps, Capitalized stays capitalized.
        private static string MatchReplacementCase(string original, string replacement)
        {
            // An empty replacement, or found text with no letters, leaves the replacement
            // unchanged.
            if (replacement.Length == 0 || !original.Any(char.IsLetter)) return replacement;
            // Needs more than one character, so a single capital such as "A" falls to the
            // capitalized rule instead of the all-caps rule.
            if (original.Length > 1 && original.Where(char.IsLetter).All(char.IsUpper)) return replacement.ToUpperInvariant();
            // Only the first character is raised; the rest of the replacement keeps its own case.
            if (char.IsUpper(original[0])) return char.ToUpperInvariant(replacement[0]) + replacement[1..];
            return replacement;
        }

        /// <summary>
        /// Calls the proc with the matched text as its only argument and converts the result to
        /// text. Throws RuntimeError when no interpreter has installed a ProcInvoker.
        /// </summary>
        private static string InvokeReplacementProc(CraftValue proc, string matchedText)
        {
            var invoker = CurrentContext?.ProcInvoker;
            if (invoker == null)
                throw new RuntimeError("No active interpreter is available to invoke the replacement proc.");
            return invoker(proc, new[] { CraftValue.FromString(matchedText) }).ToString();
        }

        /// <summary>
        /// Uses the same window arithmetic as the plain path, splits the text into prefix, window
        /// and suffix, and applies the regex to the window only. Flag "i" ignores case. Flag "g"
        /// replaces every match; without it only the first match is replaced. An invalid pattern or
        /// a match running over the two-second timeout returns the original text.
        /// </summary>
        private static CraftValue ExecuteRegexReplacetext(List<CraftValue> args, string haystack)
        {
            var bytes = Encoding.UTF8.GetBytes(haystack);
            int begin = args.Count > 3 ? (int)args[3].ToNumber() : 1;
            int end = args.Count > 4 ? (int)args[4].ToNumber() : 0;
            int startByte = begin < 0 ? bytes.Length + begin : begin - 1;
            int endByte = end == 0 ? bytes.Length : end < 0 ? bytes.Length + end : end - 1;
            startByte = Math.Clamp(startByte, 0, bytes.Length);
            endByte = Math.Clamp(endByte, startByte, bytes.Length);
            string prefix = Encoding.UTF8.GetString(bytes.AsSpan(0, startByte));
            string middle = Encoding.UTF8.GetString(bytes.AsSpan(startByte, endByte - startByte));
            string suffix = Encoding.UTF8.GetString(bytes.AsSpan(endByte));
            string pattern = args[1].GetVar("pattern")?.ToString() ?? "";
            string flags = args[1].GetVar("flags")?.ToString() ?? "";
            var options = flags.Contains("i", StringComparison.OrdinalIgnoreCase) ? RegexOptions.IgnoreCase : RegexOptions.None;
            bool global = flags.Contains("g", StringComparison.OrdinalIgnoreCase);
            string replacement = args[2].Type == "/proc" ? "" : args[2].ToString();
            try
            {
                var regex = new Regex(pattern, options, TimeSpan.FromSeconds(2));
                // In a replacement string, tokens such as $1 are expanded by Regex.Replace as
                // group substitutions.
                string replaced = regex.Replace(middle, replacement, global ? int.MaxValue : 1);
                if (args[2].Type == "/proc")
                    replaced = regex.Replace(middle, m => InvokeReplacementProc(args[2], m.Value), global ? int.MaxValue : 1);
                return CraftValue.FromString(prefix + replaced + suffix);
            }
            catch (ArgumentException) { return CraftValue.FromString(haystack); }
            catch (RegexMatchTimeoutException) { return CraftValue.FromString(haystack); }
        }

        /// <summary>
        /// Splits text into a list. The arguments are text, separator, start, end, and a flag at
        /// index 4 that keeps separators as items of their own. A regex separator ignores start and
        /// end, and any exception on that path yields a list holding only the whole text.
        /// </summary>
        private static CraftValue ExecuteSplittext(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromList(null);
            string text = args[0].ToString();
            string sep = args.Count > 1 ? args[1].ToString() : "";
            var list = CraftValue.FromList(null);
            bool keepSeparators = args.Count > 4 && args[4].ToNumber() != 0;
            if (args.Count > 1 && args[1].Type == "/regex")
            {
                string pattern = args[1].GetVar("pattern")?.ToString() ?? "";
                string flags = args[1].GetVar("flags")?.ToString() ?? "";
                var options = flags.Contains("i", StringComparison.OrdinalIgnoreCase) ? RegexOptions.IgnoreCase : RegexOptions.None;
                try
                {
                    int pos = 0;
                    foreach (Match match in Regex.Matches(text, pattern, options))
                    {
                        // Each piece is the text between matches: "a1b22c" split on /\d+/ gives
                        // ["a","b","c"].
                        list.ListItems.Add(CraftValue.FromString(text[pos..match.Index]));
                        if (keepSeparators) list.ListItems.Add(CraftValue.FromString(match.Value));
                        pos = match.Index + match.Length;
                    }
                    list.ListItems.Add(CraftValue.FromString(text[pos..]));
                }
                catch { list.ListItems.Add(CraftValue.FromString(text)); }
                return list;
            }
            int begin = args.Count > 2 ? (int)args[2].ToNumber() : 1;
            int end = args.Count > 3 ? (int)args[3].ToNumber() : 0;
            var bytes = Encoding.UTF8.GetBytes(text);
            var sepBytes = Encoding.UTF8.GetBytes(sep);
            int startByte = begin < 0 ? bytes.Length + begin : begin - 1;
            int endByte = end == 0 ? bytes.Length : end < 0 ? bytes.Length + end : end - 1;
            startByte = Math.Clamp(startByte, 0, bytes.Length);
            endByte = Math.Clamp(endByte, startByte, bytes.Length);
            // An empty separator does not split: the list holds the whole text, or nothing when
            // the text is empty.
            if (sepBytes.Length == 0)
            {
                if (text.Length == 0) return list;
                list.ListItems.Add(CraftValue.FromString(text));
                return list;
            }
            // Scanning starts at byte 0, not at startByte, and the search for a separator runs
            // over the whole text.
            int bytePos = 0;
            while (bytePos <= bytes.Length)
            {
                int found = -1;
                for (int i = bytePos; i + sepBytes.Length <= bytes.Length; i++)
                {
                    bool ok = true;
                    for (int j = 0; j < sepBytes.Length; j++) if (bytes[i + j] != sepBytes[j]) { ok = false; break; }
                    if (ok) { found = i; break; }
                }
                // Separators that begin before startByte are passed over, and bytePos moves past
                // each one. For "a,b,c" with Start 3, the comma at byte 1 is skipped and the
                // result is ["b","c"].
                while (found >= 0 && found < startByte)
                {
                    bytePos = found + sepBytes.Length;
                    found = -1;
                    for (int i = bytePos; i + sepBytes.Length <= bytes.Length; i++)
                    {
                        bool ok = true;
                        for (int j = 0; j < sepBytes.Length; j++) if (bytes[i + j] != sepBytes[j]) { ok = false; break; }
                        if (ok) { found = i; break; }
                    }
                }
                // When no separator remains inside the window, the rest of the whole text becomes
                // the last piece: "a,b,c" with End 3 gives ["a","b,c"].
                if (found < 0 || found + sepBytes.Length > endByte)
                {
                    list.ListItems.Add(CraftValue.FromString(Encoding.UTF8.GetString(bytes[bytePos..])));
                    break;
                }
                list.ListItems.Add(CraftValue.FromString(Encoding.UTF8.GetString(bytes[bytePos..found])));
                if (keepSeparators) list.ListItems.Add(CraftValue.FromString(sep));
                bytePos = found + sepBytes.Length;
                // A separator at the very end adds a trailing empty piece, so "a," gives ["a",""].
                // A leading separator likewise produces an empty first piece.
                if (bytePos == bytes.Length)
                {
                    list.ListItems.Add(CraftValue.FromString(""));
                    break;
                }
            }
            return list;
        }

        /// <summary>
        /// Joins the text of the list items with the delimiter. Start and End are 1-based item
        /// indexes, and End is exclusive, so items 2 to 4 of five give items 2 and 3. A first
        /// argument that is not a list is returned as its text.
        /// </summary>
        private static CraftValue ExecuteJointext(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            var list = args[0];
            string delim = args.Count > 1 ? args[1].ToString() : "";
            if (list.Type != "list" || list.ListItems == null)
                return CraftValue.FromString(list.ToString());
            int begin = args.Count > 2 ? (int)args[2].ToNumber() : 1;
            int end = args.Count > 3 ? (int)args[3].ToNumber() : 0;
            int startIndex = begin < 0 ? list.ListItems.Count + begin : begin - 1;
            int endIndex = end == 0 ? list.ListItems.Count : end < 0 ? list.ListItems.Count + end : end - 1;
            startIndex = Math.Max(0, startIndex);
            startIndex = Math.Min(list.ListItems.Count, startIndex);
            endIndex = Math.Min(list.ListItems.Count, Math.Max(startIndex, endIndex));
            var selected = list.ListItems.Skip(startIndex).Take(endIndex - startIndex).Select(e => e.ToString());
            return CraftValue.FromString(string.Join(delim, selected));
        }

        private static CraftValue ExecuteHtmlEncode(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            // Removes the listed backslash formatting codes, ignoring case, and then HTML-escapes
            // the text. The pattern also matches a prefix of a longer word, so "\bolder" leaves
            // "er".
            string text = Regex.Replace(args[0].ToString(), @"\\(?:red|green|blue|yellow|orange|purple|teal|black|white|gray|grey|bold|italic|underline|small|large)", "", RegexOptions.IgnoreCase);
            return CraftValue.FromString(WebUtility.HtmlEncode(text));
        }

        private static CraftValue ExecuteHtmlDecode(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            return CraftValue.FromString(WebUtility.HtmlDecode(args[0].ToString()));
        }

        /// <summary>
        /// A nonzero second argument treats the text as a whole URL. An absolute URI is normalized
        /// through UriBuilder, and other text is escaped with EscapeDataString. Otherwise the text
        /// is encoded as a single parameter.
        /// </summary>
        private static CraftValue ExecuteUrlEncode(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            string text = args[0].ToString();
            if (args.Count > 1 && args[1].ToNumber() != 0)
                return CraftValue.FromString(Uri.TryCreate(text, UriKind.Absolute, out var absolute) ? new UriBuilder(absolute).Uri.AbsoluteUri : Uri.EscapeDataString(text));
            return CraftValue.FromString(EncodeParam(text));
        }

        private static CraftValue ExecuteUrlDecode(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            // "+" becomes a space before percent-decoding, so an encoded plus survives: "a+b%2Bc"
            // gives "a b+c".
            return CraftValue.FromString(Uri.UnescapeDataString(args[0].ToString().Replace("+", " ")));
        }

        /// <summary>
        /// Linear interpolation a + (b - a) * t, with t not clamped, so t = 2 extrapolates. For 10,
        /// 20 and t = 0.25 the result is 12.5. Two vectors, two pixlocs or two matrices are
        /// interpolated component by component, with a missing component read as 0. Fewer than
        /// three arguments give 0.
        /// </summary>
        private static CraftValue ExecuteLerp(List<CraftValue> args)
        {
            if (args.Count < 3) return CraftValue.FromNumber(0);
            double t = args[2].ToNumber();
            if (TypeRegistry.IsSubtypeOf(args[0].Type, "/vector") && TypeRegistry.IsSubtypeOf(args[1].Type, "/vector"))
            {
                var v = TypeRegistry.Instantiate("/vector", null, null);
                foreach (string axis in new[] { "x", "y", "z" })
                {
                    double start = args[0].GetVar(axis)?.ToNumber() ?? 0;
                    double end = args[1].GetVar(axis)?.ToNumber() ?? 0;
                    v.SetVar(axis, CraftValue.FromNumber(start + (end - start) * t));
                }
                // The result's length is the larger of the two, with 2 as the default, clamped to
                // 2..3: a 2D vector with a 3D vector gives 3.
                int len = Math.Max((int)(args[0].GetVar("len")?.ToNumber() ?? 2), (int)(args[1].GetVar("len")?.ToNumber() ?? 2));
                v.SetVar("len", CraftValue.FromNumber(Math.Clamp(len, 2, 3)));
                return v;
            }
            if (args[0].Type == "/pixloc" && args[1].Type == "/pixloc")
            {
                var result = TypeRegistry.Instantiate("/pixloc", null, null);
                foreach (string axis in new[] { "x", "y", "z", "step_x", "step_y" })
                {
                    double start = args[0].GetVar(axis)?.ToNumber() ?? 0;
                    double end = args[1].GetVar(axis)?.ToNumber() ?? 0;
                    result.SetVar(axis, CraftValue.FromNumber(start + (end - start) * t));
                }
                // loc cannot be blended, so it comes from the first value when t < 0.5 and from
                // the second otherwise.
                result.SetVar("loc", t < 0.5 ? args[0].GetVar("loc") ?? CraftValue.Null() : args[1].GetVar("loc") ?? CraftValue.Null());
                return result;
            }
            if (TypeRegistry.IsSubtypeOf(args[0].Type, "/matrix") && TypeRegistry.IsSubtypeOf(args[1].Type, "/matrix"))
            {
                var matrix = TypeRegistry.Instantiate("/matrix", null, null);
                // The nine matrix components a through i are interpolated independently.
                foreach (string key in new[] { "a", "b", "c", "d", "e", "f", "g", "h", "i" })
                {
                    double start = args[0].GetVar(key)?.ToNumber() ?? 0;
                    double end = args[1].GetVar(key)?.ToNumber() ?? 0;
                    matrix.SetVar(key, CraftValue.FromNumber(start + (end - start) * t));
                }
                return matrix;
            }
            double a = args[0].ToNumber(), b = args[1].ToNumber();
            return CraftValue.FromNumber(a + (b - a) * t);
        }

        private static CraftValue ExecuteRefcount(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromNumber(0);
            return CraftValue.FromNumber(WorldRegistry.CountReferences(args[0]));
        }

        // ref(Object): the \ref[0x...] text that WorldRegistry.LocateTagOrReference (and locate()) turn back into the object.
        private static CraftValue ExecuteRef(List<CraftValue> args)
        {
            // A missing or null argument has no reference text.
            if (args.Count == 0 || args[0].Type == "null") return CraftValue.Null();
            // RuntimeHelpers.GetHashCode depends on object identity and ignores any GetHashCode
            // override, so distinct values with equal contents usually get different refs.
            return CraftValue.FromString($"\\ref[0x{System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(args[0]):x}]");
        }

        private static CraftValue ExecuteLowertext(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            return CraftValue.FromString(args[0].ToString().ToLowerInvariant());
        }

        // text(T, ...): T with each empty embedding "[]" filled by the next argument ("[expr]" is already filled in).
        private static CraftValue ExecuteText(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            // next counts the arguments used so far; extra "[]" marks stay literal, so text("[] of
            // []", 3) gives "3 of []".
            int next = 1;
            return CraftValue.FromString(System.Text.RegularExpressions.Regex.Replace(args[0].ToString(), @"\[\]",
                match => next < args.Count ? args[next++].ToText() : match.Value));
        }

        private static CraftValue ExecuteUppertext(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            return CraftValue.FromString(args[0].ToString().ToUpperInvariant());
        }

        // text2ascii(T, pos = 1): the character code at byte position pos (the whole code point where a character starts there).
        private static CraftValue ExecuteText2Ascii(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromNumber(0);
            var bytes = Encoding.UTF8.GetBytes(args[0].ToString());
            int pos = args.Count > 1 ? (int)args[1].ToNumber() : 1;
            // A negative position counts from the end, so -1 is the last byte.
            int index = pos < 0 ? bytes.Length + pos : pos - 1;
            if (index < 0 || index >= bytes.Length) return CraftValue.FromNumber(0);
            // At a continuation byte inside a multibyte character, decoding fails and the raw byte
            // is returned: for "é", position 1 gives 233 and position 2 gives 169.
            return CraftValue.FromNumber(Rune.DecodeFromUtf8(bytes.AsSpan(index), out Rune rune, out _) == System.Buffers.OperationStatus.Done ? rune.Value : bytes[index]);
        }

        private static CraftValue ExecuteAscii2Text(List<CraftValue> args)
        {
            int code = args.Count > 0 ? (int)args[0].ToNumber() : 0;
            // Zero, negative values, surrogate codes and values above the Unicode range all give
            // "": 65 gives "A".
            return CraftValue.FromString(code > 0 && Rune.IsValid(code) ? new Rune(code).ToString() : "");
        }

        private static CraftValue ExecuteAddtext(List<CraftValue> args) => CraftValue.FromString(string.Concat(args.Select(arg => arg.ToString())));

        /// <summary>
        /// Removes whitespace from both ends.
        /// </summary>
        private static CraftValue ExecuteTrimtext(List<CraftValue> args) => CraftValue.FromString(args.Count == 0 ? "" : args[0].ToString().Trim());

        // num2text_radix(N, Radix, MinDigits = 0): num2text's radix form.
        private static CraftValue ExecuteNum2TextRadix(List<CraftValue> args)
        {
            // Without a radix this is plain num2text.
            if (args.Count < 2) return ExecuteNum2text(args);
            // Reorders the arguments to num2text(N, MinDigits, Radix); a missing MinDigits is 0,
            // which means no padding.
            return ExecuteNum2text([args[0], args.Count > 2 ? args[2] : CraftValue.FromNumber(0), args[1]]);
        }

        private static CraftValue ExecuteSpantext(List<CraftValue> args) => SpanText(args, false, false);
        private static CraftValue ExecuteNonspantext(List<CraftValue> args) => SpanText(args, true, false);

        // spantext(Haystack, Needles, Start = 1): how many bytes (or characters) from Start on are among the Needles
        // characters; nonspantext counts those that are not.
        private static CraftValue SpanText(List<CraftValue> args, bool nonspan, bool byCharacters)
        {
            if (args.Count < 2) return CraftValue.FromNumber(0);
            string text = args[0].ToString();
            // Needles form a set of characters, so their order and duplicates do not matter.
            var needles = args[1].ToString().EnumerateRunes().ToHashSet();
            int length = byCharacters ? text.EnumerateRunes().Count() : Encoding.UTF8.GetByteCount(text);
            var (from, _) = CharRange(args, length, args.Count > 2 ? (int)args[2].ToNumber() : 1, 0);
            int position = 0, count = 0;
            foreach (Rune rune in text.EnumerateRunes())
            {
                int size = byCharacters ? 1 : rune.Utf8SequenceLength;
                // Characters before From are skipped. Counting stops at the first character that
                // fails the test: spantext("aab c", "ab") gives 3, and nonspantext("abc,d", ",")
                // gives 3.
                if (position >= from)
                {
                    if (needles.Contains(rune) == nonspan) break;
                    count += size;
                }
                position += size;
            }
            return CraftValue.FromNumber(count);
        }

        // splicetext(Text, Start = 1, End = 0, Insert = ""): Text with the bytes from Start up to End replaced by Insert.
        private static CraftValue ExecuteSplicetext(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            var bytes = Encoding.UTF8.GetBytes(args[0].ToString());
            var (from, to) = CharRange(args, bytes.Length, args.Count > 1 ? (int)args[1].ToNumber() : 1, args.Count > 2 ? (int)args[2].ToNumber() : 0);
            string insert = args.Count > 3 ? args[3].ToString() : "";
            // The kept head and tail are decoded separately, and the insert is placed between
            // them.
            return CraftValue.FromString(Encoding.UTF8.GetString(bytes[..from]) + insert + Encoding.UTF8.GetString(bytes[to..]));
        }

        /// <summary>
        /// findtext ignores case; findtextEx compares bytes exactly.
        /// </summary>
        private static CraftValue ExecuteFindtext(List<CraftValue> args) => ExecuteFindtextCore(args, StringComparison.OrdinalIgnoreCase);
        private static CraftValue ExecuteFindtextEx(List<CraftValue> args) => ExecuteFindtextCore(args, StringComparison.Ordinal);
        /// <summary>
        /// Returns the 1-based byte position of the first match inside the window, or 0 when there
        /// is none: findtext("Hello", "LL") gives 3. An empty needle returns the window start,
        /// which is 1 by default.
        /// </summary>
        private static CraftValue ExecuteFindtextCore(List<CraftValue> args, StringComparison comparison)
        {
            if (args.Count < 2) return CraftValue.FromNumber(0);
            string haystack = args[0].ToString();
            string needle = args[1].ToString();
            int startIndex = args.Count > 2 ? (int)args[2].ToNumber() : 1;
            int endIndex = args.Count > 3 ? (int)args[3].ToNumber() : 0;
            var hayBytes = Encoding.UTF8.GetBytes(haystack);
            var needBytes = Encoding.UTF8.GetBytes(needle);
            int startByte = startIndex < 0 ? hayBytes.Length + startIndex : startIndex - 1;
            startByte = Math.Min(hayBytes.Length, Math.Max(0, startByte));
            int endByte = endIndex == 0 ? hayBytes.Length : endIndex < 0 ? hayBytes.Length + endIndex : endIndex - 1;
            endByte = Math.Min(hayBytes.Length, Math.Max(startByte, endByte));

            if (args[1].Type == "/regex") return ExecuteRegexFindtext(args[1], haystack, startByte, endByte, byCharacters: false);
            if (needBytes.Length == 0) return CraftValue.FromNumber(startByte + 1);
            if (comparison == StringComparison.OrdinalIgnoreCase)
                return CraftValue.FromNumber(FindTextIgnoreCaseUtf8(haystack, needle, startByte, endByte));
            // The whole needle must end at or before endByte to count as a match.
            for (int i = startByte; i + needBytes.Length <= endByte; i++)
            {
                bool ok = true;
                for (int j = 0; j < needBytes.Length; j++) if (hayBytes[i + j] != needBytes[j]) { ok = false; break; }
                if (ok) return CraftValue.FromNumber(i + 1);
            }
            return CraftValue.FromNumber(0);
        }

        /// <summary>
        /// Searches a window measured in bytes or in characters. Regex reports UTF-16 indexes, so
        /// the text before the match is re-measured in the window's unit. For "é1" in byte mode,
        /// /\d/ matches at string index 1, and "é" is 2 bytes, so the result is 0 + 2 + 1 = 3. Only
        /// the "i" flag is read. A bad pattern or a timeout gives 0.
        /// </summary>
        private static CraftValue ExecuteRegexFindtext(CraftValue regexValue, string text, int start, int end, bool byCharacters)
        {
            string window;
            int baseIndex;
            if (byCharacters)
            {
                var runes = text.EnumerateRunes().ToArray();
                start = Math.Clamp(start, 0, runes.Length);
                end = Math.Clamp(end, start, runes.Length);
                window = string.Concat(runes.Skip(start).Take(end - start).Select(r => r.ToString()));
                baseIndex = start;
            }
            else
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                start = Math.Clamp(start, 0, bytes.Length);
                end = Math.Clamp(end, start, bytes.Length);
                window = Encoding.UTF8.GetString(bytes.AsSpan(start, end - start));
                baseIndex = start;
            }
            string pattern = NormalizeDmRegexPattern(regexValue.GetVar("pattern")?.ToString() ?? "");
            string flags = regexValue.GetVar("flags")?.ToString() ?? "";
            var options = flags.Contains("i", StringComparison.OrdinalIgnoreCase) ? RegexOptions.IgnoreCase : RegexOptions.None;
            try
            {
                var match = Regex.Match(window, pattern, options, TimeSpan.FromSeconds(2));
                if (!match.Success) return CraftValue.FromNumber(0);
                int prefix = byCharacters ? window[..match.Index].EnumerateRunes().Count() : Encoding.UTF8.GetByteCount(window[..match.Index]);
                return CraftValue.FromNumber(baseIndex + prefix + 1);
            }
            catch (ArgumentException) { return CraftValue.FromNumber(0); }
            catch (RegexMatchTimeoutException) { return CraftValue.FromNumber(0); }
        }

        /// <summary>
        /// Compares invariant lowercase runes and returns a 1-based byte offset, or 0. A match must
        /// start at or after startByte and end at or before endByte; runeStarts converts rune
        /// indexes to byte offsets as in replacetext.
        /// </summary>
        private static int FindTextIgnoreCaseUtf8(string text, string find, int startByte, int endByte)
        {
            var textRunes = text.EnumerateRunes().ToArray();
            var findRunes = find.EnumerateRunes().Select(Rune.ToLowerInvariant).ToArray();
            int[] runeStarts = new int[textRunes.Length + 1];
            for (int i = 0; i < textRunes.Length; i++) runeStarts[i + 1] = runeStarts[i] + textRunes[i].Utf8SequenceLength;
            for (int runeIndex = 0; runeIndex + findRunes.Length <= textRunes.Length; runeIndex++)
            {
                int bytePos = runeStarts[runeIndex];
                if (bytePos < startByte) continue;
                if (runeStarts[runeIndex + findRunes.Length] > endByte) break;
                bool ok = true;
                for (int j = 0; j < findRunes.Length; j++)
                {
                    if (Rune.ToLowerInvariant(textRunes[runeIndex + j]) != findRunes[j])
                    {
                        ok = false;
                        break;
                    }
                }
                if (ok) return bytePos + 1;
            }
            return 0;
        }

        /// <summary>
        /// Builds a query string of key=value pairs joined by "&amp;". A list item with an
        /// associated value uses that value; an item without one repeats its own text as the value.
        /// Associative entries whose key matches no item, by ordinal text comparison, are appended
        /// after the items.
        /// </summary>
        private static CraftValue ExecuteList2params(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            var list = args[0];
            if (list.Type != "list") return CraftValue.FromString(list.ToString());
            var parts = new List<string>();
            foreach (var item in list.ListItems)
            {
                string key = ParameterText(item);
                if (list.ListAssociative.TryGetValue(item.ToString(), out var value)) AppendParameter(parts, key, value);
                else AppendParameter(parts, key, CraftValue.FromString(key));
            }
            foreach (var pair in list.ListAssociative)
            {
                if (list.ListItems.Any(item => string.Equals(item.ToString(), pair.Key, StringComparison.Ordinal))) continue;
                AppendParameter(parts, pair.Key, pair.Value);
            }
            return CraftValue.FromString(string.Join("&", parts));
        }

        private static void AppendParameter(List<string> parts, string key, CraftValue value)
        {
            // A non-empty list value repeats the key once per element, as in "k=1&k=2"; an empty
            // list is written as a single value.
            if (value.Type == "list" && value.ListItems.Count > 0)
            {
                foreach (var item in value.ListItems) parts.Add(EncodeParam(key) + "=" + EncodeParam(ParameterText(item)));
            }
            else parts.Add(EncodeParam(key) + "=" + EncodeParam(ParameterText(value)));
        }
    }
}
