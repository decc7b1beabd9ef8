/*
 * Drives a new database through the first start on a live MySQL server. The setup helper's Create
 * and then Save make the database, and the schema update and the Admin login then run on it. Save
 * is also run on an empty database and on one that already holds a table, and a licence whose
 * exp_at has passed is checked. Each database test makes its own randomly named database and drops
 * it in a finally block. The login test also swaps the global SettingsModel._mySql and puts the
 * old value back.
 */
using MySqlConnector;
using Newtonsoft.Json;
using Security.Tests.Setup;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;

namespace Security.Tests.Start;

/// <summary>
/// The start on a new database. The setup window's Create and Save (SetupWizardHelper), the
/// login's schema update and credentials check (LoginVM) on what they made, and the licence's end.
/// </summary>
[Collection("db")]
public class FirstStartTests
{
    /// <summary>
    /// The server comes from the SECURITY_TEST_DB environment variable when it is set, otherwise
    /// from a local default. Only its host, port, user and password are used, because each test
    /// names its own database.
    /// </summary>
    private static readonly MySqlConnectionStringBuilder Server = new(Environment.GetEnvironmentVariable("SECURITY_TEST_DB")
                                                                     ?? "server=127.0.0.1;port=3306;user=pelbevan;password=pelbevan");

    /// <summary>
    /// IF EXISTS lets a finally block call this even when the test failed before the database was
    /// made. The name is put in backquotes rather than passed as a parameter, since MySQL takes no
    /// parameter for a database name.
    /// </summary>
    private static async Task Drop(string db)
    {
        await using var c = new MySqlConnection(Server.ConnectionString);
        await c.OpenAsync();
        await new MySqlCommand($"DROP DATABASE IF EXISTS `{db}`;", c).ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Save's gate gets the same server fields as Create, so both calls reach the same database.
    /// </summary>
    private static Task<(bool Ok, string Message)> SaveGate(string db)
        => SetupWizardHelper.EnsureSchemaIfEmptyAsync(Server.Server, Server.Port.ToString(), Server.UserID, Server.Password, db);

    [Fact]
    public async Task Create_then_Save_then_the_first_login_is_Admin()
    {
        // Ten hex digits of a new Guid keep repeated or parallel runs on distinct databases, e.g.
        // sec_first_ followed by ten characters.
        string db = "sec_first_" + Guid.NewGuid().ToString("N")[..10];
        // A recorder is installed so that any message the helpers raise is kept instead of shown.
        MessageBox2.SetService(new Schema.Recorder());
        // The login reads its database from SettingsModel._mySql, so the old value is kept here
        // and restored in finally for the tests that run after this one.
        var before = SettingsModel._mySql;
        try
        {
            var created = await SetupWizardHelper.CreateAndCloneDbAsync(Server.Server, Server.Port.ToString(), Server.UserID, Server.Password, db);
            Assert.True(created.Ok, created.Message);
            // Save on the database Create made: accepted, and the schema is left as it is.
            var saved = await SaveGate(db);
            Assert.True(saved.Ok, saved.Message);

            // These settings point the app at the new database with utf8mb4 and user variables
            // allowed. MysqlTemp gets a shallow copy rather than the same object.
            var settings = new MySqlSettings { Host = Server.Server, Port = Server.Port.ToString(), Username = Server.UserID, Password = Server.Password, DataBase = db, charset = "utf8mb4", AllowUserVariables = true };
            var main = new MySqlSettingsMain();
            main.Mysql.Add(settings);
            main.MysqlTemp = settings.ShallowCopy();
            SettingsModel._mySql = main;

            // The login: the schema update first, then the credentials.
            var run = await PelbeVanUpdates.RunForDatabaseAsync("", 120, false);
            // The schema update must report Ran before the credentials are checked, in the same
            // order the login uses.
            Assert.True(run.Ran, run.Note);
            var check = await LoginVM.CheckCredentialsAsync("Admin", "admin");

            Assert.True(check.Success, check.Reason);
            // On a fresh database the Admin login is expected to be user 1 with power admin and
            // staff 1, and staff row 1 is expected to hold the first name Admin.
            Assert.Equal(("1", "admin", "1"), (check.UserId, check.UserPower, check.StaffId));
            Assert.Equal("Admin", await PelbeVanDb.MySQLStringAsync("SELECT `fname_staff` FROM `staff_register` WHERE `id` = '1';"));
        }
        finally
        {
            // The settings are restored before the drop, so nothing later points at the dropped
            // database.
            SettingsModel._mySql = before;
            await Drop(db);
        }
    }

    [Fact]
    public async Task Save_gives_an_empty_database_the_schema_and_refuses_one_of_other_tables()
    {
        string empty = "sec_empty_" + Guid.NewGuid().ToString("N")[..10];
        string other = "sec_other_" + Guid.NewGuid().ToString("N")[..10];
        try
        {
            await using (var c = new MySqlConnection(Server.ConnectionString))
            {
                await c.OpenAsync();
                // One database gets no tables and the other gets a single notes table, so each of
                // Save's two outcomes is reached once.
                await new MySqlCommand($"CREATE DATABASE `{empty}`; CREATE DATABASE `{other}`; CREATE TABLE `{other}`.`notes` (`id` INT);", c).ExecuteNonQueryAsync();
            }

            var filled = await SaveGate(empty);
            var refused = await SaveGate(other);

            Assert.True(filled.Ok, filled.Message);
            // This message text tells that the schema was applied, and not that an existing schema
            // was accepted.
            Assert.Contains("applied PelbeVan schema", filled.Message);
            Assert.False(refused.Ok);
        }
        finally
        {
            await Drop(empty);
            await Drop(other);
        }
    }

    [Fact]
    public void Licence_whose_exp_at_has_passed_is_refused()
    {
        // exp_date is a year ahead but exp_at is five minutes past, written with its offset, so
        // only exp_at can cause the refusal.
        var data = JsonConvert.DeserializeObject<List<PelbeVanVersionFileData>>(
            "[{\"id\":7,\"Name\":\"Shop\",\"exp_date\":\"" + DateTime.Today.AddYears(1).ToString("yyyy-MM-dd") + "\"," +
            "\"exp_at\":\"" + DateTimeOffset.Now.AddMinutes(-5).ToString("yyyy-MM-ddTHH:mm:sszzz") + "\"}]")![0];

        // blocked is false so that the refusal cannot come from the blocked flag.
        string? refusal = LoginVM.LicenceRefusal(data, blocked: false);

        Assert.NotNull(refusal);
        Assert.StartsWith("Service expired", refusal);
    }
}
