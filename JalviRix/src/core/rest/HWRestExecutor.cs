/*
 * Builds and runs REST calls against servers through RestSharp, keeping one RestClient per
 * normalised domain. initRestRequest fills URI placeholders and adds identifying and client-key
 * headers. It also encrypts the URI when the server info asks for it and installs a hook that
 * decrypts marked response bodies. ExecuteWithRetry sends that request through
 * getSingletonRestClient and retries only on connectivity or transport errors.
 * handlerServerDomainName produces the shared key for restClientMap and serverDomainProtocolMap
 * and pins each domain to the protocol it was first used with.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using JalviRix;
using JalviRix.bean;
using JalviRix.common;
using JalviRix.fault;
using JalviRix.security;
using JalviRix.security.rsa;
using log4net;
using Newtonsoft.Json;
using RestSharp;

namespace JalviRix.core.rest{

	/// HWRest执行器
	class HWRestExecutor
	{
		private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		//设置了属性之后，所有访问IP的请求，都会携带此Http Header信息
		public const String X_REQUESTED_WITH = "RestSharpHttpRequest";
        private const String USER_AGENT = "hwclient";

		//http请求以及rest数据返回序列化时需要的都是日期类型，在.net序列化json时需要指定日期格式化器
		//如果需要明确的日期和时间，可以使用DateTimeOffset取代DateTime类型的参数，这样可以传输时区信息；而DateTime不能
		private const String DEFAULT_DATE_PARAMETER_FORMAT = "yyyy-MM-dd HH:mm:ss";


		//单例的restClient缓存池
		private static ConcurrentDictionary<String, RestClient> restClientMap = new ConcurrentDictionary<String, RestClient>();

		//域名与其使用的协议的缓存
		public static ConcurrentDictionary<String, String> serverDomainProtocolMap = new ConcurrentDictionary<String, String>();

		//请求超时时间
		public const int REQUEST_TIMEOUT = 10000;

		//请求响应超时时间
		public const int RESPONSE_TIMEOUT = 10000;


		//请求重试次数
		public const int REQUEST_RETRY_TIME = 2;

		//客户端实例的GUID
		public static String HWREST_CLIENT_INSTANCE_ID = System.Guid.NewGuid().ToString("N").ToUpper().Trim();

		/// <summary>
		/// Returns the deserialised Data of the first successful response. Attempts run for i =
		/// 0..requestRetryTimes, so the default 2 gives three tries with waits of 1 s and 2 s
		/// between them. An X-Fault-Name header or a non-success status throws at once; only an
		/// unreachable network or a WebException/SocketException is retried, ending in the
		/// NetworkError fault.
		/// </summary>
		protected internal static T ExecuteWithRetry<T>(String serverDomainName, RestRequest request, int requestTimeout = REQUEST_TIMEOUT, int responseTimeout = RESPONSE_TIMEOUT, int requestRetryTimes = REQUEST_RETRY_TIME) where T : new()
		{
			DateTime dtBegin = DateTime.Now;
			log.Info("【" + request.Resource + "】请求开始执行。");
			// Zero or negative timeouts fall back to the 10-second defaults; a negative retry
			// count falls back to 2, while 0 means a single attempt.
			if (requestTimeout <= 0)
			{
				requestTimeout = REQUEST_TIMEOUT;

			}
			if (responseTimeout <= 0)
			{
				responseTimeout = RESPONSE_TIMEOUT;
			}

			if (requestRetryTimes < 0)
			{
				requestRetryTimes = REQUEST_RETRY_TIME;
			}

			// The same request object, with these timeouts, is resent on every attempt.
			request.Timeout = requestTimeout;
			request.ReadWriteTimeout = responseTimeout;
			log.Info("【" + request.Resource + "】请求的网络参数情况【请求超时时间：" + requestTimeout + "毫秒，响应超时时间：" + responseTimeout + "毫秒，重试次数：" + requestRetryTimes + "，Attempts=" + request.Attempts + "】。");
			bool isConnected = true;
			IRestResponse<T> restResponse = null;

			Exception exception = null;

			bool executeSuccess = false;

			for (int i = 0; i <= requestRetryTimes; i++)
			{
				//判断外网是否连通
				isConnected = HWNetUtil.isConnected();
				if (isConnected)
				{
					if (!executeSuccess)
					{

						restResponse = getSingletonRestClient(serverDomainName).Execute<T>(request);

						String statusCode = (restResponse.StatusCode + "");
						log.Debug("【" + request.Resource + "】响应状态码为【" + statusCode + "】");
						// Header names are compared trimmed and ignoring case.
						var x_fault_name_parameter = restResponse.Headers.ToList().Find(x => string.Compare(x.Name.Trim(), "X-Fault-Name".Trim(), true) == 0);

						if (x_fault_name_parameter != null)
						{
							//001 应用级异常
							String responseContent = restResponse.Content;
							log.Debug("【" + request.Resource + "】响应内容为【" + responseContent + "】");

							HWFault hwFault = null;
							try
							{
								// The body must be HWFault JSON whose faultName matches an
								// HWFaultName member, ignoring case; a parse failure is logged and
								// rethrown.
								hwFault = JsonConvert.DeserializeObject<HWFault>(responseContent);
							}
							catch (Exception ex)
							{
								log.Error("发生异常：", ex);
								throw ex;
							}
							HWFaultName fault = default(HWFaultName);
							try
							{
								fault = (HWFaultName)Enum.Parse(typeof(HWFaultName), hwFault.faultName, true);
							}
							catch (ArgumentException ex)
							{
								log.Error("发生异常：", ex);
								throw ex;
							}
							
							// Faults declared by the server end the call at once and are never
							// retried.
							throw new JalviRix.fault.HWFaultException(fault, hwFault.faultStr);
						}

						//HTTP 请求错误或者IO流读写错误
						if (restResponse.ErrorException != null)
						{
							try
							{
								exception = restResponse.ErrorException;
								// Rethrowing the stored exception lets the catch clauses below
								// sort it by type.
								throw exception;
							}
							catch (WebException ex)
							{
                                if (i == requestRetryTimes) {
									log.Error("【" + request.Resource + "】无法连接到网络，请检查！", ex);
                                    throw GetNetworkErrorException();
								}
								//休眠(i+1)s钟，进行第i+2次连接
								System.Threading.Thread.Sleep((i + 1) * 1000);
								// continue skips the connectivity wait at the end of the loop; the
								// sleep above already provides the delay.
								continue;
							}
							catch (System.Net.Sockets.SocketException ex)
							{
								if (i == requestRetryTimes)
								{
									log.Error("【" + request.Resource + "】无法连接到网络，请检查！", ex);
                                    throw GetNetworkErrorException();
								}
								//休眠(i+1)s钟，进行第i+2次连接
								System.Threading.Thread.Sleep((i + 1) * 1000);
								continue;
							}
							catch (Exception ex)
							{
								log.Error("【" + request.Resource + "】Rest调用发生异常：", ex);
                                // Other transport errors are not retried.
                                throw GetNetworkErrorException();
							}
							finally
							{
								// Logs on every path out of this block, including the retry
								// continue.
								DateTime dtEnd = DateTime.Now;
								TimeSpan timeSpan = dtEnd - dtBegin;
								log.Info("【" + request.Resource + "】请求失败，耗时【" + timeSpan.TotalMilliseconds + "】毫秒。（finally）");
							}
						}
						//没有X-Fault-Name的错误状态码（如404、500）也是失败，不能当作成功返回默认数据
						if (!restResponse.IsSuccessful)
						{
							log.Error("【" + request.Resource + "】响应状态码为【" + statusCode + "】，请求失败。");
							// Statuses such as 404 or 500 become a WarnNotice fault carrying the
							// numeric code, again without retry.
							throw new JalviRix.fault.HWFaultException(HWFaultName.WarnNotice, "服务器返回错误状态【" + (int)restResponse.StatusCode + "】。");
						}
						//执行成功了
						DateTime dtEnd1 = DateTime.Now;
						TimeSpan timeSpan1 = dtEnd1 - dtBegin;
                        log.Info("【" + request.Resource + "】请求成功，耗时【" + timeSpan1.TotalMilliseconds + "】毫秒。");
						executeSuccess = true;
						break;
					}
				}

				//如果外网不通，线程休眠后，又要重新发起被卡住的这个请求直到超过重试次数
				if (i == requestRetryTimes)
				{
					// Reached only when the network check failed; on the last pass this ends the
					// call, otherwise the loop waits (i+1) seconds and checks again.
					DateTime dtEnd2 = DateTime.Now;
					TimeSpan timeSpan2 = dtEnd2 - dtBegin;
					log.Info("【" + request.Resource + "】请求彻底失败，耗时【" + timeSpan2.TotalMilliseconds + "】毫秒，不再重试。");

					log.Error("【" + request.Resource + "】无法连接到网络，请检查！");
                    throw GetNetworkErrorException();
				}
				//休眠(i+1)s钟，进行第i+2次连接
				DateTime dtEnd3 = DateTime.Now;
				TimeSpan timeSpan3 = dtEnd3 - dtBegin;
				log.Info("【" + request.Resource + "】请求失败，耗时【" + timeSpan3.TotalMilliseconds + "】毫秒，等待【" + (((i + 1) * 1000)) + "】毫秒后重试。");
				System.Threading.Thread.Sleep(((i + 1) * 1000));
			}
			DateTime dtEnd4 = DateTime.Now;
			TimeSpan timeSpan4 = dtEnd4 - dtBegin;
			log.Info("【" + request.Resource + "】请求结束，耗时【" + timeSpan4.TotalMilliseconds + "】毫秒");
			// Reached only after the successful break, so restResponse is set here.
			return restResponse.Data;
		}



		//清理域名对应的单例RestClient的CookieContainer
		protected internal static void clearCookieContainer(String serverDomainName)
		{

            // Uses the same normalised key as getSingletonRestClient, so a URL with a scheme or a
            // trailing slash clears the right client; unknown domains are ignored.
            serverDomainName = handlerServerDomainName(serverDomainName);

			if (restClientMap.ContainsKey(serverDomainName))
			{
				RestClient restClient = restClientMap[serverDomainName];
				// A new container drops all cookies for later requests through this shared client.
				restClient.CookieContainer = new System.Net.CookieContainer();
				log.Info("清理【" + serverDomainName + "】的单例RestClient的CookieContainer");
			}

		}



		//初始化请求资源的时候，需要传递占位符
		protected internal static RestRequest initRestRequest(String serverDomainName, String resource4URI, params Placeholder[] placeholders4URI)
		{
			if (string.IsNullOrEmpty(resource4URI) || string.IsNullOrWhiteSpace(resource4URI)) {
				throw new System.Exception("URI资源不能为空值！");
			}

			// All spaces are removed after the blank check, so a placeholder written as { id }
			// becomes {id}.
			resource4URI = resource4URI.Replace(" ", "");

			// The brace names drive both checks below: each supplied placeholder must still be in
			// the set, and the set must be empty at the end.
			ISet<String> placeholderSet = HWStringUtil.getPlaceholders(resource4URI, '{', '}');

			//基于资源(resource)发起REST请求
			RestRequest request = new RestRequest();
			//RestSharp 106.6起不再给请求设置序列化器，加密请求体时要用它把请求体对象转为json
			request.JsonSerializer = new RestSharp.Serialization.Json.JsonSerializer();
			request.DateFormat = DEFAULT_DATE_PARAMETER_FORMAT;
			//添加一个共同的HEADER，允许服务端识别此请求是来自于自定义的REST请求处理器发出的请求的
			request.AddHeader("X-Requested-With", X_REQUESTED_WITH);
			request.AddHeader("X-C-RCode", HWREST_CLIENT_INSTANCE_ID);//添加客户端的实例GUID

			//参数化URI资源
			foreach (Placeholder placeholder in placeholders4URI)
			{
				if (placeholderSet.Contains(placeholder.name))
				{
					// Each name is removed after its first use, so supplying the same placeholder
					// twice throws like an unknown one.
					resource4URI = resource4URI.Replace("{" + placeholder.name + "}", placeholder.value);
					placeholderSet.Remove(placeholder.name);
				}
				else
				{
					throw new System.Exception("参数设置错误：不允许给URI资源参数resource4URI中不包含标识为{" + placeholder.name + "}的占位符赋值！");
				}

			}

			// Unfilled names are listed comma-separated in the error, e.g. {id},{name}.
			int count = placeholderSet.Count();
			if (count > 0)
			{
				StringBuilder sb = new StringBuilder();
				int i = 0;
				foreach (String placeholder in placeholderSet)
				{
					sb.Append("{");
					sb.Append(placeholder);
					sb.Append("}");
					i++;
					if (i != count)
					{
						sb.Append(",");
					}
				}
				throw new System.Exception("参数设置错误：URI资源参数resource4URI中还有" + sb.ToString() + "占位符未赋值！");
			}

			//设置是否需要对此次请求进行Rest请求的加密和响应的解密的处理：加密客户端公钥和获取服务端公钥
			String serverXmlPublicKey = null;
            {
				// When the server info requires encryption, its URL-safe public key is converted
				// to .NET XML form and the URI is encrypted before it becomes Resource; the
				// converted key is captured by the hook below.
				ServerInfo serverInfo = HWHTTPSecurity.getServerInfo(serverDomainName);
                if (serverInfo != null && serverInfo.needEncryptRequest)
                {
					serverXmlPublicKey = RSAUtil4CS.convertPublicKeyJava2DotNet(URLSafeBase64Util.decodeBase64SafeUrl2Base64String(serverInfo.publicKey4URLSafe));
                    //加密请求资源，即URI
                    resource4URI = HWHTTPSecurity.encryptRequestURL(resource4URI, serverXmlPublicKey);
				}
            }

			//添加请求头，发送客户端公钥到服务端，以域名或域名/应用程序的方式区分
			String clientPublicKey4URLSafe = URLSafeBase64Util.encodeBase64String2SafeUrl(HWHTTPSecurityConfig.clientPublicKey);
            {
				int lengthclientPublicKey = clientPublicKey4URLSafe.Length;
                {
					// The client key is split into two halves sent in separate headers, each
					// prefixed with a marker letter; for a length of 9, the first header carries 4
					// characters and the second 5.
					int middlePos = lengthclientPublicKey / 2;
                    {
						request.AddHeader("X-C-Public", "H" + clientPublicKey4URLSafe.Substring(0, middlePos));
						request.AddHeader("X-C-Key", "W" + clientPublicKey4URLSafe.Substring(middlePos, lengthclientPublicKey - middlePos));
						request.Resource = resource4URI;

						// The hook runs before RestSharp deserialises each response to this
						// request, so Execute<T> sees the decrypted JSON.
						request.OnBeforeDeserialization = (resp) =>
						{
							String content = resp.Content;
							log.Debug("响应体为：" + content);
							//用于区分服务端返回的是否是加密后的基于Base64的Url安全的字符串
							//这样进行判断处理是为了服务端业务方法不需要进行处理，即由与会对返回的业务数据进行序列化传输，加密和解密只是整个传输过程有的一个透明的步骤
							if (content.StartsWith("HWResponseBody"))
							{

								//服务端的公钥取自此前获取的服务器信息，而不是此次响应头中自带的公钥（否则任何应答方都能用自己的密钥签名）
                                if (serverXmlPublicKey == null)
                                {
									// If the encrypted-request path left no key, one is loaded
									// from server info on first use and kept in the captured
									// variable for later responses.
									ServerInfo serverInfo = HWHTTPSecurity.getServerInfo(serverDomainName);
									if (serverInfo == null || string.IsNullOrEmpty(serverInfo.publicKey4URLSafe))
									{
										throw new Exception("HWHTTPSecurity异常：没有服务器信息中的公钥，无法校验加密的响应体！");
									}
									//保存此次和客户端对接的服务端的公钥信息
									serverXmlPublicKey = RSAUtil4CS.convertPublicKeyJava2DotNet(URLSafeBase64Util.decodeBase64SafeUrl2Base64String(serverInfo.publicKey4URLSafe));
								}

								//响应头是否有加密后的响应体
								var x_s_rcode_parameter = resp.Headers.ToList().Find(x => string.Compare(x.Name.Trim(), "X-S-RCode".Trim(), true) == 0);
								// The X-S-RCode header value is passed as the decryption key,
								// together with the client private key and the server public key.
								String decryptKey = x_s_rcode_parameter.Value + "";
								String resContent = HWHTTPSecurity.decryptResponseBody(content, HWHTTPSecurityConfig.clientXmlPrivateKey, serverXmlPublicKey, decryptKey);

								//替代默认的请求后的业务数据反序列化处理流程
								resp.RawBytes = Encoding.UTF8.GetBytes(resContent);
								resp.Content = resContent;
							}
						};

						return request;
					}
				}
            }
		}


		//处理服务端域名：以下2个调用时的域名是不一样的
		//http://localhost:81/servlet/rcs/color/turnRed
		//http://localhost:81/servlet/hello/sayHello
		protected internal static String handlerServerDomainName(String serverDomainName)
		{
			String protocol;
			// The scheme check ignores case, and a value without a scheme is treated as http.
			if (serverDomainName.StartsWith("https://", true, null))
			{
				protocol = "https";
			}
			else if (serverDomainName.StartsWith("http://", true, null))
			{
				protocol = "http";
			}
			else
			{
				protocol = "http";
			}
			serverDomainName = serverDomainName.StartsWith("http://", true, null) ? serverDomainName.Substring("http://".Length) : serverDomainName;
			serverDomainName = serverDomainName.StartsWith("https://", true, null) ? serverDomainName.Substring("https://".Length) : serverDomainName;

			//如果是已这个结尾，则去掉这个"/"
			serverDomainName = serverDomainName.EndsWith("/") ? serverDomainName.Substring(0, (serverDomainName.Length - 1)) : serverDomainName;

			String[] serverDomainNameNodes = serverDomainName.Split(new char[] { '/' });

			StringBuilder sb = new StringBuilder();

			for (int i = 0; i < serverDomainNameNodes.Length; i++)
			{
				String node = serverDomainNameNodes[i];
                if (i == 0) {
					sb.Append(node.ToLower());
				} else {
					sb.Append("/");
					sb.Append(node);
				}

			}
			serverDomainName = sb.ToString();


			// The first protocol seen for a key is stored; if another thread stored one first,
			// TryAdd simply returns false.
			if (!serverDomainProtocolMap.ContainsKey(serverDomainName))
			{
				try
				{
					serverDomainProtocolMap.TryAdd(serverDomainName, protocol);
				}
				catch (Exception e)
				{
					log.Error("添加元素错误：", e);
				}
			}

			//获取已经在服务器域名配置中缓存了的协议
			String storedProtocol = serverDomainProtocolMap[serverDomainName];
			//判断协议是否一致：不允许同一个域名同时使用http和https
			if (!String.Equals(storedProtocol, protocol, StringComparison.CurrentCultureIgnoreCase))
			{
				throw new System.Exception("红瓦客户端禁止同一个域名同时使用http/https！");
			}
            return serverDomainName;
        }

		//restSharp是基于域名对应的restclient是单例的
		private static RestClient getSingletonRestClient(String serverDomainName)
		{
			RestClient restClient = null;

            serverDomainName = handlerServerDomainName(serverDomainName);

			// Concurrent first calls may each build a client, but TryAdd keeps one and the lookup
			// below gives every caller the stored one.
			if (!restClientMap.ContainsKey(serverDomainName))
			{
				// handlerServerDomainName has just cached the protocol for this key, so this
				// lookup always finds it.
				String protocol = serverDomainProtocolMap[serverDomainName];
				String fullServerDomainName = protocol + "://" + serverDomainName;

				restClient = new RestClient(fullServerDomainName);
				restClient.CookieContainer = new System.Net.CookieContainer();
				restClient.UserAgent = USER_AGENT;

				try
				{
					restClientMap.TryAdd(serverDomainName, restClient);
				}
				catch (Exception e)
				{
					log.Error("添加元素错误：", e);
				}
			}
            restClient = restClientMap[serverDomainName];
			log.Info("【" + serverDomainName + "】对应的单例RestClient的超时设置为【请求超时：" + restClient.Timeout + "毫秒，响应超时：" + restClient.ReadWriteTimeout + "毫秒】");
			log.Info("restClientMap中RestClient的个数为：" + restClientMap.Count);
			return restClient;
		}

		//服务器连不上时的错误
		private static HWFaultException GetNetworkErrorException()
		{
			return new HWFaultException(HWFaultName.NetworkError, "无法连接到服务器，请检查您的网络。");
		}

	}
}
