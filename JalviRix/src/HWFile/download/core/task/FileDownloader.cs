/*
 * Downloads one remote file to a local path with resume, an integrity check and bounded retries.
 * DownWithRery calls Down up to seven times, sleeping longer after each failure, and turns off
 * ranged resume after a fingerprint mismatch or from the third attempt on. Down reuses, appends to
 * or recreates the local file and streams the HTTP body in 10 KB chunks. It reports progress with
 * formatted speed and remaining time, then compares the file's QETag with the expected hash. Down
 * returns true whenever retrying must stop, including final failures already reported through
 * progress; DownWithRery always removes the URL's entry from HWFileDownloadClient.fileDownTaskMap.
 */
using JalviRix;
using JalviRix.bean;
using JalviRix.common;
using JalviRix.fault;
using log4net;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

namespace HWFile.download.core.task
{
    /// 文件下载器
    ///     	完成文件的下载。
    class FileDownloader
    {

        /// <summary>
        /// Extra attempts after the first; DownWithRery makes this many plus one calls of Down in
        /// total.
        /// </summary>
        public const int maxRetryTimes_downNetException = 6;

        //请求超时时间
        public const int timeout4Reqeust = 20000;

        //读写超时时间
        public const int timeout4ReadWrite = 600000;

        //计算速度的时间间隔
        public const int timeInterval2CalculateSpeed = 1000;

        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// 具有重试功能的按指定全路径保存文件
        /// 下载进度条
        /// 是否下载结束
        protected internal static bool DownWithRery(FileBasicInfo fileBasicInfo, System.String localPath2SaveFile, IProgress<FileDownResult> progress, System.Threading.CancellationToken cancel)
        {
            try
            {
                bool downloadResult = false;
				bool isLastTimes4Retry = false;
				bool disableRangeSetting = false; //默认支持断点下载
                // With six retries this is 7 attempts, and each failed attempt sleeps j seconds,
                // so seven failures wait 1+2+…+7 = 28 seconds in total before the network error is
                // thrown.
                const int retryTimes = maxRetryTimes_downNetException + 1;
                for (int j = 1; j <= retryTimes; j++)
                {
					isLastTimes4Retry = false;
					// Down reports errors through progress and stops further retries only on the
					// attempt flagged as last.
					if (j == retryTimes) {
						isLastTimes4Retry = true;
					}
					bool isRightFingerprint = false;
					downloadResult = FileDownloader.Down(fileBasicInfo, localPath2SaveFile, progress, cancel, isLastTimes4Retry, out isRightFingerprint, disableRangeSetting);
					
				    // true also means Down gave up for good on the last attempt with its error
				    // already reported, so the loop ends either way.
				    if (downloadResult)
				    {
						//下载成功了
						break;
				    }
					// A mismatch means the data on disk cannot be trusted; Down has deleted the
					// file, and every later attempt downloads from byte zero without a Range
					// header.
					if (!isRightFingerprint) {
						//触发了文件指纹校验出错的清空下，则需要禁用断点下载支持
					    disableRangeSetting = true;
					}
					// From the second failure on, resume is turned off regardless, so attempts 3
					// to 7 always fetch the whole file.
					if (j >= 2) {
						disableRangeSetting = true;
					}
				    log.Error("第" + j + "次请求失败，休眠" + j + "秒后继续重试。当前线程ID为：" + Thread.CurrentThread.ManagedThreadId);
                    //休眠j秒钟，再次连接
                    System.Threading.Thread.Sleep(j * 1000);
                }
                // Only reachable when all seven calls returned false, which on the last attempt
                // happens when the connectivity check fails.
                if (!downloadResult)
                {
                    log.Error("重试了" + maxRetryTimes_downNetException + "次还是失败了，不再进行重试。当前线程ID为：" + Thread.CurrentThread.ManagedThreadId);
                    throw GetNetworkErrorException();
                }
                else
                {
                    log.Info("下载结束，没有发生异常！");
                    return downloadResult;
                }
            }
            catch (HWFaultException)
            {
                // The network error thrown above is itself caught here and replaced by an
                // equivalent one, so callers always receive a NetworkError fault.
                throw GetNetworkErrorException();
            }
            catch (Exception ex)
            {
                log.Error("下载过程发生异常：", ex);
                // Any other exception ends the download with false instead of propagating to the
                // caller.
                return false;
            }
            finally
            {
				try {
					// Runs on success, failure and exception alike, so the URL is freed for a new
					// task; the map is only touched under HWFileDownloadClient.locker, keyed by
					// the trimmed URL.
					lock (HWFileDownloadClient.locker)
					{
						System.String downTaskKey = fileBasicInfo.FileUrl.Trim();
						if (HWFileDownloadClient.fileDownTaskMap.ContainsKey(downTaskKey))
						{
							HWFileDownloadClient.fileDownTaskMap.Remove(downTaskKey);
						}
					}
				}
				catch (Exception ee) {
					log.Error("下载结束后的清理过程发生异常：", ee);
				}
            }
        }
		


