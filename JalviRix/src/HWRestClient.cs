/*
 * Sends JSON REST calls (GET, DELETE, POST, PUT) to a named server and returns the response
 * deserialized as T. Each verb method builds a request through HWRestExecutor.initRestRequest and
 * sets the HTTP method. It then hands the request to HWRestExecutor.ExecuteWithRetry, using either
 * the executor's default timeouts and retry count or those carried by a NetParam. POST and PUT
 * first look up the server's info in HWHTTPSecurity; when that info asks for encrypted requests,
 * the body is serialized to JSON, encrypted with the server's public key and sent as the raw body.
 * Each Async variant wraps its synchronous counterpart in Task.Run, so the network call still
 * blocks a thread-pool thread.
 */
using JalviRix.bean;
using JalviRix.common;
using JalviRix.core;
using JalviRix.core.rest;
using JalviRix.security;
using JalviRix.security.rsa;
using System;
using System.Threading.Tasks;

namespace JalviRix
{
    public class HWRestClient : IHWRestClient
    {
        /// <summary>
        /// Shared instance handed out by getInstance; the public default constructor still lets
        /// callers create other instances.
        /// </summary>
        private static IHWRestClient myHWRestClient = new HWRestClient();

        /// <summary>
        /// GET with the executor's default request timeout, response timeout and retry count.
        /// </summary>
        public T ExecuteGet4Json<T>(string serverDomainName, string resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            var restRequest = HWRestExecutor.initRestRequest(serverDomainName, resource4URI, placeholders4URI);
            restRequest.Method = RestSharp.Method.GET;
            return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, restRequest, HWRestExecutor.REQUEST_TIMEOUT, HWRestExecutor.RESPONSE_TIMEOUT, HWRestExecutor.REQUEST_RETRY_TIME);
        }

