/*
 * Declares string-in, string-out cryptographic and encoding operations, most of which take Base64
 * text.
 */
namespace MelveDex.Plugin.Verifone.Point.Standard
{
    internal interface ICryptoService
    {
        string EncryptSymmetric(string keyBase64, string plainText);

        string DecryptSymmetric(string keyBase64, string cipherTextBase64);

        /// <summary>
        /// Takes no key argument, so any key it uses must come from the implementing object itself.
        /// </summary>
        string DecryptAsymmetric(string cipherTextBase64);

        string GenerateKeysAndReturnPublicKey();

        string CalculateSha1Hash(string inputBase64);

        string ConvertBase64StringToHex(string inputBase64);

        string ConvertBase64StringToUtf8(string inputBase64);
    }
}
