/*
 * Declares user32 functions that act on a running Revit window by its handle: showing it, focusing
 * it, and making it the foreground window.
 */
using System;
using System.Runtime.InteropServices;

namespace TorleTor.RevitTool
{
    public class Win32Window
    {
        #region API
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        //设置焦点
        [DllImport("user32.dll")]
        public static extern IntPtr SetFocus(IntPtr hWnd);

        //最小化。还原
        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);

        #endregion

    }


}
