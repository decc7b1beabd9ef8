/*
 * Checks LoginVM's credential and licence rules, and the central login helper, against real
 * tables. LoginTableWith copies the `login` table definition out of the embedded base schema, so
 * these tests follow the program's own column layout. It then makes sure one row exists for the
 * given user. Each credential test calls it first and then asks CheckCredentialsAsync. The central
 * test creates its own user table and drops it afterwards. The licence tests build a licence entry
 * from JSON and need no database.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;

namespace Security.Tests.Start;

/// <summary>The login rules of LoginVM against the `login` table of the program's own schema.</summary>
[Collection("db")]
public class LoginTests
{
    private readonly DbFixture _db;

    public LoginTests(DbFixture db) => _db = db;

    /// <summary>The `login` table as the embedded base schema creates it, with one v2 (encrypted) login.</summary>
    private static async Task LoginTableWith(string user, string password)
    {
        string schema = SetupWizardHelper.EmbeddedDbStructureSql()!;
        // Singleline lets `.` cross line breaks. The lazy match ends at the first semicolon after
        // the column list, so trailing table options such as an engine clause stay in the
        // statement.
        string create = Regex.Match(schema, @"CREATE TABLE `login` \(.*?\)[^;]*;", RegexOptions.Singleline).Value;
        // With no match, Value is the empty string, so this fails here instead of sending empty
        // SQL to the server.
        Assert.NotEqual("", create);
        // IF NOT EXISTS lets every test call this helper on a shared database without failing once
        // the table exists.
        await PelbeVanDb.MySQLWorkAsync(create.Replace("CREATE TABLE `login`", "CREATE TABLE IF NOT EXISTS `login`"));
        // Removing any earlier row for this user leaves exactly one row after the insert, even
        // when a previous run left data behind.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `login` WHERE `username` = @u;", new Dictionary<string, object?> { ["@u"] = user });
        // The password is stored through the program's own Encrypt with an empty second argument,
        // and `log_v` is set to 'v2'. This is the stored form the login check must accept.
        Assert.True(await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `login` (`staff_name`,`username`,`pwd`,`Au`,`log_v`,`moredetails`) VALUES ('Anna', @u, @p, 'Admin', 'v2', '{}');",
            new Dictionary<string, object?> { ["@u"] = user, ["@p"] = ZendeRixHelper.Encrypt(password, "") }));
    }

    [Fact]
    public async Task Right_password_logs_in_as_the_stored_user()
    {
        await LoginTableWith("anna", "s3cret");

        // The check returns a result carrying Success, Reason, UserPower and UserId, which the
        // tests read instead of any screen state.
        var check = await LoginVM.CheckCredentialsAsync("anna", "s3cret");

        // Reason is passed as the failure message, so a refused login shows why.
        Assert.True(check.Success, check.Reason);
        Assert.Equal("Admin", check.UserPower);
        // UserId comes back as text and must equal the table's own id for that row, read back as a
        // string.
        Assert.Equal(await PelbeVanDb.MySQLStringAsync("SELECT `id` FROM `login` WHERE `username` = 'anna';"), check.UserId);
    }

    [Fact]
    public async Task Wrong_password_is_refused()
    {
        await LoginTableWith("bert", "s3cret");

        // The typed password differs from the stored one only in the case of its first letter, so
        // a case-insensitive comparison would let this through.
        var check = await LoginVM.CheckCredentialsAsync("bert", "S3cret");

        Assert.False(check.Success);
        // A refusal leaves UserId as the empty string rather than null.
        Assert.Equal("", check.UserId);
    }

    [Fact]
    public async Task Empty_user_name_is_refused_before_any_lookup()
    {
        // The name is only spaces and no login table is prepared, so the refusal must come from
        // the name check alone.
        var check = await LoginVM.CheckCredentialsAsync("  ", "s3cret");

        Assert.False(check.Success);
        Assert.Equal("Enter the user name", check.Reason);
    }

    [Fact]
    public async Task Central_login_takes_the_password_and_not_the_value_stored_for_it()
    {
        // The central master's user table (kept by the central master, not in this program's schema).
        await PelbeVanDb.MySQLWorkAsync("CREATE TABLE IF NOT EXISTS `sincamob` (`id` INT AUTO_INCREMENT PRIMARY KEY, `Name` VARCHAR(100), `username` VARCHAR(45), " +
            "`password` VARCHAR(250), `admin` INT, `db_name` VARCHAR(45), `dbconfig` VARCHAR(250), `branch_id` VARCHAR(45), `country` VARCHAR(45));");
        try
        {
            // This is the value held in the column, the encrypted form of the password.
            string stored = ZendeRixHelper.Encrypt("s3cret", "");
            await PelbeVanDb.MySQLWorkAsync("INSERT INTO `sincamob` (`Name`, `username`, `password`, `admin`) VALUES ('Head office', 'cara', @p, 1);",
                new Dictionary<string, object?> { ["@p"] = stored });

            Assert.True((await PelbeVanCentralLoginHelper.TryLoginAsync("cara", "s3cret")).Success);
            // Sending the stored value itself must fail, so the helper does not compare the typed
            // text straight against the column.
            Assert.False((await PelbeVanCentralLoginHelper.TryLoginAsync("cara", stored)).Success);
        }
        finally
        {
            // The table is dropped in finally, so later tests never see it, even after a failed
            // assertion.
            await PelbeVanDb.MySQLWorkAsync("DROP TABLE IF EXISTS `sincamob`;");
        }
    }

    /// <summary>A licence file as the licence check reads it (a JSON list with one entry).</summary>
    private static PelbeVanVersionFileData Licence(string expDate)
        => JsonConvert.DeserializeObject<List<PelbeVanVersionFileData>>(
            "[{\"id\":7,\"Name\":\"Shop\",\"exp_date\":\"" + expDate + "\",\"Version\":\"5.1\"}]")![0];

    [Fact]
    public void Expired_licence_file_refuses_the_login()
    {
        // Yesterday, in the same yyyy-MM-dd form the licence JSON uses. With blocked false, expiry
        // is the only reason left to refuse.
        string? refusal = LoginVM.LicenceRefusal(Licence(DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd")), blocked: false);

        Assert.NotNull(refusal);
        Assert.StartsWith("Service expired", refusal);
    }

    [Fact]
    public void Licence_in_force_lets_the_login_go_on_unless_the_install_is_blocked()
    {
        var valid = Licence(DateTime.Today.AddYears(1).ToString("yyyy-MM-dd"));

        Assert.Null(LoginVM.LicenceRefusal(valid, blocked: false));
        // A null result means no refusal. A blocked install is refused even with a year of licence
        // left.
        Assert.NotNull(LoginVM.LicenceRefusal(valid, blocked: true));
    }
}
