/*
 * Builds, encrypts and sends E-Way Bill requests (generate, fetch by number, cancel, update
 * vehicle), and converts sales invoices and stock transfers into the bill payload. Every call goes
 * through EWBReqDirect. It either posts straight to a configured NIC base URL (direct mode, chosen
 * when a public key is configured) or wraps the request for a relay that forwards it to the
 * gateway URL. AuthenticateEWB must run first. It fills the static token, session key and expiry
 * that the other calls read, and each public operation calls it again when the expiry has passed.
 * Authentication results are cached in the pelbevan_pref table so a still-valid token is reused
 * after restart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using RestSharp;
using Newtonsoft.Json;
using ZendeRix.Models;
using ZendeRix.Constants;
using ZendeRix.VM;
using ZendeRix.VM.Stock;
using ZendeRix.cs;
using Newtonsoft.Json.Linq;
using static ZendeRix.Models.GstinEInvoiceModel;
using ZendeRix.Models.SalesModel;
using static ZendeRix.Models.ItemsModel;
using HeaderParameter = ZendeRix.Models.GstinEInvoiceModel.HeaderParameter;
namespace EinvoiceAuth
{
    /// <summary>
    /// All state is static, so one token, session key and expiry are shared by every caller in the
    /// process.
    /// </summary>
    public static class EWayBillHelper
    {

        /// <summary>
        /// Alias through which every response body is written to the view model's Respose property
        /// for display.
        /// </summary>
        private static EInvoiceVM _ewbVM => _eInvoiceVM;

        /// <summary>
        /// Token sent in the authtoken header by GetEwbHeaders; empty until AuthenticateEWB
        /// succeeds or loads a cached token.
        /// </summary>
        private static string _ewbAuthToken = "";
        /// <summary>
        /// Decrypted session key bytes. Request data is encrypted with it, and it decrypts response
        /// data directly or unwraps the per-response key.
        /// </summary>
        private static byte[] _ewbSekDecrypted;
        /// <summary>
        /// Starting at MinValue makes the token count as expired until authentication sets a real
        /// expiry.
        /// </summary>
        private static DateTime _ewbTokenExpiry = DateTime.MinValue;

        /// <summary>
        /// Compared against the local clock. A cached token whose expiry has passed fails this
        /// check and triggers re-authentication.
        /// </summary>
        private static bool EwbAuthTimeRemaining => _ewbTokenExpiry > DateTime.Now;

        /// <summary>
        /// Direct NIC mode is switched on only by a non-empty ewbPublicKey in Gov Rules; otherwise
        /// every endpoint and header name follows the gateway settings.
        /// </summary>
        private static bool UseDirectEwbApi => !string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.ewbPublicKey);
        private const string NicAuthEndpoint = "auth";
        private const string NicActionEndpoint = "ewayapi";
        private const string NicGetEwbEndpoint = "ewayapi/GetEwayBill";

        // Endpoint paths differ between the GST gateway and the direct NIC API.
        private static string EwbGetTokenEndpoint => UseDirectEwbApi ? NicAuthEndpoint : PelbevanPref._govRules.gstinInfo.ewbApiSet.GetToken;
        /// <summary>
        /// Generate, cancel and vehicle update share one direct endpoint; the action field inside
        /// the encrypted payload tells them apart.
        /// </summary>
        private static string EwbGenerateEndpoint => UseDirectEwbApi ? NicActionEndpoint : PelbevanPref._govRules.gstinInfo.ewbApiSet.GenerateEwb;
        private static string EwbCancelEndpoint => UseDirectEwbApi ? NicActionEndpoint : PelbevanPref._govRules.gstinInfo.ewbApiSet.CancelEwb;
        private static string EwbUpdateVehicleEndpoint => UseDirectEwbApi ? NicActionEndpoint : PelbevanPref._govRules.gstinInfo.ewbApiSet.UpdateVehicle;
        private static string EwbGetByNoEndpoint => UseDirectEwbApi ? NicGetEwbEndpoint : PelbevanPref._govRules.gstinInfo.ewbApiSet.GetEwbByEwbNo;

        /// <summary>
        /// Returns an empty RestResponse (status code 0, so callers' OK checks fail) when the
        /// feature is disabled, the base URL is missing, or an exception occurs. Only Post and Get
        /// are executed; other methods leave the empty response.
        /// </summary>
        private static async Task<RestResponse> EWBReqDirect(string api, Method method, List<HeaderParameter> headers = null, string bodyString = "", object jsonObj = null)
        {
            var response = new RestResponse();
            if (!PelbevanPref._govRules.gstinInfo.EwbAllow)
            {
                MessageBox2.GetService().ShowN("E-Way Bill is not enabled!", "E-WAY BILL");
                return response;
            }
            try
            {
                string BaseUrl;
                string Endpoint;
                string Endpoint_GenEinv;

                if (UseDirectEwbApi)
                {
                    var directBase = (PelbevanPref._govRules.gstinInfo.ewbApiBaseUrl ?? "").Trim();
                    if (string.IsNullOrEmpty(directBase))
                    {
                        MessageBox2.GetService().Alert("Enter the E-Way Bill API base URL in Gov Rules.", "E-WAY BILL API URL", MessageType.Notification);
                        return response;
                    }
                    // Adds a trailing slash so the relative endpoint is appended to the base path
                    // instead of replacing its last segment.
                    if (!directBase.EndsWith("/")) directBase += "/";
                    var directClient = new RestClient(directBase);
                    var directRequest = new RestRequest(api, method);
                    if (headers != null)
                    {
                        foreach (var header in headers)
                        {
                            directRequest.AddHeader(header.key, header.value);
                        }
                    }
                    if (!string.IsNullOrEmpty(bodyString))
                    {
                        // The body is already a serialized JSON string, so it is added raw rather
                        // than serialized a second time.
                        directRequest.AddStringBody(bodyString, ContentType.Json);
                    }
                    if (method == Method.Post) response = await directClient.ExecutePostAsync(directRequest);
                    if (method == Method.Get) response = await directClient.ExecuteGetAsync(directRequest);
                    // Pretty-prints the raw reply so the view model shows it even when a caller
                    // later rejects the response.
                    _ewbVM.Respose = BeautifyJson(response.Content);
                    return response;
                }

                // Relay mode. The relay receives the target URL, headers and body as JSON and
                // performs the real call.
                BaseUrl = "http://api-relay.example:5100/v1/";
                Endpoint = new Uri(new Uri(PelbevanPref._govRules.gstinInfo.ewbApiSet.baseURL), api).ToString();
                var client = new RestClient(BaseUrl);
                // The relay route is picked by verb: postdata for Post, getdata for anything else.
                Endpoint_GenEinv = method == Method.Post ? "postdata" : "getdata";
                var request = new RestRequest(Endpoint_GenEinv, method);
                request.AddJsonBody(new { url = Endpoint, headers, data = bodyString });

                if (method == Method.Post) response = await client.ExecutePostAsync(request);
                if (method == Method.Get) response = await client.ExecuteGetAsync(request);

                _ewbVM.Respose = BeautifyJson(response.Content);
                return response;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message);
            }
            return response;
        }

        /// <summary>
        /// Falls back to the original text when it is not parseable JSON, including null content,
        /// so display never throws.
        /// </summary>
        private static string BeautifyJson(string jsonContent)
        {
            try
            {
                return JToken.Parse(jsonContent).ToString(Formatting.Indented);
            }
            catch
            {
                return jsonContent;
            }
        }

        /// <summary>
        /// Loads a cached token when one exists and is unexpired. Otherwise it generates a fresh
        /// app key, sends credentials encrypted with the public key, and decrypts the returned
        /// session key with that app key. It stores the token, key and expiry both in the static
        /// fields and in the pelbevan_pref row with mode EWBToken.
        /// </summary>
        public static async Task AuthenticateEWB()
        {
            try
            {
                // Stops before any network or database work when this machine is not provisioned
                // for E-Way Bill.
                if (!EInvoiceVMStatic._EInvoiceVM.IsEwbProvisioned)
                {
                    MessageBox2.GetService().Show("E-Way Bill is not active on this PC. Contact your service provider!");
                    return;
                }
                {
                    var _publicKey = EInvoiceVMStatic._EInvoiceVM.EwbPublicKey;
                    if (string.IsNullOrEmpty(_publicKey))
                    {
                        MessageBox2.GetService().Show("No E-Way Bill public key. Enter it in Gov Rules, or contact your service provider!");
                        return;
                    }
                    var tokenSavedResult = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM pelbevan_pref WHERE `mode` = 'EWBToken' ;", "", false);
                    // The cache holds a serialized AuthResponseData, including the
                    // already-decrypted session key, so reuse needs no decryption step.
                    if (ZendeRixHelper.IsValidJson(tokenSavedResult))
                    {
                        var responseObj = JsonConvert.DeserializeObject<AuthResponse.AuthResponseData>(tokenSavedResult);
                        if (responseObj != null)
                        {
                            _ewbSekDecrypted = responseObj.SekDecrypted;
                            _ewbAuthToken = responseObj.AuthToken;
                            // If the stored expiry string does not parse, the exception goes to
                            // the outer catch and no new token is requested in this call.
                            _ewbTokenExpiry = DateTime.Parse(responseObj.TokenExpiry);
                            // Returns only when the cached expiry is still ahead; otherwise
                            // execution falls through and the fields are overwritten by a fresh
                            // login.
                            if (EwbAuthTimeRemaining)
                                return;
                        }
                    }
                    MessageBox2.GetService().Debug("Requesting new EWB token");
                    // A new random app key per login; the server encrypts the session key with it,
                    // so it must stay in scope until the reply is decrypted.
                    byte[] _aeskey = GSTINHelper.generateSecureKey();

                    var AppKeyBase64 = Convert.ToBase64String(_aeskey);
                    // Dedicated E-Way Bill credentials take precedence; empty values fall back to
                    // the general GSTIN username and password.
                    var username = !string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.ewbUsername) ? PelbevanPref._govRules.gstinInfo.ewbUsername : PelbevanPref._govRules.gstinInfo.username;
                    var password = !string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.ewbPassword) ? PelbevanPref._govRules.gstinInfo.ewbPassword : PelbevanPref._govRules.gstinInfo.passowrd;

                    // Direct mode sends an ACCESSTOKEN action object; gateway mode sends the Auth
                    // model with ForceRefreshAccessToken set.
                    var authPayload = UseDirectEwbApi
                        ? JsonConvert.SerializeObject(new { action = "ACCESSTOKEN", username, password, appkey = AppKeyBase64 })
                        : JsonConvert.SerializeObject(new Auth()
                        {
                            UserName = username,
                            Password = password,
                            AppKey = AppKeyBase64,
                            ForceRefreshAccessToken = true,
                        });

                    RequestPayloadN payload = new RequestPayloadN();
                    var jsonPayloadData = Encoding.UTF8.GetBytes(authPayload);
                    // The JSON is turned into UTF-8 bytes, then Base64, and that text is encrypted
                    // with the public key into the Data field.
                    payload.Data = GSTINHelper.Encrypt(Convert.ToBase64String(jsonPayloadData), _publicKey);

                    string strjsonPayload = JsonConvert.SerializeObject(payload);

                    // Header names use hyphens in direct mode and underscores for the gateway.
                    var headers = new List<HeaderParameter>()
                    {
                        new HeaderParameter(){ key= UseDirectEwbApi ? "client-id" : "client_id", value = EInvoiceVMStatic._EInvoiceVM.ewb_client_id},
                        new HeaderParameter(){ key= UseDirectEwbApi ? "client-secret" : "client_secret", value = EInvoiceVMStatic._EInvoiceVM.ewb_client_secret},
                        new HeaderParameter(){ key= "gstin", value = PelbevanPref._govRules.gstinInfo.gstin},
                    };

                    var response = await EWBReqDirect(api: EwbGetTokenEndpoint, method: Method.Post, headers: headers, bodyString: strjsonPayload);
                    // A non-OK HTTP status ends the attempt with the static fields unchanged. If
                    // they held an expired cached token, the callers' expiry checks still fail.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        MessageBox2.GetService().ShowE("Failed to authenticate E-Way Bill");
                        return;
                    }

                    // Direct NIC response: { status, authtoken, sek } or { status: "0", error: {...} };
                    // sek is decrypted with the app key and the token is kept for 350 minutes.
                    if (UseDirectEwbApi)
                    {
                        NicEwbAuthResponse nicResp = null;
                        if (ZendeRixHelper.IsValidJson(response.Content))
                        {
                            nicResp = JsonConvert.DeserializeObject<NicEwbAuthResponse>(response.Content);
                        }
                        // Success requires status "1" plus a non-empty token and session key;
                        // anything else shows the returned error codes when present.
                        if (nicResp == null || nicResp.status != "1" || string.IsNullOrEmpty(nicResp.authtoken) || string.IsNullOrEmpty(nicResp.sek))
                        {
                            var errorCodes = nicResp?.error?.errorCodes;
                            MessageBox2.GetService().ShowE(string.IsNullOrEmpty(errorCodes) ? "Failed to authenticate E-Way Bill" : $"E-Way Bill authentication failed. Error code(s): {errorCodes}");
                            return;
                        }
                        // The decrypted session key comes back as Base64 text; an empty result
                        // aborts without touching the static fields.
                        var sekDecrypted = GSTINHelper.DecryptBySymmerticKey(nicResp.sek, _aeskey);
                        if (string.IsNullOrEmpty(sekDecrypted))
                        {
                            return;
                        }
                        var ewbData = new AuthResponse.AuthResponseData
                        {
                            AuthToken = nicResp.authtoken,
                            SekDecrypted = Convert.FromBase64String(sekDecrypted),
                            TokenExpiry = DateTime.Now.AddMinutes(350).ToString("yyyy-MM-dd HH:mm:ss")
                        };
                        _ewbSekDecrypted = ewbData.SekDecrypted;
                        _ewbAuthToken = ewbData.AuthToken;
                        _ewbTokenExpiry = DateTime.Parse(ewbData.TokenExpiry);
                        // Upserting by mode keeps a single EWBToken row, replaced on each
                        // successful login.
                        await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("EWBToken", PelbeVanDb.MEs(JsonConvert.SerializeObject(ewbData, ZendeRixHelper.JsonSettings))));
                        return;
                    }

                    // Gateway path: error details and info details each open the error window and
                    // leave the token unset.
                    var result = JsonConvert.DeserializeObject<AuthResponse>(response.Content);

                    if (result.ErrorDetails != null)
                    {
                        GSTINeInvoiceHelper.OpenErrorWindow(result);
                        return;
                    }
                    if (result.InfoDtls != null)
                    {
                        GSTINeInvoiceHelper.OpenErrorWindow(result);
                        return;
                    }
                    if (result.Data == null)
                    {
                        MessageBox2.GetService().ShowE("Failed to authenticate E-Way Bill");
                        return;
                    }

                    var sekDecrypted1 = GSTINHelper.DecryptBySymmerticKey(result.Data.Sek, _aeskey);
                    // Also assigned into result.Data so the cached JSON written below carries the
                    // decrypted key bytes.
                    _ewbSekDecrypted = result.Data.SekDecrypted = Convert.FromBase64String(sekDecrypted1);

                    
                    _ewbAuthToken = result.Data.AuthToken;
                    // The gateway supplies its own expiry string, parsed with the current
                    // culture's rules.
                    _ewbTokenExpiry = DateTime.Parse(result.Data.TokenExpiry);

                    await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("EWBToken", PelbeVanDb.MEs(JsonConvert.SerializeObject(result.Data, ZendeRixHelper.JsonSettings))));
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.ToString());
            }
        }

        /// <summary>
        /// Returns decrypted JSON text, or an empty string when any decryption step yields nothing.
        /// Callers then treat the result as invalid JSON.
        /// </summary>
        private static string DecryptEwbPayload(EWayBillResponse res)
        {
            // Direct NIC responses carry the response-encryption key in "rek"; otherwise session key (SEK) decrypts data.
            var decryptKey = _ewbSekDecrypted;
            if (!string.IsNullOrEmpty(res.rek))
            {
                // The rek is encrypted with the session key; its plaintext is Base64 for the
                // per-response key bytes.
                var rekDecrypted = GSTINHelper.DecryptBySymmerticKey(res.rek, _ewbSekDecrypted);
                if (string.IsNullOrEmpty(rekDecrypted))
                {
                    return "";
                }
                decryptKey = Convert.FromBase64String(rekDecrypted);
            }
            // The decrypted data is itself Base64, hence the final Base64ToString.
            var decryptedData = GSTINHelper.DecryptBySymmerticKey(res.data, decryptKey);
            if (string.IsNullOrEmpty(decryptedData))
            {
                return "";
            }
            return GSTINHelper.Base64ToString(decryptedData);
        }

        /// <summary>
        /// Reads _ewbAuthToken when called, so it must run after authentication has set it.
        /// </summary>
        private static List<HeaderParameter> GetEwbHeaders()
        {
            return new List<HeaderParameter>()
            {
                new HeaderParameter(){ key= UseDirectEwbApi ? "client-id" : "client_id", value = EInvoiceVMStatic._EInvoiceVM.ewb_client_id},
                new HeaderParameter(){ key= UseDirectEwbApi ? "client-secret" : "client_secret", value = EInvoiceVMStatic._EInvoiceVM.ewb_client_secret},
                new HeaderParameter(){ key= "gstin", value = PelbevanPref._govRules.gstinInfo.gstin},
                new HeaderParameter(){ key= "authtoken", value= _ewbAuthToken},
            };
        }

        /// <summary>
        /// Returns true only when it has shown a message built from errorCodes. Callers use false
        /// to show their generic failure text instead.
        /// </summary>
        private static bool ShowNicErrorIfAny(EWayBillResponse res, string fallbackMessage)
        {
            if (res?.error != null && !string.IsNullOrEmpty(res.error.errorCodes))
            {
                MessageBox2.GetService().ShowE($"{fallbackMessage}. Error code(s): {res.error.errorCodes} (see E-Way Bill portal error list)");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Conversion happens before the auth check in PostGenerateEwb, so conversion exceptions
        /// surface even without a valid token.
        /// </summary>
        public static async Task<EWayBillData> GenerateEWayBill(InvoiceMainDatas _InvoiceDtx)
        {
            return await PostGenerateEwb(ConvertPelbeVanInvoiceToEWayBill(_InvoiceDtx));
        }

        // Shared NIC GENEWAYBILL call; used for sales invoices and stock transfers.
        private static async Task<EWayBillData> PostGenerateEwb(EWayBillMain ewbMain)
        {
            // A null payload returns null without authenticating or sending anything.
            if (ewbMain == null)
            {
                return null;
            }

            // Re-authenticates once; if the expiry is still not in the future afterwards, the call
            // gives up without sending.
            if (!EwbAuthTimeRemaining)
            {
                MessageBox2.GetService().ShowN("EWB Auth expired, requesting new!");
                await AuthenticateEWB();
                if (!EwbAuthTimeRemaining)
                {
                    return null;
                }
            }

            // Same encoding chain as the other actions: JSON, UTF-8, Base64, then symmetric
            // encryption with the session key passed as Base64.
            var dataJson = JsonConvert.SerializeObject(ewbMain, ZendeRixHelper.JsonSettings);
            var dataBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(dataJson));
            var encryptedPayload = JsonConvert.SerializeObject(new EWayBillApiRequest()
            {
                action = "GENEWAYBILL",
                data = GSTINHelper.EncryptBySymmetricKey(dataBase64, Convert.ToBase64String(_ewbSekDecrypted))
            });

            var response = await EWBReqDirect(api: EwbGenerateEndpoint, method: Method.Post, headers: GetEwbHeaders(), bodyString: encryptedPayload);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                MessageBox2.GetService().ShowE("Failed to generate E-Way Bill");
                return null;
            }
            EWayBillResponse res = null;
            if (ZendeRixHelper.IsValidJson(response.Content))
            {
                res = JsonConvert.DeserializeObject<EWayBillResponse>(response.Content);
            }
            if (res == null)
            {
                MessageBox2.GetService().ShowE("Failed to generate E-Way Bill");
                return null;
            }

            // Gateway-style error details are checked before the status so they open the error
            // window instead of the generic message.
            if (res.errorDetails != null && res.errorDetails.Count > 0)
            {
                GSTINeInvoiceHelper.OpenErrorWindow(res);
                return null;
            }

            if (res.status == 1 && !string.IsNullOrEmpty(res.data))
            {
                var decryptedJson = DecryptEwbPayload(res);
                EWayBillData data = null;
                // If the decrypted text is not valid JSON, the success message still appears and
                // null is returned.
                if (ZendeRixHelper.IsValidJson(decryptedJson))
                {
                    data = JsonConvert.DeserializeObject<EWayBillData>(decryptedJson);
                }
                _ewbVM.Respose = decryptedJson;
                MessageBox2.GetService().ShowS("E-Way Bill generated successfully");
                return data;
            }
            if (!ShowNicErrorIfAny(res, "E-Way Bill generation failed"))
            {
                MessageBox2.GetService().ShowN("E-Way Bill generation failed");
            }
            return null;
        }

        /// <summary>
        /// Returns the decrypted bill JSON as a string, or null on auth, HTTP or status failure.
        /// </summary>
        public static async Task<string> GetEWayBill(string ewbNo)
        {
            if (!EwbAuthTimeRemaining)
            {
                MessageBox2.GetService().ShowN("EWB Auth expired, requesting new!");
                await AuthenticateEWB();
                if (!EwbAuthTimeRemaining)
                {
                    return null;
                }
            }

            // The bill number is appended to the endpoint as the ewbNo query parameter.
            var response = await EWBReqDirect(api: $"{EwbGetByNoEndpoint}?ewbNo=" + ewbNo, method: Method.Get, headers: GetEwbHeaders(), bodyString: "");
            if (response.StatusCode != HttpStatusCode.OK)
            {
                MessageBox2.GetService().ShowE("Failed to get E-Way Bill details");
                return null;
            }
            EWayBillResponse res = null;
            if (ZendeRixHelper.IsValidJson(response.Content))
            {
                res = JsonConvert.DeserializeObject<EWayBillResponse>(response.Content);
            }
            // Success needs status 1 and non-empty data; a null res falls to ShowNicErrorIfAny,
            // which returns false for null and so shows the generic text.
            if (res != null && res.status == 1 && !string.IsNullOrEmpty(res.data))
            {
                var decryptedJson = DecryptEwbPayload(res);
                _ewbVM.Respose = decryptedJson;
                return decryptedJson;
            }
            if (!ShowNicErrorIfAny(res, "E-Way Bill details fetching failed"))
            {
                MessageBox2.GetService().ShowN("E-Way Bill details fetching failed");
            }
            return null;
        }

        /// <summary>
        /// The reason code and remark are sent unchanged inside the encrypted CANEWB payload; the
        /// method returns true only on status 1.
        /// </summary>
        public static async Task<bool> CancelEWayBill(string ewbNo, int cancelRsnCode, string cancelRmrk)
        {
            if (!EwbAuthTimeRemaining)
            {
                MessageBox2.GetService().ShowN("EWB Auth expired, requesting new!");
                await AuthenticateEWB();
                if (!EwbAuthTimeRemaining)
                {
                    return false;
                }
            }

            var dataJson = JsonConvert.SerializeObject(new CancelEWayBillRequest() { ewbNo = ewbNo, cancelRsnCode = cancelRsnCode, cancelRmrk = cancelRmrk }, ZendeRixHelper.JsonSettings);
            var dataBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(dataJson));
            var encryptedPayload = JsonConvert.SerializeObject(new EWayBillApiRequest()
            {
                action = "CANEWB",
                data = GSTINHelper.EncryptBySymmetricKey(dataBase64, Convert.ToBase64String(_ewbSekDecrypted))
            });

            var response = await EWBReqDirect(api: EwbCancelEndpoint, method: Method.Post, headers: GetEwbHeaders(), bodyString: encryptedPayload);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                MessageBox2.GetService().ShowE("Failed to cancel E-Way Bill");
                return false;
            }
            EWayBillResponse res = null;
            if (ZendeRixHelper.IsValidJson(response.Content))
            {
                res = JsonConvert.DeserializeObject<EWayBillResponse>(response.Content);
            }
            // Status is checked before errorDetails here, so a status 1 reply counts as success
            // whatever details it carries.
            if (res != null && res.status == 1)
            {
                MessageBox2.GetService().ShowS("E-Way Bill cancelled successfully");
                return true;
            }
            if (res?.errorDetails != null && res.errorDetails.Count > 0)
            {
                GSTINeInvoiceHelper.OpenErrorWindow(res);
            }
            else if (!ShowNicErrorIfAny(res, "E-Way Bill cancellation failed"))
            {
                MessageBox2.GetService().ShowN("E-Way Bill cancellation failed");
            }
            return false;
        }

        /// <summary>
        /// The caller's UpdateVehicleRequest is serialized as-is into the encrypted VEHEWB payload;
        /// returns true only on status 1.
        /// </summary>
        public static async Task<bool> UpdateVehicleNo(UpdateVehicleRequest updateReq)
        {
            if (!EwbAuthTimeRemaining)
            {
                MessageBox2.GetService().ShowN("EWB Auth expired, requesting new!");
                await AuthenticateEWB();
                if (!EwbAuthTimeRemaining)
                {
                    return false;
                }
            }

            var dataJson = JsonConvert.SerializeObject(updateReq, ZendeRixHelper.JsonSettings);
            var dataBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(dataJson));
            var encryptedPayload = JsonConvert.SerializeObject(new EWayBillApiRequest()
            {
                action = "VEHEWB",
                data = GSTINHelper.EncryptBySymmetricKey(dataBase64, Convert.ToBase64String(_ewbSekDecrypted))
            });

            var response = await EWBReqDirect(api: EwbUpdateVehicleEndpoint, method: Method.Post, headers: GetEwbHeaders(), bodyString: encryptedPayload);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                MessageBox2.GetService().ShowE("Failed to update vehicle number");
                return false;
            }
            EWayBillResponse res = null;
            if (ZendeRixHelper.IsValidJson(response.Content))
            {
                res = JsonConvert.DeserializeObject<EWayBillResponse>(response.Content);
            }
            if (res != null && res.status == 1)
            {
                MessageBox2.GetService().ShowS("Vehicle number updated successfully");
                return true;
            }
            if (res?.errorDetails != null && res.errorDetails.Count > 0)
            {
                GSTINeInvoiceHelper.OpenErrorWindow(res);
            }
            else if (!ShowNicErrorIfAny(res, "Vehicle number update failed"))
            {
                MessageBox2.GetService().ShowN("Vehicle number update failed");
            }
            return false;
        }

        /// <summary>
        /// Removes spaces and upper-cases, e.g. " 29abc " gives "29ABC". Empty or null input
        /// becomes the literal "URP".
        /// </summary>
        private static string NormalizeGstin(string gstin)
        {
            var value = (gstin ?? "").Replace(" ", "").ToUpper();
            return string.IsNullOrEmpty(value) ? "URP" : value;
        }

        /// <summary>
        /// Pads short codes and truncates long ones: "85" gives "0085", "123456789" gives
        /// "12345678", "8471" stays unchanged, and empty stays empty.
        /// </summary>
        private static string FormatHsn(string hsn)
        {
            var value = (hsn ?? "").Trim();
            if (value.Length == 0) return "";
            if (value.Length < 4) return value.PadLeft(4, '0');
            if (value.Length > 8) return value.Substring(0, 8);
            return value;
        }

        /// <summary>
        /// Prefers the first two digits of the location GSTIN, e.g. "29ABCDE..." gives 29.
        /// Otherwise it looks up the state name in the India list, and returns 0 when no state name
        /// is set.
        /// </summary>
        public static int ResolveLocationStateCode(LocationModel loc)
        {
            var gstin = (loc?.locationMore?.GSTIN ?? "").Replace(" ", "");
            if (gstin.Length >= 2 && int.TryParse(gstin.Substring(0, 2), out var stcdFromGstin))
            {
                return stcdFromGstin;
            }
            var stateName = loc?.locationMore?.State ?? "";
            if (string.IsNullOrEmpty(stateName))
            {
                return 0;
            }
            // Loads the default country list on demand so the lookup has data even if settings
            // were never populated.
            if (PelbevanPref._govRules.countryCode.countryList.Count == 0)
            {
                PelbevanPref._govRules.countryCode.LoadDefault();
            }
            var indiaStates = PelbevanPref._govRules.countryCode.countryList.FirstOrDefault(x => x.country.Equals("india", StringComparison.OrdinalIgnoreCase))?.list;
            var stateCode = indiaStates?.FirstOrDefault(x => x.name.Equals(stateName, StringComparison.OrdinalIgnoreCase))?.code ?? "";
            return ZendeRixHelper.ConvertToInt(stateCode);
        }

        public static async Task<EWayBillData> GenerateEWayBillForStockTransfer(StockTransferVM vm)
        {
            return await PostGenerateEwb(ConvertStockTransferToEWayBill(vm));
        }

        /// <summary>
        /// Builds an outward payload from the current user's registration to the selected location,
        /// with one item per transfer line and totals summed from them.
        /// </summary>
        public static EWayBillMain ConvertStockTransferToEWayBill(StockTransferVM vm)
        {
            var loc = vm.SelectedLocation;
            var shipment = vm.transMore.Shipmentx;
            var fromGstin = (PelbevanPref._govRules.gstinInfo.userInfo.Gstin ?? "").Replace(" ", "").ToUpper();
            var toGstin = NormalizeGstin(loc?.locationMore?.GSTIN);
            // Same GSTIN (branch transfer) = delivery challan, not tax invoice
            var sameGstin = !string.IsNullOrEmpty(fromGstin) && fromGstin.Equals(toGstin, StringComparison.OrdinalIgnoreCase);
            // An unresolved destination returns 0, which differs from any real sender code and
            // makes the transfer interstate.
            var fromStateCode = ZendeRixHelper.ConvertToInt(PelbevanPref._govRules.gstinInfo.userInfo.Stcd);
            var toStateCode = ResolveLocationStateCode(loc);
            var interstate = fromStateCode != toStateCode;
            var docNo = vm.TransferID ?? "";
            // Keeps the last 16 characters, e.g. a 20-character ID drops its first 4.
            if (docNo.Length > 16)
            {
                docNo = docNo.Substring(docNo.Length - 16, 16);
            }

            var ewb = new EWayBillMain()
            {
                supplyType = "O",
                subSupplyType = sameGstin ? "5" : "1",
                docType = sameGstin ? "CHL" : "INV",
                docNo = docNo,
                docDate = vm.TransferDate.ToString("dd/MM/yyyy"),
                fromGstin = fromGstin,
                fromTrdName = PelbevanPref._govRules.gstinInfo.userInfo.TrdNm,
                fromAddr1 = PelbevanPref._govRules.gstinInfo.userInfo.Addr1,
                fromAddr2 = PelbevanPref._govRules.gstinInfo.userInfo.Addr2,
                fromPlace = PelbevanPref._govRules.gstinInfo.userInfo.Loc,
                fromPincode = PelbevanPref._govRules.gstinInfo.userInfo.Pin,
                fromStateCode = fromStateCode,
                actFromStateCode = fromStateCode,
                toGstin = toGstin,
                toTrdName = string.IsNullOrEmpty(loc?.locationMore?.BranchName) ? loc?.Location ?? "" : loc.locationMore.BranchName,
                toAddr1 = loc?.locationMore?.Address ?? "",
                toAddr2 = "",
                toPlace = string.IsNullOrEmpty(loc?.locationMore?.State) ? loc?.Location ?? "" : loc.locationMore.State,
                toPincode = ZendeRixHelper.ConvertToInt(loc?.locationMore?.Pincode ?? ""),
                toStateCode = toStateCode,
                actToStateCode = toStateCode,
                transporterId = shipment.TransId ?? "",
                transporterName = shipment.TransName ?? "",
                transDocNo = docNo,
                transDocDate = vm.TransferDate.ToString("dd/MM/yyyy"),
                transMode = string.IsNullOrEmpty(shipment.TransMode) ? "1" : shipment.TransMode,
                transDistance = shipment.Distance.ToString(),
                vehicleNo = shipment.vehicleno ?? "",
                vehicleType = string.IsNullOrEmpty(shipment.VehType) ? "R" : shipment.VehType
            };

            double cgstTot = 0, sgstTot = 0, igstTot = 0, totalValue = 0, invoiceTotal = 0;
            foreach (var item in vm.list)
            {
                // Worked example: quantity 3 at bp 100 gives taxable 300; at rate 18, tax is 54.
                // Intrastate that splits into CGST 27 and SGST 27 at rates 9 and 9; interstate it
                // is all IGST 54 at 18.
                var taxable = Math.Round(item.quantity * item.moredetails.bp, 2);
                var rate = item.moredetails.tx;
                var taxAmt = Math.Round(taxable * rate / 100, 2);

                var cgst = interstate ? 0 : Math.Round(taxAmt / 2, 2);
                var sgst = interstate ? 0 : Math.Round(taxAmt / 2, 2);
                var igst = interstate ? taxAmt : 0;

                cgstTot += cgst;
                sgstTot += sgst;
                igstTot += igst;
                totalValue += taxable;
                // The invoice total sums each line's GTotal rather than taxable plus computed tax,
                // so it can differ from those parts.
                invoiceTotal += item.GTotal;

                ewb.ItemList.Add(new EWayBillItem()
                {
                    productName = item.itemname,
                    productDesc = item.itemname,
                    hsnCode = FormatHsn(item.SelectedItem?.NameAli),
                    quantity = item.quantity,
                    qtyUnit = item.moredetails.UoM?.UoM ?? "NOS",
                    taxableAmount = taxable,
                    cgstRate = interstate ? 0 : Math.Round(rate / 2, 2),
                    sgstRate = interstate ? 0 : Math.Round(rate / 2, 2),
                    igstRate = interstate ? rate : 0,
                    cessRate = 0,
                    cessAdvol = 0
                });
            }

            // Running totals are rounded again because summing already-rounded doubles can leave
            // tiny fractional drift.
            ewb.totalValue = Math.Round(totalValue, 2);
            ewb.cgstValue = Math.Round(cgstTot, 2);
            ewb.sgstValue = Math.Round(sgstTot, 2);
            ewb.igstValue = Math.Round(igstTot, 2);
            ewb.cessValue = 0;
            ewb.otherValue = 0;
            ewb.totInvValue = Math.Round(invoiceTotal, 2);

            return ewb;
        }

        /// <summary>
        /// The interstate split comes from the shipment's Interstate flag, not from comparing state
        /// codes as in the stock-transfer conversion.
        /// </summary>
        public static EWayBillMain ConvertPelbeVanInvoiceToEWayBill(InvoiceMainDatas invoiceDtx)
        {
            var interstate = invoiceDtx.Shipmentx.Interstate;
            var docNo = invoiceDtx.InvoiceNo ?? "";
            // Trims docNo to its last 16 characters; transDocNo below uses the full, untrimmed
            // invoice number.
            if (docNo.Length > 16)
            {
                docNo = docNo.Substring(docNo.Length - 16, 16);
            }

            var ewb = new EWayBillMain()
            {
                supplyType = invoiceDtx.BillMode == BillMode.Return ? "I" : "O",
                subSupplyType = invoiceDtx.BillMode == BillMode.Return ? "7" : "1",
                docType = invoiceDtx.BillMode == BillMode.Return ? "CHL" : "INV",
                docNo = docNo,
                docDate = invoiceDtx.invDate.ToString("dd/MM/yyyy"),
                fromGstin = (PelbevanPref._govRules.gstinInfo.userInfo.Gstin ?? "").Replace(" ", "").ToUpper(),
                fromTrdName = PelbevanPref._govRules.gstinInfo.userInfo.TrdNm,
                fromAddr1 = PelbevanPref._govRules.gstinInfo.userInfo.Addr1,
                fromAddr2 = PelbevanPref._govRules.gstinInfo.userInfo.Addr2,
                fromPlace = PelbevanPref._govRules.gstinInfo.userInfo.Loc,
                fromPincode = PelbevanPref._govRules.gstinInfo.userInfo.Pin,
                fromStateCode = ZendeRixHelper.ConvertToInt(PelbevanPref._govRules.gstinInfo.userInfo.Stcd),
                actFromStateCode = ZendeRixHelper.ConvertToInt(PelbevanPref._govRules.gstinInfo.userInfo.Stcd),
                toGstin = NormalizeGstin(invoiceDtx.Customerx.GSTIN),
                toTrdName = invoiceDtx.Customerx.cosname,
                toAddr1 = invoiceDtx.Customerx.CusAddress,
                toAddr2 = "",
                toPlace = invoiceDtx.Customerx.CusCity,
                toPincode = ZendeRixHelper.ConvertToInt(invoiceDtx.Customerx.mores.cusmores.pincode),
                toStateCode = ZendeRixHelper.ConvertToInt(invoiceDtx.Customerx.statecode),
                actToStateCode = ZendeRixHelper.ConvertToInt(invoiceDtx.Customerx.statecode),
                transporterId = invoiceDtx.Shipmentx.TransId ?? "",
                transporterName = invoiceDtx.Shipmentx.TransName ?? "",
                transDocNo = invoiceDtx.InvoiceNo,
                transDocDate = invoiceDtx.invDate.ToString("dd/MM/yyyy"),
                transMode = string.IsNullOrEmpty(invoiceDtx.Shipmentx.TransMode) ? "1" : invoiceDtx.Shipmentx.TransMode,
                transDistance = invoiceDtx.Shipmentx.Distance.ToString(),
                vehicleNo = invoiceDtx.Shipmentx.vehicleno ?? "",
                vehicleType = string.IsNullOrEmpty(invoiceDtx.Shipmentx.VehType) ? "R" : invoiceDtx.Shipmentx.VehType
                
            };

            // A sales return moves goods inward: the customer is the consignor and this business the consignee.
            if (invoiceDtx.BillMode == BillMode.Return)
            {
                (ewb.fromGstin, ewb.toGstin) = (ewb.toGstin, ewb.fromGstin);
                (ewb.fromTrdName, ewb.toTrdName) = (ewb.toTrdName, ewb.fromTrdName);
                (ewb.fromAddr1, ewb.toAddr1) = (ewb.toAddr1, ewb.fromAddr1);
                (ewb.fromAddr2, ewb.toAddr2) = (ewb.toAddr2, ewb.fromAddr2);
                (ewb.fromPlace, ewb.toPlace) = (ewb.toPlace, ewb.fromPlace);
                (ewb.fromPincode, ewb.toPincode) = (ewb.toPincode, ewb.fromPincode);
                (ewb.fromStateCode, ewb.toStateCode) = (ewb.toStateCode, ewb.fromStateCode);
                (ewb.actFromStateCode, ewb.actToStateCode) = (ewb.actToStateCode, ewb.actFromStateCode);
            }

            double cgstTot = 0, sgstTot = 0, igstTot = 0, cessTot = 0, totalValue = 0;
            foreach (var item in invoiceDtx.Data)
            {
                // Worked example: quantity 2 at price 50 with discount 10 gives taxable 90.
                var taxable = Math.Round((item.qty * item.price) - item.DiscountAmount, 2);
                var rate = item.TotalTaxPercent;

                // These are rate percentages for the line, halved for CGST and SGST, e.g. 18 gives
                // 9 and 9.
                var cgst = interstate ? 0 : Math.Round(rate / 2, 2);
                var sgst = interstate ? 0 : Math.Round(rate / 2, 2);
                var igst = interstate ? rate : 0;

                // Tax amounts come from each line's stored TaxAmt, not recomputed from taxable
                // value and rate.
                cgstTot += interstate ? 0 : Math.Round(item.TaxAmt / 2, 2);
                sgstTot += interstate ? 0 : Math.Round(item.TaxAmt / 2, 2);
                igstTot += interstate ? Math.Round(item.TaxAmt, 2) : 0;

                totalValue += taxable;

                ewb.ItemList.Add(new EWayBillItem()
                {
                    productName = item.Name,
                    productDesc = item.Name,
                    hsnCode = FormatHsn(item.alias),
                    quantity = item.qty,
                    qtyUnit = item.qtyin?.UoM ?? "NOS",
                    taxableAmount = taxable,
                    cgstRate = cgst,
                    sgstRate = sgst,
                    igstRate = igst,
                    cessRate = 0,
                    cessAdvol = 0
                });
            }

            ewb.totalValue = Math.Round(totalValue, 2);
            ewb.cgstValue = Math.Round(cgstTot, 2);
            ewb.sgstValue = Math.Round(sgstTot, 2);
            ewb.igstValue = Math.Round(igstTot, 2);
            // Cess is always sent as 0 because cessTot is never increased in the loop.
            ewb.cessValue = Math.Round(cessTot, 2);
            ewb.otherValue = 0;
            // The invoice total is taken from the invoice's own grand total rather than summed
            // from the lines.
            ewb.totInvValue = Math.Round(invoiceDtx.InvoiceTotalWithTax, 2);

            return ewb;
        }
    }
}
