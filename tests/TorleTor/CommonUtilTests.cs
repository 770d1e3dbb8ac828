/*
 * Checks the small shared helpers: the exception log under the root path, MD5 and URL encoding,
 * local address and machine name lookups, and the FIPS registry switch. Any log text or registry
 * state it changes is restored afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using TorleTor.CommonUtil;
using TorleTor.Internet;
using TorleTor.LogTool;
using TorleTor.PathTool;
using Xunit;

namespace Tests.TorleTor
{
    public class CommonUtilTests
    {
        [Fact]
        public void ExceptionLogIsAppendedUnderTheRoot()
        {
            string log = Path.Combine(HWPathUtility.GetRootPath(), "ExceptionLog.log");
            // Existing log text is kept so that only what this test appends is inspected, and so
            // the file can be put back afterwards.
            string before = File.Exists(log) ? File.ReadAllText(log) : null;
            try
            {
                HwLogTool.WriteExceptionLog("first failure");
                HwLogTool.WriteExceptionLog("second failure");

                string added = File.ReadAllText(log).Substring(before == null ? 0 : before.Length);
                // Each entry starts with a bracketed timestamp down to milliseconds, and
                // consecutive entries are separated by a blank line.
                Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \d{3}\] first failure\r?\n\r?\n\[.*\] second failure", added);
            }
            finally
            {
                if (before == null)
                {
                    File.Delete(log);
                }
                else
                {
                    File.WriteAllText(log, before);
                }
            }
        }

        [Fact]
        public void HashesEncodingAndMachineIdentity()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", HWMD5.HashString("abc"));
            // Every byte of the UTF-8 encoding is percent-encoded in lowercase hex, letters
            // included, and "中" becomes three encoded bytes.
            Assert.Equal("%61%0a%e4%b8%ad", CommonTool.UrlEncode("a\n中"));
            string[] texts = Enumerable.Range(0, 5000).Select(i => "text " + i).ToArray();
            string[] hashes = new string[texts.Length];
            // Hashing 5000 strings in parallel must match hashing them one by one, so HashString
            // must give correct results when called from several threads.
            Parallel.For(0, texts.Length, i => hashes[i] = HWMD5.HashString(texts[i]));
            Assert.Equal(texts.Select(text => HWMD5.HashString(text)), hashes);
            Assert.NotEqual("", NetUtil.getLocalIP());
            Assert.Equal(Environment.MachineName, HWHardwareCodeUtil.getComputerName());
        }

        [Fact]
        public void DisableFipsClearsAnEnabledPolicy()
        {
            using (ScratchRegistry registry = new ScratchRegistry())
            {
                using (RegistryKey key = registry.Create(@"SYSTEM\CurrentControlSet\Control\Lsa\FipsAlgorithmPolicy"))
                {
                    // The policy is switched on in the scratch registry first, so the test can see
                    // DisableFips change it to 0.
                    key.SetValue("Enabled", 1, RegistryValueKind.DWord);
                }

                HWHardwareCodeUtil.DisableFips();

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa\FipsAlgorithmPolicy"))
                {
                    Assert.Equal(0, key.GetValue("Enabled"));
                }
            }
        }
    }
}
