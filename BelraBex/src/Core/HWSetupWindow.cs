/*
 * Finds an external installer's top-level window by class and title, embeds it in a Windows Forms
 * Panel hosted by a WPF WindowsFormsHost, and watches it through HWWin32API calls. The window
 * searches poll every 10 ms on the calling thread and throw when their time limit passes.
 * EmbedWindow re-parents the handle into the panel and strips its border, and
 * ResetRevitServerSetupWinEmbedded2GaltariaInstallMainWin repeats the lookup and re-parenting. The
 * title used for lookup can be read from the Setup.ini beside the installer. A message box can be
 * shown over the hosting WPF window and closed by a background task after 2000 ms.
 */
using log4net;
using System;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Media;

namespace BelraBex.Core {
    /// <summary>
    /// revit server安装程序窗口操作
    /// </summary>
    internal class HWSetupWindow {
        /// <summary>
        /// 日志
        /// </summary>
        private static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// 提示框生命周期-单位ms
        /// </summary>
        private const int MessageBoxLifeCycle4Millisecond = 2000;
        /// <summary>
        /// 侦测原生Revit Server安装程序程序主窗口
        /// </summary>
        /// <param name="revitServerSetupClass">安装程序主窗口类名</param>
        /// <param name="revitServerSetupTitle">安装程序主窗口标题</param>
        /// <param name="second2Detect">最长侦测时间，单位s</param>
        /// <returns></returns>
        public static IntPtr DetectNativeRevitServerSetupWndh(String revitServerSetupClass, String revitServerSetupTitle, int second2Detect = 20) {
            String msg = "";
            // Empty names or a timeout of zero or less throw before any polling.
            if (String.IsNullOrEmpty(revitServerSetupClass) || String.IsNullOrEmpty(revitServerSetupTitle) || second2Detect <= 0) {
                msg = "参数无效！";
                logger.Info(msg);
                throw new Exception(msg);
            }
            IntPtr result = IntPtr.Zero;
            /// 计时器，最多侦测second2Detect秒
            int ms = 0;
            // Blocks the caller. ms counts only sleep time, so the real wait is somewhat longer;
            // with the default 20 s, the loop throws when ms reaches 20010.
            while ((result = GetRevitServerSetupWinPtr(revitServerSetupClass, revitServerSetupTitle)) == IntPtr.Zero) {
                /// 休眠10ms
                System.Threading.Thread.Sleep(10);
                ms += 10;
                if (ms > 1000 * second2Detect) {
                    msg = "蓝石模型服务器安装过程发生异常：请关闭安装程序，重新运行安装程序，尝试重新安装！！！";
                    logger.Error(msg);
                    throw new Exception(msg);
                }
            }
            return result;
        }
        /// <summary>
        /// 等待原生Revit Server安装程序主窗口关闭，关闭后返回IntPtr.Zero
        /// </summary>
        /// <param name="revitServerSetupWndh">安装程序主窗口的句柄</param>
        /// <param name="second2Wait">最长等待时间，单位s</param>
        /// <returns></returns>
        public static IntPtr WaitNativeRevitServerSetupWndhClosed(IntPtr revitServerSetupWndh, int second2Wait) {
            // Polls IsWindow every 10 ms, which also sees the window while it is embedded in the
            // panel, and throws after second2Wait seconds like DetectNativeRevitServerSetupWndh.
            int ms = 0;
            while (HWWin32API.IsWindow(revitServerSetupWndh)) {
                System.Threading.Thread.Sleep(10);
                ms += 10;
                if (ms > 1000 * second2Wait) {
                    String msg = "蓝石模型服务器安装过程发生异常：请关闭安装程序，重新运行安装程序，尝试重新安装！！！";
                    logger.Error(msg);
                    throw new Exception(msg);
                }
            }
            // The return value is always zero; only the exception signals a timeout.
            return IntPtr.Zero;
        }
        /// <summary>
        /// 嵌入原生Revit Server安装程序程序主窗口
        /// </summary>
        /// <param name="revitServerWindowsFormsHost">存储revit server安装程序的WindowsFormsHost控件</param>
        /// <param name="revitServerSetupParentPanel">承载安装程序主窗口的Panel</param>
        /// <param name="revitServerSetupWndh">主窗口的句柄</param>
        public static void EmbedWindow(WindowsFormsHost revitServerWindowsFormsHost, System.Windows.Forms.Panel revitServerSetupParentPanel, IntPtr revitServerSetupWndh) {
            String msg = "";
            // A null host or panel throws, while a zero window handle is a silent no-op.
            if (revitServerWindowsFormsHost == null || revitServerSetupParentPanel == null) {
                msg = "蓝石模型服务器安装过程发生异常：请指定有效的用来内嵌revit server安装程序的窗口对象WindowsFormsHost和Panel！";
                logger.Error(msg);
                throw new Exception(msg);
            }
            /// 安装程序窗口句柄无效时直接返回
            if (revitServerSetupWndh == IntPtr.Zero) {
                // Returns before the host's Child is changed, so nothing is embedded when the
                // window was never found.
                return;
            }

            /// 将Panel设置为WindowsFormsHost的子控件
            revitServerWindowsFormsHost.Child = revitServerSetupParentPanel;
            /// 将setup安装程序的主窗口内嵌到Panel中
            HWWin32API.SetParent(revitServerSetupWndh, revitServerSetupParentPanel.Handle);
            /// 隐藏边框和标题蓝
            HWWin32API.HideBorder(revitServerSetupWndh);
        }
        /// <summary>
        /// 显示提示对话框，在固定时间之后自动关闭对话框
        /// </summary>
        /// <param name="revitServerWindowsFormsHost"></param>
        /// <param name="message"></param>
        /// <param name="winTitle"></param>
        public static void ShowMessageBoxAndAutoClose(WindowsFormsHost revitServerWindowsFormsHost, String message, String winTitle) {
            String msg = "";
            if (revitServerWindowsFormsHost == null) {
                msg = "蓝石模型服务器安装过程发生异常：请指定有效的用来内嵌revit server安装程序的窗口对象Window！";
                logger.Error(msg);
                throw new Exception(msg);
            }
            // Walks up the visual tree from the host; the result is null if no ancestor is a
            // Window.
            Window revitServerSetupParentWPFWindow = GetParentWPFWindow(revitServerWindowsFormsHost);
            if (String.IsNullOrEmpty(message) || String.IsNullOrEmpty(winTitle)) {
                msg = "参数异常，需要指定有效的父窗口句柄，消息内容，窗口标题等参数！";
                logger.Error(msg);
                throw new Exception(msg);
            }
            // The trimmed title is used both for the box and for the FindWindow lookup in the
            // close task, so both use the same text.
            message = message.Trim();
            winTitle = winTitle.Trim();
            /// 创建一个线程来关闭创建的MessageBox窗口
            Task.Run(() => {
                /// 等待2s后关闭MessageBox窗口
                System.Threading.Thread.Sleep(MessageBoxLifeCycle4Millisecond);
                // #32770 is the dialog window class used by message boxes.
                // The lookup goes by title alone, so another dialog with the same title could be
                // closed instead.
                IntPtr messageBoxhWnd = HWWin32API.FindWindow("#32770", winTitle);
                // The task is not awaited. MessageBox.Show blocks the caller until the box closes,
                // either by the task after 2000 ms or by the user.
                HWWin32API.SendMessage(messageBoxhWnd, HWWin32API.WM_CLOSE, IntPtr.Zero, "0");
            });
            /// 显示MessageBox
            MessageBox.Show(revitServerSetupParentWPFWindow, message, winTitle);
        }
        /// <summary>
        /// 重新将setup窗口嵌入到安装主窗口的Panel中
        /// </summary>
        /// <param name="revitServerSetupParentPanel"></param>
        /// <param name="revitServerSetupClass"></param>
        /// <param name="revitServerSetupTitle"></param>
        public static void ResetRevitServerSetupWinEmbedded2GaltariaInstallMainWin(System.Windows.Forms.Panel revitServerSetupParentPanel, String revitServerSetupClass, String revitServerSetupTitle) {
            String msg = "";
            /// 需要重新获取revit server安装程序主窗口，将其内嵌到revitServerSetupParentPanel中～
            IntPtr revitServerSetupParentWndh = HWWin32API.FindWindowEx(revitServerSetupParentPanel.Handle, IntPtr.Zero, revitServerSetupClass, revitServerSetupTitle);
            IntPtr revitServerSetupWndh;
            /// 计时器，最多等待10s
            int ms = 0;
            // Polls for the top-level window with a fixed 10 s limit (it throws when ms reaches
            // 10010), then re-parents it and strips its border as EmbedWindow does, without
            // touching the host's Child.
            while ((revitServerSetupWndh = GetRevitServerSetupWinPtr(revitServerSetupClass, revitServerSetupTitle)) == IntPtr.Zero) {
                /// 休眠10ms
                System.Threading.Thread.Sleep(10);
                ms += 10;
                if (ms > 10000) {
                    msg = "蓝石模型服务器安装过程发生异常：请关闭安装程序，重新运行安装程序，尝试重新安装！！！";
                    logger.Error(msg);
                    throw new Exception(msg);
                }
            }
            /// 设置新的句柄为安装窗口主窗口的句柄
            HWWin32API.SetParent(revitServerSetupWndh, revitServerSetupParentPanel.Handle);
            /// 隐藏原始安装程序主窗口的边框和标题蓝
            HWWin32API.HideBorder(revitServerSetupWndh);
        }
        /// <summary>
        /// 返回此控件承载这的windows窗口
        /// </summary>
        /// <param name="child"></param>
        /// <returns></returns>
        public static Window GetParentWPFWindow(DependencyObject child) {
            // Recurses one visual parent at a time until it finds a Window, or returns null at the
            // root; for host, then Grid, then Window, it returns at the third step.
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);

