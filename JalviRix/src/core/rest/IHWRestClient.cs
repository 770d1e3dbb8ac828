/*
 * Declares a REST client contract. Each HTTP verb has a blocking variant and a Task-returning
 * variant. Every call takes a server domain name and a resource URI with Placeholder arguments,
 * and yields a T, which must have a public parameterless constructor. GET and POST also have
 * overloads that add a NetParam. Execute and ExecuteAsync accept a prebuilt RestSharp RestRequest
 * for cases the verb helpers do not cover.
 */
using JalviRix.bean;
using RestSharp;
using System.Threading.Tasks;

namespace JalviRix.core.rest
{
    public interface IHWRestClient
    {
        /// <summary>
        /// GET 接口请求，json返回值
        /// </summary>
        T ExecuteGet4Json<T>(string serverDomainName, string resource4URI, params Placeholder[] placeholders4URI) where T : new();
        
        /// <summary>
        /// Same as the GET above, with a NetParam added. Because placeholders4URI is a params array
        /// it must remain the last parameter, so NetParam sits just before it.
        /// </summary>
        T ExecuteGet4Json<T>(string serverDomainName, string resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new();

        /// <summary>
        /// GET 接口请求，json返回值，异步
        /// </summary>
        Task<T> ExecuteGet4JsonAsync<T>(string serverDomainName, string resource4URI, params Placeholder[] placeholders4URI) where T : new();
        
        /// <summary>
        /// Async form of the NetParam GET. DELETE and PUT have no NetParam overload in this
        /// contract.
        /// </summary>
        Task<T> ExecuteGet4JsonAsync<T>(string serverDomainName, string resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new();

        /// <summary>
        /// DELETE 接口请求，json返回值
        /// </summary>
        T ExecuteDelete4Json<T>(string serverDomainName, string resource4URI, params Placeholder[] placeholders4URI) where T : new();

        /// <summary>
        /// DELETE 接口请求，json返回值，异步
        /// </summary>
        Task<T> ExecuteDelete4JsonAsync<T>(string serverDomainName, string resource4URI, params Placeholder[] placeholders4URI) where T : new();

        /// <summary>
        /// POST 接口请求，obj4RequestBody--请求体对象，json返回值
        /// </summary>
        T ExecutePost4Json<T>(string serverDomainName, object obj4RequestBody, string resource4URI, params Placeholder[] placeholders4URI) where T : new();


        /// <summary>
        /// In every POST and PUT signature the body object comes before the resource URI, unlike
        /// GET and DELETE. Positional callers must keep this order.
        /// </summary>
        T ExecutePost4Json<T>(string serverDomainName, object obj4RequestBody, string resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new();

        /// <summary>
        /// POST 接口请求，obj4RequestBody--请求体对象，json返回值，异步
        /// </summary>
        Task<T> ExecutePost4JsonAsync<T>(string serverDomainName, object obj4RequestBody, string resource4URI, params Placeholder[] placeholders4URI) where T : new();

        /// <summary>
        /// Async form of the NetParam POST, with the same parameter order as its blocking twin.
        /// </summary>
        Task<T> ExecutePost4JsonAsync<T>(string serverDomainName, object obj4RequestBody, string resource4URI, NetParam netParam, params Placeholder[] placeholders4URI) where T : new();

        /// <summary>
        /// PUT 接口请求，obj4RequestBody--请求体对象，json返回值
        /// </summary>
        T ExecutePut4Json<T>(string serverDomainName, object obj4RequestBody, string resource4URI, params Placeholder[] placeholders4URI) where T : new();

        /// <summary>
        /// PUT 接口请求，obj4RequestBody--请求体对象，json返回值，异步
        /// </summary>
        Task<T> ExecutePut4JsonAsync<T>(string serverDomainName, object obj4RequestBody, string resource4URI, params Placeholder[] placeholders4URI) where T : new();

        /// <summary>
        /// 执行请求
        /// </summary>
        T Execute<T>(string serverDomainName, RestRequest request) where T : new();

        /// <summary>
        /// 异步执行请求
        /// </summary>
        Task<T> ExecuteAsync<T>(string serverDomainName, RestRequest request) where T : new();

        /// <summary>
        /// Takes only a domain name, like the request methods. Any cookie state an implementation
        /// keeps is therefore addressed per server domain.
        /// </summary>
        void ClearCookieContainer(string serverDomainName);

    }

}