        /// 通过文件Url下载到指定的目录下
        /// 文件本地存储路径
        /// 下载在文件服务端返回的基础信息
        /// 下载进度条
        /// 是否下载成功
        private static bool Down(FileBasicInfo fileBasicInfo, System.String localPath2SaveFile, IProgress<FileDownResult> progress, System.Threading.CancellationToken cancel, bool isLastTimes4Retry, out bool isRightFingerprint, bool disableRangeSetting = false)
        {
			// Stays true unless a completed body fails the hash check; DownWithRery reads it to
			// disable resume.
			isRightFingerprint = true;
            // An absolute path keeps the existence check, directory creation, hashing and the
            // final rename on the same file.
            localPath2SaveFile = System.IO.Path.GetFullPath(localPath2SaveFile);

            log.Debug("开始执行下载任务:" + fileBasicInfo.Filename + " 当前的线程ID为：" + Thread.CurrentThread.ManagedThreadId);

            System.String qETag = null;
            bool downloadResult = true;
            FileDownResult fileDownResult = new FileDownResult();
            fileDownResult.fileBasicInfo = fileBasicInfo;
            FileStream outputStream = null;
            Stream inputStream = null;
            long fileSize4downloaded = 0;
            fileDownResult.FileLocalPath2Saved = localPath2SaveFile;
            try
            {
                //判断本地是否存在同名文件及是否是完整的文件
                if (System.IO.File.Exists(localPath2SaveFile))
                {
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(localPath2SaveFile);
                    // A file already of the full size is either a finished download or a corrupt
                    // one, and the hash decides which.
                    if (fileInfo.Length == fileBasicInfo.FileSize)
                    {
                        qETag = QETag.calcETag(localPath2SaveFile);
                        if (fileBasicInfo.FileHash.Equals(qETag))
                        {
                            log.Info("文件存在，且已经是完整下载好了的文件，则直接触发完成下载事件,下载方法直接返回，不再继续执行。");
                            fileDownResult.fileSize4HasDownloaded = fileBasicInfo.FileSize;
							if (progress != null) {
                                progress.Report(fileDownResult);
							}
                            downloadResult = true;
                            // This return skips the network entirely, because no stream has been
                            // opened yet.
                            return downloadResult;
                        }
                        else
                        {
                            log.Error("本地已经存在相同大小的同名文件，但是文件指纹不对，删除重新开始下载。");
                            System.IO.File.Delete(localPath2SaveFile);
                            outputStream = new FileStream(localPath2SaveFile, FileMode.Create);
                        }
                    }
                    else
                    {
						// A file of any other size is kept and appended to only while resume is
						// allowed; its length then becomes the Range start.
						if (!disableRangeSetting) {
							outputStream = new FileStream(localPath2SaveFile, FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Write);
							log.Info("文件存在，但是不是完整的文件，当前没有设置禁用断点下载支持，则继续追加方式下载，这里用已经存在的文件创建一个文件流");
						} else {
							System.IO.File.Delete(localPath2SaveFile);
							outputStream = new FileStream(localPath2SaveFile, FileMode.Create);
							log.Info("文件存在，但是不是完整的文件，当前是禁用了断点下载支持，则要先删除不完整的文件，再创建一个空文件用于保存下载数据。");
						}
                    }
                }
                else
                {
					//文件不存在（可能是目录不存在导致的）
					String dirPath = System.IO.Path.GetDirectoryName(localPath2SaveFile);
					// Creating the missing folder lets FileMode.Create succeed for a nested target
					// path.
					if (!System.IO.Directory.Exists(dirPath))
					{
						System.IO.Directory.CreateDirectory(dirPath);
					}
                    outputStream = new FileStream(localPath2SaveFile, System.IO.FileMode.Create);
                }

                //判断外网是否连通
                bool isConnected = HWNetUtil.isConnected();
                // Being offline returns false on every attempt, so even the last one lets
                // DownWithRery throw its network error; the output stream is already open, and
                // FileMode.Create has already emptied a replaced file.
                if (!isConnected)
                {
					if (isLastTimes4Retry) {
						log.Error("下载过程发生异常：网络错误，请检查你的网络！");
					}
                    downloadResult = false;
                    return downloadResult;
                }

                //从已经下载好的位置开始位移
                fileSize4downloaded = outputStream.Length;

                // A new request is built for every attempt; the timeouts are in milliseconds: 20 s
                // to get the response and 10 minutes for each read or write.
                HttpWebRequest req = (HttpWebRequest)System.Net.HttpWebRequest.Create(fileBasicInfo.FileUrl);
                req.Headers.Add("Accept-Encoding", "gzip, deflate");
                //声明了可接受压缩，就要解压服务器按此发回的gzip/deflate响应体，否则写入文件的是压缩后的数据
                req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                req.Accept = "*/*";
                req.UserAgent = "hwclient";
                //设置超时时间

                req.Timeout = timeout4Reqeust;

                req.ReadWriteTimeout = timeout4ReadWrite;

                log.Info("****显示给Timeout赋值之后的值为：" + req.Timeout);
                log.Info("****未显示给ReadWriteTimeout赋值之前的值为：" + req.ReadWriteTimeout);
				// Resume only when it is allowed and data exists: with 4000 bytes on disk and
				// FileSize 10000, the header asks for bytes 4000-9999.
				if (!disableRangeSetting && outputStream.Length > 0) {
					req.AddRange(outputStream.Length, fileBasicInfo.FileSize - 1);
					log.Info("启用了断点下载支持（正常设置range头）");
				} else {
					log.Info("禁用断点下载支持（不设置range头）");
                }
				System.Net.WebResponse response = req.GetResponse();
                // ContentLength is only logged; the loop ends when Read returns 0, not at this
                // length, and -1 means the length is unknown.
                long filelength = response.ContentLength;
                log.Info(fileBasicInfo.Filename + "文件的下载响应的内容长度头的取值为：" + filelength);
                inputStream = response.GetResponseStream();
                byte[] buff = new byte[1024 * 10];

                long milliseconds4CalculateSpeed = 0;
                long fileSize4downloaded4CalculateSpeed = 0;
                long millisencondTimestamp0 = System.Environment.TickCount;

                bool hasMoreData = true;

                log.Debug("开始从服务器上接收文件数据...");

                long millisencondTimestamp1 = 0;
                while (hasMoreData)
                {
                    // Read returns 0 only at the end of the stream; that last pass still updates
                    // timing and writes nothing.
                    int n = inputStream.Read(buff, 0, buff.Length);
                    //补偿已经下载好了的数据
                    fileSize4downloaded += n;
					//当前连接读取不到数据了，则终止下载
                    hasMoreData = n > 0;

                    millisencondTimestamp1 = System.Environment.TickCount;

                    // The time between consecutive reads, including the previous write, is summed
                    // until at least one second has passed.
                    milliseconds4CalculateSpeed += (millisencondTimestamp1 - millisencondTimestamp0);
                    fileSize4downloaded4CalculateSpeed += n;
                    //下载1KB耗费的时间是毫秒级的，需要进行转换成秒
                    if (milliseconds4CalculateSpeed >= timeInterval2CalculateSpeed)
                    {
                        // Whole seconds: 500000 bytes over 2500 ms gives 500000 / 2 = 250000 bytes
                        // per second, and with 5000000 bytes left remainTime is 20 seconds; the
                        // divisor is at least 1 because the sum reached 1000 ms.
                        long speed = fileSize4downloaded4CalculateSpeed / (milliseconds4CalculateSpeed / 1000);
                        long remainTime = speed > 0 ? (fileBasicInfo.FileSize - fileSize4downloaded) / speed : 0;
                        milliseconds4CalculateSpeed = 0;
                        fileSize4downloaded4CalculateSpeed = 0;
                        fileDownResult.speed = formatDownSpeed(speed);
                        fileDownResult.remainTime = formatDownRemainTime(remainTime);
                    }
                    millisencondTimestamp0 = System.Environment.TickCount;

                    outputStream.Write(buff, 0, n);
                    // Progress is reported only while below the expected size, reusing one result
                    // object; the full-size report comes only after the hash check.
                    if (fileSize4downloaded < fileBasicInfo.FileSize)
                    {
                        fileDownResult.fileSize4HasDownloaded = fileSize4downloaded;

						if (progress != null) {
                            progress.Report(fileDownResult);
						}
                    }
					// Checked after every chunk is written, so a cancel takes effect within one
					// read; the OperationCanceledException is handled below.
					cancel.ThrowIfCancellationRequested();
				}
                log.Debug("从服务器上接收文件数据完成。");

                // Closing first sends the buffered bytes to disk before QETag reads the file.
                outputStream.Close();
                inputStream.Close();

                qETag = QETag.calcETag(localPath2SaveFile);
                log.Debug(fileBasicInfo.Filename + "文件下载完成，qetag为：" + qETag);
                if (qETag.Equals(fileBasicInfo.FileHash))
                {
                    fileDownResult.fileSize4HasDownloaded = fileBasicInfo.FileSize;
					if (progress != null) {
                        progress.Report(fileDownResult);
					}
                    downloadResult = true;
                    return downloadResult;
                } else {
					//文件的指纹不对 文件指纹不对的情况下，后续处理重试时，需要禁用866（Range)掉不完整的文件
					//如果当前的断点下载断开了，且文件指纹又不对，则算是一次网络异常重试，则禁用断点下载，并置为false，让重试方法感知到，进行重试支持禁用断点的下载
					//而如果是下载完了，那也算是重试一次，也会禁用，因此，设置为false的时机是不管是否下载完了，只要不对了，就会进行重试
					
					log.Error(localPath2SaveFile + "下载结束，但是下载下来的文件指纹不对！");
					// Tells DownWithRery to disable resume for the remaining attempts.
					isRightFingerprint = false;
					if (isLastTimes4Retry)
					{
						log.Error(localPath2SaveFile + "下载结束(重试也结束了)，但是下载下来的文件指纹不对！");
					    fileDownResult.fileSize4HasDownloaded = 0;
						if (progress != null) {
							FileDownError fileDownError = new FileDownError();
							fileDownError.message = "文件指纹错误";
							String errorMessage4FileHashNotMatch = "重试后下载下来的文件的指纹还是不对，结束下载！";
							Exception exception4FileHashNotMatch = new Exception(errorMessage4FileHashNotMatch);
							log.Error(errorMessage4FileHashNotMatch);
							fileDownError.exception = exception4FileHashNotMatch;
							fileDownResult.fileDownError = fileDownError;
							progress.Report(fileDownResult);
						}
						//移除数据文件，使其成为可查证的数据文件（因为它可能是下载了一半有问题，也可能是服务端的数据文件问题。）
						try {
							// The bad file gets a unique suffix of 32 hex digits instead of being
							// deleted; a failed move is only logged.
							File.Move(localPath2SaveFile, localPath2SaveFile + "." + System.Guid.NewGuid().ToString("N"));
						}
						catch (Exception ee) {
							log.Error(ee);
						}
						// true here means stop retrying, not success; the error has already been
						// sent through progress.
						downloadResult = true;
						return downloadResult;
					} else {
						// Deleted so the next attempt starts from an empty file, since
						// DownWithRery will disable resume.
						System.IO.File.Delete(localPath2SaveFile);
						downloadResult = false;
						return downloadResult;
					}
				}

			}
			catch (OperationCanceledException) {
                // Cancellation is final: progress gets an error with size 0, and true stops
                // DownWithRery from retrying.
                fileDownResult.fileSize4HasDownloaded = 0;
				if (progress != null) {
							FileDownError fileDownError = new FileDownError();
							fileDownError.message = "已取消下载";
							String errorMessage4FileHashNotMatch = "用户取消了下载，结束下载程序。";
							Exception exception = new Exception(errorMessage4FileHashNotMatch);
							fileDownError.exception = exception;
							fileDownResult.fileDownError = fileDownError;
					progress.Report(fileDownResult);
				}
				log.Info("您取消了下载！");
                downloadResult = true;
                 return downloadResult;
			}
			catch (WebException ex)
            {
                if (inputStream != null)
                {
                    inputStream.Close();
                }
                if (outputStream != null)
                {
                    outputStream.Close();
                }
				log.Error(localPath2SaveFile + "下载过程发生异常：", ex);
                //以下为底层抛错，重试时应允许重试
               
				if (isLastTimes4Retry)
				{
					// On the last attempt the failure is reported once through progress and true
					// ends the retries; earlier attempts return false so DownWithRery sleeps and
					// retries, keeping any partial file for resume.
					fileDownResult.fileSize4HasDownloaded = 0;
					if (progress != null) {
						FileDownError fileDownError = new FileDownError();
						fileDownError.message = "下载失败";
						fileDownError.exception = ex;
						fileDownResult.fileDownError = fileDownError;
						progress.Report(fileDownResult);
					}
					log.Error("重试结束，下载过程发生异常：", ex);
					downloadResult = true;
					return downloadResult;
				} else {
					downloadResult = false;
					return downloadResult;
				}
			}
			catch (System.Net.Sockets.SocketException ex)
			{
				if (inputStream != null)
				{
					inputStream.Close();
				}
				if (outputStream != null)
				{
					outputStream.Close();
				}
				log.Error(localPath2SaveFile + "下载过程发生异常:", ex);
                //以下为底层抛错，重试时应允许重试
				if (isLastTimes4Retry)
				{
					// Socket failures follow the same last-attempt rule as web failures.
					fileDownResult.fileSize4HasDownloaded = 0;
					if (progress != null) {
						FileDownError fileDownError = new FileDownError();
						fileDownError.message = "下载失败";
						fileDownError.exception = ex;
						fileDownResult.fileDownError = fileDownError;
						progress.Report(fileDownResult);
					}
					log.Error("下载过程发生异常:", ex);
					downloadResult = true;
					return downloadResult;
				} else {
					downloadResult = false;
					return downloadResult;
				}
			}
			catch (Exception ex)
			{
				// Any other failure, such as an IO error on the local file, is handled like a
				// network failure: retried until the last attempt, then reported.
				if (isLastTimes4Retry)
				{
					fileDownResult.fileSize4HasDownloaded = 0;
					if (progress != null) {
						FileDownError fileDownError = new FileDownError();
						fileDownError.message = "下载失败";
						fileDownError.exception = ex;
						fileDownResult.fileDownError = fileDownError;
						progress.Report(fileDownResult);
					}
					log.Error("下载过程发生异常：", ex);
					return true;
				} else {
					downloadResult = false;
					return downloadResult;

				}

            }
            finally
            {

				// Runs on every return path, including the early ones, so no file handle stays
				// open between attempts.
				if (inputStream != null)
				{
					inputStream.Close();
				}
				if (outputStream != null)
				{
					outputStream.Close();
				}
            }

        }


