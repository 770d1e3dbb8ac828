/*
 * Sets up log4net for the process. initLog4Net first makes sure a "log" folder exists under the
 * application root. It then loads log4net.config from the configuration folder and points every
 * file appender at the given file name inside that log folder. Both folder paths live in static
 * fields that the two methods share, so initDir has to run before the configuration is loaded and
 * the appenders are redirected.
 */
using System;
using System.IO;

namespace JalviRix.Log4Net
{
    public class MyLog4Net
    {
        /// <summary>
        /// log日志存放目录
        /// </summary>
        private static string _appRootDir = TorleTor.PathTool.HWPathUtility.GetRootPath();
        /// <summary>
        /// Filled by the first initDir call and reused afterwards; it stays null until initLog4Net
        /// runs.
        /// </summary>
        private static string _logDir = null;
        private static string _confDir = null;

        public static void initLog4Net(String fileName)
        {
            //初始化目录
              initDir();

            //加载配置文件
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(_confDir, "log4net.config")));
            log4net.Repository.ILoggerRepository rep = log4net.LogManager.GetRepository();
            log4net.Appender.IAppender[] iApArray = rep.GetAppenders();
            log4net.Appender.FileAppender fileAppender;
            foreach (log4net.Appender.IAppender iAppender in iApArray)
            {
                fileAppender = iAppender as log4net.Appender.FileAppender;
                if (fileAppender != null)
                {
                    fileAppender.File = Path.Combine(_logDir, fileName);
                    // Re-applies the appender options so that the new File path takes effect;
                    // without this call the appender keeps the path from the config file.
                    fileAppender.ActivateOptions();
                }
            }
        }

        /// <summary>
        /// 初始化目录
        /// </summary>
        private static void initDir()
        {
            // Only the first call builds the log folder path and creates the folder. _confDir
            // below is read again on every call.
            if (_logDir == null)
            {
                _logDir = Path.Combine(_appRootDir, "log");
                if (!Directory.Exists(_logDir))
                {
                    Directory.CreateDirectory(_logDir);
                }
            }

            //使用JalviRix.dll程序集的用户需要将其相对HWCommonTool.dll修改为传递路径的方式，确保固定；
            _confDir = TorleTor.PathTool.HWPathUtility.GetConfigDirectory();
        }
    }
}
