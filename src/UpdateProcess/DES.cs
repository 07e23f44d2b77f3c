/*
 * Wraps DES encryption of strings: each Encrypt turns UTF-8 text into Base64 ciphertext, and each
 * Decrypt reverses it. The key and IV come either as ASCII strings or as raw byte arrays. Every
 * call builds its own provider, so the methods share no state and can be called in any order. A
 * string pair and a byte-array pair give the same result when the bytes equal the ASCII encoding
 * of the strings.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace UpdateProcess
{
    class DES
    {
        // 字串加密

        /// <summary>
        /// 字串加密
        /// </summary>
        /// <param name="Source">明文字元</param>
        /// <param name="Key">金鑰</param>
        /// <param name="Iv">初始化向量</param>
        /// <returns>密文字元</returns>
        public static string Encrypt(string Source, string Key, string Iv)
        {
            try
            {
                // The provider keeps its default CBC mode with PKCS7 padding, so n input bytes
                // always become (n / 8 + 1) * 8 output bytes, using integer division.
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                // ASCII gives one byte per character, so Key and Iv must each be exactly 8
                // characters; the Key and IV setters throw for any other length.
                byte[] key = Encoding.ASCII.GetBytes(Key);
                byte[] iv = Encoding.ASCII.GetBytes(Iv);
                byte[] bt_src = Encoding.UTF8.GetBytes(Source);
                des.Key = key;
                des.IV = iv;
                string encrypt = "";
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(),
                        CryptoStreamMode.Write))
                    {
                        cs.Write(bt_src, 0, bt_src.Length);
                        // FlushFinalBlock pads and writes the last block, and reading ms before it
                        // would lose that block. For example, a 5-byte input becomes one 8-byte
                        // block, which is 12 Base64 characters; an 8-byte input gains a full
                        // padding block, making 16 bytes and 24 characters.
                        cs.FlushFinalBlock();
                        encrypt = Convert.ToBase64String(ms.ToArray());
                    }
                }
                return encrypt;
            }
            catch (Exception)
            {
                // The exception is rethrown with its original stack, so key, IV and stream
                // failures reach the caller unchanged.
                throw;
            }
        }

        //字串解密

        /// <summary>
        /// 字串解密
        /// </summary>
        /// <param name="Encrypt">密文字元</param>
        /// <param name="Key">金鑰</param>
        /// <param name="Iv">初始化向量</param>
        /// <returns>明文字元</returns>
        public static string Decrypt(string Encrypt, string Key, string Iv)
        {
            try
            {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                byte[] key = Encoding.ASCII.GetBytes(Key);
                byte[] iv = Encoding.ASCII.GetBytes(Iv);
                des.Key = key;
                des.IV = iv;
                // Throws FormatException when the text is not valid Base64.
                byte[] bt_src = Convert.FromBase64String(Encrypt);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms,
                  des.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bt_src, 0, bt_src.Length);
                        // Checks and strips the padding. A wrong key or IV, or ciphertext whose
                        // length is not a multiple of 8, usually surfaces here as a
                        // CryptographicException rather than as wrong text.
                        cs.FlushFinalBlock();
                        // The bytes are read inside the using block after the final block has been
                        // flushed into ms, and they are decoded as UTF-8 to mirror Encrypt.
                        return Encoding.UTF8.GetString(ms.ToArray());
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        //字串加密(金鑰及初始化向量以Byte[]型態丟入)

        /// <summary>
        /// 字串加密
        /// </summary>
        /// <param name="Source">明文字元</param>
        /// <param name="Key">金鑰(byte[]型態)</param>
        /// <param name="Iv">初始化向量(byte[]型態)</param>
        /// <returns>密文字元</returns>
        public static string Encrypt(string Source, byte[] Key, byte[] Iv)
        {
            try
            {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                byte[] bt_src = Encoding.UTF8.GetBytes(Source);
                // The arrays are taken as given, with no ASCII step, so each must be 8 bytes long;
                // otherwise this matches the string-key Encrypt step for step.
                des.Key = Key;
                des.IV = Iv;
                string encrypt = "";
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(),
                        CryptoStreamMode.Write))
                    {
                        cs.Write(bt_src, 0, bt_src.Length);
                        cs.FlushFinalBlock();
                        encrypt = Convert.ToBase64String(ms.ToArray());
                    }
                }
                return encrypt;
            }
            catch (Exception)
            {
                throw;
            }
        }

        //字串解密(金鑰及初始化向量以Byte[]型態丟入)

        /// <summary>
        /// 字串解密
        /// </summary>
        /// <param name="Encrypt">密文字元</param>
        /// <param name="Key">金鑰(byte[]型態)</param>
        /// <param name="Iv">初始化向量(byte[]型態)</param>
        /// <returns>明文字元</returns>
        public static string Decrypt(string Encrypt, byte[] Key, byte[] Iv)
        {
            try
            {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                // Same length rule as the byte-array Encrypt: both arrays must be 8 bytes and must
                // match the ones used to encrypt.
                des.Key = Key;
                des.IV = Iv;
                byte[] bt_src = Convert.FromBase64String(Encrypt);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms,
                  des.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bt_src, 0, bt_src.Length);
                        cs.FlushFinalBlock();
                        // Decodes UTF-8, so the text only round-trips with the Encrypt overloads,
                        // which encode the same way.
                        return Encoding.UTF8.GetString(ms.ToArray());
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