            if (parentObject == null) return null;

            Window parent = parentObject as Window;
            if (parent != null) {
                return parent;
            }

            return GetParentWPFWindow(parentObject);
        }
        /// <summary>
        /// 获取Revit Server安装窗口的句柄
        /// </summary>
        /// <returns></returns>
        public static IntPtr GetRevitServerSetupWinPtr(String revitServerSetupClass, String revitServerSetupTitle) {
            // FindWindow searches top-level windows only and returns zero when none matches, which
            // the polling loops read as "not present yet".
            return HWWin32API.FindWindow(revitServerSetupClass, revitServerSetupTitle);
        }
        /// <summary>
        /// 判断Revit Server安装程序的【安装】按钮是否可用
        /// </summary>
        public static Boolean IsInstallButtonEnabled(IntPtr revitServerSetupParentWndh, String revitServerSetupClass, String revitServerSetupTitle) {
            // Looks for the setup window as a child of the given handle, such as the panel after
            // embedding, then for its child Button captioned "安装". A zero result from either
            // lookup is passed straight on to IsWindowEnabled.
            IntPtr revitServerSetupWndh = HWWin32API.FindWindowEx(revitServerSetupParentWndh, IntPtr.Zero, revitServerSetupClass, revitServerSetupTitle);
            String buttonWinCalssName = "Button";
            String buttonWinTitleName = "安装";
            return HWWin32API.IsWindowEnabled(HWWin32API.FindWindowEx(revitServerSetupWndh, IntPtr.Zero, buttonWinCalssName, buttonWinTitleName));
        }
        /// <summary>
        /// 获取模型服务器安装程序主窗口标题
        /// </summary>
        /// <param name="setupExePath"></param>
        /// <returns></returns>
        public static string GetRevitServerSetupMainWinTitleInSetupINI(String setupExePath) {
            String msg = "";
            // The capacity matches the 255 passed to GetPrivateProfileString, which caps the title
            // at 254 characters plus the terminator.
            StringBuilder result = new StringBuilder(255);
            // Setup.ini is read from the installer's folder, e.g. D:\pkg\setup.exe gives
            // D:\pkg\Setup.ini.
            String setupINIFilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(setupExePath), "Setup.ini");
            String filePath = setupINIFilePath;
            String section = "SETUP";
            String key = "TITLE";
            // A missing file, section or key yields the empty default, which the check below
            // rejects.
            HWWin32API.GetPrivateProfileString(section, key, "", result, 255, filePath);
            String title = result.ToString();
            if (String.IsNullOrEmpty(title)) {
                msg = "蓝石模型服务器安装过程发生异常：配置文件【" + setupINIFilePath + "】中的【TITLE】值无效！";
                logger.Error(msg);
                throw new Exception(msg);
            }
            // Backslashes are removed from the title before it is returned, so callers search for
            // windows by the stripped text.
            return title.Replace("\\", "");
        }
    }
}
