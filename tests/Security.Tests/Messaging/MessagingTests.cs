/*
 * Runs messaging view-models against a local HTTP listener that records each request's path and
 * body. A TicketDeskVM reply is posted to the chat service only when it is not internal, and the
 * asserts expect the session id taken from the ticket's Source. BulkWatsappVM must send nothing
 * while the WhatsApp expiry date has passed. Each test points the static service URL, and the
 * licence data, at the listener and puts the old values back in finally.
 */
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.VM;
using ZendeRix.VM.Crm;

namespace Security.Tests.Messaging;

/// <summary>
/// Messaging: what the program posts to its WhatsApp services, here a listener on 127.0.0.1
/// that the configurable service URL points at.
/// </summary>
[Collection("db")]
public class MessagingTests
{
    public MessagingTests(DbFixture db) { }

    /// <summary>A service stand-in on 127.0.0.1: records each request (path, body) and answers 200 with <paramref name="reply"/>.</summary>
    private sealed class Service : IDisposable
    {
        private readonly HttpListener _http = new();
        public List<(string Path, string Body)> Seen { get; } = new();
        public string Url { get; }

        public Service(string reply)
        {
            // Binding to port 0 yields a free port number, which is released so HttpListener can
            // use it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/v1/";
            _http.Prefixes.Add(Url);
            _http.Start();
            // The accept loop runs in the background; once Dispose closes the listener,
            // GetContextAsync throws and the loop returns.
            _ = Task.Run(async () =>
            {
                while (_http.IsListening)
                {
                    HttpListenerContext c;
                    try { c = await _http.GetContextAsync(); } catch { return; }
                    using (var r = new StreamReader(c.Request.InputStream))
                    {
                        string body = await r.ReadToEndAsync();
                        // Seen is locked because the test reads it from another thread.
                        lock (Seen) Seen.Add((c.Request.Url!.AbsolutePath, body));
                    }
                    // Every request gets the same reply text with a 200 status.
                    byte[] b = System.Text.Encoding.UTF8.GetBytes(reply);
                    c.Response.ContentType = "application/json";
                    await c.Response.OutputStream.WriteAsync(b);
                    c.Response.Close();
                }
            });
        }

        public void Dispose() => _http.Close();
    }

    [Fact]
    public async Task Ticket_reply_goes_to_the_customers_whatsapp_chat_but_an_internal_note_does_not()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("complaints", "pelbevan_pref", "staff_register");
        using var chat = new Service("{}");
        string before = TicketReplyHelper.ChatServiceUrl;
        // The trailing chat/ plus agent-reply gives the /v1/chat/agent-reply path asserted below.
        TicketReplyHelper.ChatServiceUrl = chat.Url + "chat/";
        try
        {
            var vm = new TicketDeskVM();
            // The desk loads asynchronously after construction; a Draft with status Open shows it
            // is ready.
            await VmDb.Until(() => Task.FromResult(vm.Draft.Status == "Open"));
            string name = "WA " + Guid.NewGuid().ToString("N")[..8];
            vm.Draft.Subject = "No cooling";
            vm.Draft.Description = "The fridge does not cool.";
            vm.Draft.RequesterType = "Other";
            vm.Draft.CustName = name;
            vm.Draft.AssignedStaffId = "7";
            vm.Draft.Source = "WhatsApp Chat 12 (wa-123-abc)";
            await VmDb.Run(vm, "SaveTicketAsync");
            Assert.Contains("Ticket saved.", screen.Said);
            // The desk's list row: its list load filters with MySQL's ->>, which MariaDB lacks, so the
            // row is read as that load reads it (the stored JSON, which carries the row id).
            string json = await VmDb.Str("SELECT `moredetails` FROM `complaints` WHERE `cust_name` = @n;", ("@n", name));
            vm.SelectedTicket = JsonConvert.DeserializeObject<SupportTicketModel>(json, ZendeRixHelper.JsonSettings);
            // Selecting the ticket fills Draft, and its Idx is the ticketIdx the reply payload
            // must carry.
            Assert.False(string.IsNullOrEmpty(vm.Draft.Idx));

            // The internal note goes first, so a single recorded request shows the note was never
            // posted.
            vm.ReplyInternal = true;
            vm.ReplyBody = "Compressor part ordered";
            await VmDb.Run(vm, "AddReplyAsync");
            vm.ReplyInternal = false;
            // The padding is there because the posted text is expected trimmed.
            vm.ReplyBody = "  Engineer visits tomorrow  ";
            await VmDb.Run(vm, "AddReplyAsync");
            // The post may finish after AddReplyAsync returns, so the test waits up to 5000 ms for
            // it.
            await VmDb.Until(() => Task.FromResult(chat.Seen.Count > 0), 5000);

            var (path, body) = Assert.Single(chat.Seen);
            Assert.Equal("/v1/chat/agent-reply", path);
            var sent = JObject.Parse(body);
            Assert.Equal(("wa-123-abc", "Engineer visits tomorrow", vm.Draft.Idx), ((string?)sent["sessionId"], (string?)sent["text"], (string?)sent["ticketIdx"]));
            // Both replies, internal and public, must be kept as comments on the ticket.
            Assert.Equal(2, vm.Draft.Comments.Count(c => c.Body is "Compressor part ordered" or "Engineer visits tomorrow"));
        }
        finally
        {
            TicketReplyHelper.ChatServiceUrl = before;
        }
    }

    [Fact]
    public async Task Bulk_whatsapp_sends_nothing_while_the_whatsapp_subscription_is_expired()
    {
        var screen = VmDb.Screen();
        using var wa = new Service("{\"status\":\"true\",\"response\":\"sent\"}");
        var (baseUrl, licence) = (WhatsappHelper._waAPIBase, PelbevanPref._runtime._pelbevanVersionFileData);
        WhatsappHelper._waAPIBase = wa.Url;
        // An expiry of yesterday makes the WhatsApp subscription expired.
        PelbevanPref._runtime._pelbevanVersionFileData = new() { wa_expiry = DateTime.Now.AddDays(-1) };
        try
        {
            // Two numbers in different formats, neither of which may be sent.
            var vm = new BulkWatsappVM { MobileNumbers = "9000000001, 90000-00002", Message = "Sale on Sunday" };
            await vm.SendAsync(); // the page's Send button

            Assert.Empty(wa.Seen);
            Assert.Contains(screen.Said, s => s.StartsWith("Your WhatsApp Subscription is expired"));
            Assert.DoesNotContain(screen.Said, s => s.StartsWith("Sent to"));
            // IsSending must be false again even though the send was refused.
            Assert.False(vm.IsSending);
        }
        finally
        {
            WhatsappHelper._waAPIBase = baseUrl;
            PelbevanPref._runtime._pelbevanVersionFileData = licence;
        }
    }
}
