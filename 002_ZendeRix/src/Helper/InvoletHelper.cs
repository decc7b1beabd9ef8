using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Pushes saved sales to the Involet e-invoice exchange when it is switched on in the settings
    /// (SettingsModel._PelbevanSet.MyInvoiceEnable, with MyInvoiceUrl, MyInvoiceApiKey and MyInvoiceVenderId). The
    /// sale is sent as JSON with the API key and vendor id as headers. A failed push is logged and
    /// never stops the sale.
    /// </summary>
    public static class InvoletHelper
    {
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>Sends one saved sale (a copy taken after the save) to the exchange.</summary>
        public static async Task PushInvoice(InvoiceMainDatas invoice)
        {
            var set = SettingsModel._PelbevanSet;
            if (invoice == null || set == null || !set.MyInvoiceEnable) return;
            if (string.IsNullOrWhiteSpace(set.MyInvoiceUrl) || string.IsNullOrWhiteSpace(set.MyInvoiceApiKey) || string.IsNullOrWhiteSpace(set.MyInvoiceVenderId))
            {
                MessageBox2.GetService().Debug("Involet address, API key or vendor id is not set; invoice " + invoice.InvoiceNo + " not sent.", "Involet");
                return;
            }
            try
            {
                string json = JsonConvert.SerializeObject(invoice, ZendeRixHelper.JsonSettings);
                using var req = new HttpRequestMessage(HttpMethod.Post, set.MyInvoiceUrl.Trim())
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                req.Headers.Add("X-Api-Key", set.MyInvoiceApiKey);
                req.Headers.Add("X-Vendor-Id", set.MyInvoiceVenderId);
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                using var resp = await _http.SendAsync(req);
                if (!resp.IsSuccessStatusCode)
                {
                    string body = await resp.Content.ReadAsStringAsync();
                    MessageBox2.GetService().Debug($"Involet refused invoice {invoice.InvoiceNo}: {(int)resp.StatusCode} {body}", "Involet");
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "Involet");
            }
        }
    }
}
