/*
 * Builds and sends HttpWebRequest GET and POST requests and hands back the live HttpWebResponse,
 * which the caller must dispose. GET requests also carry identification headers built from the
 * client public key in HWHTTPSecurityConfig and the client instance id from HWRestExecutor. POST
 * requests send form-encoded parameters and, for https URLs, install a process-wide certificate
 * validation callback. Both methods fall back to a fixed default user agent when none is passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using JalviRix.security;

namespace JalviRix.common
{
    /// <summary>
    /// 获得HttpWebResponse的工具类。
    /// </summary>
    internal class HttpWebResponseUtil
    {
        //默认userAgent
        private static readonly string DefaultUserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; SV1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";

        /// <summary>
        ///     执行HTTP GET请求。
        /// </summary>
        /// <param name="url">请求地址</param>
        /// <param name="timeout">请求超时时间</param>
        /// <param name="userAgent">请求的客户端浏览器信息</param>
        /// <param name="cookies">随同HTTP请求发送的Cookie信息，如果不需要身份验证可以为空</param>
        /// <returns>HttpWebRequest对象</returns>
        public static HttpWebResponse CreateGetHttpResponse(string url, int? timeout, string userAgent, CookieCollection cookies)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException("url");
            }
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            request.Method = "GET";
            // Set first as the default so that a non-empty userAgent argument can overwrite it
            // just below.
            request.UserAgent = DefaultUserAgent;

            if (!string.IsNullOrEmpty(userAgent))
            {
                request.UserAgent = userAgent;
            }
            if (timeout.HasValue)
            {
                // HttpWebRequest.Timeout is in milliseconds; with no value the framework default
                // stays in place.
                request.Timeout = timeout.Value;
            }
            if (cookies != null)
            {
                // A fresh container per request, so cookies from one call never carry over into
                // another.
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(cookies);
            }

            //增加客户端公钥头信息。
            string pubKeyStr = URLSafeBase64Util.encodeBase64String2SafeUrl(HWHTTPSecurityConfig.clientPublicKey);

            // The URL-safe key string is split into two halves that travel in two separate
            // headers.
            int pubKeyStrLength = pubKeyStr.Length;

            // Integer division puts any extra character in the second half: an 11-character key
            // gives Substring(0, 5) and Substring(5, 6).
            int middlePos = pubKeyStrLength / 2;

            // Headers.Add with a single name:value string takes the name before the colon, so this
            // sends header X-C-Public with value H plus the first half, and the next line sends
            // X-C-Key with W plus the second half.
            request.Headers.Add("X-C-Public:H" + pubKeyStr.Substring(0, middlePos));
            request.Headers.Add("X-C-Key:W" + pubKeyStr.Substring(middlePos, pubKeyStrLength - middlePos));
            request.Headers.Add("X-C-RCode", JalviRix.core.rest.HWRestExecutor.HWREST_CLIENT_INSTANCE_ID);
            request.Headers.Add("X-Requested-With", "RestSharpHttpRequest");
            // GetResponse sends the request synchronously and throws WebException on error status
            // codes or a timeout instead of returning a response.
            return request.GetResponse() as HttpWebResponse;
        }

        /// <summary>
        ///     创建POST方式的HTTP请求
        /// </summary>
        /// <param name="url">请求的URL</param>
        /// <param name="parameters">随同请求POST的参数名称及参数值字典</param>
        /// <param name="timeout">请求的超时时间</param>
        /// <param name="userAgent">请求的客户端浏览器信息，可以为空</param>
        /// <param name="requestEncoding">发送HTTP请求时所用的编码</param>
        /// <param name="cookies">随同HTTP请求发送的Cookie信息，如果不需要身份验证可以为空</param>
        /// <returns>HttpWebRequest</returns>
        public static HttpWebResponse CreatePostHttpResponse(string url, IDictionary<string, string> parameters, int? timeout, string userAgent, Encoding requestEncoding, CookieCollection cookies)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException("url");
            }
            if (requestEncoding == null)
            {
                throw new ArgumentNullException("requestEncoding");
            }
            HttpWebRequest request = null;
            //如果是发送HTTPS请求
            if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
            {
                // This assignment replaces the validation callback for every request in the
                // process, not only this one.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
                request = WebRequest.Create(url) as HttpWebRequest;
                // HTTPS POST requests go out as HTTP/1.0.
                request.ProtocolVersion = HttpVersion.Version10;
            }
            else
            {
                request = WebRequest.Create(url) as HttpWebRequest;
            }
            request.Method = "POST";
            // The form content type is set even when no body is written below.
            request.ContentType = "application/x-www-form-urlencoded";

            if (!string.IsNullOrEmpty(userAgent))
            {
                request.UserAgent = userAgent;
            }
            else
            {
                request.UserAgent = DefaultUserAgent;
            }

            if (timeout.HasValue)
            {
                request.Timeout = timeout.Value;
            }
            if (cookies != null)
            {
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(cookies);
            }
            //如果需要POST数据
            if (!(parameters == null || parameters.Count == 0))
            {
                // Keys and values are URL-encoded in requestEncoding and joined as a=1&b=2, so
                // values containing &, =, +, % or spaces reach the server unchanged.
                StringBuilder buffer = new StringBuilder();
                // i marks the first pair so only later pairs get a leading '&'; a dictionary
                // holding a→1 and b→2 becomes a=1&b=2, in the dictionary's enumeration order.
                int i = 0;
                foreach (string key in parameters.Keys)
                {
                    if (i > 0)
                    {
                        buffer.AppendFormat("&{0}={1}", HttpUtility.UrlEncode(key, requestEncoding), HttpUtility.UrlEncode(parameters[key], requestEncoding));
                    }
                    else
                    {
                        buffer.AppendFormat("{0}={1}", HttpUtility.UrlEncode(key, requestEncoding), HttpUtility.UrlEncode(parameters[key], requestEncoding));
                    }
                    i++;
                }
                // The encoded text is turned into bytes with the same requestEncoding, and
                // disposing the request stream completes the body before GetResponse is called.
                byte[] data = requestEncoding.GetBytes(buffer.ToString());
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            // With null or empty parameters the POST is sent with no body at all.
            return request.GetResponse() as HttpWebResponse;
        }

        /// <summary>
        /// Https请求的证书有效性检查
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // A certificate is accepted only when the framework reported no SSL policy errors.
            return errors == System.Net.Security.SslPolicyErrors.None;
        }

    }
}
