using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using ZendeRix.Constants;
using ZendeRix.VM;

namespace Security.Tests.Update;

/// <summary>
/// The update check the update button and About page run (AppUpdateVM.CheckAndStageAsync). A build
/// no newer than this one stages nothing; a newer one is downloaded next to the program as PelbeVanLatest.zip
/// with BuildDetails.txt marked downloaded and not installed, the record the updater (003) offers "INSTALL NOW" on.
/// The update server is a stand-in on the loopback: the program's fixed address reaches it through the proxy setting.
/// </summary>
public class AppUpdateTests
{
    /// <summary>Answers every request with the body the path's end names, then closes.</summary>
    private static async Task Serve(TcpListener listener, Func<string, byte[]> body)
    {
        while (true)
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1) head.Append((char)one[0]);
            byte[] data = body(head.ToString().Split(' ')[1]);
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {data.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(data);
        }
    }

    [Fact]
    public async Task Only_a_newer_build_is_downloaded_and_staged_for_the_updater()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int build = BuildInfo.Number;
        byte[] zip = Encoding.ASCII.GetBytes("PK-new-build");
        string Details() => new JObject { ["ActiveUpdate"] = new JObject { ["build"] = build, ["version"] = "5.3." + build,
            ["changelog"] = "faster bills", ["download_url"] = "http://update.updater-host.example/PelbeVan" + build + ".zip" } }.ToString();
        _ = Serve(listener, path => path.EndsWith("updates.json") ? Encoding.UTF8.GetBytes(Details()) : zip);

        string dir = AppContext.BaseDirectory;
        string staged = Path.Combine(dir, "PelbeVanLatest.zip"), record = Path.Combine(dir, "BuildDetails.txt");
        var proxy = HttpClient.DefaultProxy;
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, true);
        try
        {
            var vm = AppUpdateVM.Instance;
            await vm.CheckAndStageAsync();
            Assert.False(vm.IsReady);
            Assert.False(File.Exists(staged));

            build = BuildInfo.Number + 1;
            await vm.CheckAndStageAsync();
            Assert.True(vm.IsReady);
            Assert.Equal(("5.3." + build, "faster bills"), (vm.VersionLabel, vm.ReleaseNotes));
            Assert.Equal(zip, await File.ReadAllBytesAsync(staged));
            var active = (JObject)JObject.Parse(await File.ReadAllTextAsync(record))["ActiveUpdate"]!;
            Assert.Equal((build, true, false), ((int)active["build"]!, (bool)active["IsDownloaded"]!, (bool)active["IsUpdated"]!));
            Assert.Equal(DateTime.Today.AddDays(1), (DateTime)active["next_check_on"]!);
        }
        finally
        {
            HttpClient.DefaultProxy = proxy;
            listener.Stop();
            File.Delete(staged);
            File.Delete(record);
        }
    }
}
