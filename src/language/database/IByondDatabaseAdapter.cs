/*
 * Runs DM-style database calls on SQLite through Microsoft.Data.Sqlite, passing opaque object
 * handles back to callers. Open returns a SqliteConnection and CreateQuery wraps it in a private
 * Query state object. Execute rewrites anonymous '?' placeholders into named parameters, runs the
 * command and buffers the first result set's column names and rows as CraftValue arrays. NextRow,
 * GetColumn and GetRowData then read that buffer through a cursor without touching the database
 * again. The expected order is Open, CreateQuery or Add, Execute, then NextRow before any column
 * reads. Exceptions are caught and turned into false or null plus a message, and the error code is
 * kept on the query or, for other handles, in a per-async-flow last error that GetErrorCode picks
 * between.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace codelanguage
{
    public sealed class SqliteByondDatabaseAdapter : IByondDatabaseAdapter, IByondDatabaseErrors
    {
        /// <summary>
        /// AsyncLocal gives each async flow its own last-error value, so concurrent callers do not
        /// overwrite each other's codes.
        /// </summary>
        private readonly AsyncLocal<int> _lastError = new AsyncLocal<int>();

        /// <summary>
        /// Per-query state: accumulated SQL text and arguments, plus the buffered results of the
        /// last successful Execute.
        /// </summary>
        private sealed class Query
        {
            public required SqliteConnection Connection { get; init; }
            public string Text { get; set; } = "";
            public List<CraftValue> Parameters { get; } = new List<CraftValue>();
            public List<string> Names { get; } = new List<string>();
            public List<CraftValue[]> Rows { get; } = new List<CraftValue[]>();
            /// <summary>
            /// A value of -1 means before the first row and Rows.Count means past the last one;
            /// reads are valid only between the two.
            /// </summary>
            public int Position { get; set; } = -1;
            public bool Executed { get; set; }
            public bool Closed { get; set; }
            public int ErrorCode { get; set; }
        }

        public object Open(string connectionString, out string error)
        {
            SqliteConnection connection = null;
            try
            {
                string source = connectionString;
                // An empty or whitespace string opens an in-memory database.
                if (string.IsNullOrWhiteSpace(source))
                    source = ":memory:";
                // Relative paths resolve against the context's ResourceRoot, or the current
                // directory when there is no context, so "data/x.db" under root R becomes the full
                // path of R/data/x.db.
                if (source != ":memory:" && !System.IO.Path.IsPathRooted(source))
                    source = System.IO.Path.GetFullPath(System.IO.Path.Combine(BuiltinProcs.CurrentContext?.ResourceRoot ?? System.IO.Directory.GetCurrentDirectory(), source));
                // ReadWriteCreate creates a missing file, Pooling off makes Dispose really close
                // the file, and DefaultTimeout is the command timeout in seconds.
                var builder = new SqliteConnectionStringBuilder
                {
                    DataSource = source,
                    Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate,
                    Pooling = false,
                    DefaultTimeout = 5
                };
                connection = new SqliteConnection(builder.ToString());
                connection.Open();
                _lastError.Value = 0;
                error = "";
                return connection;
            }
            catch (Exception exception)
            {
                // Disposes a connection that was built but failed to open, so a failed Open leaves
                // no handle behind.
                connection?.Dispose();
                SetError(exception);
                error = exception.Message;
                return null;
            }
        }

        /// <summary>
        /// A handle that is not a SqliteConnection, or null, raises an exception here; the catch
        /// turns it into a false return with code 1.
        /// </summary>
        public bool Close(object connection, out string error)
        {
            try
            {
                ((SqliteConnection)connection).Dispose();
                _lastError.Value = 0;
                error = "";
                return true;
            }
            catch (Exception exception)
            {
                SetError(exception);
                error = exception.Message;
                return false;
            }
        }

        public object CreateQuery(object connection, string text, IReadOnlyList<CraftValue> parameters, out string error)
        {
            // A null, wrong-typed or closed connection is rejected without an exception and
            // records code 21.
            if (!(connection is SqliteConnection sqliteConnection) || sqliteConnection.State != ConnectionState.Open)
            {
                _lastError.Value = 21;
                error = "Database connection is closed.";
                return null;
            }

            var query = new Query { Connection = sqliteConnection, Text = text };
            // The arguments are copied into the query's own list; a null list makes AddRange
            // throw, and that exception is not caught here.
            query.Parameters.AddRange(parameters);
            error = "";
            _lastError.Value = 0;
            return query;
        }

        public bool Execute(object query, out int rowsAffected, out string error)
        {
            // Old results and the cursor are discarded first, so nothing stale stays readable if
            // this run fails.
            var state = (Query)query;
            state.Rows.Clear();
            state.Names.Clear();
            state.Position = -1;
            rowsAffected = 0;

            try
            {
                if (state.Closed || state.Connection.State != ConnectionState.Open)
                    throw new InvalidOperationException("Database connection or query is closed.");
                if (string.IsNullOrWhiteSpace(state.Text))
                    throw new InvalidOperationException("Query text is empty.");

                using SqliteCommand command = state.Connection.CreateCommand();
                // Placeholders are numbered in order of appearance and bound in list order, so "a
                // = ? AND b = ?" with [x, y] binds $craft0 to x and $craft1 to y.
                command.CommandText = BindPlaceholders(state.Text, state.Parameters.Count);
                for (int index = 0; index < state.Parameters.Count; index++)
                    command.Parameters.AddWithValue($"$craft{index}", ToSqlValue(state.Parameters[index]));

                using SqliteDataReader reader = command.ExecuteReader();
                // Only the first result set that has columns is buffered. For "INSERT ...; SELECT
                // ...", the INSERT reports no columns and the SELECT rows are captured.
                bool capturedResult = false;
                do
                {
                    if (reader.FieldCount > 0 && !capturedResult)
                    {
                        for (int index = 0; index < reader.FieldCount; index++)
                            state.Names.Add(reader.GetName(index));

                        while (reader.Read())
                        {
                            var values = new CraftValue[reader.FieldCount];
                            for (int index = 0; index < values.Length; index++)
                                values[index] = FromSqlValue(reader.GetValue(index));
                            state.Rows.Add(values);
                        }

                        capturedResult = true;
                    }
                    else
                    {
                        // Later result sets are read to the end without being kept, so every
                        // statement in the text still runs.
                        while (reader.Read())
                        {
                        }
                    }
                }
                while (reader.NextResult());

                // Negative affected counts are clamped to zero.
                rowsAffected = Math.Max(0, reader.RecordsAffected);
                // Executed is what lets NextRow read; it is only set here after a successful run.
                state.Executed = true;
                state.ErrorCode = 0;
                _lastError.Value = 0;
                error = "";
                return true;
            }
            catch (Exception exception)
            {
                // On failure the buffers are emptied and the code is stored both on the query and
                // as the flow's last error.
                state.Rows.Clear();
                state.Names.Clear();
                state.ErrorCode = SetError(exception);
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Appends text and arguments. If the query was already executed or closed, everything is
        /// cleared first, so Add("SELECT 1") after an Execute gives exactly "SELECT 1". Text is
        /// joined with no separator.
        /// </summary>
        public bool Add(object query, string text, IReadOnlyList<CraftValue> parameters, out string error)
        {
            var state = (Query)query;
            if (state.Executed || state.Closed)
                Clear(state);

            state.Text += text;
            state.Parameters.AddRange(parameters);
            state.ErrorCode = 0;
            error = "";
            return true;
        }

        public void Clear(object query)
        {
            var state = (Query)query;
            state.Text = "";
            state.Parameters.Clear();
            state.Rows.Clear();
            state.Names.Clear();
            state.Position = -1;
            state.Executed = false;
            // Clearing also reopens a closed query, making the handle reusable.
            state.Closed = false;
            state.ErrorCode = 0;
        }

        /// <summary>
        /// Marks the query closed, so Execute throws and NextRow fails with code 21 until Clear or
        /// Add resets it.
        /// </summary>
        public bool CloseQuery(object query, out string error)
        {
            var state = (Query)query;
            state.Rows.Clear();
            state.Names.Clear();
            state.Position = -1;
            state.Closed = true;
            state.ErrorCode = 0;
            error = "";
            return true;
        }

        /// <summary>
        /// Advances the cursor and reports whether it landed on a row. With two rows, successive
        /// calls give Position 0 (true), 1 (true), 2 (false), then stay at 2 returning false with
        /// an empty row.
        /// </summary>
        public bool NextRow(object query, out IReadOnlyDictionary<string, CraftValue> row, out string error)
        {
            var state = (Query)query;
            error = "";
            state.ErrorCode = 0;
            if (!state.Executed || state.Closed)
            {
                state.ErrorCode = 21;
                error = "Query has not been executed or is closed.";
                row = new Dictionary<string, CraftValue>();
                return false;
            }

            // The cursor stops at Rows.Count, so repeated calls past the end cannot run it
            // further.
            if (state.Position < state.Rows.Count)
                state.Position++;
            row = GetRowData(state);
            return state.Position < state.Rows.Count;
        }

        public IReadOnlyList<string> Columns(object query)
        {
            var state = (Query)query;
            // Returns a copy, so callers cannot alter the stored column names.
            return state.Names.ToArray();
        }

        public CraftValue GetColumn(object query, string name)
        {
            var state = (Query)query;
            // Names match case-sensitively, and with duplicate column names the first match wins.
            int index = state.Names.FindIndex(column => string.Equals(column, name, StringComparison.Ordinal));
            if (state.Position < 0 || state.Position >= state.Rows.Count || index < 0)
                return CraftValue.Null();
            return state.Rows[state.Position][index];
        }

        /// <summary>
        /// Columns are one-based here: column 1 reads index 0, and 0 or anything beyond the column
        /// count gives null.
        /// </summary>
        public CraftValue GetColumn(object query, int column)
        {
            var state = (Query)query;
            if (state.Position < 0 || state.Position >= state.Rows.Count || column < 1 || column > state.Names.Count)
                return CraftValue.Null();
            return state.Rows[state.Position][column - 1];
        }

        /// <summary>
        /// Returns an empty map when the cursor is not on a row; for duplicate column names the
        /// later column's value overwrites the earlier one.
        /// </summary>
        public IReadOnlyDictionary<string, CraftValue> GetRowData(object query)
        {
            var state = (Query)query;
            var result = new Dictionary<string, CraftValue>(StringComparer.Ordinal);
            if (state.Position >= 0 && state.Position < state.Rows.Count)
            {
                for (int index = 0; index < state.Names.Count; index++)
                    result[state.Names[index]] = state.Rows[state.Position][index];
            }
            return result;
        }

        /// <summary>
        /// Rewinds to before the first row, so the next NextRow returns the first buffered row
        /// again without rerunning the SQL.
        /// </summary>
        public void Reset(object query)
        {
            ((Query)query).Position = -1;
        }

        /// <summary>
        /// A Query handle reports its own code, and any other handle falls back to the flow's last
        /// error.
        /// </summary>
        public int GetErrorCode(object handle)
        {
            return handle is Query query ? query.ErrorCode : _lastError.Value;
        }

        /// <summary>
        /// SQLite errors keep their SQLite error code; any other exception is reported as 1.
        /// </summary>
        private int SetError(Exception exception)
        {
            int code = exception is SqliteException sqliteException
                ? sqliteException.SqliteErrorCode
                : 1;
            _lastError.Value = code;
            return code;
        }

        /// <summary>
        /// Booleans become integer 1 or 0, raw byte arrays are passed as blobs, and all other types
        /// go in as their string form.
        /// </summary>
        private static object ToSqlValue(CraftValue value)
        {
            switch (value.Type)
            {
                case "null":
                    return DBNull.Value;
                case "num":
                    return value.ToNumber();
                case "bool":
                    return value.ToBool() ? 1L : 0L;
                default:
                    if (value.RawValue is byte[] data)
                        return data;
                    return value.ToString();
            }
        }

        /// <summary>
        /// Text stays a string, and blobs become a "file" value holding the bytes, which ToSqlValue
        /// turns back into a blob. Integers and reals become doubles, so very large integers can
        /// lose precision.
        /// </summary>
        private static CraftValue FromSqlValue(object value)
        {
            switch (value)
            {
                case DBNull _:
                    return CraftValue.Null();
                case string text:
                    return CraftValue.FromString(text);
                case byte[] data:
                    return new CraftValue("file") { RawValue = data };
                default:
                    return CraftValue.FromNumber(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Replaces each bare '?' with $craftN in order of appearance, leaving characters inside
        /// quotes, bracketed names and comments untouched.
        /// </summary>
        private static string BindPlaceholders(string sql, int parameterCount)
        {
            var builder = new System.Text.StringBuilder();
            int next = 0;
            char quote = '\0';
            bool lineComment = false, blockComment = false;

            for (int index = 0; index < sql.Length; index++)
            {
                char ch = sql[index];
                char next_ch = index + 1 < sql.Length ? sql[index + 1] : '\0';

                // A line comment runs up to a newline or carriage return, and everything in it is
                // copied as is.
                if (lineComment)
                {
                    builder.Append(ch);
                    if (ch == '\n' || ch == '\r') lineComment = false;
                    continue;
                }
                if (blockComment)
                {
                    builder.Append(ch);
                    if (ch == '*' && next_ch == '/')
                    {
                        builder.Append(next_ch);
                        index++;
                        blockComment = false;
                    }
                    continue;
                }
                // Inside a quote, a doubled quote character such as '' is an escape and keeps the
                // quote open. A ']' always closes a bracketed name, because doubling is not
                // treated as an escape there.
                if (quote != '\0')
                {
                    builder.Append(ch);
                    if (ch == quote)
                    {
                        if (next_ch == quote && quote != ']')
                        {
                            builder.Append(next_ch);
                            index++;
                        }
                        else quote = '\0';
                    }
                    continue;
                }

                if (ch == '-' && next_ch == '-')
                {
                    builder.Append("--");
                    index++;
                    lineComment = true;
                }
                else if (ch == '/' && next_ch == '*')
                {
                    builder.Append("/*");
                    index++;
                    blockComment = true;
                }
                else if (ch == '\'' || ch == '"' || ch == '`' || ch == '[')
                {
                    quote = ch == '[' ? ']' : ch;
                    builder.Append(ch);
                }
                else if (ch == '?' )
                {
                    // Numbered forms such as ?1 are rejected outright instead of being half
                    // rewritten.
                    if (char.IsDigit(next_ch))
                        throw new ArgumentException("Use anonymous '?' placeholders with positional DM arguments.");
                    builder.Append($"$craft{next++}");
                }
                else builder.Append(ch);
            }

            // Only placeholders outside quotes count, so "SELECT ?, '?'" needs exactly one
            // argument; a mismatch throws, and Execute turns that into a false return.
            if (next != parameterCount)
                throw new ArgumentException($"Query expects {next} parameter(s), received {parameterCount}.");
            return builder.ToString();
        }
    }
}
