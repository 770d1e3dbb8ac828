/*
 * Provides AES in CBC mode with zero padding over UTF-8 text, with ciphertext exchanged as
 * standard Base64. It also generates the random 16-character keys used by the request layer. Key
 * and IV must each be 16 characters; ASCII characters give 16 bytes, which selects AES-128. Both
 * cipher methods log failures and rethrow them.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using log4net;

namespace JalviRix.security.aes
{
    internal class AESUitl4CS
    {
        /// <summary>
        /// log4net 获取日志对象
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// AES加密
        /// </summary>
        /// <param name="plainText2Encrypt">待加密字符串</param>
        /// <param name="key">密钥</param>
        /// <param name="iv">加密向量iv</param>
        /// <returns>经base64处理后的加密字符串</returns>
        protected internal static string encrypt(string plainText2Encrypt, string key, string iv)
        {
            try
            {
                //检查参数合法性
                if (key == null || key.Length != 16 || iv == null || iv.Length != 16)
                {
                    throw new Exception("key/iv长度必须为16！");
                }
                byte[] keyBytes = Encoding.UTF8.GetBytes(key);
                byte[] ivBytes = Encoding.UTF8.GetBytes(iv);
                byte[] plainTextBytes2Encrypt = Encoding.UTF8.GetBytes(plainText2Encrypt);

                RijndaelManaged rijndaelManaged = new RijndaelManaged();
                rijndaelManaged.Key = keyBytes;
                rijndaelManaged.IV = ivBytes;
                rijndaelManaged.Mode = CipherMode.CBC;
                // Zeros padding fills the last block with 0 bytes. For example, "Test String" (11
                // bytes) becomes one 16-byte block, while input that is already a multiple of 16
                // gets no extra block.
                rijndaelManaged.Padding = PaddingMode.Zeros;

                ICryptoTransform cryptoTransform = rijndaelManaged.CreateEncryptor();
                byte[] encryptTextBytes = cryptoTransform.TransformFinalBlock(plainTextBytes2Encrypt, 0, plainTextBytes2Encrypt.Length);

                string base64EncryptText = Convert.ToBase64String(encryptTextBytes, 0, encryptTextBytes.Length);
                return base64EncryptText;
            }
            catch (Exception e)
            {
                log.Error("AES加密异常：", e);
                throw e;
            }
        }

        /// <summary>
        /// AES解密
        /// </summary>
        /// <param name="base64Text2Decrypt">经base64处理后的待解密字符串</param>
        /// <param name="key">密钥</param>
        /// <param name="iv">加密向量iv</param>
        /// <returns>解密后的明文字符串</returns>
        protected internal static string decrypt(string base64Text2Decrypt, string key, string iv)
        {
            try
            {
                //检查参数合法性
                if (key == null || key.Length != 16 || iv == null || iv.Length != 16)
                {
                    throw new Exception("key/iv长度必须为16！");
                }
                byte[] keyBytes = Encoding.UTF8.GetBytes(key);
                byte[] ivBytes = Encoding.UTF8.GetBytes(iv);
                byte[] encryptTextBytes = Convert.FromBase64String(base64Text2Decrypt);

                RijndaelManaged rijndaelManaged = new RijndaelManaged();
                rijndaelManaged.Key = keyBytes;
                rijndaelManaged.IV = ivBytes;
                rijndaelManaged.Mode = CipherMode.CBC;
                rijndaelManaged.Padding = PaddingMode.Zeros;

                ICryptoTransform cryptoTransform = rijndaelManaged.CreateDecryptor();
                // Zero padding cannot be told apart from data, so the output keeps the padded
                // length. The TrimEnd below also strips any '\0' characters that really ended the
                // plaintext.
                byte[] plainTextBytes = cryptoTransform.TransformFinalBlock(encryptTextBytes, 0, encryptTextBytes.Length);

                //去掉Zeros填充补上的0字节，还原加密前的文本
                return Encoding.UTF8.GetString(plainTextBytes).TrimEnd('\0');
            }
            catch (Exception e)
            {
                log.Error("AES解密异常：", e);
                throw e;
            }
        }

        /// <summary>
        /// 获取一个由Number以及大小写英文字母组成的随机16位字符串
        /// </summary>
        /// <returns></returns>
        protected internal static string getRandom16LengthString()
        {
            int codeCount = 16;//最多16位
            byte[] bytes = new byte[codeCount];
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            rng.GetBytes(bytes);
            // The first += treats null as empty, so the result is just the 16 chosen characters.
            string str = null;//null:未赋值状态
            string str_scope = "ABCDEFGHJKLMNOPQRSTUVWXYZabcdefghijklmnoprstuvwxyz0123456789@*$%&";
            for (int i = 0; i < codeCount; i++)
            {
                // str_scope has 65 characters, so the index is byte % 64 and runs from 0 to 63;
                // the last character '&' is never picked. Each of the other 64 characters comes
                // from exactly 4 of the 256 byte values. For example, byte 200 gives 200 % 64 = 8,
                // which is 'J'.
                str += str_scope.Substring(bytes[i] % (str_scope.Length - 1), 1);
            }
            return str;
        }

        /// <summary>
        /// 测试
        /// </summary>
        protected internal static void test()
        {
            string base64EncryptText = encrypt("Test String", "1234567812345678", "1234567812345678");
            Console.WriteLine(base64EncryptText);

            string plainText = decrypt("2fbwW9+8vPId2/foafZq6Q==", "1234567812345678", "1234567812345678");
            Console.WriteLine(plainText);

            // Blocks waiting for console input, so this only suits a console host.
            Console.Read();
        }
    }
}
