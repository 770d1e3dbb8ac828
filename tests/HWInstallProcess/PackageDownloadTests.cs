/*
 * Tests the four package download services from XTPackageDownloadServerFactory against a server
 * whose catalog is built from a map of product ids to versions. Download asks each service for its
 * packages and records the last count its DownloadEvent reported. The test then checks which
 * products were chosen, the total size and the bytes on disk. Every downloaded file is collected
 * and deleted at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using HWInstallProcess;
using HWInstallProcess.api.bean;
using Xunit;

namespace Tests.HWInstallProcess
{
    public class PackageDownloadTests
    {
        /// <summary>
        /// Package sizes are 1000 * (id % 7 + 1) bytes, so ids 10, 11, 12 and 82019 give 4000,
        /// 5000, 6000 and 1000 (82019 is 7 * 11717). The tag puts a per-run name into every file
        /// key.
        /// </summary>
        private static RunningPublishServer Server(Dictionary<int, string> versions, string tag)
        {
            RunningPublishServer server = new RunningPublishServer("[" + string.Join(",", versions.Select(product =>
                "{\"productId\": " + product.Key + ", \"version\": \"" + product.Value + "\", \"content\": \"product " + product.Key + "\", \"winPlatform2Support\": \"64\", \"fileKey\": \"packages/" + tag + "-" + product.Key + ".zip\"}")) + "]");
            foreach (int product in versions.Keys)
            {
                server.Package("packages/" + tag + "-" + product + ".zip", new byte[1000 * (product % 7 + 1)]);
            }
            return server;
        }

        /// <summary>Downloads the packages of the service and returns them with the last DownloadEvent count.</summary>
        private static List<Tuple<int, SoftPublishVersionInfo, string>> Download(IProductPackageDownload service, out long lastReported)
        {
            // Stays -1 if the event never fires, which keeps "no report" distinct from a report of
            // zero.
            long last = -1;
            service.DownloadEvent += (downloaded, speed) => last = downloaded;
            Task<List<Tuple<int, SoftPublishVersionInfo, string>>> download = null;
            // DownloadPackage is started inside InlineContext.Run; the next line's Result blocks
            // until the task ends.
            InlineContext.Run(() => download = service.DownloadPackage());
            List<Tuple<int, SoftPublishVersionInfo, string>> packages = download.Result;
            // Read after Result returns, when the download task has finished.
            lastReported = last;
            return packages;
        }

        private static void Delete(IEnumerable<Tuple<int, SoftPublishVersionInfo, string>> packages)
        {
            foreach (var package in packages)
            {
                File.Delete(package.Item3);
            }
        }

        [Fact]
        public void EachServiceAsksForItsProductsAndDownloadsThem()
        {
            string tag = Guid.NewGuid().ToString("N");
            using (RunningPublishServer server = Server(new Dictionary<int, string> { { 10, "2019.1.0" }, { 11, "3.0.0" }, { 12, "1.2.0" }, { 82019, "1.0.1" } }, tag))
            {
                XTPackageDownloadServerFactory factory = XTPackageDownloadServerFactory.Instance;
                List<Tuple<int, SoftPublishVersionInfo, string>> all = new List<Tuple<int, SoftPublishVersionInfo, string>>();
                try
                {
                    long reported;
                    // The client service picks product 11 alone, so it reports version 3.0.0 and
                    // size 5000, and 5000 is also the last count reported.
                    IProductPackageDownload client = factory.GetService("", server.Url);
                    all.AddRange(Download(client, out reported));
                    Assert.Equal("3.0.0|product 11|5000|5000", client.Version + "|" + client.Comment + "|" + client.ProductSize + "|" + reported);

                    // The Revit 2019 server service takes three products, returned in the order
                    // 10, 82019, 12, for 4000 + 1000 + 6000 = 11000 bytes.
                    IProductPackageDownload revitServer = factory.GetService(2019, "user-1", server.Url);
                    List<Tuple<int, SoftPublishVersionInfo, string>> serverPackages = Download(revitServer, out reported);
                    all.AddRange(serverPackages);
                    Assert.Equal(new[] { 10, 82019, 12 }, serverPackages.Select(p => p.Item1));
                    Assert.Equal(4000 + 1000 + 6000, revitServer.ProductSize);
                    Assert.Equal(revitServer.ProductSize, reported);
                    // A service covering several products has no single Version, so reading it
                    // throws.
                    Assert.Throws<NotSupportedException>(() => revitServer.Version);

                    IProductPackageDownload manager = factory.GetModelServerMgrService("", server.Url);
                    all.AddRange(Download(manager, out reported));
                    Assert.Equal("1.2.0|6000", manager.Version + "|" + reported);

                    // The model control service for 2019 takes only product 82019, the 1000-byte
                    // package.
                    IProductPackageDownload control = factory.GetModelControlServerService(2019, "", server.Url);
                    List<Tuple<int, SoftPublishVersionInfo, string>> controlPackages = Download(control, out reported);
                    all.AddRange(controlPackages);
                    Assert.Equal(82019, controlPackages.Single().Item1);
                    Assert.Equal("1.0.1|1000", control.Version + "|" + reported);

                    // Each downloaded file must have the fileSize that its package info reports.
                    Assert.All(all, package => Assert.Equal(package.Item2.fileSize, new FileInfo(package.Item3).Length));
                }
                finally
                {
                    Delete(all);
                }
            }
        }
    }
}
