using System.ComponentModel.DataAnnotations.Schema;
using System.Text.RegularExpressions;
using MySqlConnector;
using Security.Tests.Db;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

namespace Security.Tests.Setup;

/// <summary>
/// A new database as the setup window makes it (the embedded schema), then the schema update
/// the login runs brings it to the latest version, and every table the sealed models map exists.
/// </summary>
[Collection("db")]
public class SchemaSetupTests
{
    [Fact]
    public async Task New_database_gets_the_schema_and_updates_to_the_latest_version_once()
    {
        // The server comes from SECURITY_TEST_DB when set, otherwise a local default.
        var server = new MySqlConnectionStringBuilder(Environment.GetEnvironmentVariable("SECURITY_TEST_DB")
                                                      ?? "server=127.0.0.1;port=3306;user=pelbevan;password=pelbevan");
        // Ten hex characters of a new GUID give each run its own database name.
        string db = "sec_setup_" + Guid.NewGuid().ToString("N")[..10];
        var screen = new Schema.Recorder();
        // Installing the recorder routes every error report into its Errors list instead of a
        // window.
        MessageBox2.SetService(screen);
        // The static settings are saved here and put back in finally, so later tests use their own
        // database again.
        var before = SettingsModel._mySql;
        try
        {
            var (ok, message) = await SetupWizardHelper.CreateAndCloneDbAsync(server.Server, server.Port.ToString(), server.UserID, server.Password, db);
            Assert.True(ok, message);
            // The message text proves the database was built from the bundled schema.
            Assert.Contains("from the bundled PelbeVan schema", message);
            Assert.Empty(screen.Errors);

            // As the setup window's Save does: the program's settings now name the new database.
            var settings = new MySqlSettings { Host = server.Server, Port = server.Port.ToString(), Username = server.UserID, Password = server.Password, DataBase = db, charset = "utf8mb4", AllowUserVariables = true };
            var main = new MySqlSettingsMain();
            main.Mysql.Add(settings);
            main.MysqlTemp = settings.ShallowCopy();
            // From here on, the update and the PelbeVanDb queries work on the new database.
            SettingsModel._mySql = main;

            var run = await PelbeVanUpdates.RunForDatabaseAsync("", 120, false);
            Assert.True(run.Ran, run.Note);
            Assert.Equal("5.2.0.74", run.From);
            Assert.Equal("5.2.0.98", run.To);

            // The set ignores case, so table names match however the server reports their case.
            var tables = (await PelbeVanDb.MySQLSelectTAsync("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE();", r => r.GetString(0)))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The audit step (5.2.0.75) touches every table by name and skips those a later step creates.
            var failed = screen.Errors.Where(e => !(Regex.Match(e, @"Table '[^.]+\.(\w+)' doesn't exist") is { Success: true } m && tables.Contains(m.Groups[1].Value))).ToList();
            Assert.True(failed.Count == 0, string.Join("\n", failed));

            // The shape is the column count and index count of the whole database, written as
            // "columns/indexes".
            const string shape = "SELECT CONCAT((SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE()), '/', " +
                                 "(SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE()));";
            string shapeBefore = await PelbeVanDb.MySQLStringAsync(shape);
            screen.Errors.Clear();
            var again = await PelbeVanUpdates.RunForDatabaseAsync("", 120, false);
            Assert.Equal(("5.2.0.98", "5.2.0.98"), (again.From, again.To));
            Assert.Empty(screen.Errors);
            Assert.Equal(shapeBefore, await PelbeVanDb.MySQLStringAsync(shape));

            // Only types in Stock's own namespace are counted. Each type's first Table attribute
            // supplies its name, and duplicate names are removed.
            var mapped = typeof(Stock).Assembly.GetTypes()
                .Where(t => t.Namespace == typeof(Stock).Namespace)
                .Select(t => t.GetCustomAttributes(typeof(TableAttribute), false).OfType<TableAttribute>().FirstOrDefault()?.Name)
                .Where(n => n != null).Distinct().ToList();
            Assert.Equal(62, mapped.Count);
            // `stock` is the one the update itself drops (5.2.0.64, before the base schema's version).
            Assert.Equal(new[] { "stock" }, mapped.Where(n => !tables.Contains(n!)));
        }
        finally
        {
            SettingsModel._mySql = before;
            // This connection uses the server's connection string, not the new database, so it can
            // still drop the database.
            await using var c = new MySqlConnection(server.ConnectionString);
            await c.OpenAsync();
            await new MySqlCommand($"DROP DATABASE IF EXISTS `{db}`;", c).ExecuteNonQueryAsync();
        }
    }

