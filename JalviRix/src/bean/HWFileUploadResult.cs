namespace JalviRix.bean
{
    /// <summary>
    /// 文件上传结果
    /// </summary>
    public class HWFileUploadResult
    {
        /// <summary>
        /// 是否成功了。
        /// </summary>
        public bool success { get; set; }

        /// <summary>
        /// 响应的说明
        /// </summary>
        public string message { get; set; }

        /// <summary>
        /// 成功时服务器端返回值
        /// </summary>
        public string hash { get; set; }
    }
}
