/*
 * Asks the publishing server for a product's newest release, gets a download URL for each chosen
 * release, and then downloads the packages into the temp folder one after another. The calls run
 * in that order. ApplyForNewVersionFromServer fills a NewVersionInfo with the file key, hash and
 * size. ApplyDownloadUrl turns the file key into _applyVersionUrl. DownloadFiles reads all of
 * these to build each FileBasicInfo. Server and parse failures become a false return or a skipped
 * entry rather than an exception.
 */
using HWInstallProcess.api.rest;
using HWInstallProcess.api.bean;
using JalviRix;
using JalviRix.bean;
using TorleTor.LogTool;

using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;




namespace HWInstallProcess
{
    public class HWInstallNetService
    {
        #region 检查是否有新版本
        /// <summary>
        /// Returns false and leaves the target untouched in these cases: a null target, a proxy
        /// exception, a reply whose version, Revit bounds or file key equal the empty string, or a
        /// size below 1. A parse failure of a Revit bound also returns false, but only after
        /// earlier fields were written. Example: bounds "2019" and "2024" become 2019 and 2024;
        /// "2019.1" makes int.Parse throw, and the result is false.
        /// </summary>
        public static bool ApplyForNewVersionFromServer(int iProductId, string requestVersion, string loginUserId, NewVersionInfo newVersion)
        {
            if (null == newVersion)
            {
                return false;
            }

            SoftPublishVersionInfo softPubVerInfo = null;
            try
            {
                SoftPublishVersionRestProxy softPubVerProxy = new SoftPublishVersionRestProxy();
                softPubVerInfo = softPubVerProxy.GetSoftPublishVersion(iProductId, requestVersion, "64", loginUserId);
            }
            catch (Exception ex)
            {
                string exManager = ex.Message;
                return false;
            }
            
            if (null == softPubVerInfo
                || softPubVerInfo.version == string.Empty
                || softPubVerInfo.lowestRevitVersion2Support == string.Empty
                || softPubVerInfo.highestRevitVersion2Support == string.Empty
                || softPubVerInfo.fileKey == string.Empty
                || softPubVerInfo.fileSize < 1)
            {
                return false;
            }

            newVersion._productName = HWInstallTool.ValidProductInfo[iProductId].Item1;
            newVersion._versionName = softPubVerInfo.version;
            newVersion._applyTitle = softPubVerInfo.title;
            newVersion._applyContent = softPubVerInfo.content;
            // Cleared here; ApplyDownloadUrl fills it once the server hands out a download URL.
            newVersion._applyVersionUrl = "";
            try
            {
                newVersion._minRevitVersion = int.Parse(softPubVerInfo.lowestRevitVersion2Support);
            }
            catch (Exception ex)
            {
                string exManager = ex.Message;
                return false;
            }
            try
            {
                newVersion._maxRevitVersion = int.Parse(softPubVerInfo.highestRevitVersion2Support);
            }
            catch (Exception ex)
            {
                string exManager = ex.Message;
                return false;
            }
            
            newVersion._applyFileKey = softPubVerInfo.fileKey;
            newVersion._applyFileHash = softPubVerInfo.fileHash;
            newVersion._fileSize = softPubVerInfo.fileSize;
            return true;
        }
        #endregion


        #region 请求下载文件URL
        /// <summary>
        /// Always returns true, and its effect is on the list. The list loses every entry whose
        /// product id matches one whose URL request failed, so entries sharing that id are dropped
        /// together. Removal waits until after the loop because changing a List during foreach
        /// throws.
        /// </summary>
        public static bool ApplyDownloadUrl(List<InstallVersionInfo> allInstallInfos)
        {
            List<int> noSucceedVersionIds = new List<int>();
            foreach (InstallVersionInfo installVersion in allInstallInfos)
            {
                if (false == ApplyDownloadUrl(installVersion._newVersion))
                {
                    noSucceedVersionIds.Add(installVersion._iProductId);
                }
            }

            foreach (int installVersionId in noSucceedVersionIds)
            {
                allInstallInfos.RemoveAll(p => p._iProductId == installVersionId);     
            }
            return true;
        }
        public static bool ApplyDownloadUrl(NewVersionInfo newVersion)
        {
            try
            {
                SoftPublishVersionRestProxy softPubVerProxy = new SoftPublishVersionRestProxy();
                // The out argument writes straight into the field, so a false reply from the proxy
                // leaves it null.
                if (false == softPubVerProxy.applyDownloadURL4SoftPublishVersion(newVersion._applyFileKey, out newVersion._applyVersionUrl)
                    || newVersion._applyVersionUrl == string.Empty)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                string exMessage = ex.Message;
                return false;
            }
     
        }
        #endregion

