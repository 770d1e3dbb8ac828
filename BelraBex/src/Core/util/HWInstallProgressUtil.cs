/*
 * Forwards a progress message to the given IProgress sink, and does nothing when no sink is
 * supplied.
 */
using System;

namespace BelraBex.Core.util
{
    /// <summary>
    /// 安装过程发送消息辅助类
    /// </summary>
    class HWInstallProgressUtil
    {
        public static void ReportProgress(IProgress<string> installProgress,string progressInfo)
        {
            if(installProgress!=null)
            {
                installProgress.Report(progressInfo);
            }
        }
    }
}
