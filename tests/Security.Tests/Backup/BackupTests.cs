/*
 * Tests of the backup routine and of the manual sync send. The backup test points the settings'
 * backup folder at a temp folder and runs the backup with the sync outbox table excluded. It then
 * opens the zip and imports the dump into a new database through MySqlBackup, checking that the
 * data comes back and the outbox table does not; finally restores the setting, removes the folder
 * and drops the database. A second test expects 0 and no files for a database that does not exist.
 * The send test points the process-wide HttpClient proxy at a loopback TCP listener that reads one
 * request head and answers 403.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;

namespace Security.Tests.Backup;

/// <summary>
/// The backup manual sync takes (PelbeVanDb.backupdbasync("", "", ["syc"], false)): a zip named
/// {database}{dd-MM-}pelbevan.zip in the settings' backup folder, holding {dd-MM-}pelbevan.sql, which
/// restores the data into another database (as the cloud restores the upload) and leaves the sync outbox out.
/// </summary>
[Collection("db")]
public class BackupTests
{
    private readonly DbFixture _db;
    public BackupTests(DbFixture db) => _db = db;

    [Fact]
    public async Task Backup_zips_a_dump_of_the_database_that_restores_without_the_sync_outbox()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("location", "syc");
        string name = "Store " + Guid.NewGuid().ToString("N")[..8];
        Assert.True(await PelbeVanDb.MySQLWorkAsync("INSERT INTO `location` (`location`, `moredetails`) VALUES (@n, '{}');",
            new Dictionary<string, object?> { ["@n"] = name }));
        // The outbox row goes in through the non-sync call; its text must not appear in the dump.
        Assert.True(await PelbeVanDb.MySQLWork_NONSYNCAsync("INSERT INTO `syc` (`sycsql`, `syctime`) VALUES ('outbox-row', NOW());"));

        string dir = Directory.CreateTempSubdirectory("pelbevan-backup-").FullName;
        string before = SettingsModel._PelbevanSet.BackupFolder;
        string restored = "sec_restore_" + Guid.NewGuid().ToString("N")[..10];
        // SECURITY_TEST_DB when set, otherwise a local default server.
        var server = new MySqlConnectionStringBuilder(Environment.GetEnvironmentVariable("SECURITY_TEST_DB")
                                                      ?? "server=127.0.0.1;port=3306;user=pelbevan;password=pelbevan");
        try
        {
            SettingsModel._PelbevanSet.BackupFolder = dir;
            // 1 means success. On failure, the message joins the screen text and the last database
            // error.
            Assert.True(1 == await PelbeVanDb.backupdbasync("", "", ["syc"], false), screen + " " + PelbeVanDb.LastError);

            // Database name, then day and month, then pelbevan.zip.
            string zip = Path.Combine(dir, $"{_db.Database}{DateTime.Now:dd-MM-}pelbevan.zip");
            Assert.True(File.Exists(zip), string.Join(", ", Directory.GetFiles(dir)));
            string dump;
            using (var archive = ZipFile.OpenRead(zip))
            {
                var entry = Assert.Single(archive.Entries);
                Assert.Equal($"{DateTime.Now:dd-MM-}pelbevan.sql", entry.FullName);
                using var reader = new StreamReader(entry.Open());
                dump = await reader.ReadToEndAsync();
            }
            Assert.DoesNotContain("outbox-row", dump);

            // An empty database name connects to the server without selecting a schema.
            server.Database = "";
            await using var c = new MySqlConnection(server.ConnectionString);
            await c.OpenAsync();
            // The new database becomes the connection's current one, so the import lands in it.
            await new MySqlCommand($"CREATE DATABASE `{restored}`; USE `{restored}`;", c).ExecuteNonQueryAsync();
            using (var cmd = new MySqlCommand { Connection = c })
            using (var mb = new MySqlBackup(cmd))
                mb.ImportFromString(dump);
            Assert.Equal(name, await new MySqlCommand("SELECT `location` FROM `location` WHERE `location` = @n;", c) { Parameters = { new("@n", name) } }.ExecuteScalarAsync());
            // The restored schema must hold no syc table.
            Assert.Equal(0L, await new MySqlCommand($"SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = '{restored}' AND TABLE_NAME = 'syc';", c).ExecuteScalarAsync());
        }
        finally
        {
            SettingsModel._PelbevanSet.BackupFolder = before;
            Directory.Delete(dir, true);
            await using var c = new MySqlConnection(server.ConnectionString);
            await c.OpenAsync();
            // IF EXISTS lets this run even if creating the database failed.
            await new MySqlCommand($"DROP DATABASE IF EXISTS `{restored}`;", c).ExecuteNonQueryAsync();
        }
    }

    [Fact]
    public async Task Backup_of_a_database_that_cannot_be_read_returns_0_and_leaves_no_zip()
    {
        VmDb.Screen();
        string dir = Directory.CreateTempSubdirectory("pelbevan-backup-").FullName;
        try
        {
            // A database name no server holds, so reading it fails.
            var cs = new MySqlConnectionStringBuilder(PelbeVanDb.ResolveConnectionString("")) { Database = "sec_missing_" + Guid.NewGuid().ToString("N")[..8] };
            Assert.Equal(0, await PelbeVanDb.backupdbasync(dir, cs.ConnectionString, null, false));
            Assert.Empty(Directory.GetFiles(dir));
        }
        finally { Directory.Delete(dir, true); }
    }
}

/// <summary>Runs alone: the case below points the process-wide proxy at a loopback listener.</summary>
[CollectionDefinition("proxy", DisableParallelization = true)]
public class ProxyCollection { }

/// <summary>
/// The statement manual sync sends (SyncDB.manualBackup) goes to the sync server over TLS. The program's fixed
/// address reaches a loopback stand-in through the proxy setting; the stand-in reads the first request and refuses it.
/// </summary>
[Collection("proxy")]
public class BackupSendTests
{
    [Fact]
    public async Task Manual_sync_sends_the_statement_over_https()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var seen = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1) head.Append((char)one[0]);
            // The 403 makes the send fail, which manualBackup is expected to report as false.
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            return head.ToString();
        });
        var proxy = HttpClient.DefaultProxy;
        // The second argument bypasses the proxy only for local addresses; the sync host is not
        // local, so its requests reach the listener.
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, true);
        try
        {
            Assert.False(await SyncDB.manualBackup("SELECT 1;"));
            // An HTTPS request through a proxy starts with CONNECT host:port, so this line shows
            // the statement goes over TLS to the sync host on port 8081.
            Assert.StartsWith("CONNECT sync-api.example:8081 ", await seen.WaitAsync(TimeSpan.FromSeconds(30)));
        }
        finally
        {
            // The proxy is process-wide, so it is put back even if an assert fails.
            HttpClient.DefaultProxy = proxy;
            listener.Stop();
        }
    }
}
