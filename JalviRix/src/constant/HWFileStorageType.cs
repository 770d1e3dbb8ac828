namespace JalviRix.constant
{
    /// <summary>
    /// 上传文件库
    /// </summary>
    public enum HWFileStorageType
    {
        /// <summary>
        /// 七牛
        /// </summary>
        QiNiu,
        /// <summary>
        /// 私有云
        /// </summary>
        GaltariaLocal
    }
}
