/*
 * Opens a Revit project, or Revit itself, in a suitable installed version. OpenProjFileDirectly
 * reads the file's build version from its structured storage and hands off to OpenProjFile.
 * OpenProjFile reuses a running Revit of that version, else launches the installed one, else
 * offers newer installed versions in a SelectRevitVersion dialog and calls itself again with the
 * choice. OpenProjFileGetProcess makes the same choice without reusing a running instance and
 * hands back the started process. Project-opening failures show a message box and return false,
 * while a cancelled dialog returns false silently.
 */
using System.Windows;
using System.Diagnostics;
using System.IO;
using System.Windows.Interop;
using System.Collections.Generic;
using TorleTor.OpenRevitOleStorage.StructuredStorage;

namespace TorleTor.RevitTool
{
    public class OpenRevitFile
    {
        /// <summary>
        /// 强制打开项目文件
        /// 无论其版本比本机Revit还是低
        /// 20180103从PlotOutTool项目中迁移
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static bool OpenProjFileDirectly(string filePath)
        {
            // The lock test runs before any existence check and counts any failure to move the
            // file as in use, so a missing path also ends here with the occupied message.
            bool isOpened = RevitTool.IsFileHasBeenOpend(filePath);
            if (isOpened)
            {
                MessageBox.Show("文件被占用，无法打开！");
                return false;
            }
            string strVersion = StructuredStorageUtils.GetRevitBuidVersion(filePath);
            // A file whose version can't be read is treated as a 2016 project.
            if (string.IsNullOrEmpty(strVersion))
            {
                strVersion = "2016";
            }
            return OpenProjFile(filePath, strVersion);
        }

