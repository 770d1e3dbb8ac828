/*
 * Finds the server installations on this machine by scanning IIS virtual directories, and starts
 * or stops their IIS site and application pools in the background. GetInstallInfos does the core
 * work: it maps each virtual directory whose name begins with a known service prefix to a
 * four-digit version and keeps one record per version. Each record holds paths read from config
 * files in the install folder, plus details about the host. Stop and Start both call it first, act
 * only on the versions it found, and report progress through an IProgress<string>. The static
 * constructor sets up the shared logger and logging before any member runs.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using BelraBex.Core.util;
using TorleTor.CommonUtil;
using BelraBex.Core.bean;
using System.Linq;

namespace BelraBex
{
    public class HWRevitServer
    {
        /// <summary>
        /// Shared by every static method; assigned once in the static constructor.
        /// </summary>
        private static ILog logger;

        /// <summary>
        /// Runs before the first access to any member, so logging is already initialised when
        /// GetInstallInfos or Start first writes to the log.
        /// </summary>
        static HWRevitServer()
        {
            logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            HWLog4Net.Init();
            logger.Info("当前系统为【" + HWOSUtil.GetOSFullName() + "】");
        }
        /// <summary>
        /// Runs the synchronous scan on the thread pool so a UI caller can await it without
        /// blocking; the result is the same as GetInstallInfos.
        /// </summary>
        public static async Task<Dictionary<int, RevitServerInstallInfo>> GetInstallInfosAsync(bool hardwareCodeRequired = false)
        {
            return await Task.Run(() =>
            {
                return GetInstallInfos(hardwareCodeRequired);

            });
        }
        public static void PreventWindowsSystemSleep(bool includeDisplay = false)
        {
            try
            {
                SystemSleepManagementUtil.PreventSleep(includeDisplay);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the caller continues whether or not sleep
                // was prevented.
                logger.Error("阻止休眠发生异常：", ex);
            }
        }
        /// <summary>
        /// Returns a map keyed by version. It is empty, never null, when there are no virtual
        /// directories or none match a prefix. Host name, OS name and IP are queried again for each
        /// version found.
        /// </summary>
        public static Dictionary<int, RevitServerInstallInfo> GetInstallInfos(bool hardwareCodeRequired = false)
        {
            Dictionary<int, RevitServerInstallInfo> result = new Dictionary<int, RevitServerInstallInfo>();

            logger.Info("获取当前机器上安装了的revit server的版本号信息......");
            Dictionary<string, string> dic = HWIISUtil.GetIISWebVirtualDirs();

            if (dic == null || dic.Count == 0)
            {
                //本机没有revit server
                return result;
            }
            foreach (string key in dic.Keys)
            {
                if (key.StartsWith("AdminService") ||
                            key.StartsWith("LocalService") ||
                            key.StartsWith("ModelService") ||
                            key.StartsWith("RevitServerAdmin") ||
                            key.StartsWith("RevitServerAdminRESTService"))
                {
                    try
                    {
                        int len = key.Length;

                        // The last four characters are taken as the version, so "ModelService2019"
                        // gives 2019. A non-numeric suffix or a key shorter than four characters
                        // throws here, and the catch below skips that directory.
                        int revitServerVersion_i = Convert.ToInt32(key.Substring(len - 4));

                        // The first matching directory for a version produces the record, so
                        // "RevitServerAdmin2019" is skipped once "ModelService2019" has already
                        // added 2019.
                        if (result.Keys.Contains(revitServerVersion_i))
                        {
                            //在同一个revit server服务器上不比较这几个：RevitServerAdmin；RevitServerAdminRESTService；AdminService；LocalService；ModelService
                            //在同一个revit server服务器上，只需要一条记录，不需要这几个记录，比如 ModelAdminService2019,RevitServerAdmin2019，其中2019是关键的。
                            continue;
                        }
                        // Reads the environment variable named RSROLE plus the version, for
                        // example RSROLE2019; roles is null when it is unset.
                        string rsrole = Environment.GetEnvironmentVariable("RSROLE" + revitServerVersion_i);
                        RevitServerInstallInfo installInfo = new RevitServerInstallInfo();
                        installInfo.version = revitServerVersion_i;
                        installInfo.roles = rsrole;

                        string physicalPath = dic[key];
                        // Cuts the physical path just before the versioned folder name, then
                        // appends that name again. For example, "D:\Apps\Revit Server
                        // 2019\Services\ModelService" becomes "D:\Apps\Revit Server 2019". If the
                        // folder name is absent, IndexOf gives -1, Substring throws and the
                        // version is skipped.
                        int indx = physicalPath.IndexOf("Revit Server " + revitServerVersion_i);
                        string revitServerInstallPath = physicalPath.Substring(0, indx);
                        revitServerInstallPath = Path.Combine(revitServerInstallPath, "Revit Server " + revitServerVersion_i);
                        installInfo.installPath = revitServerInstallPath;
                        // modelPath comes from the ModelService config and cachePath from the
                        // AutoSyncService config; each is an empty string if its file cannot be
                        // read.
                        installInfo.modelPath = ReadModelStoragePath(Path.Combine(revitServerInstallPath, "Services", "ModelService", "Config", "DataStorageService.config"));
                        installInfo.cachePath = ReadModelStoragePath(Path.Combine(revitServerInstallPath, "Services", "AutoSyncService", "Config", "DataStorageService.config"));

                        HWComputerBasicInfo revitServerComputerInfo = new HWComputerBasicInfo();
                        revitServerComputerInfo.computerName = Dns.GetHostName();
                        revitServerComputerInfo.osFullName = HWOSUtil.GetOSFullName();
                        // The hardware code is computed only on request; otherwise the field holds
                        // a fixed explanatory text instead of a code.
                        if (hardwareCodeRequired)
                        {
                            revitServerComputerInfo.hardwareCode = HWHardwareCodeUtil.getHardwareCode();
                        }
                        else
                        {
                            revitServerComputerInfo.hardwareCode = "hardwareCodeRequired=true,才返回硬件码";

                        }
                        revitServerComputerInfo.ip = HWEnvironmentUtil.GetLocalIP();
                        installInfo.revitServerComputerInfo = revitServerComputerInfo;

                        installInfo.controlModuleVersion = HWRevitServerControlModuleUtil.GetVersion(revitServerInstallPath);
                        installInfo.native = IsNativeRevitServer(revitServerInstallPath);
                        result.Add(revitServerVersion_i, installInfo);
                    }
                    catch (Exception ex)
                    {
                        // Nothing has been added to result for this directory yet, so a later
                        // directory with the same version can still produce the record.
                        logger.Error(ex);
                    }


                }

            }
            return result;
        }


        /// <summary>
        /// Returns at once, because the work runs on a task that is not awaited; callers learn that
        /// it finished only through the progress messages. When no installation is found, it logs
        /// and exits without reporting the end message.
        /// </summary>
        public static void Stop(IProgress<string> stopProgress)
        {
            string msg = "";

            Task.Run(() =>
            {


                msg = "---停止服务器：开始";
                HWProgressUtil.Report(stopProgress, msg);
                logger.Info(msg);

                Dictionary<int, RevitServerInstallInfo> dic = GetInstallInfos();
                if (dic == null || dic.Count == 0)
                {
                    logger.Info("当前机器没有安装revit server。");
                    return;
                }

                // The default website is stopped before the pool of each version named
                // RevitServerAppPool plus the version.
                HWIISUtil.StopDefaultWebSite();

                foreach (int version in dic.Keys)
                {
                    HWIISUtil.ManageAppPoolRun("RevitServerAppPool" + version, "Stop", stopProgress);
                }



                msg = "---停止服务器：结束";
                HWProgressUtil.Report(stopProgress, msg);
                logger.Info(msg);
            });


        }

        /// <summary>
        /// Also fire-and-forget. The order is: stop the site, run the update step if CheckUpdate
        /// allows it, start the site, then start each version's pool.
        /// </summary>
        public static void Start(IProgress<string> startProgress)
        {
            string msg = "";
            Task.Run(() =>
            {
                msg = "---启动服务器：开始";
                HWProgressUtil.Report(startProgress, msg);
                logger.Info(msg);
                Dictionary<int, RevitServerInstallInfo> dic = GetInstallInfos();
                if (dic == null || dic.Count == 0)
                {
                    logger.Info("当前机器没有安装revit server。");
                    return;
                }

                HWIISUtil.StopDefaultWebSite();

                if (CheckUpdate())
                {
                    InstallUpdate();
                }

                HWIISUtil.StartDefaultWebSite();

                foreach (int version in dic.Keys)
                {
                   
                    string appPool = "RevitServerAppPool" + version;
                    //如果app pool不是stopped，就先stop
                    if (!HWIISUtil.GetAppPoolState(appPool,startProgress).Equals("Stopped"))
                    {

                        HWIISUtil.ManageAppPoolRun(appPool, "Stop", startProgress);
                    }
                  
                    HWIISUtil.ManageAppPoolRun(appPool, "Start", startProgress);
                }



                msg = "---启动服务器：结束";
                HWProgressUtil.Report(startProgress, msg);
                logger.Info(msg);
            });


        }

        /// <summary>
        /// 检测是否更新 true：需要
        /// </summary>
        /// <returns></returns>
        public static bool CheckUpdate()
        {
            return false;
        }

        /// <summary>
        /// Returns 1 for Started and 0 for Stopped. It returns -1 for any other ObjectState, such
        /// as Starting or Stopping. An exception also returns 0, so to the caller a failed query
        /// looks the same as a stopped site.
        /// </summary>
        public static int GetIISStatus()
        {
            //0 已经停止
            //1运行中
            int status = 0;
            try
            {

                Microsoft.Web.Administration.ObjectState state = HWIISUtil.GetDefaultWebSiteStatus();
                if (state == Microsoft.Web.Administration.ObjectState.Started)
                {
                    status = 1;
                }
                else if (state == Microsoft.Web.Administration.ObjectState.Stopped)
                {
                    status = 0;
                }
                else
                {
                    status = -1;
                }


            }
            catch (Exception ex)
            {
                status = 0;
                logger.Error("获取状态发生异常：", ex);
            }





            return status;



        }
        private static void InstallUpdate()
        {
        }

        /// <summary>
        /// 过dataStorageServiceConfigFileFullPath 读取配置文件的模型存储路径
        /// </summary>
        /// <param name="dataStorageServiceConfigFileFullPath">配置文件的完整路径</param>
        /// <returns></returns>
        private static String ReadModelStoragePath(string dataStorageServiceConfigFileFullPath)
        {
            string modelStroagePath = "";
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, the XML loader does not fetch external DTDs or entities referenced
            // by the config file.
            xmlDoc.XmlResolver = null;
            try
            {

                xmlDoc.Load(dataStorageServiceConfigFileFullPath);
                // A relative XPath from the document node, which matches the root element when it
                // is named DataStorageServiceConfiguration.
                XmlNodeList xnl = xmlDoc.SelectNodes("DataStorageServiceConfiguration");
                // A missing file, root element or DefaultStoragePath attribute throws; the catch
                // logs it and the method returns an empty string.
                modelStroagePath = xnl[0].Attributes["DefaultStoragePath"].Value;
            }
            catch (Exception ex)
            {
                logger.Error("发生异常：", ex);
            }
            return modelStroagePath;
        }
        /// <summary>
        ///判断在installPath指定的路径下的revit server是不是原生的revit server；
        /// true：是原生的revit server  false：不是原生的revit server
        /// </summary>
        /// <param name="installPath">revit server的安装路径</param>
        /// <returns></returns>
        private static bool IsNativeRevitServer(string installPath)
        {
            bool result = true;
            try
            {
                // The presence of CMInfo.ini in the install folder marks the installation as
                // non-native; without the file it counts as native.
                string fileFullPath = Path.Combine(installPath, "CMInfo.ini");
                if (File.Exists(fileFullPath))
                {
                    result = false;
                    logger.Info("***不是原生的revit server，是红瓦模型服务器。");
                }
                else
                {
                    result = true;
                    logger.Info("***是原生的revit server，不是红瓦的模型服务器。");
                }
            }
            catch (Exception ex)
            {
                // result keeps its initial true, so an error here reports the installation as
                // native.
                logger.Error("判断是否是原生revit server发生异常：", ex);
            }

            return result;
        }

    }
}
