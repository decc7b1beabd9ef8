using System.Net;
using System.Text;
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using static ZendeRix.Models.GstinEInvoiceModel;

namespace EinvoiceAuth
{
    /// <summary>
    /// The IRN of a sale from the GST e-invoice (IRP) API at GstinInfo.einvApiBaseUrl: log in with
    /// the e-invoice login (client id/secret and public key of the licence, user name/password of
    /// Gov Rules) for a token and session key (SEK, kept in pelbevan_pref 'EInvToken' until it
    /// expires), then send the e-invoice JSON encrypted with the SEK and decrypt the answer.
    /// </summary>
    public static partial class GSTINeInvoiceHelper
    {
        private const string IrpAuthPath = "eivital/v1.04/auth";
        private const string IrpGenerateIrnPath = "eicore/v1.03/Invoice";

        private static string _irpAuthToken = "";
        private static byte[]? _irpSek;
        private static DateTime _irpTokenExpiry = DateTime.MinValue;

        /// <summary>The IRP's answer to a call: status 1 with data encrypted with the SEK, or the refusal.</summary>
        private sealed class IrpResponse
        {
            public int Status { get; set; }
            public string Data { get; set; } = "";
            public List<ErrorDetail> ErrorDetails { get; set; }
            public List<ErrorDetail> InfoDtls { get; set; }
        }

