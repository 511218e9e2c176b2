/*
 * Encrypts UTF-8 text into Base64 DES ciphertext and decrypts it back. Both public methods build a
 * CBC/PKCS7 cipher through CreateDes and push the bytes through Transform. Because only the key's
 * first eight UTF-8 bytes are used, two keys that share those bytes give the same ciphertext.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Common
{
    /// <summary>
    /// DES 加解密(CBC, PKCS7),密钥与向量均取密钥的前8个字节,密文为Base64
    /// </summary>
    public class DESEncrypt
    {
        public static string EncryptByBase64(string text, string key)
        {
            using (DES des = CreateDes(key))
            {
                byte[] input = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(Transform(des.CreateEncryptor(), input));
            }
        }

        public static string DecryptByDES(string cipher, string key)
        {
            using (DES des = CreateDes(key))
            {
                byte[] input = Convert.FromBase64String(cipher);
                return Encoding.UTF8.GetString(Transform(des.CreateDecryptor(), input));
            }
        }

        private static DES CreateDes(string key)
        {
            byte[] keyBytes = new byte[8];
            // Bytes after the eighth are dropped, and a key shorter than eight UTF-8 bytes makes
            // Array.Copy throw.
            Array.Copy(Encoding.UTF8.GetBytes(key), keyBytes, 8);
            DES des = DES.Create();
            des.Mode = CipherMode.CBC;
            des.Padding = PaddingMode.PKCS7;
            des.Key = keyBytes;
            des.IV = keyBytes;
            return des;
        }

        private static byte[] Transform(ICryptoTransform transform, byte[] input)
        {
            using (transform)
            using (MemoryStream ms = new MemoryStream())
            {
                // Disposing the CryptoStream writes the final padded block into ms. That is why ms
                // is read only after this block closes; ToArray still works on the closed
                // MemoryStream.
                using (CryptoStream cs = new CryptoStream(ms, transform, CryptoStreamMode.Write))
                {
                    cs.Write(input, 0, input.Length);
                }

                return ms.ToArray();
            }
        }
    }
}
