using System.DirectoryServices;
using System.ServiceProcess;
using Microsoft.Web.Administration;
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using System.Reflection;

namespace BelraBex.Core.util
{
    /// <summary>
    /// IIS 工具类
    /// </summary>
    class HWIISUtil
    {
        #region logger
        private static log4net.ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Runs once, before the first member access. A failure in HWOSUtil.GetOSFullName would
        /// surface as a TypeInitializationException on the first use of the class.
        /// </summary>
        static HWIISUtil()
        {
            HWLog4Net.Init();
            string osFullName = HWOSUtil.GetOSFullName();
            logger.Info("当前系统为【"+ osFullName+"】");
        }
        #endregion

        #region IIS 相关的操作方法
        /// <summary>
        /// 获取IIS下的网站信息
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string,string> GetIISWebVirtualDirs()
        {
            Dictionary<string, string> virtualDirs = new Dictionary<string, string>();

            try
            {
                DirectoryEntry rootEntry = new DirectoryEntry("IIS://localhost/w3svc");
                // Tracks one more than the highest numeric site name seen, starting at 1; for
                // example, site names 1 and 3 leave it at 4.
                int maxWebSiteId = 1;
                logger.Info("------------------------获取IIS下的web站点信息：开始------------------------");
                foreach (DirectoryEntry childEntry in rootEntry.Children)//for each website
                {
                    // Only children of schema class IIsWebServer count as sites; the site name is
                    // parsed as a number further down.
                    if (childEntry.SchemaClassName.Equals("IIsWebServer", StringComparison.OrdinalIgnoreCase))
                    {
                        logger.Info("Name:" + childEntry.Name);
                        logger.Info("Path:" + GetROOTWebsitePhysicalPath(childEntry));
                        logger.Info("ServerBindings:" + childEntry.Properties["ServerBindings"].Value);
                        logger.Info("");
                        // Virtual directories are read from the site's ROOT node, one level below
                        // the site entry.
                        DirectoryEntry grandEntry = new DirectoryEntry(childEntry.Path + "/ROOT");//for each app physical path
                        foreach (DirectoryEntry grandChildEntry in grandEntry.Children)//for each app's virtual path
                        {
                            if (grandChildEntry.SchemaClassName.Equals("IIsWebVirtualDir", StringComparison.OrdinalIgnoreCase))
                            {
                                string name = grandChildEntry.Name;
                                string path = (string)grandChildEntry.Properties["Path"].Value;
                                // Keys are shared across all sites, so when two sites have a
                                // virtual directory of the same name, the first one enumerated
                                // keeps its path.
                                if (!virtualDirs.ContainsKey(name))
                                {
                                    virtualDirs.Add(name, path);
                                }
                             
                                logger.Info("SchemaClassName:" + grandChildEntry.SchemaClassName);
                                logger.Info("Name:" + name);
                                logger.Info("Path:" + path);
                                logger.Info("");
                            }
                        }
                        // A site name that is not a number throws here. The outer catch logs it,
                        // and the dictionary is returned with only the entries gathered so far.
                        int currentWebSiteId = Convert.ToInt32(childEntry.Name);
                        if (currentWebSiteId >= maxWebSiteId)
                        {
                            maxWebSiteId = currentWebSiteId + 1;
                        }
                    }
                }
                logger.Info("------------------------获取IIS下的web站点信息：结束------------------------");
            }
            catch (Exception err)
            {
                logger.Error("发生异常：", err);
            }
            return virtualDirs;
        }

        public static void StopIIS(IProgress<string> progress)
        {
            string progressInfo = "";
            try
            {
                // A stop is requested only when the status is Running; any other status leaves the
                // service alone and reports nothing.
                ServiceController iisAdminService = new ServiceController("iisadmin");
                if (iisAdminService.Status == ServiceControllerStatus.Running)
                {

                    progressInfo = "准备停止IIS...";
                    HWProgressUtil.Report(progress, progressInfo);
                    logger.Info(progressInfo);
                    // Stop sends the request and returns without waiting, so the status logged
                    // next may not yet be Stopped.
                    iisAdminService.Stop();
                    progressInfo = "停止IIS命令已经执行...";
                    logger.Info(progressInfo);
                    HWProgressUtil.Report(progress, progressInfo);
                    logger.Info("IIS的状态：" + iisAdminService.Status.ToString());
                }

            }
            catch (Exception err)
            {
                logger.Error("停止IIS发生异常：", err);
                HWProgressUtil.Report(progress, "停止IIS发生异常："+err.Message);
            }

        }

