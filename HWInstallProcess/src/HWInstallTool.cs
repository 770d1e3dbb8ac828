/*
 * Installs and upgrades Revit add-in products on this machine. Existing installs are found by
 * scanning each Revit release folder under the shared Addins folder for .addin manifests whose
 * AddInId matches a known product. A new install unpacks a downloaded zip into a fresh versioned
 * folder, then copies and rewrites the package's manifest so each Revit release loads the new
 * entry DLL. InstallVersions runs every product through a fixed order: extract, delete old
 * folders, remove old manifests, register new manifests, write a pending-delete task file, create
 * shortcuts. A failure in one step is logged and skips only what depends on it, and the
 * ValidProductInfo table is the shared state most lookups rely on.
 */
using Autodesk.RevitAddIns;
using TorleTor.IniTool;
using TorleTor.LogTool;
using TorleTor.PathTool;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Xml;
using System.Diagnostics;
using System.Windows;
using System.Threading.Tasks;

namespace HWInstallProcess
{
    /// <summary>
    /// All members are static and the only shared state is ValidProductInfo. InstallNewVersion must
    /// run before AddNewAddinFile, CreateDeleteTaskFile and the shortcut methods, because it is
    /// what sets _installDestPath on the NewVersionInfo they read.
    /// </summary>
    public class HWInstallTool
    {
        //产品信息:id-产品名称 + AddInId + AssemblyName
        public static Dictionary<int, Tuple<string, string, string>> ValidProductInfo = new Dictionary<int, Tuple<string, string, string>>
        {
            {1,new Tuple<string,string,string>("族库大师","dc5dd146-915a-4469-9d92-366994cdba98","HWFamilyLibMaster.dll") },
            {2,new Tuple<string,string,string>("建模大师（建筑）","dc5dd146-915a-4469-9d92-366994cdba11","TransMasterEntry.dll") },
            {3,new Tuple<string,string,string>("建模大师（机电）","dc5dd146-915a-4469-9d92-366994cdba61","TransMasterEntry4E.dll") },
            {5,new Tuple<string,string,string>("建模大师（施工）","dc5dd146-915a-4469-9d92-366994cdba81","TransMasterEntry4S.dll") },
            {8,new Tuple<string,string,string>("建模大师（PC）","dc5dd146-915a-4469-9d92-255883cdee22","TransMasterEntry4PC.dll") },
            {6,new Tuple<string,string,string>("建模大师（客户端）","dc5dd146-915a-4469-9d92-366994cdee11","HWCommonPlugin.dll") },
        };

