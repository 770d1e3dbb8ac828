/*
 * Uploads a local file to an HTTP endpoint with WebClient, where the upToken argument is itself
 * the target URL. Upload validates the arguments and the file, wires progress and completion
 * handlers that all change one shared HWFileUploadProgress and push it through
 * HWFileUploadReportUtil, checks connectivity up to three times, then starts an asynchronous POST
 * and returns before it finishes. The final outcome, including the hash from the server's JSON
 * answer, arrives later through the completion handler. The class is a singleton reached through
 * GetInstance.
 */
using System;
using System.IO;
using System.Text;
using JalviRix.bean;
using JalviRix.common;
using log4net;
using System.Threading;
using JalviRix.core.upload.util;
using System.Net;

namespace JalviRix.core.upload
{
    class HWFileUploader4GaltariaCloud : IHWFileUploader
    {
        // 最大的请求重试次数
        private const int maxRetryTimes_request = 3;

        /// <summary>
        /// 日志
        /// </summary>
        private static ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 这是一个单例
        /// </summary>
        private static HWFileUploader4GaltariaCloud instance = new HWFileUploader4GaltariaCloud();

        /// <summary>
        /// The private constructor leaves the static instance as the only object; each Upload call
        /// keeps its state in locals, so one instance can serve several uploads.
        /// </summary>
        private HWFileUploader4GaltariaCloud()
        {

        }

        public void Upload(string upToken, string key, string fileFullPath, IProgress<HWFileUploadProgress> progress, CancellationToken cancel)
        {
            // One progress object per call, shared with the handlers below; the same reference is
            // reported every time, so a consumer that keeps it sees later changes.
            HWFileUploadProgress fileUploadProgress = new HWFileUploadProgress();


            fileUploadProgress.IsFinished = false;
            fileUploadProgress.Key = key;
            fileUploadProgress.Message = "即将上传...";
            fileUploadProgress.ProgressPercentage = 0;
            fileUploadProgress.Hash = "";
            fileUploadProgress.IsFinished = false;
            fileUploadProgress.IsSuccess = false;

            try
            {
                // The token is used directly as the upload URL.
                string uploadURL = upToken;
                if (string.IsNullOrEmpty(uploadURL) || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(fileFullPath))
                {
                    throw new Exception("存在无效参数，fileResourceURL、key和fileFullPath都必须是有效值。");
                }

                if (!uploadURL.ToLower().StartsWith("http://") && !uploadURL.ToLower().StartsWith("https://"))
                {
                    throw new Exception("无效的上传token，上传到示例云服务器上的文件token必须是有效的以http://或者https://开头的URL地址。");
                }

                // 检查文件是否存在
                if (!File.Exists(fileFullPath))
                {
                    throw new Exception("待上传的文件【" + fileFullPath + "】不存在！");
                }

                FileInfo fileInfo = new FileInfo(fileFullPath);
                // Empty files are refused before any network activity.
                if (fileInfo.Length == 0)
                {
                    throw new Exception("待上传的文件【" + fileFullPath + "】大小为0，禁止上传！");
                }

                fileUploadProgress.Filename = Path.GetFileName(fileFullPath);

                // First report: 0 percent with the file name filled in, sent before connectivity
                // is checked.
                HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);

                WebClient client = new WebClient();
                client.UploadProgressChanged += (sender, e) =>
                {
                    Console.WriteLine("{0}    uploaded {1} of {2} bytes. {3} % complete...",
                        e.UserState, e.BytesSent, e.TotalBytesToSend, e.ProgressPercentage);
                    fileUploadProgress.Message = "上传中...";
                    fileUploadProgress.ProgressPercentage = e.ProgressPercentage;

                    HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);

                    // 如果执行了取消操作，那么就认为上传完成了。取消正在进行的上传；在事件里抛异常既取消不了上传，也没有人能接住。
                    if (cancel.IsCancellationRequested && !fileUploadProgress.IsFinished)
                    {
                        fileUploadProgress.Message = "上传操作被取消";
                        fileUploadProgress.IsFinished = true;
                        HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                        // CancelAsync makes the completion handler see e.Cancelled, and the
                        // IsFinished test keeps any further progress events from reporting the
                        // cancel again.
                        client.CancelAsync();
                    }
                };

