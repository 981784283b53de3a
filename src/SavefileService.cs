/*
 * Keeps named save slots in memory and stores each one as JSON in a folder under the local
 * application-data directory. Open returns the cached SavefileData for a name or builds one,
 * loading its file when present; Save writes a slot back. Close drops a slot from the cache
 * without writing, so a later Save for that name returns false. Each path built from a name is
 * checked to resolve inside the save folder before it is read or written.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace codelanguage;

public class SavefileService
{
    /// <summary>
    /// The shared instance uses the default folder, which is created when the type is first used.
    /// </summary>
    public static SavefileService Current { get; } = new SavefileService(null);
    private readonly string _saveDirectory;
    private readonly Dictionary<string, SavefileData> _savefiles = new();
    private SavefileService(string? saveDirectory)
    {
        _saveDirectory = saveDirectory ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CraftPlusPlus", "Saves");
        Directory.CreateDirectory(_saveDirectory);
    }
    public SavefileData Open(string name)
    {
        if (_savefiles.TryGetValue(name, out SavefileData? existing))
            return existing;
        var savefile = new SavefileData(name);
        string savePath = GetSavePath(name);
        // A name that resolves outside the folder, such as one starting with ../, skips loading
        // and yields a fresh empty slot.
        if (IsInSaveDirectory(savePath) && File.Exists(savePath))
        {
            // Read or parse errors surface as InvalidDataException and leave the name uncached, so
            // a later Open tries the file again.
            try { var doc = JsonDocument.Parse(File.ReadAllText(savePath)); savefile.FromJson(doc.RootElement); }
            catch (System.Exception ex) { throw new InvalidDataException("Save file could not be loaded: " + name, ex); }
        }
        _savefiles[name] = savefile;
        return savefile;
    }
    public bool Close(string name)
    { return _savefiles.Remove(name); }
    public bool Save(string name)
    {
        if (!_savefiles.TryGetValue(name, out SavefileData? savefile))
            return false;
        try
        {
            string savePath = GetSavePath(name);
            if (!IsInSaveDirectory(savePath)) return false;
            string json = savefile.ToJson();
            File.WriteAllText(savePath, json);
            return true;
        }
        catch { return false; }
    }
    public void ExportText(string name, string filePath)
    {
        if (!_savefiles.TryGetValue(name, out SavefileData? savefile)) return;
        File.WriteAllText(filePath, savefile.ToExportText());
    }
    public void ImportText(string name, string filePath)
    {
        if (!File.Exists(filePath)) return;
        // Going through Open caches the slot and may first load it from JSON; read or parse errors
        // in the text are ignored, and the result reaches disk only after Save.
        var savefile = Open(name);
        try { string text = File.ReadAllText(filePath); savefile.FromExportText(text); }
        catch { }
    }
    private string GetSavePath(string name) { return Path.Combine(_saveDirectory, name + ".json"); }
    private bool IsInSaveDirectory(string path)
    {
        try
        {
            string baseDir = Path.GetFullPath(_saveDirectory);
            // The trailing separator stops a sibling folder such as Saves2 from passing the prefix
            // test; the comparison ignores case.
            if (!Path.EndsInDirectorySeparator(baseDir)) baseDir += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
