/*
 * Exercises PelbeVanDb against the per-run database that the shared "db" collection fixture
 * creates. It covers a plain write and read-back, parameterised and mapped selects, quoted values
 * escaped with MEs inside a concatenated INSERT, and a two-statement batch whose second statement
 * fails. No call names a server or database of its own, so every assert depends on the fixture
 * having already pointed the program's settings at that database.
 */
using ZendeRix.cs;

namespace Security.Tests.Db;

[Collection("db")]
public class PelbeVanDbTests
{
    private readonly DbFixture _db;

    public PelbeVanDbTests(DbFixture db) => _db = db;

    /// <summary>
    /// Creates the table only if it is missing, so the theory's cases can share it in the one
    /// database; asserts that the call reports success.
    /// </summary>
    private static async Task Table(string name)
        => Assert.True(await PelbeVanDb.MySQLWorkAsync($"CREATE TABLE IF NOT EXISTS `{name}` (`id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY, `name` VARCHAR(200) NOT NULL DEFAULT '');"));

    [Fact]
    public async Task Write_then_read_back_on_the_configured_database()
    {
        await Table("t_rw");
        Assert.True(await PelbeVanDb.MySQLWorkAsync("INSERT INTO `t_rw` (`name`) VALUES ('first');", "", ""));

        // SELECT DATABASE() proves the default connection landed on the fixture's freshly created
        // database.
        Assert.Equal(_db.Database, await PelbeVanDb.MySQLStringAsync("SELECT DATABASE();"));
        Assert.Equal("first", await PelbeVanDb.MySQLStringAsync("SELECT `name` FROM `t_rw` WHERE `id` = @id;", new Dictionary<string, object?> { ["@id"] = 1 }));
        var rows = await PelbeVanDb.MySQLSelectTAsync("SELECT `id`, `name` FROM `t_rw`;", r => PelbeVanDb.SafeStr(r, "name"));
        Assert.Equal(new[] { "first" }, rows);
    }

    [Theory]
    [InlineData("O'Brien")]
    [InlineData("back\\slash")]
    [InlineData("ends with a backslash \\")]
    [InlineData("\\' already escaped-looking")]
    [InlineData("say \"hi\"")]
    [InlineData("two\nlines\r\n")]
    [InlineData("x'); DROP TABLE `t_esc`; -- ")]
    public async Task Escaped_value_round_trips_through_a_concatenated_insert(string value)
    {
        await Table("t_esc");
        // A new key for each case prefixes the value, so the LIKE lookup finds only this case's
        // row among the rows earlier cases left in t_esc.
        string key = Guid.NewGuid().ToString("N");
        // Built the way the callers build it: the value between quotes, escaped with MEs.
        Assert.True(await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `t_esc` (`name`) VALUES ('" + key + PelbeVanDb.MEs(value) + "');"));

        string back = await PelbeVanDb.MySQLStringAsync(
            "SELECT `name` FROM `t_esc` WHERE `name` LIKE '" + key + "%';");
        Assert.Equal(key + value, back);
    }

    [Fact]
    public async Task A_batch_that_fails_part_way_writes_nothing()
    {
        await Table("t_tx");
        // The first INSERT is valid and the second names a missing table. The asserts need a false
        // result and a t_tx that is still empty, so the valid first row must not survive the
        // failed batch.
        bool ok = await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `t_tx` (`name`) VALUES ('kept?'); INSERT INTO `no_such_table` (`x`) VALUES (1);");

        Assert.False(ok);
        Assert.Equal("0", await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM `t_tx`;"));
    }
}