        public static void StartIIS(IProgress<string> progress)
        {
            string progressInfo = "";
            try
            {
                ServiceController iisAdminService = new ServiceController("iisadmin");
               

                // Only a Stopped service is started; every other status, pending ones included,
                // takes the already-running branch.
                if (iisAdminService.Status == ServiceControllerStatus.Stopped)
                {
                    progressInfo = "准备启动IIS...";
                    logger.Info(progressInfo);
                    HWProgressUtil.Report(progress, progressInfo);
                    // Start returns without waiting, so the status reported below may not yet be
                    // Running.
                    iisAdminService.Start();
                    progressInfo = "启动IIS命令已经执行...";
                    logger.Info(progressInfo);
                    HWProgressUtil.Report(progress, progressInfo);                    
                }
                else
                {
                    progressInfo = "IIS运行中，无需重复启动。";
                    logger.Info(progressInfo);
                    HWProgressUtil.Report(progress, progressInfo);
                }
                progressInfo = "IIS的状态：" + iisAdminService.Status.ToString();
                logger.Info(progressInfo);
                HWProgressUtil.Report(progress, progressInfo);

            }
            catch (Exception err)
            {
                logger.Error("启动IIS发生异常：", err);
                HWProgressUtil.Report(progress, "启动IIS发生异常：" + err.Message);
            }

        }
        /// <summary>
        /// 关闭默认站点
        /// </summary>
        public static void StopDefaultWebSite()
        {
            try
            {
                using (ServerManager manager = new ServerManager())
                {
                    // Looks the site up by its exact, case-sensitive name. When no site has that
                    // name, nothing is stopped and nothing is logged.
                    Site foundSite = manager.Sites.FirstOrDefault(s => s.Name == "Default Web Site");
                    if (foundSite != null)
                    {
                        foundSite.Stop();
                    }
                }
            }
            catch (Exception err)
            {
                logger.Error("发生异常：", err);
            }
        }
        /// <summary>
        /// 启动默认站点
        /// </summary>
        public static void StartDefaultWebSite()
        {
            try
            {
                using (ServerManager manager = new ServerManager())
                {
                    // Same lookup as in StopDefaultWebSite; a missing site is skipped without a
                    // message.
                    Site foundSite = manager.Sites.FirstOrDefault(s => s.Name == "Default Web Site");
                    if (foundSite != null)
                    {
                        foundSite.Start();
                    }
                }
            }
            catch (Exception err)
            {
                logger.Error("发生异常：", err);
            }
        }

        /// <summary>
        /// 当不存在默认站点的时候返回ObjectState.Unknown
        /// </summary>
        /// <returns></returns>
        public static ObjectState GetDefaultWebSiteStatus()
        {
            // Left as ObjectState.Unknown both when the site is missing and when ServerManager
            // throws.
            ObjectState state = ObjectState.Unknown;
            try
            {
                using (ServerManager manager = new ServerManager())
                {
                    Site foundSite = manager.Sites.FirstOrDefault(s => s.Name == "Default Web Site");
                    if (foundSite != null)
                    {
                        state = foundSite.State;
                    }
                }
            }
            catch (Exception err)
            {
                logger.Error("发生异常：", err);
            }
            return state;
        }

        /// <summary>
        /// 启动/关闭应用程序池
        /// </summary>
        /// <param name="appPoolName"></param>
        /// <param name="method">“Start"/"Stop"</param>
        public static void ManageAppPoolRun(string appPoolName,string method,IProgress<string> progress = null)
        {
            // Both entries are declared outside the try so the finally block can close whichever
            // ones were opened.
            DirectoryEntry iisAppPool = null;
            DirectoryEntry appPool = null;
            string progressInfo = "";
            try
            {
                // Validation throws inside the try, so the catch below logs and reports a failure
                // message as well, and the caller never sees the exception.
                if(string.IsNullOrEmpty(appPoolName)|| string.IsNullOrEmpty(method))
                {
                    progressInfo = "appPoolName和method参数不能为空！";
                    HWProgressUtil.Report(progress, progressInfo);
                    throw new Exception(progressInfo);
                }
                // Only the exact strings Start and Stop pass; for example, start in lower case is
                // rejected.
                if(!method.Equals("Start")&&!method.Equals("Stop"))
                {
                    progressInfo = "method参数只能取值【Start/Stop】，且区分大小写！";
                    HWProgressUtil.Report(progress, progressInfo);
                    throw new Exception(progressInfo);
                }
                progressInfo = "查找应用程序池【"+appPoolName+"】即将开始..." ;
                HWProgressUtil.Report(progress, progressInfo);
                logger.Info(progressInfo);
                //指定关闭WWW服务的ApplicationPool，W3SVC实际是指我们IIS的WEB服务
                iisAppPool = new DirectoryEntry("IIS://localhost/W3SVC/AppPools");

                // Searches the AppPools container for a child with this name and schema class
                // IIsApplicationPool. A failed lookup ends in the catch below.
                appPool = iisAppPool.Children.Find(appPoolName, "IIsApplicationPool");

                progressInfo = "查找应用程序池【" + appPoolName + "】完成！";
                HWProgressUtil.Report(progress, progressInfo);
                logger.Info(progressInfo);

                progressInfo = "应用程序池【"+ appPoolName + "】执行【"+ method + "】即将开始...";
                HWProgressUtil.Report(progress, progressInfo);
                logger.Info(progressInfo);

                //Start OR Stop IIS WEB Service
                appPool.Invoke(method, null);
                //save
                iisAppPool.CommitChanges();

                // Reached only when both Invoke and CommitChanges return without throwing.
                progressInfo = "应用程序池【" + appPoolName + "】执行【" + method + "】成功！";
                HWProgressUtil.Report(progress, progressInfo);
                logger.Info(progressInfo);
            }catch(Exception err)
            {
                logger.Error("应用程序池【" + appPoolName + "】执行【" + method + "】失败：", err);
                HWProgressUtil.Report(progress, "应用程序池【" + appPoolName + "】执行【" + method + "】失败：" + err.Message);
            }
            finally
            {
                if(appPool!=null)
                {
                    appPool.Close();
                }
                if(iisAppPool!=null)
                {
                    iisAppPool.Close();
                }
            }
        }
        
