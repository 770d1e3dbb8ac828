/*
 * Names the fault kinds: not logged in, network error, missing permission, kicked offline, IP
 * address changed, and a general warning notice.
 */
namespace JalviRix.fault
{
    public enum HWFaultName
    {
        /// <summary>
        /// 未登录故障
        /// </summary>
        NoLogin,
        /// <summary>
        /// 网络故障
        /// </summary>
        NetworkError,
        /// <summary>
        /// 权限不足故障
        /// </summary>
        NoPermission,
        /// <summary>
        /// 被踢下线故障
        /// </summary>
        BeKicked,
        /// <summary>
        /// IP地址发生改变故障
        /// </summary>
        IPChange,
        /// <summary>
        /// 通用，通知
        /// </summary>
        WarnNotice
    }
}
