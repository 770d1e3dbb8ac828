using log4net;
using log4net.Appender;
using System.Reflection;
using System.IO;

namespace BelraBex.Core.util
{
    /// <summary>
    /// log4Net初始化配置类
    /// </summary>
    class HWLog4Net
    {
        /// <summary>
        /// 是否完成了初始化配置
        /// </summary>
        private static bool hasInit = false;
        public static void Init()
        {
            if (hasInit)
            {
                return;
            }
            // Location is the exe's file path, so Parent is the folder holding the exe, where both
            // the config file and the log are expected.
            DirectoryInfo directoryInfo = new DirectoryInfo(Assembly.GetEntryAssembly().Location);            
            var parentFullName = directoryInfo.Parent.FullName;
            //log4net配置文件路径
            string log4netConfigPath = Path.Combine(parentFullName, "log4net.config");
            if (!File.Exists(log4netConfigPath))
            {
                // hasInit stays false here, so a later call tries again once the config file
                // exists.
                return;
            }           
            log4net.Config.XmlConfigurator.Configure(new FileInfo(log4netConfigPath));

            //修正日志文件存放位置
            foreach (IAppender appender in LogManager.GetRepository().GetAppenders())
            {
                FileAppender fileAppender = appender as FileAppender;
                if (fileAppender != null)
                {
                    // Every file appender is pointed at the same log file beside the exe, whatever
                    // path the config gave.
                    fileAppender.File = Path.Combine(parentFullName, "HWModelServerInstall"); //修改log文件路径
                    // Needed so the appender reopens at the new path.
                    fileAppender.ActivateOptions();
                }
            }
            hasInit = true;
        }
    }
}
