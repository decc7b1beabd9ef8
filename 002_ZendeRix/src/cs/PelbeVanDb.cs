/*
 * Sends every database read and write of the program through one static class over MySqlConnector,
 * opening a new connection for each call. A call's connection string comes from its own argument,
 * else the innermost async-local override frame pushed by PushConnectionOverride or
 * PushArchiveOverride, else strProvider built from the settings; an archive frame makes the
 * transactional write paths throw before any connection opens. Reads map rows through the
 * reflection-based ReadRow, a caller's mapper or a DataTable, and turn failures into "", empty
 * tables or partial lists after Report records LastError. Writes commit in a transaction and keep
 * the last inserted id for a later bare LAST_INSERT_ID query. When data sync is on and no explicit
 * connection string was given, writes also queue their SQL text, with any parameters written in as
 * literals, in the syc outbox.
 */
using MySqlConnector;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// The data layer: every read and write of the program goes through here, over MySqlConnector.
    /// An empty connection string means the current database: the scope pushed by
    /// PushConnectionOverride/PushArchiveOverride, else the database settings (MainJSONt.json via
    /// SettingsModel._mySql / PelbeVanSettingsHelper.MySqlConnectionString).
    /// Reads return "" / an empty table / no rows on failure; writes return false.
    /// </summary>
    public static class PelbeVanDb
    {
        #region connection

        /// <summary>
        /// A pinned connection string; while it is null or empty, the getter below builds the
        /// string again on every read, so settings changes take effect on the next call.
        /// </summary>
        private static string? _provider;

        /// <summary>
        /// The connection string of the database the program works on. Set it to pin one; left
        /// unset it is built from the loaded database settings each time.
        /// </summary>
        public static string strProvider
        {
            get
            {
                // A pinned value wins over everything in the settings.
                if (!string.IsNullOrEmpty(_provider))
                    return _provider;
                // The temporary settings are used only when at least one of host or database is
                // set; an object with both empty falls through to the settings service.
                MySqlSettings? temp = SettingsModel._mySql?.MysqlTemp;
                if (temp != null && !(string.IsNullOrEmpty(temp.Host) && string.IsNullOrEmpty(temp.DataBase)))
                {
                    // ConvertZeroDatetime is set on the ShallowCopy result, not on temp, and only
                    // that result is passed to makeConnectionString.
                    MySqlSettings copy = temp.ShallowCopy();
                    copy.ConvertZeroDatetime = true;
                    return PelbeVanSettingsHelper.makeConnectionString(copy);
                }
                // The async settings helper is run on a pool thread and blocked on, so a property
                // getter can return it; a null result becomes "". With no service registered the
                // result is "", and NewConnection then throws.
                if (PelbeVanSettingsHelper2._currentService != null)
                    return Task.Run(() => PelbeVanSettingsHelper.MySqlConnectionString()).GetAwaiter().GetResult() ?? "";
                return "";
            }
            set => _provider = value;
        }

        /// <summary>
        /// One pushed scope; Parent points at the frame that was current when this one was pushed.
        /// </summary>
        private sealed class OverrideFrame
        {
            public string? ConnectionString;
            public bool Archive;
            public OverrideFrame? Parent;
        }

        /// <summary>
        /// AsyncLocal keeps the frame per async flow: awaited continuations and tasks started from
        /// the flow see it, while a value set inside a child task does not come back to the parent
        /// flow.
        /// </summary>
        private static readonly AsyncLocal<OverrideFrame?> _override = new();

        /// <summary>
        /// Restores exactly the frame captured at push time, not the Parent of whatever is current,
        /// so scopes must be disposed in reverse order of pushing, as nested using blocks do.
        /// </summary>
        private sealed class OverrideScope : IDisposable
        {
            private readonly OverrideFrame? _restore;
            private bool _done;
            public OverrideScope(OverrideFrame? restore) => _restore = restore;
            public void Dispose()
            {
                // A second Dispose does nothing, so it cannot put the captured frame back over a
                // scope pushed later.
                if (_done) return;
                _done = true;
                _override.Value = _restore;
            }
        }

        /// <summary>
        /// Points every read/write with no connection string of its own, in this async flow, at
        /// <paramref name="cs"/> until the scope is disposed. null points back at the live database.
        /// </summary>
        public static IDisposable PushConnectionOverride(string? cs)
        {
            // The previous frame is captured before the new one is set, so disposing the returned
            // scope brings it back.
            OverrideFrame? prev = _override.Value;
            // An empty cs is stored as null, so ResolveConnectionString falls through to
            // strProvider. That hides any outer frame's connection string, and Archive false lifts
            // an outer archive's view-only mode for the length of this scope.
            _override.Value = new OverrideFrame { ConnectionString = string.IsNullOrEmpty(cs) ? null : cs, Archive = false, Parent = prev };
            return new OverrideScope(prev);
        }

        /// <summary>As PushConnectionOverride, and the scope is view-only: writes are refused.</summary>
        public static IDisposable PushArchiveOverride(string cs)
        {
            // Same as PushConnectionOverride with Archive set; an empty cs still gives view-only
            // mode while reads go to strProvider.
            OverrideFrame? prev = _override.Value;
            _override.Value = new OverrideFrame { ConnectionString = string.IsNullOrEmpty(cs) ? null : cs, Archive = true, Parent = prev };
            return new OverrideScope(prev);
        }

        /// <summary>True while an archive database is being read: nothing may be written.</summary>
        public static bool IsViewOnlyMode => _override.Value?.Archive == true;

        /// <summary>The connection a call runs on: its own when given, else the scope's, else strProvider.</summary>
        public static string ResolveConnectionString(string? cs = "")
        {
            // An explicit string wins even inside an archive scope; view-only mode is still on
            // there, because IsViewOnlyMode reads the frame, not the string.
            if (!string.IsNullOrEmpty(cs))
                return cs;
            // Only the innermost frame is consulted; Parent is never walked, so a frame holding
            // null does not inherit an outer frame's connection.
            string? scoped = _override.Value?.ConnectionString;
            return !string.IsNullOrEmpty(scoped) ? scoped : strProvider;
        }

        /// <summary>Names the database the current scope reads (server and schema), for caches kept per database.</summary>
        public static string BranchScopeTag
        {
            get
            {
                // Resolved with an empty argument so the tag follows the current scope.
                string cs = ResolveConnectionString("");
                try
                {
                    // For example, a live scope over "Server=db1;Database=shop" gives
                    // "live|db1:3306/shop", because the builder reports its default port when none
                    // is set.
                    var b = new MySqlConnectionStringBuilder(cs);
                    return (IsViewOnlyMode ? "archive|" : "live|") + b.Server + ":" + b.Port + "/" + b.Database;
                }
                catch (Exception)
                {
                    // A string the builder cannot parse is used as it stands, so the tags still
                    // differ per connection.
                    return (IsViewOnlyMode ? "archive|" : "live|") + cs;
                }
            }
        }

        /// <summary>The current database as a small command runner (scalar and non-query).</summary>
        public static DbRunner Dbcon { get; } = new DbRunner();

        /// <summary>
        /// Unlike the methods below, the runner lets exceptions reach the caller and has no Report,
        /// transaction or sync-outbox step.
        /// </summary>
        public sealed class DbRunner
        {
            public async Task<int> ExecuteNonQueryAsync(string sql, string cs = "")
            {
                await using var conn = await OpenAsync(cs);
                await using var cmd = new MySqlCommand(sql, conn);
                return await cmd.ExecuteNonQueryAsync();
            }

            public async Task<object?> ExecuteScalarAsync(string sql, string cs = "")
            {
                await using var conn = await OpenAsync(cs);
                await using var cmd = new MySqlCommand(sql, conn);
                object? v = await cmd.ExecuteScalarAsync();
                // DBNull becomes null, so the generic form below returns default for a NULL
                // result.
                return v is DBNull ? null : v;
            }

            public async Task<T> ExecuteScalarAsync<T>(string sql, string cs = "")
            {
                object? v = await ExecuteScalarAsync(sql, cs);
                // For example, "SELECT COUNT(*) ..." yields a long 5, and ConvertTo turns it into
                // int 5 through Convert.ChangeType; a NULL result gives 0 for int and null for
                // string.
                return v == null ? default! : (T)ConvertTo(v, typeof(T))!;
            }
        }

        /// <summary>
        /// Every open path resolves here, so each one honours the scope and strProvider. The throw
        /// for an empty result lands in the callers' catch blocks and becomes an empty read or a
        /// false write.
        /// </summary>
        private static MySqlConnection NewConnection(string cs)
        {
            string resolved = ResolveConnectionString(cs);
            if (string.IsNullOrEmpty(resolved))
                throw new InvalidOperationException("No database connection is set.");
            return new MySqlConnection(resolved);
        }

        /// <summary>
        /// A connection whose open fails is disposed before the exception is rethrown, so the
        /// caller only ever owns a connection that opened.
        /// </summary>
        private static async Task<MySqlConnection> OpenAsync(string cs)
        {
            MySqlConnection conn = NewConnection(cs);
            try
            {
                await conn.OpenAsync();
                return conn;
            }
            catch
            {
                await conn.DisposeAsync();
                throw;
            }
        }

        /// <summary>
        /// Synchronous twin of OpenAsync, with the same dispose-on-failure rule.
        /// </summary>
        private static MySqlConnection Open(string cs)
        {
            MySqlConnection conn = NewConnection(cs);
            try
            {
                conn.Open();
                return conn;
            }
            catch
            {
                conn.Dispose();
                throw;
            }
        }

        /// <summary>
        /// A null dictionary adds nothing.
        /// </summary>
        private static void AddParameters(MySqlCommand cmd, IDictionary<string, object?>? parameters)
        {
            if (parameters == null) return;
            foreach (KeyValuePair<string, object?> p in parameters)
            {
                // Names without a prefix get "@": key "id" is sent as "@id", while "@id" and "?id"
                // are kept as given.
                string name = p.Key.StartsWith("@", StringComparison.Ordinal) || p.Key.StartsWith("?", StringComparison.Ordinal) ? p.Key : "@" + p.Key;
                // A null value is sent as DBNull, so the statement receives SQL NULL.
                cmd.Parameters.AddWithValue(name, p.Value ?? DBNull.Value);
            }
        }

        /// <summary>
        /// Called inside the write methods' try blocks, so in archive mode the throw becomes
        /// Report, a false or -1 result, and this message in LastError.
        /// </summary>
        private static void ThrowIfViewOnly(string sql)
        {
            if (IsViewOnlyMode)
                throw new InvalidOperationException("An archive database is open view-only; nothing can be written.");
        }

        /// <summary>The last database error, for callers that want the reason of a false/"" result.</summary>
        public static string LastError { get; private set; } = "";

        /// <summary>
        /// LastError is overwritten by each failure and is never reset on success, so it only
        /// describes the latest failure of any caller. The dialog appears only when show is true
        /// and a message service is registered, and a failing dialog is swallowed so the caller
        /// still gets its empty result.
        /// </summary>
        private static void Report(Exception ex, string sql, bool show)
        {
            LastError = ex.Message;
            System.Diagnostics.Debug.WriteLine("PelbeVanDb: " + ex.Message + Environment.NewLine + sql);
            if (!show || MessageBox2._currentService == null) return;
            try { MessageBox2._currentService.Debug(ex.Message + Environment.NewLine + sql, "Database"); }
            catch (Exception) { }
        }

        /// <summary>
        /// An empty msg shows nothing, which is how the default msg = "" of the write methods stays
        /// silent.
        /// </summary>
        private static void Notify(string msg)
        {
            if (string.IsNullOrEmpty(msg) || MessageBox2._currentService == null) return;
            try { MessageBox2._currentService.ShowS(msg); }
            catch (Exception) { }
        }

        /// <summary>
        /// The database is swapped on the resolved string, so the scope's connection or strProvider
        /// keeps its server and credentials. For example, a resolved "Server=a;Database=live" with
        /// database "hist" gives "Server=a;Database=hist". The result is explicit, so later steps
        /// do not resolve it again.
        /// </summary>
        private static string WithDatabase(string cs, string database)
        {
            if (string.IsNullOrEmpty(database)) return cs;
            var b = new MySqlConnectionStringBuilder(ResolveConnectionString(cs)) { Database = database };
            return b.ConnectionString;
        }

        #endregion

        #region escaping and column readers

        /// <summary>
        /// Escapes a value for a quoted MySQL string literal ('...'): backslash, both quotes, NUL,
        /// new lines and Ctrl-Z. null gives "".
        /// </summary>
        public static string MEs(this string? value)
        {
            // null and "" both give "", so a null written between quotes becomes an empty string,
            // not NULL.
            if (string.IsNullOrEmpty(value)) return "";
            // Capacity is the input length plus a little, because each escape adds one character.
            var sb = new StringBuilder(value.Length + 8);
            foreach (char c in value)
            {
                // For example, it's becomes it\'s, and a line break becomes the two characters \n,
                // so the value cannot end the literal early.
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\'': sb.Append("\\'"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\0': sb.Append("\\0"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\u001a': sb.Append("\\Z"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>Escapes any value by its invariant text form.</summary>
        public static string MEs(object? value) => MEs(value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));

        /// <summary>Wraps a column expression so both sides of a compare share one collation.</summary>
        public static string CollateUnicode(string expr) => "CONVERT(" + expr + " USING utf8mb4) COLLATE utf8mb4_unicode_ci";

        /// <summary>
        /// A linear, case-insensitive scan that returns the first match, so with two columns of the
        /// same name (say a join returning id twice) the first one is read. It returns -1 instead
        /// of throwing, which lets the Safe readers return their defaults for a missing column.
        /// </summary>
        private static int Ordinal(MySqlDataReader r, string column)
        {
            for (int i = 0; i < r.FieldCount; i++)
                if (string.Equals(r.GetName(i), column, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        /// <summary>
        /// Invariant forms keep the text the same on any machine culture: 1.5m gives "1.5", never
        /// "1,5"; dates take MySQL literal form; byte columns are read as UTF-8; bool gives
        /// "1"/"0", as TINYINT stores it.
        /// </summary>
        private static string Text(object? v)
        {
            if (v == null || v is DBNull) return "";
            return v switch
            {
                DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                byte[] b => Encoding.UTF8.GetString(b),
                bool bo => bo ? "1" : "0",
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => v.ToString() ?? ""
            };
        }

        /// <summary>
        /// Numeric values convert directly. Strings and dates go through Text and a Float parse, so
        /// "1,5" gives 0 (no thousands separator is allowed) and a DATETIME gives 0 because its
        /// text does not parse. A value that fails to convert also gives 0.
        /// </summary>
        private static double Number(object? v)
        {
            if (v == null || v is DBNull) return 0;
            if (v is IConvertible && v is not string && v is not DateTime)
            {
                try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch (Exception) { return 0; }
            }
            return double.TryParse(Text(v), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
        }

        /// <summary>The column's value as text; "" for a missing column or NULL.</summary>
        public static string SafeStr(this MySqlDataReader r, string column)
        {
            // A missing column and NULL both give "".
            int i = Ordinal(r, column);
            return i < 0 || r.IsDBNull(i) ? "" : Text(r.GetValue(i));
        }

        /// <summary>The same for a DataRow.</summary>
        public static string SafeStr(DataRow row, string column)
            => row.Table.Columns.Contains(column) ? Text(row[column]) : "";

        /// <summary>The same for a row read by MySQLModelAsyncAs.</summary>
        public static string SafeStr(IDictionary<string, object?> row, string column)
        {
            // ExpandoObject rows are keyed case-sensitively, so the scan compares without case to
            // match the reader forms; the first matching key wins.
            foreach (var kv in row)
                if (string.Equals(kv.Key, column, StringComparison.OrdinalIgnoreCase))
                    return Text(kv.Value);
            return "";
        }

        public static double SafeDouble(this MySqlDataReader r, string column)
        {
            int i = Ordinal(r, column);
            // A missing column, NULL or a value Number cannot read all give 0.
            return i < 0 || r.IsDBNull(i) ? 0 : Number(r.GetValue(i));
        }

        public static double SafeDbl(MySqlDataReader r, string column) => SafeDouble(r, column);

        public static int SafeInt(this MySqlDataReader r, string column)
        {
            int i = Ordinal(r, column);
            if (i < 0 || r.IsDBNull(i)) return 0;
            double d = Number(r.GetValue(i));
            // The cast truncates toward zero (3.9 gives 3, -3.9 gives -3); values outside the int
            // range give 0 instead of wrapping.
            return d > int.MaxValue || d < int.MinValue ? 0 : (int)d;
        }

        public static string ColString(MySqlDataReader r, string column) => SafeStr(r, column);

        public static string MyGetString(MySqlDataReader r, string column) => SafeStr(r, column);

        public static int MyGetInt(MySqlDataReader r, string column) => SafeInt(r, column);

        public static double MyGetDouble(MySqlDataReader r, string column) => SafeDouble(r, column);

        /// <summary>The column as a date; null for a missing column, NULL or a value that is no date.</summary>
        public static DateTime? MyGetDateTime(MySqlDataReader r, string column)
        {
            int i = Ordinal(r, column);
            // Missing and NULL both give null, so callers can tell no date from DateTime.MinValue.
            if (i < 0 || r.IsDBNull(i)) return null;
            object v = r.GetValue(i);
            if (v is DateTime d) return d;
            // A non-date value (text, say) is parsed with the invariant culture; text that does
            // not parse gives null.
            return DateTime.TryParse(Text(v), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime p) ? p : null;
        }

        #endregion

        #region row mapping

        /// <summary>
        /// Property maps are built once per type and shared by all threads; ReadRow looks them up
        /// for every row.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>> _props = new();

        /// <summary>
        /// Each map holds only public, writable, non-indexer properties, keyed without case.
        /// </summary>
        private static Dictionary<string, PropertyInfo> PropertiesOf(Type t) => _props.GetOrAdd(t, type =>
        {
            var map = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (PropertyInfo p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!p.CanWrite || p.GetIndexParameters().Length > 0) continue;
                // A property is reachable under its [Column] name and under its own name:
                // [Column("sup_name")] Name answers both "sup_name" and "Name".
                string name = p.GetCustomAttribute<ColumnAttribute>()?.Name ?? p.Name;
                // TryAdd keeps the first property that claims a name, so later properties cannot
                // take over a column that is already mapped.
                map.TryAdd(name, p);
                map.TryAdd(p.Name, p);
            }
            return map;
        });

        /// <summary>
        /// The checks run in order, and a value caught by an earlier branch never reaches a later
        /// one.
        /// </summary>
        private static object? ConvertTo(object? v, Type target)
        {
            Type t = Nullable.GetUnderlyingType(target) ?? target;
            if (v == null || v is DBNull)
                return target.IsValueType && Nullable.GetUnderlyingType(target) == null ? Activator.CreateInstance(target) : null;
            // A value already of the target type (a reader bool for a bool property, say) is
            // returned unchanged.
            if (t.IsInstanceOfType(v)) return v;
            if (t == typeof(string)) return Text(v);
            if (t == typeof(bool))
            {
                string s = Text(v);
                // Only "1" and "true" (any case) are true: text "2" or "yes" gives false.
                return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            // Enums parse by name or number, ignoring case; an unknown name throws, and ReadRow
            // then leaves the property at its default.
            if (t.IsEnum) return Enum.Parse(t, Text(v), true);
            if (t == typeof(DateTime))
                return DateTime.TryParse(Text(v), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d : DateTime.MinValue;
            if (t.IsPrimitive || t == typeof(decimal))
            {
                // Blank text gives zero for numeric targets instead of a parse failure.
                if (v is string s && string.IsNullOrWhiteSpace(s)) return Activator.CreateInstance(t);
                // Text is parsed as double first, so "12.7" for an int goes through
                // Convert.ChangeType, which rounds to even: 12.7 gives 13 and 12.5 gives 12.
                return Convert.ChangeType(v is string ? double.Parse((string)v, CultureInfo.InvariantCulture) : v, t, CultureInfo.InvariantCulture);
            }
            // Anything else is a JSON column (moredetails and the like).
            string json = Text(v);
            // Any other type is treated as JSON text; a blank column gives null rather than a
            // parse error.
            return string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject(json, t);
        }

        /// <summary>
        /// The current row as T: object[] gives the row's values; a class gets each column in
        /// the property of the same name (or [Column] name); JSON columns are parsed.
        /// </summary>
        public static T ReadRow<T>(MySqlDataReader reader)
        {
            if (typeof(T) == typeof(object[]))
            {
                // The raw values, with DBNull left in place for NULL columns.
                object[] values = new object[reader.FieldCount];
                reader.GetValues(values);
                return (T)(object)values;
            }
            // Scalar targets read column 0 only; other columns are ignored.
            if (typeof(T) == typeof(string) || typeof(T).IsPrimitive || typeof(T) == typeof(decimal) || typeof(T) == typeof(DateTime))
                return (T)ConvertTo(reader.IsDBNull(0) ? null : reader.GetValue(0), typeof(T))!;
            // T needs a public parameterless constructor. Columns with no matching property are
            // skipped, so extra columns from SELECT * are harmless.
            T item = Activator.CreateInstance<T>();
            Dictionary<string, PropertyInfo> props = PropertiesOf(typeof(T));
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (!props.TryGetValue(reader.GetName(i), out PropertyInfo? p)) continue;
                try
                {
                    // Each column is converted on its own, so one bad value loses only that
                    // property, not the row.
                    p.SetValue(item, ConvertTo(reader.IsDBNull(i) ? null : reader.GetValue(i), p.PropertyType));
                }
                catch (Exception)
                {
                    // A value that does not fit the property leaves the property at its default.
                }
            }
            return item;
        }

        /// <summary>A supplier row (SELECT * FROM supplier) as the sealed model.</summary>
        public static Models.Sealed.Supplier MapSupplier(MySqlDataReader reader) => ReadRow<Models.Sealed.Supplier>(reader);

        private static ExpandoObject ToExpando(MySqlDataReader r)
        {
            // Every column becomes a member; when two columns share a name, the later one
            // overwrites, unlike Ordinal, which returns the first.
            var e = new ExpandoObject();
            var d = (IDictionary<string, object?>)e;
            for (int i = 0; i < r.FieldCount; i++)
                d[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            return e;
        }

        #endregion

        #region reads

        private static async Task<string> ScalarAsync(MySqlCommand cmd)
        {
            // The reader walks every result set, so a batch such as "UPDATE ...; SELECT ..."
            // returns the first row of the first set that has columns. Sets from statements with
            // no columns, or with columns but no rows, are passed over.
            await using MySqlDataReader r = await cmd.ExecuteReaderAsync();
            do
            {
                if (r.FieldCount > 0 && await r.ReadAsync())
                    return r.IsDBNull(0) ? "" : Text(r.GetValue(0));
            } while (await r.NextResultAsync());
            return "";
        }

        /// <summary>
        /// The first column of the first row the SQL returns, as text ("" for no row, NULL or a
        /// failure). exceptionFlag false keeps a failure quiet.
        /// </summary>
        public static async Task<string> MySQLStringAsync(string sql, string cs = "", bool exceptionFlag = true, bool logging = true)
        {
            // A bare LAST_INSERT_ID query is answered from memory, because on a fresh connection
            // the server would not know the earlier insert. For example, after MySQLWorkAsync
            // inserts a row with id 42, "select last_insert_id();" returns "42". Any other wording
            // goes to the server.
            if (IsBareLastInsertId(sql)) return _lastInsertId.ToString(CultureInfo.InvariantCulture);
            try
            {
                string v;
                await using (MySqlConnection conn = await OpenAsync(cs))
                await using (var cmd = new MySqlCommand(sql, conn))
                    v = await ScalarAsync(cmd);
                // The SQL is queued only after it ran and only when WriteStatement matches, so
                // plain reads never reach the outbox.
                if (IsWrite(sql)) await LogToSyncIfOnAsync(sql, cs);
                return v;
            }
            catch (Exception ex)
            {
                // The dialog needs both flags; LastError is set either way.
                Report(ex, sql, exceptionFlag && logging);
                return "";
            }
        }

        /// <summary>
        /// Parameterised form: there is no LAST_INSERT_ID shortcut here, and queued writes get
        /// their parameter values written in by WithValues.
        /// </summary>
        public static async Task<string> MySQLStringAsync(string sql, Dictionary<string, object?>? parameters, string cs = "")
        {
            try
            {
                string v;
                await using (MySqlConnection conn = await OpenAsync(cs))
                await using (var cmd = new MySqlCommand(sql, conn))
                {
                    AddParameters(cmd, parameters);
                    v = await ScalarAsync(cmd);
                }
                if (IsWrite(sql)) await LogToSyncIfOnAsync(WithValues(sql, parameters), cs);
                return v;
            }
            catch (Exception ex)
            {
                Report(ex, sql, true);
                return "";
            }
        }

        /// <summary>
        /// Synchronous form: the loop breaks at the first row found, and the outbox write runs on a
        /// pool thread and is blocked on.
        /// </summary>
        public static string MySQLString(string sql, string cs = "")
        {
            try
            {
                string v = "";
                using (MySqlConnection conn = Open(cs))
                using (var cmd = new MySqlCommand(sql, conn))
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    do
                    {
                        if (r.FieldCount > 0 && r.Read()) { v = r.IsDBNull(0) ? "" : Text(r.GetValue(0)); break; }
                    } while (r.NextResult());
                }
                if (IsWrite(sql)) Task.Run(() => LogToSyncIfOnAsync(sql, cs)).GetAwaiter().GetResult();
                return v;
            }
            catch (Exception ex)
            {
                Report(ex, sql, true);
                return "";
            }
        }

        /// <summary>
        /// Fill takes the first result set into the table and leaves the open connection for the
        /// caller's using to close.
        /// </summary>
        private static DataTable Fill(MySqlCommand cmd)
        {
            var dt = new DataTable();
            using var da = new MySqlDataAdapter(cmd);
            da.Fill(dt);
            return dt;
        }

        /// <summary>The rows as a DataTable (empty on failure).</summary>
        public static DataTable MySQLSelectAda(string sql, string cs = "")
        {
            try
            {
                using MySqlConnection conn = Open(cs);
                using var cmd = new MySqlCommand(sql, conn);
                // The connection is disposed when the method returns, after Fill has read every
                // row.
                return Fill(cmd);
            }
            catch (Exception ex)
            {
                Report(ex, sql, true);
                return new DataTable();
            }
        }

        /// <summary>The awaitable form: the table is read off the calling thread.</summary>
        public static Task<DataTable> MySQLSelectAda(string sql, bool async)
            => MySQLSelectAdaAsync(sql, true, null);

        public static async Task<DataTable> MySQLSelectAdaAsync(string sql, bool exceptionFlag = true, Dictionary<string, object?>? parameters = null, string cs = "")
        {
            // The scope is read on the calling flow, and the resolved string passed into the task
            // is non-empty, so Open uses it unchanged.
            string resolved = ResolveConnectionString(cs);
            try
            {
                // The blocking Fill runs on a pool thread, so the caller's thread is not held
                // while rows load.
                return await Task.Run(() =>
                {
                    using MySqlConnection conn = Open(resolved);
                    using var cmd = new MySqlCommand(sql, conn);
                    AddParameters(cmd, parameters);
                    return Fill(cmd);
                });
            }
            catch (Exception ex)
            {
                Report(ex, sql, exceptionFlag);
                return new DataTable();
            }
        }

        /// <summary>Every row mapped by rowMapper (empty list on failure).</summary>
        public static async Task<List<T>> MySQLSelectTAsync<T>(string sql, Func<MySqlDataReader, T> rowMapper, string cs = "", Dictionary<string, object?>? parameters = null)
        {
            // The list is created outside the try, so rows read before a failure are still
            // returned after Report.
            var list = new List<T>();
            try
            {
                await using MySqlConnection conn = await OpenAsync(cs);
                await using var cmd = new MySqlCommand(sql, conn);
                AddParameters(cmd, parameters);
                await using MySqlDataReader r = await cmd.ExecuteReaderAsync();
                do
                {
                    // FieldCount > 0 skips the result sets of non-queries; rows of several SELECTs
                    // in one batch are added to one list in order.
                    while (r.FieldCount > 0 && await r.ReadAsync())
                        list.Add(rowMapper(r));
                } while (await r.NextResultAsync());
            }
            catch (Exception ex)
            {
                Report(ex, sql, true);
            }
            return list;
        }

        /// <summary>Every row mapped by column name onto T.</summary>
        public static Task<List<T>> MySQLSelectTAsync<T>(string sql, string cs = "", Dictionary<string, object?>? parameters = null)
            => MySQLSelectTAsync(sql, ReadRow<T>, cs, parameters);

        /// <summary>
        /// Streams the rows one by one through rowMapper. A failure ends the stream (reported,
        /// not thrown).
        /// </summary>
        public static async IAsyncEnumerable<T> MySQLStreamAsync<T>(string sql, Func<MySqlDataReader, T> rowMapper, string cs = "", Dictionary<string, object?>? parameters = null)
        {
            // The locals live outside the try so the finally can dispose whatever was opened:
            // reader, then command, then connection. The finally also runs when the consumer stops
            // early, since leaving an await foreach disposes the enumerator.
            MySqlConnection? conn = null;
            MySqlCommand? cmd = null;
            MySqlDataReader? r = null;
            try
            {
                // C# does not allow yield return inside a try that has a catch, so setup and each
                // read sit in their own try blocks, while yield return stays outside them under
                // the finally.
                try
                {
                    conn = await OpenAsync(cs);
                    cmd = new MySqlCommand(sql, conn);
                    AddParameters(cmd, parameters);
                    r = await cmd.ExecuteReaderAsync();
                }
                catch (Exception ex)
                {
                    Report(ex, sql, true);
                    yield break;
                }
                while (true)
                {
                    bool has;
                    try
                    {
                        // A set with no columns or no more rows moves to the next result set;
                        // continue checks FieldCount again for that set.
                        has = r.FieldCount > 0 && await r.ReadAsync();
                        if (!has)
                        {
                            if (await r.NextResultAsync()) continue;
                            yield break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Report(ex, sql, true);
                        yield break;
                    }
                    // Exceptions thrown by rowMapper are not caught here: they reach the consumer
                    // after the finally has disposed the reader.
                    yield return rowMapper(r);
                }
            }
            finally
            {
                if (r != null) await r.DisposeAsync();
                if (cmd != null) await cmd.DisposeAsync();
                if (conn != null) await conn.DisposeAsync();
            }
        }

        /// <summary>Streams the rows mapped by column name onto T.</summary>
        public static IAsyncEnumerable<T> MySQLStreamAsync<T>(string sql)
            => MySQLStreamAsync(sql, ReadRow<T>);

        /// <summary>Runs rowMapper over every row and returns the results; a failure goes to onError.</summary>
        public static async Task<List<T>> MySQLStreamAsync<T>(string sql, Func<MySqlDataReader, T> rowMapper, string cs, Action<Exception> onError, Dictionary<string, object?>? parameters = null)
        {
            // Rows read before a failure are returned; the failure is reported without a dialog
            // and handed to onError when one is given.
            var list = new List<T>();
            try
            {
                await using MySqlConnection conn = await OpenAsync(cs);
                await using var cmd = new MySqlCommand(sql, conn);
                AddParameters(cmd, parameters);
                await using MySqlDataReader r = await cmd.ExecuteReaderAsync();
                do
                {
                    while (r.FieldCount > 0 && await r.ReadAsync())
                        list.Add(rowMapper(r));
                } while (await r.NextResultAsync());
            }
            catch (Exception ex)
            {
                Report(ex, sql, false);
                onError?.Invoke(ex);
            }
            return list;
        }

        /// <summary>The rows as models: each through rowMapper.</summary>
        public static async Task<IEnumerable<T>> MySQLModelAsync<T>(string sql, Func<MySqlDataReader, T> rowMapper, string cs = "")
            => await MySQLSelectTAsync(sql, rowMapper, cs);

        /// <summary>The rows as dynamic objects, one member per column.</summary>
        public static async Task<IEnumerable<dynamic>> MySQLModelAsyncAs(string sql, string cs = "")
            => (await MySQLSelectTAsync(sql, ToExpando, cs)).Cast<dynamic>().ToList();

        public static bool MySQLConnectionCheck(string cs = "")
        {
            try
            {
                using MySqlConnection conn = Open(cs);
                // The using closes the connection again at once; the check only proves that an
                // open succeeds.
                return conn.State == ConnectionState.Open;
            }
            catch (Exception ex)
            {
                // An empty SQL text is reported; no dialog is shown, but LastError holds the
                // reason.
                Report(ex, "", false);
                return false;
            }
        }

        /// <summary>
        /// Async twin of MySQLConnectionCheck, with the same quiet failure.
        /// </summary>
        public static async Task<bool> MySQLConnectionCheckAsync(string cs = "")
        {
            try
            {
                await using MySqlConnection conn = await OpenAsync(cs);
                return conn.State == ConnectionState.Open;
            }
            catch (Exception ex)
            {
                Report(ex, "", false);
                return false;
            }
        }

        #endregion

        #region writes

        private static async Task<int> ExecuteAsync(string sql, Dictionary<string, object?>? parameters, string cs)
        {
            // The view-only check comes before the connection opens, so an archive scope never
            // touches the server for a write.
            ThrowIfViewOnly(sql);
            await using MySqlConnection conn = await OpenAsync(cs);
            // Every statement in sql runs in one transaction. If any statement throws, the
            // transaction is disposed uncommitted and the data changes roll back, but MySQL
            // commits implicitly around DDL such as CREATE or ALTER, so those statements are not
            // undone.
            await using MySqlTransaction tx = await conn.BeginTransactionAsync();
            await using var cmd = new MySqlCommand(sql, conn, tx);
            AddParameters(cmd, parameters);
            int n = await cmd.ExecuteNonQueryAsync();
            await tx.CommitAsync();
            // Only a positive id is kept, so an UPDATE after an INSERT does not erase the INSERT's
            // id. The field is static and shared by all flows.
            if (cmd.LastInsertedId > 0) _lastInsertId = cmd.LastInsertedId;
            return n;
        }

        // Each call opens its own connection, so a later bare "SELECT LAST_INSERT_ID()" (the callers'
        // way of reading the id of the row they just wrote) is answered from the last write here.
        private static long _lastInsertId;

        /// <summary>
        /// Trims spaces and trailing semicolons and ignores case: "  select last_insert_id() ;; "
        /// matches, while "SELECT LAST_INSERT_ID() AS id" does not.
        /// </summary>
        private static bool IsBareLastInsertId(string sql)
            => string.Equals(sql.Trim().TrimEnd(';').Trim(), "SELECT LAST_INSERT_ID()", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Runs the statement(s) as one transaction; true when all ran. msg, when given, is shown
        /// on success. When data sync is on, the SQL also goes to the sync outbox.
        /// </summary>
        public static async Task<bool> MySQLWorkAsync(string sql, string msg = "", string cs = "", string PrimaryDatabase = "")
        {
            // With PrimaryDatabase the statement runs on a full connection string.
            // LogToSyncIfOnAsync queues only calls made with an empty connection string, so these
            // writes are not queued.
            string target = string.IsNullOrEmpty(PrimaryDatabase) ? cs : WithDatabase(cs, PrimaryDatabase);
            try
            {
                // The affected-row count is discarded; success is only "no exception".
                await ExecuteAsync(sql, null, target);
            }
            catch (Exception ex)
            {
                Report(ex, sql, true);
                return false;
            }
            // The SQL is queued only after the commit. A queueing failure is reported quietly and
            // does not change the true result.
            await LogToSyncIfOnAsync(sql, target);
            Notify(msg);
            return true;
        }

        /// <summary>
        /// Parameterised form without PrimaryDatabase; the outbox gets the SQL with literals in
        /// place of the parameters.
        /// </summary>
        public static async Task<bool> MySQLWorkAsync(string sql, Dictionary<string, object?>? parameters, string msg = "", string cs = "")
        {
            try
            {
                await ExecuteAsync(sql, parameters, cs);
            }
            catch (Exception ex)
            {
                Report(ex, sql, true);
                return false;
            }
            await LogToSyncIfOnAsync(WithValues(sql, parameters), cs);
            Notify(msg);
            return true;
        }

        /// <summary>The synchronous form of MySQLWorkAsync.</summary>
        public static bool MySQLWork(string sql, string msg = "", string cs = "")
        {
            try
            {
                // The synchronous body repeats ExecuteAsync inline, with the view-only check
                // inside the try, so archive mode gives false.
                ThrowIfViewOnly(sql);
                using MySqlConnection conn = Open(cs);
                using MySqlTransaction tx = conn.BeginTransaction();
                using var cmd = new MySqlCommand(sql, conn, tx);
                cmd.ExecuteNonQuery();
                tx.Commit();
                if (cmd.LastInsertedId > 0) _lastInsertId = cmd.LastInsertedId;
            }
            catch (Exception ex)
            {
                Report(ex, sql, true);
                return false;
            }
            // The outbox write runs on a pool thread and is blocked on.
            Task.Run(() => LogToSyncIfOnAsync(sql, cs)).GetAwaiter().GetResult();
            Notify(msg);
            return true;
        }

        /// <summary>A write that is never sent to the sync outbox (sync bookkeeping, local-only tables).</summary>
        public static async Task<bool> MySQLWork_NONSYNCAsync(string sql, string msg = "", string provider = "")
        {
            // Same as MySQLWorkAsync, with no LogToSyncIfOnAsync step, so nothing is queued
            // whatever the sync setting.
            try
            {
                await ExecuteAsync(sql, null, provider);
            }
            catch (Exception ex)
            {
                Report(ex, sql, true);
                return false;
            }
            Notify(msg);
            return true;
        }

        /// <summary>
        /// The override scope still applies inside Task.Run, since the execution context, and the
        /// AsyncLocal with it, flows into the task.
        /// </summary>
        public static bool MySQLWork_NONSYNC(string sql, string msg = "", string provider = "")
            => Task.Run(() => MySQLWork_NONSYNCAsync(sql, msg, provider)).GetAwaiter().GetResult();

        /// <summary>As MySQLWork_NONSYNCAsync, returning the rows affected (-1 on failure).</summary>
        public static async Task<int> MySQLWork_NONSYNC_CountAsync(string sql, string provider = "")
        {
            try
            {
                // Returns -1 on failure, so callers can tell a failure from a statement that
                // matched 0 rows.
                return await ExecuteAsync(sql, null, provider);
            }
            catch (Exception ex)
            {
                Report(ex, sql, true);
                return -1;
            }
        }

        /// <summary>A parameterised write returning the rows affected (-1 on failure).</summary>
        public static async Task<int> MySQLWorkAffectedRowsAsync(string sql, Dictionary<string, object?>? parameters = null, string cs = "")
        {
            try
            {
                // Parameterised, and like the NONSYNC methods it never queues to the outbox.
                return await ExecuteAsync(sql, parameters, cs);
            }
            catch (Exception ex)
            {
                Report(ex, sql, true);
                return -1;
            }
        }

        /// <summary>
        /// The SQL that stores value under mode in pelbevan_pref (one row per mode). mode is
        /// escaped here; value must come escaped (MEs) by the caller.
        /// </summary>
        public static string UpsertPelbevanPrefByMode(string mode, string value)
        {
            // The UPDATE changes an existing row. The INSERT ... WHERE NOT EXISTS adds one only
            // when no row has the mode, so no unique key on mode is needed. Run through
            // MySQLWorkAsync, both statements share one transaction: for a new mode the UPDATE
            // hits 0 rows and the INSERT adds it; for an existing mode the INSERT selects nothing.
            string m = MEs(mode);
            return "UPDATE `pelbevan_pref` SET `moredetails`='" + value + "' WHERE `mode`='" + m + "'; " +
                   "INSERT INTO `pelbevan_pref` (`mode`, `moredetails`) SELECT '" + m + "', '" + value + "' FROM DUAL " +
                   "WHERE NOT EXISTS (SELECT 1 FROM `pelbevan_pref` WHERE `mode`='" + m + "');";
        }

        /// <summary>Queues the SQL in the `syc` outbox for the cloud sync.</summary>
        public static async Task<bool> LogToSyncAsync(string sql, string cs = "")
        {
            // Blank SQL and archive mode return false without opening a connection.
            if (string.IsNullOrWhiteSpace(sql) || IsViewOnlyMode) return false;
            try
            {
                await using MySqlConnection conn = await OpenAsync(cs);
                // The outbox row goes to the resolved database, the same one the statement ran on
                // when cs is empty; syctime takes the server clock.
                await using var cmd = new MySqlCommand("INSERT INTO `syc` (`sycsql`, `syctime`, `sycuser`, `sycsys`) VALUES (@q, NOW(), @u, '');", conn);
                cmd.Parameters.AddWithValue("@q", sql);
                // The machine name is cut to its first 45 characters.
                cmd.Parameters.AddWithValue("@u", Environment.MachineName.Length > 45 ? Environment.MachineName[..45] : Environment.MachineName);
                await cmd.ExecuteNonQueryAsync();
                return true;
            }
            catch (Exception ex)
            {
                // Reported without a dialog; the callers in this class ignore the false result.
                Report(ex, sql, false);
                return false;
            }
        }

        // The statements MySQLWorkAsync is given: anything but a read. A call that reads its
        // answer (MySQLString/MySQLStringAsync) queues its SQL as MySQLWorkAsync does when it writes.
        private static readonly System.Text.RegularExpressions.Regex WriteStatement = new(
            @"(^|;)\s*(INSERT|UPDATE|DELETE|REPLACE|CREATE|ALTER|DROP|TRUNCATE|RENAME)\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// A write is a listed keyword at the very start or right after a semicolon: "SELECT 1;
        /// DELETE FROM t" matches, "SELECT 1" does not.
        /// </summary>
        private static bool IsWrite(string sql) => WriteStatement.IsMatch(sql);

        // A quoted literal or name (kept as it stands) or a parameter name.
        private static readonly System.Text.RegularExpressions.Regex SqlToken = new(
            @"'(?:[^'\\]|\\.|'')*'|""(?:[^""\\]|\\.)*""|`[^`]*`|[@?]\w+",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// The SQL with each parameter written in as its literal: the outbox keeps plain SQL, as
        /// the statements built with MEs are queued.
        /// </summary>
        private static string WithValues(string sql, Dictionary<string, object?>? parameters)
        {
            // Without parameters the SQL is returned unchanged.
            if (parameters == null || parameters.Count == 0) return sql;
            // Keys are normalised with the same "@" rule as AddParameters and matched without
            // case, so "@Id" in the SQL finds the key "id".
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in parameters)
                values[p.Key.StartsWith("@", StringComparison.Ordinal) || p.Key.StartsWith("?", StringComparison.Ordinal) ? p.Key : "@" + p.Key] = p.Value;
            // Quoted literals and backtick names come first in the token pattern and are returned
            // as they stand, so only bare parameter names are replaced. For example, "SET a=@a
            // WHERE n='@a'" with a = 5 becomes "SET a=5 WHERE n='@a'". A name with no value is
            // left as written.
            return SqlToken.Replace(sql, m => !values.TryGetValue(m.Value, out object? v) ? m.Value
                : v is null or DBNull ? "NULL"
                : v is bool b ? (b ? "1" : "0")
                : v is sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal ? Convert.ToString(v, CultureInfo.InvariantCulture)!
                : v is DateTime d ? "'" + d.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "'"
                : v is byte[] bytes ? "X'" + Convert.ToHexString(bytes) + "'"
                : "'" + MEs(v) + "'");
        }

        private static async Task LogToSyncIfOnAsync(string sql, string cs)
        {
            bool on;
            // A failure while reading the sync flag counts as sync off, so a write never fails
            // because of it.
            try { on = SyncDB.IsDataSyncEnabled; }
            catch (Exception) { on = false; }
            // Only calls made with an empty connection string are queued; inside an override scope
            // that means the outbox of the scope's database.
            if (on && string.IsNullOrEmpty(cs))
                await LogToSyncAsync(sql, cs);
        }

        #endregion

        #region backup

        /// <summary>
        /// Dumps the database to "{dd-MM-}pelbevan.sql" zipped as "{database}{dd-MM-}pelbevan.zip" in
        /// folder (default: the backup folder of the settings). excludeTables are left out.
        /// Returns 1 on success, 0 on failure.
        /// </summary>
        public static async Task<int> backupdbasync(string folder = "", string cs = "", string[]? excludeTables = null, bool msg = true)
        {
            // The string is resolved once and reused for both the database name and the dump
            // connection.
            string resolved = ResolveConnectionString(cs);
            try
            {
                DateTime now = DateTime.Now;
                string dbName = new MySqlConnectionStringBuilder(resolved).Database;
                // An empty folder means the backup folder from the settings; CreateDirectory does
                // nothing when the folder already exists.
                string dir = string.IsNullOrEmpty(folder) ? SettingsModel._PelbevanSet.BackupFolder : folder;
                Directory.CreateDirectory(dir);
                // Only day and month go into the names, so a backup made on the same day
                // overwrites the earlier one.
                string sqlName = $"{now:dd-MM-}pelbevan.sql";
                string zipPath = Path.Combine(dir, $"{dbName}{now:dd-MM-}pelbevan.zip");
                string dump = await Task.Run(() =>
                {
                    // The dump runs on a pool thread over the connection string that
                    // PelbeVanSettingsHelper.Unpooled returns, and the whole dump is built as one
                    // string.
                    using var conn = new MySqlConnection(PelbeVanSettingsHelper.Unpooled(resolved));
                    using var cmd = new MySqlCommand();
                    using var mb = new MySqlBackup(cmd);
                    cmd.Connection = conn;
                    conn.Open();
                    // With no CREATE DATABASE, a DROP TABLE before each table, no comments and
                    // UTF-8 without a byte-order mark, the dump can be restored into any schema
                    // and replaces the tables there.
                    mb.ExportInfo.AddCreateDatabase = false;
                    mb.ExportInfo.AddDropTable = true;
                    mb.ExportInfo.EnableComment = false;
                    mb.ExportInfo.TextEncoding = new UTF8Encoding(false);
                    // ExcludeTables is set only for a non-empty array, so null and an empty array
                    // both dump every table.
                    if (excludeTables != null && excludeTables.Length > 0)
                        mb.ExportInfo.ExcludeTables = excludeTables.ToList();
                    return mb.ExportToString();
                });
                // ZipFile.Open in Create mode fails when the file exists, so the old archive is
                // deleted first.
                if (File.Exists(zipPath)) File.Delete(zipPath);
                using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    ZipArchiveEntry entry = zip.CreateEntry(sqlName, CompressionLevel.Optimal);
                    // The entry stream is disposed before the archive at the end of the block, so
                    // the entry is complete when the zip is written out.
                    await using Stream s = entry.Open();
                    byte[] bytes = new UTF8Encoding(false).GetBytes(dump);
                    await s.WriteAsync(bytes);
                }
                // msg controls both the success notice and the failure dialog; a failure still
                // sets LastError and returns 0.
                if (msg) Notify("Backup saved: " + zipPath);
                return 1;
            }
            catch (Exception ex)
            {
                Report(ex, "backup", msg);
                return 0;
            }
        }

        #endregion
    }
}
