/*
 * Stores a tree of named nodes, each holding key/value pairs in Values and named sub-nodes in
 * Children. It converts to and from two formats. In JSON, a child is written as an object tagged
 * "type":"savefile" whose "data" holds the child's own JSON. In the bracketed export text, nested
 * children become sections with slash-joined paths. Both loaders clear the node first, and Get<T>
 * converts stored values on read.
 */
using System.Text.Json;
using System.Globalization;

namespace codelanguage;

/// <summary>
/// Innere Datenstruktur eines Savefiles. Enthält Variablen und verschachtelte Ordner.
/// Unterstützt JSON-Serialisierung für Speicher-/Ladeoperationen.
/// </summary>
public class SavefileData
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Holds strings, numbers, bools, and the lists and dictionaries built from JSON, or whatever
    /// callers pass to Set.
    /// </summary>
    public Dictionary<string, object> Values { get; set; } = new();
    public Dictionary<string, SavefileData> Children { get; set; } = new();

    public SavefileData() { }
    public SavefileData(string name) { Name = name; }

    // --- API ---
    public void Set(string key, object value)
    {
        // Passing null removes the key, so a later Get returns null because the key is absent, not
        // because a null was stored.
        if (value == null) Values.Remove(key);
        else Values[key] = value;
    }

    public object? Get(string key)
    {
        return Values.TryGetValue(key, out var v) ? v : null;
    }

    /// <summary>
    /// An exact type match is returned as is; otherwise the value is converted, and any conversion
    /// exception yields default. Example: stored string "42" with T=int goes through
    /// Convert.ChangeType and gives 42; stored int 3 with T=long goes through the JSON round trip
    /// "3" and gives 3L.
    /// </summary>
    public T? Get<T>(string key)
    {
        if (Values.TryGetValue(key, out var v) && v is T typed)
            return typed;
        if (Values.TryGetValue(key, out var raw) && raw != null)
        {
            try
            {
                // For T=int? this is int, because Convert.ChangeType cannot target a Nullable type
                // directly.
                var targetType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (raw is CraftValue craftValue)
                {
                    return targetType == typeof(string)
                        ? (T)(object)craftValue.ToText()
                        : targetType == typeof(bool)
                            ? (T)(object)craftValue.ToBool()
                            : (T)Convert.ChangeType(craftValue.ToNumber(), targetType, CultureInfo.InvariantCulture);
                }

                if (raw is string text && targetType != typeof(string))
                    return (T)Convert.ChangeType(text, targetType, CultureInfo.InvariantCulture);

                return JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(raw));
            }
            catch
            {
                // Fall through to the Savefile default below.
            }
        }
        return default;
    }

    /// <summary>
    /// Returns the existing child when the name is already present, so repeated calls reuse one
    /// node; FromExportText relies on this to walk section paths.
    /// </summary>
    public SavefileData CreateChild(string name)
    {
        if (!Children.TryGetValue(name, out var child))
        {
            child = new SavefileData(name);
            Children[name] = child;
        }
        return child;
    }

    public SavefileData? GetChild(string name)
    {
        return Children.TryGetValue(name, out var child) ? child : null;
    }

    // --- JSON ---
    public void FromJson(JsonElement element)
    {
        // Clearing first makes loading replace the node's contents rather than merge into them.
        Values.Clear();
        Children.Clear();
        foreach (var prop in element.EnumerateObject())
        {
            // Only objects tagged "type":"savefile" become children; any other object is stored in
            // Values as a dictionary.
            if (prop.Value.ValueKind == JsonValueKind.Object &&
                prop.Value.TryGetProperty("type", out var t) &&
                t.GetString() == "savefile")
            {
                var child = new SavefileData(prop.Name);
                // Prefer nested "data" property if it's an object
                if (prop.Value.TryGetProperty("data", out var innerData) && innerData.ValueKind == JsonValueKind.Object)
                {
                    child.FromJson(innerData);
                }
                else
                {
                    // Without an object-valued "data", the tagged object itself is parsed, so the
                    // child also gets a value "type" = "savefile".
                    child.FromJson(prop.Value);
                }
                Children[prop.Name] = child;
            }
            else
            {
                object? value = JsonElementToObject(prop.Value);
                // JsonElementToObject returns null only for a JSON null, so a top-level null is
                // stored as the text "null".
                Values[prop.Name] = value ?? prop.Value.GetRawText();
            }
        }
    }

    private static object? JsonElementToObject(JsonElement element)
    {
        // Numbers try int, then long, then double: 5 becomes int, 3000000000 becomes long, and 1.5
        // becomes double.
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.TryGetInt32(out var i) ? i :
                element.TryGetInt64(out var l) ? l :
                element.TryGetDouble(out var d) ? d : element.GetRawText(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Array => element.EnumerateArray().Select(JsonElementToObject).ToList(),
            JsonValueKind.Object => element.EnumerateObject()
                .ToDictionary(property => property.Name, property => JsonElementToObject(property.Value)),
            JsonValueKind.Null => null,
            _ => element.GetRawText()
        };
    }

    public string ToJson()
    {
        // The writer is disposed, which flushes it, in the inner using before stream.ToArray reads
        // the bytes.
        using var stream = new System.IO.MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var kvp in Values)
            {
                writer.WritePropertyName(kvp.Key);
                WriteValue(writer, kvp.Value);
            }
            foreach (var kvp in Children)
            {
                writer.WritePropertyName(kvp.Key);
                writer.WriteStartObject();
                writer.WriteString("type", "savefile");
                writer.WritePropertyName("data");
                // The child's JSON is built recursively and inserted unchanged under "data", which
                // is the shape FromJson reads first.
                writer.WriteRawValue(kvp.Value.ToJson());
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// The string case must come before the IEnumerable case. Lists and string-keyed dictionaries
    /// from JsonElementToObject are written back as arrays and objects, and any other type is
    /// written as its ToString text, so it reloads as a string.
    /// </summary>
    private static void WriteValue(Utf8JsonWriter writer, object value)
    {
        switch (value)
        {
            case string s:
                writer.WriteStringValue(s);
                break;
            case int i:
                writer.WriteNumberValue(i);
                break;
            case long l:
                writer.WriteNumberValue(l);
                break;
            case float f:
                writer.WriteNumberValue(f);
                break;
            case double d:
                writer.WriteNumberValue(d);
                break;
            case bool b:
                writer.WriteBooleanValue(b);
                break;
            case IEnumerable<object?> values:
                writer.WriteStartArray();
                foreach (var item in values)
                {
                    if (item == null) writer.WriteNullValue();
                    else WriteValue(writer, item);
                }
                writer.WriteEndArray();
                break;
            case IDictionary<string, object?> map:
                writer.WriteStartObject();
                foreach (var item in map)
                {
                    writer.WritePropertyName(item.Key);
                    if (item.Value == null) writer.WriteNullValue();
                    else WriteValue(writer, item.Value);
                }
                writer.WriteEndObject();
                break;
            default:
                writer.WriteStringValue(value?.ToString() ?? "");
                break;
        }
    }

    // --- Craft text export (Export/Import) ---
    public string ToExportText()
    {
        var sb = new System.Text.StringBuilder();
        // Top-level values are written one per tab-indented line between [list] and [/list],
        // followed by one section per child.
        sb.AppendLine("[list]");
        foreach (var kvp in Values)
            sb.AppendLine($"\t{kvp.Key} = {EscapeValue(kvp.Value)}");
        foreach (var child in Children)
            AppendSection(sb, child.Key, child.Value);
        sb.AppendLine("[/list]");
        return sb.ToString();
    }

    private static void AppendSection(System.Text.StringBuilder sb, string path, SavefileData data)
    {
        // Nested sections carry the full path: a child "b" of "a" gets the header "[a/b]".
        sb.AppendLine($"\t[{path}]");
        foreach (var cv in data.Values)
            sb.AppendLine($"\t\t{cv.Key} = {EscapeValue(cv.Value)}");
        foreach (var child in data.Children)
            AppendSection(sb, path + "/" + child.Key, child.Value);
    }

    public void FromExportText(string text)
    {
        Values.Clear();
        Children.Clear();
        SavefileData? section = null;
        bool inList = false;
        // Trim on each line also strips a trailing '\r' left by Windows line endings.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line == "[list]") { inList = true; continue; }
            if (line == "[/list]") { inList = false; section = null; continue; }
            // "[list]" and "[/list]" are handled above, so only other bracketed lines reach here.
            // The path is walked from the root with CreateChild, so "[a/b]" reaches or creates a
            // and then b.
            if (line.StartsWith("[") && line.EndsWith("]") && inList)
            {
                section = this;
                foreach (var part in line[1..^1].Split('/')) section = section.CreateChild(part);
            }
            else if (inList && line.Contains("=") && !line.StartsWith("[") && !line.StartsWith("/"))
            {
                // The split is at the first '=', so the value may itself contain '='. Lines before
                // any section header go to the root, and lines outside [list] are ignored.
                int eq = line.IndexOf('=');
                string key = line[..eq].Trim();
                string val = line[(eq + 1)..].Trim();
                (section ?? this).Values[key] = UnescapeValue(val);
            }
        }
    }

    private static string EscapeValue(object value)
    {
        // Strings are wrapped in double quotes so UnescapeValue returns them as strings rather
        // than parsing them as numbers or bools.
        return value switch
        {
            string s => $"\"{s}\"",
            bool b => b ? "true" : "false", // apart from the numbers 1 and 0
            _ => value?.ToString() ?? "0"
        };
    }

    private static object UnescapeValue(string value)
    {
        // The checks run in this order: quoted text, then true/false, then int, then float, and
        // finally the bare text. Example: "7" gives int 7, and "2.5" gives float 2.5f, so a double
        // written out reloads as a float.
        value = value.Trim();
        if (value.StartsWith("\"") && value.EndsWith("\""))
            return value[1..^1];
        if (value == "true") return true;
        if (value == "false") return false;
        if (int.TryParse(value, out var i)) return i;
        if (float.TryParse(value, out var f)) return f;
        return value;
    }
}
