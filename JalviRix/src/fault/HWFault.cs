namespace JalviRix.fault
{
    /// <summary>
    /// Error details returned by the server, with an optional URL for the next step.
    /// </summary>
    public class HWFault
    {

        /// <summary>
        /// 异常对应的错误码
        /// </summary>
        public string faultCode { get; set; }

        /// <summary>
        /// 异常名字
        /// </summary>
        public string faultName { get; set; }

        //异常描述
        public string faultStr { get; set; }

        //进行下个动作对应的URL
        public string go2URL { get; set; }
    }
}
