/*
 * Wraps a remote HTTP API for login, database queries, JSON file storage, tutorial links,
 * notifications, invoice extraction and a crypto helper, and sends every request through one
 * lazily built, shared RestSharp client. Login posts plain credentials, decrypts the returned
 * record and stores it in the shared runtime preferences. The other calls read api_key and
 * api_secret from that stored record. Database and file calls serialize a payload, encrypt it with
 * AES-GCM under a SHA-256 hash of a fixed key, post it through PostEncryptedAsync, and decrypt the
 * reply's data field with a second key.
 */
using Newtonsoft.Json;
using RestSharp.Serializers.NewtonsoftJson;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.Helper;

public class PelbeVanWebHelper
{
    /// <summary>
    /// Blank or whitespace means BaseUrl falls back to the default constant.
    /// </summary>
    private static string _baseUrlOverride = "";

    private const string _defaultBaseUrl = "https://api.service.example:8081/v2/";
    public static string BaseUrl
    {
        get => string.IsNullOrWhiteSpace(_baseUrlOverride) ? _defaultBaseUrl : _baseUrlOverride;
        // Storing a new value also drops the cached client, so the next Client access rebuilds it
        // against the new address. Null is stored as empty, which restores the default.
        set
        {
            _baseUrlOverride = value ?? "";
            _client = null;
        }
    }
    #region Endpoints
    /// <summary>
    /// Relative paths resolved against BaseUrl. weblogin is posted as plain JSON, and the rest go
    /// through PostEncryptedAsync.
    /// </summary>
    const string _webLogin = "weblogin";
    const string _mysql_check = "mysql_check";
    const string _mysql_insert = "mysql_insert";
    const string _mysql_select = "mysql_select";
    const string _mysql_select_string = "mysql_select_string";

    const string _save_json = "save_json";
    const string _get_json = "get_json";
    const string _get_files = "get_files";
    #endregion
    /// <summary>
    /// Cached client, cleared by the BaseUrl setter and recreated on demand by Client.
    /// </summary>
    private static RestSharp.RestClient _client;
    /// <summary>
    /// Filled by a successful PelbeVanWebLogin. The mysql calls send whatever it holds as
    /// connectionString, so it is null in their payloads until login has run.
    /// </summary>
    public static PelbeVanWebLoginDbConfig WebConnectionString;
    /// <summary>
    /// Built on first access with Newtonsoft serialization, so AddJsonBody bodies follow Newtonsoft
    /// naming rather than System.Text.Json attributes.
    /// </summary>
    private static RestSharp.RestClient Client =>
        _client ??= new RestSharp.RestClient(
            new RestSharp.RestClientOptions(BaseUrl),
            null,
            s => s.UseNewtonsoftJson());




    /// <summary>
    /// Reply to weblogin. data holds the encrypted base64 record that login decrypts with the
    /// request key.
    /// </summary>
    public class PelbeVanWebLoginResponse
    {
        public bool success { get; set; } = false;
        public string message { get; set; } = "";
        public string data { get; set; } = "";
        public string error { get; set; } = "";
    }
    /// <summary>
    /// Common reply of the encrypted endpoints. data is encrypted base64 for mysql_select,
    /// get_json, get_files and local_crypto, but mysql_select_string reads it as plain text.
    /// </summary>
    public class PelbeVanWebResponse
    {
        public bool success { get; set; }
        public string data { get; set; }
        public string message { get; set; } = "";
        public string error { get; set; } = "";
    }
    public class PelbeVanWebLoginDbConfig
    {
        public string host { get; set; } = "";
        public string username { get; set; } = "";
        public string password { get; set; } = "";
        public string database { get; set; } = "";
        public string port { get; set; } = "";
    }
    /// <summary>
    /// Serialized by JsonConvert in EncryptWebPayloadAsync, so the JSON names come from the
    /// property names, which already match the attribute values. Unset properties are written as
    /// null.
    /// </summary>
    public class PelbeVanWebPayload
    {

