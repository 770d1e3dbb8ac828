/*
 * Mutable progress snapshot that both uploaders fill in and pass to IProgress again and again. The
 * same instance is reported each time, so IsFinished together with IsSuccess tells a finished
 * success from a finished failure or cancel.
 */
namespace JalviRix.bean
{
    public class HWFileUploadProgress
    {
        public int ProgressPercentage
        {
            get;
            set;
        }

        public string Hash
        {
            get; set;
        }

        public string Key
        {
            get; set;
        }

        public string Filename
        {
            get; set;
        }

        public bool IsFinished
        {
            get;
            set;
        }

        /// <summary>
        /// 如果上传成功，是不是拿到Hash了？
        /// 只是一个用来做标记的变量，好处理业务逻辑。
        /// </summary>
        public bool IsSuccess
        {
            get; set;
        }
      
        /// <summary>
        /// 上传时的消息
        /// </summary>
        public string Message
        {
            get; set;
        }
    }
}
