/*
 * Reads values from a temporary INI file and checks that a missing key, section or file each yield
 * an empty string.
 */
using System.IO;
using TorleTor.IniTool;
using Xunit;

namespace Tests.TorleTor
{
    public class IniToolTests
    {
        [Fact]
        public void ReadsKeyOfSectionAndEmptyForMissingFileSectionOrKey()
        {
            string ini = Path.GetTempFileName();
            // The same key in another section must be ignored, and the lookup must match the key
            // regardless of case and trim spaces around the name and the value.
            File.WriteAllLines(ini, new[] { "[Other]", "ServerDomain=wrong", "[ServerInfo]", " serverdomain = host.example " });
            try
            {
                Assert.Equal("host.example", IniTool.GetPrivateProfileString("ServerInfo", "ServerDomain", ini));
                Assert.Equal("", IniTool.GetPrivateProfileString("ServerInfo", "CommonServerDomain", ini));
                Assert.Equal("", IniTool.GetPrivateProfileString("Missing", "ServerDomain", ini));
                Assert.Equal("", IniTool.GetPrivateProfileString("ServerInfo", "ServerDomain", ini + ".none"));
            }
            finally
            {
                File.Delete(ini);
            }
        }
    }
}
