/*
 * Checks CryptoService against .NET's own RSA and AES. The RSA test plays the terminal by
 * encrypting a random 16-byte key with the exported public key, and the AES test round-trips text
 * with non-ASCII characters.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace MelveDex.Plugin.Verifone.Point.Standard.Tests
{
    public class CryptoServiceTests
    {
        [Fact]
        public void BytesEncryptedWithThePublicKeyDecryptToTheirBase64()
        {
            var crypto = new CryptoService();
            using RSA terminal = RSA.Create();
            terminal.ImportSubjectPublicKeyInfo(Convert.FromBase64String(crypto.GenerateKeysAndReturnPublicKey()), out _);
            byte[] key = RandomNumberGenerator.GetBytes(16);

            // The key must come back as Base64 of the same bytes, not as text.
            Assert.Equal(Convert.ToBase64String(key), crypto.DecryptAsymmetric(Convert.ToBase64String(terminal.Encrypt(key, RSAEncryptionPadding.Pkcs1))));
        }

        [Fact]
        public void SymmetricEncryptionRoundTripsTheText()
        {
            var crypto = new CryptoService();
            string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            string text = "<TRANSACTION><DISPLAY_TEXT>Grüße</DISPLAY_TEXT></TRANSACTION>";

            string cipherText = crypto.EncryptSymmetric(key, text);
            // Two encryptions with one key must differ, because each uses a fresh random IV.
            Assert.NotEqual(cipherText, crypto.EncryptSymmetric(key, text));
            Assert.Equal(text, crypto.DecryptSymmetric(key, cipherText));
        }
    }
}
