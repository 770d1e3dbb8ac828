/*
 * Holds two network timeouts and a request retry count, each given a default in the constructor.
 */
namespace JalviRix.bean
{
    public class NetParam
    {
        /// <summary>
        /// 请求超时
        /// </summary>
        public int requestTimeout { get; set; }

        /// <summary>
        /// 响应超时
        /// </summary>
        public int responseTimeout { get; set; }

        /// <summary>
        /// 请求重试次数
        /// </summary>
        public int requestRetryTimes { get; set; }

        public NetParam()
        {
            // Both timeouts default to 1000*10, which is 10000, and the retry count defaults to 2.
            this.requestTimeout = 1000*10;

            this.responseTimeout=1000*10;

            this.requestRetryTimes= 2;
        }
    }
}
