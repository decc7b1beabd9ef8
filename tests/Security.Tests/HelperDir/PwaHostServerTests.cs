/*
 * Tests the local PWA host, started through PwaHostServer.Restaurant on loopback over a temporary
 * build folder. It checks the fallback from app routes to index.html, the refusal of escaped paths
 * and missing assets, and the JSON 401 and 404 answers the API gives without a session. It also
 * checks that access tokens of the wrong type, expired ones and ones signed with another key are
 * rejected. xUnit builds a new instance per test, so each test gets a fresh folder and a started
 * server from the constructor, and Dispose stops that server. Two tests call helpers directly:
 * PwaDevicePrint.SanitizeSettings normalising print settings from the browser, and
 * TableServiceHelper.ApplyAsync refusing actions the given powers don't allow.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using ZendeRix.Helper;

namespace Security.Tests.HelperDir;

/// <summary>
/// The local PWA web host (PwaHostServer, answering through PwaApiServer) on 127.0.0.1: what it
/// serves and what it refuses before any database work.
/// </summary>
public sealed class PwaHostServerTests : IDisposable
{
    private readonly string _dist;
    private readonly HttpClient _http;

    public PwaHostServerTests()
    {
        // A build folder as the deploy script leaves it, and one secret beside it.
        _dist = Path.Combine(Directory.CreateTempSubdirectory("pwa-host-").FullName, "dist");
        Directory.CreateDirectory(_dist);
        File.WriteAllText(Path.Combine(_dist, "index.html"), "<html>restaurant app</html>");
        File.WriteAllText(Path.Combine(_dist, "app.js"), "console.log(1)");
        // secret.txt sits in the parent of dist, so it can only be reached by a path that escapes
        // the build folder.
        File.WriteAllText(Path.Combine(_dist, "..", "secret.txt"), "not served");

        // The program listens on every address; here only on the loopback, on a free port.
        PwaHostServer.BindAddress = IPAddress.Loopback;
        // Port 0 asks for a free port; the assigned one is read back from Port to build the
        // client's base address.
        Assert.True(PwaHostServer.Restaurant.Start(0, _dist), PwaHostServer.Restaurant.LastError);
        _http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + PwaHostServer.Restaurant.Port) };
    }

    public void Dispose()
    {
        _http.Dispose();
        // Stopping frees the static Restaurant host so the next test's constructor can start it
        // again.
        PwaHostServer.Restaurant.Stop();
    }

    [Fact]
    public async Task ServesTheAppAndItsApiOnLoopback()
    {
        Assert.True(PwaHostServer.Restaurant.IsHostingPwa);

        // An app route has no file of its own: the app's index.html answers it.
        var page = await _http.GetAsync("/tables/3");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Equal("<html>restaurant app</html>", await page.Content.ReadAsStringAsync());

        // The API needs a session.
        var orders = await _http.GetAsync("/v1/orders");
        Assert.Equal(HttpStatusCode.Unauthorized, orders.StatusCode);
        Assert.Equal("Unauthorized", (string?)JObject.Parse(await orders.Content.ReadAsStringAsync())["message"]);
    }

    [Fact]
    public async Task RefusesFilesOutsideTheBuildAndUnknownRoutes()
    {
        // An escaped ".." must not leave the build folder.
        using var raw = new HttpRequestMessage(HttpMethod.Get, new Uri(_http.BaseAddress!, "/..%2fsecret.txt"));
        // Both the 404 and the absent file text are checked: serving the secret, or an index.html
        // fallback that contained it, would fail.
        var escaped = await _http.SendAsync(raw);
        Assert.Equal(HttpStatusCode.NotFound, escaped.StatusCode);
        Assert.DoesNotContain("not served", await escaped.Content.ReadAsStringAsync());

        // A missing asset is a 404, not the app page.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync("/missing.js")).StatusCode);

        // An unknown path under /api/v1/auth/ answers 404 with a JSON message rather than 401.
        var auth = await _http.PostAsync("/api/v1/auth/unknown", new StringContent("{}"));
        Assert.Equal(HttpStatusCode.NotFound, auth.StatusCode);
        Assert.Equal("Unknown auth endpoint", (string?)JObject.Parse(await auth.Content.ReadAsStringAsync())["message"]);

        // Switching outlet needs a live session.
        var branch = await _http.PostAsync("/v1/auth/branch", new StringContent("{\"branchId\":2}"));
        Assert.Equal(HttpStatusCode.Unauthorized, branch.StatusCode);
    }

    [Fact]
    public async Task AcceptsOnlyUnexpiredAccessTokensSignedWithThisPcsKey()
    {
        // The first API call has made this PC's signing key (kept per user, beside the program data).
        await _http.GetAsync("/v1/orders");
        // The key file holds base64 text. Reading the genuine key lets two of the tokens below be
        // correctly signed, so only their type or expiry can get them refused.
        string keyFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeVan", "pwa-token.key");
        byte[] key = Convert.FromBase64String(File.ReadAllText(keyFile).Trim());

        // Builds a token as the asserts expect the server to verify it: base64 of the JSON
        // payload, a dot, then the uppercase hex HMAC-SHA256 of that base64 text; exp is Unix time
        // in milliseconds.
        string Token(string type, long exp, byte[] signWith)
        {
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                new JObject { ["sub"] = "user-1", ["name"] = "Test", ["role"] = "Waiter", ["typ"] = type, ["exp"] = exp }.ToString()));
            using var hmac = new HMACSHA256(signWith);
            return payload + "." + Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)));
        }

        long later = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
        long past = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds();
        // Each token breaks exactly one rule, so a 401 for each shows that rule is enforced on its
        // own.
        foreach (string token in new[]
                 {
                     Token("r", later, key),                                  // a refresh token used as access token
                     Token("a", past, key),                                   // expired
                     Token("a", later, RandomNumberGenerator.GetBytes(32)),   // signed with another key
                 })
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "/v1/orders");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            Assert.Equal(HttpStatusCode.Unauthorized, (await _http.SendAsync(req)).StatusCode);
        }
    }

    [Fact]
    public void DevicePrintSettingsFromTheBrowserAreNormalised()
    {
        // The asserts expect "usb" to become "bluetooth", 57 mm paper to become 80, 9 copies to be
        // capped at 5, and a 300-character printer name to be cut to 128. An invoice flag that was
        // never sent must come back false.
        JObject? s = PwaDevicePrint.SanitizeSettings(
            "{\"settings\":{\"enabled\":true,\"method\":\"usb\",\"paperWidthMm\":57,\"copies\":9,\"kot\":true,\"printerName\":\"" + new string('x', 300) + "\"}}");
        Assert.NotNull(s);
        Assert.Equal("bluetooth", (string?)s!["method"]);
        Assert.Equal(80, (int)s["paperWidthMm"]!);
        Assert.Equal(5, (int)s["copies"]!);
        Assert.Equal(128, ((string?)s["printerName"])!.Length);
        Assert.True((bool)s["kot"]!);
        Assert.False((bool)s["invoice"]!);

        // A non-numeric copies value, or text that isn't JSON, makes the whole result null.
        Assert.Null(PwaDevicePrint.SanitizeSettings("{\"copies\":\"many\"}"));
        Assert.Null(PwaDevicePrint.SanitizeSettings("not json"));
    }

    [Fact]
    public async Task TableActionsFollowTheUsersTablePowers()
    {
        // Going by the error messages, the first flag covers taking orders; the waiter has it but
        // lacks both cleaning powers.
        var none = new TableServiceHelper.TableServicePowers(false, false, false);
        var waiter = new TableServiceHelper.TableServicePowers(true, false, false);

        Assert.Equal("You don't have permission to take orders.",
            (await TableServiceHelper.ApplyAsync("1:T3", "Served", none, "1", "Test")).Error);
        Assert.Equal("You don't have permission to send tables for cleaning.",
            (await TableServiceHelper.ApplyAsync("1:T3", "NeedsCleaning", waiter, "1", "Test")).Error);
        Assert.Equal("You don't have permission to clean tables.",
            (await TableServiceHelper.ApplyAsync("1:T3", "Cleaned", waiter, "1", "Test")).Error);
        // Reserve with an empty BookingInput must be refused for the missing customer name.
        Assert.Equal("Enter the customer's name to reserve the table.",
            (await TableServiceHelper.ApplyAsync("1:T3", "Reserve", waiter, "1", "Test", "", new TableServiceHelper.BookingInput())).Error);
        Assert.StartsWith("Unknown table action", (await TableServiceHelper.ApplyAsync("1:T3", "Dance", waiter, "1", "Test")).Error);
        // A table id without the "1:" prefix must give some error; only its presence is checked.
        Assert.NotNull((await TableServiceHelper.ApplyAsync("T3", "Served", waiter, "1", "Test")).Error);
    }
}
