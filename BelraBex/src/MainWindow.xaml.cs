/*
 * Logs BelraBexer's environment checks when the window loads. On the install click it builds a
 * BelraBexParam from the trimmed text boxes and the ticked role boxes, then awaits
 * BelraBexer.RunAutoInstall. Installer progress text flows back into the log box, and a completion
 * callback shows the result both in the log and in a message box. The install button stays
 * disabled for the whole run, so only one install runs at a time.
 */
using BelraBex.Core.bean;
using BelraBex.Core.constant;
using System;
using System.Collections.Generic;
using System.Windows;

namespace BelraBex
{
    /// <summary>
    /// 安装主窗口：检测安装环境，按填写的参数自动安装Revit Server
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        #region 检测安装环境
        /// <summary>
        /// The three synchronous checks are logged first and the feature check is awaited last, so
        /// the window stays responsive while that check runs.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            AppendLog("当前系统：" + BelraBexer.GetOSFullName());
            AppendLog("是可以安装Revit Server的系统：" + BelraBexer.IsRightOS2InstallRevitServer());
            AppendLog("有windows更新等待重启：" + BelraBexer.HaveWindowsUpdates2WaitReboot());
            AppendLog("已有运行Revit Server需要的windows特征：" + await BelraBexer.HaveWindowsFeatures2RunRevitServer());
        }
        #endregion

        #region 自动安装
        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimming keeps stray spaces around pasted paths out of the installer parameters. The
            // role set starts empty and gains one entry per ticked box.
            BelraBexParam installParam = new BelraBexParam
            {
                setupExePath = SetupExePathBox.Text.Trim(),
                installPath = InstallPathBox.Text.Trim(),
                controllerModulePath = ControllerModulePathBox.Text.Trim(),
                centerModelStorePath = CenterModelStorePathBox.Text.Trim(),
                centerModelCachePath = CenterModelCachePathBox.Text.Trim(),
                roles = new HashSet<RevitServerRole>()
            };
            // IsChecked is a nullable bool, so comparing it with true treats the indeterminate
            // null state as unticked.
            if (HostRoleBox.IsChecked == true)
            {
                installParam.roles.Add(RevitServerRole.Host);
            }
            if (AcceleratorRoleBox.IsChecked == true)
            {
                installParam.roles.Add(RevitServerRole.Accelerator);
            }
            if (AdminRoleBox.IsChecked == true)
            {
                installParam.roles.Add(RevitServerRole.Admin);
            }
            InstallButton.IsEnabled = false;
            try
            {
                // The Progress<string> is created here on the UI thread, so AppendLog runs on that
                // thread even when the installer reports from elsewhere.
                bool requiredRestart = await BelraBexer.RunAutoInstall(RevitServerSetupHost, installParam, new Progress<string>(AppendLog), AfterInstallFinished);
                if (requiredRestart)
                {
                    MessageBox.Show("请重启windows后再次运行安装程序，以继续安装。");
                }
            }
            catch (Exception ex)
            {
                // RunAutoInstall throws for invalid parameters; they are shown and can be corrected.
                AppendLog(ex.Message);
            }
            finally
            {
                // Re-enabling in finally brings the button back after a success, a restart prompt
                // or an error alike.
                InstallButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// 安装完成后的回调：显示提示和日志文件路径
        /// </summary>
        private void AfterInstallFinished(bool success, string tip, string logFileFullPath, HWModelServerComponent component)
        {
            AppendLog(tip + " " + logFileFullPath);
            // The message box caption is the component's ToString text.
            MessageBox.Show(tip + "\r\n" + logFileFullPath, component.ToString());
        }
        #endregion

        private void AppendLog(string message)
        {
            LogBox.AppendText(message + Environment.NewLine);
            LogBox.ScrollToEnd();
        }
    }
}
