/*
 * A console tool that walks one product through the install flow. It points the static proxy host
 * at the given server, reads installed versions of product 2 from .addin files, asks the server
 * for a newer version and then a download URL, waits for the download, and installs into the given
 * folder. Exit codes: 0 done or no update, 1 wrong usage, 2 no URL, 3 download not finished within
 * five minutes, 4 install failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using HWInstallProcess;
using HWInstallProcess.api.rest;

namespace HWInstallExample
{
    /// <summary>
    /// The install flow of one product against a publishing server: the installed versions that the
    /// .addin files name, the new version and its URL, its download and its install.
    /// </summary>
    public static class Program
    {
        private const int ProductId = 2;

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: HWInstallExample.exe <server, e.g. http://127.0.0.1:8080> <install folder>");
                return 1;
            }
            // The host is a static field, so it must be set before any server call below.
            SoftPublishVersionRestProxy._serverDomainName = args[0];
            InstallVersionInfo install = new InstallVersionInfo(ProductId);
            List<InstallVersionInfo> installs = new List<InstallVersionInfo> { install };

            if (HWInstallTool.IsHaveAddinDirectory())
            {
                HWInstallTool.CheckLocalOldVersion_ByAddinFile(ProductId, install._localVersions);
            }
            Console.WriteLine("installed versions: " + install._localVersions.Count);
            foreach (ClientVersionInfo local in install._localVersions)
            {
                Console.WriteLine("  " + local._version + " in " + local._rootPath);
            }

            // The first local version found is sent to the server; with nothing installed, "0.0.0"
            // is sent.
            string localVersion = install._localVersions.Count > 0 ? install._localVersions[0]._version : "0.0.0";
            // On success the new version's details are filled into install._newVersion in place.
            bool hasNewVersion = HWInstallNetService.ApplyForNewVersionFromServer(ProductId, localVersion, "", install._newVersion);
            Console.WriteLine("new version: " + (hasNewVersion ? install._newVersion._versionName + " \"" + install._newVersion._applyTitle + "\", Revit "
                + install._newVersion._minRevitVersion + "-" + install._newVersion._maxRevitVersion + ", " + install._newVersion._fileSize + " bytes" : "none"));
            if (!hasNewVersion)
            {
                return 0;
            }
            // The list is checked for emptiness afterward, so an empty list here means no URL was
            // obtained.
            HWInstallNetService.ApplyDownloadUrl(installs);
            Console.WriteLine("download URL: " + (installs.Count > 0 ? install._newVersion._applyVersionUrl : "none"));
            if (installs.Count == 0)
            {
                return 2;
            }

            // Set only when the reported bytes reach the total. A download that stops short is
            // detected only by the five-minute timeout.
            ManualResetEventSlim downloaded = new ManualResetEventSlim();
            HWInstallNetService.DownloadFiles(installs, (infos, done, total, speed, remainTime) =>
            {
                Console.WriteLine("downloaded " + done + " of " + total + " bytes, " + speed);
                if (done >= total)
                {
                    downloaded.Set();
                }
            });
            if (!downloaded.Wait(TimeSpan.FromMinutes(5)))
            {
                Console.WriteLine("download failed");
                return 3;
            }
            Console.WriteLine("package: " + install._newVersion._downloadZipLocalPath);

            // Making the folder absolute resolves a relative argument against the current
            // directory.
            bool installed = HWInstallTool.InstallVersions(Path.GetFullPath(args[1]), installs);
            Console.WriteLine("install " + (installed ? "done" : "failed") + ": " + install._newVersion._installDestPath);
            // Directory.GetFiles throws DirectoryNotFoundException if this folder does not exist.
            foreach (string file in Directory.GetFiles(install._newVersion._installDestPath, "*", SearchOption.AllDirectories))
            {
                Console.WriteLine("  " + file);
            }
            return installed ? 0 : 4;
        }
    }
}
