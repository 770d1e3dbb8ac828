/*
 * Declares the user32 and kernel32 entry points and the message and style constants used to find
 * installer windows, send them input, change window styles and read or write INI files. Every
 * member is static. HideBorder is the one method with a body, and it combines GetWindowLong32 and
 * SetWindowLong32.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms.Integration;

namespace BelraBex.Core
{
    /// <summary>
    /// Thin P/Invoke wrappers and Win32 message constants used to drive the installer windows.
    /// </summary>
    public class HWWin32API
    {
        /// <summary>
        /// Clicks a button (0xF5); not sent by this program.
        /// </summary>
        public const int BM_CLICK = 245;
        /// <summary>
        /// 按鍵按下
        /// </summary>
        public const int WM_LBUTTONDOWN = 0x201;
        /// <summary>
        /// 按鍵釋放
        /// </summary>
        public const int WM_LBUTTONUP = 0x202;
        /// <summary>
        /// 讀取控件文本信息的消息
        /// </summary>
        public const int WM_GETTEXT = 0x0D;
        /// <summary>
        /// 修改控件文本信息的消息
        /// </summary>
        public const int WM_SETTEXT = 0x0c;
        public const int WM_SETFOCUS = 0x0007;
        public const int WM_ENABLE = 0x000A;
        public const int WM_CLOSE = 16;

        /// <summary>
        /// Button messages. BM_GETCHECK returns 0 when unchecked and 1 when checked, which the role
        /// setters compare against. BM_SETSTATE with 1 draws a button pressed and with 0 releases
        /// it. BM_SETCHECK with 1 checks it.
        /// </summary>
        public const int BM_GETCHECK = 0xF0;
        public const int BM_SETCHECK = 0xF1;
        public const int BM_GETSTATE = 242;
        public const int BM_SETSTATE = 0xF3;
        /// <summary>
        /// Index passed to GetWindowLong32 and SetWindowLong32 to read or write a window's style
        /// word.
        /// </summary>
        public const int GWL_STYLE = -16;
        public const int WS_CHILD = 0x40000000;



        #region 激活窗口
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        #endregion

        #region 查找窗口

        /// <summary>
        /// 查找窗口 
        /// 参数1、类名 
        /// 参数2、窗口名 
        /// </summary>
        /// <returns>窗口句柄</returns>
        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Returns the next child of hwndParent after hwndChildAfter that matches the class and
        /// text. IntPtr.Zero as hwndChildAfter starts from the first child, a null class or text
        /// matches any, and IntPtr.Zero is returned when nothing matches.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindowEx")]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);
        #endregion



        #region 发送消息
        /// <summary>
        /// 向指定窗口发送消息
        /// 参数1、目标窗口句柄 
        /// 参数2、消息 
        /// 参数3、消息的第一个传递参数(通常为：0) 
        /// 参数4、消息的第二个传递参数，跟消息相关
        /// </summary>
        /// <returns>执行结果</returns>
        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, string lParam);

        /// <summary>
        /// Queues the message and returns without waiting, unlike SendMessage, which returns only
        /// after the target window has handled it. The return value is nonzero on success.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "PostMessage")]
        public static extern int PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "SetParent")]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);//设置父窗口


        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        public static extern IntPtr GetWindowLong32(IntPtr hWnd, int nIndex); 
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        public static extern IntPtr SetWindowLong32(IntPtr hWnd, int nIndex, IntPtr dwNewLong);//设置窗口属性

        /// <summary>
        /// 隐藏窗口的边框
        /// </summary>
        /// <param name="hwnd"></param>
        public static void HideBorder(IntPtr hwnd)
        {
            IntPtr oldStyle = GetWindowLong32(hwnd, GWL_STYLE);
            // Reads the current style, clears three style bits by AND-ing with their complements,
            // and writes the result back; all other bits are kept as they were.
            IntPtr newStyle = new IntPtr(oldStyle.ToInt64() & ~0xC00000 & ~0x80000 & ~0x40000);
            SetWindowLong32(hwnd, GWL_STYLE, newStyle);
        }
        [DllImport("user32.dll", EntryPoint = "GetWindowText")]
        public static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);
        #endregion

        #region 处理INI文件

        /// <summary>
        /// Copies the value of key in section of the INI file into retVal, up to size characters,
        /// falling back to def when the key is absent. Returns the number of characters copied.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        public static extern int GetPrivateProfileString(string section, string key,
        string def, System.Text.StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
        public static extern long WritePrivateProfileString(string section, string key,
        string val, string filePath);

      
        #endregion
        #region 检测窗口是否激活
        [DllImport("user32", EntryPoint = "IsWindowEnabled")]
        public static extern bool IsWindowEnabled(IntPtr hwnd);
        #endregion End of #region 检测窗口是否激活
        #region 检测窗口是否存在、启用窗口
        [DllImport("user32", EntryPoint = "IsWindow")]
        public static extern bool IsWindow(IntPtr hwnd);

        [DllImport("user32", EntryPoint = "EnableWindow")]
        public static extern bool EnableWindow(IntPtr hwnd, bool bEnable);
        #endregion
    }
}
