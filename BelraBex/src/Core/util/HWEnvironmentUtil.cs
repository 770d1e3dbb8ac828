/*
 * Offers two environment checks: whether the current process runs as a Windows administrator, and
 * which local address to report for this host. Logging is set up by the static constructor the
 * first time the class is used.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;

namespace BelraBex.Core.util
{
    using System;
    using System.Reflection;

    /// <summary>
    /// 环境工具类
    /// </summary>
    class HWEnvironmentUtil
    {
        #region logger
        private static log4net.ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Static field initializers run before this body, so logger is created before
        /// HWLog4Net.Init runs.
        /// </summary>
        static HWEnvironmentUtil()
        {
            HWLog4Net.Init();
        }
        #endregion

        #region 管理员相关的操作
        /// <summary>
        /// 判断当前登录用户是否是管理员
        /// </summary>
        /// <returns></returns>
        public static bool IsAdministrator()
        {
            //当前登录用户是管理员状态（无论弹框是否出现，取消执行的命令窗口的话，没有执行权限）
            bool isAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            //显示进度信息
            logger.Info("===========================当前用户是否是管理员：" + isAdmin.ToString());
            return isAdmin;
        }


        #endregion

        #region 网络相关
        /// <summary>
        /// 获取本机局域网ip，
        /// 这里存在问题，如果有多个网卡ip，取决于native调用结果，暂时不知道它的返回逻辑是什么
        /// </summary>
        /// <returns></returns>
        public static string GetLocalIP()
        {
            string ipStr = "";
            try
            {
                // (这里）查找当前主机宿主名（返回的数组内会存储多个ip，比如127.0.0.1 内网ip 外网ip
                IPAddress[] AddressList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
                // Prefers the first IPv4 entry, in the order DNS returns them. An IPv6-only list
                // falls back to its first entry, and an empty list or any exception yields an
                // empty string.
                if (AddressList != null && AddressList.Length > 0)
                {
                    //返回一个internetwork的ip
                    foreach (IPAddress ip in AddressList)
                    {
                        // 查询网络模式，ipv4 或者 ipv6
                        if (ip.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ipStr = ip.ToString();
                            break;
                        }
                    }
                    if (ipStr.Equals(""))
                    {
                        ipStr = AddressList[0].ToString();
                    }
                }
                else
                {
                    ipStr = "";
                }
            }
            catch (Exception)
            {
                ipStr = "";
            }
            return ipStr;
        }


        #endregion
    }
}
