using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace ZendeRix.cs;

/// <summary>
/// Sends a reply from the desktop ticket screen back to the customer's WhatsApp.
/// Posts to the chat service's agent endpoint.
/// </summary>
public static class TicketReplyHelper
{
    /// <summary>
    /// One shared HttpClient for all sends. A request past 20 seconds throws, and the callers'
    /// catch turns that into false.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// The chat service URL replies are posted to.
    /// </summary>
    public static string ChatServiceUrl { get; set; } = "https://chat.example/api/chat";

    /// <summary>
    /// Optional key sent in the x-agent-key header when set.
    /// </summary>
    public static string AgentReplyKey { get; set; } = "";

    /// <summary>
    /// Pulls the chat session id out of a ticket source value.
    /// "WhatsApp Chat 12 (wa-123-abc)" → "wa-…"   (empty if none)
    /// </summary>
    public static string SessionIdFromSource(string source)
    {
        // Null or empty source gives an empty id.
        if (string.IsNullOrEmpty(source)) return "";
        int open = source.IndexOf('(');
        int close = source.LastIndexOf(')');
        // Uses the first '(' and the last ')': "A (b) (c)" gives "b) (c".
        if (open < 0 || close <= open) return "";
        // Trimmed, so "x ( wa-1 )" gives "wa-1".
        return source.Substring(open + 1, close - open - 1).Trim();
    }

    /// <summary>
    /// Sends <paramref name="text"/> to the customer's WhatsApp via the chat service.
    /// Identifies the chat by session id ("wa-…" from the ticket source) when available;
    /// otherwise falls back to the ticket id. Returns true only on a successful response.
    /// Safe to call when there is nothing to send to — returns false without doing anything.
    /// </summary>
    public static async Task<bool> SendReplyToCustomerAsync(string sessionId, string text,
                                                            string staffName, string ticketIdx = "")
    {
        // We only act if we have at least one way to identify the chat.
        if (string.IsNullOrWhiteSpace(sessionId) && string.IsNullOrWhiteSpace(ticketIdx)) return false;
        // Whitespace-only text is never sent.
        if (string.IsNullOrWhiteSpace(text)) return false;

        try
        {
            // sessionId may be null or empty when only ticketIdx is given; a null value is
            // serialized as JSON null.
            var body = new
            {
                sessionId = sessionId,
                ticketIdx = ticketIdx ?? "",
                text      = text,
                staffName = string.IsNullOrWhiteSpace(staffName) ? "Support" : staffName
            };
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(body);

            // The trailing slash is trimmed, so a base URL with or without one gives the same
            // ".../agent-reply".
            using var req = new HttpRequestMessage(HttpMethod.Post,
                ChatServiceUrl.TrimEnd('/') + "/agent-reply");
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            // The header is sent only when a key is configured.
            if (!string.IsNullOrEmpty(AgentReplyKey))
                req.Headers.TryAddWithoutValidation("x-agent-key", AgentReplyKey);

            // A non-success status returns false instead of throwing.
            using var res = await _http.SendAsync(req).ConfigureAwait(false);
            return res.IsSuccessStatusCode;
        }
        catch
        {
            // Never let a message-send failure break the ticket save.
            return false;
        }
    }

    /// <summary>
    /// Tells the chat service a ticket has been resolved, so it can ask the customer for
    /// feedback. Safe to call when there's nothing to send to —
    /// returns false without doing anything.
    /// </summary>
    public static async Task<bool> RequestCustomerFeedbackAsync(string sessionId, string ticketIdx = "")
    {
        // Same rule as the reply: needs a session id or a ticket id, otherwise nothing is sent.
        if (string.IsNullOrWhiteSpace(sessionId) && string.IsNullOrWhiteSpace(ticketIdx)) return false;
        try
        {
            var body = new
            {
                sessionId = sessionId,
                ticketIdx = ticketIdx ?? ""
            };
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(body);

            using var req = new HttpRequestMessage(HttpMethod.Post,
                ChatServiceUrl.TrimEnd('/') + "/request-feedback");
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            if (!string.IsNullOrEmpty(AgentReplyKey))
                req.Headers.TryAddWithoutValidation("x-agent-key", AgentReplyKey);

            using var res = await _http.SendAsync(req).ConfigureAwait(false);
            return res.IsSuccessStatusCode;
        }
        catch
        {
            // Never let a message-send failure break the ticket save.
            return false;
        }
    }
}
