/*
 * Starts file uploads on thread-pool tasks so callers can await them. upload2QiNiuAsync passes its
 * arguments straight to FileUploader.ResumablePutFile2QiNiu. uploadAsync first checks that its
 * four strings are non-empty, then turns storageType into an HWFileStorageType value and picks the
 * uploader for that storage. Exceptions thrown inside the queued work reach the caller when the
 * returned task is awaited. getInstance hands out one shared instance.
 */
using JalviRix.bean;
using JalviRix.common;
using JalviRix.constant;
using JalviRix.core.upload;
using log4net;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace JalviRix
{
    /// <summary>
    /// 文件上传
    /// </summary>
    public class HWFileUploadClient
    {
        /// <summary>
        /// The constructor is public, so callers can still create instances besides the shared one
        /// held in myFileClient.
        /// </summary>
        public HWFileUploadClient() { }
        private static HWFileUploadClient myFileClient = new HWFileUploadClient();
        /**
        * 获取对象的方法
        */
        public static HWFileUploadClient getInstance()
        {
            return myFileClient;
        }
        private static readonly ILog logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod()
                                                 .DeclaringType);

        #region 上传文件到七牛云端
        public  async Task upload2QiNiuAsync(String upToken
            , String key
            , String fname
            , IProgress<QiNiuFileUploadResult> progress
            , CancellationToken cancel)
        {
            logger.Debug("upload2QiNiuAsynck第一行代码，线程ID：" + Thread.CurrentThread.ManagedThreadId);
            // The upload runs synchronously inside this delegate; Task.Run moves it off the
            // calling thread, and the await returns once ResumablePutFile2QiNiu returns or throws.
            Action action = () =>
            {
                FileUploader.ResumablePutFile2QiNiu(upToken, key, fname, progress, cancel);
            };
            await Task.Run(action);
            // Without a synchronization context the code after the await may resume on another
            // thread, so this ID can differ from the one logged at the start.
            logger.Debug("upload2QiNiuAsynck最后一行代码，线程ID：" + Thread.CurrentThread.ManagedThreadId);
        }
        #endregion

        #region 上传文件的实现
        /// <summary>
        /// 异步上传任务
        /// </summary>
        /// <param name="storageType">存储方式类型，说白了就是在哪里上传，这个值是字符串格式，实际应该是对应一个枚举</param>
        /// <param name="upToken">上传令牌</param>
        /// <param name="key">文件上传成功以后，在服务器端保存的名字</param>
        /// <param name="fileFullPath">要上传的文件本地全路径</param>
        /// <param name="progress">进度变化文件报告对象</param>
        /// <param name="cancel">取消上传对象，本文件未使用</param>
        /// <returns></returns>
        public async Task uploadAsync(String storageType
            , String upToken
            , String key
            , String fileFullPath
            , IProgress<HWFileUploadProgress> progress
            , CancellationToken cancel)
        {
            //判空
            if (String.IsNullOrEmpty(storageType)
                || String.IsNullOrEmpty(upToken)
                || String.IsNullOrEmpty(key)
                || String.IsNullOrEmpty(fileFullPath))
            {
                String msg = "参数无效：storageType、upToken、key和fileFullPath都不能为空。";
                logger.Error(msg);
                throw new Exception(msg);
            }

            // This starting value is never used as a fallback, because the parse below either
            // replaces it or throws.
            HWFileStorageType fileStorageType = HWFileStorageType.QiNiu;
            //string转enum
            try
            {
                // Enum.Parse here is case-sensitive and also accepts numeric text, so a number
                // that matches no member parses without error and then reaches the default branch
                // of the switch below.
                fileStorageType = (HWFileStorageType)Enum.Parse(typeof(HWFileStorageType), storageType);
            }
            catch (Exception e)
            {
                logger.Error("存储方式字符串转枚举类型失败：", e);
                throw e;
            }


            logger.Info("--------------上传文件实现里获取到的文件存储类型参数取值为：【" + storageType + "】");
            // Each supported case runs its uploader's Upload on a thread-pool task and awaits it,
            // passing progress and cancel through unchanged.
            switch (fileStorageType)
            {
                //上传到本地云结点
                case HWFileStorageType.GaltariaLocal:
                    #region 上传文件到本地服务器
                    Action action2 = () =>
                    {
                        HWFileUploader4GaltariaCloud.GetInstance().Upload(upToken, key, fileFullPath, progress, cancel);
                        };
                    await Task.Run(action2);
                    break;
                #endregion

                //上传到七牛云结点
                case HWFileStorageType.QiNiu:
                    #region 上传文件到七牛云端
                    Action action1 = () =>
                    {
                        HWFileUploader4QiNiuCloud.GetInstance().Upload(upToken, key, fileFullPath, progress, cancel);
                    };
                    await Task.Run(action1);
                    break;
                #endregion
                // Reached by any parsed value that has no case above; the caller gets an exception
                // rather than a silent no-op.
                default:
                    String msg = "不支持的存储方式！";
                    logger.Error(msg);
                    throw new Exception(msg);
            }




        }
        #endregion
    }
}
