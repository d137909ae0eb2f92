/*
 * Symmetric encryption of the settings file's ids and secrets. Encrypt gives base64 text that can
 * be stored in the settings file; the same text and key always give the same ciphertext, because
 * sites are keyed by their encrypted id and found again by encrypting the plain id. The AES-CBC
 * IV is an HMAC of the plaintext, so Decrypt can tell its own ciphertext from any other text:
 * empty input, or text that is not ciphertext under that key, gives an empty string.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Solneno
{
    public class Cryptographer
    {
        private const int IVLength = 16;

        public string Encrypt(string text, string key)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text ?? string.Empty);
            byte[] iv = Tag(plain, key);
            using (Aes aes = CreateAes(key, iv))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                return Convert.ToBase64String(iv.Concat(cipher).ToArray());
            }
        }

        public string Decrypt(string text, string key)
        {
            try
            {
                byte[] data = Convert.FromBase64String(text ?? string.Empty);
                if (data.Length <= IVLength) return string.Empty;
                byte[] iv = data.Take(IVLength).ToArray();
                using (Aes aes = CreateAes(key, iv))
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, IVLength, data.Length - IVLength);
                    return Tag(plain, key).SequenceEqual(iv) ? Encoding.UTF8.GetString(plain) : string.Empty;
                }
            }
            catch (FormatException) { return string.Empty; }
            catch (CryptographicException) { return string.Empty; }
        }

        private static Aes CreateAes(string key, byte[] iv)
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes("enc:" + key));
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }

        private static byte[] Tag(byte[] plain, string key)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes("mac:" + key)))
                return hmac.ComputeHash(plain).Take(IVLength).ToArray();
        }
    }
}
