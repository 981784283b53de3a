/*
 * Bridges script-level /database and /database/query objects to a host-chosen adapter.
 * TryInvokeProc dispatches each proc by its lowercased name and keeps a ConnectionState or
 * QueryState in the object's RawValue. Outcomes are mirrored into the vars error, error_msg, rows,
 * rows_affected, columns and current_row. A query builds up text and parameters through New and
 * Add. Execute then runs it on the connection it was created from, on a passed database object, or
 * on a connection it opens itself from a text argument, which the query then owns and closes
 * later. The adapter slot is static state shared under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace codelanguage;

/// <summary>
/// Adapters may also implement this to report a numeric code for a failing handle, but SetError
/// asks for it only when the error message is non-empty.
/// </summary>
public interface IByondDatabaseErrors { int GetErrorCode(object? queryOrConnection); }

/// <summary>BYOND database bridge. Provider access is host-selected.</summary>
public static class DatabaseRuntime
{
    /// <summary>
    /// The adapter is captured when the connection opens, so later changes to the static Adapter do
    /// not affect this connection. Closed stops the handle from being closed twice.
    /// </summary>
    sealed class ConnectionState { public required IByondDatabaseAdapter Adapter { get; init; } public required object Handle { get; init; } public bool Closed { get; set; } }
    /// <summary>
    /// OwnsConnection is set only when Execute opened the connection from a text argument. Executed
    /// tells Add to start a new statement instead of appending.
    /// </summary>
    sealed class QueryState { public ConnectionState? Connection { get; set; } public bool OwnsConnection { get; set; } public object? Handle { get; set; } public bool Executed { get; set; } public string Text { get; set; } = ""; public List<CraftValue> Parameters { get; } = []; }
    static readonly object Sync = new();
    /// <summary>
    /// Defaults to SQLite. A host may set this to null, and then opening a database only records an
    /// error.
    /// </summary>
    static IByondDatabaseAdapter? _adapter = new SqliteByondDatabaseAdapter();

    /// <summary>
    /// Reads and writes take the same Sync lock that TryGetAdapter uses.
    /// </summary>
    public static IByondDatabaseAdapter? Adapter { get => Locked(() => _adapter); set => Locked(value, item => _adapter = item); }
    public static bool TryGetAdapter(out IByondDatabaseAdapter? adapter) { lock (Sync) { adapter = _adapter; return adapter is not null; } }

    /// <summary>
    /// Returns false for non-database objects and unknown procs, so the caller can handle them;
    /// true means result is set. Error and ErrorMsg read the vars and default to 0 and "".
    /// </summary>
    public static bool TryInvokeProc(CraftValue obj, string procName, IReadOnlyList<CraftValue> args, out CraftValue result)
    {
        result = CraftValue.Null();
        if (!TypeRegistry.IsSubtypeOf(obj.Type, "/database")) return false;
        var key = procName.ToLowerInvariant();
        if (key == "error") { result = obj.GetVar("error") ?? CraftValue.FromNumber(0); return true; }
        if (key == "errormsg") { result = obj.GetVar("error_msg") ?? CraftValue.FromString(""); return true; }
        if (!TypeRegistry.IsSubtypeOf(obj.Type, "/database/query")) return InvokeDatabase(obj, key, args, out result);

        var state = obj.RawValue as QueryState;
        if (key == "new")
        {
            // Calling New again releases the old handle and any owned connection before starting
            // with empty state.
            if (state is not null) ReleaseQuery(state, true);
            state = new QueryState(); obj.RawValue = state;
            if (args.Count > 0) Append(state, args);
            ResetResultVars(obj); SetError(obj, "");
            result = obj; return true;
        }
        // A query used without New, such as one instantiated directly, gets a fresh empty state.
        state ??= new QueryState(); obj.RawValue = state;
        switch (key)
        {
            case "add":
                // After an Execute, Add starts over: executing "SELECT 1" and then calling
                // Add("SELECT 2") leaves the text "SELECT 2". Before any Execute, Add appends.
                if (state.Executed) { ReleaseQuery(state, false); state.Text = ""; state.Parameters.Clear(); state.Executed = false; }
                Append(state, args); ResetResultVars(obj); SetError(obj, ""); result = CraftValue.FromBool(true); return true;
            case "clear":
                // Unlike Del, Clear keeps even an owned connection open.
                ReleaseQuery(state, false); state.Text = ""; state.Parameters.Clear(); state.Executed = false; ResetResultVars(obj); SetError(obj, ""); result = CraftValue.FromBool(true); return true;
            case "del" or "close":
                ReleaseQuery(state, true); ResetResultVars(obj); SetError(obj, ""); result = CraftValue.FromBool(true); return true;
            case "execute":
                return Execute(obj, state, args, out result);
            case "rowsaffected":
                result = obj.GetVar("rows_affected") ?? CraftValue.FromNumber(0); return true;
            case "reset" or "nextrow" or "columns" or "getcolumn" or "getrowdata":
                // These procs report failure through the error vars and return 0 instead of
                // returning false.
                if (state.Handle is null || state.Connection is null || state.Connection.Closed) { SetError(obj, "Query has not been executed or its database is closed."); result = CraftValue.FromNumber(0); return true; }
                var adapter = state.Connection.Adapter;
                switch (key)
                {
                    case "nextrow":
                        var advanced = adapter.NextRow(state.Handle, out var row, out var nextError); SetError(obj, nextError, adapter, state.Handle);
                        obj.SetVar("current_row", advanced ? RowValue(row) : CraftValue.Null());
                        // rows counts successful NextRow calls since Execute or Reset, so three
                        // true calls leave rows at 3.
                        if (advanced) obj.SetVar("rows", CraftValue.FromNumber((obj.GetVar("rows")?.ToNumber() ?? 0) + 1));
                        result = CraftValue.FromBool(advanced); break;
                    case "columns":
                        var names = adapter.Columns(state.Handle);
                        // With an argument the index is 1-based. With names [id, name], Columns(2)
                        // gives "name", while Columns(0) or Columns(3) gives null.
                        if (args.Count == 0) result = CraftValue.FromList(names.Select(CraftValue.FromString).ToList());
                        else { var column = (int)args[0].ToNumber(); result = column >= 1 && column <= names.Count ? CraftValue.FromString(names[column - 1]) : CraftValue.Null(); } break;
                    case "getcolumn":
                        // A numeric or bool argument selects the column by 1-based index; any
                        // other argument selects it by name.
                        result = args.Count == 0 ? CraftValue.Null() : args[0].Type is "num" or "bool" ? adapter.GetColumn(state.Handle, (int)args[0].ToNumber()) : adapter.GetColumn(state.Handle, args[0].ToString()); break;
                    case "getrowdata":
                        result = RowValue(adapter.GetRowData(state.Handle)); break;
                    default:
                        // The only key left here is reset, which rewinds the handle and clears the
                        // row count.
                        adapter.Reset(state.Handle); obj.SetVar("current_row", CraftValue.Null()); obj.SetVar("rows", CraftValue.FromNumber(0)); SetError(obj, ""); result = CraftValue.FromBool(true); break;
                }
                return true;
            default:
                return false;
        }
    }

    static bool InvokeDatabase(CraftValue obj, string method, IReadOnlyList<CraftValue> args, out CraftValue result)
    {
        result = CraftValue.Null();
        var connection = obj.RawValue as ConnectionState;
        if (method is "new" or "connect" or "open")
        {
            // Reopening closes any open connection first. Clearing RawValue means a failed open
            // leaves the object with no connection.
            if (connection is not null && !connection.Closed) { connection.Adapter.Close(connection.Handle, out _); connection.Closed = true; }
            obj.RawValue = null;
            var connectionString = args.Count > 0 ? args[0].ToString() : "";
            obj.SetVar("connection", CraftValue.FromString(connectionString));
            if (!TryGetAdapter(out var adapter) || adapter is null) { SetError(obj, "Database access is disabled by the host."); return true; }
            var handle = adapter.Open(connectionString, out var error); SetError(obj, error, adapter, handle);
            // If the open fails, result stays null and the error vars hold the reason.
            if (handle is not null) { obj.RawValue = new ConnectionState { Adapter = adapter, Handle = handle }; result = obj; } return true;
        }
        if (method is "close" or "del")
        {
            var closed = true; var error = "";
            // Closing a database that was never opened, or is already closed, reports success. If
            // the adapter's close fails, Closed stays false so the close can be tried again.
            if (connection is not null && !connection.Closed) { closed = connection.Adapter.Close(connection.Handle, out error); if (closed) connection.Closed = true; }
            SetError(obj, error, connection?.Adapter, connection?.Handle); result = CraftValue.FromBool(closed); return true;
        }
        if (method != "query") return false;
        if (connection is null || connection.Closed) { SetError(obj, "Database connection is closed."); return true; }
        // The new query shares this connection without owning it, so deleting the query leaves the
        // database open.
        var query = TypeRegistry.Instantiate("/database/query", null)!;
        var state = new QueryState { Connection = connection }; Append(state, args); query.RawValue = state; result = query; return true;
    }

    static bool Execute(CraftValue obj, QueryState state, IReadOnlyList<CraftValue> args, out CraftValue result)
    {
        // Each call drops the previous handle and result vars. Executed is set even if the steps
        // below fail.
        result = CraftValue.FromBool(false); ReleaseQuery(state, false); ResetResultVars(obj); state.Executed = true;
        if (args.Count > 0)
        {
            // A new target replaces the old binding, closing the old connection first if this
            // query owned it.
            if (state.OwnsConnection && state.Connection is { Closed: false } owned) { owned.Adapter.Close(owned.Handle, out _); owned.Closed = true; }
            state.OwnsConnection = false; state.Connection = null;
            // A database object shares its ConnectionState. A text argument opens an owned
            // connection. Any other type, or text with no adapter, leaves Connection null, so the
            // check below reports an error.
            if (TypeRegistry.IsSubtypeOf(args[0].Type, "/database") && !TypeRegistry.IsSubtypeOf(args[0].Type, "/database/query")) state.Connection = args[0].RawValue as ConnectionState;
            else if (args[0].Type == "text" && TryGetAdapter(out var adapter) && adapter is not null)
            {
                var handle = adapter.Open(args[0].ToString(), out var error);
                if (handle is null) { SetError(obj, error, adapter); return true; }
                state.Connection = new ConnectionState { Adapter = adapter, Handle = handle }; state.OwnsConnection = true;
            }
        }
        if (state.Connection is null || state.Connection.Closed) { SetError(obj, "Execute() requires an open database or database filename."); return true; }
        var connection = state.Connection;
        // The handle is built from all the text and parameters gathered so far.
        state.Handle = connection.Adapter.CreateQuery(connection.Handle, state.Text, state.Parameters, out var queryError); if (state.Handle is null) { SetError(obj, queryError, connection.Adapter, connection.Handle); return true; }
        var success = connection.Adapter.Execute(state.Handle, out var rowsAffected, out var executeError); SetError(obj, executeError, connection.Adapter, state.Handle);
        // rows_affected is written even when execution fails.
        obj.SetVar("rows_affected", CraftValue.FromNumber(rowsAffected));
        if (success) obj.SetVar("columns", CraftValue.FromList(connection.Adapter.Columns(state.Handle).Select(CraftValue.FromString).ToList()));
        result = CraftValue.FromBool(success); return true;
    }

    static void Append(QueryState state, IReadOnlyList<CraftValue> args)
    {
        if (args.Count == 0) return;
        // Add("a", x, y) appends "a" to the text and x, y to the parameter list. Parameters keep
        // accumulating across calls.
        state.Text += args[0].ToString(); state.Parameters.AddRange(args.Skip(1));
    }

    static void ReleaseQuery(QueryState state, bool closeOwnedConnection)
    {
        // This closes the query handle through CloseQuery, whose default does nothing. The
        // connection stays open unless an owned one is being closed.
        if (state.Handle is not null && state.Connection is not null) state.Connection.Adapter.CloseQuery(state.Handle, out _);
        state.Handle = null;
        if (closeOwnedConnection && state.OwnsConnection && state.Connection is { Closed: false } owned) { owned.Adapter.Close(owned.Handle, out _); owned.Closed = true; }
    }

    static CraftValue RowValue(IReadOnlyDictionary<string, CraftValue> row)
    {
        var list = CraftValue.FromList();
        // Builds an associative list whose keys are the column names. A row {id: 1} becomes the
        // list ["id"] with id mapped to 1.
        foreach (var entry in row) { list.ListItems.Add(CraftValue.FromString(entry.Key)); list.ListAssociative[entry.Key] = entry.Value; }
        return list;
    }
    static void ResetResultVars(CraftValue obj) { obj.SetVar("rows_affected", CraftValue.FromNumber(0)); obj.SetVar("rows", CraftValue.FromNumber(0)); obj.SetVar("columns", CraftValue.FromList()); obj.SetVar("current_row", CraftValue.Null()); }
    /// <summary>
    /// An empty message gives code 0. Otherwise the adapter's code is used, raised to at least 1,
    /// and adapters without IByondDatabaseErrors give 1.
    /// </summary>
    static void SetError(CraftValue obj, string error, IByondDatabaseAdapter? adapter = null, object? handle = null) { var code = error.Length == 0 ? 0 : Math.Max(1, (adapter as IByondDatabaseErrors)?.GetErrorCode(handle) ?? 1); obj.SetVar("error", CraftValue.FromNumber(code)); obj.SetVar("error_msg", CraftValue.FromString(error)); }
    /// <summary>
    /// Wraps the adapter read and write so both run under Sync.
    /// </summary>
    static T Locked<T>(Func<T> read) { lock (Sync) return read(); }
    static void Locked(IByondDatabaseAdapter? value, Action<IByondDatabaseAdapter?> write) { lock (Sync) write(value); }
}
