using ZendeRix.cs;
using static ZendeRix.Models.GstinEInvoiceModel;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;

namespace EinvoiceAuth
{
    /// <summary>Shows what the GST e-invoice / e-way bill services answered when they refused a request.</summary>
    public static partial class GSTINeInvoiceHelper
    {
        /// <summary>Lists the error and information lines of an authentication answer, one "code: message" per line.</summary>
        public static void OpenErrorWindow(AuthResponse result)
        {
            if (result == null) return;
            var lines = (result.ErrorDetails ?? new List<ErrorDetail>())
                .Concat(result.InfoDtls ?? new List<ErrorDetail>());
            Show(lines, "E-Invoice");
        }

        /// <summary>Lists the error lines of an e-way bill answer, one "code: message" per line.</summary>
        public static void OpenErrorWindow(EWayBillResponse result)
        {
            if (result == null) return;
            Show(result.errorDetails ?? new List<ErrorDetail>(), "E-Way Bill");
        }

        /// <summary>
        /// The taxpayer details of <paramref name="gstin"/> from the GSTIN lookup service (entry
        /// section "sales"). Null, after saying why, when there is no GSTIN or the service cannot
        /// be used; HasValidData false when the service has no details for it.
        /// </summary>
        public static async Task<GetGSTInfoData?> GetGstDetails(string gstin)
        {
            if (string.IsNullOrWhiteSpace(gstin))
            {
                MessageBox2.GetService().ShowN("Enter the GSTIN first.", "GSTIN");
                return null;
            }
            var outcome = await ZendeRix.Helper.PelbeVanWebHelper.GstinLookupAsync(gstin, "sales");
            if (outcome.Data != null) return outcome.Data;
            if (outcome.ServiceUnavailable)
            {
                MessageBox2.GetService().ShowE(outcome.Error ?? "The GSTIN lookup service cannot be used.", "GSTIN");
                return null;
            }
            return new GetGSTInfoData { gstin = gstin.Trim().ToUpperInvariant(), HasValidData = false };
        }

        private static void Show(IEnumerable<ErrorDetail> details, string title)
        {
            var text = string.Join(Environment.NewLine, details.Select(d =>
                string.IsNullOrEmpty(d.ErrorCode) ? d.ErrorMessage : d.ErrorCode + ": " + d.ErrorMessage));
            if (string.IsNullOrWhiteSpace(text)) text = "The service refused the request without a message.";
            MessageBox2.GetService().ShowE(text, title);
        }

        // The e-invoice window's calls to the IRP (GstinInfo.einvApiBaseUrl): log in, check the
        // service, sync a GSTIN from the common portal, generate an IRN, read an IRN back and cancel
        // one. Every answer is shown in the window's response box (EInvoiceVM.Respose).
        private const string IrpSyncGstinPath = "eivital/v1.04/Master/syncgstin/";
        private const string IrpGetIrnPath = "eicore/v1.03/Invoice/irn/";
        private const string IrpCancelIrnPath = "eicore/v1.03/Invoice/Cancel";

        /// <summary>Whether e-invoicing is set up (licence, Gov Rules switch and API URL); says why not.</summary>
        private static bool IrpReady()
        {
            var info = PelbevanPref._govRules.gstinInfo;
            if (!EInvoiceVMStatic._EInvoiceVM.IsIND || !info.EinvoiceAllow)
            {
                MessageBox2.GetService().ShowN("E-Invoice is not enabled!", "E-Invoice");
                return false;
            }
            if (string.IsNullOrWhiteSpace(info.einvApiBaseUrl))
            {
                MessageBox2.GetService().Alert("Enter the E-Invoice API base URL in Gov Rules.", "E-INVOICE API URL", ZendeRix.Constants.MessageType.Notification);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Makes sure a valid IRP login is held (logs in when the kept token has expired) and shows
        /// until when it lasts.
        /// </summary>
        public static async Task<bool> Authenticate()
        {
            if (!IrpReady()) return false;
            if (!await EnsureIrpTokenAsync()) return false;
            EInvoiceVMStatic._EInvoiceVM.Respose = "Authenticated. Token valid till " + _irpTokenExpiry.ToString("yyyy-MM-dd HH:mm:ss");
            return true;
        }

        /// <summary>Checks that the IRP answers at its base URL; the HTTP status is shown.</summary>
        public static async Task<bool> Ping()
        {
            if (!IrpReady()) return false;
            var response = await IrpSendAsync("", Method.Get, null, withToken: false);
            bool ok = response.ResponseStatus == ResponseStatus.Completed;
            EInvoiceVMStatic._EInvoiceVM.Respose = ok
                ? $"IRP answered: {(int)response.StatusCode} {response.StatusCode}"
                : "IRP did not answer: " + (response.ErrorMessage ?? response.ResponseStatus.ToString());
            return ok;
        }

        /// <summary>
        /// The taxpayer details of <paramref name="gstin"/> as the IRP syncs them from the GST
        /// common portal; the decrypted JSON (null when refused).
        /// </summary>
        public static async Task<string?> SyncGstDetailsCp(string gstin)
        {
            if (string.IsNullOrWhiteSpace(gstin))
            {
                MessageBox2.GetService().ShowN("Enter the GSTIN first.", "GSTIN");
                return null;
            }
            if (!IrpReady() || !await EnsureIrpTokenAsync()) return null;
            var response = await IrpSendAsync(IrpSyncGstinPath + Uri.EscapeDataString(gstin.Trim().ToUpperInvariant()), Method.Get, null, withToken: true);
            return ReadIrpAnswer(response, "Failed to sync the GSTIN details");
        }

        /// <summary>Asks the IRN of <paramref name="invoice"/>; the IRP's answer is shown.</summary>
        public static Task<IRNData?> GenerateEinvoice(InvoiceMainDatas invoice) => GenerateIrnAsync(invoice);

        /// <summary>The e-invoice registered under <paramref name="irn"/>; null when refused.</summary>
        public static async Task<IRNData?> GetIRNDetails(string irn)
        {
            if (string.IsNullOrWhiteSpace(irn))
            {
                MessageBox2.GetService().ShowN("Enter the IRN first.", "E-Invoice");
                return null;
            }
            if (!IrpReady() || !await EnsureIrpTokenAsync()) return null;
            var response = await IrpSendAsync(IrpGetIrnPath + Uri.EscapeDataString(irn.Trim()), Method.Get, null, withToken: true);
            var json = ReadIrpAnswer(response, "Failed to read the IRN");
            return ZendeRixHelper.IsValidJson(json) ? JsonConvert.DeserializeObject<IRNData>(json!) : null;
        }

        /// <summary>
        /// Cancels the e-invoice <paramref name="irn"/> with the reason code (1 duplicate, 2 data
        /// entry mistake, 3 order cancelled, 4 others) and remark; true when the IRP cancelled it.
        /// </summary>
        public static async Task<bool> CancelIRN(string irn, string reason, string remark)
        {
            if (string.IsNullOrWhiteSpace(irn))
            {
                MessageBox2.GetService().ShowN("Enter the IRN to cancel.", "E-Invoice");
                return false;
            }
            if (string.IsNullOrWhiteSpace(reason))
            {
                MessageBox2.GetService().ShowN("Enter the cancel reason (1 to 4).", "E-Invoice");
                return false;
            }
            if (!IrpReady() || !await EnsureIrpTokenAsync()) return false;
            string json = JsonConvert.SerializeObject(new { Irn = irn.Trim(), CnlRsn = reason.Trim(), CnlRem = remark ?? "" });
            string body = JsonConvert.SerializeObject(new RequestPayloadN
            {
                Data = GSTINHelper.EncryptBySymmetricKey(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)), Convert.ToBase64String(_irpSek!)),
            });
            var response = await IrpSendAsync(IrpCancelIrnPath, Method.Post, body, withToken: true);
            var answer = ReadIrpAnswer(response, "Failed to cancel the IRN");
            if (answer == null) return false;
            MessageBox2.GetService().ShowS("IRN cancelled", "E-Invoice");
            return true;
        }

