using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Uber Eats through the relay set up in the e-commerce settings (SettingsModel._PelbevanSet.ecom
    /// .uberEats: RelayUrl, RelayKey): the relay holds the connection to Uber Eats for this install's
    /// stores and hands over their orders; the store and order commands go back through it. Requests
    /// carry "Authorization: Bearer RelayKey" and the install's SystemID. A call never throws: failures
    /// come back as a result with IsSuccess false and the message.
    /// </summary>
    public static class UberEatsCloud
    {
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(45) };

        private static SettingsModel.UberEatsSettings? Settings => SettingsModel._PelbevanSet?.ecom?.uberEats;

        /// <summary>Why the relay can't be called (not enabled, no address or no key); null when it can.</summary>
        public static string? ConfigError()
        {
            var s = Settings;
            if (s == null || !s.Enable) return "Uber Eats is not enabled.";
            if (string.IsNullOrWhiteSpace(s.RelayUrl) || !Uri.TryCreate(s.RelayUrl.Trim(), UriKind.Absolute, out _))
                return "Uber Eats relay address is not set.";
            if (string.IsNullOrWhiteSpace(s.RelayKey))
                return "Uber Eats relay key is not set.";
            return null;
        }

        /// <summary>The relay can be called.</summary>
        public static bool Active => ConfigError() == null;

        private static async Task<UeResult<JsonNode?>> SendAsync(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
        {
            var error = ConfigError();
            if (error != null) return UeResult<JsonNode?>.Fail(error);
            var s = Settings!;
            try
            {
                string baseUrl = s.RelayUrl.Trim();
                var uri = new Uri(new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/"), path.TrimStart('/'));
                using var req = new HttpRequestMessage(method, uri);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.RelayKey.Trim());
                req.Headers.Add("X-System-Id", SettingsModel._PelbevanSet?.SystemID ?? "");
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (body != null)
                    req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

                using var resp = await _http.SendAsync(req, ct);
                string text = await resp.Content.ReadAsStringAsync(ct);
                JsonNode? json = null;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    try { json = JsonNode.Parse(text); } catch (JsonException) { }
                }
                string message = json is JsonObject o && o["message"] is JsonValue m && m.TryGetValue<string>(out var msg) ? msg : "";
                if (!resp.IsSuccessStatusCode)
                    return UeResult<JsonNode?>.Fail(string.IsNullOrEmpty(message) ? $"Uber Eats relay returned {(int)resp.StatusCode} {resp.ReasonPhrase}" : message);
                // The data is the "data" member of the reply when it has one, else the reply itself.
                JsonNode? data = json is JsonObject env && env.ContainsKey("data") ? env["data"] : json;
                return UeResult<JsonNode?>.Ok(data, message);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return UeResult<JsonNode?>.Fail("Cancelled.");
            }
            catch (Exception ex)
            {
                return UeResult<JsonNode?>.Fail(ex.Message);
            }
        }

        private static string Str(JsonNode? n) => n is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString().Trim('"')) : "";
        private static bool Bool(JsonNode? n) => n is JsonValue v && (v.TryGetValue<bool>(out var b) ? b : string.Equals(Str(n), "true", StringComparison.OrdinalIgnoreCase));
        private static int Int(JsonNode? n, int fallback) => int.TryParse(Str(n), out var i) ? i : fallback;

        private static UeResult<UeOrder> OneOrder(UeResult<JsonNode?> r)
            => !r.IsSuccess ? UeResult<UeOrder>.Fail(r.Message)
             : r.Data is JsonObject row ? UeResult<UeOrder>.Ok(UeOrder.FromRelay(row), r.Message)
             : UeResult<UeOrder>.Fail("Uber Eats relay returned no order.");

        private static string Esc(string id) => Uri.EscapeDataString(id ?? "");

        /// <summary>The orders of the connected stores received between start and end.</summary>
        public static async Task<UeResult<List<UeOrder>>> ListOrdersAsync(DateTime start, DateTime end, CancellationToken ct = default)
        {
            var r = await SendAsync(HttpMethod.Get,
                $"orders?from={Uri.EscapeDataString(start.ToUniversalTime().ToString("o"))}&to={Uri.EscapeDataString(end.ToUniversalTime().ToString("o"))}", ct: ct);
            if (!r.IsSuccess) return UeResult<List<UeOrder>>.Fail(r.Message);
            var list = (r.Data as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(UeOrder.FromRelay).ToList();
            return UeResult<List<UeOrder>>.Ok(list, r.Message);
        }

        /// <summary>One order as it stands now.</summary>
        public static async Task<UeResult<UeOrder>> GetOrderAsync(string orderId)
            => OneOrder(await SendAsync(HttpMethod.Get, "orders/" + Esc(orderId)));

        /// <summary>Accepts a new order, to be ready in readyMinutes.</summary>
        public static async Task<UeResult<UeOrder>> AcceptAsync(string orderId, int readyMinutes)
            => OneOrder(await SendAsync(HttpMethod.Post, "orders/" + Esc(orderId) + "/accept", new { readyMinutes }));

        /// <summary>Denies a new order for the reason given.</summary>
        public static async Task<UeResult<UeOrder>> DenyAsync(string orderId, string reasonCode, string reasonLabel)
            => OneOrder(await SendAsync(HttpMethod.Post, "orders/" + Esc(orderId) + "/deny", new { reasonCode, reasonLabel }));

        /// <summary>Cancels an accepted order for the reason given.</summary>
        public static async Task<UeResult<UeOrder>> CancelAsync(string orderId, string reasonCode, string reasonLabel)
            => OneOrder(await SendAsync(HttpMethod.Post, "orders/" + Esc(orderId) + "/cancel", new { reasonCode, reasonLabel }));

        /// <summary>Tells Uber Eats the order is ready for pickup.</summary>
        public static async Task<UeResult<UeOrder>> MarkReadyAsync(string orderId)
            => OneOrder(await SendAsync(HttpMethod.Post, "orders/" + Esc(orderId) + "/ready"));

        /// <summary>The stores connected to this install, with their auto-accept settings.</summary>
        public static async Task<UeResult<List<UeStore>>> GetStoresAsync()
        {
            var r = await SendAsync(HttpMethod.Get, "stores");
            if (!r.IsSuccess) return UeResult<List<UeStore>>.Fail(r.Message);
            var list = (r.Data as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(o => new UeStore
            {
                StoreId = Str(o["storeId"]),
                Name = Str(o["name"]),
                IntegrationEnabled = Bool(o["integrationEnabled"]),
                AutoAccept = Bool(o["autoAccept"]),
                ReadyMinutes = Int(o["readyMinutes"], Settings?.DefaultReadyMinutes ?? 15)
            }).Where(x => x.StoreId.Length > 0).ToList();
            return UeResult<List<UeStore>>.Ok(list, r.Message);
        }

        /// <summary>The address to open in the browser to connect a store.</summary>
        public static async Task<UeResult<string>> GetConnectUrlAsync()
        {
            var r = await SendAsync(HttpMethod.Get, "connect-url");
            if (!r.IsSuccess) return UeResult<string>.Fail(r.Message);
            string url = r.Data is JsonObject o ? Str(o["url"]) : Str(r.Data);
            return Uri.TryCreate(url, UriKind.Absolute, out _)
                ? UeResult<string>.Ok(url)
                : UeResult<string>.Fail("Uber Eats relay returned no connect address.");
        }

        /// <summary>Saves a store's auto-accept and ready time.</summary>
        public static async Task<UeResult<bool>> SaveStoreSettingsAsync(UeStore store)
        {
            if (store == null || string.IsNullOrEmpty(store.StoreId)) return UeResult<bool>.Fail("No store chosen.");
            var r = await SendAsync(HttpMethod.Put, "stores/" + Esc(store.StoreId),
                new { autoAccept = store.AutoAccept, readyMinutes = Math.Max(1, store.ReadyMinutes) });
            return r.IsSuccess ? UeResult<bool>.Ok(true, r.Message) : UeResult<bool>.Fail(r.Message);
        }

        /// <summary>Disconnects a store; Data is the relay's note ("" when none).</summary>
        public static async Task<UeResult<string>> DisconnectStoreAsync(string storeId)
        {
            var r = await SendAsync(HttpMethod.Delete, "stores/" + Esc(storeId));
            return r.IsSuccess ? UeResult<string>.Ok(r.Message) : UeResult<string>.Fail(r.Message);
        }

        /// <summary>Whether a store takes orders now, until when it is paused and why.</summary>
        public static async Task<UeResult<(string Status, DateTime? PausedUntil, string Reason)>> GetStoreStatusAsync(string storeId)
        {
            var r = await SendAsync(HttpMethod.Get, "stores/" + Esc(storeId) + "/status");
            if (!r.IsSuccess || r.Data is not JsonObject o)
                return UeResult<(string, DateTime?, string)>.Fail(r.IsSuccess ? "Uber Eats relay returned no status." : r.Message);
            DateTime? until = DateTime.TryParse(Str(o["pausedUntil"]), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d.ToLocalTime() : null;
            return UeResult<(string, DateTime?, string)>.Ok((Str(o["status"]), until, Str(o["reason"])), r.Message);
        }

        /// <summary>Takes a store online, or pauses it for minutes (null: until taken online again).</summary>
        public static async Task<UeResult<bool>> SetStoreStatusAsync(string storeId, bool online, int? minutes, string reason)
        {
            var r = await SendAsync(HttpMethod.Post, "stores/" + Esc(storeId) + "/status",
                new { status = online ? "ONLINE" : "PAUSED", minutes = online ? 0 : Math.Max(0, minutes ?? 0), reason = reason ?? "" });
            return r.IsSuccess ? UeResult<bool>.Ok(true, r.Message) : UeResult<bool>.Fail(r.Message);
        }

        /// <summary>An item's Uber Eats card (the SKU its lines are linked by).</summary>
        public static ItemsModel.EcomItem? CardOf(ItemsModel.ItemsMain item) => item?.moredetails?.ecom?.UberEats;

        /// <summary>The PelbeVan item of an order line: by the SKU linked on the item's Uber Eats card, then by barcode.</summary>
        public static PlatformBilling.ItemMatch? FindForLine(UeOrderLine line)
            => line == null ? null : PlatformBilling.FindItem(CardOf, line.Sku, new[] { line.Sku }, line.Quantity);
    }
}
