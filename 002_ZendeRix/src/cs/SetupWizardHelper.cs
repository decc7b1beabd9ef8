using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using ZendeRix.Models;

#nullable enable

namespace ZendeRix.cs;

// Helpers used by the first-run database picker. They list the databases
// on a MySQL server, test connections, and create a new database either
// from the schema embedded in this assembly or by cloning the table
// structure of a reference database on the same server.
public static class SetupWizardHelper
{
    // Reference databases the wizard clones from, in order of preference.
    private const string PreferredStructureDb = "dbstructure";

    // Names to hide from the dropdown — system schemas + the structure
    // references.
    public static readonly System.Collections.Generic.HashSet<string> SkipDbNames
        = new(System.StringComparer.OrdinalIgnoreCase)
        {
            "information_schema",
            "mysql",
            "performance_schema",
            "sys",
            "dbstructure",
            "sincastructure",
            "sincaupdatedb",
        };

    public static readonly string[] KnownServiceNames =
    {
        "SincAv2",
        "SincAv3",
        "MySQL",
        "MySQL80",
    };

    // ----- runtime probes ------------------------------------------------

    // Returns true if a mysqld process is running (Windows only).
    public static bool IsLocalMySqlServiceRunning(out string matchedName)
    {
        matchedName = "";
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            var p = Process.GetProcessesByName("mysqld");
            try
            {
                if (p.Length > 0)
                {
                    matchedName = "mysqld";
                    return true;
                }
            }
            finally
            {
                foreach (var x in p)
                {
                    try { x.Dispose(); } catch { }
                }
            }
        }
        catch { /* probing failures are non-fatal */ }
        return false;
    }

    // SHOW DATABASES on the connection at host:port user:password
    // (no DataBase in the connection string — listing across schemas).
    // Filtered through SkipDbNames.
    public static async Task<System.Collections.Generic.List<string>> ListUserDatabasesAsync(
        string host, string port, string user, string password)
    {
        var list = new System.Collections.Generic.List<string>();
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
                if (!string.IsNullOrWhiteSpace(name) && !SkipDbNames.Contains(name))
                    list.Add(name);
            }
        }
        catch (Exception e)
        {
            MessageBox2.GetService().ShowE(
                "Could not list databases: " + e.Message,
                "Setup", 2);
        }
        return list;
    }

    // Opens a connection at host:port (no DB) and reports any error
    // message. Returns null on success.
    public static async Task<string?> TestServerConnectionAsync(
        string host, string port, string user, string password)
    {
        try
        {
            var cs = BuildNoDbConnectionString(host, port, user, password);
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync();
            return null;
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    // Opens a connection to a specific (host, port, db) tuple. Returns
    // null on success, the error message otherwise.
    public static async Task<string?> TestDatabaseConnectionAsync(
        string host, string port, string user, string password, string database)
    {
        try
        {
            var cs = BuildConnectionString(host, port, user, password, database);
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync();
            return null;
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    // Creates `newDbName` and fills it with the embedded schema when one
    // is bundled, otherwise clones the DDL of the reference structure
    // DB's tables into it.
    //
    // Progress callback fires once per table. Returns a success/message
    // tuple.
    public static async Task<(bool Ok, string Message)> CreateAndCloneDbAsync(
        string host, string port, string user, string password,
        string newDbName,
        Action<int, int, string>? progress = null)
    {
        if (string.IsNullOrWhiteSpace(newDbName))
            return (false, "New database name is required.");

        // Only letters, digits and underscores — the name is spliced into
        // the CREATE DATABASE and USE statements below.
        foreach (var ch in newDbName)
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits. For example,
            // "shop_2" passes and "shop-2" is rejected. A backtick can never get through to the
            // SQL below.
            if (!char.IsLetterOrDigit(ch) && ch != '_')
                return (false, "Database name may only contain letters, digits, and underscores.");
        }

        var cs = BuildNoDbConnectionString(host, port, user, password);
        var targetCs = BuildConnectionString(host, port, user, password, newDbName);
        try
        {
            // 1) Connect at host/port with no DataBase, create the new DB
            //    if it doesn't already exist.
            await using (var conn = new MySqlConnection(cs))
            {
                await conn.OpenAsync();
                // With IF NOT EXISTS an existing database is reused. The table count that follows
                // decides whether it may be filled.
                await using var cmd = new MySqlCommand(
                    "CREATE DATABASE IF NOT EXISTS `" + newDbName + "` " +
                    "DEFAULT CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;", conn);
                await cmd.ExecuteNonQueryAsync();
            }

            // 2) Refuse to clone into a DB that already has tables.
            var tablesBefore = await CountTablesAsync(targetCs);
            if (tablesBefore > 0)
            {
                return (false, $"Database '{newDbName}' already has {tablesBefore} table(s). " +
                    "Pick a different name to avoid overwriting.");
            }

            // 2.5) Embedded PelbeVan schema, when this build carries one.
            var embeddedSql = LoadEmbeddedDbStructureSql();
            if (!string.IsNullOrEmpty(embeddedSql))
            {
                try
                {
                    progress?.Invoke(0, 1, "Importing embedded schema...");
                    // MySqlBackup imports synchronously, so it runs on a pool thread. The
                    // 600-second timeout covers the whole dump rather than one statement.
                    await Task.Run(() =>
                    {
                        using var conn = new MySqlConnection(targetCs);
                        conn.Open();
                        using var cmd = new MySqlCommand { Connection = conn };
                        cmd.CommandTimeout = 600;
                        using var backup = new MySql.Data.MySqlClient.MySqlBackup(cmd);
                        backup.ImportFromString(embeddedSql);
                    });
                    var tablesAfter = await CountTablesAsync(targetCs);
                    progress?.Invoke(1, 1, "Schema imported.");
                    return (true,
                        $"Database '{newDbName}' created with {tablesAfter} table(s) from the bundled PelbeVan schema.");
                }
                catch (Exception e)
                {
                    // Fall through to the structure-clone path.
                    MessageBox2.GetService().Debug(
                        "Embedded schema import failed: " + e.Message, "Setup");
                }
            }

            // 3) Pick the structure to clone from. If none of the
            //    reference DBs exist on this server we still succeed —
            //    the new DB is created, just empty of tables.
            string? structureDb = await PickStructureDbAsync(host, port, user, password);
            // Null is also returned when the database list cannot be read. In that case the new
            // database stays without tables and this still reports success.
            if (structureDb is null)
            {
                return (true,
                    "Database '" + newDbName + "' created. " +
                    "Schema not loaded — no embedded PelbeVan dump in this build " +
                    "and no 'dbstructure' / 'sincastructure' schema found on " +
                    "this server. Run Troubleshoot after setup to backfill the schema.");
            }

            var structureCs = BuildConnectionString(host, port, user, password, structureDb);

            // 4) For each table in the structure DB, run the
            //    SHOW CREATE TABLE → CREATE TABLE flow. Same-server, no
            //    row data — just the schema.
            var tables = new System.Collections.Generic.List<string>();
            // The table list is read in full and its connection closed before any DDL is run
            // against the target.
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
                return (true, "Database '" + newDbName + "' created (structure DB was empty).");

            // The counter is 1-based. With 40 tables the callback sees (1, 40, name) through (40,
            // 40, name).
            int i = 0;
            foreach (var table in tables)
            {
                i++;
                progress?.Invoke(i, tables.Count, table);
                var ddl = await ReadCreateTableAsync(structureCs, table);
                // Tables whose DDL cannot be read are skipped without a message. The final message
                // still counts them in tables.Count.
                if (string.IsNullOrEmpty(ddl)) continue;

                // USE is prepended so the CREATE lands in the new database. Foreign key checks are
                // off for the CREATE so tables may reference ones created later. All statements go
                // in one batch.
                ddl = "USE `" + newDbName + "`;\nSET FOREIGN_KEY_CHECKS=0;\n" + ddl + ";\nSET FOREIGN_KEY_CHECKS=1;";
                try
                {
                    // Each table gets its own connection, so a failed CREATE leaves no state
                    // behind for the next one.
                    await using var conn = new MySqlConnection(targetCs);
                    await conn.OpenAsync();
                    await using var cmd = new MySqlCommand(ddl, conn) { CommandTimeout = 60 };
                    await cmd.ExecuteNonQueryAsync();
                }
                catch (Exception e)
                {
                    // Continue — one missing table shouldn't abort the whole
                    // clone.
                    MessageBox2.GetService().Debug(
                        "CREATE TABLE failed for " + table + ": " + e.Message, "Setup");
                }
            }

            return (true, $"Database '{newDbName}' created with {tables.Count} table(s) cloned from {structureDb}.");
        }
        catch (Exception e)
        {
            return (false, e.Message);
        }
    }

    // Applies the embedded schema to `dbName` when that database has no
    // tables yet. Leaves non-empty databases untouched.
    public static async Task<(bool Ok, string Message)> EnsureSchemaIfEmptyAsync(
        string host, string port, string user, string password, string dbName)
    {
        // A blank name returns failure with an empty message.
        if (string.IsNullOrWhiteSpace(dbName))
            return (false, "");

        var targetCs = BuildConnectionString(host, port, user, password, dbName);
        int existingTables;
        try
        {
            existingTables = await CountTablesAsync(targetCs);
        }
        catch (Exception e)
        {
            return (false, "Could not check existing tables: " + e.Message);
        }
        // A connection failure counts as zero tables, so execution continues to the import and
        // reports its error there.
        // A database that already holds the program's schema (its `update` version table) is kept
        // as it is and may be chosen; one holding other tables is refused.
        if (existingTables > 0)
            return (await TableExistsAsync(targetCs, "update"),
                $"Database '{dbName}' already has {existingTables} table(s) — schema not modified.");

        var embeddedSql = LoadEmbeddedDbStructureSql();
        if (string.IsNullOrEmpty(embeddedSql))
        {
            return (false,
                "Database '" + dbName + "' is empty but no embedded PelbeVan schema is available " +
                "in this build. Run Troubleshoot after setup to backfill the schema.");
        }

        try
        {
            await Task.Run(() =>
            {
                using var conn = new MySqlConnection(targetCs);
                conn.Open();
                using var cmd = new MySqlCommand { Connection = conn };
                cmd.CommandTimeout = 600;
                using var backup = new MySql.Data.MySqlClient.MySqlBackup(cmd);
                backup.ImportFromString(embeddedSql);
            });
            var tablesAfter = await CountTablesAsync(targetCs);
            return (true, $"Database '{dbName}' was empty — applied PelbeVan schema ({tablesAfter} table(s)).");
        }
        catch (Exception e)
        {
            return (false, "Schema import failed: " + e.Message);
        }
    }

    // ----- internals -----------------------------------------------------

    private const string EmbeddedSchemaResource = "ZendeRix.Resources.dbstructure.sql";

    // Public read of the bundled schema.
    public static string? EmbeddedDbStructureSql() => LoadEmbeddedDbStructureSql();

    // Loads the PelbeVan schema dump (dbstructure.sql) embedded as an
    // assembly resource. Returns null when the resource is absent or
    // cannot be read.
    private static string? LoadEmbeddedDbStructureSql()
    {
        try
        {
            // The manifest name is the root namespace plus folder path plus file name. Moving or
            // renaming the file changes it and makes this return null.
            using var stream = typeof(SetupWizardHelper).Assembly.GetManifestResourceStream(EmbeddedSchemaResource);
            if (stream == null) return null;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch
        {
            return null;
        }
    }

    // Number of tables in the active DB of `connectionString`; 0 when the
    // connection or query fails.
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

    // Whether the active DB of `connectionString` has the table; false when the query fails.
    private static async Task<bool> TableExistsAsync(string connectionString, string table)
    {
        try
        {
            await using var conn = new MySqlConnection(connectionString);
            await conn.OpenAsync();
            await using var cmd = new MySqlCommand(
                "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @t;", conn);
            cmd.Parameters.AddWithValue("@t", table);
            return Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
        }
        catch { return false; }
    }

    // Returns the first reference structure DB (preferred dbstructure,
    // then sincastructure) that is present on the connected MySQL
    // server, or null if neither exists.
    private static async Task<string?> PickStructureDbAsync(
        string host, string port, string user, string password)
    {
        var cs = BuildNoDbConnectionString(host, port, user, password);
        var present = new System.Collections.Generic.HashSet<string>(
            System.StringComparer.OrdinalIgnoreCase);
        try
        {
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync();
            await using var cmd = new MySqlCommand("SHOW DATABASES;", conn);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                if (!reader.IsDBNull(0)) present.Add(reader.GetString(0));
        }
        catch { return null; }

        // The lookup is case-insensitive, and the constant's own spelling is what gets returned.
        if (present.Contains(PreferredStructureDb)) return PreferredStructureDb;
        if (present.Contains("sincastructure")) return "sincastructure";
        return null;
    }

    private static async Task<string?> ReadCreateTableAsync(string connectionString, string table)
    {
        try
        {
            await using var conn = new MySqlConnection(connectionString);
            await conn.OpenAsync();
            // Doubling backticks keeps the name a single quoted identifier. For example, a`b
            // becomes `a``b`.
            await using var cmd = new MySqlCommand("SHOW CREATE TABLE `" + table.Replace("`", "``") + "`;", conn);
            await using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
                return reader.IsDBNull(1) ? null : reader.GetString(1);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// An empty database leaves the connection without a default schema, which lets it list or
    /// create schemas.
    /// </summary>
    private static string BuildNoDbConnectionString(
        string host, string port, string user, string password)
        => BuildConnectionString(host, port, user, password, "");

    private static string BuildConnectionString(
        string host, string port, string user, string password, string database)
    {
        // A blank port becomes 3306 and null fields become empty strings.
        return PelbeVanSettingsHelper.makeConnectionString(new MySqlSettings
        {
            Host = host ?? "",
            Port = string.IsNullOrWhiteSpace(port) ? "3306" : port,
            Username = user ?? "",
            Password = password ?? "",
            DataBase = database ?? "",
            charset = "utf8",
            ConvertZeroDatetime = true,
            AllowUserVariables = true,
            ConnectTimeout = 15,
            CommandTimeout = 60,
        }, true);
    }
}