        public T ExecuteGet4Json<T>(string serverDomainName, string resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new()
        {
            var restRequest = HWRestExecutor.initRestRequest(serverDomainName, resource4URI, placeholders4URI);
            restRequest.Method = RestSharp.Method.GET;
            // A null NetParam falls back to the defaults, so this overload then behaves exactly
            // like the one without NetParam.
            if (netParam == null)
            {
                return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, restRequest, HWRestExecutor.REQUEST_TIMEOUT, HWRestExecutor.RESPONSE_TIMEOUT, HWRestExecutor.REQUEST_RETRY_TIME);
            }
            else
            {
                return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, restRequest, netParam.requestTimeout, netParam.responseTimeout, netParam.requestRetryTimes);
            }
        }

        public Task<T> ExecuteGet4JsonAsync<T>(string serverDomainName, string resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            // Runs the synchronous GET on the thread pool; any exception it throws surfaces when
            // the returned task is awaited.
            return Task.Run(() => this.ExecuteGet4Json<T>(serverDomainName, resource4URI, placeholders4URI));
        }

        public Task<T> ExecuteGet4JsonAsync<T>(string serverDomainName, string resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new()
        {
            return Task.Run(() => this.ExecuteGet4Json<T>(serverDomainName, resource4URI, netParam, placeholders4URI));
        }

        /// <summary>
        /// DELETE sends no body and always uses the default timeouts and retry count.
        /// </summary>
        public T ExecuteDelete4Json<T>(string serverDomainName, string resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            var restRequest = HWRestExecutor.initRestRequest(serverDomainName, resource4URI, placeholders4URI);
            restRequest.Method = RestSharp.Method.DELETE;
            return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, restRequest, HWRestExecutor.REQUEST_TIMEOUT, HWRestExecutor.RESPONSE_TIMEOUT, HWRestExecutor.REQUEST_RETRY_TIME);
        }

        public Task<T> ExecuteDelete4JsonAsync<T>(string serverDomainName, string resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            return Task.Run(() => this.ExecuteDelete4Json<T>(serverDomainName, resource4URI, placeholders4URI));
        }

        public T ExecutePost4Json<T>(string serverDomainName, Object obj4RequestBody, string resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            var restRequest = HWRestExecutor.initRestRequest(serverDomainName, resource4URI, placeholders4URI);
            restRequest.Method = RestSharp.Method.POST;

            // When no server info is found for the domain, the body goes out as plain JSON, the
            // same as when encryption is not required.
            var serverInfo = HWHTTPSecurity.getServerInfo(serverDomainName);
            if (serverInfo == null || !serverInfo.needEncryptRequest)
            {
                restRequest.AddJsonBody(obj4RequestBody);
            }
            else
            {
                //convert the request body to json
                string jsonRequestBody = restRequest.JsonSerializer.Serialize(obj4RequestBody);
                // The stored public key is URL-safe Base64; it is decoded to standard Base64 and
                // then passed through convertPublicKeyJava2DotNet to get the key string that
                // encryptRequestBody takes.
                string rsaPublicKeyStr = RSAUtil4CS.convertPublicKeyJava2DotNet(URLSafeBase64Util.decodeBase64SafeUrl2Base64String(serverInfo.publicKey4URLSafe));
                string base64EncodedRequestBody = HWHTTPSecurity.encryptRequestBody(jsonRequestBody, rsaPublicKeyStr);
                // The encrypted string is sent as the raw body under a JSON content type, so the
                // server must decrypt it before it can parse the JSON.
                restRequest.AddParameter("application/json;charset=UTF-8", base64EncodedRequestBody, RestSharp.ParameterType.RequestBody);
            }

            return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, restRequest, HWRestExecutor.REQUEST_TIMEOUT, HWRestExecutor.RESPONSE_TIMEOUT, HWRestExecutor.REQUEST_RETRY_TIME);
        }

        /// <summary>
        /// Repeats the body handling of the overload above; any change to the encryption steps has
        /// to be made in both POST overloads and in PUT.
        /// </summary>
        public T ExecutePost4Json<T>(string serverDomainName, Object obj4RequestBody, string resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new()
        {
            var restRequest = HWRestExecutor.initRestRequest(serverDomainName, resource4URI, placeholders4URI);
            restRequest.Method = RestSharp.Method.POST;

            var serverInfo = HWHTTPSecurity.getServerInfo(serverDomainName);
            if (serverInfo == null || !serverInfo.needEncryptRequest)
            {
                restRequest.AddJsonBody(obj4RequestBody);
            }
            else
            {
                //convert the request body to json
                string jsonRequestBody = restRequest.JsonSerializer.Serialize(obj4RequestBody);
                string rsaPublicKeyStr = RSAUtil4CS.convertPublicKeyJava2DotNet(URLSafeBase64Util.decodeBase64SafeUrl2Base64String(serverInfo.publicKey4URLSafe));
                string base64EncodedRequestBody = HWHTTPSecurity.encryptRequestBody(jsonRequestBody, rsaPublicKeyStr);
                restRequest.AddParameter("application/json;charset=UTF-8", base64EncodedRequestBody, RestSharp.ParameterType.RequestBody);
            }

            // The body is fully prepared before this check, so the NetParam only picks the
            // timeouts and retry count, never the encryption path.
            if (netParam == null)
            {
                return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, restRequest, HWRestExecutor.REQUEST_TIMEOUT, HWRestExecutor.RESPONSE_TIMEOUT, HWRestExecutor.REQUEST_RETRY_TIME);
            }
            else
            {
                return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, restRequest, netParam.requestTimeout, netParam.responseTimeout, netParam.requestRetryTimes);
            }
        }

        /// <summary>
        /// Async POST using default network settings; the body object is serialized only when the
        /// task runs, so changes made to it before then are sent.
        /// </summary>
        public Task<T> ExecutePost4JsonAsync<T>(string serverDomainName, Object obj4RequestBody, string resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            return Task.Run(() => this.ExecutePost4Json<T>(serverDomainName, obj4RequestBody, resource4URI, placeholders4URI));
        }

        public Task<T> ExecutePost4JsonAsync<T>(string serverDomainName, Object obj4RequestBody, string resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new()
        {
            // As the overload above, but with the NetParam passed through; a null NetParam again
            // means defaults.
            return Task.Run(() => this.ExecutePost4Json<T>(serverDomainName, obj4RequestBody, resource4URI, netParam, placeholders4URI));
        }

        /// <summary>
        /// PUT follows the same plain-or-encrypted body logic as POST but has no NetParam overload,
        /// so it always uses the default settings.
        /// </summary>
        public T ExecutePut4Json<T>(string serverDomainName, Object obj4RequestBody, string resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            var restRequest = HWRestExecutor.initRestRequest(serverDomainName, resource4URI, placeholders4URI);
            restRequest.Method = RestSharp.Method.PUT;

            var serverInfo = HWHTTPSecurity.getServerInfo(serverDomainName);
            if (serverInfo == null || !serverInfo.needEncryptRequest)
            {
                restRequest.AddJsonBody(obj4RequestBody);
            }
            else
            {
                //convert the request body to json
                string jsonRequestBody = restRequest.JsonSerializer.Serialize(obj4RequestBody);
                string rsaPublicKeyStr = RSAUtil4CS.convertPublicKeyJava2DotNet(URLSafeBase64Util.decodeBase64SafeUrl2Base64String(serverInfo.publicKey4URLSafe));
                string base64EncodedRequestBody = HWHTTPSecurity.encryptRequestBody(jsonRequestBody, rsaPublicKeyStr);
                restRequest.AddParameter("application/json;charset=UTF-8", base64EncodedRequestBody, RestSharp.ParameterType.RequestBody);
            }

            return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, restRequest, HWRestExecutor.REQUEST_TIMEOUT, HWRestExecutor.RESPONSE_TIMEOUT, HWRestExecutor.REQUEST_RETRY_TIME);
        }

        public Task<T> ExecutePut4JsonAsync<T>(string serverDomainName, Object obj4RequestBody, string resource4URI, params Placeholder[] placeholders4URI) where T : new()
        {
            return Task.Run(() => this.ExecutePut4Json<T>(serverDomainName, obj4RequestBody, resource4URI, placeholders4URI));
        }

        /// <summary>
        /// Sends a request the caller has already built; no method, body or encryption is applied
        /// here, only the default retry and timeout settings.
        /// </summary>
        public T Execute<T>(string serverDomainName, RestSharp.RestRequest request) where T : new()
        {
            return HWRestExecutor.ExecuteWithRetry<T>(serverDomainName, request, HWRestExecutor.REQUEST_TIMEOUT, HWRestExecutor.RESPONSE_TIMEOUT, HWRestExecutor.REQUEST_RETRY_TIME);
        }

        public Task<T> ExecuteAsync<T>(string serverDomainName, RestSharp.RestRequest request) where T : new()
        {
            // Same thread-pool wrapping as the other Async methods; the request object should not
            // be changed until the task finishes.
            return Task.Run(() => this.Execute<T>(serverDomainName, request));
        }

        /// <summary>
        /// Delegates to the executor, which clears the stored cookies for the given server domain
        /// name only.
        /// </summary>
        public void ClearCookieContainer(string serverDomainName)
        {
            HWRestExecutor.clearCookieContainer(serverDomainName);
        }

        /// <summary>
        /// Returns the shared instance created in the static field initializer.
        /// </summary>
        public static IHWRestClient getInstance()
        {
            return myHWRestClient;
        }
    }
}
