/*
 * Tests both ends of the Caller ID phone link. The PwaHostServer.CallerId listener, started on
 * loopback, answers 401 to posts without the key and to a wrong pairing key. It answers 204 to a
 * post carrying CallerIdHelper.Key and raises CallerIdHelper.EventReceived. UpiSmsParser must
 * yield a credit only for a UPI money-received message.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using ZendeRix.Helper;

namespace Security.Tests.HelperDir;

/// <summary>The Caller ID phone link: what the listener accepts, and the UPI SMS rules.</summary>
public sealed class CallerIdTests
{
    [Fact]
    public async Task ListenerTakesEventsOnlyFromPairedPhones()
    {
        PwaHostServer.BindAddress = IPAddress.Loopback;
        var host = PwaHostServer.CallerId;
        // Port 0 lets the host pick a free port, read back through host.Port; LastError becomes
        // the assert message if startup fails.
        Assert.True(host.Start(0, null), host.LastError);
        var received = new List<CallerIdEvent>();
        // The handler may run on a listener thread, so the list is locked while adding.
        void OnEvent(CallerIdEvent e) { lock (received) received.Add(e); }
        CallerIdHelper.EventReceived += OnEvent;
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + host.Port) };
            const string sms = "{\"type\":\"SMS\",\"number\":\"+91 90000 12345\",\"message\":\"hello\",\"device\":\"Counter phone\"}";

            var stranger = await http.PostAsync("/event", new StringContent(sms, Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.Unauthorized, stranger.StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/pair?k=wrong")).StatusCode);

            // Same body as the refused post; only the X-PelbeVan-Key header differs.
            using var paired = new HttpRequestMessage(HttpMethod.Post, "/event") { Content = new StringContent(sms, Encoding.UTF8, "application/json") };
            paired.Headers.Add("X-PelbeVan-Key", CallerIdHelper.Key);
            Assert.Equal(HttpStatusCode.NoContent, (await http.SendAsync(paired)).StatusCode);

            CallerIdEvent e = Assert.Single(received);
            Assert.True(e.IsSms);
            Assert.Equal("+91 90000 12345", e.Number);
            Assert.Equal("Counter phone", CallerIdHelper.LastDevice);
            // SamePhone must treat the +91 spaced form and a leading-zero local form as one phone,
            // and a different last digit as another.
            Assert.True(CallerIdHelper.SamePhone(e.Number, "09000012345"));
            Assert.False(CallerIdHelper.SamePhone(e.Number, "9000012346"));
        }
        finally
        {
            // Unsubscribing and stopping in finally keep the static event handler and the shared
            // host from carrying over into other tests.
            CallerIdHelper.EventReceived -= OnEvent;
            host.Stop();
        }
    }

    [Fact]
    public void UpiSmsGivesACreditOnlyForMoneyReceived()
    {
        UpiCredit? credit = UpiSmsParser.Parse("AX-HDFCBK",
            "Rs.1,250.50 credited to a/c XX1234 on 13-12-26 by UPI Ref No 612345678901 from ravi.k@okaxis");
        Assert.NotNull(credit);
        Assert.Equal(1250.50, credit!.Amount);
        Assert.Equal("612345678901", credit.Rrn);
        Assert.Equal("ravi.k@okaxis", credit.PayerVpa);

        // A debit, a credit not made by UPI, and a message that is not a payment all give null.
        Assert.Null(UpiSmsParser.Parse("AX-HDFCBK", "Rs.500 debited from a/c XX1234 by UPI Ref No 612345678902 to shop@ybl"));
        Assert.Null(UpiSmsParser.Parse("AX-HDFCBK", "Rs.500 credited to a/c XX1234 by NEFT"));
        Assert.Null(UpiSmsParser.Parse("AX-HDFCBK", "Your UPI PIN was changed"));
    }
}
