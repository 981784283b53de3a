/*
 * Keeps process-wide static maps from a window id to its HTML and to its mob id. SetWindow
 * overwrites both entries, RemoveWindow deletes both, and the lookups read only the HTML map.
 */
namespace codelanguage;

public class BrowserService
{
    private static readonly Dictionary<string, string> _windows = new();
    private static readonly Dictionary<string, string> _windowMobs = new();

    public static void SetWindow(string windowId, string html, string mobId)
    {
        _windows[windowId] = html;
        _windowMobs[windowId] = mobId;
    }

    public static string? GetWindow(string windowId)
    {
        _windows.TryGetValue(windowId, out var html);
        return html;
    }

    public static string? RemoveWindow(string windowId)
    {
        if (_windows.Remove(windowId, out var html))
        {
            _windowMobs.Remove(windowId);
            return html;
        }
        return null;
    }

    /// <summary>
    /// Returns a copy of the keys, so callers can keep the list while windows are added or removed.
    /// </summary>
    public static IReadOnlyList<string> GetAllWindowIds() => new List<string>(_windows.Keys);

    public static bool WindowExists(string windowId) => _windows.ContainsKey(windowId);
}