        /// <summary>
        /// Reads an IRP answer: on status 1 the data decrypted with the session key (also shown),
        /// else the refusal is shown and null returned.
        /// </summary>
        private static string? ReadIrpAnswer(RestResponse response, string failMessage)
        {
            var res = ZendeRixHelper.IsValidJson(response.Content) ? JsonConvert.DeserializeObject<IrpResponse>(response.Content!) : null;
            if (res == null)
            {
                EInvoiceVMStatic._EInvoiceVM.Respose = response.Content ?? response.ErrorMessage ?? "";
                MessageBox2.GetService().ShowE(failMessage, "E-Invoice");
                return null;
            }
            if (res.Status != 1 || string.IsNullOrEmpty(res.Data))
            {
                EInvoiceVMStatic._EInvoiceVM.Respose = response.Content ?? "";
                OpenErrorWindow(new AuthResponse { Status = res.Status, ErrorDetails = res.ErrorDetails, InfoDtls = res.InfoDtls });
                return null;
            }
            string plain = GSTINHelper.DecryptBySymmerticKey(res.Data, _irpSek!);
            if (string.IsNullOrEmpty(plain)) return null;
            string json = GSTINHelper.Base64ToString(plain);
            EInvoiceVMStatic._EInvoiceVM.Respose = json;
            return json;
        }

        /// <summary>Sends a request to the IRP with its login headers (and the token once logged in).</summary>
        private static async Task<RestResponse> IrpSendAsync(string path, Method method, string? body, bool withToken)
        {
            if (method == Method.Post && body != null)
                return await IrpPostAsync(path, body, withToken);
            var info = PelbevanPref._govRules.gstinInfo;
            string baseUrl = info.einvApiBaseUrl.Trim();
            if (!baseUrl.EndsWith("/")) baseUrl += "/";
            var client = new RestClient(baseUrl);
            var request = new RestRequest(path, method);
            request.AddHeader("client_id", EInvoiceVMStatic._EInvoiceVM.client_id);
            request.AddHeader("client_secret", EInvoiceVMStatic._EInvoiceVM.client_secret);
            request.AddHeader("Gstin", info.gstin);
            if (withToken)
            {
                request.AddHeader("user_name", info.username);
                request.AddHeader("AuthToken", _irpAuthToken);
            }
            try
            {
                var response = await client.ExecuteAsync(request);
                if (response.StatusCode != HttpStatusCode.OK)
                    MessageBox2.GetService().Debug($"{(int)response.StatusCode} {response.Content}", "E-Invoice");
                return response;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "E-Invoice");
                return new RestResponse(request) { ErrorMessage = ex.Message };
            }
        }

        // The IRN of a sale from the GST e-invoice (IRP) API at GstinInfo.einvApiBaseUrl: log in with
        // the e-invoice login (client id/secret and public key of the licence, user name/password of
        // Gov Rules) for a token and session key (SEK, kept in pelbevan_pref 'EInvToken' until it
        // expires), then send the e-invoice JSON encrypted with the SEK and decrypt the answer.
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
