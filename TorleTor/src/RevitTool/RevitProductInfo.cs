/*
 * Holds one detected Revit install: a display name, a four-digit year used as its version string,
 * and an install folder that callers extend by appending revit.exe directly.
 */
namespace TorleTor.RevitTool
{
    /// <summary>
    /// 封装捕获的Revit版本信息
    /// 原则上 只有2016以上Revit版本能正确返回信息
    /// </summary>
    public class RevitProductInfo
    {
        public RevitProductInfo()
        {
            Name = "";
            Version = "";
            InstallLocation = "";
        }

        public RevitProductInfo(string strName, string strVersion, string strLocation)
        {
            Name = strName;
            Version = strVersion;
            InstallLocation = strLocation;
        }

        public string Name { get; set; }
        public string Version { get; set; }
        public string InstallLocation { get; set; }
    }
}
