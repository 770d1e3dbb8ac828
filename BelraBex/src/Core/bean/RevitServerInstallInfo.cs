namespace BelraBex.Core.bean
{
    /// <summary>
    /// Unlike the install parameters, roles is held here as one string. When native is false, the
    /// record describes an existing server that a client connects to, described by
    /// revitServerComputerInfo.
    /// </summary>
    public class RevitServerInstallInfo
    {
        /// <summary>
        /// Revit服务器版本 
        /// </summary>
        public int version { get; set; }
        /// <summary>
        /// Revit服务器控制模块版本
        /// </summary>
        public string controlModuleVersion { get; set; }
        /// <summary>
        /// Revit服务器角色
        /// </summary>
        public string roles { get; set; }
        /// <summary>
        /// Revit服务器安装路径
        /// </summary>
        public string installPath { get; set; }
        /// <summary>
        /// 服务器中心模型仓库路径
        /// </summary>
        public string modelPath { get; set; }
        /// <summary>
        /// 服务器中心模型缓存路径
        /// </summary>
        public string cachePath { get; set; }
        /// <summary>
        /// 是否为本机服务器 true为本机服务器,或者是服务器集群里的本机; false为非本机服务器，连接已有服务器使用
        /// </summary>
        public bool native { get; set; }
        /// <summary>
        /// 客户端使用的服务器计算机信息
        /// </summary>
        public HWComputerBasicInfo revitServerComputerInfo { get; set; }
    }
}
