/*
 * Plain data holder describing one stored file: its key in cloud space, file name, hash, size as a
 * long, and URL. Each property reads and writes its private backing field directly with no checks,
 * so null strings and negative sizes are kept exactly as given. FileDownResult carries one of
 * these to identify the file a download belongs to.
 */
namespace JalviRix.bean
{
    /// <summary>
    /// 文件基本信息
    /// </summary>
    public class FileBasicInfo
    {
        /// <summary>
        /// 文件在云空间的key
        /// </summary>
        private string fileKey;

        /// <summary>
        /// 文件名
        /// </summary>
        private string filename;
       
        /// <summary>
        /// 文件hash
        /// </summary>
        private string fileHash;

        /// <summary>
        /// 文件大小
        /// </summary>
        private long fileSize;

        /// <summary>
        /// 文件的URL
        /// </summary>
        private string fileUrl;

        public string FileKey
        {
            get
            {
                return fileKey;
            }

            set
            {
                fileKey = value;
            }
        }

        public string Filename
        {
            get
            {
                return filename;
            }

            set
            {
                filename = value;
            }
        }

        public long FileSize
        {
            get
            {
                return fileSize;
            }

            set
            {
                fileSize = value;
            }
        }

        public string FileUrl
        {
            get
            {
                return fileUrl;
            }

            set
            {
                fileUrl = value;
            }
        }

        public string FileHash
        {
            get
            {
                return fileHash;
            }

            set
            {
                fileHash = value;
            }
        }
    }
}
