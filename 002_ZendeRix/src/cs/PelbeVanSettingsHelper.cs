/*
 * Diagnoses and repairs the local MySQL schema, and builds MySQL connection strings from the
 * stored settings. TroubleShoot drives the repair in a fixed order. It reads the local database
 * name and checks the connection. It then loads a reference schema from embedded SQL into a
 * scratch database and reads both schemas from information_schema into the shared databaseModel
 * collections. Finally it creates missing tables and adds or changes columns that differ. The
 * steps pass data through static state in databaseModel and SettingsModel and report progress as
 * log entries, so their order matters. Other helpers build pooled or unpooled connection strings,
 * read one value from a connection string, create a database, dump the general database to SQL
 * text and test a fixed second connection.
 */
using Newtonsoft.Json;
using MySql.Data.MySqlClient;
using ZendeRix.Constants;
using ZendeRix.Models;
using static ZendeRix.Models.databaseModel;
using System;
using System.Collections.Generic;
using System.Data.Common;

using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    /// <summary>
    /// All members are static, so every caller shares the collections, logs and SQL text this class
    /// fills.
    /// </summary>
    public class PelbeVanSettingsHelper
    {
        // Disposable shadow copy of the built-in reference structure, loaded from the embedded schema
        // before every compare.
        private const string RefStructureDb = "pelbevan_structure_ref";

        // Upper limit for the Connect Timeout written into a connection string.
        private const int MaxConnectTimeoutSeconds = 60;

        /// <summary>
        /// Collects generated SQL. fixTables appends every CREATE TABLE statement before running
        /// it, while FixColumns appends only the ALTER statements that failed.
        /// </summary>
        public static string txtdt = "";

        /// <summary>
        /// Gets the MySQL connection string for the given mode. The general modes use a pooled
        /// connection when the machine config enables it; test, maintenance and no-database modes are unpooled.
        /// </summary>
        /// <param name="mode">The connection mode: empty for general use, "TestLocal", "Local", "Finance", "Localspeed", "sincaupdatedb", "structure", "Nodb" or "FincanceYear"</param>
        /// <param name="mySqlConfigs">Optional MySQL configuration, used when mode is "TestLocal"</param>
        /// <returns>The constructed connection string, or null on failure</returns>
        public static async Task<string> MySqlConnectionString(string mode = "", MySqlSettingsMain mySqlConfigs = null)
        {
            try
            {
                // With no settings service there is nothing to read, so the method returns null
                // before touching SettingsModel.
                if (cs.PelbeVanSettingsHelper2._currentService == null)
                    return null;
                // Every mode except TestLocal and Nodb re-reads the settings file first and
                // replaces SettingsModel._mySql. TestLocal and Nodb reuse whatever was loaded
                // last.
                if (mode != "TestLocal" && mode != "Nodb")
                {
                    MySqlSettingsMain settings = await cs.PelbeVanSettingsHelper2.GetService().ReadDBSettingsFile();
                    SettingsModel._mySql = settings;
                    // An empty Mysql list returns null before any connection string is built.
                    if (settings.Mysql.Count() == 0)
                        return null;

                    SettingsModel._mySql.Mysql.First().ShallowCopy();
                }
                string connectionString = null;
                // Every mode starts from the object returned by MysqlTemp.ShallowCopy(), so the
                // database and timeout edits below go to that object. The one exception is
                // TestLocal with mySqlConfigs supplied.
                MySqlSettings _temp = SettingsModel._mySql.MysqlTemp.ShallowCopy();
                _temp.ConvertZeroDatetime = true;
                // A mode that matches no case leaves connectionString null, so an unknown mode
                // returns null.
                switch (mode)
                {
                    // The empty mode, "Local" and "Localspeed" all produce the same pooled string
                    // from the unmodified copy.
                    case "":
                        connectionString = makeConnectionString(_temp);
                        break;
                    case "TestLocal":
                        // TestLocal is always unpooled. When configs are passed,
                        // ConvertZeroDatetime is set on the caller's own MysqlTemp object, not on
                        // a copy.
                        if (mySqlConfigs == null)
                            connectionString = makeConnectionString(_temp, false);
                        else
                        {
                            mySqlConfigs.MysqlTemp.ConvertZeroDatetime = true;
                            connectionString = makeConnectionString(mySqlConfigs.MysqlTemp, false);
                        }

                        break;
                    case "Local":
                        connectionString = makeConnectionString(_temp);
                        break;
                    case "Finance":
                        // The database name is the mode text itself, so the result contains
                        // "database=Finance;".
                        _temp.DataBase = mode;
                        connectionString = makeConnectionString(_temp);
                        break;
                    case "Localspeed":
                        connectionString = makeConnectionString(_temp);
                        break;
                    case "sincaupdatedb":
                        _temp.DataBase = "sincaupdatedb";
                        connectionString = makeConnectionString(_temp, false);
                        break;
                    case "structure":
                        _temp.DataBase = "sincastructure";
                        connectionString = makeConnectionString(_temp, false);
                        break;
                    case "Nodb":

                        // An empty DataBase makes makeConnectionString omit the database key
                        // entirely. This gives a server-level session, which CreateDBAsync uses to
                        // run CREATE DATABASE.
                        _temp.DataBase = "";
                        _temp.charset = "utf8";
                        _temp.ConvertZeroDatetime = true;
                        _temp.AllowUserVariables = true;
                        // makeConnectionString caps the connect timeout, so 28800 is written as
                        // "Connect Timeout=60;". The command timeout stays 28800.
                        _temp.ConnectTimeout = 28800;
                        _temp.CommandTimeout = 28800;
                        connectionString = makeConnectionString(_temp, false);

                        break;
                    case "FincanceYear":
                        // Same options as Nodb, but with database "FincanceYear" and a pooled
                        // connection when the settings allow it.
                        _temp.DataBase = mode;
                        _temp.charset = "utf8";
                        _temp.ConvertZeroDatetime = true;
                        _temp.AllowUserVariables = true;
                        _temp.ConnectTimeout = 28800;
                        _temp.CommandTimeout = 28800;
                        connectionString = makeConnectionString(_temp);
                        break;
                }
                return connectionString;
            }
            catch (Exception _ex)
            {
                // Any failure, including a settings file that cannot be read, is shown in a
                // message box and turns into a null result.
                MessageBox2.GetService().ShowMD(_ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None, false);
                return null;
            }
        }
        /// <summary>
        /// Appends each option in a fixed order, and only when it is set. Example: Host "h", Port
        /// "3306", DataBase "" and ConnectTimeout 90 give "host=h;port=3306;Connect Timeout=60;"
        /// followed by the charset and pooling parts. Zero or negative timeouts are left out.
        /// </summary>
        public static string makeConnectionString(MySqlSettings _temp, bool pooled = true )
        {
            string connectionString = "";


            connectionString += string.IsNullOrEmpty(_temp.Host) ? "" : "host=" + _temp.Host + ";";
            connectionString += string.IsNullOrEmpty(_temp.Port) ? "" : "port=" + _temp.Port + ";";
            connectionString += string.IsNullOrEmpty(_temp.Username) ? "" : "user id=" + _temp.Username + ";";
            connectionString += string.IsNullOrEmpty(_temp.Password) ? "" : "password=" + _temp.Password + ";";
            connectionString += string.IsNullOrEmpty(_temp.DataBase) ? "" : "database=" + _temp.DataBase + ";";
            connectionString += _temp.ConvertZeroDatetime ? "ConvertZeroDateTime=True;AllowZeroDateTime=True;" : "";
            connectionString += _temp.AllowUserVariables ? "Allow User Variables=True;" : "";
            connectionString += _temp.ConnectTimeout <= 0 ? "" : $"Connect Timeout={Math.Min(_temp.ConnectTimeout, MaxConnectTimeoutSeconds)};";
            connectionString += _temp.CommandTimeout <= 0 ? "" : $"Command Timeout={_temp.CommandTimeout};";
            connectionString += string.IsNullOrEmpty(_temp.charset) ? "" : "charset=" + _temp.charset + ";";
            // Both conditions must hold. Example: MinPoolSize -5 and MaxPoolSize 0 give
            // "Pooling=True;Min Pool Size=0;Max Pool Size=30;". Otherwise "Pooling=False;" is
            // written explicitly.
            if (pooled && _temp.Pooling)
            {
                // Caller asked for a pooled connection and the machine config enables it.
                connectionString += "Pooling=True;";
                connectionString += $"Min Pool Size={Math.Max(0, _temp.MinPoolSize)};";
                connectionString += $"Max Pool Size={(_temp.MaxPoolSize > 0 ? _temp.MaxPoolSize : 30)};";
            }
            else
            {
                connectionString += "Pooling=False;";
            }



            return connectionString;
        }

        /// <summary>
        /// Forces an existing connection string to be unpooled. A null or blank input comes back
        /// as-is, with null turned into "".
        /// </summary>
        public static string Unpooled(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                return connectionString ?? "";

            // Strip any pooling options, including the long "minimum/maximum pool size" synonyms.
            string stripped = Regex.Replace(connectionString,
                @"(?i)(?<=^|;)\s*(pooling|min(imum)?\s*pool\s*size|max(imum)?\s*pool\s*size)\s*=\s*[^;]*;?", "");
            // Makes sure the appended option starts a new pair. Example: "host=h" becomes
            // "host=h;Pooling=False;".
            if (!stripped.EndsWith(";", StringComparison.Ordinal))
                stripped += ";";

            return stripped + "Pooling=False;";
        }


        /// <summary>
        /// Synchronous-looking alias that just returns the async task.
        /// </summary>
        public static Task<bool> CreateDB(string db, bool msg = false)
        {
            return CreateDBAsync(db, msg);
        }
        public static async Task<bool> CreateDBAsync(string db, bool msg = false)
        {

            // Connects with the Nodb string, so the target database does not have to exist yet.
            string mySqlConnectionString = await PelbeVanSettingsHelper.MySqlConnectionString("Nodb");
            try
            {
                using (MySqlConnection mySqlConnection = new MySqlConnection(mySqlConnectionString))
                {
                    using (DbCommand cmd = mySqlConnection.CreateCommand())
                    {
                        await mySqlConnection.OpenAsync();

                        // Backticks in the name are doubled so the name stays one quoted
                        // identifier. Example: a`b becomes `a``b`. A null name becomes an empty
                        // identifier.
                        cmd.CommandText = "CREATE DATABASE IF NOT EXISTS `" + (db ?? "").Replace("`", "``") + "`;";
                        await cmd.ExecuteNonQueryAsync();
                        // The flag works in reverse: passing true suppresses the success message,
                        // which is how PrepareReferenceStructureAsync creates its scratch database
                        // quietly.
                        if (msg == false)
                            MessageBox2.GetService().ShowMD("DATABASE CREATED", "", MessageBoxButton.OK, MessageBoxImage.None, false);
                        return true;
                    }
                }


            }
            catch (Exception _ex)
            {

                // Errors always show a message box, whatever msg is, and return false.
                MessageBox2.GetService().ShowMD("Error : " + _ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None, false);
               
                return false;
            }
           
        }

        /// <summary>
        /// Returns an empty string when every step succeeds, and null as soon as any step returns
        /// false or throws. Later steps depend on the state earlier ones leave behind.
        /// </summary>
        public static async Task<string> TroubleShoot()
        {
            try
            {
                string text = "";

                // Sets SettingsModel.localDBName, which DBStructure(false) needs in order to pick
                // the schema to read.
                if (!await checkLocalDBNames())
                    return null;

                if (!await CheckLocalDBConnectionAsync())//local
                    return null;

                if (!await PrepareReferenceStructureAsync())
                {
                    // The reference structure could not be loaded; comparing live data to an empty
                    // reference would falsely flag every table and column as missing.
                    return null;
                }

                // Loads the local columns into _localCollection and then the reference columns
                // into _serverCollection. Either schema returning no rows stops the run.
                if (!await DBStructure(false))
                    return null;

                if (!await DBStructure(true))
                    return null;

                // Tables come first, so that newly created tables are back in _localCollection
                // before columns are compared.
                if (!await CheckTables())
                    return null;
                if (!await CheckCol())
                    return null;

                // text is never changed above, so success always returns "".
                return text;
            }
            catch (Exception _ex)
            {
                MessageBox2.GetService().ShowMD(_ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None, false);
                return null;
            }

        }
       

        /// <summary>
        /// Compares table names only. Each table found in the reference schema but not locally is
        /// created from the reference column rows.
        /// </summary>
        private static async Task<bool> CheckTables()
        {
            try
            {
                IEnumerable<string> localTables = databaseModel._localCollection.Select(x => x.TABLE_NAME.ToString());
                IEnumerable<string> cloudTables = databaseModel._serverCollection.Select(x => x.TABLE_NAME.ToString());
                localTables = localTables.Distinct();
                cloudTables = cloudTables.Distinct();

                PelbeVanSettingsHelper.AddLogs("Total " + localTables.Count().ToString() + " tables found in local database & " + cloudTables.Count().ToString() + " tables in cloud.", "Local DB Table", DateTime.Now, "AlertCircle", "DodgerBlue");

                // Set difference by name. Example: reference {a, b, c} and local {a, c} gives {b}.
                // Local-only tables are left alone.
                IEnumerable<string> tablesNotFound = cloudTables.Except(localTables);
                if (tablesNotFound.Count() > 0)
                {
                    foreach (var item in tablesNotFound)
                    {
                        // The result of each table creation is not checked. Failures only produce
                        // log entries, and the method still returns true.
                        await fixTables(item);

                    }
                }

                PelbeVanSettingsHelper.AddLogs("Local database tables are okay! ", "Local DB Table", DateTime.Now, "TickCircle", "Green");
                return true;
            }
            catch (Exception _ex)
            {
                PelbeVanSettingsHelper.AddLogs(_ex.Message, "Check Tables", DateTime.Now, "CloseCircle", "Red");
                return false;
            }

        }
        private static async Task<bool> CheckCol()
        {

            try
            {
                foreach (var _s in databaseModel._serverCollection)
                {
                    // A reference column counts as present only if a local row matches all eight
                    // attributes exactly. Example: int(11) against int, or a different collation,
                    // adds the column to _diff.
                    List<DBStructure> localStructures = databaseModel._localCollection.Where(y => y.TABLE_NAME == _s.TABLE_NAME && y.COLUMN_NAME == _s.COLUMN_NAME && y.COLUMN_TYPE == _s.COLUMN_TYPE && y.CHARACTER_SET_NAME == _s.CHARACTER_SET_NAME && y.COLLATION_NAME == _s.COLLATION_NAME && y.COLUMN_KEY == _s.COLUMN_KEY && y.IS_NULLABLE == _s.IS_NULLABLE && y.EXTRA == _s.EXTRA).ToList();
                    if (localStructures.Count == 0)
                    {
                        // _diff is only appended to here, so the count logged below covers
                        // everything _diff already held.
                        databaseModel._diff.Add(_s);
                    }
                }
                if (databaseModel._diff.Count() == 0)
                {
                    PelbeVanSettingsHelper.AddLogs("Table Columns are okay! ", "Local DB Column", DateTime.Now, "TickCircle", "Green");
                    return true;
                }
                PelbeVanSettingsHelper.AddLogs("Total " + databaseModel._diff.Count().ToString() + " difference with cloud database.","Columns Check",DateTime.Now, "AlertCircle", "Orange");
                if (databaseModel._diff.Count() > 0)
                {
                    foreach (var item in databaseModel._diff)
                    {
                        // FixColumns takes no arguments and reads the column from _colTemp, so
                        // _colTemp must be set immediately before each call.
                        databaseModel._colTemp = item.ShallowCopy();
                        await FixColumns();
                    }
                }

                // Returns true even if some FixColumns calls failed. Their failures appear only in
                // the logs and in txtdt.
                PelbeVanSettingsHelper.AddLogs("Table Columns are okay! ", "Local DB Column", DateTime.Now, "TickCircle", "Green");
                return true;
            }
            catch (Exception _ex)
            {
                PelbeVanSettingsHelper.AddLogs(_ex.Message, "Check Columns", DateTime.Now, "CloseCircle", "Red");
                return false;
            }
        }
        /// <summary>
        /// Builds one ALTER TABLE statement for the column in _colTemp, runs it, and then disposes
        /// _colTemp on every path.
        /// </summary>
        private static async Task<bool> FixColumns()
        {

            try
            {
                string _sql = "ALTER TABLE `" + databaseModel._colTemp.TABLE_NAME + "` ";
                List<string> NewTableOptions = new List<string>();

                // is nullable
                string NULL_NOT_NULL = "";
                // Only "NO" adds NOT NULL. Any other value leaves nullability to the column type's
                // default, and no DEFAULT clause is ever written.
                if (databaseModel._colTemp.IS_NULLABLE.ToUpper() == "NO")
                {
                    NULL_NOT_NULL = " NOT NULL";
                }
                // character set name
               
                string CHARACTER_SET = "";
                if (!string.IsNullOrEmpty(databaseModel._colTemp.CHARACTER_SET_NAME))
                {
                    CHARACTER_SET = " CHARACTER SET " + databaseModel._colTemp.CHARACTER_SET_NAME;
                }

                string COLLATE = "";
                if (!string.IsNullOrEmpty(databaseModel._colTemp.COLLATION_NAME))
                {
                    COLLATE = " COLLATE " + databaseModel._colTemp.COLLATION_NAME;
                }

                // extra
                string EXTRA = "";
                // Any EXTRA containing DEFAULT_GENERATED is dropped as a whole. Other values are
                // uppercased. Example: "auto_increment" becomes "AUTO_INCREMENT".
                if (!string.IsNullOrEmpty(databaseModel._colTemp.EXTRA) && !databaseModel._colTemp.EXTRA.ToUpper().Contains("DEFAULT_GENERATED"))
                {
                   EXTRA = databaseModel._colTemp.EXTRA.ToUpper();
                }

                // change or add column
                string CHANGE_OR_ADD = "CHANGE COLUMN `" + databaseModel._colTemp.COLUMN_NAME + "` ";
                // If the table has a column with the same name, ignoring case, the statement
                // redefines it. Otherwise it switches to ADD COLUMN.
                List<DBStructure> s_local = databaseModel._localCollection.Where(y => y.TABLE_NAME == databaseModel._colTemp.TABLE_NAME && y.COLUMN_NAME.ToLower() == databaseModel._colTemp.COLUMN_NAME.ToLower()).ToList();
                if (s_local.Count == 0)
                {
                    s_local = databaseModel._localCollection.Where(y => y.TABLE_NAME == databaseModel._colTemp.TABLE_NAME && y.COLUMN_NAME == databaseModel._colTemp.COLUMN_NAME).ToList();
                    if (s_local.Count == 0)
                    {
                        PelbeVanSettingsHelper.AddLogs("Adding new column : " + databaseModel._colTemp.TABLE_NAME + ".", databaseModel._colTemp.COLUMN_NAME, DateTime.Now, "AlertCircle", "Orange");
                        CHANGE_OR_ADD = "ADD COLUMN";
                    }
                }

                // Example: table t with column qty int(11), IS_NULLABLE "NO" and no charset gives
                // "ALTER TABLE `t` CHANGE COLUMN `qty`  `qty` int(11)  NOT NULL ;". CHANGE repeats
                // the name as both old and new name.
                NewTableOptions.Add(CHANGE_OR_ADD + " `" + databaseModel._colTemp.COLUMN_NAME + "` " + databaseModel._colTemp.COLUMN_TYPE + " " + CHARACTER_SET + COLLATE + NULL_NOT_NULL + " " + EXTRA);



                    
                _sql += string.Join(" ", NewTableOptions) + ";";
                
                // The success message says "added" even when an existing column was changed.
                if (await PelbeVanDb.MySQLWorkAsync(_sql, "", ""))
                {
                    PelbeVanSettingsHelper.AddLogs("New column added : " + databaseModel._colTemp.COLUMN_NAME + ".", databaseModel._colTemp.TABLE_NAME, DateTime.Now, "TickCircle", "Green");
                    databaseModel._colTemp.Dispose();
                    return true;
                }
                // Only failed statements are kept in txtdt.
                txtdt += "\n" + _sql;
                PelbeVanSettingsHelper.AddLogs("Something went wrong!", "Column creation failed", DateTime.Now, "CloseCircle", "Red");       
                databaseModel._colTemp.Dispose();
                return false;
            }
            catch (Exception _ex)
            {
                PelbeVanSettingsHelper.AddLogs(_ex.Message, "Adding column failed", DateTime.Now, "CloseCircle", "Red");

                databaseModel._colTemp.Dispose();
                return false;
            }
           
        }
        /// <summary>
        /// Builds CREATE TABLE from the reference rows for one table, in the order they appear in
        /// _serverCollection. On success it reloads the local column list.
        /// </summary>
        private static async Task<bool> fixTables(string tableName)
        {
            try
            {

                PelbeVanSettingsHelper.AddLogs("Creating table " + tableName + ".", "Creating Table", DateTime.Now, "AlertCircle", "Orange");

                string sqlString = "CREATE TABLE `" + tableName + "` (";

                //create columns
                List<string> NewTableOptions = new List<string>();
                // Matching on the exact table name picks up every reference column of this table.
                List<DBStructure> ss = databaseModel._serverCollection.Where(x => x.TABLE_NAME == tableName).ToList();
                foreach (DBStructure s in ss)
                {
                    // is nullable
                    string NULL_NOT_NULL = "";
                    if (s.IS_NULLABLE.ToUpper() == "NO")
                    {
                        NULL_NOT_NULL = " NOT NULL";
                    }
                    // character set name
                   
                    string CHARACTER_SET = "";
                    if (!string.IsNullOrEmpty(s.CHARACTER_SET_NAME))
                    {
                        CHARACTER_SET = " CHARACTER SET " + s.CHARACTER_SET_NAME;
                    }
                
                    string COLLATE = "";
                    if (!string.IsNullOrEmpty(s.COLLATION_NAME))
                    {
                        COLLATE = " COLLATE " + s.COLLATION_NAME;
                    }

                    // extra
                    string EXTRA = "";
                    if (!string.IsNullOrEmpty(s.EXTRA) && !s.EXTRA.ToUpper().Contains("DEFAULT_GENERATED"))
                    {
                        EXTRA = s.EXTRA.ToUpper();
                    }


                    // Column definitions use the same clauses as FixColumns, so a column's charset
                    // and collation override the table default written at the end.
                    NewTableOptions.Add("`" + s.COLUMN_NAME + "` " + s.COLUMN_TYPE + " " + CHARACTER_SET + COLLATE + NULL_NOT_NULL + " " + EXTRA);

                }


                // now keys
                List<string> primaryKeyColumns = ss.Where(x => x.COLUMN_KEY.ToUpper() == "PRI").Select(x => "`" + x.COLUMN_NAME + "`").ToList();
                // All PRI columns go into one key, in row order. Example: id and line give
                // "PRIMARY KEY (`id`, `line`)".
                if (primaryKeyColumns.Count > 0)
                {
                    NewTableOptions.Add("PRIMARY KEY (" + string.Join(", ", primaryKeyColumns) + ")");
                }
                foreach (DBStructure s in ss)
                {
                    if (s.COLUMN_KEY.ToUpper() == "PRI")
                    {
                        // The primary key is added once above, covering all of its columns.
                    }
                    else if (s.COLUMN_KEY.ToUpper() == "UNI")
                    {
                        // Each UNI column gets its own single-column unique key named after it.
                        // Example: code gives "UNIQUE KEY `code_UNIQUE` (`code`)".
                        NewTableOptions.Add("UNIQUE KEY `" + s.COLUMN_NAME + "_UNIQUE` (`" + s.COLUMN_NAME + "`)");
                    }
                    else if (s.COLUMN_KEY.ToUpper() == "MUL")
                    {
                        // Each MUL column gets a single-column index that shares the column's
                        // name. Composite secondary indexes cannot be rebuilt from these
                        // per-column rows.
                        NewTableOptions.Add("KEY `" + s.COLUMN_NAME + "` (`" + s.COLUMN_NAME + "`)");
                    }
                }

                sqlString += string.Join(", ", NewTableOptions);

                // The table options are always InnoDB with utf8 and utf8_unicode_ci, whatever the
                // reference table used.
                sqlString += ") ENGINE = InnoDB DEFAULT CHARSET = utf8 COLLATE = utf8_unicode_ci;";

                // Recorded before execution, so txtdt holds the statement whether or not it
                // succeeds.
                txtdt += "\n" + sqlString;

                if (await PelbeVanDb.MySQLWorkAsync(sqlString, "", ""))
                {
                    PelbeVanSettingsHelper.AddLogs("New Table created.", tableName, DateTime.Now, "TickCircle", "Green");
                    // The collection is cleared and re-read, because DBStructure only appends.
                    // Without the reload, CheckCol would see the new table's columns as missing.
                    databaseModel._localCollection.Clear();
                    await DBStructure(false);
                    return true;
                }
                PelbeVanSettingsHelper.AddLogs("Something went wrong!", "Creating Table failed", DateTime.Now, "CloseCircle", "Red");
                return false;
            }
            catch (Exception _ex)
            {
                PelbeVanSettingsHelper.AddLogs(_ex.Message, "Creating Table failed", DateTime.Now, "CloseCircle", "Red");
                return false;
            }
            
        }

        /// <summary>
        /// Loads the reference database from the embedded clean structure on every run, so the
        /// compare below never uses an empty copy. Returns false (with a log message)
        /// when the reference cannot be loaded — callers must treat that as fatal and skip the
        /// whole-database structure compare rather than trust an empty baseline.
        /// </summary>
        public static async Task<bool> PrepareReferenceStructureAsync()
        {
            // The whole reference schema comes from one SQL text. An empty text stops the run
            // before any database is created.
            string sql = SetupWizardHelper.EmbeddedDbStructureSql();
            if (string.IsNullOrEmpty(sql))
            {
                AddLogs("The built-in database structure is missing from this build.",
                    "Reference structure", DateTime.Now, "CloseCircle", "Red");
                return false;
            }

            try
            {
                // Created with the message suppressed. If creation fails, CreateDBAsync has
                // already shown the error, and this method returns false.
                if (!await CreateDBAsync(RefStructureDb, true))
                    return false;

                // Starts from the same MysqlTemp settings as the general connection, but points at
                // the scratch database.
                MySqlSettings _temp = SettingsModel._mySql.MysqlTemp.ShallowCopy();
                _temp.DataBase = RefStructureDb;
                // Unpooled: the import holds the session for its whole duration.
                string refCs = makeConnectionString(_temp, false);

                // MySqlBackup.Net is synchronous; run it off the caller's context.
                await Task.Run(() =>
                {
                    using (MySqlConnection cn = new MySqlConnection(refCs))
                    using (MySqlCommand cmd = new MySqlCommand { Connection = cn })
                    {
                        cn.Open();
                        // The import runs inside the open session. The connection is disposed when
                        // the delegate finishes.
                        using (MySqlBackup backup = new MySqlBackup(cmd))
                            backup.ImportFromString(sql);
                    }
                });

                AddLogs("Reference structure loaded from the built-in schema.",
                    "Reference structure", DateTime.Now, "TickCircle", "Green");
                return true;
            }
            catch (Exception _ex)
            {
                AddLogs("Could not load the reference structure: " + _ex.Message,
                    "Reference structure", DateTime.Now, "CloseCircle", "Red");
                return false;
            }
        }

       
        /// <summary>
        /// Streams information_schema.columns for either the reference schema (true) or the local
        /// database (false). Each row is appended to the matching shared collection, and nothing is
        /// cleared here.
        /// </summary>
        public static async Task<bool> DBStructure(bool cloudTest)
        {
            try
            {
                // Only the local name is escaped. The reference name is the constant above.
                string _sql = cloudTest
                    ? "SELECT * FROM information_schema.columns WHERE table_schema = '" + RefStructureDb + "';"
                    : "SELECT * FROM information_schema.columns WHERE table_schema = '" + MySqlHelper.EscapeString(SettingsModel.localDBName ?? "") + "';";

                bool hasRows = false;

                // Each DBNull becomes "", so the string comparisons and ToUpper calls in CheckCol,
                // FixColumns and fixTables never meet a null from this source.
                await foreach (DBStructure item in PelbeVanDb.MySQLStreamAsync<DBStructure>(_sql, reader => new DBStructure
                {
                    COLUMN_NAME = reader["COLUMN_NAME"] is DBNull ? "" : reader["COLUMN_NAME"].ToString() ?? "",
                    CHARACTER_SET_NAME = reader["CHARACTER_SET_NAME"] is DBNull ? "" : reader["CHARACTER_SET_NAME"].ToString() ?? "",
                    COLLATION_NAME = reader["COLLATION_NAME"] is DBNull ? "" : reader["COLLATION_NAME"].ToString() ?? "",
                    EXTRA = reader["EXTRA"] is DBNull ? "" : reader["EXTRA"].ToString() ?? "",
                    COLUMN_TYPE = reader["COLUMN_TYPE"] is DBNull ? "" : reader["COLUMN_TYPE"].ToString() ?? "",
                    IS_NULLABLE = reader["IS_NULLABLE"] is DBNull ? "" : reader["IS_NULLABLE"].ToString() ?? "",
                    COLUMN_KEY = reader["COLUMN_KEY"] is DBNull ? "" : reader["COLUMN_KEY"].ToString() ?? "",
                    TABLE_NAME = reader["TABLE_NAME"] is DBNull ? "" : reader["TABLE_NAME"].ToString() ?? ""
                }))
                {
                    hasRows = true;
                    if (cloudTest)
                    {
                        databaseModel._serverCollection.Add(item);
                    }
                    else
                    {
                        databaseModel._localCollection.Add(item);
                    }
                }

                // A schema that returns no rows counts as failure. This covers both a database
                // with no columns and a name that does not exist.
                if (!hasRows)
                    return false;

                return true;
            }
            catch (Exception _ex)
            {
                AddLogs(_ex.Message, "DBStructure", DateTime.Now, "CloseCircle", "Red");
                return false;
            }
           
        }


        /// <summary>
        /// Requires MainJSONt.json in the settings folder. It then takes the database name from the
        /// first Mysql entry in the settings it reads.
        /// </summary>
        public static async Task<bool> checkLocalDBNames()
        {
            try
            {
                if (!File.Exists(Path.Combine(cs.PelbeVanSettingsHelper2.GetService().SettingsBaseFolder(), "MainJSONt.json")))
                {
                    AddLogs("MainJSONt.json Settings file not found", "File not found", DateTime.Now, "CloseCircle", "Red");

                    return false;
                }

                MySqlSettingsMain settings = await cs.PelbeVanSettingsHelper2.GetService().ReadDBSettingsFile();
                if (!settings.Mysql.Any())
                {
                    AddLogs("No connection settings found", "Connection not found", DateTime.Now, "CloseCircle", "Red");

                    return false;
                }

                // Only entry 0 is used, even when the file lists several connections.
                SettingsModel.localDBName = settings.Mysql[0].DataBase;

                AddLogs("Local database name retrieved : " + SettingsModel.localDBName, "Settings File", DateTime.Now, "TickCircle", "Green");

                return true;


            }
            catch (Exception _ex)
            {
                // Unlike the missing-file and empty-list cases, exceptions go to a message box
                // instead of the log.
                MessageBox2.GetService().ShowMD(_ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None, false);
                return false;
            }
        }

        /// <summary>
        /// Logs the result of PelbeVanDb's connection check. The async variant below does the same
        /// through the async check.
        /// </summary>
        public static bool CheckLocalDBConnection()
        {

            try
            {
                if (PelbeVanDb.MySQLConnectionCheck())
                {
                    AddLogs("Local database connection successful.", "Local DB", DateTime.Now, "TickCircle", "Green");
                    return true;
                }

                AddLogs("Could not connect to Local database.", "Local DB", DateTime.Now, "CloseCircle", "Red");

                return false;

            }
            catch (Exception _ex)
            {
                MessageBox2.GetService().ShowMD(_ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None, false);
                return false;
            }
        }
        public static async Task<bool> CheckLocalDBConnectionAsync()
        {

            try
            {
                if (await PelbeVanDb.MySQLConnectionCheckAsync())
                {
                    AddLogs("Local database connection successful.", "Local DB", DateTime.Now, "TickCircle", "Green");
                    return true;
                }

                AddLogs("Could not connect to Local database.", "Local DB", DateTime.Now, "CloseCircle", "Red");

                return false;

            }
            catch (Exception _ex)
            {
                MessageBox2.GetService().ShowMD(_ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None, false);
                return false;
            }
        }
        /// <summary>
        /// Log entries are stored as data (message, title, time, icon name and color name) in
        /// databaseModel._logs, which every step of the repair writes to.
        /// </summary>
        public static void AddLogs(string _message, string _title, DateTime _dateTime, string _icon = "TickCircle", string _color = "Black")
        {
            databaseModel.troubleLogs _troubleLogs = new databaseModel.troubleLogs();

            _troubleLogs.icon = _icon;
            _troubleLogs.color = _color;
            _troubleLogs.title = _title;
            _troubleLogs.dateTime = _dateTime;
            _troubleLogs.message = _message;



            // The entry built above is added as a ShallowCopy, not as the local object itself.
            databaseModel._logs.Add(_troubleLogs.ShallowCopy());
           
            
           
        }

        /// <summary>
        /// Returns the value of the first pair whose trimmed key matches the requested node,
        /// ignoring case, or "" if none does. Example: "Host = h ;Port=3306" with host gives "h".
        /// </summary>
        public static string ExtractDataFromConnectionString(string connectionString , MySqlConnStringNodes connStringNodes)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
               return "";
            }

            string[] nameValues = connectionString.Split(';');
            string res = "";
            foreach (string nameValue in nameValues)
            {
                // Splitting into at most two parts keeps any '=' inside the value. Example:
                // "password=a=b" gives "a=b". Parts without '=' are skipped.
                string[] keyValue = nameValue.Split('=', 2);
                if (keyValue.Length == 2)
                {
                    // The user node accepts both "user id" and "user". The other nodes accept only
                    // their single key name.
                    if ((connStringNodes == MySqlConnStringNodes.database) && keyValue[0].Trim().Equals("database", StringComparison.OrdinalIgnoreCase))
                    {
                        res = keyValue[1].Trim();
                        break;
                    }
                    else if ((connStringNodes == MySqlConnStringNodes.host) && keyValue[0].Trim().Equals("host", StringComparison.OrdinalIgnoreCase))
                    {
                        res = keyValue[1].Trim();
                        break;
                    }
                    else if ((connStringNodes == MySqlConnStringNodes.port) && keyValue[0].Trim().Equals("port", StringComparison.OrdinalIgnoreCase))
                    {
                        res = keyValue[1].Trim();
                        break;
                    }
                    else if ((connStringNodes == MySqlConnStringNodes.user) && (keyValue[0].Trim().Equals("user id", StringComparison.OrdinalIgnoreCase) || keyValue[0].Trim().Equals("user", StringComparison.OrdinalIgnoreCase)))
                    {
                        res = keyValue[1].Trim();
                        break;
                    }
                    else if ((connStringNodes == MySqlConnStringNodes.password) && (keyValue[0].Trim().Equals("password", StringComparison.OrdinalIgnoreCase)))
                    {
                        res = keyValue[1].Trim();
                        break;
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Dumps the general database, using the empty-mode connection string, to a SQL string. Any
        /// failure is shown and debug-logged, and "" is returned.
        /// </summary>
        public static async Task<string> BackupString()
        {
            try
            {
                // The connection is forced unpooled. If MySqlConnectionString returns null,
                // Unpooled passes "" on, and the failure surfaces when the connection opens.
                using (MySqlConnection conn = new MySqlConnection(Unpooled(await MySqlConnectionString())))
                using (MySqlCommand cmd = new MySqlCommand())
                using (MySqlBackup mb = new MySqlBackup(cmd))
                {
                    cmd.Connection = conn;
                    conn.Open();
                    mb.ExportInfo.InsertLineBreakBetweenInserts = true;
                    mb.ExportInfo.EnableComment = false;
                    // Limits the length of each generated statement so that multi-row inserts are
                    // split across several statements.
                    mb.ExportInfo.MaxSqlLength = 20000;
                    mb.ExportInfo.TextEncoding = System.Text.Encoding.UTF8;
                    mb.ExportInfo.EnableComment = false;
                    mb.ExportInfo.AddCreateDatabase = false;
                    // Each table in the dump is dropped before it is recreated, and no CREATE
                    // DATABASE is emitted, so the dump targets whatever database it is run
                    // against.
                    mb.ExportInfo.AddDropTable = true;
                    string sqlDump = mb.ExportToString();
                    conn.Close();
                    return sqlDump;
                }
            }
            catch (Exception e)
            {
                MessageBox2.GetService().ShowE(e.ToString());
                MessageBox2.GetService().Debug(e.ToString(), "");
                return "";
            }
        }
    

                static string cMySqlUser = "dbstructureuser";

        static string cMySqlPass = "<DB_PASSWORD>";

        static string cMySqlServer = "db4.dbhost.example";

        static string cMySqlPort = "3306";

        static string cMySqlDB = "dbstructure";

        /// <summary>
        /// Assembled once from the static fields above. It does not go through
        /// makeConnectionString, so no timeout cap is applied and no Pooling option is written.
        /// </summary>
        static string cloudProvider = $"host={cMySqlServer};port={cMySqlPort};user id={cMySqlUser};password={cMySqlPass};database={cMySqlDB};" + $"Convert Zero Datetime=True;Connect Timeout=28800;Command Timeout=28800;Allow User Variables=True;charset=utf8;";

        /// <summary>
        /// Has no try/catch, so an exception from the connection check reaches the caller.
        /// Otherwise it logs success or failure like the local check.
        /// </summary>
        public static bool CheckCloudDBConnection()
        {
            if (PelbeVanDb.MySQLConnectionCheck(cloudProvider))
            {
                AddLogs("Cloud database connection successful.", "Cloud DB", DateTime.Now, "TickCircle", "Green");
                return true;
            }

            AddLogs("Could not connect to Cloud database.", "Cloud DB", DateTime.Now, "CloseCircle", "Red");
            return false;
        }

        /// <summary>
        /// Async form of the check above, with the same logging and the same lack of exception
        /// handling.
        /// </summary>
        public static async Task<bool> CheckCloudDBConnectionAsync()
        {
            if (await PelbeVanDb.MySQLConnectionCheckAsync(cloudProvider))
            {
                AddLogs("Cloud database connection successful.", "Cloud DB", DateTime.Now, "TickCircle", "Green");
                return true;
            }

            AddLogs("Could not connect to Cloud database.", "Cloud DB", DateTime.Now, "CloseCircle", "Red");
            return false;
        }
}
}
