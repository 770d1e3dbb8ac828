using System;
using System.IO;

namespace TorleTor.IniTool
{
    /// <summary>
    /// Reads INI files itself, without kernel32, so it works wherever the file can be read.
    /// </summary>
    public class IniTool
    {
        /// <summary>
        /// Value of key in [section] of the INI file at iniPath; section and key names ignore case.
        /// Returns "" when the file, the section or the key is missing.
        /// </summary>
        public static string GetPrivateProfileString(string section, string key, string iniPath)
        {
            if (!File.Exists(iniPath))
            {
                return "";
            }
            bool inSection = false;
            foreach (string rawLine in File.ReadAllLines(iniPath))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                int equalPos = line.IndexOf('=');
                if (inSection && equalPos > 0 && string.Equals(line.Substring(0, equalPos).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(equalPos + 1).Trim();
                }
            }
            return "";
        }
    }
}
