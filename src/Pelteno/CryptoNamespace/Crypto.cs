using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CryptoNamespace
{
    /// <summary>
    /// Decrypts the passwords that the project keeps encrypted
    /// </summary>
    public static class Crypto
    {
        /// <summary>
        /// Bytes of the salt, and of the IV after it, at the start of the cipher text
        /// </summary>
        private const int BLOCK_SIZE = 16;

        /// <summary>
        /// Decrypts a text made by AES encryption
        /// </summary>
        /// <param name="cipherText">Base64 of a 16-byte salt, a 16-byte IV and the AES cipher text</param>
        /// <param name="sharedSecret">Secret from which Rfc2898DeriveBytes makes the key, with the salt</param>
        /// <returns>The UTF-8 plain text</returns>
        /// <exception cref="FormatException">The text is not base64</exception>
        /// <exception cref="CryptographicException">The text is no AES cipher of that secret (a cipher of
        /// whole blocks whose padding does not fit); other texts throw as the runtime's AES does</exception>
        public static string DecryptStringAES(string cipherText, string sharedSecret)
        {
            byte[] arCipher = Convert.FromBase64String(cipherText);
            using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sharedSecret, arCipher.Take(BLOCK_SIZE).ToArray()))
            using (Aes aes = Aes.Create())
            {
                aes.Key = key.GetBytes(aes.KeySize / 8);
                aes.IV = arCipher.Skip(BLOCK_SIZE).Take(BLOCK_SIZE).ToArray();
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] arPlain = decryptor.TransformFinalBlock(arCipher, 2 * BLOCK_SIZE, arCipher.Length - 2 * BLOCK_SIZE);
                    return Encoding.UTF8.GetString(arPlain);
                }
            }
        }
    }
}
