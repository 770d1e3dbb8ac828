/*
 * Checks that MyLog4Net.initLog4Net, given a file name, sends log4net output to that file under
 * the log folder of HWPathUtility.GetRootPath(). The work runs through Isolated.Run with the file
 * name as its argument, and the log file is deleted afterwards.
 */
using System.IO;
using JalviRix.Log4Net;
using TorleTor.PathTool;
using Xunit;

namespace Tests.JalviRix
{
    public class LogTests
    {
        [Fact]
        public void InitLog4NetLogsToTheNamedFileUnderRootLog()
        {
            string log = Path.Combine(HWPathUtility.GetRootPath(), "log", "isolated-test.log");
            try
            {
                string written = Isolated.Run(fileName =>
                {
                    MyLog4Net.initLog4Net(fileName);
                    log4net.LogManager.GetLogger("test").Info("logged through the shipped config");
                    // Shutdown closes the appenders, so the file is complete before it is read.
                    log4net.LogManager.Shutdown();
                    return File.ReadAllText(Path.Combine(HWPathUtility.GetRootPath(), "log", fileName));
                }, "isolated-test.log");

                Assert.Contains("INFO  test - logged through the shipped config", written);
            }
            finally
            {
                File.Delete(log);
            }
        }
    }
}
