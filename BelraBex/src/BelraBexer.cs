/*
 * Automates an unattended install of a server setup on Windows, and also offers checks of the OS,
 * Windows features and pending reboots, plus an in-place update of a controller module.
 * RunAutoInstall is the main path. It validates admin rights and parameters and enables Windows
 * features through DISM helpers. It then starts the native setup hidden, embeds its wizard window
 * in a WindowsFormsHost and walks the wizard by window messages. It waits for the wizard to close,
 * then adds localhost to RSN.ini, copies the controller module and restarts the IIS app pool. The
 * wizard title, the host panel and the logger are static, so every call shares them.
 */
using BelraBex.Core;
using BelraBex.Core.bean;
using BelraBex.Core.constant;
using BelraBex.Core.util;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using WUApiLib;
using static BelraBex.Core.util.HWInstallProgressUtil;
using static BelraBex.Core.util.HWIISUtil;
using static BelraBex.Core.util.HWRevitServerControlModuleUtil;

namespace BelraBex
{
    /// <summary>
    /// Every member is static, so the wizard title and parent panel below belong to the process,
    /// not to one install.
    /// </summary>
    public class BelraBexer
    {
        /// <summary>
        /// Wizard window title read from the setup's INI by
        /// CheckAutoInstallRevitServerEnvironmentAndInit. Together with revitServerSetupClass, it
        /// is the key used to find the wizard window for every window lookup and message send, and
        /// MakeRSNDotINI derives a folder name from it.
        /// </summary>
        private static string revitServerSetupTitle = "";
        #region 等待revitServer安装程序启动的时间
        /// <summary>
        /// StartRevitServerNativeSetup turns this into a 60000 ms ceiling on polling for the wizard
        /// window after the process starts.
        /// </summary>
        const int second2WaitRevitServerSetupStart = 60;
        #endregion
        #region 等待revitServer安装程序安装完成的时间
        const int second2WaitRevitServerSetupComplete = 86400;
        #endregion  
        #region revitServer安装程序窗口所在的WindowsFormsHost控件
        /// <summary>
        /// Assigned at the end of CheckAutoInstallRevitServerEnvironmentAndInit from the host
        /// passed to RunAutoInstall.
        /// </summary>
        private static WindowsFormsHost _revitServerWindowsFormsHost;
        #endregion
        #region 等待windown句柄出现的超时时间
        /// <summary>
        /// Timeout in seconds passed to DetectNativeRevitServerSetupWndh each time the wizard is
        /// located again after a page change.
        /// </summary>
        const int second2DetectRevitServerSetupWindownHandle = 20;
        #endregion
        #region 安装revit server安装程序的parentPanel
        /// <summary>
        /// RunAutoInstall replaces this with a new Panel on every run. Its handle is the parent
        /// handle given to every HWSetupMessenger call and to the window-handle lookups.
        /// </summary>
        private static Panel _revitServerSetupParentPanel;
        #endregion
        #region 日志对象
        private static readonly ILog logger;
        #endregion
        #region revitServer安装程序窗口的类名
        /// <summary>
        /// Window class that, together with revitServerSetupTitle, identifies the wizard window in
        /// FindWindowEx and the other lookups.
        /// </summary>
        private const string revitServerSetupClass = "#32770";
        #endregion
        #region 静态构造
        /// <summary>
        /// Runs once before first use of the class: it gets the logger, initialises logging, then
        /// writes the OS name so each log starts with the platform.
        /// </summary>
        static BelraBexer()
        {
            logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            HWLog4Net.Init();
            logger.Info("当前系统为【"+ HWOSUtil.GetOSFullName()+"】");
        }
        #endregion

        #region 判断是否满足安装revit server的条件
        /// <summary>
        /// 判断是否满足安装revit server的条件（包含了windows没有开启内嵌IIS等情况）
        /// </summary>
        /// <returns></returns>
        public async static Task<bool> HaveWindowsFeatures2RunRevitServer()
        {
            bool haveFeature = false;
            bool enableEnglishOutput = true;
            // DISM runs on a pool thread so the awaiting caller is not blocked, and English output
            // is asked for so the fixed English markers below can be matched on any system
            // language.
            string allFeaturesInSystem = await Task.Run(() => HWCMDRunner.Excute_Dism_Get_Features(null, enableEnglishOutput));
            // Null or empty output counts as a failed check rather than an error.
            if (string.IsNullOrEmpty(allFeaturesInSystem))
            {
                haveFeature = false;
                logger.Info("没有获取到任何特征，检测不通过。");
                return haveFeature;
            }
            // Both the output and each marker are lowercased, so the matches are case-insensitive.
            allFeaturesInSystem = allFeaturesInSystem.ToLower();
            // The listing is trusted only when DISM's success line is present; otherwise the
            // result is false even if feature names appear.
            if (!allFeaturesInSystem.Contains("The operation completed successfully".ToLower()))
            {
                haveFeature = false;
                logger.Info("没有正确执行特征获取命令，检测不通过。");
                return haveFeature;
            }
            // Passes when the feature name appears anywhere in the listing; the state reported for
            // it is not inspected. For example, output containing "IIS-WebServerRole" and the
            // success line gives true.
            if (allFeaturesInSystem.Contains("IIS-WebServerRole".ToLower()))
            {
                haveFeature = true;
                logger.Info("检测到有IIS，检测通过了。");
                return haveFeature;
            }
            return haveFeature;
        }
        #endregion

