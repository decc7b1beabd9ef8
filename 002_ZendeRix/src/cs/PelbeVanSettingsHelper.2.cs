/*
 * Builds MySQL connection strings from saved settings and runs a troubleshooting pass that brings
 * the local database's tables and columns in line with a fixed cloud schema. TroubleShoot runs its
 * steps in a set order. It reads the local database name, checks both connections, then loads each
 * side's information_schema column rows into static collections on Models.databaseModel. It then
 * creates missing tables and alters differing columns. Progress goes to Models.databaseModel._logs
 * through AddLogs, and generated SQL collects in txtdt. Helpers also create a database, read one
 * value out of a connection string and export a database backup as SQL text.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using ZendeRix.Constants;
using System.Text;

namespace ZendeRix.cs
{
    public class PelbeVanSettingsHelper
    {
        /// <summary>
        /// Collects generated SQL, one statement per newline: every CREATE TABLE built by
        /// fixTables, plus each ALTER TABLE that FixColumns could not run. Nothing in this class
        /// resets it, so it keeps growing across troubleshooting runs.
        /// </summary>
        public static string txtdt = "";

        #region connections
        static string cMySqlUser = "dbstructureuser";
        static string cMySqlPass = "<DB_PASSWORD>";
        static string cMySqlServer = "db4.dbhost.example";
        static string cMySqlPort = "3306";
        static string cMySqlDB = "dbstructure";
        /// <summary>
        /// Connection string for the cloud schema, built from the fields above plus fixed options
        /// (28800-second timeouts, utf8). CheckCloudDBConnection(Async) and DBStructure(true) pass
        /// it to PelbeVanDb.
        /// </summary>
        static string cloudProvider = $"host={cMySqlServer};port={cMySqlPort};user id={cMySqlUser};password={cMySqlPass};database={cMySqlDB};" + $"Convert Zero Datetime=True;Connect Timeout=28800;Command Timeout=28800;Allow User Variables=True;charset=utf8;";
        /// <summary>
        /// Returns null in four cases: when no settings service exists, when the settings file
        /// lists no Mysql entries, when mode matches none of the branches below (connectionString
        /// stays null), or on any exception, which is also shown in a message box. Callers such as
        /// CreateDBAsync and BackupString pass the result straight to MySqlConnection.
        /// </summary>
        public static async Task<string> MySqlConnectionString(string mode = "", Models.MySqlSettingsMain mySqlConfigs = null)
        {
            try
            {
                // Checked first because every later branch reads settings through this service.
                if (PelbeVanSettingsHelper2._currentService == null) { return null; }


                // "TestLocal" and "Nodb" reuse whatever is already in Models.SettingsModel._mySql.
                // Every other mode rereads the settings file on each call and stores it there
                // before MysqlTemp is read.
                if (mode != "TestLocal" && mode != "Nodb")
                {
                    Models.SettingsModel._mySql = await PelbeVanSettingsHelper2.GetService().ReadDBSettingsFile();
                    if (Models.SettingsModel._mySql.Mysql.Count() == 0) { return null; }
                    Models.SettingsModel._mySql.Mysql.First().ShallowCopy();
                }

                string connectionString = null;

                Models.MySqlSettings temp = Models.SettingsModel._mySql.MysqlTemp.ShallowCopy();

                // Set for every mode, so makeConnectionString always emits "Convert Zero
                // Datetime=True;". The TestLocal branch sets the same flag on the caller's
                // MysqlTemp when configs are passed in.
                temp.ConvertZeroDatetime = true;

                // "", "Local" and "Localspeed" all produce the same string from temp with its
                // database name unchanged.
                if (mode == "")
                {
                    connectionString = makeConnectionString(temp);
                }
                else if (mode == "TestLocal")
                {
                    // With no configs passed, TestLocal falls back to the stored settings, like
                    // the default mode.
                    if (mySqlConfigs == null) { connectionString = makeConnectionString(temp); }
                    else
                    {
                        mySqlConfigs.MysqlTemp.ConvertZeroDatetime = true;
                        connectionString = makeConnectionString(mySqlConfigs.MysqlTemp);
                    }
                }
                else if (mode == "Local")
                {
                    connectionString = makeConnectionString(temp);
                }
                else if (mode == "Finance")
                {
                    // The mode text itself becomes the database name, so this connects to a
                    // database named Finance.
                    temp.DataBase = mode;
                    connectionString = makeConnectionString(temp);
                }
                else if (mode == "Localspeed")
                {
                    connectionString = makeConnectionString(temp);
                }
                else if (mode == "sincaupdatedb")
                {
                    temp.DataBase = "sincaupdatedb";
                    connectionString = makeConnectionString(temp);
                }
                else if (mode == "structure")
                {
                    temp.DataBase = "sincastructure";
                    connectionString = makeConnectionString(temp);
                }
                else if (mode == "Nodb")
                {
                    // An empty DataBase makes makeConnectionString leave out the database key,
                    // giving a server-level connection, which CreateDBAsync needs to run CREATE
                    // DATABASE. With Host H, Port 3306 and User U, the string starts
                    // "host=H;port=3306;user id=U;" and ends with the flags, the two 28800
                    // timeouts and "charset=utf8;".
                    temp.DataBase = "";
                    temp.charset = "utf8";
                    temp.ConvertZeroDatetime = true;
                    temp.AllowUserVariables = true;
                    temp.ConnectTimeout = 28800;
                    temp.CommandTimeout = 28800;
                    connectionString = makeConnectionString(temp);
                }
                else if (mode == "FincanceYear")
                {
                    // Same fixed options as the Nodb branch, but the mode text is used as the
                    // database name.
                    temp.DataBase = mode;
                    temp.charset = "utf8";
                    temp.ConvertZeroDatetime = true;
                    temp.AllowUserVariables = true;
                    temp.ConnectTimeout = 28800;
                    temp.CommandTimeout = 28800;
                    connectionString = makeConnectionString(temp);
                }


                return connectionString;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowMD(ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Appends key=value; pairs in a fixed order and skips empty strings, false flags and
        /// timeouts of zero or less. For example, Host "h", Port "", DataBase "d",
        /// ConvertZeroDatetime true and CommandTimeout 0 give "host=h;database=d;Convert Zero
        /// Datetime=True;". Values go in as is, without quoting. An all-empty settings object
        /// yields "".
        /// </summary>
        public static string makeConnectionString(Models.MySqlSettings _temp)
        {
            return ""
            + (string.IsNullOrEmpty(_temp.Host) ? "" : "host=" + _temp.Host + ";")
            + (string.IsNullOrEmpty(_temp.Port) ? "" : "port=" + _temp.Port + ";")
            + (string.IsNullOrEmpty(_temp.Username) ? "" : "user id=" + _temp.Username + ";")
            + (string.IsNullOrEmpty(_temp.Password) ? "" : "password=" + _temp.Password + ";")
            + (string.IsNullOrEmpty(_temp.DataBase) ? "" : "database=" + _temp.DataBase + ";")
            + (_temp.ConvertZeroDatetime ? "Convert Zero Datetime=True;" : "")
            + (_temp.AllowUserVariables ? "Allow User Variables=True;" : "")
            + (_temp.ConnectTimeout <= 0 ? "" : $"Connect Timeout={_temp.ConnectTimeout};")
            + (_temp.CommandTimeout <= 0 ? "" : $"Command Timeout={_temp.CommandTimeout};")
            + (string.IsNullOrEmpty(_temp.charset) ? "" : "charset=" + _temp.charset + ";");
        }
        #endregion

        #region CREATE DATABASE STUFFS
        /// <summary>
        /// Thin wrapper that awaits CreateDBAsync with the same arguments.
        /// </summary>
        public static async Task<bool> CreateDB(string db, bool msg = false)
        {
            return await CreateDBAsync(db, msg);
        }
        /// <summary>
        /// Connects with the "Nodb" string, so no database has to exist yet. Because of IF NOT
        /// EXISTS, an existing database also counts as success and returns true. Any error is shown
        /// in a message box and returns false.
        /// </summary>
        public static async Task<bool> CreateDBAsync(string db, bool msg = false)
        {
            string _conn = await MySqlConnectionString("Nodb");

            try
            {
                using (var connection = new MySqlConnection(_conn))
                using (var command = connection.CreateCommand())
                {
                    await connection.OpenAsync();
                    // Doubling backticks keeps the name inside one quoted identifier; for example
                    // a`b becomes `a``b`. A null db yields an empty identifier.
                    command.CommandText = $"CREATE DATABASE IF NOT EXISTS `{db?.Replace("`", "``")}`;";
                    await command.ExecuteNonQueryAsync();

                    // The confirmation appears only when msg is false; passing true suppresses it.
                    if (!msg) { MessageBox2.GetService().ShowMD("DATABASE CREATED"); }

                    return true;
                }
            }
            catch (Exception ex) { MessageBox2.GetService().ShowMD("Error : " + ex.Message); return false; }
        }
        #endregion

        #region TROUBLE SHOOT FUNCTIONS
        /// <summary>
        /// The order matters. checkLocalDBNames sets SettingsModel.localDBName, which
        /// DBStructure(false) queries, and both DBStructure calls must fill their collections
        /// before CheckTables and CheckCol compare them. The first failing step returns null; full
        /// success returns an empty string. DBStructure appends to the collections and this method
        /// does not clear them first.
        /// </summary>
        public static async Task<string> TroubleShoot()
        {
            try
            {
                string sd = "";
                if (!await checkLocalDBNames()) { return null; }
                if (!await CheckLocalDBConnectionAsync()) { return null; }
                if (!await CheckCloudDBConnectionAsync()) { return null; }

                // DBStructure returns false when its query yields no rows. A local schema with no
                // tables at all therefore stops the run here, before any tables are created.
                if (!await DBStructure(false)) { return null; }
                if (!await DBStructure(true)) { return null; }
                if (!await CheckTables()) { return null; }
                if (!await CheckCol()) { return null; }

                return sd;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowMD(ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Compares distinct table names and creates every table that exists in the cloud but not
        /// locally. For example, cloud {a, b, c} against local {a} calls fixTables for b and then
        /// c. fixTables logs its own failures, and its result does not change this method's true
        /// return.
        /// </summary>
        private static async Task<bool> CheckTables()
        {
            try
            {
                IEnumerable<string> localTables = Models.databaseModel._localCollection.Select(x => x.TABLE_NAME);
                IEnumerable<string> cloudTables = Models.databaseModel._serverCollection.Select(x => x.TABLE_NAME);


                localTables = localTables.Distinct();
                cloudTables = cloudTables.Distinct();

                AddLogs("Total " + localTables.Count().ToString() + " tables found in local database & " + cloudTables.Count().ToString() + " tables in cloud.", "Local DB Table", DateTime.Now, "AlertCircle", "DodgerBlue");

                IEnumerable<string> missingTables = cloudTables.Except(localTables);
                if (missingTables.Count() > 0)
                {
                    foreach (string item in missingTables)
                    {
                        await fixTables(item);
                    }
                }

                AddLogs("Local database tables are okay! ", "Local DB Table", DateTime.Now, "TickCircle", "Green");

                return true;
            }
            catch (Exception ex)
            {
                AddLogs(ex.Message, "Check Tables", DateTime.Now, "CloseCircle", "Red");
                return false;
            }
        }
        /// <summary>
        /// A cloud column row counts as matched only if some local row equals it in all eight
        /// fields. For example, local VARCHAR(45) against cloud VARCHAR(100) for the same column
        /// puts the cloud row into _diff, which FixColumns then turns into a CHANGE COLUMN. _diff
        /// is appended to here and never cleared. Tables created by fixTables were already reloaded
        /// into _localCollection before this runs.
        /// </summary>
        private static async Task<bool> CheckCol()
        {
            try
            {
                foreach (Models.databaseModel.DBStructure _s in Models.databaseModel._serverCollection)
                {
                    if (Models.databaseModel._localCollection.Where(y =>
                        y.TABLE_NAME == _s.TABLE_NAME
                        && y.COLUMN_NAME == _s.COLUMN_NAME
                        && y.COLUMN_TYPE == _s.COLUMN_TYPE
                        && y.CHARACTER_SET_NAME == _s.CHARACTER_SET_NAME
                        && y.COLLATION_NAME == _s.COLLATION_NAME
                        && y.COLUMN_KEY == _s.COLUMN_KEY
                        && y.IS_NULLABLE == _s.IS_NULLABLE
                        && y.EXTRA == _s.EXTRA
                        ).ToList().Count == 0)
                    {
                        Models.databaseModel._diff.Add(_s);
                    }
                }

                if (Models.databaseModel._diff.Count() == 0)
                {
                    AddLogs("Table Columns are okay! ", "Local DB Column", DateTime.Now, "TickCircle", "Green");
                    return true;
                }

                AddLogs("Total " + Models.databaseModel._diff.Count().ToString() + " difference with cloud database.", "Columns Check", DateTime.Now, "AlertCircle", "Orange");

                if (Models.databaseModel._diff.Count() > 0)
                {
                    foreach (Models.databaseModel.DBStructure _s in Models.databaseModel._diff)
                    {
                        // FixColumns takes its input from the static _colTemp instead of a
                        // parameter. The copy must therefore be set before each call, and the
                        // calls are awaited one at a time.
                        Models.databaseModel._colTemp = _s.ShallowCopy();
                        await FixColumns();
                    }
                }

                AddLogs("Table Columns are okay! ", "Local DB Column", DateTime.Now, "TickCircle", "Green");
                return true;
            }
            catch (Exception ex)
            {
                AddLogs(ex.Message, "Check Columns", DateTime.Now, "CloseCircle", "Red");
                return false;
            }
        }
        /// <summary>
        /// Builds and runs one ALTER TABLE for the cloud column in _colTemp. If the local table
        /// already has a column with that name in any letter case, it issues CHANGE COLUMN;
        /// otherwise it issues ADD COLUMN. For example, cloud `price` DECIMAL(10,2) with
        /// IS_NULLABLE "NO" and no charset gives "ALTER TABLE `t` CHANGE COLUMN `price`  `price`
        /// DECIMAL(10,2)  NOT NULL ;"; the extra spaces do no harm.
        /// </summary>
        private static async Task<bool> FixColumns()
        {
            try
            {
                string _sql = $"ALTER TABLE `{Models.databaseModel._colTemp.TABLE_NAME}` ";
                List<string> alterations = new List<string>();
                string _isnull = "";
                string _chartset = "";
                string _coll = "";
                string _extra = "";

                // NOT NULL is added only when IS_NULLABLE is "NO" in any case; any other value
                // leaves the column nullable.
                if (Models.databaseModel._colTemp.IS_NULLABLE.ToUpper() == "NO") { _isnull = @" NOT NULL"; }
                if (!string.IsNullOrEmpty(Models.databaseModel._colTemp.CHARACTER_SET_NAME)) { _chartset = @" CHARACTER SET " + Models.databaseModel._colTemp.CHARACTER_SET_NAME; }
                if (!string.IsNullOrEmpty(Models.databaseModel._colTemp.COLLATION_NAME)) { _coll = @" COLLATE " + Models.databaseModel._colTemp.COLLATION_NAME; }
                // EXTRA is copied in upper case, so "auto_increment" becomes AUTO_INCREMENT. It is
                // dropped when it holds DEFAULT_GENERATED, which information_schema reports but
                // column definitions do not accept.
                if (!string.IsNullOrEmpty(Models.databaseModel._colTemp.EXTRA) &&
                   !Models.databaseModel._colTemp.EXTRA.ToUpper().Contains("DEFAULT_GENERATED")) { _extra = Models.databaseModel._colTemp.EXTRA.ToUpper(); }

                string _temp = $@"CHANGE COLUMN `" + Models.databaseModel._colTemp.COLUMN_NAME + "` ";
                // The match ignores case, so a local `Price` is redefined through CHANGE COLUMN
                // under the cloud spelling rather than added a second time.
                if (Models.databaseModel._localCollection.Where(y =>
                    y.TABLE_NAME == Models.databaseModel._colTemp.TABLE_NAME &&
                    y.COLUMN_NAME.ToLower() == Models.databaseModel._colTemp.COLUMN_NAME.ToLower()).ToList().Count == 0)
                {
                    if (Models.databaseModel._localCollection.Where(y =>
                    y.TABLE_NAME == Models.databaseModel._colTemp.TABLE_NAME &&
                    y.COLUMN_NAME == Models.databaseModel._colTemp.COLUMN_NAME).ToList().Count == 0)
                    {
                        AddLogs("Adding new column : " + Models.databaseModel._colTemp.TABLE_NAME + ".", Models.databaseModel._colTemp.COLUMN_NAME, DateTime.Now, "AlertCircle", "Orange");
                        _temp = $@"ADD COLUMN";
                    }

                }
                alterations.Add($@""
                + _temp + " `" + Models.databaseModel._colTemp.COLUMN_NAME + "` "
                + Models.databaseModel._colTemp.COLUMN_TYPE + " "
                + _chartset + _coll + _isnull + " " + _extra + "");

                _sql = _sql + string.Join(" ", alterations) + ";";

                // On failure the statement is appended to txtdt for inspection. Every path,
                // including the catch, disposes _colTemp, and CheckCol sets a new copy before the
                // next call.
                if (await PelbeVanDb.MySQLWorkAsync(_sql))
                {
                    AddLogs("New column added : " + Models.databaseModel._colTemp.COLUMN_NAME + ".", Models.databaseModel._colTemp.TABLE_NAME, DateTime.Now, "TickCircle", "Green");
                    Models.databaseModel._colTemp.Dispose();
                    return true;
                }
                else
                {
                    txtdt = txtdt + "\n" + _sql;
                    AddLogs("Something went wrong!", "Column creation failed", DateTime.Now, "CloseCircle", "Red");
                    Models.databaseModel._colTemp.Dispose();
                    return false;
                }
            }
            catch (Exception ex)
            {
                AddLogs(ex.Message, "Adding column failed", DateTime.Now, "CloseCircle", "Red");
                Models.databaseModel._colTemp.Dispose();
                return false;
            }
        }
        /// <summary>
        /// Builds CREATE TABLE from every cloud row with this table name: column definitions in
        /// collection order, then key clauses. After a successful create it clears _localCollection
        /// and reloads it with DBStructure(false), so CheckCol then compares against the new table
        /// too.
        /// </summary>
        private static async Task<bool> fixTables(string tableName)
        {
            try
            {
                AddLogs("Creating table " + tableName + ".", "Creating Table", DateTime.Now, "AlertCircle", "Orange");
                string _createTable = $@"CREATE TABLE `{tableName}` (";
                List<string> _makeTable = new List<string>();

                List<Models.databaseModel.DBStructure> tempMkTable = Models.databaseModel._serverCollection.Where(x => x.TABLE_NAME == tableName).ToList();
                foreach (Models.databaseModel.DBStructure _tmb in tempMkTable)
                {
                    string _isnull = "";
                    string _chartset = "";
                    string _coll = "";
                    string _extra = "";

                    if (_tmb.IS_NULLABLE.ToUpper() == "NO") { _isnull = @" NOT NULL"; }
                    if (!string.IsNullOrEmpty(_tmb.CHARACTER_SET_NAME)) { _chartset = @" CHARACTER SET " + _tmb.CHARACTER_SET_NAME; }
                    if (!string.IsNullOrEmpty(_tmb.COLLATION_NAME)) { _coll = @" COLLATE " + _tmb.COLLATION_NAME; }
                    if (!string.IsNullOrEmpty(_tmb.EXTRA) && !_tmb.EXTRA.ToUpper().Contains("DEFAULT_GENERATED")) { _extra = _tmb.EXTRA.ToUpper(); }

                    _makeTable.Add($@"`{_tmb.COLUMN_NAME}` {_tmb.COLUMN_TYPE} {_chartset}{_coll}{_isnull} {_extra}");
                }


                // All PRI columns are joined into one clause. Setting _pri to null after the first
                // add keeps it to a single PRIMARY KEY; for example, PRI columns id and code give
                // "PRIMARY KEY (`id`, `code`)" once. A UNI column gets a unique key named
                // <column>_UNIQUE, a MUL column gets an index named after the column, and an empty
                // key adds nothing.
                string _pri = string.Join(", ", tempMkTable.Where(x => x.COLUMN_KEY.ToUpper() == "PRI").Select(x => $"`{x.COLUMN_NAME}`"));
                foreach (Models.databaseModel.DBStructure _tmb in tempMkTable)
                {
                    if (_tmb.COLUMN_KEY.ToUpper() == "PRI") { if (_pri != null) { _makeTable.Add($@"PRIMARY KEY ({_pri})"); _pri = null; } }
                    else if (_tmb.COLUMN_KEY.ToUpper() == "UNI") { _makeTable.Add($@"UNIQUE KEY `{_tmb.COLUMN_NAME}_UNIQUE` (`{_tmb.COLUMN_NAME}`)"); }
                    else if (_tmb.COLUMN_KEY.ToUpper() == "MUL") { _makeTable.Add($@"KEY `{_tmb.COLUMN_NAME}` (`{_tmb.COLUMN_NAME}`)"); }
                }

                _createTable += string.Join(", ", _makeTable);

                // The table-level charset and collation are fixed here whatever the cloud table
                // uses. Columns that carry their own CHARACTER SET or COLLATE keep them.
                _createTable += $@") ENGINE = InnoDB DEFAULT CHARSET = utf8 COLLATE = utf8_unicode_ci;";
                // Recorded before executing, so txtdt holds the statement whether or not it
                // succeeds.
                txtdt = txtdt + "\n" + _createTable;
                if (await PelbeVanDb.MySQLWorkAsync(_createTable))
                {
                    AddLogs("New Table created.", tableName, DateTime.Now, "TickCircle", "Green");
                    Models.databaseModel._localCollection.Clear();
                    await DBStructure(false);
                    return true;
                }

                AddLogs("Something went wrong!", "Creating Table failed", DateTime.Now, "CloseCircle", "Red");
                return false;
            }
            catch (Exception ex)
            {
                AddLogs(ex.Message, "Creating Table failed", DateTime.Now, "CloseCircle", "Red");
                return false;
            }
        }

        /// <summary>
        /// Passes cloudProvider to PelbeVanDb's check and logs the outcome. Unlike the local
        /// checks, this method has no try/catch.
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
        /// Async form of the cloud check; it is the one TroubleShoot uses.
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
        /// <summary>
        /// Loads information_schema column rows for one schema. The cloud side reads cMySqlDB
        /// through cloudProvider; the local side reads localDBName and passes an empty string as
        /// the connection argument. Each DBNull becomes "", which keeps the later ToUpper calls in
        /// fixTables and FixColumns off null values from this source. It returns false on an
        /// exception and also when no rows come back.
        /// </summary>
        public static async Task<bool> DBStructure(bool cloudTest)
        {
            try
            {
                string _sql = $"SELECT * FROM information_schema.columns WHERE table_schema = '{cMySqlDB}';";

                if (cloudTest == false)
                {
                    // The local name is escaped because it sits inside a quoted literal. A null
                    // name becomes '' and matches no schema, so the method returns false.
                    _sql = $"SELECT * FROM information_schema.columns WHERE table_schema = '{MySqlHelper.EscapeString(Models.SettingsModel.localDBName ?? "")}';";
                }

                string cloudType = cloudTest ? cloudProvider : "";

                bool hasRows = false;

                // Rows stream in and are appended to whatever the target collection already holds.
                // fixTables clears _localCollection before calling this for that reason.
                await foreach (var _new in PelbeVanDb.MySQLStreamAsync(_sql, reader => new Models.databaseModel.DBStructure()
                {
                    COLUMN_NAME = reader["COLUMN_NAME"] is System.DBNull ? "" : reader["COLUMN_NAME"].ToString() ?? "",
                    CHARACTER_SET_NAME = reader["CHARACTER_SET_NAME"] is System.DBNull ? "" : reader["CHARACTER_SET_NAME"].ToString() ?? "",
                    COLLATION_NAME = reader["COLLATION_NAME"] is System.DBNull ? "" : reader["COLLATION_NAME"].ToString() ?? "",
                    EXTRA = reader["EXTRA"] is System.DBNull ? "" : reader["EXTRA"].ToString() ?? "",
                    COLUMN_TYPE = reader["COLUMN_TYPE"] is System.DBNull ? "" : reader["COLUMN_TYPE"].ToString() ?? "",
                    IS_NULLABLE = reader["IS_NULLABLE"] is System.DBNull ? "" : reader["IS_NULLABLE"].ToString() ?? "",
                    COLUMN_KEY = reader["COLUMN_KEY"] is System.DBNull ? "" : reader["COLUMN_KEY"].ToString() ?? "",
                    TABLE_NAME = reader["TABLE_NAME"] is System.DBNull ? "" : reader["TABLE_NAME"].ToString() ?? "",
                }, cloudType))
                {
                    hasRows = true;
                    if (cloudTest) { Models.databaseModel._serverCollection.Add(_new); }
                    else { Models.databaseModel._localCollection.Add(_new); }
                }

                if (!hasRows) { return false; }
                return true;

            }
            catch (Exception ex)
            {
                AddLogs(ex.Message, "DBStructure", DateTime.Now, "CloseCircle", "Red");
                return false;
            }
        }

        /// <summary>
        /// Requires MainJSONt.json in the settings folder and at least one Mysql entry. Only the
        /// first entry's DataBase is used as the local database name.
        /// </summary>
        public static async Task<bool> checkLocalDBNames()
        {
            try
            {
                if (!File.Exists(Path.Combine(PelbeVanSettingsHelper2.GetService().SettingsBaseFolder(), "MainJSONt.json")))
                {
                    AddLogs("MainJSONt.json Settings file not found", "File not found", DateTime.Now, "CloseCircle", "Red");
                    return false;
                }

                Models.MySqlSettingsMain file = await PelbeVanSettingsHelper2.GetService().ReadDBSettingsFile();

                if (!file.Mysql.Any())
                {
                    AddLogs("No connection settings found", "Connection not found", DateTime.Now, "CloseCircle", "Red");
                    return false;
                }

                Models.SettingsModel.localDBName = file.Mysql[0].DataBase;
                AddLogs("Local database name retrieved : " + Models.SettingsModel.localDBName, "Settings File", DateTime.Now, "TickCircle", "Green");

                return true;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowMD(ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Calls PelbeVanDb's check with no argument, unlike the cloud check, and logs the result.
        /// Exceptions are shown in a message box and return false.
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
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowMD(ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Async form of the local check; TroubleShoot awaits it after the settings file has been
        /// read.
        /// </summary>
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
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowMD(ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Appends one troubleLogs entry, via ShallowCopy, to the static _logs list. In this file,
        /// TickCircle with Green marks success, AlertCircle with Orange or DodgerBlue marks
        /// progress, and CloseCircle with Red marks failure.
        /// </summary>
        public static void AddLogs(string _message, string _title, DateTime _dateTime, string _icon = "TickCircle", string _color = "Black")
        {
            Models.databaseModel.troubleLogs temp = new Models.databaseModel.troubleLogs();
            temp.icon = _icon;
            temp.color = _color;
            temp.title = _title;
            temp.dateTime = _dateTime;
            temp.message = _message;

            Models.databaseModel._logs.Add(temp.ShallowCopy());
        }
        #endregion

        #region COMMON HELPER STUFFS
        /// <summary>
        /// Splits on ';' and then '=', trims, and compares keys without case. The first matching
        /// pair wins. A pair that does not split into exactly two parts is skipped, so a value
        /// containing '=' is never returned. The user key matches both "user id" and "user". For
        /// example, "host=h;port=3306;database=d;" with port returns "3306"; no match, or blank
        /// input, returns "".
        /// </summary>
        public static string ExtractDataFromConnectionString(string connectionString, MySqlConnStringNodes connStringNodes)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                return "";

            string[] parts = connectionString.Split(';');
            string val = "";

            foreach (string part in parts)
            {
                string[] keyValue = part.Split('=');
                if (keyValue.Length == 2)
                {
                    if (connStringNodes == MySqlConnStringNodes.database && keyValue[0].Trim().Equals("database", StringComparison.OrdinalIgnoreCase))
                    {
                        val = keyValue[1].Trim();
                        break;
                    }
                    else if (connStringNodes == MySqlConnStringNodes.server && keyValue[0].Trim().Equals("host", StringComparison.OrdinalIgnoreCase))
                    {
                        val = keyValue[1].Trim();
                        break;
                    }
                    else if (connStringNodes == MySqlConnStringNodes.port && keyValue[0].Trim().Equals("port", StringComparison.OrdinalIgnoreCase))
                    {
                        val = keyValue[1].Trim();
                        break;
                    }
                    else if (connStringNodes == MySqlConnStringNodes.user && (keyValue[0].Trim().Equals("user id", StringComparison.OrdinalIgnoreCase) || keyValue[0].Trim().Equals("user", StringComparison.OrdinalIgnoreCase)))
                    {
                        val = keyValue[1].Trim();
                        break;
                    }
                    else if (connStringNodes == MySqlConnStringNodes.password && keyValue[0].Trim().Equals("password", StringComparison.OrdinalIgnoreCase))
                    {
                        val = keyValue[1].Trim();
                        break;
                    }
                }
            }
            return val;
        }
        /// <summary>
        /// Opens a connection with the default-mode string and exports the whole database through
        /// MySqlBackup. The output adds DROP TABLE before each table, leaves out CREATE DATABASE
        /// and comments, uses UTF-8, and keeps combined INSERT statements to 20000 characters. On
        /// error it shows and debug-logs the exception and returns "".
        /// </summary>
        public static async Task<string> BackupString()
        {
            try
            {
                using (MySqlConnection conn = new MySqlConnection(await MySqlConnectionString()))
                using (MySqlCommand cmd = new MySqlCommand())
                using (MySqlBackup mb = new MySqlBackup(cmd))
                {
                    // MySqlBackup runs its queries through cmd, so cmd needs the connection,
                    // opened on the next line, before the export.
                    cmd.Connection = conn;
                    conn.Open();
                    mb.ExportInfo.InsertLineBreakBetweenInserts = true;
                    mb.ExportInfo.EnableComment = false;
                    mb.ExportInfo.MaxSqlLength = 20000;
                    mb.ExportInfo.TextEncoding = Encoding.UTF8;
                    mb.ExportInfo.EnableComment = false;
                    mb.ExportInfo.AddCreateDatabase = false;
                    mb.ExportInfo.AddDropTable = true;

                    string backupStr = mb.ExportToString();

                    conn.Close();
                    return backupStr;
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.ToString());
                MessageBox2.GetService().Debug(ex.ToString());
                return "";
            }
        }
        #endregion
    }
}
