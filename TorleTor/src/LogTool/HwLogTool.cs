/*
 * Writes exception messages to ExceptionLog.log in the root folder that HWPathUtility.GetRootPath
 * resolves, caching that folder in a static field on first use. WriteDebugLog has an empty body,
 * so only WriteExceptionLog writes anything.
 */
using System;
using System.IO;
using TorleTor.PathTool;

namespace TorleTor.LogTool
{
    public class HwLogTool
    {
        private static string _rootPath;

        public static void WriteDebugLog(string str, int lev = 0)
        {
        }

            public static void WriteExceptionLog(string str, int lev = 0)
            {
            try
            {
                // The root is looked up only while the cache is null; after a non-null result,
                // later changes to the dll location do not move the log.
                if (_rootPath == null)
                {
                    _rootPath = HWPathUtility.GetRootPath();

                }

                // A null or empty root skips the write instead of logging relative to the working
                // directory.
                if (_rootPath != null && _rootPath != "")
                {
                    DateTime dt = DateTime.Now;
                    var currentTimeLabel = dt.ToString("yyyy-MM-dd HH:mm:ss fff");

                    var writerFilePath = Path.Combine(_rootPath, "ExceptionLog.log");
                    // Opened in append mode; each entry gets a millisecond timestamp and a
                    // trailing blank line.
                    // The using block closes the file even when a write fails.
                    using (var writerException = new StreamWriter(writerFilePath, true))
                    {
                        writerException.WriteLine(String.Format("[{0}] {1}", currentTimeLabel, str));
                        writerException.WriteLine();
                        writerException.Flush();
                    }
                }
            }
            catch (Exception e)
            {
                // Errors from path lookup or file I/O are caught here, so a failed log write is
                // silent and never reaches the caller.
                var t = e.Message;
            }
        }
    }
}
