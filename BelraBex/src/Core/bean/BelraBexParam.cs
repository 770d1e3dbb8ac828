using System.Collections.Generic;

namespace BelraBex.Core.bean
{
    public enum RevitServerRole
    {
        Host,
        Accelerator,
        Admin
    }
    public class BelraBexParam
    {
        public string setupExePath { get; set; }    //Revit Server 安装源路径
        public string installPath { get; set; } //Revit Server安装路径
        public string controllerModulePath { get; set; }    //控制模块路径
        public string centerModelStorePath { get; set; }    //中心模型仓库路径        
        public string centerModelCachePath { get; set; }    //中心模型缓存路径
        /// <summary>
        /// A set, so a role listed twice is kept only once. Values come from RevitServerRole.
        /// </summary>
        public HashSet<RevitServerRole> roles { get; set; } //Revit Server角色
    }
}
