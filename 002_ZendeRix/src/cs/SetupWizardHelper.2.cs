/*
 * Prepares a MySQL database during first-run setup: it checks for a local mysqld process, lists
 * databases, tests server and database connections, and creates a new database with its schema.
 * CreateAndCloneDbAsync creates the database and refuses one that already holds tables. It then
 * imports a SQL script embedded in the assembly; if that script is absent or its import throws, it
 * copies each table definition from a structure database found on the same server.
 * EnsureSchemaIfEmptyAsync applies the same embedded script to an existing database that has no
 * tables. Every connection string comes from BuildConnectionString, and each operation opens its
 * own short-lived connection, so calls share no state.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// Helpers for the first-run setup. A fresh install gets two paths to a working database:
    ///   • USE EXISTING — verify reachability, point at an existing DB.
    ///   • CREATE NEW   — CREATE DATABASE IF NOT EXISTS, then apply the embedded PelbeVan schema,
    ///     or clone every table from the PelbeVan structure DB ('dbstructure' or 'sincastructure')
    ///     into the new database via SHOW CREATE TABLE + USE … (no data rows).
    /// </summary>
    public static class SetupWizardHelper
    {
        public static readonly string[] KnownServiceNames = new[] { "SincAv2", "SincAv3", "MySQL", "MySQL80" };

        /// <summary>
        /// Matching ignores case, so "MySQL" or "SYS" are hidden as well. Besides the server's
        /// system schemas, this also hides the structure and update databases, so
        /// ListUserDatabasesAsync offers only ordinary user databases.
        /// </summary>
        public static readonly HashSet<string> SkipDbNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "information_schema", "mysql", "performance_schema", "sys",
            "dbstructure", "sincastructure", "sincaupdatedb"
        };

        /// <summary>
        /// Returns true only on Windows, and only when at least one process named mysqld exists;
        /// matchedName is then "mysqld", otherwise "". Any exception while querying processes also
        /// yields false.
        /// </summary>
        public static bool IsLocalMySqlServiceRunning(out string matchedName)
        {
            matchedName = "";
            if (!OperatingSystem.IsWindows()) return false;
            try
            {
                var procs = Process.GetProcessesByName("mysqld");
                try
                {
                    if (procs.Length > 0)
                    {
                        matchedName = "mysqld";
                        return true;
                    }
                }
                finally
                {
                    // Runs on both the return-true and fall-through paths. Each Process gets its
                    // own try, so one failed Dispose does not stop the rest from being released.
                    foreach (var p in procs) { try { p.Dispose(); } catch { } }
                }
            }
            catch { }
            return false;
        }

        // Embedded PelbeVan schema. When present it's the preferred clone source on a
        // fresh install — no external DB needed.
        private const string EmbeddedSchemaResource = "ZendeRix.Resources.dbstructure.sql";

        /// <summary>
        /// Returns null when the resource is not in the assembly or cannot be read. Callers treat
        /// null or empty text as "no embedded schema" and move to their fallback.
        /// </summary>
        private static string LoadEmbeddedDbStructureSql()
        {
            try
            {
                var asm = typeof(SetupWizardHelper).Assembly;
                using var s = asm.GetManifestResourceStream(EmbeddedSchemaResource);
                if (s == null) return null;
                using var sr = new System.IO.StreamReader(s);
                return sr.ReadToEnd();
            }
            catch { return null; }
        }

        /// <summary>
        /// Counts the rows of SHOW TABLES for the database named in the connection string. Any
        /// failure, such as an unreachable server or a missing database, also comes back as 0
        /// rather than an exception.
        /// </summary>
        private static async Task<int> CountTablesAsync(string connectionString)
        {
            try
            {
                await using var conn = new MySqlConnection(connectionString);
                await conn.OpenAsync();
                await using var cmd = new MySqlCommand("SHOW TABLES;", conn);
                await using var reader = await cmd.ExecuteReaderAsync();
                int n = 0;
                while (await reader.ReadAsync()) n++;
                return n;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Connects without a default database and keeps every non-blank name not in SkipDbNames.
        /// On error it shows a message box and returns the names gathered so far, which may be
        /// none, instead of throwing.
        /// </summary>
        public static async Task<List<string>> ListUserDatabasesAsync(string host, string port, string user, string password)
        {
            var result = new List<string>();
            var cs = BuildNoDbConnectionString(host, port, user, password);
            try
            {
                await using var conn = new MySqlConnection(cs);
                await conn.OpenAsync();
                await using var cmd = new MySqlCommand("SHOW DATABASES;", conn);
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var name = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    if (SkipDbNames.Contains(name)) continue;
                    result.Add(name);
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE("Could not list databases: " + ex.Message, "Setup");
            }
            return result;
        }

        /// <summary>
        /// Opens and closes a server-level connection purely as a probe: null means success,
        /// otherwise the exception text is returned for display.
        /// </summary>
        public static async Task<string> TestServerConnectionAsync(string host, string port, string user, string password)
        {
            try
            {
                var cs = BuildNoDbConnectionString(host, port, user, password);
                await using var conn = new MySqlConnection(cs);
                await conn.OpenAsync();
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// Same probe as TestServerConnectionAsync, but bound to the named database, so a database
        /// that does not exist or cannot be accessed also produces an error message.
        /// </summary>
        public static async Task<string> TestDatabaseConnectionAsync(string host, string port, string user, string password, string database)
        {
            try
            {
                var cs = BuildConnectionString(host, port, user, password, database);
                await using var conn = new MySqlConnection(cs);
                await conn.OpenAsync();
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>Create the named database (with utf8mb4) and load the PelbeVan schema into it
        /// (no data rows). Returns (success, summary).</summary>
        public static async Task<(bool Ok, string Message)> CreateAndCloneDbAsync(
            string host, string port, string user, string password, string newDbName,
            Action<int, int, string> progress = null)
        {
            // The name is later placed between backticks in SQL, so only characters that pass
            // char.IsLetterOrDigit (any Unicode letter or digit) or '_' are allowed. For example,
            // "shop_2" passes, while "my-db" is rejected at '-'.
            if (string.IsNullOrWhiteSpace(newDbName)) return (false, "New database name is required.");
            foreach (var ch in newDbName)
            {
                if (!char.IsLetterOrDigit(ch) && ch != '_')
                    return (false, "Database name may only contain letters, digits, and underscores.");
            }

            // The database-less string is needed for CREATE DATABASE, because the target may not
            // exist yet; the target string is used only after creation.
            var noDb   = BuildNoDbConnectionString(host, port, user, password);
            var targetCs = BuildConnectionString(host, port, user, password, newDbName);

            try
            {
                // 1) CREATE DATABASE IF NOT EXISTS.
                await using (var conn = new MySqlConnection(noDb))
                {
                    await conn.OpenAsync();
                    // IF NOT EXISTS makes an existing database reuse silently, so the table count
                    // that follows is what keeps populated databases untouched.
                    await using var create = new MySqlCommand(
                        "CREATE DATABASE IF NOT EXISTS `" + newDbName + "` DEFAULT CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;",
                        conn);
                    await create.ExecuteNonQueryAsync();
                }

                // 2) Check whether the new DB already has schema — if so, refuse so
                //    nothing gets overwritten.
                var existingCount = await CountTablesAsync(targetCs);
                // Example: a database that already exists with 12 tables returns Ok=false with
                // "already has 12 table(s)", and nothing further runs.
                if (existingCount > 0)
                    return (false, $"Database '{newDbName}' already has {existingCount} table(s). Pick a different name to avoid overwriting.");

                // 3) Preferred path: apply the PelbeVan schema embedded in this assembly.
                var embeddedSql = LoadEmbeddedDbStructureSql();
                if (!string.IsNullOrEmpty(embeddedSql))
                {
                    try
                    {
                        progress?.Invoke(0, 1, "Importing embedded schema...");
                        // ImportFromString is synchronous, so it runs on a thread-pool thread to
                        // keep the caller responsive. The 600-second command timeout allows for a
                        // long schema script.
                        await Task.Run(() =>
                        {
                            using var conn = new MySqlConnection(targetCs);
                            conn.Open();
                            using var cmd = new MySqlCommand { Connection = conn, CommandTimeout = 600 };
                            using var backup = new MySql.Data.MySqlClient.MySqlBackup(cmd);
                            backup.ImportFromString(embeddedSql);
                        });
                        // Progress is reported only as 0 of 1 before and 1 of 1 after the import;
                        // the table count in the message is read back from the server.
                        var importedTables = await CountTablesAsync(targetCs);
                        progress?.Invoke(1, 1, "Schema imported.");
                        return (true, $"Database '{newDbName}' created with {importedTables} table(s) from the bundled PelbeVan schema.");
                    }
                    catch (Exception ex)
                    {
                        // The failure is only logged at debug level. Execution continues to the
                        // clone path instead of returning an error.
                        MessageBox2.GetService().Debug("Embedded schema import failed: " + ex.Message, "Setup");
                        // Fall through to the structure-DB clone path below.
                    }
                }

                // 4) Fallback: clone from a PelbeVan structure DB on the host (no embedded
                //    schema, or the import above failed).
                var structureDb = await PickStructureDbAsync(host, port, user, password);
                // Ok stays true here, because the database itself was created; only the schema is
                // missing.
                if (structureDb is null)
                    return (true, $"Database '{newDbName}' created. Schema not loaded — no embedded PelbeVan dump in this build and no 'dbstructure' / 'sincastructure' schema found on this server. Run Troubleshoot after setup to backfill the schema.");

                // List tables in the structure DB.
                var tables = new List<string>();
                var structureCs = BuildConnectionString(host, port, user, password, structureDb);
                await using (var conn = new MySqlConnection(structureCs))
                {
                    await conn.OpenAsync();
                    await using var cmd = new MySqlCommand("SHOW TABLES;", conn);
                    await using var reader = await cmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        if (!reader.IsDBNull(0)) tables.Add(reader.GetString(0));
                    }
                }

                if (tables.Count == 0)
                    return (true, $"Database '{newDbName}' created (structure DB was empty).");

                // Progress runs from 1 to tables.Count and is reported before the DDL is read.
                // With 40 tables, the calls go (1,40,name) through (40,40,name), including tables
                // that are later skipped.
                int i = 0;
                foreach (var table in tables)
                {
                    i++;
                    progress?.Invoke(i, tables.Count, table);
                    var ddl = await ReadCreateTableAsync(structureCs, table);
                    // A table whose CREATE statement cannot be read is skipped without a message.
                    // The closing summary still counts every listed table.
                    if (string.IsNullOrEmpty(ddl)) continue;

                    // Prepend USE so the CREATE goes to the new DB, with foreign key checks off so
                    // a table may reference one created later.
                    var script = "USE `" + newDbName + "`;\nSET FOREIGN_KEY_CHECKS=0;\n" + ddl + ";\nSET FOREIGN_KEY_CHECKS=1;";

                    try
                    {
                        // Each table uses a fresh connection, and a failed CREATE is logged while
                        // the loop moves on to the next table.
                        await using var conn = new MySqlConnection(targetCs);
                        await conn.OpenAsync();
                        await using var cmd = new MySqlCommand(script, conn) { CommandTimeout = 60 };
                        await cmd.ExecuteNonQueryAsync();
                    }
                    catch (Exception tex)
                    {
                        MessageBox2.GetService().Debug($"CREATE TABLE failed for {table}: {tex.Message}", "Setup");
                    }
                }

                return (true, $"Database '{newDbName}' created with {tables.Count} table(s) cloned from {structureDb}.");
            }
            catch (Exception ex)
            {
                // Only errors outside the per-table try reach this handler, such as the CREATE
                // DATABASE or the structure-database listing failing; they become Ok=false with
                // the exception text.
                return (false, ex.Message);
            }
        }

        /// <summary>Post-setup safety net: if the active database has zero tables,
        /// this tries to apply the bundled PelbeVan schema automatically. Returns true when
        /// action was taken — false when the DB already had schema, no schema source
        /// could be found, or the import failed.</summary>
        public static async Task<(bool Applied, string Message)> EnsureSchemaIfEmptyAsync(
            string host, string port, string user, string password, string dbName)
        {
            // A blank name returns an empty message, so the caller has nothing to show.
            if (string.IsNullOrWhiteSpace(dbName)) return (false, "");

            // Goes to a table-bound connection (dbName), not the no-db connection,
            // because we need the target DB context for SHOW TABLES / import.
            var targetCs = BuildConnectionString(host, port, user, password, dbName);

            int tableCount;
            try { tableCount = await CountTablesAsync(targetCs); }
            catch (Exception ex) { return (false, "Could not check existing tables: " + ex.Message); }

            // Any existing table leaves the database untouched. Only a count of exactly 0 leads on
            // to the import.
            if (tableCount > 0)
                return (false, $"Database '{dbName}' already has {tableCount} table(s) — schema not modified.");

            var embeddedSql = LoadEmbeddedDbStructureSql();
            if (string.IsNullOrEmpty(embeddedSql))
                return (false, $"Database '{dbName}' is empty but no embedded PelbeVan schema is available in this build. Run Troubleshoot after setup to backfill the schema.");

            try
            {
                // The same blocking import as in CreateAndCloneDbAsync, run off the calling thread
                // with a 600-second timeout.
                await Task.Run(() =>
                {
                    using var conn = new MySqlConnection(targetCs);
                    conn.Open();
                    using var cmd = new MySqlCommand { Connection = conn, CommandTimeout = 600 };
                    using var backup = new MySql.Data.MySqlClient.MySqlBackup(cmd);
                    backup.ImportFromString(embeddedSql);
                });
                var n = await CountTablesAsync(targetCs);
                return (true, $"Database '{dbName}' was empty — applied PelbeVan schema ({n} table(s)).");
            }
            catch (Exception ex)
            {
                return (false, "Schema import failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Lists databases on the server and picks the clone source. A listing failure returns
        /// null, which the caller treats the same as "no structure database".
        /// </summary>
        private static async Task<string> PickStructureDbAsync(string host, string port, string user, string password)
        {
            var noDb = BuildNoDbConnectionString(host, port, user, password);
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                await using (var conn = new MySqlConnection(noDb))
                {
                    await conn.OpenAsync();
                    await using var cmd = new MySqlCommand("SHOW DATABASES;", conn);
                    await using var reader = await cmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync()) if (!reader.IsDBNull(0)) present.Add(reader.GetString(0));
                }
            }
            catch { return null; }

            // The lookup ignores case, so a server listing "DBStructure" and "sincastructure"
            // yields "dbstructure". The constant's spelling is returned, not the server's, and it
            // wins over the second name.
            if (present.Contains(PreferredStructureDb)) return PreferredStructureDb;
            if (present.Contains("sincastructure")) return "sincastructure";
            return null;
        }

        // PelbeVan's preferred structure DB name.
        private const string PreferredStructureDb = "dbstructure";

        /// <summary>
        /// Returns the CREATE TABLE text for one table. A null table name becomes "" and backticks
        /// are doubled, so a`b is sent as `a``b`. Null comes back when there is no row, the column
        /// is NULL or any error occurs.
        /// </summary>
        private static async Task<string> ReadCreateTableAsync(string connectionString, string table)
        {
            try
            {
                await using var conn = new MySqlConnection(connectionString);
                await conn.OpenAsync();
                await using var cmd = new MySqlCommand("SHOW CREATE TABLE `" + (table ?? "").Replace("`", "``") + "`;", conn);
                await using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    // SHOW CREATE TABLE returns (Table, Create Table)
                    return reader.IsDBNull(1) ? null : reader.GetString(1);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// An empty database name gives a server-level connection, used for listing, probing and
        /// CREATE DATABASE.
        /// </summary>
        private static string BuildNoDbConnectionString(string host, string port, string user, string password)
            => BuildConnectionString(host, port, user, password, "");

        private static string BuildConnectionString(string host, string port, string user, string password, string database)
        {
            return PelbeVanSettingsHelper.makeConnectionString(new MySqlSettings
            {
                Host        = host ?? "",
                Port        = string.IsNullOrWhiteSpace(port) ? "3306" : port,
                Username    = user ?? "",
                Password    = password ?? "",
                DataBase    = database ?? "",
                charset     = "utf8",
                ConvertZeroDatetime = true,
                AllowUserVariables  = true,
                ConnectTimeout      = 15,
                CommandTimeout      = 60,
            });
        }
    }
}
