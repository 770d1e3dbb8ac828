namespace BelraBex.Core.bean
{
    /// <summary>
    /// 计算机的基本信息
    /// 包含系统名称、计算机名称、对应网卡ip地址、计算机硬件码等信息
    /// </summary>
    public class HWComputerBasicInfo
    {
        /// <summary>
        /// 操作系统的完整名称
        /// 如:"Windows 10 家庭中文版"
        /// </summary>
        public string osFullName { get; set; }

        /// <summary>
        /// 计算机名称
        /// </summary>
        public string computerName { get; set; }

        /// <summary>
        /// 当前计算机对应的远程服务器可访问的ip地址
        /// </summary>
        public string ip { get; set; }

        /// <summary>
        /// 计算机硬件码
        /// 可用于标识计算机
        /// </summary>
        public string hardwareCode { get; set; }
     }
}
