/*
 * Public check of an RSA SHA-1 signature. vs converts a Base64 Java-style public key to .NET XML,
 * then verifies the Base64 signature over the UTF-8 text. Any empty argument or any exception
 * yields false, logged at Debug level, so callers never see an exception from it.
 */
using System;
using log4net;
using JalviRix.security.rsa;

namespace JalviRix.security
{
    public class HWRISec
    {
        /// <summary>
        /// log4net 获取日志对象
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 校验签名
        /// </summary>
        /// <param name="pubK4J">普通格式公钥Base64字符串</param>
        /// <param name="sr">已签名的明文字符串</param>
        /// <param name="b64S">经BASE64编码的数字签名</param>
        /// <returns>是否匹配</returns>
        public static bool vs(string pubK4J, string sr, string b64S)
        {
            try
            {
                if (string.IsNullOrEmpty(pubK4J) || string.IsNullOrEmpty(sr) || string.IsNullOrEmpty(b64S))
                {
                    log.Debug("无效值～");
                    return false;
                }
                // This conversion throws on a malformed key; the catch below turns that into
                // false.
                string publicKey = RSAUtil4CS.convertPublicKeyJava2DotNet(pubK4J);
                return RSAUtil4CS.verifySign(publicKey, sr, b64S);
            }
            catch (Exception e)
            {
                log.Debug("my god：", e);
                return false;
            }
        }
    }
}
