/*
 * Supplies the plug-in's RSA, AES, SHA-1 and encoding helpers through ICryptoService.
 * GenerateKeysAndReturnPublicKey must run before DecryptAsymmetric, because it creates the key
 * pair that decryption uses. The symmetric methods keep no state and take the Base64 key on every
 * call.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MelveDex.Plugin.Verifone.Point.Standard
{
    /// <summary>
    /// The framework's own crypto: RSA 2048 with PKCS#1 v1.5 padding for pairing, and AES-CBC with
    /// PKCS7 padding and a random IV written before the cipher text for encrypted requests.
    /// </summary>
    internal class CryptoService : ICryptoService
    {
        /// <summary>
        /// Null until GenerateKeysAndReturnPublicKey runs. A second call replaces the pair, so text
        /// encrypted for the earlier public key no longer decrypts.
        /// </summary>
        private RSA rsa;

        public string GenerateKeysAndReturnPublicKey()
        {
            rsa = RSA.Create(2048);
            return Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
        }

        public string DecryptAsymmetric(string cipherTextBase64)
        {
            // The decrypted bytes come back as Base64 rather than text, because the payload is a
            // binary key; the tests check exactly this round trip.
            return Convert.ToBase64String(rsa.Decrypt(Convert.FromBase64String(cipherTextBase64), RSAEncryptionPadding.Pkcs1));
        }

        public string EncryptSymmetric(string keyBase64, string plainText)
        {
            using (Aes aes = Aes.Create())
            {
                // Aes accepts only 16-, 24- or 32-byte keys and throws on any other length.
                aes.Key = Convert.FromBase64String(keyBase64);
                byte[] iv = RandomNumberGenerator.GetBytes(16);
                // Output is the 16-byte IV followed by the cipher text, all in one Base64 string.
                // The fresh IV makes two encryptions of the same text differ.
                return Convert.ToBase64String([.. iv, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), iv, PaddingMode.PKCS7)]);
            }
        }

        public string DecryptSymmetric(string keyBase64, string cipherTextBase64)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(keyBase64);
                byte[] ivAndCipherText = Convert.FromBase64String(cipherTextBase64);
                // Splits off the first 16 bytes as the IV. Input shorter than 16 bytes throws
                // before any decryption.
                return Encoding.UTF8.GetString(aes.DecryptCbc(ivAndCipherText.AsSpan(16), ivAndCipherText.AsSpan(0, 16), PaddingMode.PKCS7));
            }
        }

        public string CalculateSha1Hash(string inputBase64)
        {
            return Convert.ToBase64String(SHA1.HashData(Convert.FromBase64String(inputBase64)));
        }

        public string ConvertBase64StringToHex(string inputBase64)
        {
            return Convert.ToHexString(Convert.FromBase64String(inputBase64));
        }

        public string ConvertBase64StringToUtf8(string inputBase64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(inputBase64));
        }
    }
}
