// Stand-in for the Paytm checksum package (not served here): signs a request body with the merchant
// key. The signature is a random 4-byte salt followed by HMAC-SHA256(key, body + "|" + salt), in
// Base64; it is this stand-in's own scheme, not the payment gateway's.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Paytm.Checksum
{
    public static class CheckSum
    {
        /// <summary>Signature of the JSON body <paramref name="json"/> under the merchant key <paramref name="key"/>.</summary>
        public static string GenerateCheckSumByJson(string json, string key)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("The merchant key is empty.", nameof(key));
            byte[] salt = RandomNumberGenerator.GetBytes(4);
            return Sign(json, key, salt);
        }

        private static string Sign(string json, string key, byte[] salt)
        {
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
            byte[] mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(json + "|" + Convert.ToHexString(salt)));
            var signature = new byte[salt.Length + mac.Length];
            salt.CopyTo(signature, 0);
            mac.CopyTo(signature, salt.Length);
            return Convert.ToBase64String(signature);
        }
    }
}
