using HWFile.download.core.task;
using JalviRix.bean;
using JalviRix.common;
using JalviRix.fault;
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace JalviRix
{
    /// <summary>
    /// 文件下载
    /// </summary>
    public class HWFileDownloadClient
    {
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod()
                                                 .DeclaringType);
        /// <summary>
        /// 保存一个文件下载任务池
        /// </summary>
        public static object locker = new object();
        //某个文件url-对文件信息对象实体的映射
        public static Dictionary<string, FileBasicInfo> fileDownTaskMap = new Dictionary<string, FileBasicInfo>();

        public HWFileDownloadClient() { }
        private static HWFileDownloadClient myFileDownloadClient = new HWFileDownloadClient();
        /**
        * 获取对象的方法
        */
        public static HWFileDownloadClient getInstance()
        {
            return myFileDownloadClient;
        }

        /// <summary>
        /// 请求并下载其中的所有文件
        /// </summary>
        public async Task<bool> DownAsync(FileBasicInfo fileBasicInfo, String localPath2SaveFile, IProgress<FileDownResult> progress, CancellationToken cancel)
        {
            #region 将文件信息放进下载任务池，如果下载任务池已经有了，就什么都不做
            bool isTaskExit = false;
            // The trimmed URL is the key, so URLs that differ only in surrounding spaces count as
            // one task. A null FileUrl throws here, before the catch below.
            String urlKey = fileBasicInfo.FileUrl.Trim();
            // locker guards every read and write of fileDownTaskMap here, and this method only
            // adds entries; DownWithRery removes its entry when the download ends.
            lock (locker)
            { //锁
                if (fileDownTaskMap.ContainsKey(urlKey))
                {
                    isTaskExit = true;
                }
                else
                { //如果不存在该key，表示缓存MAP未初始化，需要初始化。
                    fileDownTaskMap.Add(urlKey, fileBasicInfo);
                    isTaskExit = false;
                }
            }//释放锁

            //同一URL正在下载时，等那次下载结束后再由本次调用下载（文件已完整下载好时会直接完成）
            while (isTaskExit)
            {
                // A URL that is already being downloaded waits for that download to end and then
                // takes its own turn, so true still means the file is at localPath2SaveFile.
                await Task.Delay(100);
                lock (locker)
                {
                    isTaskExit = fileDownTaskMap.ContainsKey(urlKey);
                    if (!isTaskExit)
                    {
                        fileDownTaskMap.Add(urlKey, fileBasicInfo);
                    }
                }
            }
            #endregion
            try
            {
                //文件下载有失败重试机制
                //成功返回true；失败返回false
                Func<bool> func = () =>
                {
                    return FileDownloader.DownWithRery(fileBasicInfo, localPath2SaveFile, progress, cancel);
                };
                return await Task.Run(func);
            }
            catch (Exception e)
            {
                // Any exception from the download, including cancellation, becomes false here and
                // does not reach the caller.
                log.Error("下载过程发生异常：", e);
                return false;
            }
        }


    }
}