        //会把本地安装到Revit插件版中产品存储到oldVersions中
        public static void CheckLocalOldVersion_ByAddinFile(int iProductId, List<ClientVersionInfo> oldVersions)
        {
            // Unknown ids leave oldVersions untouched, so callers may pass any id without checking
            // it first.
            if (!ValidProductInfo.ContainsKey(iProductId))
            {
                return;
            }
            string strProductAddinId = ValidProductInfo[iProductId].Item2;
            // Each subfolder of the shared Addins folder stands for one Revit release, such as
            // ...\Addins\2019. Directory.GetDirectories throws if the Addins folder itself is
            // missing, and IsHaveAddinDirectory can check for that beforehand.
            string[] userDirs = Directory.GetDirectories(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\Autodesk\\Revit\\Addins\\");
            foreach (string subDir in userDirs)
            {
                DirectoryInfo dirInfo = new DirectoryInfo(subDir);
                foreach (FileInfo file in dirInfo.GetFiles("*.addin"))
                {
                    // GetAddInAttributeValue returns an empty string for a missing file, bad XML
                    // or a missing node, so such manifests never match. The GUIDs are compared in
                    // lower case on both sides so that either case matches.
                    if (GetAddInAttributeValue(file.FullName, "AddInId").ToLower() == strProductAddinId.ToLower())
                    {
                        ClientVersionInfo info = new ClientVersionInfo();
                        info._productId = iProductId;
                        info._addInId = strProductAddinId;
                        // The root and version are derived from the manifest's Assembly path
                        // without checking that the DLL still exists, unlike
                        // GetLocalValidVersionByAddin.
                        info._entryDllPath = GetAddInAttributeValue(file.FullName, "Assembly");
                        info._rootPath = GetRootPathFromEntryDllPath(info._entryDllPath);
                        info._version = GetProductVersion(info._rootPath);

                        // One install is usually registered once per Revit release, so results are
                        // de-duplicated by root path. Example: manifests pointing to
                        // ...\ProdV1.2\2018\A.dll and ...\ProdV1.2\2019\A.dll both resolve to root
                        // ...\ProdV1.2, and only the first is added.
                        bool bRepted = false;
                        foreach (var oldVersionInfo in oldVersions)
                        {
                            if (oldVersionInfo._rootPath == info._rootPath)
                            {
                                bRepted = true;
                                break;
                            }
                        }
                        if (!bRepted)
                        {
                            oldVersions.Add(info);
                        }

                    }
                }
            }
        }

        //获取本地存储的大版本号
        public static string GetProductVersion(string rootPath)
        {
            // The version comes from the BigVersion key in section VersionInfo of version.ini in
            // the install root.
            string strIniPath = System.IO.Path.Combine(rootPath, "version.ini");

            if (File.Exists(strIniPath))
            {
                string strVersion = IniTool.GetPrivateProfileString("VersionInfo", "BigVersion", strIniPath);
                if (!String.IsNullOrEmpty(strVersion))
                {
                    return strVersion;
                }
            }
            // Falls back to 1.0.0 when the ini file is absent or the key is empty, so the result
            // is never empty.
            return "1.0.0";
        }

        public static string GetRootPathFromEntryDllPath(string entryDllPath)
        {
            // An entry DLL sits either directly in the root or in a per-release subfolder. A
            // parent whose name sorts between 2014 and 2030 is treated as that subfolder and
            // skipped. For C:\P\2019\A.dll the root is C:\P, and for C:\P\A.dll it is also C:\P.
            DirectoryInfo dir = Directory.GetParent(entryDllPath);
            if (String.Compare(dir.Name, "2014") >= 0 && String.Compare(dir.Name, "2030") <= 0)
            {
                return Directory.GetParent(dir.FullName).FullName;
            }
            return dir.FullName;
        }


        /// <summary>
        /// Returns the first valid install in the order GetDirectories lists the release folders,
        /// or null when no folder has one.
        /// </summary>
        public static ClientVersionInfo GetLocalValidVersionByAddin(int productId, string addinId)
        {
            var Revits = Directory.GetDirectories(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\Autodesk\\Revit\\Addins\\");
            foreach (var item in Revits)
            {
                var clientVersion = GetLocalValidVersionByAddin(productId, addinId, item);
                if (clientVersion != null)
                {
                    return clientVersion;
                }
            }
            return null;
        }

        /// <summary>
        /// A manifest counts only when its Assembly path exists on disk. The result also carries
        /// the common and product server addresses resolved from the install root.
        /// </summary>
        public static ClientVersionInfo GetLocalValidVersionByAddin(int productId, string addinId, string revitAddinVersionPath)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(revitAddinVersionPath);
            foreach (System.IO.FileInfo file in dirInfo.GetFiles("*.addin"))
            {
                if (GetAddInAttributeValue(file.FullName, "AddInId").ToLower() == addinId.ToLower())
                {
                    ClientVersionInfo info = new ClientVersionInfo();
                    info._productId = productId;
                    info._addInId = addinId;
                    info._entryDllPath = GetAddInAttributeValue(file.FullName, "Assembly");
                    if (File.Exists(info._entryDllPath))
                    {
                        info._rootPath = GetRootPathFromEntryDllPath(info._entryDllPath);
                        info._version = GetProductVersion(info._rootPath);
                        info._commonServer = HWPathUtility.GetCommonServerDomainAddress(info._rootPath);
                        info._domainServer = HWPathUtility.GetServerDomainAddress(info._rootPath, info._productId);
                        return info;
                    }
                }
            }
            return null;
        }



        #region 安装升级流程逻辑


        //安装
        public static async Task<bool> InstallVersionsAsync(string destPathDic, List<InstallVersionInfo> allInstallInfos, bool bDeleteOldVersion = true, bool fromBuildingMaster = false)
        {
            // Runs the synchronous installer on a thread-pool thread so a UI caller stays
            // responsive. The awaited value is exactly what InstallVersions returns.
            var result = await Task.Run(() => { return InstallVersions(destPathDic, allInstallInfos, bDeleteOldVersion: bDeleteOldVersion, fromBuildingMaster: fromBuildingMaster); });
            return result;
        }
        /// <summary>
        /// destPathDic is the parent folder for every product except id 6, which always goes to the
        /// shared program folder under CommonApplicationData. Returns true only when at least one
        /// product got as far as manifest registration. Exceptions from stopping processes are not
        /// caught here and reach the caller.
        /// </summary>
        public static bool InstallVersions(string destPathDic, List<InstallVersionInfo> allInstallInfos, bool bDeleteOldVersion = true, bool fromBuildingMaster = false)
        {
            //升级数量
            int iChangeCount = 0;

            //开启新安装进程之前关闭之前的进程(如果是从建模大师里面拉起来的,直接安装)
            if (!fromBuildingMaster) 
            {          
                // The running process for product 6 is stopped only when product 6 is in the batch
                // and the call did not come from that process (fromBuildingMaster false). This way
                // its old files are no longer held open when deletion starts.
                var buildMasterPlugin = allInstallInfos.Find(p => p._iProductId == 6);
                if (buildMasterPlugin != null)
                {
                    TryStopBuildMasterProcess();
                }
            }
            

            foreach (var info in allInstallInfos)
            {
                string dest = destPathDic;
                //建模大师安装到公共目录
                if (info._iProductId == 6)
                {
                    // Product 6 ignores destPathDic and installs beside the shared install folder
                    // that holds uninstall.exe.
                    dest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GaltaRiaProgram");
                }
                try 
                {
                    // A false result or an exception means nothing new is usable for this product.
                    // All later steps, including deleting the old version, are then skipped, so
                    // the old version keeps working.
                    if (!InstallNewVersion(dest, info._newVersion))
                    {
                        continue;
                    }
                }
                catch (Exception e)
                {
                    HwLogTool.WriteExceptionLog(e.Message, 0);
                    continue;
                }

                //新版本安装成功后才删除旧版本，安装失败时旧版本仍然可用
                try 
                {
                    // When called from product 6's own process, product 6's old folders are kept.
                    // Other products follow bDeleteOldVersion, and AttemptDeleteOld itself deletes
                    // nothing while Revit is running.
                    if (!fromBuildingMaster || (info._iProductId != 6))
                    {
                        if (bDeleteOldVersion)
                        {
                            AttemptDeleteOld(info._localVersions);
                        }
                    }                   
                }
                catch (Exception e)
                {
                    HwLogTool.WriteExceptionLog(e.Message, 0);
                }

                //删除相关的addin文件
                try  //rootPath不存在需要try
                {
                    // Old manifests are removed even when folder deletion was skipped or failed,
                    // so Revit stops loading the previous version. DeleteOldAddin throws if the
                    // Addins folder is missing, which is why this step is guarded.
                    foreach (ClientVersionInfo clientinfo in info._localVersions)
                    {
                        DeleteOldAddin(clientinfo._addInId);
                    }
                }
                catch (Exception e)
                {
                    HwLogTool.WriteExceptionLog(e.Message, 0);
                }

                try
                {
                    // If no manifest could be registered, the product is not counted, and the task
                    // file and shortcut steps are skipped.
                    if (!AddNewAddinFile(info._newVersion))
                    {
                        continue;
                    }
                }
                catch (Exception e)
                {
                    HwLogTool.WriteExceptionLog(e.Message, 0);
                    continue;
                }

                //创建删除旧版本的任务文件
                try
                {                                    
                    // Records the old root in install.task inside the new folder. A failure here
                    // does not change the result.
                    CreateDeleteTaskFile(info);
                }
                catch (Exception e)
                {
                    HwLogTool.WriteExceptionLog(e.Message, 0);
                }

                //创建快捷方式
                try
                {
                    CreateDesktopShortCut(info._iProductId, info._newVersion);
                    CreateProgramMenu(info._iProductId, info._newVersion);

                }
                catch (Exception e)
                {
                    HwLogTool.WriteExceptionLog(e.Message, 0);
                }

                // Counts only products that reached this point. A failure in the task-file or
                // shortcut step still counts as a change.
                iChangeCount += 1;

            }


            // When product 6 is not in this batch, an uninstall link for id 6 is still ensured in
            // the Programs menu. It points at the uninstall.exe that CopySelfToAppDirectory places
            // in the shared install folder, and an existing link is left as it is.
            var findBuildMaster = allInstallInfos.Find(p => p._iProductId == 6);
            if (findBuildMaster == null)
            {
                //创建卸载所有的快捷方式
                try
                {
                    string strMyTargetPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs) + "\\红瓦科技\\建模大师（客户端）";
                    if (!Directory.Exists(strMyTargetPath))
                    {
                        Directory.CreateDirectory(strMyTargetPath);
                    }

                    string strLinkPath = strMyTargetPath + "\\卸载.lnk";
                    if (!File.Exists(strLinkPath))
                    {
                        string strPath = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\GaltaRiaProgram\\install";
                        string strProgramPath = Path.Combine(strPath, "uninstall.exe");
                        string strArgument = "uninstall 6";
                        string strWorkingDirectory = strPath;
                        string strIconPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "GaltaRiaProgram", "install", "卸载.ico");

                        CreateShortCut(strLinkPath, strIconPath, strProgramPath, strArgument, strWorkingDirectory);
                    }
                }
                catch (Exception)
                {

                }

            }