        [System.Text.Json.Serialization.JsonPropertyName("query")]
        public string query { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("data")]
        public string data { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("filename")]
        public string filename { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("folder")]
        public string folder { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("connectionString")]
        public PelbeVanWebLoginDbConfig connectionString { get; set; }
    }

    /// <summary>
    /// Posts unencrypted credentials, then accepts the login only if the HTTP call succeeds, the
    /// reply parses with success true, and the decrypted record has a nonzero id. It also rejects
    /// the login when the record has a past exp_date, a blank db_name, or an unparseable dbconfig.
    /// Any failed step returns false. A record stored before a later check fails stays in the
    /// runtime preferences.
    /// </summary>
    public static async Task<bool> PelbeVanWebLogin(string userName, string password)
    {
        var req = new RestSharp.RestRequest(_webLogin, RestSharp.Method.Post);
        req.AddHeader("Content-Type", "application/json");
        req.AddJsonBody(new { username = userName, password = password });
        var res = await Client.ExecuteAsync(req);
        if (!res.IsSuccessful)
            return false;
        var login = ZendeRixHelper.TryDeserialize<PelbeVanWebLoginResponse>(res.Content ?? "");
        if (login == null || !login.success)
            return false;
        // The login record is decrypted with the request key, not the response key used by the
        // other replies.
        var decrypted = await DecryptWebPayloadAsync(login.data, "REQUEST_PAYLOAD_KEY_PLACEHOLDER");
        if (string.IsNullOrWhiteSpace(decrypted))
            return false;
        // Stored globally before validation. An unparseable record becomes a default object, whose
        // id of zero fails the next check.
        Models.PelbevanPref._runtime._pelbevanVersionFileData = ZendeRixHelper.TryDeserialize<Models.PelbeVanVersionFileData>(decrypted) ?? new PelbeVanVersionFileData();
        if (Models.PelbevanPref._runtime._pelbevanVersionFileData == null || Models.PelbevanPref._runtime._pelbevanVersionFileData.id == 0)
            return false;
        // A blank exp_date means no expiry. Otherwise the date must not lie before the current
        // local time.
        if (!string.IsNullOrWhiteSpace(Models.PelbevanPref._runtime._pelbevanVersionFileData.exp_date)
            && PelbeVanHelper1.StringToDate(Models.PelbevanPref._runtime._pelbevanVersionFileData.exp_date, false) < DateTime.Now)
            return false;
        if (string.IsNullOrWhiteSpace(Models.PelbevanPref._runtime._pelbevanVersionFileData.db_name))
            return false;
        // dbconfig is itself a JSON string inside the decrypted record, so it is parsed a second
        // time here.
        var webCfg = ZendeRixHelper.TryDeserialize<PelbeVanWebLoginDbConfig>(Models.PelbevanPref._runtime._pelbevanVersionFileData.dbconfig);
        if (webCfg == null)
            return false;

        // Host, port and credentials come from dbconfig, but the database name always comes from
        // db_name, which overrides any database set in dbconfig.
        WebConnectionString = new PelbeVanWebLoginDbConfig
        {
            host = webCfg.host,
            port = webCfg.port,
            username = webCfg.username,
            password = webCfg.password,
            database = Models.PelbevanPref._runtime._pelbevanVersionFileData.db_name
        };
        return true;
    }
    public static async Task<bool> MysqlCheckAsync(string connString)
    {
        // Outside the browser this returns false without any request.
        if (!OperatingSystem.IsBrowser())
            return false;

        var param = new PelbeVanWebPayload
        {
            connectionString = WebConnectionString
        };

        var result = await PostEncryptedAsync(_mysql_check, param);
        // null from PostEncryptedAsync, meaning missing credentials or a failed encryption, counts
        // as false.
        return result?.success == true;
    }

