/*
 * Moves the variables of savefile objects between the running program and the stored save tree.
 * Both directions take the file name without extension from the object's "path" variable and open
 * that entry through SavefileService.Current. Loading copies in stored values only for keys the
 * object lacks, while syncing writes every associative entry and then saves. ToSavefileObject and
 * ToCraftValue convert between the two value models. An object whose type starts with "/" is
 * carried as a marker dictionary, which ToCraftValue turns back into an object.
 */
using System.Globalization;

namespace codelanguage;

public static class SavefileSync
{
    public static void LoadSavefileFromDisk(CraftValue sf)
    {
        if (!TypeRegistry.IsSubtypeOf(sf.Type, "/savefile")) return;
        var path = sf.GetVar("path")?.ToString();
        if (string.IsNullOrWhiteSpace(path)) return;
        var name = System.IO.Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrWhiteSpace(name)) return;
        var data = SavefileService.Current.Open(name);
        foreach (var kvp in data.Values)
            if (!sf.ListAssociative.ContainsKey(kvp.Key))
                sf.ListAssociative[kvp.Key] = ToCraftValue(kvp.Value);
    }

    public static void SyncSavefileToDisk(CraftValue sf)
    {
        if (!TypeRegistry.IsSubtypeOf(sf.Type, "/savefile")) return;
        var path = sf.GetVar("path")?.ToString();
        if (string.IsNullOrEmpty(path)) return;
        var data = SavefileService.Current.Open(System.IO.Path.GetFileNameWithoutExtension(path));
        foreach (var kvp in sf.ListAssociative)
            data.Set(kvp.Key, ToSavefileObject(kvp.Value));
        SavefileService.Current.Save(System.IO.Path.GetFileNameWithoutExtension(path));
    }

    internal static object? ToSavefileObject(CraftValue v)
    {
        return v.Type switch
        {
            "text" => v.ToString(),
            "num" => v.ToNumber(),
            "null" => null,
            "list" when v.ListAssociative.Count > 0 => v.ListAssociative.ToDictionary(
                kvp => kvp.Key, kvp => ToSavefileObject(kvp.Value)),
            "list" => v.ListItems.Select(ToSavefileObject).ToList(),
            _ when v.Type.StartsWith("/") => new Dictionary<string, object?>
            {
                ["__craft_value_type"] = v.Type,
                ["name"] = v.GetVar("name")?.ToString() ?? "",
                ["raw"] = v.RawValue,
            },
            _ => v.ToString()
        };
    }

    internal static CraftValue ToCraftValue(object? value)
    {
        // The marker dictionary written by ToSavefileObject is recognized before the general
        // dictionary case, which would otherwise turn it into a plain list.
        if (value is IDictionary<string, object> marked && marked.TryGetValue("__craft_value_type", out var marker) &&
            marker is string markerText && markerText.StartsWith("/", StringComparison.Ordinal))
        {
            var result = new CraftValue(markerText) { RawValue = marked.TryGetValue("raw", out var raw) ? raw : null };
            if (marked.TryGetValue("name", out var name) && name is not null)
                result.SetVar("name", CraftValue.FromString(name.ToString() ?? string.Empty));
            return result;
        }

        return value switch
        {
            null => CraftValue.Null(),
            bool b => CraftValue.FromBool(b),
            byte or short or int or long or float or double or decimal =>
                CraftValue.FromNumber(Convert.ToDouble(value, CultureInfo.InvariantCulture)),
            IDictionary<string, object> map => MapToCraftValue(map),
            IEnumerable<object> list => CraftValue.FromList(list.Select(ToCraftValue).ToList()),
            _ => CraftValue.FromString(value.ToString() ?? string.Empty)
        };
    }

    /// <summary>
    /// Each key goes into both the ordered items and the associative map: {"a": 1} yields the items
    /// ["a"] and the entry a → 1.
    /// </summary>
    private static CraftValue MapToCraftValue(IDictionary<string, object> map)
    {
        var result = CraftValue.FromList();
        foreach (var kvp in map)
        {
            result.ListItems.Add(CraftValue.FromString(kvp.Key));
            result.ListAssociative[kvp.Key] = ToCraftValue(kvp.Value);
        }

        return result;
    }
}
