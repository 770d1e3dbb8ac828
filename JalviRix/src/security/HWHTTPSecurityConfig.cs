/*
 * Holds process-wide security state. It keeps a thread-safe ServerInfo cache keyed by server
 * domain and one client RSA key pair, generated when the type is first touched. The pair is kept
 * both as .NET XML strings and as Base64 Java-style encodings converted from them. Every request
 * in the process uses these same keys.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using JalviRix.security.rsa;
using JalviRix.bean;

namespace JalviRix.security
{
    internal class HWHTTPSecurityConfig
    {
        protected internal static ConcurrentDictionary<string, ServerInfo> serverInfoMap;

        static HWHTTPSecurityConfig()
        {
            serverInfoMap = new ConcurrentDictionary<string, ServerInfo>();

            // A new 1024-bit pair is made on each process start. The keys exist only in memory and
            // are never written out here.
            KeyValuePair<string, string> keyPair4ClientDotNet = RSAUtil4CS.createRSAKey4DotNet(1024);

            clientXmlPublicKey = keyPair4ClientDotNet.Key;//xmlPublicKey
            clientXmlPrivateKey = keyPair4ClientDotNet.Value;//xmlPrivateKey

            clientPublicKey = RSAUtil4CS.convertPublicKeyDotNet2Java(clientXmlPublicKey);
            clientPrivateKey = RSAUtil4CS.convertPrivateKeyDotNet2Java(clientXmlPrivateKey);
        }

        /// <summary>
        /// 客户端xml格式公钥
        /// </summary>
        protected internal static string clientXmlPublicKey { get; set; }

        /// <summary>
        /// 客户端xml格式私钥
        /// </summary>
        protected internal static string clientXmlPrivateKey { get; set; }

        /// <summary>
        /// 客户端普通生成模式公钥
        /// </summary>
        protected internal static string clientPublicKey { get; set; }

        /// <summary>
        /// 客户端普通生成模式私钥
        /// </summary>
        protected internal static string clientPrivateKey { get; set; }
    }
}