        /// <summary>
        /// 打开项目，只能打开版本低于本机Revit版本的项目文件
        /// 20180103改造 可以打开任意文件
        /// </summary>
        /// <param name="strProjPath"></param>
        /// <param name="strProjVersion"></param>
        /// <returns></returns>
        public static bool OpenProjFile(string strProjPath, string strProjVersion, string revitVersion = "")
        {
            // revitVersion, when given, overrides strProjVersion as the Revit to use;
            // strProjVersion is then kept only for the message shown when no suitable Revit
            // exists.
            if (!File.Exists(strProjPath))
            {
                MessageBox.Show("文件不存在！", "提示");
                return false;
            }
            if (RevitTool.IsFileHasBeenOpend(strProjPath))
            {
                MessageBox.Show("文件已被打开！", "提示");
                return false;
            }
            string openRevitVersion = "";
            if (string.IsNullOrEmpty(revitVersion))
            {
                openRevitVersion = strProjVersion;
            }
            else
            {
                //使用指定revit版本打开
                openRevitVersion = revitVersion;
            }
            // Matching is by the process major version, which the version string must end with.
            Process revit = RevitTool.GetRunningRevit(openRevitVersion);
            // A running Revit of the chosen version is brought forward, then the quoted project
            // path is started through that process's start info.
            if (revit != null)
            {
                //Revit已经打开 直接用Revit打开
                //最小化 还原
                Win32Window.ShowWindowAsync(revit.MainWindowHandle, 3);
                Win32Window.SetForegroundWindow(revit.MainWindowHandle);
                // The quotes keep a path containing spaces together as one argument.
                string strNewProjPath = "\"" + strProjPath + "\"";
                revit.StartInfo.FileName = strNewProjPath;
                RevitProductInfo info = RevitTool.GetRevitProductInfo(openRevitVersion);
                // info is null if the running Revit's version is not among the detected products;
                // the file then opens without a working directory.
                if (info != null)
                {
                    revit.StartInfo.WorkingDirectory = info.InstallLocation;
                }
                revit.Start();
            }
            else
            {
                //Revit没有双开 使用版本对应的Revit打开
                //先用本机对应版本的Revit打开（仅限版本低于本机版本）
                RevitProductInfo productInfo = RevitTool.GetRevitProductInfo(openRevitVersion);
                if (productInfo != null)
                {
                    //使用版本对应的Revit打开
                    string strRevitDir = productInfo.InstallLocation + "revit.exe";
                    string strProj = "\"" + strProjPath + "\"";
                    // InstallLocation is concatenated directly, so it must end with a path
                    // separator; the quoted project path is revit.exe's only argument.
                    Process.Start(strRevitDir, strProj);
                }
                else
                {
                    //版本对应的Revit本机没有安装 即本机版本低于项目版本
                    List<string> allProductVersions = new List<string>();
                    List<RevitProductInfo> infos = RevitTool.GetAllRevitProducts();
                    foreach (RevitProductInfo info in infos)
                    {
                        string thisProductVersion = info.Version;
                        // Versions are compared as strings, which for four-digit years matches
                        // numeric order: a 2018 file on a machine with 2017, 2019 and 2020
                        // installed offers 2019 and 2020.
                        if (thisProductVersion.CompareTo(openRevitVersion) > 0)
                        {
                            allProductVersions.Add(thisProductVersion);
                        }
                    }
                    if (allProductVersions.Count < 1)
                    {
                        MessageBox.Show("本机无合适Revit版本，能打开此" + strProjVersion + "版本文件！", "提示");
                        return false;
                    }
                    else
                    {
                        //有合适Revit版本 让用户选择要打开的Revit版本
                        SelectRevitVersion form = new SelectRevitVersion(allProductVersions);
                        WindowInteropHelper wndH = new WindowInteropHelper(form);
                        // Parents the dialog to this process's main window so it opens over it.
                        wndH.Owner = Process.GetCurrentProcess().MainWindowHandle;
                        form.ShowDialog();
                        // The chosen year comes from an installed product whose name contains that
                        // year, so the nested call finds it and does not show the dialog again.
                        if (form.DialogResult == true && !string.IsNullOrEmpty(form._selectVersion))
                        {
                            return OpenProjFile(strProjPath, strProjVersion, form._selectVersion);
                        }
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 打开指定revit版本
        /// </summary>
        /// <param name="revitVersion"></param>
        /// <returns></returns>
        public static bool OpenRevit(string revitVersion)
        {
            // An empty version would otherwise match the first detected product by name, so it is
            // rejected up front.
            if (string.IsNullOrEmpty(revitVersion))
            {
                return false;
            }
            Process proc = RevitTool.GetRunningRevit(revitVersion);
            if (proc != null)
            {
                // A running instance is only brought forward; nothing new is launched.
                Win32Window.ShowWindowAsync(proc.MainWindowHandle, 3);
                Win32Window.SetForegroundWindow(proc.MainWindowHandle);
                return true;
            }
            else
            {
                RevitProductInfo info = RevitTool.GetRevitProductInfo(revitVersion);
                if (info != null)
                {
                    string strRevitDir = info.InstallLocation + "revit.exe";
                    Process.Start(strRevitDir);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// 打开项目，只能打开版本低于本机Revit版本的项目文件
        /// ...弃用已有方法中使用了GetRunningRevit，这个方法可能会有无法启动的问题
        /// 需要返回Process进行操作，方法不再返回true or false判断是否成功，现用传入消失调用Process结果判断
        /// 20181203
        /// </summary>
        /// <param name="strProjPath"></param>
        /// <param name="openRevitVersion"></param>
        /// <returns></returns>
        public static bool OpenProjFileGetProcess(string strProjPath, string openRevitVersion, out Process outProcess)
        {
            // Early failures hand back an unstarted Process object rather than null.
            outProcess = null;
            outProcess = new Process();
            if (!File.Exists(strProjPath))
            {
                MessageBox.Show("文件不存在！", "提示");
                return false;
            }
            if (RevitTool.IsFileHasBeenOpend(strProjPath))
            {
                MessageBox.Show("文件已被打开！", "提示");
                return false;
            }

            //1 先用本机对应版本的Revit打开（仅限版本低于本机版本）
            RevitProductInfo productInfo = RevitTool.GetRevitProductInfo(openRevitVersion);
            // Unlike OpenProjFile, a running Revit is ignored here and a new revit.exe is started
            // whenever the version is installed.
            if (productInfo != null)
            {
                //使用版本对应的Revit打开
                string strRevitDir = productInfo.InstallLocation + "revit.exe";
                string strProj = "\"" + strProjPath + "\"";
                outProcess = Process.Start(strRevitDir, strProj);
            }
            else
            {
                //版本对应的Revit本机没有安装 即本机版本低于项目版本
                List<string> allProductVersions = new List<string>();
                List<RevitProductInfo> infos = RevitTool.GetAllRevitProducts();
                foreach (RevitProductInfo info in infos)
                {
                    string thisProductVersion = info.Version;
                    // Same string comparison as OpenProjFile: only installed versions later than
                    // the requested one are offered.
                    if (thisProductVersion.CompareTo(openRevitVersion) > 0)
                    {
                        allProductVersions.Add(thisProductVersion);
                    }
                }
                if (allProductVersions.Count < 1)
                {
                    MessageBox.Show("本机无合适Revit版本，能打开此" + openRevitVersion + "版本文件！", "提示");
                    return false;
                }
                else
                {
                    //有合适Revit版本 让用户选择要打开的Revit版本
                    SelectRevitVersion form = new SelectRevitVersion(allProductVersions);
                    WindowInteropHelper wndH = new WindowInteropHelper(form);
                    wndH.Owner = Process.GetCurrentProcess().MainWindowHandle;
                    form.ShowDialog();
                    if (form.DialogResult == true && !string.IsNullOrEmpty(form._selectVersion))
                    {
                        // The nested call writes the started process into outProcess, and its
                        // result is returned as is.
                        return OpenProjFileGetProcess(strProjPath, form._selectVersion, out outProcess);
                    }
                    return false;
                }
            }
            return true;
        }
    }
}
