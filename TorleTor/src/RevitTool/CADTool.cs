/*
 * Reads the version code of a DWG file from its first six bytes and lists AutoCAD install folders
 * recorded in the local machine registry. The registry listing walks product, revision and
 * language keys under both the native and the Wow6432Node hives and merges what each finds into
 * one sorted list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace TorleTor.RevitTool
{
    public class CADTool
    {
        /// <summary>
        /// The file is opened with shared read-write access so a drawing already open elsewhere can
        /// still be read; a missing file throws from the stream constructor.
        /// </summary>
        public static string GetCADVersion(string strDwgFullPath)
        {
            FileStream fs = new FileStream(strDwgFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            byte[] version_check = new byte[6];
            fs.Read(version_check, 0, 6);
            fs.Close();
            string sVersionCode = Encoding.Default.GetString(version_check);
            // Rejects a header that decodes to fewer than six characters under the system default
            // encoding.
            if (sVersionCode.Length < 6)
            {
                return null;
            }
            // Each code is searched anywhere in the six-character header and the first match
            // decides; a header containing "1018" returns "AutoCAD 2004", and an unlisted code
            // returns null.
            if (sVersionCode.Contains("1015"))
            {
                return "AutoCAD 2000";
            }
            else if (sVersionCode.Contains("1018"))
            {
                return "AutoCAD 2004";
            }
            else if (sVersionCode.Contains("1021"))
            {
                return "AutoCAD 2007";
            }
            else if (sVersionCode.Contains("1024"))
            {
                return "AutoCAD 2010";
            }
            else if (sVersionCode.Contains("1027"))
            {
                return "AutoCAD 2013";
            }
            else if (sVersionCode.Contains("1032"))
            {
                return "AutoCAD 2018";
            }
            return null;
        }


        public static List<string> GetAllCADVersion()
        {
            List<string> allVersion = new List<string>();
            // Both hives are read and appended, so a folder registered in both appears twice in
            // the sorted result.
            List<string> versionsOfNativeRegistry = GetAllCADVersion("SOFTWARE\\Autodesk\\AutoCAD");
            if (versionsOfNativeRegistry != null && versionsOfNativeRegistry.Count > 0)
            {
                allVersion.AddRange(versionsOfNativeRegistry);
            }
            List<string> versions = GetAllCADVersion("SOFTWARE\\Wow6432Node\\Autodesk\\AutoCAD");
            if (versions != null && versions.Count > 0)
            {
                allVersion.AddRange(versions);
            }
            allVersion.Sort();
            return allVersion;
        }

        /// <summary>
        /// A missing product key yields an empty list rather than null.
        /// </summary>
        private static List<string> GetAllCADVersion(string strAutoCADProductKey)
        {
            List<string> allVersion = new List<string>();
            RegistryKey key = Registry.LocalMachine.OpenSubKey(strAutoCADProductKey);
            if (key == null)
            {
                return allVersion;
            }
            // Only revision subkeys longer than one character and starting with 'R' are followed;
            // within each, only language subkeys whose last four characters are ":804" contribute
            // their AcadLocation value.
            string[] arrAutoCADRevisionkeys = key.GetSubKeyNames();
            foreach (string sAutoCADRevisionKeyNext in arrAutoCADRevisionkeys)
            {
                if (sAutoCADRevisionKeyNext.Length <= 1)
                {
                    continue;
                }
                if (!sAutoCADRevisionKeyNext[0].Equals('R'))
                {
                    continue;
                }
                string keyRevisionFullPath = strAutoCADProductKey + "\\" + sAutoCADRevisionKeyNext;
                RegistryKey keyRevision = Registry.LocalMachine.OpenSubKey(keyRevisionFullPath);
                if (keyRevision == null)
                {
                    continue;
                }
                string[] arrLanguagekeys = keyRevision.GetSubKeyNames();
                foreach (string sLanguageKeyNext in arrLanguagekeys)
                {
                    if (sLanguageKeyNext.Length < 4)
                    {
                        continue;
                    }
                    string strlanguageID = sLanguageKeyNext.Substring(sLanguageKeyNext.Length - 4);
                    if (!strlanguageID.Equals(":804"))
                    {
                        continue;
                    }
                    string keyLanguageFullPath = keyRevisionFullPath + "\\" + sLanguageKeyNext;
                    RegistryKey keyLanguage = Registry.LocalMachine.OpenSubKey(keyLanguageFullPath);
                    if (keyLanguage != null)
                    {
                        string strAcadLocation = (string)keyLanguage.GetValue("AcadLocation");
                        allVersion.Add(strAcadLocation);
                        keyLanguage.Close();
                    }
                }
                // Each revision key is closed once its language subkeys have been read.
                keyRevision.Close();
            }
            key.Close();
            return allVersion;
        }
    }
}
