/*
 * Builds command lines for ASP.NET registration and for DISM feature queries and enabling, and
 * runs each one through a hidden cmd.exe child process. Every public method ends in the private
 * Execute, which types the line into cmd's standard input with an appended exit, forwards each
 * non-empty output line to the progress callback and the log, and returns the collected text. The
 * DISM feature methods share the static feature name array loaded in the static constructor and
 * keep only the names found in a feature listing the caller passes in; an empty or null listing
 * makes them throw. Two of them scan the returned text for restart phrases to set an out flag.
 */
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace BelraBex.Core {
    public class HWCMDRunner {
        /// <summary>
        /// 日志
        /// </summary>
        private static ILog logger = null;
        /// <summary>
        /// cmd运行程序路径
        /// </summary>
        private static String cmdPath;
        /// <summary>
        /// 需要安装的特征列表
        /// </summary>
        private static String[] _featureNames2RunRevitServer = null;
        /// <summary>
        /// Runs once before any member is used: it finds cmd.exe under the Windows folder named by
        /// the windir variable, takes the shared feature name array, and initialises logging
        /// through HWLog4Net.Init.
        /// </summary>
        static HWCMDRunner() {
            logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            cmdPath = Path.Combine(Environment.GetEnvironmentVariable("windir"), "System32", "cmd.exe");
            _featureNames2RunRevitServer = constant.HWFeatureNames2RunRevitServer.Names;
            util.HWLog4Net.Init();
        }
        /// <summary>
        /// 在windows 7系统中执行aspnet_regiis -i命令
        /// </summary>
        /// <param name="installProgress"></param>
        /// <returns></returns>
        public static string Execute_aspnet_regiis_4_Win7(System.IProgress<String> installProgress) {
            String msg;
            // On any system other than Windows 7 nothing is executed, and the skip message is
            // logged and returned in place of command output.
            if (!util.HWOSUtil.IsWindows7()) {
                msg = "当前系统是【" + util.HWOSUtil.GetOSFullName() + "】不是【windows 7】，跳过执行aspnet_regiis命令的操作";
                logger.Info(msg);
                return msg;
            }
            // The Framework64 folder on a 64-bit system (its IIS app pools are 64-bit), else Framework,
            // of the v4.0.30319 runtime. The -i switch is appended to the same string because the
            // whole line is typed into cmd.exe.
            String regFullPath = Path.Combine(Environment.GetEnvironmentVariable("windir"), "Microsoft.NET", Environment.Is64BitOperatingSystem ? "Framework64" : "Framework", "v4.0.30319", "aspnet_regiis.exe");
            regFullPath += " -i";
            // Execute receives a line such as
            // "C:\Windows\Microsoft.NET\Framework64\v4.0.30319\aspnet_regiis.exe -i" and
            // overwrites msg with the console text, or with an error text if the process could not
            // be run.
            Execute(installProgress, regFullPath, out msg);
            logger.Info("【HWCMDRunner->Run_aspnet_regiis_4_Win7命令运行结果为】：\r\n" + msg);
            return msg;
        }
        /// <summary>
        /// 获取特定的特种集合的特征的当前状态信息
        ///
        /// 提示：只针对当前操作系统中存在的特征进行检测
        /// </summary>
        /// <param name="installProgress"></param>
        /// <param name="allFeaturesInSystem"></param>
        /// <param name="requiredRestart"></param>
        /// <param name="enableEnglishOutput"></param>
        /// <returns></returns>
        public static string Execute_Dism_Get_FeatureInfo_4_RevitServer2Run(System.IProgress<String> installProgress, String allFeaturesInSystem, out Boolean requiredRestart, Boolean enableEnglishOutput = true) {
            logger.Info("-----------------Execute_Dism_Get_FeatureInfo_4_RevitServer2Run：开始-----------------");
            // Assigned before the validation because an out parameter must be set on every normal
            // return, including when no restart phrase is found.
            requiredRestart = false;
            // A null or empty listing throws, so the filter loop below never runs against nothing.
            if (String.IsNullOrEmpty(allFeaturesInSystem)) {
                String msg = "参数无效，allFeaturesInSystem不能为空！";
                logger.Error(msg);
                throw new System.Exception(msg);
            }
            StringBuilder sb = new StringBuilder();
            // /English asks DISM for English text, which is what the restart phrases checked below
            // are written in.
            if (enableEnglishOutput) {
                sb.Append("Dism /Online /English /Get-FeatureInfo");
            }
            else {
                sb.Append("Dism /Online /Get-FeatureInfo");
            }
            /// 遍历运行revit server需要最少的特征集合，只保留当前系统中存在的特征
            foreach (String featureName in _featureNames2RunRevitServer) {
                // The test is a case-insensitive substring search over the whole listing, so a
                // name counts as present whenever it appears anywhere in the text, for example
                // "IIS-WebServer" inside "IIS-WebServerRole".
                if (!allFeaturesInSystem.ToLower().Contains(featureName.ToLower())) {
                    logger.Warn("特征【" + featureName + "】在系统当前【" + util.HWOSUtil.GetOSFullName() + "】系统中不存在！");
                }
                else {
                    sb.Append(" ");
                    // All present features go into one command, e.g. "Dism /Online /English
                    // /Get-FeatureInfo /FeatureName:A /FeatureName:B". If no name survives, the
                    // command runs with no /FeatureName switch at all.
                    sb.Append("/FeatureName:" + featureName);
                }
            }
            logger.Info("--------生成的获取revit server运行所需要的特征信息的命令为：\r\n" + sb.ToString());
            String output;
            Execute(installProgress, sb.ToString(), out output);
            logger.Info("--------获取revit server运行所需要的特信息命令运行结果为：\r\n" + output);
            // The restart check works on text only. A definite phrase, or "Restart Required :
            // Possible" together with the word "pending" anywhere in the output, sets the flag.
            // The output is lowercased again for every test.
            Boolean r1 = output.ToLower().Contains("Restart Required : Required".ToLower()) ||
output.ToLower().Contains("Restart Windows to complete this operation".ToLower());
            Boolean r2 = output.ToLower().Contains("Restart Required : Possible".ToLower()) && output.ToLower().Contains("Pending".ToLower());
            // Both booleans are already computed, so the non-short-circuit | gives the same result
            // as ||.
            if (r1 | r2) {
                requiredRestart = true;
            }
            logger.Info("-----------------Execute_Dism_Get_FeatureInfo_4_RevitServer2Run：结束-----------------");
            return output;
        }
        /// <summary>
        /// 逐个启用【运行Revit Server需要安装的最少特征与当前操作系统中的特征的交集】
        /// </summary>
        /// <param name="installProgress"></param>
        /// <param name="allFeaturesInSystem"></param>
        /// <param name="enableEnglishOutput"></param>
        /// <returns></returns>
        public static String Execute_Dism_Enable_Feature_4_RevitServer2Run(System.IProgress<String> installProgress, String allFeaturesInSystem, Boolean enableEnglishOutput = true) {
            // Same guard as the query method: an empty listing throws before any process is
            // started.
            if (String.IsNullOrEmpty(allFeaturesInSystem)) {
                String msg = "参数无效，llFeaturesInSystem不能为空！";
                logger.Error(msg);
                throw new System.Exception(msg);
            }
            // Collects the console text of each per-feature command in order, with CRLF between
            // them. Execute turns its own failures into text, so one failing feature does not stop
            // the loop.
            StringBuilder sbOut = new StringBuilder();
            /// 遍历运行revit server需要最少的特征集合，只处理当前系统中存在的特征
            foreach (String featureName in _featureNames2RunRevitServer) {
                // Names missing from the listing are only logged and produce no command.
                if (!allFeaturesInSystem.ToLower().Contains(featureName.ToLower())) {
                    logger.Warn("特征【" + featureName + "】在系统当前【" + util.HWOSUtil.GetOSFullName() + "】系统中不存在！");
                    continue;
                }
                // A fresh builder for each feature gives one DISM process per feature, e.g. "Dism
                // /Online /English /Enable-Feature /FeatureName:X /All" on Windows 10, or the same
                // line without /All elsewhere.
                StringBuilder sb = new StringBuilder();
                if (enableEnglishOutput) {
                    sb.Append("Dism /Online /English /Enable-Feature");
                }
                else {
                    sb.Append("Dism /Online /Enable-Feature");
                }
                sb.Append(" ");
                sb.Append("/FeatureName:" + featureName);
                /// 如果是WIN10系统的话，必须携带该参数，启用子功能！
                if (util.HWOSUtil.IsWindows10()) {
                    sb.Append(" ");
                    sb.Append("/All");
                }
                logger.Info("********生成的启用revit server运行所需要的特征的命令为：\r\n" + sb.ToString());
                String output;
                Execute(installProgress, sb.ToString(), out output);
                sbOut.Append(output + "\r\n");
                logger.Info("********启用revit server运行所需要的特征命令运行结果为：\r\n" + output);
            }
            // Unlike the batch method, this one does no restart detection, so callers must read
            // the returned text themselves.
            return sbOut.ToString();
        }
        /// <summary>
        /// 批量启用【运行Revit Server需要安装的最少特征与当前操作系统中的特征的交集】
        ///
        /// 批量安装必须手动携带所有子功能参数
        /// </summary>
        /// <param name="installProgress"></param>
        /// <param name="allFeaturesInSystem"></param>
        /// <param name="requiredRestart"></param>
        /// <param name="enableEnglishOutput"></param>
        /// <returns></returns>
        public static string Execute_Dism_Batch_Enable_Feature_4_RevitServer2Run(System.IProgress<String> installProgress, String allFeaturesInSystem, out Boolean requiredRestart, Boolean enableEnglishOutput = true) {
            logger.Info("-----------------Execute_Dism_Batch_Enable_Feature_4_RevitServer2Run：开始-----------------");
            // Cleared first so the out value is defined on every normal return.
            requiredRestart = false;
            if (String.IsNullOrEmpty(allFeaturesInSystem)) {
                String msg = "参数无效，llFeaturesInSystem不能为空！";
                logger.Error(msg);
                throw new System.Exception(msg);
            }
            // A single DISM process enables every present feature at once, so a failure is
            // reported for the whole batch rather than per feature.
            StringBuilder sb = new StringBuilder();
            if (enableEnglishOutput) {
                sb.Append("Dism /Online /English /Enable-Feature");
            }
            else {
                sb.Append("Dism /Online /Enable-Feature");
            }
            foreach (String featureName in _featureNames2RunRevitServer) {
                if (!allFeaturesInSystem.ToLower().Contains(featureName.ToLower())) {
                    logger.Warn("特征【" + featureName + "】在系统当前【" + util.HWOSUtil.GetOSFullName() + "】系统中不存在！");
                }
                else {
                    sb.Append(" ");
                    sb.Append("/FeatureName:" + featureName);
                }
            }
            // The same /All is appended on Windows 10 and on Server 2012, 2016 and 2019. Other
            // systems, such as Windows 7, run the batch line without it.
            if (util.HWOSUtil.IsWindows10()
                || util.HWOSUtil.IsWindowsServer2012()
                || util.HWOSUtil.IsWindowsServer2016()
                || util.HWOSUtil.IsWindowsServer2019()) {
                /// 这些系统必须携带该参数，启用子功能！
                sb.Append(" ");
                sb.Append("/All");
            }
            logger.Info("********生成的启用revit server运行所需要的特征的命令为：\r\n" + sb.ToString());
            String output;
            Execute(installProgress, sb.ToString(), out output);
            logger.Info("********启用revit server运行所需要的特征命令运行结果为：\r\n" + output);
            // Applies the same phrase rules as the query method, here to the output of the enable
            // command.
            Boolean r1 = output.ToLower().Contains("Restart Required : Required".ToLower()) ||
                output.ToLower().Contains("Restart Windows to complete this operation".ToLower());
            Boolean r2 = output.ToLower().Contains("Restart Required : Possible".ToLower()) && output.ToLower().Contains("Pending".ToLower());
            if (r1 | r2) {
                requiredRestart = true;
            }
            logger.Info("-----------------Execute_Dism_Batch_Enable_Feature_4_RevitServer2Run：结束-----------------");
            return output;
        }

        /// <summary>
        /// 返回系统的所有特征信息--"Dism /Online /Get-Features "
        ///
        /// 提示：命令输出中含有非英文字符时可能出现乱码，
        /// 所以，可以携带English参数，使用英文输出～
        /// </summary>
        /// <param name="installProgress">安装进度回调</param>
        /// <param name="enableEnglishOutput">是否使用英文输出</param>
        /// <returns></returns>
        public static string Excute_Dism_Get_Features(System.IProgress<string> installProgress, bool enableEnglishOutput = true) {
            logger.Info("-----------------Excute_Dism_Get_Features：开始-----------------");
            // English output is the default; the localized form is used only when
            // enableEnglishOutput is false.
            String cmdStr = "Dism /Online /English /Get-Features";
            if (!enableEnglishOutput) {
                cmdStr = "Dism /Online /Get-Features";
            }
            String output;
            Execute(installProgress, cmdStr.ToString(), out output);
            logger.Info("@@@@@@@@获取系统当前所有特征命令运行结果为：\r\n" + output);
            logger.Info("-----------------Excute_Dism_Get_Features：结束-----------------");
            // Returns the raw listing, which the feature methods above can take as
            // allFeaturesInSystem, because they only search it for names.
            return output;
        }
        /// <summary>
        /// 执行cmd命令
        /// </summary>
        /// <param name="installProgress"></param>
        /// <param name="cmd"></param>
        /// <param name="output"></param>
        private static void Execute(System.IProgress<String> installProgress, String cmd, out String output) {
            // Starts as null so that finally closes a process only if one was created.
            Process pro = null;
            try {
                //在cmd命令行末尾添加"exit"命令，否则命令无法一次性被执行
                cmd = cmd.Trim().TrimEnd('&') + "&exit";
                logger.Info("--------命令【" + cmd + "】执行：开始--------");
                pro = new Process();
                pro.StartInfo.FileName = cmdPath;
                // Shell execution must be off for the standard streams to be redirected.
                pro.StartInfo.UseShellExecute = false;
                pro.StartInfo.RedirectStandardInput = true;
                pro.StartInfo.RedirectStandardOutput = true;
                pro.StartInfo.RedirectStandardError = true;
                pro.StartInfo.CreateNoWindow = true;
                //标准错误也要读走：记入日志，输出多时也不会卡住子进程
                pro.ErrorDataReceived += (sender, e) => {
                    if (!String.IsNullOrEmpty(e.Data)) {
                        logger.Error("--------命令错误输出:" + e.Data);
                    }
                };
                pro.Start();
                // Asynchronous stderr reading is started after Start and before the command is
                // written, while stdout is read synchronously below.
                pro.BeginErrorReadLine();
                pro.StandardInput.WriteLine(cmd);
                pro.StandardInput.AutoFlush = true;
                StringBuilder sb = new StringBuilder();
                String line;
                // ReadLine returns null only when cmd closes its output, which happens after the
                // appended exit runs.
                while ((line = pro.StandardOutput.ReadLine()) != null) {
                    sb.Append(line + "\r\n");
                    // Blank lines are kept in the returned text but are not reported or logged.
                    if (!String.IsNullOrEmpty(line)) {
                        util.HWInstallProgressUtil.ReportProgress(installProgress, "运行环境检测安装中:" + line + "\r\n");
                        logger.Info("--------命令输出:" + line + "\r\n");
                    }
                }
                output = sb.ToString();
                // Called after stdout has ended; the parameterless wait also lets the asynchronous
                // stderr handler finish.
                pro.WaitForExit();
                logger.Info("--------命令【" + cmd + "】执行：结束--------");
            }
            catch (Exception ex) {
                // On any exception the output holds the error message instead of console text, so
                // restart-phrase searches by callers find nothing.
                output = "执行命令发生错误：" + ex.Message;
                return;
            }
            finally {
                // Close releases the process resources; any exception it throws is swallowed so it
                // cannot replace the result already set.
                try {
                    if (pro != null) {
                        pro.Close();
                    }
                }
                catch (Exception) {
                    /// 不处理
                }
            }
        }
    }
}
