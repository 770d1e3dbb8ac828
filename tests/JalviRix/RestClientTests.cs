/*
 * Tests HWRestClient, the singleton REST client, against TestHttpServer handlers and a
 * RunningPublishServer. Every handler answers /s/info with server information. That answer's
 * needEncryptRequest flag decides whether the client encrypts its requests, and its public key
 * decides which key checks signed answers. Other paths echo back what arrived. The tests cover
 * verbs and placeholder filling, fault and network errors, form posts, cookies, and encryption in
 * both directions. AnswerEncrypted and DecryptRequestBody perform the server's side of the
 * encrypted format.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using JalviRix;
using JalviRix.bean;
using JalviRix.common;
using JalviRix.core.rest;
using JalviRix.fault;
using JalviRix.security;
using JalviRix.security.aes;
using JalviRix.security.rsa;
using Newtonsoft.Json;
using Xunit;

namespace Tests.JalviRix
{
    public class RestClientTests
    {
        /// <summary>
        /// Server information that asks for no encryption and gives an empty public key.
        /// </summary>
        private const string PlainServerInfo = "{\"serverTime\":1,\"needEncryptRequest\":false,\"publicKey4URLSafe\":\"\"}";

        /// <summary>
        /// The shape of every echo answer, which the client deserializes as its result type.
        /// </summary>
        public class Echo
        {
            public string method { get; set; }
            public string path { get; set; }
            public string body { get; set; }
            public string cookie { get; set; }
            public string requestedWith { get; set; }
        }

        /// <summary>
        /// The path is passed in rather than read, so the encryption test can echo the decrypted
        /// URI. A missing Cookie header becomes "", so tests can compare against an empty string.
        /// </summary>
        private static void AnswerEcho(HttpListenerContext context, string path, string body)
        {
            TestHttpServer.Answer(context, JsonConvert.SerializeObject(new Echo
            {
                method = context.Request.HttpMethod,
                path = path,
                body = body,
                cookie = context.Request.Headers["Cookie"] ?? "",
                requestedWith = context.Request.Headers["X-Requested-With"]
            }));
        }

        private static TestHttpServer EchoServer()
        {
            return new TestHttpServer(context =>
            {
                if (context.Request.Url.AbsolutePath == "/s/info")
                {
                    TestHttpServer.Answer(context, PlainServerInfo);
                    return;
                }
                if (context.Request.Url.AbsolutePath == "/login")
                {
                    // Only /login sets the session cookie, which later requests to the same server
                    // should send back.
                    context.Response.AppendHeader("Set-Cookie", "session=42; path=/");
                }
                AnswerEcho(context, context.Request.Url.PathAndQuery, TestHttpServer.Body(context));
            });
        }

        [Fact]
        public void EachVerbSendsItsBodyToTheFilledUri()
        {
            using (TestHttpServer server = EchoServer())
            {
                var client = HWRestClient.getInstance();
                Placeholder id = new Placeholder { name = "id", value = "7" };

                // {id} and {full} are filled from the placeholders, one of them in the query
                // string. The same id placeholder is reused across the calls.
                Echo get = client.ExecuteGet4Json<Echo>(server.Url, "/items/{id}?full={full}", id, new Placeholder { name = "full", value = "yes" });
                Echo getAsync = client.ExecuteGet4JsonAsync<Echo>(server.Url, "/items/{id}", new NetParam(), id).Result;
                Echo post = client.ExecutePost4Json<Echo>(server.Url, new { name = "a" }, "/items");
                Echo postAsync = client.ExecutePost4JsonAsync<Echo>(server.Url, new { name = "b" }, "/items/{id}", new NetParam(), id).Result;
                Echo put = client.ExecutePut4JsonAsync<Echo>(server.Url, new { name = "c" }, "/items/{id}", id).Result;
                Echo delete = client.ExecuteDelete4Json<Echo>(server.Url, "/items/{id}", id);

                // GET requests carry the X-Requested-With header RestSharpHttpRequest.
                Assert.Equal("GET /items/7?full=yes RestSharpHttpRequest", get.method + " " + get.path + " " + get.requestedWith);
                Assert.Equal("GET /items/7", getAsync.method + " " + getAsync.path);
                Assert.Equal("POST /items {\"name\":\"a\"}", post.method + " " + post.path + " " + post.body);
                Assert.Equal("POST /items/7 {\"name\":\"b\"}", postAsync.method + " " + postAsync.path + " " + postAsync.body);
                Assert.Equal("PUT /items/7 {\"name\":\"c\"}", put.method + " " + put.path + " " + put.body);
                Assert.Equal("DELETE /items/7", delete.method + " " + delete.path);
            }
        }

        [Fact]
        public void PlaceholdersMustMatchTheUri()
        {
            var client = HWRestClient.getInstance();

            // Each call must fail with the exact type Exception while the URI is checked: {y} left
            // unfilled, a placeholder {x} the URI lacks, and a blank URI.
            Exception unfilled = Assert.Throws<Exception>(() => client.ExecuteGet4Json<Echo>("http://127.0.0.1:1", "/a/{x}/{y}", new Placeholder { name = "x", value = "1" }));
            Exception unknown = Assert.Throws<Exception>(() => client.ExecuteGet4Json<Echo>("http://127.0.0.1:1", "/a", new Placeholder { name = "x", value = "1" }));
            Exception empty = Assert.Throws<Exception>(() => client.ExecuteGet4Json<Echo>("http://127.0.0.1:1", " "));

            Assert.Contains("{y}占位符未赋值", unfilled.Message);
            Assert.Contains("{x}的占位符赋值", unknown.Message);
            Assert.Equal("URI资源不能为空值！", empty.Message);
        }

        [Fact]
        public void AFaultHeaderBecomesHWFaultException()
        {
            using (RunningPublishServer server = new RunningPublishServer())
            {
                // The PublishServer reports the unpublished product 99 in a fault header. The
                // client must turn it into a WarnNotice fault carrying the server's message.
                HWFaultException fault = Assert.Throws<HWFaultException>(() => HWRestClient.getInstance().ExecuteGet4Json<Echo>(server.Url,
                    "/common/softPublishVersion/{productId}/0.0.0/64/youke", new Placeholder { name = "productId", value = "99" }));

                Assert.Equal(HWFaultName.WarnNotice, fault.FaultName);
                Assert.Equal("Product 99 is not published.", fault.FaultMessage);
            }
        }

        [Fact]
        public void AnErrorStatusWithoutAFaultHeaderIsAFault()
        {
            using (TestHttpServer server = new TestHttpServer(context =>
            {
                if (context.Request.Url.AbsolutePath != "/s/info")
                {
                    // /s/info still answers normally, so only the real request gets status 500,
                    // with an ordinary JSON body.
                    context.Response.StatusCode = 500;
                }
                TestHttpServer.Answer(context, context.Request.Url.AbsolutePath == "/s/info" ? PlainServerInfo : "{\"method\":\"GET\"}");
            }))
            {
                HWFaultException fault = Assert.Throws<HWFaultException>(() => HWRestClient.getInstance().ExecuteGet4Json<Echo>(server.Url, "/items"));

                Assert.Contains("500", fault.FaultMessage);
            }
        }

        [Fact]
        public void FormPostValuesArriveUnchanged()
        {
            // The handler sends the raw form body back, so the test parses exactly what was
            // posted. The value mixes &, =, +, % and a non-ASCII character, all of which must
            // survive encoding.
            using (TestHttpServer server = new TestHttpServer(context => TestHttpServer.Answer(context, TestHttpServer.Body(context))))
            using (HttpWebResponse response = HttpWebResponseUtil.CreatePostHttpResponse(server.Url + "/form",
                new Dictionary<string, string> { { "q", "a&b=c + 100% 中" }, { "n", "1" } }, 5000, null, Encoding.UTF8, null))
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                NameValueCollection form = HttpUtility.ParseQueryString(reader.ReadToEnd(), Encoding.UTF8);

                // Keys arrive in the order they were added, and the value decodes back unchanged.
                Assert.Equal(new[] { "q", "n" }, form.AllKeys);
                Assert.Equal("a&b=c + 100% 中", form["q"]);
            }
        }

        [Fact]
        public void ARequestThatNeverConnectsIsANetworkErrorAfterTheRetries()
        {
            // The port was found free and then released, so nothing accepts the connection.
            string closed = "http://127.0.0.1:" + TestHttpServer.FreePort();
            DateTime start = DateTime.Now;

            // One-second timeouts and a single retry.
            HWFaultException fault = Assert.Throws<HWFaultException>(() => HWRestClient.getInstance().ExecuteGet4Json<Echo>(closed, "/items",
                new NetParam { requestTimeout = 1000, responseTimeout = 1000, requestRetryTimes = 1 }));

            Assert.Equal(HWFaultName.NetworkError, fault.FaultName);
            // At least one second must pass, covering the wait before the retry.
            Assert.True(DateTime.Now - start >= TimeSpan.FromSeconds(1), "one retry waits a second");
        }

        [Fact]
        public void ClearingTheCookieContainerDropsTheDomainCookies()
        {
            using (TestHttpServer server = EchoServer())
            {
                var client = HWRestClient.getInstance();

                // The singleton keeps cookies per domain between calls, so /whoami sees the
                // session from /login until the container for that URL is cleared.
                client.ExecuteGet4Json<Echo>(server.Url, "/login");
                Assert.Equal("session=42", client.ExecuteGet4Json<Echo>(server.Url, "/whoami").cookie);
                client.ClearCookieContainer(server.Url);
                Assert.Equal("", client.ExecuteGet4Json<Echo>(server.Url, "/whoami").cookie);
            }
        }

        [Fact]
        public void WhenTheServerAsksForItTheUriAndBodyAreEncrypted()
        {
            // The server's key pair: as used below, Key is the public XML key and Value the
            // private one.
            KeyValuePair<string, string> serverKeys = RSAUtil4CS.createRSAKey4DotNet(1024);
            // The client expects the public key in Java form, encoded as URL-safe base64.
            string publicKey4URLSafe = URLSafeBase64Util.encodeBase64String2SafeUrl(RSAUtil4CS.convertPublicKeyDotNet2Java(serverKeys.Key));
            using (TestHttpServer server = new TestHttpServer(context =>
            {
                string path = context.Request.Url.AbsolutePath;
                if (path == "/s/info")
                {
                    TestHttpServer.Answer(context, "{\"serverTime\":1,\"needEncryptRequest\":true,\"publicKey4URLSafe\":\"" + publicKey4URLSafe + "\"}");
                    return;
                }
                // An encrypted request's path is "/hwapi=" followed by the RSA-encrypted URI in
                // URL-safe base64. The decrypted URI, with placeholders already filled, is echoed
                // as the path.
                string uri = RSAUtil4CS.decrypt(serverKeys.Value, URLSafeBase64Util.decodeBase64SafeUrl2Base64String(path.Substring("/hwapi=".Length)));
                AnswerEcho(context, uri, DecryptRequestBody(TestHttpServer.Body(context), serverKeys.Value));
            }))
            {
                Echo post = HWRestClient.getInstance().ExecutePost4Json<Echo>(server.Url, new { name = "secret" }, "/items/{id}", new Placeholder { name = "id", value = "7" });

                // After decryption, the echo shows the client's original method, URI and body.
                Assert.Equal("POST /items/7 {\"name\":\"secret\"}", post.method + " " + post.path + " " + post.body);
            }
        }

        [Fact]
        public void AnEncryptedAnswerIsCheckedWithTheServerInfoKeyNotWithTheKeyItCarries()
        {
            // Two unrelated key pairs; /s/info announces only serverKeys.
            KeyValuePair<string, string> serverKeys = RSAUtil4CS.createRSAKey4DotNet(1024);
            KeyValuePair<string, string> otherKeys = RSAUtil4CS.createRSAKey4DotNet(1024);
            using (TestHttpServer server = new TestHttpServer(context =>
            {
                string path = context.Request.Url.AbsolutePath;
                if (path == "/s/info")
                {
                    // Request encryption is off, but the public key is still given, and answers
                    // are checked against it.
                    TestHttpServer.Answer(context, "{\"serverTime\":1,\"needEncryptRequest\":false,\"publicKey4URLSafe\":\"" + JavaKey4URLSafe(serverKeys.Key) + "\"}");
                    return;
                }
                // /genuine is signed with the announced key. /forged is signed with another key
                // whose public half travels in its own headers.
                AnswerEncrypted(context, "{\"method\":\"GET\"}", path == "/genuine" ? serverKeys : otherKeys);
            }))
            {
                Assert.Equal("GET", HWRestClient.getInstance().ExecuteGet4Json<Echo>(server.Url, "/genuine").method);
                // The forged answer must be rejected even though the key it carries matches its
                // signature.
                Assert.ThrowsAny<Exception>(() => HWRestClient.getInstance().ExecuteGet4Json<Echo>(server.Url, "/forged"));
            }
        }

        private static string JavaKey4URLSafe(string xmlPublicKey)
        {
            return URLSafeBase64Util.encodeBase64String2SafeUrl(RSAUtil4CS.convertPublicKeyDotNet2Java(xmlPublicKey));
        }

        /// <summary>
        /// What an encrypting server answers: "HWResponseBody" + RSA-encrypted AES key + "=" + AES-encrypted body,
        /// "#" + its signature, the X-S-RCode check value and its public key in two halves in X-S-Public and X-S-Key.
        /// </summary>
        private static void AnswerEncrypted(HttpListenerContext context, string json, KeyValuePair<string, string> signerKeys)
        {
            // The random 16-character string is passed as both AES key arguments. It is
            // RSA-encrypted with the client public key from HWHTTPSecurityConfig.
            string key = AESUitl4CS.getRandom16LengthString();
            string signedPart = "HWResponseBody"
                + URLSafeBase64Util.encodeBase64String2SafeUrl(RSAUtil4CS.encrypt(HWHTTPSecurityConfig.clientXmlPublicKey, key)) + "="
                + URLSafeBase64Util.encodeBase64String2SafeUrl(AESUitl4CS.encrypt(json, key, key));
            // X-S-RCode is the client instance id and the MD5 of the AES key followed by that id,
            // joined by "#", then base64 and URL-safe encoded.
            string instanceId = HWRestExecutor.HWREST_CLIENT_INSTANCE_ID;
            string signerKey = JavaKey4URLSafe(signerKeys.Key);
            context.Response.AppendHeader("X-S-RCode", URLSafeBase64Util.encodeBase64String2SafeUrl(Convert.ToBase64String(Encoding.UTF8.GetBytes(
                instanceId + "#" + HWStringUtil.getMD5String(Encoding.UTF8, key + instanceId)))));
            // The signer's public key is split at half its length, and the halves are prefixed "H"
            // and "W" in the two headers.
            context.Response.AppendHeader("X-S-Public", "H" + signerKey.Substring(0, signerKey.Length / 2));
            context.Response.AppendHeader("X-S-Key", "W" + signerKey.Substring(signerKey.Length / 2));
            // The signature covers only signedPart and is appended after "#".
            TestHttpServer.Answer(context, signedPart + "#" + URLSafeBase64Util.encodeBase64String2SafeUrl(RSAUtil4CS.sign(signerKeys.Value, signedPart)));
        }

        /// <summary>
        /// What the server does with "HWRequestBody" + RSA-encrypted AES key + "=" + AES-encrypted body.
        /// </summary>
        internal static string DecryptRequestBody(string body, string serverXmlPrivateKey)
        {
            // Fails the test unless the client used the encrypted body format.
            Assert.StartsWith("HWRequestBody", body);
            // parts[0] is the key and parts[1] the body, so neither encoded part may contain "=".
            string[] parts = body.Substring("HWRequestBody".Length).Split('=');
            string key = RSAUtil4CS.decrypt(serverXmlPrivateKey, URLSafeBase64Util.decodeBase64SafeUrl2Base64String(parts[0]));
            // The decrypted AES key is passed twice, as in AnswerEncrypted.
            return AESUitl4CS.decrypt(URLSafeBase64Util.decodeBase64SafeUrl2Base64String(parts[1]), key, key);
        }
    }
}
