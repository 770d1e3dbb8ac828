using System;

namespace BelraBex.Core.util
{
    /// <summary>
    /// 进度IProgress接口相关工具类
    /// </summary>
    class HWProgressUtil
    {
        /// <summary>
        /// 报告进度
        /// 进行了null检查
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="t"></param>
        public static void Report<T>(IProgress<T> progress, T t)
        {
            //进度对象和进度消息对象均非null才报告进度
            //避免报错影响安装过程
            if (progress!=null && t != null)
            {
                // When T is a value type, t is never null, so only the progress check applies.
                progress.Report(t);
            }
        }
    }
}
