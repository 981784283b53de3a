/*
 * Reads and writes a line-based interface skin text format in which each record is `name =
 * Type(key=value;...)`. Parse normalizes line endings, matches each non-comment line, and splits
 * the property body with SplitProperties, which honours quotes and backslash escapes. It then maps
 * the record onto a CpfControl, treating a mainwindow record or a window named "main" as the main
 * game window. Write goes the other way: the first control whose Type is "Window" becomes a single
 * `main = Window(...)` line, and each other control becomes one record with a unique, sanitized
 * name. Both directions enforce the same character, line and control limits and throw
 * FormatException when one is exceeded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace codelanguage;

/// <summary>
/// Serves as Parse's result through Elements, and as a static toolbox for Write, ParseProperties
/// and FormatProperty.
/// </summary>
public sealed class DmfInterfaceDocument
{
    // Reference-game interface coordinates are client pixels, not percentages.
    public const double CanvasWidth = 800;
    /// <summary>
    /// Write uses this canvas size when there is no main window or the main window's width or
    /// height is not positive.
    /// </summary>
    public const double CanvasHeight = 600;
    /// <summary>
    /// Bounds the absolute value of a position and the upper end of a size; positions may be
    /// negative but sizes must be positive.
    /// </summary>
    public const double MaximumCanvasDimension = 100_000;
    /// <summary>
    /// Checked against the input length in Parse and against the running builder length in
    /// AppendBoundedLine.
    /// </summary>
    public const int MaximumDocumentCharacters = 16 * 1024 * 1024;
    public const int MaximumControlCount = 10_000;
    public const int MaximumContainerDepth = 64;
    const int MaximumLineCharacters = 2 * 1024 * 1024;
    const int MaximumDocumentLines = 20_000;
    /// <summary>
    /// Counts every split piece, including pieces that have no '=' and are later ignored.
    /// </summary>
    const int MaximumPropertiesPerControl = 256;
    /// <summary>
    /// Case-insensitive, but Parse lowercases the kind before any further matching.
    /// </summary>
    static readonly HashSet<string> SupportedControlKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        "window", "mainwindow", "child", "panel", "subwindow", "map", "output", "input", "button", "checkbox",
        "radio", "label", "browser", "tab", "tabs", "menu", "info", "bar", "select", "macro", "grid", "image"
    };

    /// <summary>
    /// Controls in source order; the main window record leaves Left and Top at their defaults.
    /// </summary>
    public List<CpfControl> Elements { get; } = new();

    public static DmfInterfaceDocument Parse(string text)
    {
        if (text == null) throw new ArgumentNullException(nameof(text));
        if (text.Length > MaximumDocumentCharacters)
            throw new FormatException($"CPF documents are limited to {MaximumDocumentCharacters / (1024 * 1024)} MiB of text.");
        // Counts line breaks the same way the later split does: CRLF as one break and a lone CR or
        // LF as one each, so "a\r\nb\rc" counts 3 lines. It throws before any split array is
        // allocated.
        var lineCount = 1;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r')
            {
                lineCount++;
                if (i + 1 < text.Length && text[i + 1] == '\n') i++;
            }
            else if (text[i] == '\n')
            {
                lineCount++;
            }
            if (lineCount > MaximumDocumentLines)
                throw new FormatException($"CPF documents are limited to {MaximumDocumentLines:N0} lines.");
        }
        var document = new DmfInterfaceDocument();
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // CRLF must be replaced before lone CR, otherwise CRLF would turn into two breaks and
        // shift every reported line number.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            if (lines[index].Length > MaximumLineCharacters)
                throw new FormatException($"CPF line {index + 1} exceeds the {MaximumLineCharacters / (1024 * 1024)} MiB line limit.");
            var line = lines[index].Trim();
            // Blank and `//` lines are skipped but still count toward the line numbers used in
            // error messages.
            if (line.Length == 0 || line.StartsWith("//", StringComparison.Ordinal)) continue;
            // The body group is greedy up to the last ')', so parentheses inside values are kept.
            // For example, `l1 = Label(text="a)b";pos=1,2)` captures the body
            // `text="a)b";pos=1,2`.
            var match = Regex.Match(line, @"^([\w-]+)\s*=\s*([A-Za-z]+)\((.*)\)$");
            if (!match.Success)
                throw new FormatException($"Invalid CPF syntax on line {index + 1}. Expected name = Type(property=value;...).");
            var kind = match.Groups[2].Value.ToLowerInvariant();
            if (!SupportedControlKinds.Contains(kind))
                throw new FormatException($"Unsupported CPF control type '{match.Groups[2].Value}' on line {index + 1}.");
            // Checked before adding, so exactly MaximumControlCount controls are accepted.
            if (document.Elements.Count >= MaximumControlCount)
                throw new FormatException($"CPF documents are limited to {MaximumControlCount:N0} controls.");
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Seeded from the record name; a `name=` property in the body overwrites it, because
            // later keys replace earlier ones.
            values["name"] = match.Groups[1].Value;
            var propertyCount = 0;
            try
            {
                foreach (var pair in SplitProperties(match.Groups[3].Value))
                {
                    if (++propertyCount > MaximumPropertiesPerControl)
                        throw new FormatException($"A control can contain at most {MaximumPropertiesPerControl} properties.");
                    var separator = pair.IndexOf('=');
                    // Pieces with no '=', or with '=' as their first character, are dropped
                    // silently.
                    if (separator > 0) values[pair[..separator].Trim()] = Unescape(pair[(separator + 1)..].Trim());
                }
            }
            catch (FormatException ex)
            {
                // Also catches the unterminated-quote error, which SplitProperties only throws
                // while this foreach is enumerating it.
                throw new FormatException($"Invalid CPF properties on line {index + 1}: {ex.Message}", ex);
            }
            var name = values.GetValueOrDefault("name") ?? match.Groups[1].Value;
            // Duplicates are checked on the effective name, which may come from a `name=`
            // property, and are compared case-insensitively.
            if (!seenNames.Add(name)) throw new FormatException($"Duplicate CPF control name '{name}' on line {index + 1}.");
            ValueTuple<double, double> position;
            ValueTuple<double, double> size;
            try
            {
                // The default position is 0,0, and pos uses a comma, e.g. "10.5,20".
                position = ParsePair(values.GetValueOrDefault("pos"), 0, 0, ',');
                // Default sizes are 480x360 for map, 320x240 for window and 200x80 for every other
                // kind, including mainwindow. Size accepts 'x' or 'X', e.g. "640X480".
                size = ParsePair(values.GetValueOrDefault("size"), kind == "map" ? 480 : kind == "window" ? 320 : 200,
                    kind == "map" ? 360 : kind == "window" ? 240 : 80, 'x', 'X');
            }
            catch (FormatException ex)
            {
                throw new FormatException($"Invalid control geometry on line {index + 1}: {ex.Message}", ex);
            }
            if (!double.IsFinite(position.Item1) || !double.IsFinite(position.Item2) ||
                Math.Abs(position.Item1) > MaximumCanvasDimension || Math.Abs(position.Item2) > MaximumCanvasDimension)
                throw new FormatException($"Invalid position on line {index + 1}. Coordinates must be finite and within ±{MaximumCanvasDimension:0} pixels.");
            // Zero, negative, NaN or infinite sizes are rejected.
            if (!double.IsFinite(size.Item1) || !double.IsFinite(size.Item2) || size.Item1 <= 0 || size.Item2 <= 0 ||
                size.Item1 > MaximumCanvasDimension || size.Item2 > MaximumCanvasDimension)
                throw new FormatException($"Invalid size on line {index + 1}. Width and height must be between 1 and {MaximumCanvasDimension:0} pixels.");
            if (kind is "window" or "mainwindow")
            {
                // A mainwindow record, or a window named "main", is the player's main game window.
                if (kind == "mainwindow" || string.Equals(values.GetValueOrDefault("name"), "main", StringComparison.OrdinalIgnoreCase))
                {
                    // The Id uses the record name instead of a `name=` override. Keys consumed
                    // into fields are left out of Properties so Write does not emit them twice.
                    document.Elements.Add(new CpfControl
                    {
                        Id = match.Groups[1].Value,
                        Type = "Window",
                        Width = size.Item1,
                        Height = size.Item2,
                        Text = values.GetValueOrDefault("title") ?? "Game",
                        Background = values.GetValueOrDefault("background-color") ?? "",
                        Properties = FormatProperties(values.Where(pair => pair.Key is not ("name" or "id" or "pos" or "size" or "title" or "background-color")))
                    });
                    continue;
                }
            }
            // Reached only by a subwindow, or by a window that is not the main one.
            if (kind is "window" or "subwindow")
            {
                // Any other window is a child window, not the player's main game window.
                document.Elements.Add(new CpfControl
                {
                    Id = values.GetValueOrDefault("name") ?? $"window{document.Elements.Count + 1}",
                    Type = "SubWindow",
                    Left = position.Item1,
                    Top = position.Item2,
                    Width = size.Item1,
                    Height = size.Item2,
                    Text = values.GetValueOrDefault("title") ?? values.GetValueOrDefault("text") ?? "Window",
                    Background = values.GetValueOrDefault("background-color") ?? "",
                    Properties = FormatProperties(values.Where(pair => pair.Key is not ("name" or "size" or "text" or "id" or "pos" or "title" or "background-color")))
                });
                continue;
            }
            // Kinds are mapped to display types. A button with button-type checkbox or radio
            // becomes Checkbox or Radio, and the button-type key itself stays in Properties.
            var control = new CpfControl
            {
                Id = values.GetValueOrDefault("name") ?? values.GetValueOrDefault("id") ?? $"{kind}{document.Elements.Count + 1}",
                Type = kind switch
                {
                    "child" => "Child",
                    "panel" => "Panel",
                    "input" => "Input",
                    "radio" => "Radio",
                    "label" => "Label",
                    "macro" => "Macro",
                    "image" => "Image",
                    "map" => "Map",
                    "tab" => "Tabs",
                    "bar" => "Bar",
                    "output" => "Output",
                    "button" => (values.GetValueOrDefault("button-type") ?? "").ToLowerInvariant() switch
                    {
                        "checkbox" => "Checkbox",
                        "radio" => "Radio",
                        _ => "Button"
                    },
                    "select" => "Select",
                    "tabs" => "Tabs",
                    "menu" => "Menu",
                    "info" => "Info",
                    "grid" => "Grid",
                    "mainwindow" => "Window",
                    "checkbox" => "Checkbox",
                    "browser" => "Browser",
                    _ => "Panel"
                },
                Left = position.Item1,
                Top = position.Item2,
                Width = size.Item1,
                Height = size.Item2,
                Text = values.GetValueOrDefault("text") ?? values.GetValueOrDefault("title") ?? string.Empty,
                Source = values.GetValueOrDefault("macro") ?? string.Empty,
                Background = values.GetValueOrDefault("background-color") ?? "",
                Properties = FormatProperties(values.Where(pair => pair.Key is not ("name" or "size" or "text" or "id" or "pos" or "title" or "macro" or "background-color")))
            };
            document.Elements.Add(control);
        }
        return document;
    }

    /// <summary>
    /// Returns the whole document as text. Controls are written in input order after the main
    /// window line.
    /// </summary>
    public static string Write(IEnumerable<CpfControl> elements, string title = "Game")
    {
        // Materializes the sequence once so it is enumerated a single time. Null entries and
        // counts above the limit are rejected.
        var materialized = new List<CpfControl>();
        foreach (var element in elements)
        {
            if (materialized.Count >= MaximumControlCount)
                throw new FormatException($"CPF documents are limited to {MaximumControlCount:N0} controls.");
            if (element == null) throw new FormatException("CPF documents cannot contain an empty control record.");
            materialized.Add(element);
        }
        // Only the first Window control supplies the title, size and properties; the loop below
        // skips every Window-typed control.
        var main = materialized.FirstOrDefault(item => item.Type.Equals("Window", StringComparison.OrdinalIgnoreCase));
        title = string.IsNullOrWhiteSpace(main?.Text) ? title : main.Text;
        var width = main != null && main.Width > 0 ? main.Width : CanvasWidth;
        var height = main != null && main.Height > 0 ? main.Height : CanvasHeight;
        // The header lines start with "//", so Parse skips them when the file is read back.
        var builder = new StringBuilder("// Craft++ Interface (.cpf)\n// Text skin syntax; coordinates are in pixels from the top-left.\n\n");
        // Without a main window, or with an empty main window, the line gets resizable and
        // minimizable defaults and a black background.
        var windowProperties = string.IsNullOrWhiteSpace(main?.Properties) ? "can-resize=true;can-minimize=true" : main.Properties;
        var mainBackground = string.IsNullOrWhiteSpace(main?.Background) ? "#000000" : main.Background;
        // Rejects oversized input from an estimate before the line string is built.
        EnsureLineInputBound(title, mainBackground, windowProperties);
        // The main record is always named "main", so re-parsing it yields a Window control with Id
        // "main".
        var windowLine = $"main = Window(title=\"{Escape(title)}\";size={width.ToString("0.##", CultureInfo.InvariantCulture)}x{height.ToString("0.##", CultureInfo.InvariantCulture)};min-size=400x300;background-color={mainBackground};is-default=true;titlebar=true;macro=default;{windowProperties})";
        AppendBoundedLine(builder, windowLine);
        var counter = 0;
        // "main" is reserved so no other control can take that name.
        var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "main" };
        foreach (var element in materialized.Where(item => !item.Type.Equals("Window", StringComparison.OrdinalIgnoreCase)))
        {
            EnsureLineInputBound(element.Id, element.Type, element.Text, element.Source, element.Background, element.Properties);
            // The reverse of Parse's mapping: Checkbox and Radio go back to button, Panel and
            // unknown types to child, and Tabs to tab.
            var kind = element.Type.ToLowerInvariant() switch
            {
                "map" => "map",
                "output" => "output",
                "button" => "button",
                "checkbox" => "button",
                "radio" => "button",
                "input" => "input",
                "label" => "label",
                "panel" => "child",
                "child" => "child",
                "tabs" => "tab",
                "bar" => "bar",
                "select" => "select",
                "macro" => "macro",
                "image" => "image",
                "grid" => "grid",
                "menu" => "menu",
                "info" => "info",
                "window" or "subwindow" => "window",
                "browser" => "browser",
                _ => "child"
            };
            // The counter advances for every written control, so a blank Id on the third control,
            // a label, falls back to "label3".
            var fallback = kind + (++counter).ToString(CultureInfo.InvariantCulture);
            var name = MakeUniqueId(element.Id, fallback, usedIds);
            var values = ParseProperties(element.Properties);
            // Forces button-type to match the Type, overriding any stale value carried in
            // Properties.
            if (element.Type.Equals("Checkbox", StringComparison.OrdinalIgnoreCase)) values["button-type"] = "checkbox";
            else if (element.Type.Equals("Radio", StringComparison.OrdinalIgnoreCase)) values["button-type"] = "radio";
            // Keep the rectangle, visibility, and text on the skin's single control record so an exported file round-trips.
            var visible = bool.TryParse(values.GetValueOrDefault("is-visible", "true"), out var parsedVisible) ? parsedVisible ? "true" : "false" : "true";
            var controlProperties = $"pos={element.Left.ToString("0.##", CultureInfo.InvariantCulture)},{element.Top.ToString("0.##", CultureInfo.InvariantCulture)};size={element.Width.ToString("0.##", CultureInfo.InvariantCulture)}x{element.Height.ToString("0.##", CultureInfo.InvariantCulture)};is-visible={visible}";
            if (!string.IsNullOrEmpty(element.Text))
            {
                // SubWindow text goes under title because Parse reads title before text for
                // windows.
                var textKey = element.Type.Equals("SubWindow", StringComparison.OrdinalIgnoreCase) ? "title" : "text";
                controlProperties += $";{textKey}=\"{Escape(element.Text)}\"";
            }
            if (!string.IsNullOrEmpty(element.Background)) controlProperties += $";background-color={element.Background}";
            if (!string.IsNullOrEmpty(element.Source)) controlProperties += $";macro=\"{Escape(element.Source)}\"";
            // Preserve the remaining control properties.
            foreach (var pair in values.Where(pair => !pair.Key.Equals("is-visible", StringComparison.OrdinalIgnoreCase)))
                controlProperties += ";" + FormatProperty(pair.Key, pair.Value);
            // Capitalizes the kind, e.g. "child" becomes "Child"; Parse accepts either case.
            AppendBoundedLine(builder, $"{name} = {char.ToUpperInvariant(kind[0]) + kind[1..]}({controlProperties})");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Appends one line and its newline only if both the line limit and the document limit still
    /// hold.
    /// </summary>
    static void AppendBoundedLine(StringBuilder builder, string line)
    {
        if (line.Length > MaximumLineCharacters)
            throw new FormatException($"A CPF output line exceeds the {MaximumLineCharacters / (1024 * 1024)} MiB line limit.");
        var newLineCount = System.Environment.NewLine.Length;
        // The long cast keeps the sum from overflowing int before the comparison.
        if ((long)builder.Length + line.Length + newLineCount > MaximumDocumentCharacters)
            throw new FormatException($"CPF documents are limited to {MaximumDocumentCharacters / (1024 * 1024)} MiB of text.");
        builder.AppendLine(line);
    }

    /// <summary>
    /// Estimates the worst-case output line length from the raw inputs and throws before
    /// formatting.
    /// </summary>
    static void EnsureLineInputBound(params string[] values)
    {
        // Escaping can at most double quote/backslash characters; retain room for keywords and control type.
        var estimated = 512L;
        foreach (var value in values) estimated += (value?.Length ?? 0) * 2L;
        if (estimated > MaximumLineCharacters)
            throw new FormatException($"A CPF output control exceeds the {MaximumLineCharacters / (1024 * 1024)} MiB line limit.");
    }

    /// <summary>
    /// Strips characters other than letters, digits, '_' and '-', falls back when nothing is left,
    /// and prefixes '_' when the first character is not a letter. On a collision it appends 2, 3
    /// and so on; for example "1 btn" becomes "_1btn", and then "_1btn2" if that name is taken. The
    /// name is added to usedIds as a side effect.
    /// </summary>
    static string MakeUniqueId(string candidate, string fallback, HashSet<string> usedIds)
    {
        var cleaned = Regex.Replace(string.IsNullOrWhiteSpace(candidate) ? fallback : candidate.Trim(), @"[^\p{L}\p{N}_-]", "");
        if (cleaned.Length == 0) cleaned = fallback;
        if (!char.IsLetter(cleaned[0]) && cleaned[0] != '_') cleaned = "_" + cleaned;
        var unique = cleaned;
        var suffix = 2;
        while (!usedIds.Add(unique)) unique = cleaned + suffix++.ToString(CultureInfo.InvariantCulture);
        return unique;
    }

    /// <summary>
    /// Blank text returns the defaults. Otherwise the text must split into exactly two
    /// invariant-culture numbers, so "1,2,3" or "1;2" throws. NumberStyles.Float permits
    /// surrounding spaces, so "10, 20" parses.
    /// </summary>
    static (double, double) ParsePair(string text, double defaultX, double defaultY, params char[] separators)
    {
        if (string.IsNullOrWhiteSpace(text)) return (defaultX, defaultY);
        var parts = text.Split(separators);
        if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
            !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            throw new FormatException("Expected two numeric values separated by the correct delimiter.");
        return (x, y);
    }

    /// <summary>
    /// Splits on ';' or '&amp;' outside quotes and drops empty pieces. Quotes and backslashes stay
    /// in each piece for Unescape to remove, and a backslash escapes the next character only inside
    /// quotes.
    /// </summary>
    static IEnumerable<string> SplitProperties(string body)
    {
        var current = new StringBuilder();
        var quoted = false;
        var escaped = false;
        foreach (var c in body)
        {
            if (escaped)
            {
                current.Append(c);
                escaped = false;
            }
            else if (c == '\\' && quoted)
            {
                current.Append(c);
                escaped = true;
            }
            else if (c == '"')
            {
                quoted = !quoted;
                current.Append(c);
            }
            else if (!quoted && c is '&' or ';')
            {
                if (current.Length > 0) yield return current.ToString();
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }
        // Because this is an iterator, earlier pieces have already been yielded when this throws.
        if (quoted) throw new FormatException("Unterminated quoted CPF property value.");
        if (current.Length > 0) yield return current.ToString();
    }

    /// <summary>
    /// Does the same splitting and unescaping as Parse's inner loop, but has no property-count
    /// limit and skips pieces whose key is blank.
    /// </summary>
    public static Dictionary<string, string> ParseProperties(string serialized)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(serialized)) return result;
        foreach (var pair in SplitProperties(serialized))
        {
            var separator = pair.IndexOf('=');
            if (separator <= 0) continue;
            var key = pair[..separator].Trim();
            if (key.Length == 0) continue;
            result[key] = Unescape(pair[(separator + 1)..].Trim());
        }
        return result;
    }

    static string FormatProperties(IEnumerable<KeyValuePair<string, string>> values) =>
        string.Join(";", values.Select(pair => FormatProperty(pair.Key, pair.Value)));

    /// <summary>
    /// Quotes the value when it contains a separator, quote, backslash or line break, or has
    /// leading or trailing spaces that parsing would trim. For example, `a;b` is written as
    /// `key="a;b"`.
    /// </summary>
    public static string FormatProperty(string key, string value)
    {
        return value.IndexOfAny(new[] { ';', '&', '"', '\\', '\r', '\n' }) >= 0 || value.StartsWith(' ') || value.EndsWith(' ')
            ? key + "=\"" + Escape(value) + "\"" : key + "=" + value;
    }

    /// <summary>
    /// Line breaks become spaces so a record always stays on one line; multi-line text does not
    /// round-trip exactly.
    /// </summary>
    static string Escape(string value) => value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");

    /// <summary>
    /// Trims the value, removes one pair of surrounding quotes, then drops each backslash and keeps
    /// the character after it; unquoted values are unescaped too. For example, `"say \"hi\""`
    /// becomes `say "hi"`.
    /// </summary>
    static string Unescape(string value)
    {
        value = value.Trim();
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"') value = value[1..^1];
        var builder = new StringBuilder(value.Length);
        var escaping = false;
        foreach (var character in value)
        {
            if (escaping) { builder.Append(character); escaping = false; }
            else if (character == '\\') escaping = true;
            else builder.Append(character);
        }
        // A lone trailing backslash is kept literally.
        if (escaping) builder.Append('\\');
        return builder.ToString();
    }
}
