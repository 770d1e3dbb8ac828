/*
 * Checks that HWRevitServer.GetIISStatus reads the state of the site named Default Web Site from
 * the XML file that IIS_SITES_FILE names: 1 when started, 0 when stopped, and -1 for any other
 * state or when only another site is listed.
 */
using System;
using System.IO;
using BelraBex;
using Xunit;

namespace Tests.BelraBex
{
    public class RevitServerTests
    {
        [Theory]
        [InlineData("Default Web Site", "Started", 1)]
        [InlineData("Default Web Site", "Stopped", 0)]
        [InlineData("Default Web Site", "Stopping", -1)]
        [InlineData("Other Site", "Started", -1)]
        public void IISStatusIsThatOfTheDefaultWebSite(string site, string state, int status)
        {
            using (ScratchFolder folder = new ScratchFolder())
            {
                string sites = folder.File("sites.xml", "<sites><site name=\"" + site + "\" state=\"" + state + "\" /></sites>");
                // Environment variables are process-wide, so the earlier value is kept and put
                // back in the finally block, even when the assertion fails.
                string before = Environment.GetEnvironmentVariable("IIS_SITES_FILE");
                Environment.SetEnvironmentVariable("IIS_SITES_FILE", sites);
                try
                {
                    Assert.Equal(status, HWRevitServer.GetIISStatus());
                }
                finally
                {
                    Environment.SetEnvironmentVariable("IIS_SITES_FILE", before);
                }
            }
        }
    }
}
