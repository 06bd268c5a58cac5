/*
 * Provides symmetric SM4 encryption in CBC mode with PKCS7 padding through BouncyCastle.
 * SM4Encrypt turns UTF-8 text into Base64 ciphertext, and SM4Decrypt reverses it. Both use the
 * same static key and IV bytes, so text decrypts only if it was encrypted with this pair.
 */
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Paddings;
using System;
using System.Text;

namespace Renlera.Core.SecureAPI.Util
{
    public class SecurityUtil
    {
        private static byte[] key = Encoding.UTF8.GetBytes("PLACEHOLDER_KEY!");
        private static byte[] iv = Encoding.UTF8.GetBytes("PLACEHOLDER_KEY!");
        public static string SM4Encrypt(string plainText)
        {
            byte[] data = Encoding.UTF8.GetBytes(plainText);

            // PKCS7 pads to the 16-byte SM4 block: 5 bytes of input give 16 bytes of ciphertext,
            // and 16 bytes of input give 32.
            PaddedBufferedBlockCipher cipher = new PaddedBufferedBlockCipher(
                new CbcBlockCipher(new SM4Engine()), // CBC 模式
                new Pkcs7Padding()); // 使用 PKCS7 填充

            // 初始化加密器
            KeyParameter keyParameter = new KeyParameter(key);
            cipher.Init(true, new ParametersWithIV(keyParameter, iv));

            // 执行加密
            byte[] encryptedData = cipher.DoFinal(data);

            // 返回 Base64 编码的结果
            return Convert.ToBase64String(encryptedData);
        }


        public static string SM4Decrypt(string plainText)
        {
            // The input must be valid Base64, or Convert throws FormatException. Ciphertext that
            // does not end in correct padding makes DoFinal throw.
            byte[] data = Convert.FromBase64String(plainText);
            PaddedBufferedBlockCipher cipher = new PaddedBufferedBlockCipher(
                new CbcBlockCipher(new SM4Engine()), // CBC 模式
                new Pkcs7Padding()); // 使用 PKCS7 填充

            // 初始化解密器
            KeyParameter keyParameter = new KeyParameter(key);
            cipher.Init(false, new ParametersWithIV(keyParameter, iv));

            // 执行解密
            byte[] decryptedData = cipher.DoFinal(data);

            // 返回解密后的字符串
            return Encoding.UTF8.GetString(decryptedData);
        }
    }
}
