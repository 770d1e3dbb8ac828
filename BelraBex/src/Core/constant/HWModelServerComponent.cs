namespace BelraBex.Core.constant
{
    /// <summary>
    /// 中心模型服务器组件
    /// </summary>
    public enum HWModelServerComponent
    {        
        /// <summary>
        /// Windows功能
        /// </summary>
        WindowsFeatures,

        /// <summary>
        /// Revit中心模型服务器
        /// </summary>
        RevitServer
    }
}
