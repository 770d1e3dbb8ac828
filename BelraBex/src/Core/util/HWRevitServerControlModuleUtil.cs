using log4net;
using System;
using System.IO;
using System.Text;

namespace BelraBex.Core.util
{
    class HWRevitServerControlModuleUtil
    {
        private static ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Reads Version from the [Common] section of CMInfo.ini in the given folder. Returns
        /// "0.0.0" when the file or key is missing, the value is blank, or reading throws.
        /// </summary>
        public static string GetVersion(string controlModuleCMInfoINIParentPath)
        {
            string versionStr = "0.0.0";
            try
            {
                // 初始化字符缓冲区  
                StringBuilder temp = new StringBuilder(255);

                //文件路径
                string filepath = Path.Combine(controlModuleCMInfoINIParentPath, "CMInfo.ini");

                // 读取 Common节下的 Version 属性值  
                string sectionName = "Common";
                string keyName = "Version";
                // The buffer holds 255 characters, so longer values are cut short.
                HWWin32API.GetPrivateProfileString(sectionName, keyName, "", temp, 255, filepath);

                versionStr = temp.ToString().Trim();
                if (string.IsNullOrEmpty(versionStr))
                {
                    versionStr = "0.0.0";
                }

            }
            catch (Exception e)
            {
                // The error is logged and not rethrown, so callers always get a version string.
                logger.Error("读取控制模块版本号发生错误：", e);
            }

            return versionStr;
        }
    }
}
