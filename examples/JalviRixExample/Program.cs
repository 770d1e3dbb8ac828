using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using JalviRix;
using JalviRix.bean;
using JalviRix.Log4Net;

namespace JalviRixExample
{
    /// <summary>
    /// Uses JalviRix against a running publishing server: a REST GET with placeholders, an upload of
    /// a local file to the server and to the object store, and a download of it back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: JalviRixExample.exe <server, e.g. http://127.0.0.1:8080> <file to upload>");
                return 1;
            }
            string server = args[0];
            string file = Path.GetFullPath(args[1]);
            MyLog4Net.initLog4Net("JalviRixExample.log");

            PublishedVersion version = HWRestClient.getInstance().ExecuteGet4Json<PublishedVersion>(server,
                "/common/softPublishVersion/{productId}/{version2Get}/{winPlatform2Get}/{userId}",
                new Placeholder { name = "productId", value = "2" },
                new Placeholder { name = "version2Get", value = "0.0.0" },
                new Placeholder { name = "winPlatform2Get", value = "64" },
                new Placeholder { name = "userId", value = "youke" });
            Console.WriteLine("GET softPublishVersion: " + version.title + " " + version.version + ", " + version.fileKey + " (" + version.fileSize + " bytes)");

            string key = "example/" + Path.GetFileName(file);
            string hash = Upload("GaltariaLocal", server + "/upload/" + key, key, file);
            Upload("QiNiu", "example-token", "example/qiniu-" + Path.GetFileName(file), file);

            FileBasicInfo uploaded = new FileBasicInfo
            {
                FileKey = key,
                Filename = Path.GetFileName(file),
                FileSize = new FileInfo(file).Length,
                FileHash = hash,
                FileUrl = server + "/files/" + key
            };
            string target = Path.Combine("downloaded", uploaded.Filename);
            bool done = HWFileDownloadClient.getInstance().DownAsync(uploaded, target, new Report<FileDownResult>(result =>
                Console.WriteLine("download: " + result.fileSize4HasDownloaded + " of " + uploaded.FileSize + " bytes, " + result.speed
                    + (result.fileDownError == null ? "" : ", " + result.fileDownError.message))), CancellationToken.None).Result;
            Console.WriteLine("download " + (done ? "finished" : "failed") + ": " + Path.GetFullPath(target));
            return done ? 0 : 2;
        }

        /// <summary>
        /// Uploads and waits for the final report, which comes after the call returns; the hash on success.
        /// </summary>
        private static string Upload(string storageType, string upToken, string key, string file)
        {
            TaskCompletionSource<HWFileUploadProgress> finished = new TaskCompletionSource<HWFileUploadProgress>();
            HWFileUploadClient.getInstance().uploadAsync(storageType, upToken, key, file, new Report<HWFileUploadProgress>(progress =>
            {
                Console.WriteLine("upload " + storageType + ": " + progress.ProgressPercentage + "% " + progress.Message);
                if (progress.IsFinished)
                {
                    finished.TrySetResult(progress);
                }
            }), CancellationToken.None).Wait();
            HWFileUploadProgress last = finished.Task.Result;
            Console.WriteLine("upload " + storageType + " " + (last.IsSuccess ? "succeeded, hash " + last.Hash : "failed"));
            return last.Hash;
        }

        /// <summary>
        /// Reports at once on the reporting thread, so each report is seen as it was made.
        /// </summary>
        private class Report<T> : IProgress<T>
        {
            private readonly Action<T> action;

            public Report(Action<T> action)
            {
                this.action = action;
            }

            void IProgress<T>.Report(T value)
            {
                action(value);
            }
        }

        /// <summary>
        /// The fields of the publishing service's answer that this example prints.
        /// </summary>
        private class PublishedVersion
        {
            public string title { get; set; }
            public string version { get; set; }
            public string fileKey { get; set; }
            public long fileSize { get; set; }
        }
    }
}
