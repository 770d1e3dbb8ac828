/*
 * Uploads one local file to Qiniu with the SDK's resumable put and reports its state through a
 * single QiNiuFileUploadResult that is updated and reported again on each event. The method first
 * wires the progress and finish handlers. It then checks network connectivity up to three times,
 * and only calls PutFile once a check succeeds. It runs synchronously, and
 * HWFileUploadClient.upload2QiNiuAsync runs it on a thread-pool task.
 */
using JalviRix.bean;
using JalviRix.common;
using log4net;
using Newtonsoft.Json.Linq;
using Qiniu.IO;
using Qiniu.IO.Resumable;
using Qiniu.RPC;
using System;
using System.Reflection;
using System.Threading;

namespace JalviRix.core.upload
{
    class FileUploader
    {
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod()
                                                 .DeclaringType);
        /// <summary>
        /// 最大请求重试次数
        /// </summary>
        public const int maxRetryTimes_request = 3;
        public static void ResumablePutFile2QiNiu(String upToken
            , String key
            , String fname
            , IProgress<QiNiuFileUploadResult> progress
            , CancellationToken cancel)
        {
            log.Debug("1ResumablePutFile2QiNiu程序开始运行，线程ID：" + Thread.CurrentThread.ManagedThreadId);
            // The same object is passed to every Report call, so a receiver holding an earlier
            // report also sees later changes.
            QiNiuFileUploadResult fileUploadResult = new QiNiuFileUploadResult();

            fileUploadResult.filename = fname;
            fileUploadResult.key = key;
            fileUploadResult.isFinished = false;
            fileUploadResult.progress = 0;
            fileUploadResult.callRet = null;
            fileUploadResult.message = "准备上传...";
            
            // The settings get 4 * 1024 * 1024 = 4194304 and maxRetryTimes_request (3); TryTimes
            // is then set to that same count.
            Settings settings = new Settings(4 * 1024 * 1024, maxRetryTimes_request);
            settings.TryTimes = maxRetryTimes_request;
            ResumablePutExtra extra = new ResumablePutExtra();
            extra.Notify += showNotify;
            extra.NotifyErr += showNotifyErr;
            ResumablePut put = new ResumablePut(settings, extra);
            // p is a fraction, so p = 0.25 logs and reports 25%. Cancellation is checked only
            // after the report, so the last progress is reported before the
            // OperationCanceledException is thrown from inside this handler.
            put.Progress += p =>
            {
                log.Debug("当前进度:" + p * 100 + "%");
                //通知界面，已经执行了多少
                fileUploadResult.progress = p;
                //与文件上传下载进度对象绑定
                fileUploadResult.message = "文件" + fname + "上传中...进度：" + p * 100 + "%";
                if (progress != null)
                {
                    progress.Report(fileUploadResult);
                }

                //这个代方法，可以让外界取消线程
                //一旦线程取消了就会弹出异常
                cancel.ThrowIfCancellationRequested();
            };
            // isFinished becomes true whether ret.OK is true or not, so receivers must read
            // callRet or message to tell success from failure.
            put.PutFinished += (object o, CallRet ret) =>
            {
                fileUploadResult.isFinished = true;
                fileUploadResult.callRet = ret;
                if (ret.OK)
                {
                    log.Debug("上传成功,响应体为:" + ret.Response);
                    fileUploadResult.message = "文件" + fname + "上传完成";
                }
                else
                {
                    log.Error("上传失败,响应体为:" + ret.Response);
                    log.Error("上传失败,异常为：" + ret.Exception);
                    fileUploadResult.message = "文件" + fname + "上传失败！" + ret.Exception;
                }
                if (progress != null)
                {
                    progress.Report(fileUploadResult);
                }

            };

            //检查是否有网络连接，如果连网络都没用，不用上传了
            bool isConnedted = false;
            // t runs from 1 to 3 and the wait after a failed check is t seconds. Three failures
            // therefore cost 1 + 2 + 3 = 6 seconds, including a wait after the last check.
            for (int t = 1; t < FileUploader.maxRetryTimes_request + 1; t++)
            {
                isConnedted = HWNetUtil.isConnected();
                if (isConnedted)
                {
                    log.Debug("第" + t + "次检查网络连接成功了，开始下载。");
                    break;
                }
                else
                {
                    log.Error("第" + t + "次请求失败，休眠" + t + "秒后继续重试。");
                    Thread.Sleep(t * 1000);
                }
            }
            //循环体跳出来，如果还是没有连接，那么就是说尝试了指定次数后还是不成功
            if (!isConnedted)
            {
                log.Error("尝试了指定次数后还是不成功，提示用户网络错误！");
                // callRet stays null here and the method returns normally, so the awaiting caller
                // sees no exception; only the report carries the network error.
                fileUploadResult.isFinished = true;
                fileUploadResult.message = "网络错误，请检查你的网络！";
                if (progress != null)
                {
                    progress.Report(fileUploadResult);
                }
                return;
            }

            // All handlers are attached above before this call, so events raised during the put
            // reach them.
            put.PutFile(upToken, fname, key);
        }
        private static void showNotifyErr(Object sender, PutNotifyErrorEvent e)
        {
            //"发生异常..."
            log.Error("上传发生异常*:" + e.Error);
        }

        private static void showNotify(Object sender, PutNotifyEvent e)
        {
            //"上传中...
            log.Error("上传中*BlkIdx:" + e.BlkIdx);
        }

    }
}
