/*
 * Declares async string encryption and decryption, each taking a string key.
 */
namespace ZendeRix.Helper;

public interface IAesGcmService
{
    Task<string> EncryptAsync(string plaintext, string key);
    Task<string> DecryptAsync(string packedBase64, string key);
}
