using System.Threading.Tasks;
using ZendeRix.Helper;

namespace PelbeVan.cs
{
    /// <summary>
    /// AES-GCM for the program's web payloads (IAesGcmService, registered through
    /// AesGcmCrypto.SetService): the packing the library's web helper reads and writes
    /// (Base64 of nonce | tag | ciphertext, key = SHA-256 of the key text).
    /// </summary>
    public class AesGcmService : IAesGcmService
    {
        public Task<string> EncryptAsync(string plaintext, string key)
            => Task.Run(() => PelbeVanWebHelper.EncryptWebPayload(plaintext ?? "", key ?? ""));

        /// <summary>"" when the key is wrong or the text was altered (GCM checks the tag).</summary>
        public Task<string> DecryptAsync(string packedBase64, string key)
            => Task.Run(() => PelbeVanWebHelper.DecryptWebPayload(packedBase64, key ?? ""));
    }
}
