using MySqlConnector;
using ZendeRix.Models;

namespace Security.Tests.Db;

/// <summary>
/// A fresh database on the server named by SECURITY_TEST_DB; the program's own database
/// settings (SettingsModel._mySql, what MainJSONt.json is read into) point at it, so every
/// PelbeVanDb call with no connection string of its own runs there.
/// </summary>
public sealed class DbFixture : IDisposable
{
    public string Database { get; } = "sec_coredb_" + Guid.NewGuid().ToString("N")[..12];
    private readonly string _server;

    public DbFixture()
    {
        _server = Environment.GetEnvironmentVariable("SECURITY_TEST_DB")
                  ?? "server=127.0.0.1;port=3306;user=pelbevan;password=pelbevan";
        using (var c = new MySqlConnection(_server))
        {
            c.Open();
            using var cmd = new MySqlCommand($"CREATE DATABASE `{Database}` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;", c);
            cmd.ExecuteNonQuery();
        }
        var b = new MySqlConnectionStringBuilder(_server);
        var settings = new MySqlSettings
        {
            Host = b.Server,
            Port = b.Port.ToString(),
            Username = b.UserID,
            Password = b.Password,
            DataBase = Database,
            charset = "utf8mb4",
            AllowUserVariables = true,
        };
        var main = new MySqlSettingsMain();
        main.Mysql.Add(settings);
        main.MysqlTemp = settings.ShallowCopy();
        SettingsModel._mySql = main;
    }

    public void Dispose()
    {
        using var c = new MySqlConnection(_server);
        c.Open();
        using var cmd = new MySqlCommand($"DROP DATABASE IF EXISTS `{Database}`;", c);
        cmd.ExecuteNonQuery();
    }
}

[CollectionDefinition("db")]
public sealed class DbCollection : ICollectionFixture<DbFixture> { }