        #region 下载文件
        /// <summary>
        /// async void: the caller cannot await completion or see exceptions, so every exception
        /// is caught per file: a cancelled file is skipped, a failed one logged and skipped. Files
        /// download one after another; progress reports pass (list, bytes done over all files,
        /// total bytes, speed, time left).
        /// </summary>
        public static async void DownloadFiles(List<InstallVersionInfo> allInstallInfos,Action<List<InstallVersionInfo>, long, long, string, string> action)
        {
            #region 计算所有下载文件数量总数
            // The total counts every package, including ones later skipped for a bad path or a
            // failed download, so the reported done figure may stay below it.
            long allSize = 0;
            foreach(InstallVersionInfo installInfo in allInstallInfos)
            {
                allSize += installInfo._newVersion._fileSize;
            }
            #endregion

            long downSuccessFileSize = 0;
            foreach (InstallVersionInfo install in allInstallInfos)
            {
                string fileName = install._newVersion._applyFileKey;
                // Example: key "a/b:c.zip" becomes "a_b_c.zip". '/' is replaced first, then each
                // character invalid in file names, such as ':', is turned into '_'.
                fileName = fileName.Replace('/', '_');
                foreach (char invalidChar in Path.GetInvalidFileNameChars())
                {
                    fileName = fileName.Replace(invalidChar, '_');
                }

                #region 计算文件下载到本地路径，根据hashkey重命名文件名
                string tempDir = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string localPath = Path.GetFullPath(Path.Combine(Path.GetTempPath(), fileName));
                // Skips the package when the resolved path does not sit directly in the temp
                // folder. For example, a name of ".." resolves to the temp folder's parent. The
                // package's local path field is then left unchanged.
                if (!string.Equals(Path.GetDirectoryName(localPath), tempDir, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                install._newVersion._downloadZipLocalPath = Path.Combine(Path.GetTempPath(), fileName);
                #endregion
                
                #region 生成FileBasicInfo
                FileBasicInfo fileBasicInfo = new FileBasicInfo();

                fileBasicInfo.FileHash = install._newVersion._applyFileHash;
                fileBasicInfo.FileKey = install._newVersion._applyFileKey;
                fileBasicInfo.Filename = fileName;
                fileBasicInfo.FileSize = install._newVersion._fileSize;
                fileBasicInfo.FileUrl = install._newVersion._applyVersionUrl;
                #endregion

                #region 单文件中断取消
                CancellationTokenSource cts = new CancellationTokenSource();
                #endregion

                #region 绑定下载过程读数事件
                // The callback updates downSuccessFileSize, which the closure shares across all
                // packages. Progress<T> posts each report to the synchronization context captured
                // at construction, if there is one.
                IProgress<FileDownResult> progress = new Progress<FileDownResult>(fileDownResult =>
                {
                    long downFileSize = 0;
                    // A report equal to the file's full size marks the file finished and folds it
                    // into the running total. Any other report adds the partial count on top of
                    // that total. Example with files of 100 and 200: reports of 40, 100 and 50
                    // give 40, 100 and 150 of 300.
                    if (fileDownResult.fileSize4HasDownloaded == install._newVersion._fileSize)
                    {
                        downSuccessFileSize += fileDownResult.fileSize4HasDownloaded;
                        downFileSize = downSuccessFileSize;
                    }
                    else 
                    {
                        downFileSize = downSuccessFileSize + fileDownResult.fileSize4HasDownloaded;
                    }
 

                    action(allInstallInfos, downFileSize, allSize, fileDownResult.speed, fileDownResult.remainTime);
                });
                #endregion

                #region 调用文件下载HttpClien进行异步下载
                try
                {
                    await HWFileDownloadClient.getInstance().DownAsync(fileBasicInfo, install._newVersion._downloadZipLocalPath, progress, cts.Token);
                }
                catch (OperationCanceledException ex)
                {
                    continue;
                }
                catch (Exception ex)
                {
                    //async void方法里的异常没有调用者能接住，会让进程崩溃：记录后继续下载下一个包
                    HwLogTool.WriteExceptionLog(ex.Message, 0);
                    continue;
                }
                #endregion
            }
        }
        #endregion
    }
}