    public static async Task<bool> MysqlInsertAsync(string query, object connectionString, string msg = "")
    {
        var param = new PelbeVanWebPayload
        {
            query = query,
            connectionString = WebConnectionString
        };

        var result = await PostEncryptedAsync(_mysql_insert, param);
        // The caller's message is shown only on success. Every failure, including a null result,
        // is sent to the debug output with the serialized reply.
        if (!string.IsNullOrWhiteSpace(msg) && result?.success == true)
            MessageBox2.GetService().Show(msg, "");
        if (result == null || !(result?.success == true))
        {
            var m = MessageBox2.GetService();
            m.Debug($"Res: {JsonConvert.SerializeObject(result)}\nError: {result?.error}\nMessage:{result?.message}", "PelbeVan Web MySQL Insert");
        }
        return result?.success == true;
    }

    public static async Task<List<T>> MysqlSelectAsync<T>(string query, object connectionString)
    {
        var param = new PelbeVanWebPayload
        {
            query = query,
            connectionString = WebConnectionString
        };

        var result = await PostEncryptedAsync(_mysql_select, param);
        // Returns null on a failed call or when data is missing. A successful reply whose
        // decrypted text does not parse as a list still yields whatever TryDeserialize returns for
        // it.
        if (result == null || result?.success == false || result?.data == null)
            return null;

        var data = await DecryptWebPayloadAsync(result?.data ?? "", "RESPONSE_PAYLOAD_KEY_PLACEHOLDER");
        return ZendeRixHelper.TryDeserialize<List<T>>(data);
    }

    public static async Task<string> MysqlSelectStringAsync(string query, object connectionString)
    {
        // Outside the browser this returns an empty string without any request.
        if (!OperatingSystem.IsBrowser())
            return string.Empty;
        var param = new PelbeVanWebPayload
        {
            query = query,
            connectionString = WebConnectionString
        };

        var result = await PostEncryptedAsync(_mysql_select_string, param);
        if (result == null)
            return string.Empty;

        // A server-side failure is logged with the query and the raw reply, then treated as no
        // value.
        if (result?.success != true)
        {
            var mb = MessageBox2.GetService();
            mb.Debug($"MysqlSelectStringAsync " +
                $"\nRes: {JsonConvert.SerializeObject(result)}\nError: {result.error}\nMessage:{result.message}\nQuery:{query}\nData:{result.data}"
                , "PelbeVan Web MySQL Select String");
            return string.Empty;
        }

        // The server sends a JSON null as the literal text null, which maps to empty.
        if (result?.data == "null")
            return string.Empty;

        var dataString = result?.data ?? string.Empty;
        // Strips one pair of surrounding quotes from a JSON string value, so the text "abc" in
        // quotes becomes abc. A lone quote character, length 1, is left unchanged.
        if(dataString.Length >= 2 && dataString.StartsWith('"') && dataString.EndsWith('"'))
            dataString = dataString[1..^1];

        return dataString;
    }
    /// <summary>
    /// Not a true stream: the whole result list is fetched first, then handed out one item at a
    /// time. Task.Yield after each item gives other work on the single browser thread a turn.
    /// </summary>
    public static async IAsyncEnumerable<T> MysqlStreamAsync<T>(string query, object connectionString = null)
    {
        if (!OperatingSystem.IsBrowser())
            yield break;

        // Any null argument is replaced before the select call, so MysqlSelectAsync never receives
        // null here.
        var data = await MysqlSelectAsync<T>(query, connectionString ?? WebConnectionString ?? new PelbeVanWebLoginDbConfig());
        if (data == null)
            yield break;

        foreach (var item in data)
        {
            yield return item;
            await Task.Yield();
        }
    }

    /// <summary>
    /// Sends no connection settings. The JSON text travels as the data field inside the encrypted
    /// payload, and a null folder is sent as null.
    /// </summary>
    public static async Task<bool> SaveJson(string json, string _filename, string _folder = null)
    {
        var param = new PelbeVanWebPayload
        {
            data = json,
            filename = _filename,
            folder = _folder,
        };

        var result = await PostEncryptedAsync(_save_json, param);
        return result?.success == true;
    }