            //有产品安装成功才算安装成功
            return iChangeCount > 0;
        }

        #region 快捷方式

        /// <summary>
        /// Product 1 gets a web shortcut, product 6 a shortcut to its executable in the new folder,
        /// and products 2, 3 and 5 have any existing desktop link removed instead of added. Other
        /// ids do nothing. Errors are logged and never rethrown.
        /// </summary>
        public static void CreateDesktopShortCut(int iProductId, NewVersionInfo newVersionInfo)
        {
            try 
            {
                string strDesktopPath = Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
                if (iProductId == 1)
                {
                    string strLinkPath = strDesktopPath + "\\族库大师（网页端）.lnk";
                    string strIconPath = System.IO.Path.Combine(newVersionInfo._installDestPath, "Image", "zuku.ico");
                    string strProgramPath = "http://www.familylibrary.example/";
                    string strWorkingDirectory = newVersionInfo._installDestPath;
                    CreateShortCut(strLinkPath, strIconPath, strProgramPath, "", strWorkingDirectory);


                }
                else if (iProductId == 6)
                {
                    string strLinkPath = strDesktopPath + "\\建模大师2018.lnk";
                    // An empty icon path makes CreateShortCut leave the icon unset, so the
                    // target's own icon is used.
                    string strIconPath = "";
                    string strProgramPath = System.IO.Path.Combine(newVersionInfo._installDestPath, "HWBuildingMaster.exe");
                    string strWorkingDirectory = newVersionInfo._installDestPath;
                    CreateShortCut(strLinkPath, strIconPath, strProgramPath, "", strWorkingDirectory);
                }
                else if (iProductId == 2 || iProductId == 3 || iProductId == 5)
                {
                    string strProductName = ValidProductInfo[iProductId].Item1;
                    string strLinkPath = strDesktopPath + "\\" + strProductName + ".lnk";
                    if (File.Exists(strLinkPath))
                    {
                        File.Delete(strLinkPath);
                    }
                }
            }
            catch (Exception e)  
            {
                HwLogTool.WriteExceptionLog(e.Message, 0);
            }        
        }

        /// <summary>
        /// Uses the same link names as CreateDesktopShortCut. For ids other than 1 and 6 the name
        /// comes from ValidProductInfo, and an unknown id throws KeyNotFoundException, which is
        /// caught and logged.
        /// </summary>
        public static void DeleteDesktopShortCut(int iProductId)
        {
            try
            {
                string strDesktopPath = Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
                if (iProductId == 1)
                {
                    string strLinkPath = strDesktopPath + "\\族库大师（网页端）.lnk";
                    if (File.Exists(strLinkPath))
                    {
                        File.Delete(strLinkPath);
                    }
                }
                else if (iProductId == 6)
                {
                    string strLinkPath = strDesktopPath + "\\建模大师2018.lnk";
                    if (File.Exists(strLinkPath))
                    {
                        File.Delete(strLinkPath);
                    }
                }
                else
                {
                    string strProductName = ValidProductInfo[iProductId].Item1;
                    string strLinkPath = strDesktopPath + "\\" + strProductName + ".lnk";
                    if (File.Exists(strLinkPath))
                    {
                        File.Delete(strLinkPath);
                    }
                }
            }
            catch (Exception e)
            {
               HwLogTool.WriteExceptionLog(e.Message, 0);
            }
        }



