namespace JalviRix.bean
{
    /// <summary>
    /// Server settings obtained at startup. serverTime is a long whose unit is not fixed here.
    /// </summary>
    internal class ServerInfo
    {
        /// <summary>
        ///     获取或设置（服务器端）服务器时间
        /// </summary>
        /// <value>
        ///     服务器端服务器时间
        /// </value>
        public long serverTime { get; set; }


        /// <summary>
        ///     获取或设置 是不是需要进行加密请求。
        /// </summary>
        public bool needEncryptRequest { get; set; }

        /// <summary>
        ///     获取或设置 公钥。
        /// </summary>
        public string publicKey4URLSafe { get; set; }
    }
}
