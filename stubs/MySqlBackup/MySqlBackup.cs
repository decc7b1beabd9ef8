// Stand-in for the MySql.Data flavour of the MySqlBackup package (not served here): it takes the
// program's MySql.Data command and hands the export or import to the served
// MySqlBackup.NET.MySqlConnector, on a MySqlConnector session to the same server and database.
using System;
using System.Reflection;
using System.Text;
using Connector = MySqlConnector;

namespace MySql.Data.MySqlClient
{
    /// <summary>Export settings the program sets.</summary>
    public class ExportInformations
    {
        public bool InsertLineBreakBetweenInserts { get; set; }
        public bool EnableComment { get; set; } = true;
        public int MaxSqlLength { get; set; } = 5 * 1024 * 1024;
        public Encoding TextEncoding { get; set; } = new UTF8Encoding(false);
        public bool AddCreateDatabase { get; set; }
        public bool AddDropTable { get; set; } = true;
    }

    /// <summary>Import settings the program sets.</summary>
    public class ImportInformations
    {
        public bool EnableParallelProcessing { get; set; } = true;
    }

    /// <summary>Dumps the command's database to SQL text, or runs an SQL dump against it.</summary>
    public class MySqlBackup : IDisposable
    {
        public MySqlBackup(MySqlCommand cmd)
        {
            Command = cmd ?? throw new ArgumentNullException(nameof(cmd));
        }

        public MySqlCommand Command { get; set; }

        public ExportInformations ExportInfo { get; } = new();

        public ImportInformations ImportInfo { get; } = new();

        /// <summary>The database (tables, rows and the rest) as SQL text.</summary>
        public string ExportToString()
        {
            using var conn = OpenConnectorSession();
            using var cmd = new Connector.MySqlCommand { Connection = conn, CommandTimeout = Command.CommandTimeout };
            using var backup = new Connector.MySqlBackup(cmd);
            backup.ExportInfo.InsertLineBreakBetweenInserts = ExportInfo.InsertLineBreakBetweenInserts;
            backup.ExportInfo.EnableComment = ExportInfo.EnableComment;
            backup.ExportInfo.MaxSqlLength = ExportInfo.MaxSqlLength;
            backup.ExportInfo.TextEncoding = ExportInfo.TextEncoding;
            backup.ExportInfo.AddCreateDatabase = ExportInfo.AddCreateDatabase;
            backup.ExportInfo.AddDropTable = ExportInfo.AddDropTable;
            return backup.ExportToString();
        }

        /// <summary>Runs every statement of the SQL dump against the database.</summary>
        public void ImportFromString(string sqlDump)
        {
            using var conn = OpenConnectorSession();
            using var cmd = new Connector.MySqlCommand { Connection = conn, CommandTimeout = Command.CommandTimeout };
            using var backup = new Connector.MySqlBackup(cmd);
            backup.ImportInfo.EnableParallelProcessing = ImportInfo.EnableParallelProcessing;
            backup.ImportFromString(sqlDump);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// A MySqlConnector session with the server, user, password and current database of the
        /// command's MySql.Data connection. MySql.Data hides the password in ConnectionString once the
        /// connection is open, so it is read from the connection's own settings.
        /// </summary>
        private Connector.MySqlConnection OpenConnectorSession()
        {
            MySqlConnection source = Command.Connection ?? throw new InvalidOperationException("The command has no connection.");
            var settings = source.GetType().GetProperty("Settings", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                ?.GetValue(source) as MySqlConnectionStringBuilder
                ?? new MySqlConnectionStringBuilder(source.ConnectionString);

            var target = new Connector.MySqlConnectionStringBuilder
            {
                Server = settings.Server,
                Port = settings.Port,
                UserID = settings.UserID,
                Password = settings.Password,
                Database = string.IsNullOrEmpty(source.Database) ? settings.Database : source.Database,
                AllowUserVariables = true,
                AllowZeroDateTime = settings.AllowZeroDateTime,
                ConvertZeroDateTime = settings.ConvertZeroDateTime,
                ConnectionTimeout = settings.ConnectionTimeout,
                DefaultCommandTimeout = settings.DefaultCommandTimeout,
                Pooling = false
            };
            if (!string.IsNullOrEmpty(settings.CharacterSet)) target.CharacterSet = settings.CharacterSet;
            target.SslMode = settings.SslMode switch
            {
                MySqlSslMode.Disabled => Connector.MySqlSslMode.None,
                MySqlSslMode.Required => Connector.MySqlSslMode.Required,
                MySqlSslMode.VerifyCA => Connector.MySqlSslMode.VerifyCA,
                MySqlSslMode.VerifyFull => Connector.MySqlSslMode.VerifyFull,
                _ => Connector.MySqlSslMode.Preferred
            };

            var conn = new Connector.MySqlConnection(target.ConnectionString);
            conn.Open();
            return conn;
        }
    }
}
