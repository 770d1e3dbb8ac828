/*
 * Builds the program's file and directory paths from the location of the plugin dll, and reads
 * server domains from ServerInfo.ini with built-in fallbacks. GetDllLocation supplies the dll
 * path, GetRootPath climbs out of a year-named folder, and most other getters join fixed subfolder
 * or file names onto that root. The dll location, the root and several derived paths are cached in
 * static fields on first use. SetDllLocation therefore has to run before any getter that reads
 * them, or the cached values keep the executing assembly's location. It also grants the Users
 * group full control on folders and copies directory trees recursively, skipping failures
 * silently.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Reflection;
using System.Security.Principal;
using TorleTor.IniTool;

namespace TorleTor.PathTool
{
    /// <summary>
    /// warning 无论谁需要改路径架构，请通知所有上层
    /// </summary>
    public class HWPathUtility
    {
        static HWPathUtility()
        {

        }

        #region Server
        /// <summary>
        /// Reads the ServerDomain key from config/ServerInfo.ini under the cached root; a null or
        /// empty value falls back to the fixed host name.
        /// </summary>
        public static string GetServerDomainAddress()
        {
            string serverDomain;

            string str = IniTool.IniTool.GetPrivateProfileString("ServerInfo", "ServerDomain", GetConfigServerInfoInI());
            if (string.IsNullOrEmpty(str))
            {
                serverDomain = @"common.server.example";
            }
            else
            {
                serverDomain = str;
            }
            return serverDomain;
        }

        /// <summary>
        /// Same lookup for the CommonServerDomain key, with the same fallback host.
        /// </summary>
        public static string GetCommonServerDomainAddress()
        {
            string commonServerDomain;

            string str = IniTool.IniTool.GetPrivateProfileString("ServerInfo", "CommonServerDomain", GetConfigServerInfoInI());
            if (string.IsNullOrEmpty(str))
            {
                commonServerDomain = @"common.server.example";
            }
            else
            {
                commonServerDomain = str;
            }
            return commonServerDomain;
        }

        /// <summary>
        /// 其他地方如果项目获取不到config/ServerInfo.ini，则直接传入rootpath来读取
        /// </summary>
        /// <param name="rootPath"></param>
        /// <param name="iProductId"></param>
        /// <returns></returns>
        public static string GetServerDomainAddress(string rootPath, int iProductId)
        {
            string serverDomain;
            // Uses the caller's rootPath instead of the cached root, so it works even when
            // GetRootPath would resolve elsewhere; a null rootPath makes Path.Combine throw.
            string iniPath = Path.Combine(rootPath, "config", "ServerInfo.ini");

            string str = IniTool.IniTool.GetPrivateProfileString("ServerInfo", "ServerDomain", iniPath);
            if (string.IsNullOrEmpty(str))
            {
                if (iProductId == 1)
                {
                    serverDomain = @"client.library.example";
                }
                else if (iProductId == 6)
                {
                    serverDomain = @"common.server.example";
                }
                else
                {
                    serverDomain = @"https://client.modeling.example";
                }
            }
            else
            {
                serverDomain = str;
            }
            return serverDomain;
        }

        /// <summary>
        /// Same as the CommonServerDomain lookup above, but reads the ini under the caller-supplied
        /// root.
        /// </summary>
        public static string GetCommonServerDomainAddress(string rootPath)
        {
            string commonServerDomain;
            string iniPath = Path.Combine(rootPath, "config", "ServerInfo.ini");

            string str = IniTool.IniTool.GetPrivateProfileString("ServerInfo", "CommonServerDomain", iniPath);
            if (string.IsNullOrEmpty(str))
            {
                commonServerDomain = @"common.server.example";
            }
            else
            {
                commonServerDomain = str;
            }
            return commonServerDomain;
        }

        #endregion Server

        #region Login Common Config Path
        /// <summary>
        /// Built from the machine-wide application data folder instead of the dll location, so
        /// every install and user on the machine shares this path.
        /// </summary>
        public static string GetCommonConfigDir()
        {
            string p = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            p = Path.Combine(p, "GaltaRiaProgram");
            p = Path.Combine(p, "commonConfig");

            return p;
        }

        /// <summary>
        /// Despite the name, the result is the full path of the LoginInfo.ini file inside the
        /// common config folder, not a directory.
        /// </summary>
        public static string GetCommonLoginIniDir()
        {
            string dir = GetCommonConfigDir();
            dir = Path.Combine(dir, "LoginInfo.ini");
            return dir;
        }
        #endregion
        #region a.shell路径

        private static string _dllLocation = null;
        /// <summary>
        /// Null or empty input is ignored, so an earlier value or the assembly fallback stays in
        /// place.
        /// </summary>
        public static void SetDllLocation(string PathInAddin)
        {
            if (string.IsNullOrEmpty(PathInAddin) == false)
            {
                _dllLocation = PathInAddin;
            }
        }

        /// <summary>
        /// .shell下的插件目录
        /// </summary>
        public static string GetDllLocation()
        {
            // Falls back to the full path of the dll file that holds this class, not its folder;
            // the result is cached.
            if (_dllLocation == null)
                _dllLocation = Assembly.GetExecutingAssembly().Location;
            return _dllLocation;
        }

        /// <summary>
        /// 插件dll的完全依赖目录
        /// </summary>
        /// <returns></returns>
        public static string GetCurDir()
        {
            string dllTemp = GetDllLocation();

            // DirectoryInfo accepts the file path, and Parent yields its containing folder, e.g.
            // a\b\x.dll becomes a\b.
            DirectoryInfo diTemp = new DirectoryInfo(dllTemp);
            return diTemp.Parent.FullName;

        }

        /// <summary>
        /// 获取.shell的路径
        /// </summary>
        /// <returns>返回.shell的目录</returns>
        private static string _strRootPath = null;
        /// <summary>
        /// Computed once and cached; later SetDllLocation calls do not change it.
        /// </summary>
        public static string GetRootPath()
        {
            if (_strRootPath == null)
            {
                //.shell\2014..2030\data
                string strTemp = System.IO.Path.GetDirectoryName(GetDllLocation());
                DirectoryInfo diTemp = new DirectoryInfo(strTemp);

                // This is an ordinal-looking but culture-based string comparison, not a numeric
                // one: a folder named "2019" or even "203" falls in range and the root moves up
                // one level, while "data" does not and stays as the root.
                if (string.Compare(diTemp.Name, "2014") >= 0 && string.Compare(diTemp.Name, "2030") <= 0)
                {
                    diTemp = Directory.GetParent(strTemp);
                    _strRootPath = diTemp.FullName;
                }
                else
                    _strRootPath = strTemp;
            }

            return _strRootPath;
        }

        private static string _fatherDicName = null;
        /// <summary>
        /// Returns only the name of the dll's folder, such as a year folder, and caches it like the
        /// root.
        /// </summary>
        public static string GetDllFatherDicName()
        {
            if (_fatherDicName == null)
            {
                string strTemp = System.IO.Path.GetDirectoryName(GetDllLocation());
                DirectoryInfo diTemp = new DirectoryInfo(strTemp);

                _fatherDicName = diTemp.Name;
            }

            return _fatherDicName;

        }
        #endregion

        #region JALLATIX socket连接路径

        private static string _openTaskFilePath = null;
        /// <summary>
        /// Resolves to root\shellData\task\openTask.ini and is cached, so it keeps the root seen on
        /// its first call.
        /// </summary>
        public static string GetOpenTaskFilePath()
        {
            if (_openTaskFilePath == null)
            {
                _openTaskFilePath = GetRootPath();
                _openTaskFilePath = Path.Combine(_openTaskFilePath, "shellData");
                _openTaskFilePath = Path.Combine(_openTaskFilePath, "task");

                _openTaskFilePath = Path.Combine(_openTaskFilePath, "openTask.ini");
            }

            return _openTaskFilePath;
        }

        private static string _rfaTemplatePath = null;
        /// <summary>
        /// Cached root\shellData\rfaTemplate folder; the same first-call caching applies.
        /// </summary>
        public static string GetrfaTemplatePath()
        {
            if (_rfaTemplatePath == null)
            {
                _rfaTemplatePath = GetRootPath();
                _rfaTemplatePath = Path.Combine(_rfaTemplatePath, "shellData");
                _rfaTemplatePath = Path.Combine(_rfaTemplatePath, "rfaTemplate");

            }

            return _rfaTemplatePath;
        }

        private static string _rvtTemplatePath = null;
        /// <summary>
        /// Cached root\shellData\rvtTemplate folder; the same first-call caching applies.
        /// </summary>
        public static string GetrvtTemplatePath()
        {
            if (_rvtTemplatePath == null)
            {
                _rvtTemplatePath = GetRootPath();
                _rvtTemplatePath = Path.Combine(_rvtTemplatePath, "shellData");
                _rvtTemplatePath = Path.Combine(_rvtTemplatePath, "rvtTemplate");
            }

            return _rvtTemplatePath;
        }

        #endregion

        /// <summary>
        /// .shell下
        /// </summary>
        /// <returns></returns>
        public static string GetCacheDirectory()
        {
            // This and the following folder getters are not cached themselves, but they still
            // follow the cached root.
            return Path.Combine(GetRootPath(), "cache");
        }

        /// <summary>
        /// .shell下
        /// </summary>
        /// <returns></returns>
        public static string GetImageDirectory()
        {
            return Path.Combine(GetRootPath(), "Image");
        }


        /// <summary>
        /// .shell下
        /// </summary>
        /// <returns></returns>
        public static string GetTemplateDirectory()
        {
            return Path.Combine(GetRootPath(), "template");
        }

        /// <summary>
        /// .shell下
        /// </summary>
        /// <returns></returns>
        public static string GetTemplateFamilyDirectory()
        {
            return Path.Combine(GetRootPath(), "TemplateFamily");
        }

        /// <summary>
        ///  .shell下
        /// </summary>
        /// <returns></returns>
        public static string GetConfigDirectory()
        {
            return Path.Combine(GetRootPath(), "config");
        }

        public static string GetMaterialLibraryDirectory()
        {
            return Path.Combine(GetRootPath(), "MaterialLibrary");
        }
        
        /// <summary>
        /// 返回Config/LoginInfo.ini文件
        /// </summary>
        /// <returns></returns>
        public static string GetConfigLoginInfoInI()
        {
            // This file lives under the install root's config folder and is distinct from the
            // machine-wide file that GetCommonLoginIniDir returns.
            string strPath = Path.Combine(GetRootPath(), "config");
            strPath = Path.Combine(strPath, "LoginInfo.ini");
            return strPath;
        }

        /// <summary>
        /// 返回Config/MsgInfo.ini文件
        /// </summary>
        /// <returns></returns>
        public static string GetConfigMsgInfoInI()
        {
            string strPath = Path.Combine(GetRootPath(), "config");
            strPath = Path.Combine(strPath, "MsgInfo.ini");
            return strPath;
        }

        /// <summary>
        /// 返回Config/ServerInfo.ini文件
        /// </summary>
        /// <returns></returns>
        public static string GetConfigServerInfoInI()
        {
            // The parameterless server-domain getters read from this path.
            string strPath = Path.Combine(GetRootPath(), "config");
            strPath = Path.Combine(strPath, "ServerInfo.ini");
            return strPath;
        }
        public static string GetInstallTaskFilePath()
        {
            // A file path directly under the root, not a folder.
            return Path.Combine(GetRootPath(), "install.task");
        }

        public static void CreateDirectoryWithFullControl(string dirPath)
        {
            // CreateDirectory does not fail when the folder already exists, so existing folders
            // just get the rule added; its own errors still reach the caller, while ACL errors are
            // swallowed below.
            Directory.CreateDirectory(dirPath);
            AddSecurityControll2Folder(dirPath);
        }

        public static void AddSecurityControll2Folder(string dirPath)
        {
            try
            {
                //获取文件夹信息
                DirectoryInfo dir = new DirectoryInfo(dirPath);

                //获取文件夹的当前访问安全控制
                DirectorySecurity dirSecurity = dir.GetAccessControl(AccessControlSections.All);

                //添加Users用户组的访问权限规则 完全控制权限
                InheritanceFlags inherits = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                // ContainerInherit plus ObjectInherit with no propagation limit applies the Allow
                // FullControl rule to the folder, its subfolders and its files.
                FileSystemAccessRule usersFileSystemAccessRule = new FileSystemAccessRule("Users", FileSystemRights.FullControl, inherits, PropagationFlags.None, AccessControlType.Allow);

                //将上面的控制规则添加至文件夹的安全控制中
                bool isModified = false;
                // Add merges the rule into the existing list; nothing changes on disk until
                // SetAccessControl writes the list back.
                dirSecurity.ModifyAccessRule(AccessControlModification.Add, usersFileSystemAccessRule, out isModified);

                //将修改过的访问权限控制列表写入文件夹
                dir.SetAccessControl(dirSecurity);
            }
            catch (System.Exception e)
            {

            }
        }

        /// <summary>
        /// Copies files first, then recurses into each subfolder, creating target folders as
        /// needed. A missing source returns without doing anything, and a failed file copy is
        /// skipped so the rest continue. Any other error ends the copy silently, leaving the parts
        /// done so far in place.
        /// </summary>
        public static void CopyDir(string fromDir, string toDir, bool bOverwrite)
        {
            try
            {
                if (!Directory.Exists(fromDir))
                    return;

                if (!Directory.Exists(toDir))
                {
                    Directory.CreateDirectory(toDir);
                }

                string[] files = Directory.GetFiles(fromDir);
                foreach (string formFileName in files)
                {
                    string fileName = Path.GetFileName(formFileName);

                    string toFileName = Path.Combine(toDir, fileName);
                    try
                    {
                        // With bOverwrite false, an existing target makes File.Copy throw; the
                        // catch keeps the old file and moves on.
                        System.IO.File.Copy(formFileName, toFileName, bOverwrite);
                    }
                    catch (Exception e)
                    {
                    }
                }

                string[] fromDirs = Directory.GetDirectories(fromDir);
                foreach (string fromDirName in fromDirs)
                {
                    string dirName = Path.GetFileName(fromDirName);

                    string toDirName = Path.Combine(toDir, dirName);
                    // The subfolder's name is reused under toDir, so the recursion mirrors the
                    // source tree one level per call.
                    CopyDir(fromDirName, toDirName, bOverwrite);
                }
            }
            catch (System.Exception e)
            {
            }
        }
    }
}