        /// <summary>
        /// Any existing menu folder for the product is wiped first so links from a previous version
        /// disappear. Only product 6 gets new links: its executable, and an uninstall link that
        /// passes its id. Other products therefore end with no menu folder.
        /// </summary>
        public static void CreateProgramMenu(int iProductId, NewVersionInfo newVersionInfo)
        {
            try
            {
                // The folder name comes from the package's _productName, while DeleteProgramMenu
                // uses the ValidProductInfo name. The two touch the same folder only when those
                // names agree.
                string strMyTargetPath = Environment.GetFolderPath(System.Environment.SpecialFolder.Programs) + "\\红瓦科技\\" + newVersionInfo._productName;
                if (Directory.Exists(strMyTargetPath))
                {
                    Directory.Delete(strMyTargetPath, true);
                }

                if (iProductId == 6)
                {
                    Directory.CreateDirectory(strMyTargetPath);
                    //BuildingMaster
                    string strLinkPath = strMyTargetPath + "\\建模大师2018.lnk";
                    string strProgramPath = System.IO.Path.Combine(newVersionInfo._installDestPath, "HWBuildingMaster.exe");
                    string strWorkingDirectory = newVersionInfo._installDestPath;
                    CreateShortCut(strLinkPath, "", strProgramPath, "", strWorkingDirectory);

                    //卸载工具
                    string strLinkPath1 = strMyTargetPath + "\\卸载.lnk";
                    string strPath = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\GaltaRiaProgram\\install";
                    string strProgramPath1 = Path.Combine(strPath, "uninstall.exe");
                    string strArgument = "uninstall " + iProductId.ToString();
                    string strWorkingDirectory1 = strPath;
                    string strIconPath1 = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "GaltaRiaProgram", "install", "卸载.ico");
                    CreateShortCut(strLinkPath1, strIconPath1, strProgramPath1, strArgument, strWorkingDirectory1);

                }
            }
            catch (Exception e)
            {
                HwLogTool.WriteExceptionLog(e.Message, 0);
            }
        }

        /// <summary>
        /// An unknown id throws inside the try and is ignored without logging.
        /// </summary>
        public static void DeleteProgramMenu(int iProductId)
        {
            try
            {
                string strMyRootPath = Environment.GetFolderPath(System.Environment.SpecialFolder.Programs);
                string strProductName = ValidProductInfo[iProductId].Item1;
                string strMyTargetPath = strMyRootPath + "\\红瓦科技\\" + strProductName;
                if (Directory.Exists(strMyTargetPath))
                {
                    Directory.Delete(strMyTargetPath, true);
                }
            }
            catch (Exception)
            {

            }
        }

        //快捷方式
        static private void CreateShortCut(string linkPath,string icoPath,string targetPath, string arguments,string workingDirectory)
        {
            // Uses the Windows Script Host COM object to write the .lnk file. Save writes the link
            // at linkPath, replacing an existing one of the same name.
            IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShell();
            IWshRuntimeLibrary.IWshShortcut shortCut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(linkPath);
            shortCut.TargetPath = targetPath;
            shortCut.Arguments = arguments;
            shortCut.WorkingDirectory = workingDirectory;
            if (!String.IsNullOrEmpty(icoPath))
            {
                shortCut.IconLocation = icoPath;
            }
            // Window style 1 opens the target in a normal window.
            shortCut.WindowStyle = 1;
            shortCut.Save();
        }
        #endregion


        //升级包里面的文件安装到目标目录(成功失败,断网失败,文件丢失)
        public static bool InstallNewVersion(string installDicPath, NewVersionInfo newVersionInfo)
        {
            // Returns false without touching the disk when the downloaded zip is missing.
            // Exceptions from creating the parent folder happen before the try, so they propagate
            // to InstallVersions, which logs them.
            if (!File.Exists(newVersionInfo._downloadZipLocalPath))  //升级包文件存在
            {
                return false;
            }

            if (!Directory.Exists(installDicPath))  //安装目标目录存在
            {
                CreateDirectoryWithFullControl(installDicPath);
            }

            // The folder name is the product name, a V, and the first two version parts. For
            // example, 3.2.1 gives ProdV3.2, and a version without exactly three parts gives
            // ProdVBig.
            string strBigVersion = GetBigVersion(newVersionInfo._versionName);
            if (strBigVersion == "")
            {
                strBigVersion = "Big";
            }

            newVersionInfo._installDestPath = Path.Combine(installDicPath, newVersionInfo._productName + "V" + strBigVersion);  //安装目标目录不创建同名目录如果已经存在就添加_编号
            //添加_编号
            int i = 1;
            string strFullPath = newVersionInfo._installDestPath;
            while (Directory.Exists(strFullPath))
            {
                strFullPath = newVersionInfo._installDestPath + "_" + i.ToString();
                i++;
            }
            newVersionInfo._installDestPath = strFullPath;

            CreateDirectoryWithFullControl(newVersionInfo._installDestPath);  //新目录
            try  
            {
                // ExtractToDirectory throws if a target file already exists; extracting into a
                // freshly named folder avoids that.
                ZipFile.ExtractToDirectory(newVersionInfo._downloadZipLocalPath, newVersionInfo._installDestPath);

                // The uninstall icon is copied once into the shared install folder, so uninstall
                // links keep an icon after product folders are deleted. An existing copy is never
                // replaced.
                string strUninstallIcoPath = Path.Combine(newVersionInfo._installDestPath, "Image", "卸载.ico");
                if (File.Exists(strUninstallIcoPath))
                {
                    string strPath = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\GaltaRiaProgram\\install";
                    string strDestIcoPath = Path.Combine(strPath, "卸载.ico");
                    if (!File.Exists(strDestIcoPath))
                    {
                        if (!Directory.Exists(strPath))
                        {
                            CreateDirectoryWithFullControl(strPath);
                        }
                        File.Copy(strUninstallIcoPath, strDestIcoPath, true);
                    }
                }
                //安装一些依赖环境
                InstallVCRuntime2013(newVersionInfo);
                // Each dependency installer swallows its own errors. Only extraction or the icon
                // copy can make this method return false.
                InstallSQLSysClrTypes(newVersionInfo);
                InstallReportViewer2013(newVersionInfo);

                //部署材质库
                InstallMaterialLibrary(newVersionInfo);
            }
            catch (Exception e)
            {
                HwLogTool.WriteExceptionLog(e.Message, 0);
                return false;
            }
            
            return true;
        }

        #region 安装第三方依赖环境
        /// <summary>
        /// Runs the bundled runtime installer quietly, and only when its uninstall registry key is
        /// absent. It then polls every 100 ms and gives up waiting after about 10 seconds, leaving
        /// a slower installer running on its own.
        /// </summary>
        private static void InstallVCRuntime2013(NewVersionInfo newVersionInfo)
        {
            try
            {
                string runtimeExePath = Path.Combine(newVersionInfo._installDestPath, "runtime", "vcredist_2013_x64.exe");
                if (File.Exists(runtimeExePath))
                {
                    var keyLM = Microsoft.Win32.Registry.LocalMachine;
                    string subkey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{1b103cea-f037-4504-81de-956057b442c3}";
                    if (keyLM.OpenSubKey(subkey) == null)
                    {
                        Process process = System.Diagnostics.Process.Start(runtimeExePath, "/q");
                        if (process != null)
                        {
                            int waitTime = 0;
                            while (!process.HasExited)
                            {
                                System.Threading.Thread.Sleep(100);
                                waitTime += 100;
                                if (waitTime > 10000)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Same check-then-run pattern as InstallVCRuntime2013, keyed on a Windows Installer
        /// product entry. The .msi is started directly with /q.
        /// </summary>
        private static void InstallSQLSysClrTypes(NewVersionInfo newVersionInfo)
        {
            try
            {
                string runtimeExePath = Path.Combine(newVersionInfo._installDestPath, "runtime", "SQLSysClrTypes.msi");
                if (File.Exists(runtimeExePath))
                {
                    var keyLM = Microsoft.Win32.Registry.LocalMachine;
                    string subkey = @"SOFTWARE\Classes\Installer\Products\4A16F17F04718464AB5F6118C84651B7";
                    if (keyLM.OpenSubKey(subkey) == null)
                    {
                        Process process = System.Diagnostics.Process.Start(runtimeExePath, "/q");
                        if (process != null)
                        {
                            int waitTime = 0;
                            while (!process.HasExited)
                            {
                                System.Threading.Thread.Sleep(100);
                                waitTime += 100;
                                if (waitTime > 10000)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Same pattern for the third bundled package. Any failure, including a registry access
        /// error or a failed start, is ignored.
        /// </summary>
        private static void InstallReportViewer2013(NewVersionInfo newVersionInfo)
        {
            try
            {
                string runtimeExePath = Path.Combine(newVersionInfo._installDestPath, "runtime", "ReportViewer.msi");
                if (File.Exists(runtimeExePath))
                {
                    var keyLM = Microsoft.Win32.Registry.LocalMachine;
                    string subkey = @"SOFTWARE\Classes\Installer\Products\CB87385CB7B0E47458C5D9205E7ED517";
                    if (keyLM.OpenSubKey(subkey) == null)
                    {
                        Process process = System.Diagnostics.Process.Start(runtimeExePath, "/q");
                        if (process != null)
                        {
                            int waitTime = 0;
                            while (!process.HasExited)
                            {
                                System.Threading.Thread.Sleep(100);
                                waitTime += 100;
                                if (waitTime > 10000)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
         
            }
        }

        /// <summary>
        /// Copies the top-level files of srcPath into destPath, overwriting existing files, and
        /// hands each subfolder to CopyDir for the recursive part. The first failure silently stops
        /// the rest of this top-level copy.
        /// </summary>
        public static void CopyDirectory(string srcPath, string destPath)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(srcPath);
                FileSystemInfo[] fileinfo = dir.GetFileSystemInfos();
                foreach(FileSystemInfo i in fileinfo)
                {
                    if (i is DirectoryInfo)
                    {
                        if (!Directory.Exists(destPath + @"\" + i.Name))
                        {
                            Directory.CreateDirectory(destPath + @"\" + i.Name);
                        }
                        CopyDir(i.FullName, destPath + @"\" + i.Name);
                    }
                    else
                    {
                        File.Copy(i.FullName, destPath + @"\" + i.Name,true);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Deploys bundled material textures into the fixed Autodesk shared materials folder. This
        /// happens only if both the bundled MaterialLibrary folder and that target folder already
        /// exist; nothing is created in the target.
        /// </summary>
        private static void InstallMaterialLibrary(NewVersionInfo newVersionInfo)
        {
            
            try
            {
                string strSrcPath = Path.Combine(newVersionInfo._installDestPath, "MaterialLibrary");//Copy目录
                if (Directory.Exists(strSrcPath))
                {
                    string strDestPath = @"C:\Program Files (x86)\Common Files\Autodesk Shared\Materials\Textures\3\Mats\";//安装目录
                    if (Directory.Exists(strDestPath))
                    {
                        CopyDirectory(strSrcPath, strDestPath);
                    }
                }
            }
            catch (Exception)
            {

            }            
        }

        /// <summary>
        /// Recursive copy used by CopyDirectory. Missing target folders are made with
        /// CreateDirectoryWithFullControl, so they get the same ACL change. Because each call has
        /// its own try, a failed file ends copying at that level only, and the caller's level
        /// carries on with its next subfolder.
        /// </summary>
        public static void CopyDir(string fromDir, string toDir)
        {
            try
            {
                if (!Directory.Exists(fromDir))
                {
                    return;
                }

                if (!Directory.Exists(toDir))
                {
                    CreateDirectoryWithFullControl(toDir);
                }

                string[] files = Directory.GetFiles(fromDir);
                foreach (string formFileName in files)
                {
                    string fileName = Path.GetFileName(formFileName);
                    string toFileName = Path.Combine(toDir, fileName);
                    File.Copy(formFileName, toFileName, true);
                }

                string[] fromDirs = Directory.GetDirectories(fromDir);
                foreach (string fromDirName in fromDirs)
                {
                    string dirName = Path.GetFileName(fromDirName);
                    string toDirName = Path.Combine(toDir, dirName);
                    CopyDir(fromDirName, toDirName);
                }
            }
            catch (Exception)
            {
    
            }

        }

        #endregion

        /// <summary>
        /// Keeps the major.minor part of an x.y.z version, so 2.5.10 gives 2.5. Versions with two
        /// or four parts give an empty string, which InstallNewVersion maps to Big.
        /// </summary>
        private static string GetBigVersion(string strVersion)
        {
            string[] stArr = strVersion.Split('.');
            if (stArr.Length == 3)
            {
                return stArr[0] + "." + stArr[1];
            }

            return "";
        }




        //删除相关的addin文件
        public static void DeleteOldAddin(string productAddinId)
        {
            // Removes every manifest in every release folder whose AddInId matches, whichever
            // install it points to. A failed delete shows a message asking the user to remove the
            // file by hand, and the scan continues.
            string[] userDirs = Directory.GetDirectories(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\Autodesk\\Revit\\Addins\\");
            foreach (string subDir in userDirs)
            {
                DirectoryInfo dirInfo = new DirectoryInfo(subDir);
                foreach (FileInfo file in dirInfo.GetFiles("*.addin"))
                {
                    if (GetAddInAttributeValue(file.FullName, "AddInId").ToLower() == productAddinId.ToLower())
                    {
                        try
                        {
                            File.Delete(file.FullName);
                        }
                        catch (Exception e)
                        {
                            string strE = e.Message;
                            MessageBox.Show("请以管理员身份，手动删除文件：\r\n" + file.FullName);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Registers the extracted package with Revit. The first .addin in the install root is the
        /// template, and the file name of its Assembly is searched for anywhere under the root.
        /// Example: one DLL found with a range of 2018 to 2020 maps 2018, 2019 and 2020 to that
        /// DLL. DLLs found in 2019\ and 2020\ map those two years to their own copies.
        /// </summary>
        public static bool AddNewAddinFile(NewVersionInfo newVersionInfo)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(newVersionInfo._installDestPath);
            FileInfo[] addinFiles = dirInfo.GetFiles("*.addin");
            // A package without a manifest in its root cannot be registered, so the product is not
            // counted.
            if (addinFiles.Length < 1)
            {
                return false;
            }

            string strAddInFilePath = addinFiles[0].FullName;
            string strAddinFileName = System.IO.Path.GetFileName(strAddInFilePath);

            string strDllName = GetAddInAttributeValue(strAddInFilePath, "Assembly");
            // Only the file name is kept, because the copied manifest's Assembly value is
            // rewritten for each release below.
            strDllName = Path.GetFileName(strDllName);
            if (strDllName == "")
            {
                return false;
            }

            FileInfo[] files = dirInfo.GetFiles(strDllName, SearchOption.AllDirectories);
            if (files.Length < 1)
            {
                return false;
            }

            Dictionary<string, string> pathDic = new Dictionary<string, string>();

            if (files.Length == 1)
            {
                // Both bounds are inclusive. If _minRevitVersion is greater than _maxRevitVersion,
                // the map stays empty and the method returns false.
                for (int i = newVersionInfo._minRevitVersion; i <= newVersionInfo._maxRevitVersion; i++)
                {
                    string strPath = i.ToString();
                    pathDic.Add(strPath, files[0].FullName);
                }
            }
            else
            {
                foreach (var file in files)
                {
                    DirectoryInfo dir = Directory.GetParent(file.FullName);
                    if (String.Compare(dir.Name, "2014") >= 0 && String.Compare(dir.Name, "2030") <= 0 && dir.Name != "" && file.FullName != "")
                    {
                        // Dictionary.Add throws on a repeated year, for example two matching DLLs
                        // under different 2019 folders. int.Parse throws for a name that sorts
                        // inside the range but is not a number. Either exception reaches
                        // InstallVersions, which skips the product.
                        pathDic.Add(dir.Name, file.FullName);

                        int iRevitVersion = int.Parse(dir.Name);
                        if (iRevitVersion < newVersionInfo._minRevitVersion || iRevitVersion > newVersionInfo._maxRevitVersion)
                        {
                            // A year outside the declared range is still registered. The message
                            // box only warns.
                            MessageBox.Show("升级包版本不匹配");
                        }
                    }
                }
            }

            if (pathDic.Count < 1)
            {
                return false;
            }

            //拷贝addin文件
            string[] Revits = Directory.GetDirectories(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\Autodesk\\Revit\\Addins\\");
            // Manifests go only into release folders that already exist under Addins, so a release
            // without its folder gets nothing. The copy keeps the template's file name and
            // overwrites any manifest with the same name.
            foreach (string RevitSubDir in Revits)
            {
                string strRevitVersion = System.IO.Path.GetFileName(RevitSubDir);
                if (pathDic.ContainsKey(strRevitVersion))
                {
                    string strDllPath = pathDic[strRevitVersion];
                    if (strDllPath == "")
                    {
                        continue;
                    }
                    string toFileName = Path.Combine(RevitSubDir, strAddinFileName);  //新建addin文件名
                    File.Copy(addinFiles[0].FullName, toFileName, true);
                    //修改新文件中dll的路径
                    bool bFlag= SetAddInAttrValue(toFileName, "Assembly", strDllPath);
                    // If the Assembly node cannot be rewritten, the copy is deleted so no manifest
                    // with the template's unedited Assembly value is left behind.
                    if (!bFlag)
                    {
                        File.Delete(toFileName);
                    }
                }
            }


            // Returns true once any year mapping exists, even if no Revit folder received a
            // manifest.
            return true;
        }


        //是否安装了revit
        public static bool IsInstallRevit()
        {
            // Relies on the Revit add-in utility's list of installed products; an empty list means
            // Revit is absent.
            var products = RevitProductUtility.GetAllInstalledRevitProducts();
            if (products.Count < 1)
            {
                return false;
            }
            return true;
        }
        //是否有相关的addin插件目录
        public static bool IsHaveAddinDirectory()
        {
            // Checks the same shared Addins path that the scanning methods enumerate without their
            // own existence check.
            string strDicPath = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\Autodesk\\Revit\\Addins\\";
            if (!Directory.Exists(strDicPath))
            {
                return false;
            }
            return true;
        }


        //revit是否在运行
        public static bool IsRevitRunning()
        {
            System.Diagnostics.Process[] pro;
            pro = System.Diagnostics.Process.GetProcesses();
            foreach (var p in pro)
            {
                // The process name is matched case-insensitively, and any running Revit counts,
                // whatever its release.
                if (p.ProcessName.ToLower() == "revit")
                {
                    return true;
                }
            }

            return false;
        }




        //尝试停止建模大师进程
        public static void TryStopBuildMasterProcess()
        {
            System.Diagnostics.Process BMProcess;
            String strProcessName = "hwbuildingmaster";
            // Kills every matching process and waits for each to exit, so its files are released
            // before AttemptDeleteOld runs. Kill throws if access is denied or the process has
            // already ended, and InstallVersions does not catch that.
            System.Diagnostics.Process[] procs = System.Diagnostics.Process.GetProcesses();
            foreach (var p in procs)
            {
                if (p.ProcessName.ToLower().Equals(strProcessName))
                {
                    BMProcess = p;
                    BMProcess.Kill();
                    //等进程真正退出，后面删除旧版本目录时文件不再被占用
                    BMProcess.WaitForExit();
                }
            }
            return;

        }

        //尝试停止旧版建模大师进程
        public static void TryStopOldBuildMasterProcess()
        {
            // Same as TryStopBuildMasterProcess for three other process names, but it does not
            // wait for the processes to exit.
            System.Diagnostics.Process BMProcess;
            String strProcessName = "hwbuildingmaster4jz";
            String strProcessName1 = "hwbuildingmaster4jd";
            String strProcessName2 = "hwbuildingmaster4sg";
            System.Diagnostics.Process[] procs = System.Diagnostics.Process.GetProcesses();
            foreach (var p in procs)
            {
                if (p.ProcessName.ToLower().Equals(strProcessName))
                {
                    BMProcess = p;
                    BMProcess.Kill();
                }
                else if (p.ProcessName.ToLower().Equals(strProcessName1))
                {
                    BMProcess = p;
                    BMProcess.Kill();
                }
                else if (p.ProcessName.ToLower().Equals(strProcessName2))
                {
                    BMProcess = p;
                    BMProcess.Kill();
                }
            }
        }

        /// <summary>
        /// Returns false and deletes nothing while any Revit process runs. Only roots whose path
        /// contains one of three fixed name fragments are deleted. Per-folder failures are logged,
        /// and the method still returns true.
        /// </summary>
        public static bool AttemptDeleteOld(List<ClientVersionInfo> oldVersions)
        {
            if (IsRevitRunning())
            {
                return false;
            }

            foreach (ClientVersionInfo info in oldVersions)
            {
                string strRootPath = info._rootPath;
                if (strRootPath.Contains("建模大师") || strRootPath.Contains("翻模大师") || strRootPath.Contains("族库大师"))
                {
                    DirectoryInfo dir = new DirectoryInfo(strRootPath);
                    if (dir.Exists)
                    {
                        try
                        {
                            dir.Delete(true);
                        }
                        catch (Exception e)
                        {
                            HwLogTool.WriteExceptionLog(e.Message, 0);
                        }
                    }
                }
            }
            return true;
        }

        //创建删除任务文件
        public static bool CreateDeleteTaskFile(InstallVersionInfo info)
        {
            // Only the first local version is recorded. Returns false when there are no local
            // versions or when the old root equals the new one ignoring case. Returns true when
            // the old root no longer exists, even though no file is written then.
            string strNewPath = info._newVersion._installDestPath;
            if (info._localVersions.Count > 0)
            {
                string strOldPath = info._localVersions[0]._rootPath;
                if (strNewPath.ToLower() == strOldPath.ToLower())
                {
                    return false;
                }

                if (Directory.Exists(strOldPath))
                {
                    // install.task is created in the new install root, replacing any earlier one.
                    FileStream fs = new FileStream(Path.Combine(info._newVersion._installDestPath, "install.task"), FileMode.Create, FileAccess.Write);
                    //写入内容
                    string strWrite = "删除=" + strOldPath + "$$$";
                    // The UTF-8 bytes of the entry are written in reverse order, last byte first,
                    // so a reader must reverse them before decoding. For example, bytes 41 42 43
                    // are stored as 43 42 41.
                    byte[] byWrite = System.Text.Encoding.UTF8.GetBytes(strWrite);
                    byte[] buffer = new byte[byWrite.Length];
                    int j = 0;
                    for (int i = byWrite.Length - 1; i >= 0; --i, j++)
                    {
                        buffer[j] = byWrite[i];
                    }
                    fs.Write(buffer, 0, buffer.Length);
                    fs.Close();
                }
                return true;
            }

            return false;
        }
        #endregion


        /// <summary>
        /// Returns the text of the first element with this name anywhere in the manifest, found
        /// through the XPath //name. A missing file, unparsable XML or a missing element all give
        /// an empty string, so callers compare against empty instead of handling null or
        /// exceptions. In a manifest with several AddIn entries, only the first is seen.
        /// </summary>
        public static  string GetAddInAttributeValue(string fileFullName, string attrName)
        {
            if (!File.Exists(fileFullName))
            {
                return "";
            }
            XmlDocument docs = new System.Xml.XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while the manifest
            // loads.
            docs.XmlResolver = null;
            try
            {
                docs.Load(fileFullName);
            }
            catch (Exception e)
            {
                string strE = e.Message;
                return "";
            }

            //运用XPath查询节点
            XmlNode node = docs.SelectSingleNode("//" + attrName);

            //导出值
            if (node != null)
            {
                return node.InnerText;
            }
            return "";
        }

        /// <summary>
        /// Writes the text of the first matching element and saves the whole document back over the
        /// file. Returns false and changes nothing when the file, the XML or the element is
        /// missing.
        /// </summary>
        public static bool SetAddInAttrValue(string fileFullName, string attrName, string value)
        {
            if (!File.Exists(fileFullName))
            {
                return false;
            }

            XmlDocument docs = new System.Xml.XmlDocument();
            docs.XmlResolver = null;
            try
            {
                docs.Load(fileFullName);
            }
            catch (Exception e)
            {
                string strE = e.Message;
                return false;
            }

            //运用XPath查询节点
            XmlNode node = docs.SelectSingleNode("//" + attrName);

            //写入值
            if (node != null)
            {
                node.InnerText = value;
                docs.Save(fileFullName);//覆盖
                return true;
            }

            return false;
        }

        //拷贝安装程序自己到应用目录
        public static void CopySelfToAppDirectory()
        {
            try
            {
                // Copies the running executable as uninstall.exe into the shared install folder,
                // where the uninstall links point with arguments such as uninstall 6. Failures are
                // only logged.
                string strPath = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\GaltaRiaProgram\\install";
                if (!Directory.Exists(strPath))
                {
                    CreateDirectoryWithFullControl(strPath);
                }

                string strDestPath = Path.Combine(strPath, "uninstall.exe");
                File.Copy(Process.GetCurrentProcess().MainModule.FileName, strDestPath, true);
            }
            catch (Exception e)
            {
                HwLogTool.WriteExceptionLog(e.Message, 0);
            }

        }

        //创建目录时设置权限
        public static void CreateDirectoryWithFullControl(string dirPath)
        {
            // Directory.CreateDirectory also creates missing parents, but the ACL change is
            // applied only to dirPath itself.
            Directory.CreateDirectory(dirPath);
            AddSecurityControll2Folder(dirPath);
        }

        public static void AddSecurityControll2Folder(string dirPath)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(dirPath);

                // Reads the folder's access rules and adds an inheritable allow rule for the Users
                // group, so files and subfolders created later inherit it. Any failure, such as
                // lacking the right to change the ACL, is ignored, so folder creation still counts
                // as success.
                DirectorySecurity dirSecurity = dir.GetAccessControl(AccessControlSections.All);
                InheritanceFlags inherits = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                //程序目录里是可执行文件和插件，普通用户只给读取和执行权限，不能替换其中的文件
                FileSystemAccessRule usersFileSystemAccessRule = new FileSystemAccessRule("Users", FileSystemRights.ReadAndExecute, inherits, PropagationFlags.None, AccessControlType.Allow);
                bool isModified;
                // With AccessControlModification.Add, the rule is merged with existing Users allow
                // entries rather than replacing them.
                dirSecurity.ModifyAccessRule(AccessControlModification.Add, usersFileSystemAccessRule, out isModified);
                dir.SetAccessControl(dirSecurity);
            }
            catch (Exception)
            {

            }
        }

    }
}
