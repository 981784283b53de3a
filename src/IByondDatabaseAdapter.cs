using System.Collections.Generic;

namespace codelanguage;

/// <summary>Host separation point for SQLite, MySQL, or another ADO provider.</summary>
public interface IByondDatabaseAdapter
{
    object? Open(string connectionString, out string error);
    bool Close(object connection, out string error);
    object? CreateQuery(object connection, string text, IReadOnlyList<CraftValue> parameters, out string error);
    bool Execute(object query, out int rowsAffected, out string error);
    bool NextRow(object query, out IReadOnlyDictionary<string, CraftValue> row, out string error);
    IReadOnlyList<string> Columns(object query);
    CraftValue GetColumn(object query, string name);
    IReadOnlyDictionary<string, CraftValue> GetRowData(object query);
    void Reset(object query);

    bool Add(object query, string text, IReadOnlyList<CraftValue> parameters, out string error) { error = ""; return true; }

    void Clear(object query) { }

    /// <summary>Closes a prepared query without necessarily closing its database connection.</summary>
    bool CloseQuery(object query, out string error) { error = ""; return true; }

    /// <summary>Provider-neutral 1-based column fallback for typed column variables.</summary>
    CraftValue GetColumn(object query, int column)
    {
        var names = Columns(query);
        return column >= 1 && column <= names.Count ? GetColumn(query, names[column - 1]) : CraftValue.Null();
    }
}
