using Qiniu.RPC;

namespace JalviRix.bean
{
    /// <summary>
    /// 七牛云文件上传结果
    /// </summary>
    public class QiNiuFileUploadResult
    {
        /// <summary>
        /// 七牛上传结果的返回对象
        /// </summary>
        public CallRet callRet { get; set; }

        /// <summary>
        /// 进度
        /// </summary>
        public float progress { get; set; }

        /// <summary>
        /// 在七牛保存的key
        /// </summary>
        public string key { get; set; }

        /// <summary>
        /// 文件名
        /// </summary>
        public string filename { get; set; }

        /// <summary>
        /// Set once the upload has ended, whether it succeeded or not.
        /// </summary>
        public bool isFinished { get; set; }

        /// <summary>
        /// 消息体
        /// </summary>
        public string message { get; set; }
    }
}