    public static async Task<string> GetJson(string filename, string _folder = null)
    {
        var param = new PelbeVanWebPayload
        {
            filename = filename,
            folder = _folder
        };

        var result = await PostEncryptedAsync(_get_json, param);
        // Only a missing or blank data field counts as failure here; the success flag itself is
        // not checked before decrypting.
        if (result == null || string.IsNullOrWhiteSpace(result.data))
            return string.Empty;

        return await DecryptWebPayloadAsync(result.data ?? "", "RESPONSE_PAYLOAD_KEY_PLACEHOLDER");
    }

    /// <summary>
    /// The decrypted data is expected to be a JSON array of strings. A failed call or a JSON null
    /// yields an empty array rather than null.
    /// </summary>
    public static async Task<string[]> GetAvailableFiles(string _folder)
    {
        var param = new PelbeVanWebPayload
        {
            folder = _folder
        };

        var result = await PostEncryptedAsync(_get_files, param);
        if (result == null || !result.success || result.data == null)
            return Array.Empty<string>();

        return JsonConvert.DeserializeObject<string[]>(await DecryptWebPayloadAsync(result?.data ?? "", "RESPONSE_PAYLOAD_KEY_PLACEHOLDER")) ?? Array.Empty<string>();
    }

    /// <summary>
    /// Plain JSON request with credential headers and no payload encryption. A null menuId is sent
    /// as 0 and a null pageName as empty. Every failure, including a missing data object, ends as
    /// an empty string.
    /// </summary>
    public static async Task<string> GetTutorialLinkAsync(int? menuId = null, string pageName = null)
    {
        if (!TryGetApiCredentials(out var apiKey, out var apiSecret))
            return string.Empty;

        var req = new RestSharp.RestRequest("tutorial/link", RestSharp.Method.Post);
        req.AddHeader("Content-Type", "application/json");
        req.AddHeader("api_key", apiKey);
        req.AddHeader("api_secret", apiSecret);
        req.AddJsonBody(new { menuId = menuId ?? 0, pageName = pageName ?? string.Empty });

        var res = await Client.ExecuteAsync(req);
        if (res == null || !res.IsSuccessful)
            return string.Empty;

        var response = ZendeRixHelper.TryDeserialize<TutorialLinkResponse>(res.Content ?? "");
        if (response?.success != true)
            return string.Empty;

        return response.data?.url ?? string.Empty;
    }

    public class TutorialLinkResponse
    {
        public bool success { get; set; }
        public string message { get; set; } = "";
        public string error { get; set; } = "";
        public TutorialLinkData data { get; set; }
    }

    public class TutorialLinkData
    {
        public int? menuId { get; set; }
        public string url { get; set; } = "";
        public string pageName { get; set; } = "";
    }
    /// <summary>
    /// Plain GET with credential headers. Returns null when credentials are missing, the call
    /// fails, or the reply reports no success. A successful reply without data also gives null.
    /// </summary>
    public static async Task<SystemNotificationData> GetActiveNotificationAsync()
    {
        if (!TryGetApiCredentials(out var apiKey, out var apiSecret))
            return null;

        var req = new RestSharp.RestRequest("notifications/active", RestSharp.Method.Get);
        req.AddHeader("api_key", apiKey);
        req.AddHeader("api_secret", apiSecret);

        var res = await Client.ExecuteAsync(req);
        if (res == null || !res.IsSuccessful)
            return null;

        var response = ZendeRixHelper.TryDeserialize<SystemNotificationResponse>(res.Content ?? "");
        if (response?.success != true)
            return null;

        return response.data;
    }

    public class SystemNotificationResponse
    {
        public bool success { get; set; }
        public string message { get; set; } = "";
        public string error { get; set; } = "";
        public SystemNotificationData data { get; set; }
    }