        /// <summary>
        /// Asks the IRN of <paramref name="invoice"/> (a saved B2B or export sale). Null, after
        /// showing why, when e-invoicing is not set up or the IRP refused it.
        /// </summary>
        public static async Task<IRNData?> GenerateIrnAsync(InvoiceMainDatas invoice)
        {
            if (invoice == null) return null;
            var info = PelbevanPref._govRules.gstinInfo;
            if (!EInvoiceVMStatic._EInvoiceVM.IsIND || !info.EinvoiceAllow)
            {
                MessageBox2.GetService().ShowN("E-Invoice is not enabled!", "E-Invoice");
                return null;
            }
            if (string.IsNullOrWhiteSpace(info.einvApiBaseUrl))
            {
                MessageBox2.GetService().Alert("Enter the E-Invoice API base URL in Gov Rules.", "E-INVOICE API URL", ZendeRix.Constants.MessageType.Notification);
                return null;
            }
            if (!await EnsureIrpTokenAsync()) return null;

            var einv = await GSTINHelper.ConvertPelbeVanInvoiceToEInvoice(invoice);
            if (einv == null) return null;
            string json = JsonConvert.SerializeObject(einv, ZendeRixHelper.JsonSettings);
            string body = JsonConvert.SerializeObject(new RequestPayloadN
            {
                Data = GSTINHelper.EncryptBySymmetricKey(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)), Convert.ToBase64String(_irpSek!)),
            });
            var response = await IrpPostAsync(IrpGenerateIrnPath, body, withToken: true);
            var res = ZendeRixHelper.IsValidJson(response.Content) ? JsonConvert.DeserializeObject<IrpResponse>(response.Content) : null;
            if (res == null)
            {
                MessageBox2.GetService().ShowE("Failed to generate the IRN", "E-Invoice");
                return null;
            }
            if (res.Status != 1 || string.IsNullOrEmpty(res.Data))
            {
                OpenErrorWindow(new AuthResponse { Status = res.Status, ErrorDetails = res.ErrorDetails, InfoDtls = res.InfoDtls });
                return null;
            }
            string plain = GSTINHelper.DecryptBySymmerticKey(res.Data, _irpSek!);
            if (string.IsNullOrEmpty(plain)) return null;
            string irnJson = GSTINHelper.Base64ToString(plain);
            EInvoiceVMStatic._EInvoiceVM.Respose = irnJson;
            return ZendeRixHelper.IsValidJson(irnJson) ? JsonConvert.DeserializeObject<IRNData>(irnJson) : null;
        }

        /// <summary>A valid IRP token and session key: the one kept while it lasts, else a new login.</summary>
        private static async Task<bool> EnsureIrpTokenAsync()
        {
            if (_irpSek != null && _irpTokenExpiry > DateTime.Now) return true;
            var saved = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'EInvToken';", "", false);
            if (ZendeRixHelper.IsValidJson(saved))
            {
                var kept = JsonConvert.DeserializeObject<AuthResponse.AuthResponseData>(saved);
                if (kept?.SekDecrypted != null && DateTime.TryParse(kept.TokenExpiry, out var exp) && exp > DateTime.Now)
                {
                    _irpAuthToken = kept.AuthToken;
                    _irpSek = kept.SekDecrypted;
                    _irpTokenExpiry = exp;
                    return true;
                }
            }

            string publicKey = EInvoiceVMStatic._EInvoiceVM.PublicKey;
            if (string.IsNullOrEmpty(publicKey))
            {
                MessageBox2.GetService().Show("No E-Invoice public key. Contact your service provider!");
                return false;
            }
            var info = PelbevanPref._govRules.gstinInfo;
            byte[] appKey = GSTINHelper.generateSecureKey();
            string authJson = JsonConvert.SerializeObject(new Auth
            {
                UserName = info.username,
                Password = info.passowrd,
                AppKey = Convert.ToBase64String(appKey),
                ForceRefreshAccessToken = true,
            });
            string body = JsonConvert.SerializeObject(new RequestPayloadN
            {
                Data = GSTINHelper.Encrypt(Convert.ToBase64String(Encoding.UTF8.GetBytes(authJson)), publicKey),
            });
            var response = await IrpPostAsync(IrpAuthPath, body, withToken: false);
            var result = ZendeRixHelper.IsValidJson(response.Content) ? JsonConvert.DeserializeObject<AuthResponse>(response.Content) : null;
            if (result == null)
            {
                MessageBox2.GetService().ShowE("Failed to authenticate E-Invoice", "E-Invoice");
                return false;
            }
            if (result.Status != 1 || result.Data == null)
            {
                OpenErrorWindow(result);
                return false;
            }
            string sek = GSTINHelper.DecryptBySymmerticKey(result.Data.Sek, appKey);
            if (string.IsNullOrEmpty(sek)) return false;
            result.Data.SekDecrypted = Convert.FromBase64String(sek);
            _irpAuthToken = result.Data.AuthToken;
            _irpSek = result.Data.SekDecrypted;
            _irpTokenExpiry = DateTime.TryParse(result.Data.TokenExpiry, out var expiry) ? expiry : DateTime.Now.AddMinutes(350);
            await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("EInvToken", PelbeVanDb.MEs(JsonConvert.SerializeObject(result.Data, ZendeRixHelper.JsonSettings))));
            return true;
        }

        /// <summary>POSTs a JSON body to the IRP with its login headers (and the token once logged in).</summary>
        private static async Task<RestResponse> IrpPostAsync(string path, string body, bool withToken)
        {
            var info = PelbevanPref._govRules.gstinInfo;
            string baseUrl = info.einvApiBaseUrl.Trim();
            if (!baseUrl.EndsWith("/")) baseUrl += "/";
            var client = new RestClient(baseUrl);
            var request = new RestRequest(path, Method.Post);
            request.AddHeader("client_id", EInvoiceVMStatic._EInvoiceVM.client_id);
            request.AddHeader("client_secret", EInvoiceVMStatic._EInvoiceVM.client_secret);
            request.AddHeader("Gstin", info.gstin);
            if (withToken)
            {
                request.AddHeader("user_name", info.username);
                request.AddHeader("AuthToken", _irpAuthToken);
            }
            request.AddStringBody(body, ContentType.Json);
            try
            {
                var response = await client.ExecutePostAsync(request);
                if (response.StatusCode != HttpStatusCode.OK)
                    MessageBox2.GetService().Debug($"{(int)response.StatusCode} {response.Content}", "E-Invoice");
                return response;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "E-Invoice");
                return new RestResponse(request);
            }
        }
    }
}
