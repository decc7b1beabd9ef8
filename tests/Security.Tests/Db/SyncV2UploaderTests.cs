using System.Collections;
using System.Reflection;
using MySqlConnector;
using Security.Tests.Branch;
using Security.Tests.VM;
using ZendeRix.cs;

namespace Security.Tests.Db;

/// <summary>
/// The v2 cloud upload pass (SyncV2Uploader, internal): an outbox batch is read from `sync_outbox`
/// and every update entry gets the live row it ships, or is marked gone and cleared unsent.
/// </summary>
[Collection("db")]
public class SyncV2UploaderTests
{
    public SyncV2UploaderTests(DbFixture db) { }

    private static readonly Assembly Lib = typeof(PelbeVanDb).Assembly;
    private const BindingFlags Any = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>Awaits the internal method and hands back its result (null for a plain Task).</summary>
    private static async Task<object?> Call(string type, string method, params object[] args)
    {
        var task = (Task)Lib.GetType(type)!.GetMethod(method, Any)!.Invoke(null, args)!;
        await task;
        return task.GetType().GetProperty("Result")?.GetValue(task);
    }

    [Fact]
    public async Task A_keyless_update_entry_leaves_the_same_tables_keyed_updates_to_ship()
    {
        VmDb.Screen();
        using var db = new OwnDb();
        await using var conn = new MySqlConnection(db.Cs);
        await conn.OpenAsync();
        await Call("ZendeRix.cs.SyncV2.SyncV2Schema", "EnsureLocalObjectsAsync", conn, CancellationToken.None);
        await new MySqlCommand(
            "CREATE TABLE `t_v2` (`id` INT NOT NULL PRIMARY KEY, `name` VARCHAR(20) NOT NULL);" +
            "INSERT INTO `t_v2` VALUES (1, 'first');" +
            "INSERT INTO `sync_outbox` (`tbl`, `op`, `pk`) VALUES ('t_v2', 'U', '{\"id\": 1}'), ('t_v2', 'U', NULL);", conn).ExecuteNonQueryAsync();
        var schema = (await Call("ZendeRix.cs.SyncV2.SyncV2Schema", "ReadAsync", conn, CancellationToken.None))!;

        var rows = (await Call("ZendeRix.cs.SyncV2.SyncV2Uploader", "ReadBatchAsync", conn, CancellationToken.None))!;
        await Call("ZendeRix.cs.SyncV2.SyncV2Uploader", "LoadImagesAsync", conn, schema, rows, CancellationToken.None);

        var read = ((IEnumerable)rows).Cast<object>().Select(r => (
            Image: (string?)r.GetType().GetField("Image")!.GetValue(r),
            Gone: (bool)r.GetType().GetField("Gone")!.GetValue(r)!)).ToList();
        Assert.Equal(2, read.Count);
        // The keyed update ships the live row; only the keyless one is cleared unsent.
        Assert.False(read[0].Gone);
        Assert.Contains("first", read[0].Image);
        Assert.True(read[1].Gone);
    }
}