        #region 自动化全程静默安装revit server
        /// <summary>
        /// 自动化全程静默安装revit server
        /// </summary>
        /// <param name="revitServerWindowsFormsHost">内嵌revit server安装程序的windowsFormsHost</param>
        /// <param name="installParam"></param>
        /// <param name="installProgress">进度回调</param>
        /// <param name="action4AfterInstallFinished">安装完成后的回调</param>
        /// <returns></returns>
        public async static Task<bool> RunAutoInstall(WindowsFormsHost revitServerWindowsFormsHost, BelraBexParam installParam, IProgress<string> installProgress, Action<bool, string, string, HWModelServerComponent> action4AfterInstallFinished)
        {
            // Only CopyGaltariaControllerModuleAndRestartAppPool changes this, and it is reported
            // through the callback, not returned.
            bool installSuccess = true;
            // This flag is the method's return value. It is true only when a DISM step says a
            // restart is needed before the install can continue; every other exit, including
            // success and failures, returns false.
            bool requiredRestart = false;
            // A fresh panel per run, created before any check, so the messaging calls later in
            // this run never target a panel from an earlier run.
            _revitServerSetupParentPanel = new Panel();
            string tip="";
            //判断当前操作用户是否以管理员的方式执行
            if (!HWEnvironmentUtil.IsAdministrator())
            {
                // Without admin rights the user is told through progress and a modal box, and the
                // method returns false without touching the system.
                tip = "亲，必须以管理员身份运行红瓦模型服务器安装程序，请关闭后重新运行～";
                ReportProgress(installProgress,tip);
                System.Windows.MessageBox.Show(tip);
                return requiredRestart;
            }
            // When the host already holds a wizard window, another run is in progress: the user is
            // told and the method returns at once.
            if (HasEmbedded2GaltariaInstallMain(revitServerWindowsFormsHost))
            {
                tip = "安装程序运行中，请稍后...";
                HWSetupWindow.ShowMessageBoxAndAutoClose(revitServerWindowsFormsHost, tip, tip);
                return requiredRestart;
            }
           
            #region 检测安装环境、初始化必要的安装元素
            //检测安装环境、初始化必要的安装元素
            CheckAutoInstallRevitServerEnvironmentAndInit(revitServerWindowsFormsHost, installParam, installProgress);
            #endregion
            #region 当前机器上的windows全部特征
            //当前机器上的windows全部特征
            bool enableEnglishOutput = true;
            // This feature listing is taken once and reused by the restart check and the batch
            // enable below.
            string allFeaturesInSystem = await Task.Run(() => HWCMDRunner.Excute_Dism_Get_Features(installProgress, enableEnglishOutput));
            #endregion
            #region 检测是否需要重启才能继续安装windows特征
            //检测是否需要重启才能继续安装windows特征
            await Task.Run(() => HWCMDRunner.Execute_Dism_Get_FeatureInfo_4_RevitServer2Run(installProgress, allFeaturesInSystem, out requiredRestart, enableEnglishOutput));
            // The first restart check comes before any feature is enabled, so a reboot pending
            // from earlier work stops the run early.
            if (requiredRestart)
            {
                logger.Warn("1检测到windows特征需要重启电脑后重新再次安装才能继续。");
                return requiredRestart;
            }
            #endregion
            #region 清空dism.log
            //清空dism.log
            string dismLogFileFullPath = Path.Combine(Environment.GetEnvironmentVariable("windir"), @"Logs\DISM\dism.log");
            // Deletes dism.log before enabling features, so the log handed to the callback on
            // failure holds no entries from earlier runs. A failed delete is only logged.
            try
            {
                if (File.Exists(dismLogFileFullPath))
                {
                    File.Delete(dismLogFileFullPath);
                }
            }
            catch (Exception e)
            {
                logger.Warn(e);
            }
            #endregion
            #region 自动化安装windows特征
            //自动化安装windows特征
            string batEnableFeatureResult = await Task.Run(() => HWCMDRunner.Execute_Dism_Batch_Enable_Feature_4_RevitServer2Run(installProgress, allFeaturesInSystem, out requiredRestart, enableEnglishOutput));
            // Enabling features can itself demand a reboot; the run stops and returns true so the
            // caller can restart and run again.
            if (requiredRestart)
            {
                logger.Warn("2检测到windows特征安装完成，但是需要重启电脑后重新再次安装才能继续。");
                return requiredRestart;
            }
            //人工安装
            if (batEnableFeatureResult.ToLower().IndexOf("The operation completed successfully".ToLower()) == -1)
            {
                // Missing success line after the batch enable: the callback gets false, a
                // manual-install tip, the dism.log path and the WindowsFeatures component. The
                // method then returns false.
                string manualInstallTip= "您当前的机器可能不是完整版windows，安装模型服务器所需要的windows特征启用失败。您可以尝试人工安装windows特征，参考如下向导：";
                if (action4AfterInstallFinished != null)
                {
                    action4AfterInstallFinished(false, manualInstallTip, dismLogFileFullPath, HWModelServerComponent.WindowsFeatures);
                }
                return requiredRestart;
            }
            #endregion
            #region 检测是否需要重启才能继续安装windows特征
            // Checks again after enabling, using the listing taken before the enable, and stops if
            // a restart is now required.
            await Task.Run(() => HWCMDRunner.Execute_Dism_Get_FeatureInfo_4_RevitServer2Run(installProgress, allFeaturesInSystem, out requiredRestart, enableEnglishOutput));
            if (requiredRestart)
            {
                logger.Warn("3检测到windows特征需要重启电脑后重新再次安装才能继续。");
                return requiredRestart;
            }
            #endregion

            #region 执行命令  aspnet_regiis
            // Runs the aspnet_regiis helper off the UI thread and shows its output as progress.
            // The command is run again after a successful install.
            string aspnet_regiisResult = await Task.Run(() => HWCMDRunner.Execute_aspnet_regiis_4_Win7(installProgress));
            ReportProgress(installProgress, aspnet_regiisResult);
            #endregion
            #region 清理revit server安装日志文件
            //清理revit server安装日志文件
            string revitServerSetupMainWinTitle = HWSetupWindow.GetRevitServerSetupMainWinTitleInSetupINI(installParam.setupExePath);
            // The last four characters of the wizard title name the setup's temp log. A title
            // ending in "2019" gives a log file name ending "2019.log" in the user temp folder. A
            // title shorter than four characters makes Substring throw.
            int titleLength = revitServerSetupMainWinTitle.Length;
            string setupWinYear = revitServerSetupMainWinTitle.Substring(titleLength - 4);
            string revitServerLogFileFullPath = Path.Combine(Path.GetTempPath(), "Autodesk Revit Server " +setupWinYear + ".log");
            try
            {
                // The old setup log is removed so the log path passed to the final callback refers
                // to this run only. A failed delete is only logged.
                if (File.Exists(revitServerLogFileFullPath))
                {
                    File.Delete(revitServerLogFileFullPath);
                }
            }
            catch (Exception e)
            {
                logger.Warn(e);
            }
            #endregion
            #region 启动revit server安装程序
            tip = "正在安装红瓦模型服务器，请稍后...";
            // Starting the setup blocks while polling for its window, so it runs on a pool thread;
            // the returned handle is then embedded in the host panel.
            IntPtr revitServerSetupPtr = await Task.Run(() => StartRevitServerNativeSetup(installParam.setupExePath));
            HWSetupWindow.EmbedWindow(revitServerWindowsFormsHost, _revitServerSetupParentPanel, revitServerSetupPtr);
            #endregion
            #region 发送安装路径列表折叠键盘消息
            // Each message call that follows looks the wizard up under the panel handle, by class
            // and by the title saved at the environment check.
            HWSetupMessenger.SendClickMessageOnInstallListBoxWin(_revitServerSetupParentPanel.Handle, revitServerSetupClass, revitServerSetupTitle);
            #endregion
            #region 重新定位到安装界面窗口句柄
            // The wizard handle is located again and re-embedded after page changes, since the
            // window found earlier may not be the one now shown.
            revitServerSetupPtr = await Task.Run(() => HWSetupWindow.DetectNativeRevitServerSetupWndh(revitServerSetupClass, revitServerSetupTitle, second2DetectRevitServerSetupWindownHandle));
            HWSetupWindow.EmbedWindow(revitServerWindowsFormsHost, _revitServerSetupParentPanel, revitServerSetupPtr);
            #endregion
            #region 发送点击IAccept按钮的消息
            tip = "正在安装红瓦模型服务器，请稍后...";
            ReportProgress(installProgress,tip);
            HWSetupWindow.ShowMessageBoxAndAutoClose(revitServerWindowsFormsHost, tip, tip);
            // Accepting the agreement must come before the Next click below, which the helper name
            // ties to this step.
            HWSetupMessenger.SendClickMessageOnIAcceptButtion(_revitServerSetupParentPanel.Handle, revitServerSetupClass, revitServerSetupTitle);
            #endregion
            #region 发送点击下一步按钮的消息
            ReportProgress(installProgress, tip);
            HWSetupWindow.ShowMessageBoxAndAutoClose(revitServerWindowsFormsHost, tip, tip);
            HWSetupMessenger.SendClickMessageOnNextStepButtionAfterIAccept(_revitServerSetupParentPanel.Handle, revitServerSetupClass, revitServerSetupTitle);
            #endregion
            #region 重新定位到安装界面窗口句柄
            // After Next the wizard shows its install page, so the handle is found and embedded
            // again before its buttons are inspected.
            revitServerSetupPtr = await Task.Run(() => HWSetupWindow.DetectNativeRevitServerSetupWndh(revitServerSetupClass, revitServerSetupTitle, second2DetectRevitServerSetupWindownHandle));
            HWSetupWindow.EmbedWindow(revitServerWindowsFormsHost, _revitServerSetupParentPanel, revitServerSetupPtr);
            #endregion
            #region 检测点击IAccept按钮后，install按钮是否被启用（如果revit server原来就安装过了，则没有封印解除）
            ReportProgress(installProgress, tip);
            HWSetupWindow.ShowMessageBoxAndAutoClose(revitServerWindowsFormsHost, tip, tip);
            // A disabled install button after accepting is taken to mean the server is already
            // installed. The callback then gets true and the RevitServer component, and the method
            // returns false without running the later steps.
            if (!HWSetupWindow.IsInstallButtonEnabled(_revitServerSetupParentPanel.Handle, revitServerSetupClass, revitServerSetupTitle))
            {
                tip = "亲，您当前机器上已经安装过revit server，无须再次安装。";
                ReportProgress(installProgress, tip);
                HWSetupWindow.ShowMessageBoxAndAutoClose(revitServerWindowsFormsHost, tip, tip);
                if (action4AfterInstallFinished != null)
                {
                    bool revitServerHadInstalled = true;
                    string tipp = "";
                    action4AfterInstallFinished(revitServerHadInstalled, tip, tipp, HWModelServerComponent.RevitServer);
                }
                return requiredRestart;
            }
            #endregion

            #region  执行如下步骤来设置角色
            //1、设置安装路径
            ReportProgress(installProgress, tip);
            HWSetupWindow.ShowMessageBoxAndAutoClose(revitServerWindowsFormsHost, tip, tip);
            // The install path from the parameters is typed into the wizard before the settings
            // section is opened.
            HWSetupMessenger.SendInstallPathSettingMessage(_revitServerSetupParentPanel.Handle, installParam.installPath, revitServerSetupClass, revitServerSetupTitle);
            //2、发送展开设置信息的键盘消息
            ReportProgress(installProgress, tip);
            HWSetupWindow.ShowMessageBoxAndAutoClose(revitServerWindowsFormsHost, tip, tip);
            HWSetupMessenger.SendUnfoldSettingWindowMessage(_revitServerSetupParentPanel.Handle, revitServerSetupClass, revitServerSetupTitle);
            //3、等待设置窗口刷出来
            ReportProgress(installProgress, tip);
            // The progress message is reported twice in a row here.
            ReportProgress(installProgress, tip);
            HWSetupWindow.ShowMessageBoxAndAutoClose(revitServerWindowsFormsHost, tip, tip);
            tip = "设置revit server角色，安装进行中......";
            ReportProgress(installProgress, tip);
            // A fixed 2-second pause on a pool thread gives the settings window time to appear
            // before its handle is read. Without it, GetRoleSelectWindowHandle could run before
            // that window exists.
            await Task.Run(() => { Thread.Sleep(2000); });
            //4、获取选择角色需要的设置窗口句柄
            IntPtr roleSelectWindow = HWSetupMessenger.GetRoleSelectWindowHandle(_revitServerSetupParentPanel.Handle, revitServerSetupClass, revitServerSetupTitle);
            //5、选择需要安装的角色
            HWSetupMessenger.SendSelectInstallHostRoleMessage(roleSelectWindow, installParam.roles);
            // Each role call gets the whole role set; the helper it calls decides from that set
            // whether to select its own role.
            HWSetupMessenger.SendSelectInstallAcceleratorRoleMessage(roleSelectWindow, installParam.roles);
            HWSetupMessenger.SendSelectInstallAdminRoleMessage(roleSelectWindow, installParam.roles);
            ReportProgress(installProgress, tip);
            HWSetupWindow.ShowMessageBoxAndAutoClose(revitServerWindowsFormsHost, tip, tip);

            //6、设置模型存储目录和模型缓存路径
            IntPtr dataStoreWindow = HWSetupMessenger.GetDataStoreSettingWindowHandle(_revitServerSetupParentPanel.Handle, revitServerSetupClass, revitServerSetupTitle);
            // The cache and store paths go to the data-store settings window. Both directories
            // were created earlier if missing.
            HWSetupMessenger.SendModelCacheDirectorySettingMessage(dataStoreWindow, installParam.centerModelCachePath);
            HWSetupMessenger.SendModeStoreDirectorySettingMessage(dataStoreWindow, installParam.centerModelStorePath);
            #endregion

            #region 发送点击最终install安装按钮的消息
            ReportProgress(installProgress, tip);
            HWSetupWindow.ShowMessageBoxAndAutoClose(revitServerWindowsFormsHost, tip, tip);
            // Last wizard click; from here the native setup does the install, while this method
            // waits below.
            HWSetupMessenger.SendClickMessageOnInstallButton(_revitServerSetupParentPanel.Handle, revitServerSetupClass, revitServerSetupTitle);
            #endregion
            #region 重新定位到安装界面窗口句柄
            revitServerSetupPtr = await Task.Run(() => HWSetupWindow.DetectNativeRevitServerSetupWndh(revitServerSetupClass, revitServerSetupTitle, second2DetectRevitServerSetupWindownHandle));
            HWSetupWindow.EmbedWindow(revitServerWindowsFormsHost, _revitServerSetupParentPanel, revitServerSetupPtr);
            #endregion

            #region 等待revit server安装界面窗口关闭（最长等待24小时）
            // Waits up to second2WaitRevitServerSetupComplete (86400 s, i.e. 24 hours) for the
            // wizard window to close. This is the step that blocks until the vendor installation
            // finishes, so RSN.ini and the module copy below run only after it; the closed window
            // gives IntPtr.Zero, which EmbedWindow passes over.
            revitServerSetupPtr = await Task.Run(() => HWSetupWindow.WaitNativeRevitServerSetupWndhClosed(revitServerSetupPtr, second2WaitRevitServerSetupComplete));
            // The handle returned after the close wait is embedded again, as after every other
            // wait.
            HWSetupWindow.EmbedWindow(revitServerWindowsFormsHost, _revitServerSetupParentPanel, revitServerSetupPtr);
            #endregion
            #region 在本机上创建RSN.ini
            // Runs only after the wizard closes, so the config folder written by the setup can
            // exist by then.
            MakeRSNDotINI(installParam.roles);
            #endregion

            #region 执行自动化拷贝红瓦控制模块、回收RevitServerAppPool操作
            // The module copy and app pool restart follow the setup, because they write into the
            // folder the setup created.
            installSuccess = await CopyGaltariaControllerModuleAndRestartAppPool(installParam.setupExePath, installParam.installPath, installParam.controllerModulePath, installProgress);
            #endregion

            #region 针对win7设置C:\windows\temp（系统临时目录）的IIS_IUSRS组完全控制权限
            // Only acts on Windows 7; elsewhere it does nothing.
            SetWin7WindowTempDIRPermission();
            #endregion

            #region 调用安装完成以后的回调（比如可能需要显示人工安装windows特征向导）
            // Without a callback, the outcome of the copy step shows only in the log and in
            // progress messages.
            if (action4AfterInstallFinished != null)
            {
                logger.Info("--------准备调用安装完成后的回调");
                string tipp = "模型服务器成功安装～";
                // On failure the callback is pointed at the setup's temp log deleted at the start
                // of this run.
                if (!installSuccess)
                {
                    tipp = "您的机器可能不是完整版的windows，安装模型服务器失败，点击查看详细错误日志。";
                }
                else
                {
                    tipp = "模型服务器成功安装～";
                    //执行命令  aspnet_regiis
                    aspnet_regiisResult = await Task.Run(() => HWCMDRunner.Execute_aspnet_regiis_4_Win7(installProgress));
                    // On success aspnet_regiis runs a second time, after the server components are
                    // in place, and its output is reported before the callback.
                    ReportProgress(installProgress, aspnet_regiisResult);
                }
                action4AfterInstallFinished(installSuccess, tipp, revitServerLogFileFullPath, HWModelServerComponent.RevitServer);
            }
            #endregion
            // This message is reported after the callback whatever installSuccess was; the return
            // value is still the restart flag.
            tip = "红瓦模型服务器安装成功～";
            ReportProgress(installProgress, tip);
            return requiredRestart;
        }
        #endregion
        #region 获取操作系统完整名称
        /// <summary>
        /// 获取操作系统完整名称
        /// </summary>
        /// <returns></returns>
        public static string GetOSFullName()
        {
            // Same name the static constructor logs; both come from HWOSUtil.
            return HWOSUtil.GetOSFullName();
        }
        #endregion
        #region 判断当前操作系统是否是有效的安装revit server的操作系统
        /// <summary>
        /// 判断当前操作系统是否是有效的安装revit server的操作系统
        /// </summary>
        /// <returns></returns>
        public static bool IsRightOS2InstallRevitServer()
        {
            // Checks by text only. The name is lowercased and rejected when empty or when it
            // contains "2000", "2003", "2008" or "xp". For example, "Windows Server 2008 R2"
            // contains "2008" and gives false, while "Windows 10 Pro" gives true.
            bool result2CheckOS = true;
            string osFullName = HWOSUtil.GetOSFullName();
            if (string.IsNullOrEmpty(osFullName) || osFullName.ToLower().Contains("2000") || osFullName.ToLower().Contains("2003") || osFullName.ToLower().Contains("2008")
                || osFullName.ToLower().Contains("xp"))
            {
                result2CheckOS = false;
            }
            return result2CheckOS;
        }
        #endregion
        #region 判断系统是否有更新动作需要重启之后才能继续
        /// <summary>
        /// 是否有windows动作需要等待重启
        /// </summary>
        /// <returns>是否有windows动作需要等待重启</returns>
        public static bool HaveWindowsUpdates2WaitReboot()
        {
            // Asks the Windows Update Agent through COM, creating the object from a fixed CLSID.
            // Any failure, such as the class not being registered, is logged and gives false, so
            // an error reads as no reboot pending.
            bool rebootRequired = false;
            try
            {
                WUApiLib.SystemInformation sysInfo = (WUApiLib.SystemInformation)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("C01B9BA0-BEA7-41BA-B604-D0A36F469133")));
                rebootRequired = sysInfo.RebootRequired;
                logger.Info("当前是否有windows更新需要等着去重启系统：" + rebootRequired);
            }
            catch (Exception e)
            {
                logger.Error("获取是否需要重启电脑状态发生异常：", e);
            }
            return rebootRequired;
        }
        #endregion
        #region 升级控制模块
        /// <summary>
        /// 升级控制模块
        /// </summary>
        /// <param name="controlModulePackageInfos">key为要升级的RevitServer版本，格式为yyyy；value为控制模块升级包的解压后的目录</param>
        public async static void UpdateControlModule(Dictionary<int, string> controlModulePackageInfos)
        {
            // The method is async void: callers cannot await it or see failures, and every
            // exception ends in the catch below as a log entry.
            try
            {
                // Null or empty input does nothing.
                if (controlModulePackageInfos == null || controlModulePackageInfos.Count == 0)
                {
                    return;
                }
                // Installed servers are read once and keyed by version year, the same key type as
                // the package dictionary.
                var revitServerInstallInfos = HWRevitServer.GetInstallInfos(false);
                foreach (int revitServerVersion in controlModulePackageInfos.Keys)
                {
                    // Any check that fails below returns from the whole method, so the remaining
                    // versions in the dictionary are skipped too.
                    string newControllerModulePath = controlModulePackageInfos[revitServerVersion];
                    logger.Info("revitServerVersion:" + revitServerVersion);
                    logger.Info("newControllerModulePath:" + newControllerModulePath);
                    string cmNewVersion = HWRevitServerControlModuleUtil.GetVersion(newControllerModulePath);
                    logger.Info("cmNewVersion:" + cmNewVersion);
                    // A package whose version is empty or "0.0.0" is rejected before anything is
                    // copied.
                    if (string.IsNullOrEmpty(cmNewVersion) || cmNewVersion.Equals("0.0.0"))
                    {
                        logger.Error("升级控制模块发生异常：新的控制模块包下的版本号属性值无效！");
                        return;
                    }
                    // A package is applied only when its version year is installed locally.
                    if (!revitServerInstallInfos.Keys.Contains(revitServerVersion))
                    {
                        logger.Error("升级控制模块发生异常：本地没有安装对应的revit server版本【" + revitServerVersion + "】，不能执行该revit server版本的控制模块更新！");
                        return;
                    }
                    string installPath = revitServerInstallInfos[revitServerVersion].installPath;
                    logger.Info("installPath:" + installPath);
                    // An unreadable old version counts as a foreign install and stops the update.
                    // The old and new versions are only checked for validity and are not compared,
                    // so a package with the same or a lower version is still copied.
                    string cmOldVersion = HWRevitServerControlModuleUtil.GetVersion(installPath);
                    logger.Info("cmOldVersion:" + cmOldVersion);
                    if (string.IsNullOrEmpty(cmOldVersion) || cmOldVersion.Equals("0.0.0"))
                    {
                        logger.Warn("当前revit server版本【" + revitServerVersion + "】下没有读取到有效的控制模块版本号信息，可能不是红瓦的模型服务器的revit server，不能执行更新控制模块操作。");
                        return;
                    }
                    // Every file under the package folder, recursively. If the folder cannot be
                    // listed, the list is empty and only the pool restart below runs.
                    List<string> fileList = GetFileList(newControllerModulePath, new List<string>());
                    foreach (string itemFullPath in fileList)
                    {
                        string copy2Path = installPath;
                        // Maps each file by replacing the package root with the install path. For
                        // example, package "D:\pkg", file "D:\pkg\bin\a.dll" and install path
                        // "C:\RS" give "C:\RS\bin\a.dll". The replacement is case-sensitive and
                        // hits every occurrence of the root text.
                        copy2Path = itemFullPath.Replace(newControllerModulePath, copy2Path);
                        copy2Path = Path.Combine(copy2Path);
                        logger.Info("======开始：覆盖方式拷贝文件【" + itemFullPath + "】到【" + copy2Path + "】");
                        // Overwrites the existing file. A missing target folder makes File.Copy
                        // throw, which ends the whole update in the catch.
                        File.Copy(itemFullPath, copy2Path, overwrite: true);
                        logger.Info("======完成：覆盖方式拷贝文件【" + itemFullPath + "】到【" + copy2Path + "】");
                    }
                    // The pool name joins the fixed prefix with the version year, for example
                    // "RevitServerAppPool2019". It is stopped, the method waits 4 seconds on a
                    // pool thread, then the pool is started so the copied files are loaded.
                    string appPoolName = "RevitServerAppPool" + revitServerVersion;
                    HWIISUtil.ManageAppPoolRun(appPoolName, "Stop");
                    await Task.Run(()=> { Thread.Sleep(4000); });
                    HWIISUtil.ManageAppPoolRun(appPoolName, "Start");
                }
                return;
            }
            catch (Exception e)
            {
                logger.Error("升级控制模块发生异常：", e);
            }
        }
        #endregion

        #region 判断要安装程序的windows窗口是否已经被内嵌在了指定的WindowsFormsHost控件中
        /// <summary>
        /// 判断要安装程序的windows窗口是否已经被内嵌在了指定的WindowsFormsHost控件中
        /// </summary>
        /// <param name="revitServerWindowsHost"></param>
        /// <returns></returns>
        private static bool HasEmbedded2GaltariaInstallMain(WindowsFormsHost revitServerWindowsHost)
        {
            // A null host is a caller error and throws; the other cases only answer yes or no.
            string tip = "";
            if (revitServerWindowsHost == null)
            {
                tip = "红瓦模型服务器安装过程发生异常：请指定有效的用来内嵌revit server安装程序窗口的WindowsFormsHost控件。";
                logger.Error(tip);
                throw new Exception(tip);
            }
            // Only a host whose child is a Panel can hold an embedded wizard, so any other child
            // gives false.
            System.Windows.Forms.Control panel = revitServerWindowsHost.Child;
            if (panel == null)
            {
                return false;
            }
            else
            {
                if (!(panel is Panel))
                {
                    return false;
                }
                else
                {
                    // Looks for a direct child window with the wizard's class and stored title.
                    // RunAutoInstall calls this before the title is refreshed for the current run,
                    // so the title from the last check is the one matched.
                    if ((HWWin32API.FindWindowEx(panel.Handle, IntPtr.Zero, revitServerSetupClass, revitServerSetupTitle)) != IntPtr.Zero)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion
        #region 启动revit server安装程序
        /// <summary>
        /// 启动revit server安装程序
        /// </summary>
        /// <param name="revitServerSetupFullPath"></param>
        /// <returns></returns>
        private static IntPtr StartRevitServerNativeSetup(string revitServerSetupFullPath)
        {
            // A wizard window found before starting is closed with WM_CLOSE, so the polling below
            // does not mistake a leftover window for the new one.
            IntPtr revitServerSetupPtr = HWSetupWindow.GetRevitServerSetupWinPtr(revitServerSetupClass, revitServerSetupTitle);
            string tip = "";
            #region 先尝试关闭原来可能遗留的revit server安装程序窗口
            if (revitServerSetupPtr != IntPtr.Zero)
            {
                try
                {
                    // A failed close is turned into a user-facing exception that stops the
                    // install.
                    HWWin32API.SendMessage(revitServerSetupPtr, HWWin32API.WM_CLOSE, IntPtr.Zero, "0");
                }
                catch (Exception)
                {
                    tip = "红瓦模型服务器安装过程发生异常：请关闭安装程序，重新运行安装程序，尝试重新安装。";
                    logger.Error(tip);
                    throw new Exception(tip);
                }
            }
            #endregion

            #region 启动安装程序，并获取安装程序的窗口句柄
            var startinfo = new System.Diagnostics.ProcessStartInfo();
            // The process is started with a hidden window style; the wizard is shown only through
            // the host panel it is later embedded in.
            startinfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            startinfo.FileName = revitServerSetupFullPath;
            var process = new System.Diagnostics.Process();
            process.StartInfo = startinfo;
            process.Start();
            logger.Info("-----启动了revit server安装进程～");
            revitServerSetupPtr = IntPtr.Zero;
            // Counts milliseconds of requested sleep, 10 per pass, against 60 × 1000. Time spent
            // in the lookups is not counted, so the real wait can run longer than 60 seconds.
            int second2Wait = 0;
            // Polls by class and title until the wizard appears, then returns its handle. The
            // process object is not kept.
            while ((revitServerSetupPtr = HWSetupWindow.GetRevitServerSetupWinPtr(revitServerSetupClass, revitServerSetupTitle)) == IntPtr.Zero)
            {
                Thread.Sleep(10);
                second2Wait += 10;
                if (second2Wait > (second2WaitRevitServerSetupStart * 1000))
                {
                    tip = "红瓦模型服务器安装过程发生异常：请关闭安装程序，重新运行安装程序，尝试重新安装。";
                    logger.Error(tip);
                    // Throws after the ceiling, and RunAutoInstall lets it reach its caller.
                    throw new Exception(tip);
                }
            }
            #endregion

            return revitServerSetupPtr;
        }
        #endregion
        #region 针对自动化静默安装检测安装环境、初始化必要的安装元素
        /// <summary>
        /// 针对自动化静默安装检测安装环境、初始化必要的安装元素
        /// </summary>
        /// <param name="revitServerWindowsFormsHost">用来内嵌revit server安装程序窗口的WindowsFormsHost控件</param>
        /// <param name="revitServerInstallParam">revit server安装时需要的参数</param>
        /// <param name="installProgress">进度条回调（便于上层知道进度）</param>
        private static void CheckAutoInstallRevitServerEnvironmentAndInit(WindowsFormsHost revitServerWindowsFormsHost, BelraBexParam revitServerInstallParam, IProgress<string> installProgress)
        {
            #region 获取窗口主Title
            // The title is stored before any validation, so it is set even when a check below
            // throws. It reads setupExePath before the null check on the parameter object, so a
            // null parameter fails here first.
            revitServerSetupTitle = HWSetupWindow.GetRevitServerSetupMainWinTitleInSetupINI(revitServerInstallParam.setupExePath);
            #endregion
            #region 前置准备与异常检查
            string tip = "";
            if (revitServerWindowsFormsHost == null)
            {
                tip = "红瓦模型服务器安装过程发生异常：请指定有效的WindowsFormsHost控件！";
                ReportProgress(installProgress, tip);
                logger.Error(tip);
                throw new Exception(tip);
            }

            if (revitServerInstallParam == null)
            {
                tip = "红瓦模型服务器安装过程发生异常：请指定有效的revit server安装参数BelraBexParam！";
                ReportProgress(installProgress, tip);
                logger.Error(tip);
                throw new Exception(tip);
            }
            string setupExeFullPath = revitServerInstallParam.setupExePath;
            string installPath = revitServerInstallParam.installPath;
            string controllerModulePath = revitServerInstallParam.controllerModulePath;
            string centerModelStorePath = revitServerInstallParam.centerModelStorePath;
            string centerModelCachePath = revitServerInstallParam.centerModelCachePath;
            HashSet<RevitServerRole> roles = revitServerInstallParam.roles;

            #region 检查revit server安装参数中给定的各种路径
            // The store, install, setup and module paths must be non-empty. The cache path is not
            // checked here, although it is later created with Directory.CreateDirectory.
            if (string.IsNullOrEmpty(centerModelStorePath) || string.IsNullOrEmpty(installPath) || string.IsNullOrEmpty(setupExeFullPath) || string.IsNullOrEmpty(controllerModulePath))
            {
                tip = "红瓦模型服务器安装过程发生异常：请指定有效的revit server安装参数（模型存储路径、安装路径、revit server安装程序setup.exe的路径和控制模块的路径都不能为null）！";
                ReportProgress(installProgress, tip);
                logger.Error(tip);
                throw new Exception(tip);
            }
            if (!File.Exists(setupExeFullPath))
            {
                tip = "红瓦模型服务器安装过程发生异常：请指定有效的revit server安装参数（revit server安装程序文件【"+ setupExeFullPath + "】不存在）！";
                ReportProgress(installProgress, tip);
                logger.Error(tip);
                throw new Exception(tip);
            }
            if (!Directory.Exists(controllerModulePath))
            {
                tip = "红瓦模型服务器安装过程发生异常：请指定有效的revit server安装参数（控制模块目录【"+ controllerModulePath + "】不存在）！";
                ReportProgress(installProgress, tip);
                logger.Error(tip);
                throw new Exception(tip);
            }
            // A missing install, store or cache folder is created and reported; a missing setup
            // file or module folder is fatal.
            if (!Directory.Exists(installPath))
            {
                Directory.CreateDirectory(installPath);
                tip = "指定的revit server安装路径【"+ installPath + "】不存在，程序自动创建完成。";
                ReportProgress(installProgress, tip);
                logger.Info(tip);
            }
            if (!Directory.Exists(centerModelStorePath))
            {
                Directory.CreateDirectory(centerModelStorePath);
                tip = "指定的revit server模型存储路径【" + centerModelStorePath + "】不存在，程序自动创建完成。";
                ReportProgress(installProgress, tip);
                logger.Info(tip);
            }
            if (!Directory.Exists(centerModelCachePath))
            {
                Directory.CreateDirectory(centerModelCachePath);
                tip = "指定的revit server模型缓存路径【" + centerModelCachePath + "】不存在，程序自动创建完成。";
                ReportProgress(installProgress, tip);
                logger.Info(tip);
            }
            #endregion
            // At least one role is required, since the wizard's role page is driven from this set.
            if (roles == null || roles.Count == 0)
            {
                tip = "红瓦模型服务器安装过程发生异常：请指定有效的revit server安装参数（至少需要指定一个revit server角色）！";
                ReportProgress(installProgress, tip);
                logger.Error(tip);
                throw new Exception(tip);
            }
            #endregion
            #region 初始化各种窗体
            _revitServerWindowsFormsHost = revitServerWindowsFormsHost;
            #endregion
        }
        #endregion
        #region 构建RSN.ini
        /// <summary>
        /// 构建RSN.ini
        /// </summary>
        /// <param name="roles2Install"></param>
        private static void MakeRSNDotINI(HashSet<RevitServerRole> roles2Install)
        {
            // Does nothing unless the Host role is being installed.
            if (roles2Install == null || roles2Install.Count == 0 || !roles2Install.Contains(RevitServerRole.Host))
            {
                return;
            }
            // The folder name is the wizard title minus its first nine characters (the length of
            // the prefix literal), placed under CommonApplicationData. If the Config folder is
            // absent, nothing is written.
            string configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", revitServerSetupTitle.Substring("Autodesk ".Length), "Config");
            if (Directory.Exists(configDir))
            {
                string configFullPath = Path.Combine(configDir, "RSN.ini");
                var itemServerAddresses = ReadRSNDotINI(configFullPath);
                // Exact, lowercased whole-line matches only, so an entry with extra spaces is not
                // recognised and localhost would be added again.
                if (itemServerAddresses.Contains("localhost") || itemServerAddresses.Contains(Environment.MachineName.ToLower()) || itemServerAddresses.Contains("127.0.0.1"))
                {
                    return;
                }
                // Appends to an existing file and creates one otherwise.
                FileMode fileMode = File.Exists(configFullPath) ? FileMode.Append : FileMode.CreateNew;
                FileStream fileStream = null;
                StreamWriter sr = null;
                try
                {
                    //原文件最后一行没有换行时先换行，免得新条目接在最后一个服务器地址后面
                    string rsnText = fileMode == FileMode.Append ? File.ReadAllText(configFullPath) : "";
                    fileStream = new FileStream(configFullPath, fileMode, FileAccess.Write);
                    sr = new StreamWriter(fileStream);
                    if (rsnText != "" && !rsnText.EndsWith("\n"))
                    {
                        sr.WriteLine();
                    }
                    // Adds a single "localhost" line. Write errors are only logged, and the writer
                    // and stream are closed in finally.
                    sr.WriteLine("localhost");
                }
                catch (Exception ex)
                {
                    logger.Error("发生异常：", ex);
                }
                finally
                {
                    if (sr != null)
                    {
                        sr.Close();
                    }
                    if (fileStream != null)
                    {
                        fileStream.Close();
                    }
                }
            }
        }
        #endregion
        #region 读取指定路径的RSN.ini返回其中的每行的内容
        /// <summary>
        /// 读取指定路径的RSN.ini返回其中的每行的内容
        /// </summary>
        /// <param name="RSNDotINIFullPath"></param>
        /// <returns></returns>
        private static List<string> ReadRSNDotINI(string RSNDotINIFullPath)
        {
            // A missing file gives an empty list, so the caller treats it as having no entries.
            List<string> itemServerAddresses = new List<string>();
            if (!File.Exists(RSNDotINIFullPath))
            {
                return itemServerAddresses;
            }
            FileStream fileStream = null;
            StreamReader sr = null;
            try
            {
                fileStream = new FileStream(RSNDotINIFullPath, FileMode.Open, FileAccess.Read);
                sr = new StreamReader(fileStream);
                String itemLine;
                while ((itemLine = sr.ReadLine()) != null)
                {
                    // Reading stops after 101 lines, since the count is checked before each add;
                    // later entries are never seen by the localhost check.
                    if (itemServerAddresses.Count > 100)
                    {
                        break;
                    }
                    // Lines are stored lowercased and untrimmed for the exact match in
                    // MakeRSNDotINI.
                    itemServerAddresses.Add(itemLine.ToLower());
                }
                return itemServerAddresses;
            }
            catch (Exception e)
            {
                logger.Error("发生异常", e);
                return itemServerAddresses;
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
        }
        #endregion
        #region 拷贝红瓦新的控制模块
        /// <summary>
        /// 拷贝红瓦新的控制模块
        /// </summary>
        /// <param name="setupExePath"></param>
        /// <param name="installPath"></param>
        /// <param name="controllerModulePath"></param>
        /// <param name="installProgress"></param>
        /// <returns></returns>
        private async static  Task<bool> CopyGaltariaControllerModuleAndRestartAppPool(string setupExePath, string installPath, string controllerModulePath,IProgress<string> installProgress)
        {
            // Returns false when a target folder is missing or anything throws. Missing folders
            // only skip files; exceptions abort the remaining work.
            bool success = true;
            string tip = "";
            try
            {
                if (string.IsNullOrEmpty(setupExePath) || string.IsNullOrEmpty(installPath) || string.IsNullOrEmpty(controllerModulePath))
                {
                    throw new Exception("参数不能为空！");
                }
                logger.Info("----------------开始：拷贝模块文件----------------");
                logger.Info("controllerModulePath:" + controllerModulePath);
                string revitServerSetupMainWinTitle = HWSetupWindow.GetRevitServerSetupMainWinTitleInSetupINI(setupExePath);
                int titleLength = revitServerSetupMainWinTitle.Length;
                // Derives the version year from the last four characters of the wizard title, as
                // RunAutoInstall does.
                string setupWinYear = revitServerSetupMainWinTitle.Substring(titleLength - 4);
                List<string> fileList = GetFileList(controllerModulePath, new List<string>());
                foreach (string itemFullPath in fileList)
                {
                    // Targets the versioned subfolder under installPath. For example, with module
                    // root "D:\cm", file "D:\cm\bin\x.dll" and a title ending "2019", the target
                    // is that folder plus "\bin\x.dll".
                    string copy2Path = Path.Combine(installPath, "Revit Server " + setupWinYear);
                    copy2Path = itemFullPath.Replace(controllerModulePath, copy2Path);
                    copy2Path = Path.Combine(copy2Path);
                    logger.Info("copy2Path:" + copy2Path);
                    // Target folders are not created: a file whose folder the setup did not create
                    // is skipped and marks the copy as failed, while the other files are still
                    // copied.
                    if (!Directory.Exists(new FileInfo(copy2Path).DirectoryName))
                    {
                        success = false;
                        continue;
                    }
                    else
                    {
                        logger.Info("======开始：覆盖方式拷贝文件【" + itemFullPath + "】到【" + copy2Path + "】");
                        File.Copy(itemFullPath, copy2Path, overwrite: true);
                        logger.Info("======完成：覆盖方式拷贝文件【" + itemFullPath + "】到【" + copy2Path + "】");
                    }
                }
                // The app pool is restarted even when some files were skipped; only an exception
                // avoids it.
                string appPoolName = "RevitServerAppPool" + setupWinYear;
                HWIISUtil.ManageAppPoolRun(appPoolName, "Stop");
                await Task.Run(() => { Thread.Sleep(4000); });
                HWIISUtil.ManageAppPoolRun(appPoolName, "Start");
                logger.Info("----------------完成：拷贝模块文件----------------");
            }
            catch (Exception e)
            {
                success = false;
                tip = "拷贝模块过程发出错误：" + e.Message;
                ReportProgress(installProgress, tip);
                // A modal message box here holds the install until the user closes it.
                System.Windows.MessageBox.Show(tip);
                logger.Error("拷贝模块过程发出错误：", e);
            }
            return success;
        }
        #endregion
        #region 获取给定目录下的文件的完整路径列表
        /// <summary>
        /// 获取给定目录下的文件的完整路径列表
        /// </summary>
        /// <param name="path"></param>
        /// <param name="fileList"></param>
        /// <returns></returns>
        private static List<string> GetFileList(string path, List<string> fileList)
        {
            // Depth-first walk: files of a folder are added before its subfolders are walked. The
            // passed list is filled in place and also returned.
            try
            {
                DirectoryInfo dir = new DirectoryInfo(path);
                FileInfo[] files = dir.GetFiles();
                DirectoryInfo[] subDirs = dir.GetDirectories();
                foreach (FileInfo f in files)
                {
                    fileList.Add(f.FullName);//添加文件名  
                }
                foreach (DirectoryInfo d in subDirs)
                {
                    GetFileList(d.FullName, fileList);//递归添加子文件夹中的文件  
                }
                return fileList;
            }
            catch (Exception e)
            {
                // Any listing error is logged and the files gathered so far are returned. A
                // missing root therefore yields an empty list rather than an exception.
                logger.Error("获取文件异常：", e);
            }
            return fileList;
        }
        #endregion
        #region 针对win7设置C:\windows\temp（系统临时目录）的IIS_IUSRS组完全控制权限
        /// <summary>
        /// 针对win7设置C:\windows\temp（系统临时目录）的IIS_IUSRS组完全控制权限
        /// </summary>
        private static void SetWin7WindowTempDIRPermission()
        {
            try
            {
                if (HWOSUtil.IsWindows7())
                {
                    string sysTempDir = Path.Combine(Environment.GetEnvironmentVariable("windir"), "Temp");
                    DirectoryInfo directoryInfo = new DirectoryInfo(sysTempDir);
                    System.Security.AccessControl.DirectorySecurity accessControl = directoryInfo.GetAccessControl(System.Security.AccessControl.AccessControlSections.All);
                    System.Security.AccessControl.InheritanceFlags inherits = System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit;
                    // Grants IIS_IUSRS full control on %windir%\Temp, inherited by subfolders and
                    // files. Add merges this with any existing rule for the group.
                    System.Security.AccessControl.FileSystemAccessRule rule = new System.Security.AccessControl.FileSystemAccessRule("IIS_IUSRS", System.Security.AccessControl.FileSystemRights.FullControl, inherits, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow);
                    bool isModified = false;
                    // isModified only reaches the log; failures go to the catch and never stop the
                    // install.
                    accessControl.ModifyAccessRule(System.Security.AccessControl.AccessControlModification.Add, rule, out isModified);
                    directoryInfo.SetAccessControl(accessControl);
                    logger.Info("当前系统是win7，给" + sysTempDir + "】设置完全控制权限的结果为：" + isModified);
                }
            }
            catch (Exception e)
            {
                logger.Error("当前系统是win7，给系统临时目录（C:\\windows\\temp）设置完全控制权限发生异常：", e);
            }
        }
        #endregion
    }
}
