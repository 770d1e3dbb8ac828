/*
 * Uploads a local file to QiNiu cloud storage with the Qiniu SDK's ResumablePut, set to 4 MB
 * blocks and three tries. Upload validates the arguments and the file, then wires logging,
 * progress and completion handlers that all update one HWFileUploadProgress and report it through
 * HWFileUploadReportUtil. It checks connectivity up to three times and then calls PutFile with the
 * token, path and key. On success the hash is read from the JSON response body. The class is a
 * singleton reached through GetInstance.
 */
using System;
using System.IO;
using JalviRix.bean;
using JalviRix.common;
using log4net;
using Qiniu.IO.Resumable;
using Qiniu.RPC;
using System.Threading;
using JalviRix.core.upload.util;

namespace JalviRix.core.upload
{
    class HWFileUploader4QiNiuCloud : IHWFileUploader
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
        private static HWFileUploader4QiNiuCloud instance = new HWFileUploader4QiNiuCloud();

        private HWFileUploader4QiNiuCloud()
        {

        }

        public void Upload(string upToken, string key, string fileFullPath, IProgress<HWFileUploadProgress> progress, CancellationToken cancel)
        {
            // Hash is left null here and is only set on a successful finish.
            HWFileUploadProgress fileUploadProgress = new HWFileUploadProgress();
            fileUploadProgress.Key = key;
            fileUploadProgress.IsFinished = false;
            fileUploadProgress.ProgressPercentage = 0;
            fileUploadProgress.Message = "准备上传...";
            fileUploadProgress.IsSuccess = false;
            try
            {
                // No URL check here: upToken goes to the SDK as an upload token, not as an
                // address.
                if (string.IsNullOrEmpty(upToken) || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(fileFullPath))
                {
                    throw new Exception("存在无效参数，fileResourceURL、key和fileFullPath都必须是有效值。");
                }

                // 检查文件是否存在
                if (!File.Exists(fileFullPath))
                {
                    throw new Exception("待上传的文件【" + fileFullPath + "】不存在！");
                }

                FileInfo fileInfo = new FileInfo(fileFullPath);
                if (fileInfo.Length == 0)
                {
                    throw new Exception("待上传的文件【" + fileFullPath + "】大小为0，禁止上传！");
                }

                fileUploadProgress.Filename = Path.GetFileName(fileFullPath);

                //设置分片和重试信息
                Settings st = new Settings(4 * 1024 * 1024, maxRetryTimes_request);
                st.TryTimes = maxRetryTimes_request;

                //设置断点续传相关处理操作
                ResumablePutExtra prePutExtra = new ResumablePutExtra();
                prePutExtra.Notify += (object sender, PutNotifyEvent e) =>
                {
                    // Block and error notifications only go to the log; they do not change the
                    // reported progress.
                    logger.Info("上传中*" + "BlkIdx:" + e.BlkIdx);
                };
                prePutExtra.NotifyErr += (object sender, PutNotifyErrorEvent e) =>
                {
                    logger.Error("上传发生异常*:" + e.Error);
                };

                //定义上传接口
                ResumablePut putUpload = new ResumablePut(st, prePutExtra);
                putUpload.Progress += (float p) =>
                {
                    logger.Debug("当前进度:" + p * 100 + "%");
                    // p is a fraction and the cast truncates, so a p of 0.375 reports 37.
                    fileUploadProgress.ProgressPercentage = (int)(p * 100);
                    fileUploadProgress.Message = "文件【" + fileFullPath + "】上传中...进度：" + p * 100 + "%";
                    HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                    if (cancel.IsCancellationRequested)
                    {
                        fileUploadProgress.IsFinished = true;
                        fileUploadProgress.IsSuccess = false;
                        // Reported as finished and unsuccessful while Message still holds the last
                        // progress text.
                        HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                    }
                    // Throws OperationCanceledException from inside the SDK's progress callback
                    // once cancellation has been requested.
                    cancel.ThrowIfCancellationRequested();
                };

                //定义处理完成后的操作
                putUpload.PutFinished += (object o, CallRet ret) =>
                {
                    // Finished is set for both outcomes; IsSuccess is what tells them apart.
                    fileUploadProgress.IsFinished = true;
                    if (ret.OK)
                    {
                        fileUploadProgress.IsSuccess = true;
                        // ret.Response is parsed as a JSON body with hash and key, and only hash
                        // is kept.
                        QiNiuFileUploadResponse fileUploadResponse = HWJsonUtil.Deserialize<QiNiuFileUploadResponse>(ret.Response);
                        fileUploadProgress.Hash = fileUploadResponse.hash;
                        logger.Debug("上传成功,响应体为:" + ret.Response);
                        fileUploadProgress.Message = "文件【" + fileFullPath + "】上传完成";
                    }
                    else
                    {
                        logger.Error("上传失败,响应体为:" + ret.Response);
                        logger.Error("上传失败,异常为：" + ret.Exception);
                        // Concatenating ret.Exception appends its text, or nothing when it is
                        // null.
                        fileUploadProgress.Message = "文件【" + fileFullPath + "】上传失败！" + ret.Exception;
                    }

                    HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                };

                //发起上传

                bool isConnectedSuccess = false;
                // The same three checks with 1, 2 and 3 second waits as the other uploader; on
                // failure it reports and returns without throwing.
                for (int i = 1; i < maxRetryTimes_request + 1; i++)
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
                    return;
                }
                // Starts the upload with the token, local path and storage key; the handlers above
                // report its progress and result.
                putUpload.PutFile(upToken, fileFullPath, key);
            }
            catch (Exception e)
            {
                logger.Error("发生异常：", e);
                fileUploadProgress.IsFinished = true;
                fileUploadProgress.Message = "上传失败：" + e.Message;
                HWFileUploadReportUtil.ReportProgress(progress, fileUploadProgress);
                // Failures are reported as finished, then rethrown to the caller.
                throw e;
            }
        }

        public static HWFileUploader4QiNiuCloud GetInstance()
        {
            return instance;
        }

    }
}