        private static String formatDownSpeed(long speed)
        {
            String strSpeed;
            // Integer division picks the unit: 1572864 B/s reaches 1 MiB and shows as 1.5M/s,
            // while 512000 shows as 500K/s.
            if ((speed / 1024 / 1024) > 0)
            {
                strSpeed = Math.Round(((decimal)speed) / ((decimal)1024 * 1024), 2).ToString() + "M/s";
            }
            else
            {
                strSpeed = Math.Round(((decimal)speed) / ((decimal)1024), 2).ToString() + "K/s";
            }
            return strSpeed;
        }

        private static String formatDownRemainTime(long remainTime)
        {
            String strRemainTime;
            // The largest whole unit wins: 90061 s gives 1.04天, 5400 s gives 1.5小时, 90 s gives
            // 1.5分, and 45 s stays 45秒.
            if ((remainTime / 60 / 60 / 24) > 0)
            {
                strRemainTime = Math.Round(((decimal)remainTime) / ((decimal)60 * 60 * 24), 2).ToString() + "天";
            }
            else if ((remainTime / 60 / 60) > 0)
            {
                strRemainTime = Math.Round(((decimal)remainTime) / ((decimal)60 * 60), 2).ToString() + "小时";
            }
            else if ((remainTime / 60) > 0)
            {
                strRemainTime = Math.Round(((decimal)remainTime) / ((decimal)60), 2).ToString() + "分";
            }
            else
            {
                strRemainTime = remainTime + "秒";
            }
            return strRemainTime;
        }


        //服务器连不上时的错误
        private static HWFaultException GetNetworkErrorException()
        {
            // Every connection failure uses this same fault name and message.
            return new HWFaultException(HWFaultName.NetworkError, "无法连接到服务器，请检查您的网络。");
        }

    }
}