    public class SystemNotificationData
    {
        public int id { get; set; }
        public string title { get; set; } = "";
        public string message { get; set; } = "";
        public string imageUrl { get; set; } = "";
        public string targetType { get; set; } = "";
        /// <summary>
        /// Kept as the raw string from the server and not parsed into a date.
        /// </summary>
        public string createdAt { get; set; }
    }
    // C# calls the remote API
    public static async Task<string> LocalCryptoAsync(string action, string value, string key)
    {
        // Outside the browser this returns null without any request.
        if (!OperatingSystem.IsBrowser()) return null;

        var param = new { action, value, key };
        var result = await PostEncryptedAsync("local_crypto", param);
        if (result == null || !result.success || string.IsNullOrWhiteSpace(result.data))
            return null;
        // The reply is decrypted with the response key, then one pair of surrounding quotes is
        // removed, as in MysqlSelectStringAsync.
        var dataString = await DecryptWebPayloadAsync(result.data, "RESPONSE_PAYLOAD_KEY_PLACEHOLDER");
        if (dataString.Length >= 2 && dataString.StartsWith('"') && dataString.EndsWith('"'))
            dataString = dataString[1..^1];
        return dataString;
    }
    /// <summary>
    /// Reverses EncryptWebPayload. The base64 blob is laid out as a 12-byte nonce, a 16-byte tag
    /// and the ciphertext. A 40-byte blob yields 12 ciphertext bytes. Blobs of 28 bytes or fewer,
    /// including those with no ciphertext, bad base64 or blank input, return an empty string, as
    /// does any authentication failure.
    /// </summary>
    public static string DecryptWebPayload(string payloadBase64, string key)
    {
        if (string.IsNullOrWhiteSpace(payloadBase64))
            return string.Empty;

        byte[] blob;
        try
        {
            blob = Convert.FromBase64String(payloadBase64);
        }
        catch
        {
            return string.Empty;
        }

        if (blob.Length <= 28)
            return string.Empty;

        var nonce = blob.Take(12).ToArray();
        var tag = blob.Skip(12).Take(16).ToArray();
        var ciphertext = blob.Skip(28).ToArray();

        using var sha = System.Security.Cryptography.SHA256.Create();
        // The key text is hashed with SHA-256 into 32 bytes, which selects AES-256. Both
        // directions must derive the key the same way.
        var keyBytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));

        try
        {
            var plainBytes = new byte[ciphertext.Length];
            // The tag size is fixed at 16 bytes to match the blob layout. A wrong key or altered
            // data throws here and lands in the general catch.
            using var aes = new System.Security.Cryptography.AesGcm(keyBytes, 16);
            aes.Decrypt(nonce, ciphertext, tag, plainBytes);
            return System.Text.Encoding.UTF8.GetString(plainBytes);
        }
        catch (PlatformNotSupportedException)
        {
            try
            {
                var cipher = new Org.BouncyCastle.Crypto.Modes.GcmBlockCipher(new Org.BouncyCastle.Crypto.Engines.AesEngine());
                var parameters = new Org.BouncyCastle.Crypto.Parameters.AeadParameters(
                    new Org.BouncyCastle.Crypto.Parameters.KeyParameter(keyBytes),
                    128,
                    nonce,
                    null);

                cipher.Init(false, parameters);

                // BouncyCastle expects the tag appended after the ciphertext, so the two parts are
                // joined in that order before decryption.
                var combined = new byte[ciphertext.Length + tag.Length];
                Buffer.BlockCopy(ciphertext, 0, combined, 0, ciphertext.Length);
                Buffer.BlockCopy(tag, 0, combined, ciphertext.Length, tag.Length);

                var output = new byte[cipher.GetOutputSize(combined.Length)];
                var length = cipher.ProcessBytes(combined, 0, combined.Length, output, 0);
                // DoFinal checks the tag and throws on a mismatch, which the inner catch turns
                // into an empty string.
                length += cipher.DoFinal(output, length);

                return System.Text.Encoding.UTF8.GetString(output, 0, length);
            }
            catch(Exception e)
            {
                ZendeRix.cs.MessageBox2.GetService().Debug(e.Message, "PelbeVan Web Logi 2");
                return string.Empty;
            }
        }
        catch (Exception e)
        {
            ZendeRix.cs.MessageBox2.GetService().Debug(e.Message, "PelbeVan Web Logi 2");
            return string.Empty;
        }
    }




    /// <summary>
    /// Produces the base64 blob that DecryptWebPayload reads, as nonce, tag, then ciphertext. A
    /// fresh random 12-byte nonce is drawn on each call, so encrypting the same text twice gives
    /// different output.
    /// </summary>
    public static string EncryptWebPayload(string plaintext, string key)
    {
        var plainBytes = System.Text.Encoding.UTF8.GetBytes(plaintext);

        using var sha = System.Security.Cryptography.SHA256.Create();
        var keyBytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));

        var nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];

        byte[] cipherBytes;

        try
        {
            // GCM adds no padding, so the ciphertext is exactly as long as the plaintext.
            cipherBytes = new byte[plainBytes.Length];

            using var aes = new System.Security.Cryptography.AesGcm(keyBytes, 16);
            aes.Encrypt(nonce, plainBytes, cipherBytes, tag);
        }
        catch (PlatformNotSupportedException)
        {
            var cipher = new Org.BouncyCastle.Crypto.Modes.GcmBlockCipher(
                new Org.BouncyCastle.Crypto.Engines.AesEngine());

            var parameters = new Org.BouncyCastle.Crypto.Parameters.AeadParameters(
                new Org.BouncyCastle.Crypto.Parameters.KeyParameter(keyBytes),
                128,
                nonce,
                null);

            cipher.Init(true, parameters);

            // BouncyCastle returns the ciphertext followed by the 16-byte tag. A 10-byte plaintext
            // gives len 26, split into 10 ciphertext bytes and a 16-byte tag.
            var output = new byte[cipher.GetOutputSize(plainBytes.Length)];
            var len = cipher.ProcessBytes(plainBytes, 0, plainBytes.Length, output, 0);
            len += cipher.DoFinal(output, len);

            // Keep it simple: use fixed 16-byte tag.
            if (len < tag.Length)
                return string.Empty;

            cipherBytes = output.Take(len - tag.Length).ToArray();
            Array.Copy(output, len - tag.Length, tag, 0, tag.Length);
        }

        // Both branches have filled cipherBytes and tag by this point, so the layout is the same
        // whichever engine ran.
        var blob = new byte[nonce.Length + tag.Length + cipherBytes.Length];
        Buffer.BlockCopy(nonce, 0, blob, 0, nonce.Length);
        Buffer.BlockCopy(tag, 0, blob, nonce.Length, tag.Length);
        Buffer.BlockCopy(cipherBytes, 0, blob, nonce.Length + tag.Length, cipherBytes.Length);

        return Convert.ToBase64String(blob);
    }
    /// <summary>
    /// Prefers the injected AesGcmCrypto service when one is registered and otherwise encrypts in
    /// process. Await Task.CompletedTask only keeps the fallback path inside the async method.
    /// </summary>
    private static async Task<string> EncryptWebPayloadAsync(object payload, string key)
    {
        var plaintext = JsonConvert.SerializeObject(payload);
        var crypto  = AesGcmCrypto.GetService();
        if (crypto != null)
            return await crypto.EncryptAsync(plaintext, key);
        await Task.CompletedTask;
        return EncryptWebPayload(plaintext, key);
    }
    /// <summary>
    /// Same service-first choice for decryption. Whatever the service returns is passed through
    /// unchanged.
    /// </summary>
    private static async Task<string> DecryptWebPayloadAsync(string payloadBase64, string key)
    {
        var crypto = AesGcmCrypto.GetService();
        if (crypto != null)
            return await crypto.DecryptAsync(payloadBase64, key);
        await Task.CompletedTask;
        return DecryptWebPayload(payloadBase64, key);
    }
    /// <summary>
    /// Overload for objects. A string argument still binds to the public string overload, so text
    /// is never serialized twice.
    /// </summary>
    private static string EncryptWebPayload(object payload, string key)
    {
        var plaintext = JsonConvert.SerializeObject(payload);
        return EncryptWebPayload(plaintext, key);
    }

    /// <summary>
    /// Returns null only when credentials are missing or encryption produced nothing. Otherwise it
    /// always returns a response: transport failures, non-success status codes and unparseable
    /// bodies become success false with an error text. The encrypted payload is sent as the data
    /// field of a small JSON object.
    /// </summary>
    private static async Task<PelbeVanWebResponse?> PostEncryptedAsync(string endpoint, object payload)
    {
        if (!TryGetApiCredentials(out var apiKey, out var apiSecret))
            return null;

        var encryptedPayload = await EncryptWebPayloadAsync(payload, "REQUEST_PAYLOAD_KEY_PLACEHOLDER");
        if (string.IsNullOrWhiteSpace(encryptedPayload))
            return null;

        var req = new RestSharp.RestRequest(endpoint, RestSharp.Method.Post);
        req.AddHeader("Content-Type", "application/json");
        req.AddHeader("api_key", apiKey);
        req.AddHeader("api_secret", apiSecret);
        req.AddJsonBody(new { data = encryptedPayload });

        var res = await Client.ExecuteAsync(req);
        if (res == null)
            return new PelbeVanWebResponse
            {
                success = false,
                message = "No response received",
                error = "No response received"
            };

        // The transport error text is preferred over the HTTP status description.
        if (!res.IsSuccessful)
            return new PelbeVanWebResponse
            {
                success = false,
                message = "Request failed",
                error = res.ErrorMessage ?? res.StatusDescription ?? "Request failed"
            };

        var response = ZendeRixHelper.TryDeserialize<PelbeVanWebResponse>(res.Content ?? "");
        return response == null ? new PelbeVanWebResponse
        {
            success = false,
            message = "Invalid response",
            error = "Response was not valid JSON"
        } : response;
    }

    /// <summary>
    /// Both values come from the record stored at login and must be non-blank for this to return
    /// true. Null values are read as empty.
    /// </summary>
    private static bool TryGetApiCredentials(out string apiKey, out string apiSecret)
    {
        apiKey = Models.PelbevanPref._runtime._pelbevanVersionFileData.api_key ?? "";
        apiSecret = Models.PelbevanPref._runtime._pelbevanVersionFileData.api_secret ?? "";
        return !string.IsNullOrWhiteSpace(apiKey) && !string.IsNullOrWhiteSpace(apiSecret);
    }

    /// <summary>
    /// AI Invoice Extraction: upload invoice file (base64 + mimetype); API returns structured JSON.
    /// Uses same plain JSON body as weblogin (no encryption).
    /// </summary>
    public static async Task<AiInvoiceExtractResponse> InvoiceExtractAsync(byte[] fileBytes, string mimetype = "application/pdf")
    {
        if (fileBytes == null || fileBytes.Length == 0)
            return new AiInvoiceExtractResponse { success = false, message = "No file data." };

        if (!TryGetApiCredentials(out var apiKey, out var apiSecret))
            return new AiInvoiceExtractResponse { success = false, message = "API credentials not configured (api_key/api_secret)." };

        // The file goes inline as base64. A null mimetype falls back to PDF, and other values are
        // trimmed.
        var body = new { file = Convert.ToBase64String(fileBytes), mimetype = mimetype?.Trim() ?? "application/pdf" };

        var req = new RestSharp.RestRequest("invoice/extract", RestSharp.Method.Post);
        req.AddHeader("Content-Type", "application/json");
        req.AddHeader("api_key", apiKey);
        req.AddHeader("api_secret", apiSecret);
        req.AddJsonBody(body);

        var res = await Client.ExecuteAsync(req);
        // Any body that parses is returned as-is, even when the HTTP status shows failure. Only an
        // unparseable or missing body leads to the fallback, which carries the raw content in
        // details.
        var response = ZendeRixHelper.TryDeserialize<AiInvoiceExtractResponse>(res?.Content ?? "");
        if (response != null)
            return response;

        return new AiInvoiceExtractResponse
        {
            success = false,
            message = res?.ErrorMessage ?? res?.StatusDescription ?? "Invalid response",
            details = res?.Content
        };
    }


}
