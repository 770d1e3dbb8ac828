/*
 * Reads the Windows product name from the registry and a local IP address once, in the static
 * constructor, and serves the cached values through static getters. The Is* checks are
 * case-insensitive substring tests on that name, so a name such as "Windows 10 Pro" makes
 * IsWindows10 return true.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

namespace HWInstallProcess
{
    internal class HWOSUtil
    {
        private static string osFullName;
        private static string ip;

        /// <summary>
        /// This runs once, before the first use of the class. Both fields start as empty strings,
        /// and any failure replaces the name with a fixed fallback, so neither getter returns null.
        /// </summary>
        static HWOSUtil()
        {
            #region 获得本机OS全称

            osFullName = "";
            ip = "";
            try
            {
                osFullName = (string) Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion")
                    .GetValue("ProductName");
                osFullName = osFullName.Trim();
                // GetIP is reached only after the registry read succeeds. If the subkey or value
                // is missing, Trim throws first, the name falls back, and ip stays empty.
                ip = GetIP();
            }
            catch (Exception e)
            {
                // The fallback name contains none of the Windows substrings, so every Is* check
                // returns false.
                osFullName = "未知系统名称";
            }

            #endregion
        }

        public static string GetOSFullName()
        {
            return osFullName;
        }

        public static string GetIPAddress()
        {
            return ip;
        }

        public static bool IsWindows7()
        {
            return osFullName.ToLower().Contains("Windows 7".ToLower());
        }

        public static bool IsWindows8()
        {
            // Substring matching means "Windows 8.1" also counts as Windows 8 here.
            return osFullName.ToLower().Contains("Windows 8".ToLower());
        }

        public static bool IsWindows10()
        {
            return osFullName.ToLower().Contains("Windows 10".ToLower());
        }

        public static bool IsWindowsServer()
        {
            return osFullName.ToLower().Contains("Windows Server".ToLower());
        }

        /// <summary>
        /// 获取本机的ip地址
        /// </summary>
        private static string GetIP()
        {
            var ip = "";
            try
            {
                var addresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
                if ((addresses != null) && (addresses.Length != 0))
                {
                    foreach (var addr in addresses)
                    {
                        // The first IPv4 address in resolver order wins.
                        if (addr.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ip = addr.ToString();
                            break;
                        }
                    }
                    // If the host has no IPv4 address, the first address of any family, such as
                    // IPv6, is used.
                    if (ip.Equals("")) ip = addresses[0].ToString();
                }
                else
                {
                    ip = "";
                }
            }
            catch (Exception e)
            {
                // A failed lookup, for example a DNS error, yields an empty string instead of
                // throwing.
                ip = "";
            }

            return ip;
        }
    }
}
