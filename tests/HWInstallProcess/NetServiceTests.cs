/*
 * Tests the update client in HWInstallNetService against a PublishServer.Server that is fed from a
 * JSON catalog. The tests cover asking for a newer version of a product, resolving its download
 * URL, downloading several packages with progress callbacks, and sending install and update
 * reports. Every test builds its server through Server, which writes the server URL into the
 * static SoftPublishVersionRestProxy domain, so all later proxy requests go there until another
 * test assigns it again. Packages are byte arrays written under file keys into the server folder.
 * The size, hash and URL the server derives from those files are what the assertions compare
 * against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HWInstallProcess;
using HWInstallProcess.api.rest;
using Xunit;

namespace Tests.HWInstallProcess
{
    public class NetServiceTests
    {
        /// <summary>
        /// Three catalog entries: product 2 at 2.0.0 and 2.1.0, and product 3, whose lowest Revit
        /// bound "R2019" is not a plain year. No entry gives a file size, so the expected sizes
        /// follow the package bytes each test writes.
        /// </summary>
        private const string Catalog = @"[
  {""productId"": 2, ""version"": ""2.0.0"", ""title"": ""old"", ""lowestRevitVersion2Support"": ""2016"", ""highestRevitVersion2Support"": ""2018"", ""winPlatform2Support"": ""64"", ""fileKey"": ""packages/modeling-2.0.0.zip""},
  {""productId"": 2, ""version"": ""2.1.0"", ""title"": ""Modeling 2.1.0"", ""content"": ""new"", ""lowestRevitVersion2Support"": ""2019"", ""highestRevitVersion2Support"": ""2020"", ""winPlatform2Support"": ""64"", ""fileKey"": ""packages/modeling-2.1.0.zip""},
  {""productId"": 3, ""version"": ""1.0.0"", ""lowestRevitVersion2Support"": ""R2019"", ""highestRevitVersion2Support"": ""2020"", ""winPlatform2Support"": ""64"", ""fileKey"": ""packages/mep.zip""}
]";

        /// <summary>
        /// Starts a server over the catalog and assigns its URL to the static _serverDomainName, so
        /// the proxy sends every later request here. The caller owns the returned server and must
        /// dispose it.
        /// </summary>
        internal static RunningPublishServer Server(string catalog)
        {
            RunningPublishServer server = new RunningPublishServer(catalog);
            SoftPublishVersionRestProxy._serverDomainName = server.Url;
            return server;
        }

        [Fact]
        public void TheNewestVersionAboveTheLocalOneAndItsUrlAreApplied()
        {
            using (RunningPublishServer server = Server(Catalog))
            {
                // Both package files must exist on the server. Only the 2.1.0 one should be
                // chosen, and its 2000 bytes become _fileSize.
                server.Package("packages/modeling-2.0.0.zip", new byte[10]);
                server.Package("packages/modeling-2.1.0.zip", new byte[2000]);
                NewVersionInfo newVersion = new NewVersionInfo();

                // With local version 2.0.0 and an empty user, the 2.1.0 entry is newer, so the
                // call fills newVersion and returns true. ApplyDownloadUrl then works from the
                // file key this call stored.
                Assert.True(HWInstallNetService.ApplyForNewVersionFromServer(2, "2.0.0", "", newVersion));
                Assert.True(HWInstallNetService.ApplyDownloadUrl(newVersion));

                // The Revit range is the newer entry's two bounds joined by "-", not the 2016-2018
                // range of the 2.0.0 entry.
                Assert.Equal("建模大师（建筑）|2.1.0|Modeling 2.1.0|new|2019-2020|2000|packages/modeling-2.1.0.zip",
                    string.Join("|", newVersion._productName, newVersion._versionName, newVersion._applyTitle, newVersion._applyContent,
                        newVersion._minRevitVersion + "-" + newVersion._maxRevitVersion, newVersion._fileSize, newVersion._applyFileKey));
                // The hash must equal the QETag computed over the same file the server serves.
                Assert.Equal(JalviRixQETag(Path.Combine(server.Folder, "packages", "modeling-2.1.0.zip")), newVersion._applyFileHash);
                // The download URL is the server base, then /files/, then the file key.
                Assert.Equal(server.Url + "/files/packages/modeling-2.1.0.zip", newVersion._applyVersionUrl);
            }
        }

        /// <summary>
        /// global:: is needed because, inside the Tests namespace, JalviRix would otherwise bind to
        /// Tests.JalviRix.
        /// </summary>
        private static string JalviRixQETag(string file)
        {
            return global::JalviRix.common.QETag.calcETag(file);
        }

        [Fact]
        public void NoNewVersionIsAppliedForAnEmptyAnswerABadRevitBoundOrAnUnknownProduct()
        {
            using (RunningPublishServer server = Server(Catalog))
            {
                server.Package("packages/modeling-2.1.0.zip", new byte[2000]);
                server.Package("packages/mep.zip", new byte[100]);

                // Product 2 at 2.1.0: the catalog holds nothing newer, so no version is applied.
                Assert.False(HWInstallNetService.ApplyForNewVersionFromServer(2, "2.1.0", "user", new NewVersionInfo()));
                // Product 3's lowest bound "R2019" is not a year, and this alone must make the
                // entry refused, even for local version 0.0.0.
                Assert.False(HWInstallNetService.ApplyForNewVersionFromServer(3, "0.0.0", "user", new NewVersionInfo()));
                // Product 5 is absent from the catalog.
                Assert.False(HWInstallNetService.ApplyForNewVersionFromServer(5, "0.0.0", "user", new NewVersionInfo()));
                // A null info object gives false instead of throwing.
                Assert.False(HWInstallNetService.ApplyForNewVersionFromServer(2, "0.0.0", "user", null));
            }
        }

        [Fact]
        public void ProductsWhoseUrlFailsAreDropped()
        {
            using (RunningPublishServer server = Server(Catalog))
            {
                server.Package("packages/modeling-2.1.0.zip", new byte[2000]);
                // These infos carry only a product id and a file key; no version lookup is done
                // before asking for URLs.
                InstallVersionInfo modeling = new InstallVersionInfo(2);
                modeling._newVersion._applyFileKey = "packages/modeling-2.1.0.zip";
                InstallVersionInfo missing = new InstallVersionInfo(3);
                missing._newVersion._applyFileKey = "packages/none.zip";
                List<InstallVersionInfo> all = new List<InstallVersionInfo> { modeling, missing };

                // The call returns true although one key has no file on the server. A failed
                // product is removed from the list instead of failing the whole call.
                Assert.True(HWInstallNetService.ApplyDownloadUrl(all));

                // The list is changed in place, and the products that remain keep their order.
                Assert.Equal(new[] { modeling }, all);
                Assert.Null(missing._newVersion._applyVersionUrl);
            }
        }

        [Fact]
        public void DownloadFilesReportsRunningTotalsOverAllFiles()
        {
            // An empty catalog is enough, because the infos are built by hand with key, size and
            // hash.
            using (RunningPublishServer server = Server("[]"))
            {
                // Two packages of 120000 and 80000 bytes (200000 in all), with bytes cycling from
                // 0 to 255. GUID keys keep each run's file keys unique.
                List<InstallVersionInfo> all = new[] { 120000, 80000 }.Select(size =>
                {
                    string key = "packages/" + Guid.NewGuid().ToString("N") + ".zip";
                    string file = server.Package(key, Enumerable.Range(0, size).Select(i => (byte)i).ToArray());
                    InstallVersionInfo info = new InstallVersionInfo(2);
                    info._newVersion._applyFileKey = key;
                    info._newVersion._fileSize = size;
                    info._newVersion._applyFileHash = JalviRixQETag(file);
                    return info;
                }).ToList();
                // Fills _applyVersionUrl for both real packages before the product without a URL
                // is added.
                HWInstallNetService.ApplyDownloadUrl(all);
                // A product whose URL request failed (ApplyDownloadUrl leaves no URL): its download fails,
                // and the others still download.
                InstallVersionInfo noUrl = new InstallVersionInfo(3);
                noUrl._newVersion._applyFileKey = "packages/" + Guid.NewGuid().ToString("N") + ".zip";
                noUrl._newVersion._applyVersionUrl = null;
                // Inserted first, so the failing product is reached before the two that succeed.
                all.Insert(0, noUrl);
                List<long> done = new List<long>();
                List<long> totals = new List<long>();
                try
                {
                    // Each progress callback records the downloaded count and the total; the speed
                    // and remaining-time arguments are ignored.
                    InlineContext.Run(() => HWInstallNetService.DownloadFiles(all, (infos, downloaded, total, speed, remain) =>
                    {
                        done.Add(downloaded);
                        totals.Add(total);
                    }));

                    // The total stays 120000 + 80000 = 200000 on every report.
                    Assert.All(totals, total => Assert.Equal(200000, total));
                    // Seeing 120000 shows the count runs across files: the first package was
                    // complete before the second added to it.
                    Assert.Contains(120000L, done);
                    Assert.Equal(200000, done.Last());
                    // Counts never go backwards.
                    Assert.Equal(done.OrderBy(d => d), done);
                    Assert.False(File.Exists(noUrl._newVersion._downloadZipLocalPath));
                    // Every product except the failed first one is on disk with exactly its
                    // _fileSize bytes.
                    Assert.All(all.Skip(1), info => Assert.Equal(info._newVersion._fileSize, new FileInfo(info._newVersion._downloadZipLocalPath).Length));
                }
                finally
                {
                    // Removes the downloaded zips even when an assertion above fails.
                    all.ForEach(info => File.Delete(info._newVersion._downloadZipLocalPath));
                }
            }
        }

        [Fact]
        public void InstallAndUpdateReportsReachTheService()
        {
            using (RunningPublishServer server = Server("[]"))
            {
                // A new proxy uses the static domain that Server assigned.
                SoftPublishVersionRestProxy proxy = new SoftPublishVersionRestProxy();

                proxy.reportInstallClient(2, "2.1.0", "HW01");
                proxy.reportInstallClient(2, "2.1.0", "HW01", "pc-1", "10.0.0.5", "Windows 10");
                proxy.reportUpdateClient(2, "user-7", "2.1.0", "HW01");

                // The server appends one line per report, in call order, ending with method, path
                // and body. The GET lines end in a space because their body is empty.
                string[] reports = File.ReadAllLines(Path.Combine(server.Folder, "reports.log"));
                Assert.EndsWith("GET /common/reportInstallClient/2/2.1.0/HW01 ", reports[0]);
                // The six-argument overload sends a POST with a JSON body, while the four-argument
                // overload puts everything in the GET path.
                Assert.EndsWith("POST /common/reportXTInstallClient {\"productId\":2,\"version2Install\":\"2.1.0\",\"hardwareCode\":\"HW01\",\"computerName\":\"pc-1\",\"loclaIp\":\"10.0.0.5\",\"OSFullName\":\"Windows 10\"}", reports[1]);
                Assert.EndsWith("GET /common/reportUpdateClient/2/user-7/2.1.0/HW01 ", reports[2]);
            }
        }
    }
}
