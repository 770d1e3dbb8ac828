/*
 * JSON body that the QiNiu uploader deserializes on success; only hash is read from it.
 */
namespace JalviRix.bean
{
    /// <summary>
    /// 七牛云文件上传已完成的响应体
    /// </summary>
    public class QiNiuFileUploadResponse
    {
        public string hash { get; set; }

        public string key { get; set; }
    }
}
