/*
 * Runs the upload and download clients end to end against local HTTP servers and scratch folders.
 * Uploads go through Upload, which waits for the progress report marked finished because that
 * report may arrive after the async call completes. Downloads go through Published and Download,
 * which publish the shared Content bytes and collect copies of every progress report. Object-store
 * uploads are pointed at a scratch folder through QINIU_BUCKET_DIR, and each test restores the
 * variable in finally; one download test also edits the client's static task map under its lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalviRix;
using JalviRix.bean;
using JalviRix.common;
using Xunit;

namespace Tests.JalviRix
{
    public class TransferTests
    {
        /// <summary>
        /// 300000 bytes of a repeating pattern (i * 7, truncated to a byte), enough to be fetched
        /// in parts; the resume test keeps the first 200000 on disk.
        /// </summary>
        private static readonly byte[] Content = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();

        /// <summary>Uploads and waits for the final report, which may come after the call returns.</summary>
        private static HWFileUploadProgress Upload(string storageType, string upToken, string key, string file, CancellationToken cancel = default(CancellationToken))
        {
            // Holds the finished report; TrySetResult ignores any later finished report instead of
            // throwing.
            TaskCompletionSource<HWFileUploadProgress> finished = new TaskCompletionSource<HWFileUploadProgress>();
            HWFileUploadClient.getInstance().uploadAsync(storageType, upToken, key, file, new SyncProgress<HWFileUploadProgress>(progress =>
            {
                if (progress.IsFinished)
                {
                    // The fields are copied into a new object so later reports cannot change what
                    // the test reads.
                    finished.TrySetResult(new HWFileUploadProgress { IsFinished = true, IsSuccess = progress.IsSuccess, Hash = progress.Hash, Message = progress.Message });
                }
            }), cancel).Wait();
            // Wait on uploadAsync only shows that the call returned; the finished report then has
            // 30 more seconds to arrive before the test fails.
            Assert.True(finished.Task.Wait(TimeSpan.FromSeconds(30)), "the upload reports its end");
            return finished.Task.Result;
        }

        [Fact]
        public void UploadToTheOwnServerStoresTheFileUnderItsKey()
        {
            using (RunningPublishServer server = new RunningPublishServer())
            using (ScratchFolder local = new ScratchFolder())
            {
                string file = Path.Combine(local.Path, "model.rvt");
                File.WriteAllBytes(file, Content);

                // For the own server the upload token is the target URL. The file must land under
                // the server folder at the key path, and the reported hash must equal the file's
                // QETag.
                HWFileUploadProgress result = Upload("GaltariaLocal", server.Url + "/upload/models/model.rvt", "models/model.rvt", file);

                Assert.True(result.IsSuccess, result.Message);
                Assert.Equal(QETag.calcETag(file), result.Hash);
                Assert.Equal(Content, File.ReadAllBytes(Path.Combine(server.Folder, "models", "model.rvt")));
            }
        }

        [Fact]
        public void UploadToTheOwnServerReportsARefusalAnErrorStatusAndACancellation()
        {
            // The handler reads the request body and always answers with a refusal JSON; only
            // /broken also gets status 500, so one server covers both a refused upload and an HTTP
            // error.
            using (TestHttpServer server = new TestHttpServer(context =>
            {
                TestHttpServer.Body(context);
                if (context.Request.Url.AbsolutePath == "/broken")
                {
                    context.Response.StatusCode = 500;
                }
                TestHttpServer.Answer(context, "{\"success\":false,\"message\":\"quota exceeded\"}");
            }))
            using (ScratchFolder local = new ScratchFolder())
            {
                string file = Path.Combine(local.Path, "model.rvt");
                File.WriteAllBytes(file, Content);

                HWFileUploadProgress refused = Upload("GaltariaLocal", server.Url + "/upload/model.rvt", "model.rvt", file);
                HWFileUploadProgress broken = Upload("GaltariaLocal", server.Url + "/broken", "model.rvt", file);
                // The token is cancelled from the start; the upload must still report a finished,
                // failed result carrying the cancellation message.
                HWFileUploadProgress cancelled = Upload("GaltariaLocal", server.Url + "/upload/model.rvt", "model.rvt", file, new CancellationToken(true));

                Assert.False(refused.IsSuccess);
                Assert.Contains("quota exceeded", refused.Message);
                Assert.False(broken.IsSuccess);
                Assert.False(cancelled.IsSuccess);
                Assert.Equal("上传操作被取消", cancelled.Message);
            }
        }

        [Fact]
        public void UploadToTheObjectStoreStoresTheFileInTheBucket()
        {
            using (ScratchFolder bucket = new ScratchFolder())
            using (ScratchFolder local = new ScratchFolder())
            {
                string file = Path.Combine(local.Path, "model.rvt");
                File.WriteAllBytes(file, Content);
                // The previous value is saved so the finally block can restore it after the test
                // redirects the bucket to the scratch folder.
                string bucketBefore = Environment.GetEnvironmentVariable("QINIU_BUCKET_DIR");
                Environment.SetEnvironmentVariable("QINIU_BUCKET_DIR", bucket.Path);
                try
                {
                    HWFileUploadProgress result = Upload("QiNiu", "token", "models/model.rvt", file);
                    List<QiNiuFileUploadResult> reports = new List<QiNiuFileUploadResult>();
                    // upload2QiNiuAsync is also called directly to check its own report type: the
                    // last report must be finished and OK, and its response text must contain the
                    // file's hash.
                    HWFileUploadClient.getInstance().upload2QiNiuAsync("token", "models/again.rvt", file,
                        new SyncProgress<QiNiuFileUploadResult>(report => reports.Add(report)), CancellationToken.None).Wait();

                    Assert.True(result.IsSuccess, result.Message);
                    Assert.Equal(QETag.calcETag(file), result.Hash);
                    Assert.Equal(Content, File.ReadAllBytes(Path.Combine(bucket.Path, "models", "model.rvt")));
                    Assert.True(reports.Last().isFinished && reports.Last().callRet.OK);
                    Assert.Contains(QETag.calcETag(file), reports.Last().callRet.Response);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("QINIU_BUCKET_DIR", bucketBefore);
                }
            }
        }

        [Fact]
        public void UploadRefusesBadArgumentsAndReportsAStoreFailure()
        {
            using (ScratchFolder local = new ScratchFolder())
            {
                string file = local.File("model.rvt");
                HWFileUploadClient client = HWFileUploadClient.getInstance();

                // An empty key must fail with the invalid-argument message. Each ThrowsAsync is
                // completed through Result or Wait so that its assertion actually runs.
                Assert.Contains("参数无效", Assert.ThrowsAsync<Exception>(() => client.uploadAsync("QiNiu", "token", "", file, null, CancellationToken.None)).Result.Message);
                // An unknown storage type must throw ArgumentException.
                Assert.ThrowsAsync<ArgumentException>(() => client.uploadAsync("Dropbox", "token", "key", file, null, CancellationToken.None)).Wait();
                Assert.Contains("无效的上传token", Assert.ThrowsAsync<Exception>(() => client.uploadAsync("GaltariaLocal", "ftp://host/upload", "key", file, null, CancellationToken.None)).Result.Message);

                string bucketBefore = Environment.GetEnvironmentVariable("QINIU_BUCKET_DIR");
                // With the bucket variable cleared, the object-store upload has nowhere to store
                // the file; it must end in a finished, unsuccessful report rather than an
                // exception.
                Environment.SetEnvironmentVariable("QINIU_BUCKET_DIR", null);
                try
                {
                    HWFileUploadProgress noBucket = Upload("QiNiu", "token", "key", file);
                    Assert.True(noBucket.IsFinished);
                    Assert.False(noBucket.IsSuccess);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("QINIU_BUCKET_DIR", bucketBefore);
                }
            }
        }

        private static FileBasicInfo Published(RunningPublishServer server, string fileKey)
        {
            // Package puts the bytes on the server under fileKey and returns the stored file's
            // path, whose QETag becomes the expected FileHash.
            string file = server.Package(fileKey, Content);
            return new FileBasicInfo { FileKey = fileKey, Filename = Path.GetFileName(fileKey), FileSize = Content.Length, FileHash = QETag.calcETag(file), FileUrl = server.Url + "/files/" + fileKey };
        }

        private static bool Download(FileBasicInfo info, string target, List<FileDownResult> reports, CancellationToken cancel)
        {
            // Blocks on the bool that DownAsync returns, and copies each report's byte count and
            // error into the list.
            return HWFileDownloadClient.getInstance().DownAsync(info, target,
                new SyncProgress<FileDownResult>(report => reports.Add(new FileDownResult { fileSize4HasDownloaded = report.fileSize4HasDownloaded, fileDownError = report.fileDownError })), cancel).Result;
        }

        [Fact]
        public void DownloadFetchesTheFileIntoANewFolderAndChecksItsHash()
        {
            using (RunningPublishServer server = new RunningPublishServer())
            using (ScratchFolder local = new ScratchFolder())
            {
                FileBasicInfo info = Published(server, "packages/a.zip");
                // The "new" folder does not exist yet, so the download must create it.
                string target = Path.Combine(local.Path, "new", "a.zip");
                List<FileDownResult> reports = new List<FileDownResult>();

                Assert.True(Download(info, target, reports, CancellationToken.None));

                Assert.Equal(Content, File.ReadAllBytes(target));
                // The last report must show the full byte count and no error.
                Assert.Equal(Content.Length, reports.Last().fileSize4HasDownloaded);
                Assert.Null(reports.Last().fileDownError);
            }
        }

        [Fact]
        public void DownloadResumesAPartialFileByRange()
        {
            using (RunningPublishServer server = new RunningPublishServer())
            using (ScratchFolder local = new ScratchFolder())
            {
                FileBasicInfo info = Published(server, "packages/b.zip");
                string target = Path.Combine(local.Path, "b.zip");
                // The first 200000 bytes on disk already match Content, so fetching the rest must
                // complete the file. Every report must then show more than 200000 bytes, because
                // the count includes the part already present.
                File.WriteAllBytes(target, Content.Take(200000).ToArray());
                List<FileDownResult> reports = new List<FileDownResult>();

                Assert.True(Download(info, target, reports, CancellationToken.None));

                Assert.All(reports, report => Assert.True(report.fileSize4HasDownloaded > 200000, "only the rest is fetched"));
                Assert.Equal(Content, File.ReadAllBytes(target));
            }
        }

        [Fact]
        public void ACompressedAnswerIsStoredUncompressed()
        {
            using (TestHttpServer server = new TestHttpServer(context =>
            {
                // The server gzips every answer and says so in Content-Encoding; leaveOpen true
                // keeps the response stream open after the GZipStream is disposed.
                context.Response.AddHeader("Content-Encoding", "gzip");
                using (GZipStream gzip = new GZipStream(context.Response.OutputStream, CompressionMode.Compress, true))
                {
                    gzip.Write(Content, 0, Content.Length);
                }
            }))
            using (ScratchFolder local = new ScratchFolder())
            {
                string plain = Path.Combine(local.Path, "plain.zip");
                File.WriteAllBytes(plain, Content);
                // The expected hash comes from an uncompressed copy, so the download passes only
                // if the stored file is the decompressed content.
                FileBasicInfo info = new FileBasicInfo { FileKey = "g.zip", Filename = "g.zip", FileSize = Content.Length, FileHash = QETag.calcETag(plain), FileUrl = server.Url + "/files/g.zip" };
                string target = Path.Combine(local.Path, "g.zip");

                Assert.True(Download(info, target, new List<FileDownResult>(), CancellationToken.None));

                Assert.Equal(Content, File.ReadAllBytes(target));
            }
        }

        [Fact]
        public void AHashMismatchEndsWithAnErrorAndSetsTheFileAside()
        {
            using (RunningPublishServer server = new RunningPublishServer())
            using (ScratchFolder local = new ScratchFolder())
            {
                FileBasicInfo info = Published(server, "packages/c.zip");
                // Forces a mismatch with the real content's hash.
                info.FileHash = "Fwrong";
                string target = Path.Combine(local.Path, "c.zip");
                List<FileDownResult> reports = new List<FileDownResult>();

                // DownAsync still returns true; the failure shows only in the last report's error
                // message.
                Assert.True(Download(info, target, reports, CancellationToken.None));

                Assert.Equal("文件指纹错误", reports.Last().fileDownError.message);
                Assert.False(File.Exists(target));
                // The target name stays free, and exactly one file starting with "c.zip." remains
                // beside it.
                Assert.Single(Directory.GetFiles(local.Path, "c.zip.*"));
            }
        }

        [Fact]
        public void AUrlAlreadyBeingDownloadedWaitsForThatDownloadToEnd()
        {
            using (RunningPublishServer server = new RunningPublishServer())
            using (ScratchFolder local = new ScratchFolder())
            {
                FileBasicInfo info = Published(server, "packages/d.zip");
                string target = Path.Combine(local.Path, "d.zip");
                // Registers the URL in the static task map under HWFileDownloadClient.locker, as
                // if another download of it were running.
                lock (HWFileDownloadClient.locker)
                {
                    HWFileDownloadClient.fileDownTaskMap.Add(info.FileUrl, info);
                }
                Task<bool> waiting = HWFileDownloadClient.getInstance().DownAsync(info, target, null, CancellationToken.None);
                try
                {
                    // While the URL stays registered, the new download must neither finish within
                    // 500 ms nor create the target.
                    Assert.False(waiting.Wait(500), "the same URL is not downloaded twice at once");
                    Assert.False(File.Exists(target));
                }
                finally
                {
                    lock (HWFileDownloadClient.locker)
                    {
                        // Removing the entry in finally releases the waiting download even if an
                        // assert above fails.
                        HWFileDownloadClient.fileDownTaskMap.Remove(info.FileUrl);
                    }
                }

                // Once the entry is removed, the download must complete and write the full
                // content.
                Assert.True(waiting.Wait(TimeSpan.FromSeconds(30)) && waiting.Result);
                Assert.Equal(Content, File.ReadAllBytes(target));
            }
        }

        [Fact]
        public void ACancelledDownloadReportsTheCancellation()
        {
            using (RunningPublishServer server = new RunningPublishServer())
            using (ScratchFolder local = new ScratchFolder())
            {
                FileBasicInfo info = Published(server, "packages/e.zip");
                List<FileDownResult> reports = new List<FileDownResult>();

                // A token cancelled from the start still yields true, with the cancellation
                // message in the last report.
                Assert.True(Download(info, Path.Combine(local.Path, "e.zip"), reports, new CancellationToken(true)));

                Assert.Equal("已取消下载", reports.Last().fileDownError.message);
            }
        }
    }
}
