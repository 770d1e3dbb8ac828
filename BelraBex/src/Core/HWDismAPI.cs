/*
 * Detects and enables Windows features on the running system through the managed DISM API, limited
 * to the names in the shared feature name array. DetectFeature4RevitServer2Run walks every
 * package, records each listed feature in the Staged state with its owning package, and returns a
 * name-to-package map. InstallFeature4RevitServer2Run enables each entry of such a map by package
 * name. GetAllFeatures reports the name, state, restart need and display name of every feature.
 * Each public method calls Initialize, opens its own online session and calls Shutdown in finally,
 * and the two feature methods first require administrator rights.
 */
using log4net;
using Microsoft.Dism;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;

namespace BelraBex.Core {
    public class HWDismAPI {
        /// <summary>
        /// Passed to EnableFeatureByPackageName; false lets DISM look beyond local sources, such as
        /// Windows Update, for feature payloads.
        /// </summary>
        private const Boolean limitAccess = false;
        /// <summary>
        /// 是否启用所有子特征
        /// </summary>
        private const Boolean enableAll = true;
        /// <summary>
        /// 操作系统
        /// </summary>
        private static String osFullName = null;
        /// <summary>
        /// 日志
        /// </summary>
        private static ILog logger = null;
        /// <summary>
        /// 运行Revit Server主机需要的特征名称们
        /// </summary>
        private static String[] _featureNameSet2RunRevitServer = null;
        /// <summary>
        /// 需要安装的特征名称-->包名，键-值对符号[-->]
        /// </summary>
        private static ConcurrentDictionary<String, String> need2InstallFeatureMap = null;
        /// <summary>
        /// Reads the OS name once here and reuses it in every log line; it also takes the shared
        /// feature name array and initialises logging.
        /// </summary>
        static HWDismAPI() {
            osFullName = BelraBex.Core.util.HWOSUtil.GetOSFullName();
            logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            _featureNameSet2RunRevitServer = constant.HWFeatureNames2RunRevitServer.Names;
            need2InstallFeatureMap = new ConcurrentDictionary<string, string>();
            util.HWLog4Net.Init();
        }
        /// <summary>
        /// 侦测当前系统中运行Revit Server还缺少的特征状态信息
        ///
        /// 提示：只针对当前操作系统中存在的特征进行检测
        /// </summary>
        /// <param name="installProgress">安装进度回调</param>
        /// <returns>需要额外安装的特征信息键-值对(特征名称->特征包名)</returns>
        public static Dictionary<String, String> DetectFeature4RevitServer2Run(System.IProgress<String> installProgress) {
            logger.Info("------------------------侦测当前到【" + osFullName + "】系统中运行Revit Server还缺少的特征状态信息：开始------------------------");
            Dictionary<String, String> featuresOut = new Dictionary<string, string>();
            String msg = "";
            // Without administrator rights, a message box is shown and an empty map is returned,
            // which looks the same as nothing missing.
            if (!util.HWEnvironmentUtil.IsAdministrator()) {
                msg = "亲，必须以管理员身份运行哈！";
                MessageBox.Show(msg);
                util.HWInstallProgressUtil.ReportProgress(installProgress, msg);
                return featuresOut;
            }
            msg = "开始侦测Revit Server运行缺少的windows环境......";
            util.HWInstallProgressUtil.ReportProgress(installProgress, msg);
            try {
                // Every Initialize here is matched by the Shutdown in finally, including on the
                // early return for an empty package list inside the try.
                DismApi.Initialize(DismLogLevel.LogErrors);
                using (DismSession session = DismApi.OpenOnlineSession()) {
                    DismPackageCollection packages = DismApi.GetPackages(session);
                    // No packages gives an empty map.
                    if (null == packages || packages.Count == 0) {
                        return featuresOut;
                    }
                    StringBuilder sb = new StringBuilder();
                    foreach (DismPackage package in packages) {
                        string packageName = package.PackageName;
                        // Features are read per package from its package info, so each recorded
                        // feature can be paired with the package that carries it.
                        DismPackageInfo packageInfo = DismApi.GetPackageInfoByName(session, packageName);
                        DismFeatureCollection packageFeatures = packageInfo.Features;
                        foreach (DismFeature feature in packageFeatures) {
                            // Contains here is the LINQ array search, an exact case-sensitive name
                            // match, unlike the substring test in HWCMDRunner.
                            if (_featureNameSet2RunRevitServer.Contains(feature.FeatureName)) {
                                /// 检测需要在系统中加载使能的特征列表
                                // A feature that a later package lists again keeps the first package.
                                if (feature.State.Equals(DismPackageFeatureState.Staged) && !featuresOut.ContainsKey(feature.FeatureName)) {
                                    featuresOut.Add(feature.FeatureName, packageName);
                                    logger.Info(feature.FeatureName + ":" + feature.State.ToString() + ",packageName:" + packageName);
                                    sb.Append(feature.FeatureName + "->" + packageName);
                                    sb.Append("\r\n");
                                }
                            }
                        }
                    }
                    msg = "侦测到运行Revit Server需要额外安装的windows特征如下：\r\n" + sb.ToString();
                    util.HWInstallProgressUtil.ReportProgress(installProgress, msg);
                    DismApi.CloseSession(session);
                }
                logger.Info("------------------------侦测当前到【" + osFullName + "】系统中运行Revit Server还缺少的特征状态信息：结束------------------------");
                return featuresOut;
            }
            catch (Exception ex) {
                msg = "侦测到运行Revit Server需要额外安装的windows特征发生异常：" + ex.Message;
                util.HWInstallProgressUtil.ReportProgress(installProgress, msg);
                logger.Error(msg, ex);
                return featuresOut;
            }
            finally {
                DismApi.Shutdown();
            }
        }
        /// <summary>
        /// 启用【运行Revit Server需要安装的最少特征】
        /// </summary>
        /// <param name="installProgress">安装进度回调</param>
        /// <param name="need2InstallFeatureMap">需要安装的特征键-值对(特征名称->包名)</param>
        public static void InstallFeature4RevitServer2Run(System.IProgress<String> installProgress, Dictionary<String, String> need2InstallFeatureMap) {
            logger.Info("------------------------开始安装【" + osFullName + "】系统中运行revit server缺少的特征状态信息：开始------------------------");
            String msg = "";
            // Administrator rights are checked before anything else; without them the method shows
            // a message and returns.
            if (!util.HWEnvironmentUtil.IsAdministrator()) {
                msg = "亲，必须以管理员身份运行哈！";
                MessageBox.Show(msg);
                util.HWInstallProgressUtil.ReportProgress(installProgress, msg);
                logger.Error(msg);
                return;
            }
            /// 如果当前操作系统已经包含了运行Revit Server必须要的特征了，则不需要再次安装了～直接返回
            if (need2InstallFeatureMap == null || need2InstallFeatureMap.Keys.Count == 0) {
                msg = "无需安装额外的windows特征～";
                util.HWInstallProgressUtil.ReportProgress(installProgress, msg);
                logger.Error(msg);
                return;
            }
            try {
                DismApi.Initialize(DismLogLevel.LogErrors);
                using (DismSession session = DismApi.OpenOnlineSession()) {
                    var keySet = need2InstallFeatureMap.Keys;
                    if (null == keySet || keySet.Count == 0) {
                        msg = "无须安装额外的windows特征";
                        util.HWInstallProgressUtil.ReportProgress(installProgress, msg);
                        logger.Debug(msg);
                        return;
                    }
                    // Each feature gets its own try, so a failure is reported for that name and
                    // the loop continues with the next.
                    foreach (String featureName in keySet) {
                        String pacakgeName = need2InstallFeatureMap[featureName];
                        try {
                            // The state before and after enabling is read only for the log lines.
                            DismFeatureInfo finfo = DismApi.GetFeatureInfo(session, featureName);
                            String preState = finfo.FeatureState.ToString();
                            String showName = finfo.DisplayName;
                            logger.Info("========开始安装特征【特征名称：" + featureName + "，包名：" + pacakgeName + "】，安装前的特征状态为：【" + preState + "】，显示名：" + showName);
                            // Enables the feature through the package found during detection; with
                            // enableAll true, DISM also enables the parent features it depends on.
                            DismApi.EnableFeatureByPackageName(session, featureName, pacakgeName, limitAccess, enableAll);
                            String afterState = DismApi.GetFeatureInfo(session, featureName).FeatureState.ToString();
                            logger.Info("========完成安装特征【特征名称：" + featureName + "，包名：" + pacakgeName + "】，安装后的特征状态为：【" + afterState + "】，显示名：" + showName);
                        }
                        catch (Exception ex) {
                            msg = "安装windows特征【" + featureName + "->" + pacakgeName + "】发生异常：" + ex.Message;
                            util.HWInstallProgressUtil.ReportProgress(installProgress, msg);
                            logger.Error(msg, ex);
                        }
                    }
                    DismApi.CloseSession(session);
                }
                logger.Info("------------------------开始安装【" + osFullName + "】系统中运行revit server缺少的特征状态信息：结束------------------------");
            }
            catch (Exception ex) {
                msg = "安装windows特征发生异常：" + ex.Message;
                util.HWInstallProgressUtil.ReportProgress(installProgress, msg);
                logger.Error(msg, ex);
                logger.Info("------------------------开始安装【" + osFullName + "】系统中运行revit server缺少的特征状态信息：结束------------------------");
                return;
            }
            finally {
                DismApi.Shutdown();
            }
        }
        /// <summary>
        /// 返回当前系统所有特征名称及其状态
        /// </summary>
        /// <returns></returns>
        public static String GetAllFeatures() {
            StringBuilder sb = new StringBuilder();
            logger.Info("------------------------输出当前【" + osFullName + "】系统中的特征状态信息：开始------------------------");
            try {
                DismApi.Initialize(DismLogLevel.LogErrors);
                using (DismSession session = DismApi.OpenOnlineSession()) {
                    // Makes one extra GetFeatureInfo call per feature to get its display name and
                    // restart type, e.g. a line "Name:Enabled，No，Display Name".
                    DismFeatureCollection features = DismApi.GetFeatures(session);
                    foreach (DismFeature feature in features) {
                        string featureName = feature.FeatureName;
                        string state = feature.State.ToString();
                        DismFeatureInfo finfo = DismApi.GetFeatureInfo(session, featureName);
                        String displayName = finfo.DisplayName;
                        String restartRequired = finfo.RestartRequired.ToString();
                        sb.Append(featureName + ":" + state + "，" + restartRequired + "，" + displayName);
                        sb.Append("\r\n");
                        logger.Info(featureName + ":" + state + "，" + restartRequired + "，" + displayName);
                    }
                    DismApi.CloseSession(session);
                }
                logger.Info("------------------------输出当前【" + osFullName + "】系统中的特征状态信息：结束------------------------");
                return sb.ToString();
            }
            catch (Exception ex) {
                // On failure the error is shown in a message box, and the method falls through to
                // return the lines built so far.
                MessageBox.Show(ex.Message);
            }
            finally {
                DismApi.Shutdown();
            }
            logger.Info("------------------------输出当前【" + osFullName + "】系统中的特征状态信息：结束------------------------");
            return sb.ToString();
        }
    }
}
