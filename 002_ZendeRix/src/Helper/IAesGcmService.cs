/*
 * Async contract to encrypt text with a key and decrypt packed Base64.
 */
using System.Threading.Tasks;

namespace ZendeRix.Helper;

public interface IAesGcmService
{
    Task<string> EncryptAsync(string plaintext, string key);
    Task<string> DecryptAsync(string packedBase64, string key);
}