                // e.Result holds the response body bytes, decoded here as UTF-8 JSON. Any
                // exception raised here, including one from reading e.Result, produces a finished,
                // unsuccessful report; it is not rethrown, since no caller could catch it here.
                client.UploadFileCompleted += (sender, e) =>
                {
                    try
                    {
                        //已取消的上传在取消时已经报告过了
                        if (e.Cancelled)
                        {
                            return;
                        }
                        string result = System.Text.Encoding.UTF8.GetString(e.Result);
                        logger.Info("上传完成，响应为：\r\n" + result);
                        // The server's own success field decides; a failure answer is reported
                        // with its message.
                        HWFileUploadResult fileUploadResult = HWJsonUtil.Deserialize<HWFileUploadResult>(result);
                        if (!fileUploadResult.success)
                        {
                            // Thrown only to reach the catch below, which reports the server's
                            // message as a finished failure with IsSuccess still false.
                            throw new Exception(fileUploadResult.message);
                        }
                            //如果上传成功，就把hash返回上去。
                        fileUploadProgress.Message = "上传成功";
                        fileUploadProgress.IsFinished = true;
                        fileUploadProgress.IsSuccess = true;
                        fileUploadProgress.ProgressPercentage = 100;
                        // The hash is taken from the server's JSON hash field, not computed
                        // locally.
                        fileUploadProgress.Hash = fileUploadResult.hash;

                        HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                    }
                    catch (Exception ex)
                    {
                        logger.Error("上传失败：", ex);
                        fileUploadProgress.Message = "上传发生错误：" + ex.Message;
                        fileUploadProgress.IsFinished = true;

                        HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                    }
                    finally
                    {
                        // Runs after every completion, cancelled ones included, since the early
                        // return still passes through finally.
                        client.Dispose();
                    }
                };

                bool isConnectedSuccess = false;
                // Three checks with waits of 1, 2 and 3 seconds after each failure, so up to 6
                // seconds pass before giving up.
                for (int i = 1; i < maxRetryTimes_request+1; i++)
                {
                    isConnectedSuccess = HWNetUtil.isConnected();
                    if (isConnectedSuccess)
                    {
                        logger.Debug("第" + i + "次检查网络连接成功了，开始上传。");
                        break;
                    }
                    logger.Error("第" + i + "次请求失败，休眠" + i + "秒后继续重试。");
                    Thread.Sleep(i * 1000);
                }
                if (!isConnectedSuccess)
                {
                    logger.Error("尝试了指定次数后还是不成功，提示用户网络错误！");
                    fileUploadProgress.IsFinished = true;
                    fileUploadProgress.Message = "网络错误，请检查你的网络！";
                    HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                    // The upload never started, so the client is released here and the method
                    // returns without throwing, unlike the argument checks above.
                    client.Dispose();
                    return;
                }

                // UploadFileAsync returns at once, so Upload ends while the transfer runs and the
                // handlers report the outcome; new Uri throws on a malformed URL, which lands in
                // the catch below.
                client.UploadFileAsync(new Uri(uploadURL), "POST", fileFullPath);
            }
            catch (Exception e)
            {
                logger.Error("上传失败：", e);
                fileUploadProgress.Message = "上传失败：" + e.Message;
                fileUploadProgress.IsFinished = true;
                HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);

                // Synchronous failures are both reported as finished and rethrown, so callers see
                // them once through IProgress and once as an exception.
                throw e;
            }
        }

        public static HWFileUploader4GaltariaCloud GetInstance()
        {
            return instance;
        }

    }
}
