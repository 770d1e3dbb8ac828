/*
 * Builds a fingerprint of the machine from WMI hardware data and turns it into a 32-character
 * uppercase hex MD5 code. getHardwareCode asks getHardwareInfo for the text, which joins one
 * section each for CPU, disks, motherboard, BIOS and video controller, and the text is hashed by
 * getHash and GetHexString. Both the text and the code are cached in static fields, each behind
 * its own lock, so the WMI queries run once per process unless they fail or give nothing. The
 * class also caches a GBK round-trip of the machine name and can switch off the Windows FIPS
 * algorithm policy in the registry.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace TorleTor.CommonUtil
{
    public class HWHardwareCodeUtil
    {
        /// <summary>
        /// Each cache has its own lock; getHardwareCode holds locker4HardCode while getHardwareInfo
        /// takes locker4HardInfo, and no method takes them in the opposite order, so the two never
        /// wait on each other in reverse.
        /// </summary>
        private static readonly object locker4HardInfo = new object();
        private static readonly object locker4HardCode = new object();
        /// <summary>
        /// 硬件信息用逗号隔开，同时硬件信息越往后越具备唯一性
        /// </summary>
        private static string _hardInfo;
        /// <summary>
        /// 硬件码
        /// </summary>
        private static string _hardCode;

        /// <summary>
        /// 关闭windows联邦信息处理标准 （联邦信息处理标准（FIPS）：是美国联邦政府的标准）
        /// </summary>
        public static void DisableFips()
        {
            // The key lives under HKEY_LOCAL_MACHINE, so opening it for writing needs
            // administrator rights; any failure, including a refused open, is caught and ignored,
            // leaving the policy as it was.
            try
            {
                // 计算出的哈希值与cryptoservice不兼容,此处为兼容操作
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa\FipsAlgorithmPolicy", true))
                {
                    if (key == null)
                    {
                        return;
                    }
                    var enabledValue = key.GetValue("Enabled");
                    // Only an existing Enabled value other than "0" is rewritten, as DWORD 0; a
                    // missing value is left missing.
                    if (enabledValue != null && enabledValue.ToString() != "0")
                    {
                        key.SetValue("Enabled", 0, RegistryValueKind.DWord);
                    }
                    key.Close();
                }
            }
            catch (Exception ee)
            {
                string ss = ee.Message;
            }
        }

        /// <summary>
        /// 获取电脑名称
        /// </summary>
        private static string _computername = "";

        public static string getComputerName()
        {
            // The cached name is reused; an empty machine name is never cached, so it would be
            // read again on each call.
            if (!string.IsNullOrEmpty(_computername))
            {
                return _computername;
            }
            string computer_name = Environment.MachineName;
            // Round-tripping through the GBK code page keeps the characters GBK can encode and
            // turns the rest into the encoding's replacement character.
            byte[] bytes = Encoding.GetEncoding("GBK").GetBytes(computer_name);
            string computerName = Encoding.GetEncoding("GBK").GetString(bytes);
            _computername = computerName;
            return _computername;
        }

        #region 生成硬件码

        public static async Task<string> getHardwareCodeAsync()
        {
            // Runs the blocking WMI work on a thread-pool thread; it shares the cache and lock
            // with direct calls, so concurrent callers still compute the code once.
            return await Task.Run(() =>
            {
                return getHardwareCode();
            });
        }
        /// <summary>
        /// 获取硬件码
        /// </summary>
        /// <returns></returns>
        public static string getHardwareCode()
        {
            // IsNullOrWhiteSpace alone covers both tests; an empty or blank cache means no code
            // has been produced yet.
            if (string.IsNullOrEmpty(_hardCode) ||string.IsNullOrWhiteSpace(_hardCode))
            {
                //使用双if加lock,无论多线程中的哪一个进入锁，都只会对缓存中为空的key进行赋值（只会执行一次）
                Monitor.Enter(locker4HardCode);
                if (string.IsNullOrEmpty(_hardCode) || string.IsNullOrWhiteSpace(_hardCode))
                {
                    try
                    {
                        string hardInfo = getHardwareInfo();
                        // No hardware information gives no code (rather than the hash of empty
                        // text), so the next call tries again.
                        string hardCode = string.IsNullOrEmpty(hardInfo) ? "" : getHash(hardInfo);
                        _hardCode = hardCode;
                    }
                    catch (Exception ex)
                    {
                        // The early return skips the Exit below, so the lock must be released
                        // here, before the dialog blocks this thread; the cache stays empty and a
                        // later call tries again.
                        Monitor.Exit(locker4HardCode);
                        MessageBox.Show("生成硬件码发生异常");
                        return "";
                    }
                }
                // Reached both after computing the code and when another thread filled the cache
                // while this one waited for the lock.
                Monitor.Exit(locker4HardCode);
            }
            // Can still be empty if hashing failed, since getHash returns an empty string on
            // error.
            return _hardCode;
        }

        /// <summary>
        /// 获取硬件信息
        /// </summary>
        /// <returns></returns>
        private static async Task<string> getHardwareInfoAsync()
        {
            return await Task.Run(() => 
            {
                return getHardwareInfo();
            });
        }
        /// <summary>
        /// 获取硬件信息
        /// </summary>
        /// <returns></returns>
        private static string getHardwareInfo()
        {
            // Same double check as getHardwareCode: a blank cache is filled once under the lock,
            // and other waiting threads then find it set.
            if (string.IsNullOrEmpty(_hardInfo) ||string.IsNullOrWhiteSpace(_hardInfo))
            {
                Monitor.Enter(locker4HardInfo);
                if (string.IsNullOrEmpty(_hardInfo) ||string.IsNullOrWhiteSpace(_hardInfo))
                {
                    try
                    {
                        string cpuInfo = getCPUInfo();
                        string diskInfo = getDiskInfo();
                        string motherboardInfo = getMotherboardInfo();
                        string biosInfo = getBiosInfo();
                        string pvInfo = getPrimaryVideoControllerInfo();
                        // The five sections are joined with newlines in a fixed order; changing
                        // that order, a property list or a label changes the hash, so every code
                        // produced before would no longer match.
                        _hardInfo = cpuInfo + "\n" + 
                            diskInfo + "\n" + 
                            motherboardInfo + "\n" +
                            biosInfo + "\n" +
                            pvInfo;
                        
                    }
                    catch (Exception ex)
                    {
                        // The return below bypasses the Exit after this block, so the lock is
                        // released first.
                        Monitor.Exit(locker4HardInfo);
                        MessageBox.Show("获取硬件信息发生异常");
                        // On failure the empty string is returned to getHardwareCode, which then
                        // gives no code.
                        return "";
                    }
                }
                Monitor.Exit(locker4HardInfo);
            }
            return _hardInfo;
        }

        /// <summary>
        /// 获取CPU序列号信息
        /// </summary>
        /// <returns></returns>
        private static string getCPUInfo()
        {
            String wmiClass = "Win32_Processor";
            // Properties are written in this array order, one Name=value pair each, for every
            // processor instance.
            String[] wmiProperties = { "UniqueId", "ProcessorId", "Name", "Manufacturer", "MaxClockSpeed" };
            List<string> lslist = new List<string>();
            // Win32_Processor WMI，获取Processor 信息
            ManagementClass mClass = new ManagementClass(wmiClass);
            ManagementObjectCollection moc = mClass.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                string info = "";
                foreach (String requestInfo in wmiProperties)
                {
                    String pName = requestInfo.Trim();
                    object propvalue = mo[pName];
                    // Null, empty and blank values all end as empty text; others are trimmed and
                    // lowercased so padding or case differences do not change the code.
                    string propval = (propvalue == null ? "" : propvalue.ToString());
                    if (string.IsNullOrEmpty(propval) || string.IsNullOrWhiteSpace(propval))
                    {
                        propval = "";
                    }
                    else
                    {
                        propval = propval.Trim().ToLower();
                    }
                    // A value of " Foo CPU " becomes "Name=foo cpu||", and a missing one leaves
                    // "Name=||", so every property name appears in each instance's text.
                    info += pName + "=" + propval + "||";
                }
                lslist.Add(info);
            }
            // Sorting makes the section independent of the order in which WMI returns instances,
            // so two processors listed either way give the same text.
            lslist.Sort();
            // The section is the label followed by each sorted instance and "**"; with no
            // instances it is the bare label.
            string result = "CPU::";
            foreach (string s in lslist)
            {
                result += s + "**";
            }
            return result;
        }

        /// <summary>
        /// 获取硬盘信息
        /// </summary>
        /// <returns></returns>
        private static string getDiskInfo()
        {
            String wmiClass = "Win32_DiskDrive";
            String[] wmiProperties = { "Model", "SerialNumber", "Signature", "TotalHeads", "Manufacturer" };
            List<string> lslist = new List<string>();
            // Win32_DiskDrive WMI，获取硬盘信息
            ManagementClass mClass = new ManagementClass(wmiClass);
            ManagementObjectCollection moc = mClass.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                // A disk without a Model value counts as a model of empty text.
                string model = Convert.ToString(mo["Model"]).Trim().ToLower();
                // Models containing usb are skipped, so plugging in a USB drive does not alter the
                // fingerprint; the test runs on the lowercased model.
                if (model.IndexOf("usb") == -1)//硬盘且非USB
                {
                    string info = "";
                    foreach (String requestInfo in wmiProperties)
                    {
                        String pName = requestInfo.Trim();
                        object propvalue = mo[pName];
                        string propval = (propvalue == null ? "" : propvalue.ToString());
                        if (string.IsNullOrEmpty(propval) || string.IsNullOrWhiteSpace(propval))
                        {
                            propval = "";
                        }
                        else
                        {
                            propval = propval.Trim().ToLower();
                        }
                        info += pName + "=" + propval + "||";
                    }
                    lslist.Add(info);
                }
            }
            lslist.Sort();
            string result = "硬盘::";
            foreach (string s in lslist)
            {
                result += s + "**";
            }
            return result;
        }

        /// <summary>
        /// 获取主板信息
        /// </summary>
        /// <returns></returns>
        private static string getMotherboardInfo()
        {
            String wmiClass = "Win32_BaseBoard";
            // Same per-instance format, normalising and sorting as getCPUInfo, over four baseboard
            // properties.
            String[] wmiProperties = { "Model", "SerialNumber", "Name", "Manufacturer" };
            List<string> lslist = new List<string>();
            // Win32_BaseBoard WMI，获取主板信息
            ManagementClass mClass = new ManagementClass(wmiClass);
            ManagementObjectCollection moc = mClass.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                string info = "";
                foreach (String requestInfo in wmiProperties)
                {
                    String pName = requestInfo.Trim();
                    object propvalue = mo[pName];
                    string propval = (propvalue == null ? "" : propvalue.ToString());
                    if (string.IsNullOrEmpty(propval) || string.IsNullOrWhiteSpace(propval))
                    {
                        propval = "";
                    }
                    else
                    {
                        propval = propval.Trim().ToLower();
                    }
                    info += pName + "=" + propval + "||";
                }
                lslist.Add(info);
            }
            lslist.Sort();
            string result = "主板::";
            foreach (string s in lslist)
            {
                result += s + "**";
            }
            return result;
        }

        /// <summary>
        /// 获取BIOS信息
        /// </summary>
        /// <returns></returns>
        private static string getBiosInfo()
        {
            String wmiClass = "Win32_BIOS";
            // BIOS version and release date are part of the text, so a firmware update changes the
            // hardware code.
            String[] wmiProperties = { "Manufacturer", "SMBIOSBIOSVersion", "IdentificationCode", "SerialNumber", "ReleaseDate", "Version" };
            List<string> lslist = new List<string>();
            // Win32_BIOS WMI，获取BIOS 信息
            ManagementClass mClass = new ManagementClass(wmiClass);
            ManagementObjectCollection moc = mClass.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                string info = "";
                foreach (String requestInfo in wmiProperties)
                {
                    String pName = requestInfo.Trim();
                    object propvalue = mo[pName];
                    string propval = (propvalue == null ? "" : propvalue.ToString());
                    if (string.IsNullOrEmpty(propval) || string.IsNullOrWhiteSpace(propval))
                    {
                        propval = "";
                    }
                    else
                    {
                        propval = propval.Trim().ToLower();
                    }
                    info += pName + "=" + propval + "||";
                }
                lslist.Add(info);
            }
            lslist.Sort();
            string result = "BIOS::";
            foreach (string s in lslist)
            {
                result += s + "**";
            }
            return result;
        }

        /// <summary>
        /// 获取网卡信息
        /// </summary>
        /// <returns></returns>
        private static string getMacInfo()
        {
            String wmiClass = "Win32_NetworkAdapterConfiguration";
            String[] wmiProperties = { "MACAddress", "IPEnabled" };
            List<string> lslist = new List<string>();
            // Win32_NetworkAdapterConfiguration WMI，获取网卡信息
            ManagementClass mClass = new ManagementClass(wmiClass);
            ManagementObjectCollection moc = mClass.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                string ipEabled = mo["IPEnabled"].ToString().Trim().ToLower();
                // Any adapter whose IPEnabled text is not "false" is kept, so adapters without IP
                // enabled drop out of the section.
                if (!ipEabled.Equals("false"))
                {
                    string info = "";
                    foreach (String requestInfo in wmiProperties)
                    {
                        String pName = requestInfo.Trim();
                        object propvalue = mo[pName];
                        string propval = (propvalue == null ? "" : propvalue.ToString());
                        if (string.IsNullOrEmpty(propval) || string.IsNullOrWhiteSpace(propval))
                        {
                            propval = "";
                        }
                        else
                        {
                            propval = propval.Trim().ToLower();
                        }
                        info += pName + "=" + propval + "||";
                    }
                    lslist.Add(info);
                }
            }
            lslist.Sort();
            string result = "网卡::";
            foreach (string s in lslist)
            {
                result += s + "**";
            }
            return result;
        }

        /// <summary>
        /// 获取显卡信息
        /// </summary>
        /// <returns></returns>
        private static string getPrimaryVideoControllerInfo()
        {
            String wmiClass = "Win32_VideoController";
            // The driver version is included, so updating the display driver changes the hardware
            // code.
            String[] wmiProperties = {"Name", "DriverVersion"};
            List<string> lslist = new List<string>();
            // Win32_VideoController WMI，获取显卡信息
            ManagementClass mClass = new ManagementClass(wmiClass);
            ManagementObjectCollection moc = mClass.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                string info = "";
                foreach (String requestInfo in wmiProperties)
                {
                    String pName = requestInfo.Trim();
                    object propvalue = mo[pName];
                    string propval = (propvalue == null ? "" : propvalue.ToString());
                    if (string.IsNullOrEmpty(propval) || string.IsNullOrWhiteSpace(propval))
                    {
                        propval = "";
                    }
                    else
                    {
                        propval = propval.Trim().ToLower();
                    }
                    info += pName + "=" + propval + "||";
                }
                lslist.Add(info);
            }
            lslist.Sort();
            string result = "PrimaryVideoController::";
            foreach (string s in lslist)
            {
                result += s + "**";
            }
            return result;
        }


        #endregion

        #region 工具方法


        /// <summary>
        /// 用MD5算法加密
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static string getHash(string s)
        {
            try
            {
                //创建一个MD5对象
                MD5 md5Hasher = new MD5CryptoServiceProvider();
                //实例化ASCII编码对象
                ASCIIEncoding asc = new ASCIIEncoding();
                //把字符串以字节流的形式向数组中写入信息
                byte[] bt;
                //把字符串转换成字节返回
                bt = asc.GetBytes(s);
                // ASCIIEncoding turns every non-ASCII character into '?', including those in the
                // disk and motherboard labels, before MD5 gives 16 bytes, which GetHexString turns
                // into 32 characters.
                return GetHexString(md5Hasher.ComputeHash(bt));
            }
            catch (Exception e)
            {
                // Any error shows a dialog and yields an empty code, which getHardwareCode stores
                // as empty, so the next call computes again.
                MessageBox.Show("获取Hash异常：" + e.Message);
                return "";
            }
        }

        /// <summary>
        /// 二进制转换成字符串
        /// </summary>
        /// <param name="bt"></param>
        /// <returns></returns>
        private static string GetHexString(byte[] bt)
        {
            //定义字符串用于存储二进制信息
            string s = string.Empty;
            //循环转换字节数组中每一个字节的移位和与运算
            for (int i = 0; i < bt.Length; i++)
            {
                byte b = bt[i];
                int n, d1, d2;
                //进行转化位移运算
                n = (int)b;
                // d1 holds the low nibble and d2 the high one, and the high one is written first:
                // for byte 0xAF (175), d2 = 10 gives char 10-10+65 = 'A' and d1 = 15 gives 'F', so
                // "AF".
                d1 = n & 0x0f;
                d2 = (n >> 4) & 0x0f;
                // Values 10 to 15 map to 'A' to 'F' through ASCII code 65, so the output is
                // uppercase, unlike the lowercase "x2" form used by HWMD5.
                if (d2 > 9)
                {
                    s += ((char)(d2 - 10 + 65)).ToString();
                }
                else
                {
                    s += d2.ToString();
                }
                if (d1 > 9)
                {
                    s += ((char)(d1 - 10 + 65)).ToString();
                }
                else
                {
                    s += d1.ToString();
                }
            }
            return s;
        }


        #endregion
    }
}
