namespace JalviRix.bean
{
    /// <summary>
    /// 占位符
    /// </summary>
    public class Placeholder
    {
        /// <summary>
        /// 占位符的名称，一般是伪字段
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 占位符的值
        /// </summary>
        public string value { get; set; }
    }
}