	/// <summary>
	/// Get the state of Application Pool
	/// </summary>
	/// <param name = "appPoolName">Name of Application Pool</param>
	/// <param name="progress">进度回调</param>
    /// <returns>Starting,Started,Stopping,Stopped,Pausing,Paused,Continuing,Unknown</returns>
	public static string GetAppPoolState(string appPoolName,IProgress<string> progress){
		// Returned unchanged when the lookup or the cast fails, so a failure and an unknown state
		// both read Unknown.
		string sState = "Unknown";
		DirectoryEntry iisAppPool = null;
		try{
			// create a new instance of the DirectoryEntry - specific to the application pool
			iisAppPool = new DirectoryEntry("IIS://localhost/W3SVC/AppPools/" + appPoolName);
			// get the state of the application pool
			switch ((int)iisAppPool.InvokeGet("AppPoolState"))
			{
				// Maps the numeric AppPoolState value to a name; for example, 4 gives Stopped, and
				// any value outside 1 to 7 gives Unknown. A result that is not an int makes the
				// cast above throw, and the catch handles it.
				case 1:  sState = "Starting";break;
				case 2:  sState = "Started";break;
				case 3:  sState = "Stopping";break;
				case 4:  sState = "Stopped";break;
				case 5:  sState = "Pausing";break;
				case 6:  sState = "Paused";break;
				case 7:  sState = "Continuing";break;
				default: sState = "Unknown";break;
			}
		}catch (Exception ex){
			logger.Error("应用程序池【" + appPoolName + "】执行【AppPoolState】失败：", ex);
            HWProgressUtil.Report(progress, "应用程序池【" + appPoolName + "】执行【AppPoolState】失败：" + ex.Message);
		} finally {
		// clean up
			if(iisAppPool != null){
				iisAppPool.Close();
			}
		}
        // Reported after the finally block, so the progress sink receives the resulting state,
        // Unknown included, even after a failure.
        HWProgressUtil.Report(progress, "应用程序池【" + appPoolName + "】的状态为【" + sState + "】");
        return sState;
	}
    #region helper method
    /// <summary>
    /// 获取web站点对应的物理路径
    /// </summary>
    /// <param name="rootEntry"></param>
    /// <returns></returns>
    static string GetROOTWebsitePhysicalPath(DirectoryEntry rootEntry)
        {
            string result = "";
            try
            {
                // Searches the site's direct children for a virtual directory named root in any
                // letter case. If several match, the last one wins; if none match, the result
                // stays empty.
                foreach (DirectoryEntry grandChildEntry in rootEntry.Children)//for each app physical path
                {
                    if (grandChildEntry.SchemaClassName == "IIsWebVirtualDir" && grandChildEntry.Name.ToLower() == "root")
                    {
                        // A missing Path value gives an empty string rather than null.
                        if (grandChildEntry.Properties["Path"].Value != null)
                        {
                            result = grandChildEntry.Properties["Path"].Value.ToString();
                        }else
                        {
                            result = "";
                        }
                    }

                }
            }
            catch (Exception err)
            {
                logger.Error("发生异常：", err);
            }
            return result;
        }
        #endregion
        #endregion

    }
}
