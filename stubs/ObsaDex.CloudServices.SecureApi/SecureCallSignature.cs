// Stand-in for the missing outside assembly ObsaDex.CloudServices.SecureApi: the one member that
// ObsaDex.KeyValidation calls, signing a call with HMAC-SHA256.
using System;
using System.Security.Cryptography;
using System.Text;

namespace ObsaDex.CloudServices.SecureApi
{
    public static class SecureCallSignature
    {
        /// <summary>
        /// Base64 of an HMAC-SHA256, keyed with the secret key, over the public key, the method,
        /// the path and the query string, one to a line.
        /// </summary>
        public static string GetCallSignature(string apiPublicKey, string apiSecretKey, string httpMethod, string absolutePath, string queryString)
        {
            var signed = string.Join("\n", apiPublicKey, httpMethod, absolutePath, queryString);
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(apiSecretKey)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed)));
            }
        }
    }
}
