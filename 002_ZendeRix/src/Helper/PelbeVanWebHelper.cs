/*
 * Wraps a REST web service for the app. Login posts the user's credentials, decrypts the returned
 * record into PelbevanPref._runtime._pelbevanVersionFileData, and builds WebConnectionString from
 * it. Most other calls read api_key and api_secret from that same runtime record, so they do
 * nothing useful until a login has stored it. The MySQL, JSON-file and local_crypto calls go
 * through PostEncryptedAsync, which serializes the payload, AES-GCM encrypts it and posts it as
 * {data}; their encrypted replies are opened by DecryptWebPayloadAsync. The tutorial,
 * notification, invoice and GSTIN calls send plain JSON with the credential headers instead. All
 * of these share one lazily built static RestClient.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RestSharp;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using RestRequest = RestSharp.RestRequest;

namespace ZendeRix.Helper;

public class PelbeVanWebHelper
{
    /// <summary>
    /// A blank or whitespace override means the BaseUrl getter falls back to the default address.
    /// </summary>
    private static string _baseUrlOverride = "";
    private const string _defaultBaseUrl = "https://service.example:8081/v2/";
    public static string BaseUrl
    {
        get => string.IsNullOrWhiteSpace(_baseUrlOverride) ? _defaultBaseUrl : _baseUrlOverride;
        // Clearing _client makes the next Client access build a new RestClient against the new
        // address; a null value is stored as "" and so restores the default.
        set { _baseUrlOverride = value ?? ""; _client = null; }
    }

    private static RestClient? _client;
    /// <summary>
    /// Built on first use, and again after every BaseUrl change, with Newtonsoft.Json as the body
    /// serializer for every request in this class.
    /// </summary>
    private static RestClient Client => _client ??= new RestClient(new RestClientOptions(BaseUrl), configureSerialization: s => s.UseNewtonsoftJson());
    /// <summary>
    /// Set only when PelbeVanWebLogin succeeds. Every database payload carries this value as its
    /// connectionString.
    /// </summary>
    public static PelbeVanWebLoginDbConfig? WebConnectionString;

    /// <summary>
    /// Reply from the weblogin endpoint; data carries the encrypted base64 record that
    /// PelbeVanWebLogin decrypts.
    /// </summary>
    public class PelbeVanWebLoginResponse
    {
        public bool success { get; set; } = default!;
        public string message { get; set; } = "";
        public string data { get; set; } = "";
        public string error { get; set; } = "";
    }

    const string
        _webLogin = "weblogin",
        _mysql_check = "mysql_check",
        _mysql_insert = "mysql_insert",
        _mysql_select = "mysql_select",
        _mysql_select_string = "mysql_select_string";

    /// <summary>
    /// Returns true only when every step passes: HTTP success, success flag, decryption, a record
    /// with a non-zero id, an expiry date that is blank or not yet past, a non-blank db_name and a
    /// dbconfig that parses. The runtime record is replaced before the id, expiry and db checks, so
    /// a rejected login can still leave new data (and API credentials) in PelbevanPref.
    /// </summary>
    public static async Task<bool> PelbeVanWebLogin(string userName, string password)
    {
        var request = new RestRequest(_webLogin, Method.Post);
        request.AddHeader("Content-Type", "application/json");
        request.AddJsonBody(new { userName, password });

        var response = await Client.ExecuteAsync(request);

        if (!response.IsSuccessful)
            return false;

        var data = ZendeRixHelper.TryDeserialize<PelbeVanWebLoginResponse>(response.Content ?? "");
        if (data == null || !data.success)
            return false;

        // The login reply is opened with the request-side key name, while the other replies in
        // this class use the response-side key.
        var decryptedText = await DecryptWebPayloadAsync(data.data, "REQUEST_PAYLOAD_KEY");
        if (string.IsNullOrWhiteSpace(decryptedText))
            return false;

        // A failed parse is replaced by a fresh instance, so later readers of the runtime record,
        // such as TryGetApiCredentials, do not meet a null.
        PelbevanPref._runtime._pelbevanVersionFileData = ZendeRixHelper.TryDeserialize<PelbeVanVersionFileData>(decryptedText) ?? new PelbeVanVersionFileData();
        if (PelbevanPref._runtime._pelbevanVersionFileData is null || PelbevanPref._runtime._pelbevanVersionFileData.id == 0)
            return false;

        // StringToDate is called with false as its second argument; a date earlier than now
        // rejects the login, and a blank exp_date skips this check.
        if (!string.IsNullOrWhiteSpace(PelbevanPref._runtime._pelbevanVersionFileData.exp_date) && PelbeVanHelper1.StringToDate(PelbevanPref._runtime._pelbevanVersionFileData.exp_date, false) < DateTime.Now)
            return false;

        if (string.IsNullOrWhiteSpace(PelbevanPref._runtime._pelbevanVersionFileData.db_name))
            return false;
        // dbconfig holds JSON text describing host, port, username and password.
        var connectionData = ZendeRixHelper.TryDeserialize<PelbeVanWebLoginDbConfig>(PelbevanPref._runtime._pelbevanVersionFileData.dbconfig);
        if (connectionData is null)
            return false;
        // The database name comes from db_name, not from the parsed dbconfig, so any database
        // value inside dbconfig is replaced.
        WebConnectionString = new PelbeVanWebLoginDbConfig
        {
            host = connectionData.host,
            port = connectionData.port,
            username = connectionData.username,
            password = connectionData.password,
            database = PelbevanPref._runtime._pelbevanVersionFileData.db_name
        };

        return true;
    }
    /// <summary>
    /// Common reply for the encrypted endpoints; depending on the endpoint, data is either an
    /// encrypted base64 string or plain text.
    /// </summary>
    public class PelbeVanWebResponse
    {
        public bool success { get; set; } = default!;
        public string? data { get; set; }
        public string message { get; set; } = "";
        public string error { get; set; } = "";
    }

    /// <summary>
    /// Reply for tutorial/link; only data.url is read by the callers.
    /// </summary>
    public class TutorialLinkResponse
    {
        public bool success { get; set; } = default!;
        public TutorialLinkData? data { get; set; }
        public string message { get; set; } = "";
        public string error { get; set; } = "";
    }

    public class TutorialLinkData
    {
        public int? menuId { get; set; }
        public string url { get; set; } = "";
        public string pageName { get; set; } = "";
    }

    /// <summary>
    /// Reply for notifications/active; GetActiveNotificationAsync hands data back as it is.
    /// </summary>
    public class SystemNotificationResponse
    {
        public bool success { get; set; } = default!;
        public SystemNotificationData? data { get; set; }
        public string message { get; set; } = "";
        public string error { get; set; } = "";
    }

    public class SystemNotificationData
    {
        public int id { get; set; }
        public string title { get; set; } = "";
        public string message { get; set; } = "";
        public string imageUrl { get; set; } = "";
        public string targetType { get; set; } = "";
        public string? createdAt { get; set; }
    }

    /// <summary>
    /// Serves both as the parsed dbconfig and as the connectionString sent with each MySQL payload.
    /// </summary>
    public class PelbeVanWebLoginDbConfig
    {
        public string host { get; set; } = "";
        public string username { get; set; } = "";
        public string password { get; set; } = "";
        public string database { get; set; } = "";
        public string port { get; set; } = "";
    }

    /// <summary>
    /// Serialized by Newtonsoft in EncryptWebPayloadAsync, which does not read the System.Text.Json
    /// attributes; the property names already match them, so the JSON keys come out the same. Unset
    /// fields are serialized as null.
    /// </summary>
    public class PelbeVanWebPayload
    {
        [JsonPropertyName("query")]
        public string? query { get; set; }
        [JsonPropertyName("data")]
        public string? data { get; set; }
        [JsonPropertyName("filename")]
        public string? filename { get; set; }
        [JsonPropertyName("folder")]
        public string? folder { get; set; }
        [JsonPropertyName("connectionString")]
        public PelbeVanWebLoginDbConfig? connectionString { get; set; }
    }

    /// <summary>
    /// Returns false outside the browser without calling the server; the request carries only the
    /// WebConnectionString stored at login, which is null if no login has succeeded.
    /// </summary>
    public static async Task<bool> MysqlCheckAsync(string connString)
    {
        if (!OperatingSystem.IsBrowser())
            return false;

        var request = new PelbeVanWebPayload
        {
            connectionString = WebConnectionString,
        };
        var response = await PostEncryptedAsync(_mysql_check, request);
        return response?.success ?? false;
    }
    /// <summary>
    /// The payload carries the query and WebConnectionString; the reply's data is not read, only
    /// its success flag.
    /// </summary>
    public static async Task<bool> MysqlInsertAsync(string query, object connectionString, string msg = "")
    {
        var request = new PelbeVanWebPayload
        {
            query = query,
            connectionString = WebConnectionString
        };
        var response = await PostEncryptedAsync(_mysql_insert, request);

        // The message box appears only when a non-blank msg was passed and the server reports
        // success.
        if (!string.IsNullOrWhiteSpace(msg) && response?.success == true)
        {
            MessageBox2.GetService().Show(msg);
        }

        // Every failure, including a null reply from missing credentials, is written to the debug
        // output with the serialized reply, its error and its message.
        if (response == null || response?.success != true)
        {
            MessageBox2.GetService().Debug($"Res: {Newtonsoft.Json.JsonConvert.SerializeObject(response)}\nError: {response?.error}\nMessage:{response?.message}", "PelbeVan Web MySQL Insert");
        }
        return response?.success ?? false;
    }
    /// <summary>
    /// Returns null on any failure. On success, data is decrypted with the response key and the
    /// resulting JSON is deserialized into a list of T.
    /// </summary>
    public static async Task<List<T>?> MysqlSelectAsync<T>(string query, object connectionString)
    {
        var request = new PelbeVanWebPayload
        {
            query = query,
            connectionString = WebConnectionString
        };
        var response = await PostEncryptedAsync(_mysql_select, request);

        if (response == null || response?.success == false || response?.data == null)
            return default;
        return ZendeRixHelper.TryDeserialize<List<T>>(await DecryptWebPayloadAsync(response?.data ?? "", "RESPONSE_PAYLOAD_KEY"));
    }
    /// <summary>
    /// Browser-only; unlike MysqlSelectAsync, data is used as plain text here and is not decrypted.
    /// </summary>
    public static async Task<string> MysqlSelectStringAsync(string query, object connectionString)
    {
        if (!OperatingSystem.IsBrowser())
            return string.Empty;

        var request = new PelbeVanWebPayload
        {
            query = query,
            connectionString = WebConnectionString
        };
        var response = await PostEncryptedAsync(_mysql_select_string, request);

        if (response == null)
            return string.Empty;

        if (response?.success != true)
        {
            // The debug text includes the query itself, which helps tell failing statements apart.
            MessageBox2.GetService().Debug($"MysqlSelectStringAsync " +
                $"\nRes: {Newtonsoft.Json.JsonConvert.SerializeObject(response)}\nError: {response.error}\nMessage:{response.message}\nQuery:{query}\nData:{response.data}",
                "PelbeVan Web MySQL Select String");

            return string.Empty;
        }
        // A literal null from the server means no value and becomes an empty string.
        if (response?.data == "null")
            return string.Empty;

        var data = response?.data ?? string.Empty;
        // Strips one pair of surrounding quotes, so "\"ABC\"" becomes ABC; the length test keeps a
        // lone quote character as it is.
        if (data.Length >= 2 && data.StartsWith('"') && data.EndsWith('"'))
            data = data[1..^1];

        return data;
    }

    /// <summary>
    /// Browser-only. All rows are loaded at once by MysqlSelectAsync and then handed out one at a
    /// time, so this streams only to the consumer and not from the server.
    /// </summary>
    public static async IAsyncEnumerable<T> MysqlStreamAsync<T>(string query, object? connectionString = null)
    {
        if (!OperatingSystem.IsBrowser())
            yield break;

        // The argument passed on is either the caller's connectionString, the stored
        // WebConnectionString or an empty config, but the request that is sent always carries
        // WebConnectionString.
        var rows = await MysqlSelectAsync<T>(query, connectionString ?? WebConnectionString ?? new PelbeVanWebLoginDbConfig());
        if (rows == null)
            yield break;

        foreach (var row in rows)
        {
            // Task.Yield before each row lets other queued work run between rows.
            await Task.Yield();
            yield return row;
        }
    }

    const string
        _save_json = "save_json",
        _get_json = "get_json",
        _get_files = "get_files";

    /// <summary>
    /// The JSON text travels as plain text inside the encrypted envelope, with no connection
    /// details; a null folder is sent as null.
    /// </summary>
    public static async Task<bool> SaveJson(string json, string _filename, string? _folder = default)
    {
        var request = new PelbeVanWebPayload
        {
            data = json,
            filename = _filename,
            folder = _folder
        };
        var response = await PostEncryptedAsync(_save_json, request);
        return response?.success ?? false;
    }
    /// <summary>
    /// The success flag is not checked here; any non-blank data is decrypted, and a blank reply or
    /// a failed decryption both give an empty string.
    /// </summary>
    public static async Task<string> GetJson(string filename, string? _folder = default)
    {
        var request = new PelbeVanWebPayload
        {
            filename = filename,
            folder = _folder
        };
        var response = await PostEncryptedAsync(_get_json, request);
        if (response == null || string.IsNullOrWhiteSpace(response.data))
            return string.Empty;

        return await DecryptWebPayloadAsync(response.data ?? "", "RESPONSE_PAYLOAD_KEY");
    }
    /// <summary>
    /// Returns an empty array when the request fails. Unlike the TryDeserialize calls elsewhere,
    /// the decrypted text goes straight to JsonConvert.
    /// </summary>
    public static async Task<string[]> GetAvailableFiles(string _folder)
    {
        var request = new PelbeVanWebPayload
        {
            folder = _folder
        };
        var response = await PostEncryptedAsync(_get_files, request);
        if (response == null || !response.success || response.data == null)
            return [];

        var decrypted = await DecryptWebPayloadAsync(response?.data ?? "", "RESPONSE_PAYLOAD_KEY");
        return Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(decrypted) ?? [];
    }

    /// <summary>
    /// Nulls become 0 or empty strings in the body. An empty result covers missing credentials,
    /// HTTP failure, a false success flag and a missing url alike.
    /// </summary>
    public static async Task<string> GetTutorialLinkAsync(int? menuId = null, string? pageName = null, string? pageType = null)
    {
        if (!TryGetApiCredentials(out var apiKey, out var apiSecret))
            return string.Empty;

        var request = new RestRequest("tutorial/link", Method.Post);
        request.AddHeader("Content-Type", "application/json");
        request.AddHeader("api_key", apiKey);
        request.AddHeader("api_secret", apiSecret);
        request.AddJsonBody(new
        {
            menuId = menuId ?? 0,
            pageName = pageName ?? string.Empty,
            pageType = pageType ?? string.Empty
        });

        var response = await Client.ExecuteAsync(request);
        if (response is null || !response.IsSuccessful)
            return string.Empty;

        var data = ZendeRixHelper.TryDeserialize<TutorialLinkResponse>(response.Content ?? "");
        if (data?.success != true)
            return string.Empty;

        return data.data?.url ?? string.Empty;
    }

    /// <summary>
    /// Returns null both for failures and when the server has no active notification.
    /// </summary>
    public static async Task<SystemNotificationData?> GetActiveNotificationAsync()
    {
        if (!TryGetApiCredentials(out var apiKey, out var apiSecret))
            return null;

        var request = new RestRequest("notifications/active", Method.Get);
        request.AddHeader("api_key", apiKey);
        request.AddHeader("api_secret", apiSecret);

        var response = await Client.ExecuteAsync(request);
        if (response is null || !response.IsSuccessful)
            return null;

        var data = ZendeRixHelper.TryDeserialize<SystemNotificationResponse>(response.Content ?? "");
        if (data?.success != true)
            return null;

        return data.data;
    }

    const string _local_crypto = "local_crypto";

    /// <summary>
    /// Browser-only. The action, value and key are sent inside the encrypted envelope as an
    /// anonymous object, and the decrypted reply has one pair of surrounding quotes stripped, as in
    /// MysqlSelectStringAsync.
    /// </summary>
    public static async Task<string?> LocalCryptoAsync(string action, string value, string key)
    {
        if (!OperatingSystem.IsBrowser())
            return null;

        var request = new { action, value, key };
        var response = await PostEncryptedAsync(_local_crypto, request);
        if (response == null || !response.success || string.IsNullOrWhiteSpace(response.data))
            return null;

        var data = await DecryptWebPayloadAsync(response.data, "RESPONSE_PAYLOAD_KEY");
        if (data.Length >= 2 && data.StartsWith('"') && data.EndsWith('"'))
            data = data[1..^1];

        return data;
    }

    /// <summary>
    /// Expects base64 of a 12-byte nonce, then a 16-byte tag, then the ciphertext; the AES-256 key
    /// is the SHA-256 hash of the UTF-8 key string. Every failure returns an empty string, so
    /// callers cannot tell bad input from an empty plaintext.
    /// </summary>
    public static string DecryptWebPayload(string payloadBase64, string key)
    {
        if (string.IsNullOrWhiteSpace(payloadBase64))
            return string.Empty;

        byte[] data;
        try
        {
            data = Convert.FromBase64String(payloadBase64);
        }
        catch
        {
            return string.Empty;
        }

        // At 28 bytes or fewer there is no ciphertext left after the nonce and tag. For example, a
        // 40-byte payload splits into 12 + 16 + 12 and yields 12 plaintext bytes.
        if (data.Length <= 28)
            return string.Empty;

        var nonce = data.Take(12).ToArray();
        var tag = data.Skip(12).Take(16).ToArray();
        var cipherText = data.Skip(28).ToArray();

        byte[] keyBytes;
        using (var sha256 = SHA256.Create())
            keyBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(key));

        try
        {
            var plainBytes = new byte[cipherText.Length];
            // AesGcm throws PlatformNotSupportedException where AES-GCM is unavailable, which
            // sends the work to the BouncyCastle branch below; a wrong tag falls to the general
            // catch.
            using var aesGcm = new AesGcm(keyBytes, 16);
            aesGcm.Decrypt(nonce, cipherText, tag, plainBytes);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch (PlatformNotSupportedException)
        {
            try
            {
                // BouncyCastle takes the ciphertext followed by the tag (128 bits) as a single
                // input, so the two parts are joined back in that order.
                var cipher = new Org.BouncyCastle.Crypto.Modes.GcmBlockCipher(new Org.BouncyCastle.Crypto.Engines.AesEngine());
                var aeadParameters = new Org.BouncyCastle.Crypto.Parameters.AeadParameters(
                    new Org.BouncyCastle.Crypto.Parameters.KeyParameter(keyBytes), 128, nonce);
                cipher.Init(false, aeadParameters);

                var cipherData = new byte[cipherText.Length + tag.Length];
                Buffer.BlockCopy(cipherText, 0, cipherData, 0, cipherText.Length);
                Buffer.BlockCopy(tag, 0, cipherData, cipherText.Length, tag.Length);

                var plainBytes = new byte[cipher.GetOutputSize(cipherData.Length)];
                var len = cipher.ProcessBytes(cipherData, 0, cipherData.Length, plainBytes, 0);
                // DoFinal checks the tag and adds the last output bytes; only the first len bytes
                // of the buffer are decoded.
                len += cipher.DoFinal(plainBytes, len);
                return Encoding.UTF8.GetString(plainBytes, 0, len);
            }
            catch (Exception innerEx)
            {
                MessageBox2.GetService().Debug(innerEx.Message, "PelbeVan Web Logi 2");
                return string.Empty;
            }
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().Debug(ex.Message, "PelbeVan Web Logi 2");
            return string.Empty;
        }
    }

    /// <summary>
    /// Produces the same nonce|tag|ciphertext layout that DecryptWebPayload reads, with a fresh
    /// random 12-byte nonce on each call, so the same text encrypts differently each time.
    /// </summary>
    public static string EncryptWebPayload(string plaintext, string key)
    {
        var plaintextBytes = Encoding.UTF8.GetBytes(plaintext);
        byte[] keyBytes;
        using (var sha256 = SHA256.Create())
            keyBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(key));

        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];

        byte[] cipherText;
        try
        {
            cipherText = new byte[plaintextBytes.Length];
            using var aesGcm = new AesGcm(keyBytes, 16);
            aesGcm.Encrypt(nonce, plaintextBytes, cipherText, tag);
        }
        catch (PlatformNotSupportedException)
        {
            // BouncyCastle returns the ciphertext with the tag appended. For a 5-byte plaintext it
            // returns 21 bytes: the first 5 are the ciphertext and the last 16 are the tag.
            var cipher = new Org.BouncyCastle.Crypto.Modes.GcmBlockCipher(new Org.BouncyCastle.Crypto.Engines.AesEngine());
            var aeadParameters = new Org.BouncyCastle.Crypto.Parameters.AeadParameters(
                new Org.BouncyCastle.Crypto.Parameters.KeyParameter(keyBytes), 128, nonce);
            cipher.Init(true, aeadParameters);

            var encryptedWithTag = new byte[cipher.GetOutputSize(plaintextBytes.Length)];
            var len = cipher.ProcessBytes(plaintextBytes, 0, plaintextBytes.Length, encryptedWithTag, 0);
            len += cipher.DoFinal(encryptedWithTag, len);

            // A result shorter than the tag cannot be split, so an empty string is returned;
            // PostEncryptedAsync treats that as "do not send".
            if (len < tag.Length)
                return string.Empty;

            cipherText = encryptedWithTag.Take(len - tag.Length).ToArray();
            Array.Copy(encryptedWithTag, len - tag.Length, tag, 0, tag.Length);
        }

        // Continuing the 5-byte example, the payload is 12 + 16 + 5 = 33 bytes, which encodes to
        // 44 base64 characters.
        var payload = new byte[nonce.Length + tag.Length + cipherText.Length];
        Buffer.BlockCopy(nonce, 0, payload, 0, nonce.Length);
        Buffer.BlockCopy(tag, 0, payload, nonce.Length, tag.Length);
        Buffer.BlockCopy(cipherText, 0, payload, nonce.Length + tag.Length, cipherText.Length);
        return Convert.ToBase64String(payload);
    }

    /// <summary>
    /// The payload is serialized with Newtonsoft first. The AesGcmCrypto service is used when
    /// GetService returns one; otherwise the local synchronous code runs.
    /// </summary>
    private static async Task<string> EncryptWebPayloadAsync(object payload, string key)
    {
        var plaintext = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
        var service = AesGcmCrypto.GetService();
        if (service != null)
            return await service.EncryptAsync(plaintext, key);

        await Task.CompletedTask;
        return EncryptWebPayload(plaintext, key);
    }

    /// <summary>
    /// Uses the same service-or-local choice as EncryptWebPayloadAsync, so both directions take the
    /// same path on a given platform.
    /// </summary>
    private static async Task<string> DecryptWebPayloadAsync(string payloadBase64, string key)
    {
        var service = AesGcmCrypto.GetService();
        if (service != null)
            return await service.DecryptAsync(payloadBase64, key);

        await Task.CompletedTask;
        return DecryptWebPayload(payloadBase64, key);
    }

    /// <summary>
    /// This private overload takes any object and serializes it; a string argument binds to the
    /// public string overload instead and is encrypted as is.
    /// </summary>
    private static string EncryptWebPayload(object payload, string key)
        => EncryptWebPayload(Newtonsoft.Json.JsonConvert.SerializeObject(payload), key);

    /// <summary>
    /// Returns null only when credentials are missing or encryption gave an empty string, meaning
    /// nothing was sent. Once a request is sent, failures come back as a PelbeVanWebResponse with
    /// success false rather than as null.
    /// </summary>
    private static async Task<PelbeVanWebResponse?> PostEncryptedAsync(string endpoint, object payload)
    {
        if (!TryGetApiCredentials(out var apiKey, out var apiSecret))
            return null;

        var encryptedPayload = await EncryptWebPayloadAsync(payload, "REQUEST_PAYLOAD_KEY");
        if (string.IsNullOrWhiteSpace(encryptedPayload))
            return null;

        var request = new RestRequest(endpoint, Method.Post);
        request.AddHeader("Content-Type", "application/json");
        request.AddHeader("api_key", apiKey);
        request.AddHeader("api_secret", apiSecret);
        // The server receives only the base64 envelope under data; the endpoint name and the
        // credential headers stay in clear text.
        request.AddJsonBody(new { data = encryptedPayload });

        var response = await Client.ExecuteAsync(request);
        if (response is null)
            return new PelbeVanWebResponse { success = false, message = "No response received", error = "No response received" };

        // The error prefers RestSharp's ErrorMessage, then the HTTP status description.
        if (!response.IsSuccessful)
            return new PelbeVanWebResponse { success = false, message = "Request failed", error = response.ErrorMessage ?? response.StatusDescription ?? "Request failed" };

        var data = ZendeRixHelper.TryDeserialize<PelbeVanWebResponse>(response.Content ?? "");
        if (data == null)
            return new PelbeVanWebResponse { success = false, message = "Invalid response", error = "Response was not valid JSON" };

        return data;
    }

    /// <summary>
    /// Both values come from the runtime record stored by PelbeVanWebLogin; missing values become
    /// "", and a blank key or secret yields false.
    /// </summary>
    private static bool TryGetApiCredentials(out string apiKey, out string apiSecret)
    {
        apiKey = PelbevanPref._runtime._pelbevanVersionFileData.api_key ?? "";
        apiSecret = PelbevanPref._runtime._pelbevanVersionFileData.api_secret ?? "";
        return !string.IsNullOrWhiteSpace(apiKey) && !string.IsNullOrWhiteSpace(apiSecret);
    }

    // ── AI: document invoice extraction ──────────────────────────────
    // Sends the document bytes (base64) to the server's invoice/extract endpoint.
    public static async Task<AiInvoiceExtractResponse?> InvoiceExtractAsync(
        byte[] fileBytes, string mimetype = "application/pdf")
    {
        // An empty or null file is answered locally without a request.
        if (fileBytes == null || fileBytes.Length == 0)
            return new AiInvoiceExtractResponse { success = false, message = "No file data." };

        if (!TryGetApiCredentials(out var apiKey, out var apiSecret))
            return new AiInvoiceExtractResponse { success = false, message = "API credentials not configured (api_key/api_secret)." };

        // The file goes as plain base64 JSON, not through the encrypted envelope; a null mimetype
        // falls back to application/pdf, and any other value is trimmed.
        var body = new
        {
            data = Convert.ToBase64String(fileBytes),
            mimetype = mimetype?.Trim() ?? "application/pdf"
        };

        var request = new RestRequest("invoice/extract", Method.Post);
        request.AddHeader("Content-Type", "application/json");
        request.AddHeader("api_key", apiKey);
        request.AddHeader("api_secret", apiSecret);
        request.AddJsonBody(body);

        var response = await Client.ExecuteAsync(request);
        // Any reply body that parses is returned as it is, even from a failed HTTP status, so the
        // server's own message reaches the caller.
        var parsed = ZendeRixHelper.TryDeserialize<AiInvoiceExtractResponse>(response?.Content ?? "");
        if (parsed != null)
            return parsed;

        // Used only when the body does not parse; the raw content is kept in details.
        return new AiInvoiceExtractResponse
        {
            success = false,
            message = response?.ErrorMessage ?? response?.StatusDescription ?? "Invalid response",
            details = response?.Content
        };
    }

    // ── GSTIN verification ───────────────────────────────────────────
    public class GstinLookupOutcome
    {
        /// <summary>
        /// Set only on a successful lookup; otherwise Error explains the failure.
        /// </summary>
        public EinvoiceAuth.GetGSTInfoData? Data { get; set; }
        public string? Error { get; set; }
        // True when the service itself can't be used (not configured / not deployed /
        // network) — the caller should fall back to another source.
        public bool ServiceUnavailable { get; set; }

        public static GstinLookupOutcome Fail(string error, bool unavailable)
            => new() { Error = error, ServiceUnavailable = unavailable };
    }

    /// <summary>
    /// Shape of the gst/lookup reply; source and cached are parsed but not read here.
    /// </summary>
    private class GstinLookupResponse
    {
        public bool success { get; set; }
        public string? message { get; set; }
        public string? source { get; set; }
        public bool cached { get; set; }
        public EinvoiceAuth.GetGSTInfoData? data { get; set; }
    }

    // Verify a GSTIN through the web service for the given entry section.
    public static async Task<GstinLookupOutcome> GstinLookupAsync(string gstin, string section)
    {
        if (string.IsNullOrWhiteSpace(gstin))
            return GstinLookupOutcome.Fail("No GSTIN supplied.", unavailable: false);
        if (!TryGetApiCredentials(out var apiKey, out var apiSecret))
            return GstinLookupOutcome.Fail("GSTIN lookup is not set up on this system (missing API credentials).", unavailable: true);

        // The GSTIN is trimmed and upper-cased into the path, and section goes as a query
        // parameter.
        var request = new RestRequest("gst/lookup/" + gstin.Trim().ToUpperInvariant(), Method.Get);
        request.AddHeader("api_key", apiKey);
        request.AddHeader("api_secret", apiSecret);
        request.AddQueryParameter("section", section);

        var response = await Client.ExecuteAsync(request);
        // The body is parsed before the status is checked so that a server message can be reused
        // in the failure cases below.
        var body = ZendeRixHelper.TryDeserialize<GstinLookupResponse>(response.Content ?? "");

        if (response.StatusCode == System.Net.HttpStatusCode.OK && body?.success == true && body.data != null)
        {
            // HasValidData is set from whether the returned record has a non-blank gstin.
            body.data.HasValidData = !string.IsNullOrWhiteSpace(body.data.gstin);
            return new GstinLookupOutcome { Data = body.data };
        }

        // Errors about the given GSTIN (400, 429, or 404 with a message) mark the service as
        // usable; credential rejection, a 404 without a message, and other statuses mark it
        // unavailable. A status of 0, which RestSharp reports when no HTTP response arrived, adds
        // its error message.
        return response.StatusCode switch
        {
            // 404 without a message: the route isn't available on this server.
            System.Net.HttpStatusCode.NotFound => body?.message != null
                ? GstinLookupOutcome.Fail(body.message, unavailable: false)
                : GstinLookupOutcome.Fail("GSTIN lookup service is not available on this server yet.", unavailable: true),
            System.Net.HttpStatusCode.TooManyRequests => GstinLookupOutcome.Fail(
                body?.message ?? "Daily GSTIN lookup limit reached.", unavailable: false),
            System.Net.HttpStatusCode.Unauthorized => GstinLookupOutcome.Fail(
                "GSTIN lookup rejected the API credentials.", unavailable: true),
            System.Net.HttpStatusCode.BadRequest => GstinLookupOutcome.Fail(
                body?.message ?? "Invalid GSTIN.", unavailable: false),
            _ => response.StatusCode == 0
                ? GstinLookupOutcome.Fail(("Could not reach the GSTIN lookup service. " + response.ErrorMessage).Trim(), unavailable: true)
                : GstinLookupOutcome.Fail($"GSTIN lookup failed ({(int)response.StatusCode}).", unavailable: true)
        };
    }

    // Report a GSTIN that was checked on the client so the server can cache it.
    // Never throws; failures are only logged.
    public static async Task GstinReportAsync(EinvoiceAuth.GetGSTInfoData data, string section, string source = "client")
    {
        // Everything, including credential lookup and the request, runs inside the try, so the
        // caller never sees an exception from here.
        try
        {
            if (data == null || string.IsNullOrWhiteSpace(data.gstin))
                return;
            if (!TryGetApiCredentials(out var apiKey, out var apiSecret))
                return;

            var request = new RestRequest("gst/report", Method.Post);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("api_key", apiKey);
            request.AddHeader("api_secret", apiSecret);
            // Sends the gstin as it appears in data, without trimming or upper-casing, together
            // with the whole data object.
            request.AddJsonBody(new { gstin = data.gstin, section, source, data });
            var response = await Client.ExecuteAsync(request);
            if (!response.IsSuccessful)
                MessageBox2.GetService().Debug($"GSTIN report failed: {(int)response.StatusCode} {response.ErrorMessage}");
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().Debug("GSTIN report failed: " + ex.Message);
        }
    }

    // Reports a contact mobile number for a GSTIN.
    public static async Task GstinReportMobileAsync(string gstin, string section, string contactMobile)
    {
        // Goes to the same gst/report route as GstinReportAsync but carries only the normalized
        // GSTIN, the section and the trimmed mobile number.
        try
        {
            if (string.IsNullOrWhiteSpace(gstin) || string.IsNullOrWhiteSpace(contactMobile))
                return;
            if (!TryGetApiCredentials(out var apiKey, out var apiSecret))
                return;

            var request = new RestRequest("gst/report", Method.Post);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("api_key", apiKey);
            request.AddHeader("api_secret", apiSecret);
            request.AddJsonBody(new { gstin = gstin.Trim().ToUpperInvariant(), section, contactMobile = contactMobile.Trim() });
            var response = await Client.ExecuteAsync(request);
            if (!response.IsSuccessful)
                MessageBox2.GetService().Debug($"GSTIN mobile backfill failed: {(int)response.StatusCode}");
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().Debug("GSTIN mobile backfill failed: " + ex.Message);
        }
    }


    /// <summary>
    /// Same request as the three-argument overload except that no pageType field is sent; a null
    /// pageName goes as an empty string.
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
}
