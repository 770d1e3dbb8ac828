/*
 * Checks network connectivity through the Windows WinINet call InternetGetConnectedState, either
 * once or with a bounded number of timed retries.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace JalviRix.common
{
    public class HWNetUtil
    {
        /// <summary>
        /// 判断网络是否已经连接.
        /// </summary>
        /// <param name="connectionDescription"></param>
        /// <param name="reservedValue"></param>
        /// <returns></returns>
        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int connectionDescription, int reservedValue);

        public static bool isConnected()
        {
            // The connection-type flags written by the call are ignored; only its boolean result
            // is returned.
            int flags = 0;
            return InternetGetConnectedState(out flags, 0);
        }

        /// <summary>
        /// 检查网络是否连上，检查指定的次数失败后，就不检查了。
        /// </summary>
        /// <param name="maxCheckTimes"></param>
        /// <param name="interval4Seconds"></param>
        /// <returns></returns>
        public static bool isConnected(int maxCheckTimes, int interval4Seconds)
        {
            bool isConnect = false;
            for (int i = 0; i < maxCheckTimes; i++)
            {
                isConnect = HWNetUtil.isConnected();
                if (isConnect)
                {
                    break;
                }
                // Sleeps after every failed check, the last one included: 3 checks at 2 seconds
                // each can wait up to 6 seconds before the throw.
                Thread.Sleep(interval4Seconds*1000);
            }
            if (!isConnect)
            {
                // This overload never returns false; with maxCheckTimes of 0 or less the loop is
                // skipped and it always throws.
                throw new Exception("网络错误，请稍后重试！");
            }
            return isConnect;
        }

    }
}
