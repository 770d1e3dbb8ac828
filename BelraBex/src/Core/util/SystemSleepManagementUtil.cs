using System.Runtime.InteropServices;

namespace BelraBex.Core.util
{
    /// <summary>
    /// 系统休眠管理工具类
    /// </summary>
    class SystemSleepManagementUtil
    {
        #region 执行状态标志
        /// <summary>
        /// The state set stays in force until it is set again (ES_CONTINUOUS).
        /// </summary>
        private const uint ES_CONTINUOUS = 0x80000000;
        /// <summary>
        /// 阻止系统休眠
        /// </summary>
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        /// <summary>
        /// 阻止关闭显示器
        /// </summary>
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;
        #endregion

        [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>
        /// 阻止系统休眠，includeDisplay为true时同时阻止关闭显示器
        /// </summary>
        public static void PreventSleep(bool includeDisplay = false)
        {
            uint flags = ES_CONTINUOUS | ES_SYSTEM_REQUIRED;
            if (includeDisplay)
            {
                flags |= ES_DISPLAY_REQUIRED;
            }
            SetThreadExecutionState(flags);
        }
    }
}
