/*
 * Implements the client side of an encrypted HTTP exchange. A request body is AES-encrypted under
 * a fresh random 16-character key, and that key travels RSA-encrypted alongside it; a URL is
 * RSA-encrypted whole. A response is first checked by RSA signature. Its AES key is then recovered
 * with the client private key and tied to this client through the X-S-RCode header and
 * HWRestExecutor.HWREST_CLIENT_INSTANCE_ID before the body is decrypted. getServerInfo fetches a
 * server's /s/info once per domain and caches it in HWHTTPSecurityConfig.serverInfoMap.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Net;
using System.IO;
using log4net;
using JalviRix.core.rest;
using JalviRix.bean;
using JalviRix.common;
using JalviRix.security.aes;
using JalviRix.security.rsa;

namespace JalviRix.security
{
    internal class HWHTTPSecurity
    {
        /// <summary>
        /// log4net 获取日志对象
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 加密POST/PUT请求的请求体
        /// </summary>
        protected internal static string encryptRequestBody(string requestBody, string serverXmlPublicKey)
        {
            if (string.IsNullOrEmpty(requestBody) || string.IsNullOrEmpty(serverXmlPublicKey))
            {
                throw new Exception("HWHTTPSecurity异常：无效参数");
            }

            //处理请求体
            string key4BodyEncrypt = AESUitl4CS.getRandom16LengthString();

            // The same random string serves as both key and IV, so the receiver needs only the
            // RSA-decrypted key to rebuild both.
            string iv4BodyEncrypt = key4BodyEncrypt;

            string encryptRequestBody = AESUitl4CS.encrypt(requestBody, key4BodyEncrypt, iv4BodyEncrypt);

            string encryptKey = RSAUtil4CS.encrypt(serverXmlPublicKey, key4BodyEncrypt);

            // The result has the form safeKey=safeBody. decryptResponseBody splits the matching
            // response form on '=', so neither encoded part may contain '='.
            encryptRequestBody = URLSafeBase64Util.encodeBase64String2SafeUrl(encryptKey) + "=" + URLSafeBase64Util.encodeBase64String2SafeUrl(encryptRequestBody);

            encryptRequestBody = "HWRequestBody" + encryptRequestBody;//为了表明该请求体是需要服务器端处理的特殊格式

            return encryptRequestBody;
        }

        /// <summary>
        /// 加密请求的接口URL
        /// </summary>
        protected internal static string encryptRequestURL(string requestURL, string serverXmlPublicKey)
        {
            if (string.IsNullOrEmpty(requestURL) || string.IsNullOrEmpty(serverXmlPublicKey))
            {
                throw new Exception("HWHTTPSecurity异常：无效参数");
            }
            // The whole URL goes into a single RSA block with PKCS#1 v1.5 padding, so it must fit
            // the server key. For a 1024-bit key that is at most 117 UTF-8 bytes.
            string encryptRequestURL = RSAUtil4CS.encrypt(serverXmlPublicKey, requestURL);
            return "hwapi=" + URLSafeBase64Util.encodeBase64String2SafeUrl(encryptRequestURL);
        }

        /// <summary>
        /// 解密响应体文本数据
        /// </summary>
        protected internal static string decryptResponseBody(string responseBodyText2Decrypt,string clientXmlPrivateKey,string serverXmlPublicKey,string responseHeaderVal4X_S_RCode)
        {
            if (string.IsNullOrEmpty(responseBodyText2Decrypt) || string.IsNullOrEmpty(clientXmlPrivateKey) || string.IsNullOrEmpty(serverXmlPublicKey))
            {
                throw new Exception("HWHTTPSecurity异常：无效参数");
            }
            // Expected input: the "HWResponseBody" prefix plus safeKey=safeBody, then '#', then
            // the URL-safe signature over everything before the '#'.
            string[] responseBodyParam = responseBodyText2Decrypt.Split('#');
            if (responseBodyParam.Length != 2)
            {
                throw new Exception("HWHTTPSecurity异常：无效参数");
            }
            string signature4Check = URLSafeBase64Util.decodeBase64SafeUrl2Base64String(responseBodyParam[1]);
            // The signature is checked over the raw first part, prefix included, before anything
            // is decrypted. verifySign returns false instead of throwing, so malformed signatures
            // also stop here.
            bool isChecked = RSAUtil4CS.verifySign(serverXmlPublicKey, responseBodyParam[0], signature4Check);
            if (!isChecked)
            {
                throw new Exception("HWHTTPSecurity异常：非法操作，响应体签名校验失败！");
            }

            //校验X-S-RCode
            string[] keys = responseBodyParam[0].Split('=');
            // Substring(14) drops the 14-character "HWResponseBody" prefix, which this method
            // assumes is present. The rest is the RSA-encrypted AES key, opened with the client
            // private key.
            string key4ResponseBodyDecrypt = RSAUtil4CS.decrypt(clientXmlPrivateKey, URLSafeBase64Util.decodeBase64SafeUrl2Base64String(keys[0].Substring(14)));
            // The X-S-RCode header decodes to UTF-8 text of the form instanceId#hash. A value
            // without '#' leaves arrs with one element, and arrs[1] then throws.
            string[] arrs = Encoding.UTF8.GetString(Convert.FromBase64String(URLSafeBase64Util.decodeBase64SafeUrl2Base64String(responseHeaderVal4X_S_RCode))).Split('#');
            string dynamicServerClientInstanceId = arrs[0];
            string server_rCode = arrs[1];
            string client_rCodeStr = key4ResponseBodyDecrypt + dynamicServerClientInstanceId;
            // The server must send the MD5 of the AES key followed by the instance id. The client
            // recomputes it from the key it just decrypted; any difference rejects the response.
            if (!HWStringUtil.getMD5String(Encoding.UTF8, client_rCodeStr).Equals(server_rCode))
            {
                throw new Exception("HWHTTPSecurity异常：非法操作，X-S-RCode签名校验失败！");
            }
            // The instance id must also equal this process's HWREST_CLIENT_INSTANCE_ID, which ties
            // the response to a request from this client.
            if (!dynamicServerClientInstanceId.Equals(HWRestExecutor.HWREST_CLIENT_INSTANCE_ID))
            {
                throw new Exception("HWHTTPSecurity异常：非法操作，请求和响应不匹配！");
            }


            string iv4ResponseBodyDecrypt = key4ResponseBodyDecrypt;
            string responseBody4Decrypt = URLSafeBase64Util.decodeBase64SafeUrl2Base64String(keys[1]);
            string decodeResponseBody = AESUitl4CS.decrypt(responseBody4Decrypt, key4ResponseBodyDecrypt, iv4ResponseBodyDecrypt);

            // AESUitl4CS.decrypt has already removed the trailing zero padding; Trim also drops
            // any surrounding whitespace.
            return decodeResponseBody.Trim();
        }

        /// <summary>
        /// 获取服务器信息
        /// </summary>
        protected internal static ServerInfo getServerInfo(string serverDomainName)
        {
            ServerInfo serverInfo = null;
            // The name is normalised first, so the cache lookup and the protocol lookup use the
            // same key.
            serverDomainName = HWRestExecutor.handlerServerDomainName(serverDomainName);
            // The cache is keyed per domain. A failed fetch stores nothing, so the next call goes
            // to the network again.
            if (HWHTTPSecurityConfig.serverInfoMap.ContainsKey(serverDomainName))
            {
                serverInfo = HWHTTPSecurityConfig.serverInfoMap[serverDomainName];
            }
            else
            {
                Stream httpResponseStream = null;
                StreamReader httpResponseStreamReader = null;
                try
                {
                    //给服务器发送获取服务器信息的请求
                    string protocol = HWRestExecutor.serverDomainProtocolMap[serverDomainName];
                    // The protocol comes from HWRestExecutor.serverDomainProtocolMap, and its
                    // indexer throws for an unregistered domain. That failure, and any network,
                    // decryption or parse failure, ends in the catch below, and the caller gets
                    // null.
                    HttpWebResponse httpWebResponse = HttpWebResponseUtil.CreateGetHttpResponse(protocol + "://" + serverDomainName + "/s/info", 5000, null, null);
                    httpResponseStream = httpWebResponse.GetResponseStream();
                    httpResponseStreamReader = new StreamReader(httpResponseStream, Encoding.GetEncoding("UTF-8"));
                    string responseBodyText = httpResponseStreamReader.ReadToEnd();

                    //解析响应体文本
                    if (responseBodyText.StartsWith("HWResponseBody"))//HWResponseBody
                    {
                        //获取响应头X-S-Public+X-S-Key
                        string xs_public = httpWebResponse.Headers.Get("X-S-Public");
                        // Both key headers lose their first character before the two halves are
                        // joined into the server's Base64 public key. That key is then converted
                        // to the .NET XML form needed by the RSA helpers.
                        xs_public = xs_public.Substring(1);
                        string xs_key = httpWebResponse.Headers.Get("X-S-Key");
                        xs_key = xs_key.Substring(1);
                        //服务器公钥
                        string xs_public_key = URLSafeBase64Util.decodeBase64SafeUrl2Base64String(xs_public + xs_key);
                        string xmlPublicKey = RSAUtil4CS.convertPublicKeyJava2DotNet(xs_public_key);

                        //解密响应体文本
                        string xs_RCode = httpWebResponse.Headers.Get("X-S-RCode");
                        responseBodyText = decryptResponseBody(responseBodyText, HWHTTPSecurityConfig.clientXmlPrivateKey, xmlPublicKey, xs_RCode);

                    }
                    // Plain bodies arrive here as-is, encrypted ones after decryption. TryAdd
                    // keeps the first entry if another thread cached the same domain meanwhile.
                    serverInfo = HWJsonUtil.Deserialize<ServerInfo>(responseBodyText);
                    HWHTTPSecurityConfig.serverInfoMap.TryAdd(serverDomainName, serverInfo);
                }
                catch (Exception e)
                {
                    log.Error("获取服务器信息异常：",e);
                }
                finally
                {
                    // Closes the reader first, then the stream; either may still be null if the
                    // request failed early.
                    if (httpResponseStreamReader != null)
                        httpResponseStreamReader.Close();
                    if (httpResponseStream != null)
                        httpResponseStream.Close();
                }
            }
            return serverInfo;
        }

    }
}