    [Fact]
    public async Task Database_at_5_2_0_70_keeps_each_staff_members_punches_in_the_attendance_log()
    {
        var server = new MySqlConnectionStringBuilder(Environment.GetEnvironmentVariable("SECURITY_TEST_DB")
                                                      ?? "server=127.0.0.1;port=3306;user=pelbevan;password=pelbevan");
        // A separate name prefix keeps this database apart from the first test's.
        string db = "sec_att_" + Guid.NewGuid().ToString("N")[..10];
        // The recorder is installed but not kept, since this test does not read its errors.
        MessageBox2.SetService(new Schema.Recorder());
        var before = SettingsModel._mySql;
        try
        {
            var (ok, message) = await SetupWizardHelper.CreateAndCloneDbAsync(server.Server, server.Port.ToString(), server.UserID, server.Password, db);
            Assert.True(ok, message);
            var settings = new MySqlSettings { Host = server.Server, Port = server.Port.ToString(), Username = server.UserID, Password = server.Password, DataBase = db, charset = "utf8mb4", AllowUserVariables = true };
            var main = new MySqlSettingsMain();
            main.Mysql.Add(settings);
            main.MysqlTemp = settings.ShallowCopy();
            SettingsModel._mySql = main;

            // As 5.2.0.70 left it: two staff members punched at the same time, and who and which
            // attendance it was stand only in moredetails; there is no attendance log yet.
            await using (var c = new MySqlConnection(new MySqlConnectionStringBuilder(server.ConnectionString) { Database = db }.ConnectionString))
            {
                await c.OpenAsync();
                // The attendance_logs table is dropped and the version set back to 5.2.0.70. The
                // two staff rows share date and punch time and differ only in the idx and StaffId
                // inside moredetails.
                await new MySqlCommand("DROP TABLE `attendance_logs`; UPDATE `update` SET `version` = '5.2.0.70'; " +
                    "INSERT INTO `staff_attendance` (`date_attendance`, `staffname`, `moredetails`) VALUES " +
                    "('2026-05-20', 'Anu', '{\"idx\":\"100001\",\"StaffId\":\"S1\",\"Datefrm\":\"2026-05-20\",\"logs\":[{\"time\":\"2026-05-20 09:00:00\",\"inOut\":0,\"mid\":1}]}'), " +
                    "('2026-05-20', 'Binu', '{\"idx\":\"100002\",\"StaffId\":\"S2\",\"Datefrm\":\"2026-05-20\",\"logs\":[{\"time\":\"2026-05-20 09:00:00\",\"inOut\":0,\"mid\":1}]}');", c).ExecuteNonQueryAsync();
            }

            var run = await PelbeVanUpdates.RunForDatabaseAsync("", 120, false);
            Assert.True(run.Ran, run.Note);
            // The run must start from the version written above.
            Assert.Equal("5.2.0.70", run.From);

            var logs = await PelbeVanDb.MySQLSelectTAsync("SELECT CONCAT(`staff_id`, '/', `attendance_id`) FROM `attendance_logs` ORDER BY `staff_id`;", r => r.GetString(0));
            // There is one log row per staff member, ordered by staff_id. The attendance id
            // matches the row's idx, so equal punch times were not merged.
            Assert.Equal(new[] { "S1/100001", "S2/100002" }, logs);
        }
        finally
        {
            SettingsModel._mySql = before;
            await using var c = new MySqlConnection(server.ConnectionString);
            await c.OpenAsync();
            await new MySqlCommand($"DROP DATABASE IF EXISTS `{db}`;", c).ExecuteNonQueryAsync();
        }
    }
}

/// <summary>What the tests of this area share: a screen that records failures, and tables made from the embedded schema.</summary>
internal static class Schema
{
    /// <summary>No screen: failures (ShowE and database errors reported through Debug) are recorded.</summary>
    public sealed class Recorder : IMessageBoxService
    {
        /// <summary>
        /// Errors gathers ShowE, Alert and Debug messages.
        /// </summary>
        public List<string> Errors { get; } = new();
        /// <summary>
        /// Asked gathers the text of every question put through ShowMD.
        /// </summary>
        public List<string> Asked { get; } = new();
        public void Show(string message, string title) { }
        public void ShowE(string msg, string Head = "", int timeInSeconds = 2) => Errors.Add(msg);
        public void ShowS(string msg, string Head = "", int timeInSeconds = 2) { }
        public void ShowN(string msg, string Head = "", int timeInSeconds = 2) { }
        public void ShowI(string msg, string Head = "", int timeInSeconds = 2) { }
        public void Alert(string msg, string title, MessageType messageType) => Errors.Add(msg);
        /// <summary>
        /// The head is prefixed, so a debug report reads "head: message".
        /// </summary>
        public void Debug(string msg, string Head = "") => Errors.Add(Head + ": " + msg);
        public Task<MessageBoxResult> ShowMD(string msg, string Head = "", MessageBoxButton messageBoxButton = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, bool ShowCopyBtn = false)
        {
            Asked.Add(msg);
            // Every question is answered No.
            return Task.FromResult(MessageBoxResult.No);
        }
        /// <summary>
        /// No option is ever chosen; null comes back.
        /// </summary>
        public Task<string> ShowOptions(List<string> list, bool ValueMandatory, bool showTextField, string msg, string Head = "") => Task.FromResult<string>(null!);
        public void EInvoiceNotify(object c) { }
        /// <summary>
        /// Custom dialogs complete at once without showing anything.
        /// </summary>
        public Task CustomDialog(object content, object owner = null!) => Task.CompletedTask;
    }

    /// <summary>The named tables as the embedded base schema creates them (kept when they exist).</summary>
    public static async Task Tables(params string[] names)
    {
        // The null-forgiving operator assumes the embedded schema text exists.
        string schema = SetupWizardHelper.EmbeddedDbStructureSql()!;
        foreach (var name in names)
        {
            // Singleline lets the match span lines. The lazy body makes the match end at the first
            // semicolon after the first closing parenthesis that follows the table name.
            string create = Regex.Match(schema, $@"CREATE TABLE `{name}` \(.*?\)[^;]*;", RegexOptions.Singleline).Value;
            // An empty match means the schema has no CREATE TABLE for that name.
            Assert.NotEqual("", create);
            // The statement is rewritten to IF NOT EXISTS, so tables already present are kept. The
            // database's last error becomes the failure message.
            Assert.True(await PelbeVanDb.MySQLWorkAsync(create.Replace($"CREATE TABLE `{name}`", $"CREATE TABLE IF NOT EXISTS `{name}`")), PelbeVanDb.LastError);
        }
    }
}
