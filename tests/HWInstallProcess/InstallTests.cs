/*
 * Drives HWInstallTool against the real file system, registry and process table. The tests install
 * a zip package built on the fly over an older version folder, write and remove shortcuts and menu
 * entries, detect Revit and its add-in folder, stop processes by name, and copy the running
 * program as the uninstaller. Every test scopes its changes with using blocks of ScratchFolder,
 * ScratchTree or ScratchRegistry. Several tests need Unix tools (/bin/sleep, chmod) and the Mono
 * layout of special folders, so they expect Mono on a Unix-like system.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using HWInstallProcess;
using Microsoft.Win32;
using Xunit;

namespace Tests.HWInstallProcess
{
    public class InstallTests
    {
        private static readonly string CommonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        /// <summary>Where the program menu folders go; the Programs folder is "" under Mono.</summary>
        private static readonly string MenuRoot = Path.Combine(Path.DirectorySeparatorChar + Environment.GetFolderPath(Environment.SpecialFolder.Programs).TrimStart(Path.DirectorySeparatorChar), "红瓦科技");

        /// <summary>
        /// Builds a package zip with version.ini (BigVersion=2.1.0) and a 2019 folder holding a
        /// TransMasterEntry.dll whose text is "dll". CreateFromDirectory leaves the content folder
        /// itself out, so these entries sit at the zip's root. The package holds no .addin
        /// manifest, and the returned NewVersionInfo points at the zip beside the content folder.
        /// </summary>
        private static NewVersionInfo Package(ScratchFolder folder)
        {
            folder.File(Path.Combine("content", "version.ini"), "[VersionInfo]\nBigVersion=2.1.0\n");
            folder.File(Path.Combine("content", "2019", "TransMasterEntry.dll"), "dll");
            string zip = Path.Combine(folder.Path, "package.zip");
            ZipFile.CreateFromDirectory(Path.Combine(folder.Path, "content"), zip);
            return new NewVersionInfo { _productName = "建模大师（建筑）", _versionName = "2.1.0", _downloadZipLocalPath = zip };
        }

        /// <summary>
        /// Installs the package over an old version folder of product 2. The folder is expected to
        /// be named from the product name plus the version cut to major.minor (2.1.0 gives V2.1),
        /// with the 2019 dll unpacked, version.ini readable there and the old folder gone. .Result
        /// blocks until the asynchronous install ends.
        /// </summary>
        [Fact]
        public void InstallVersionsRemovesTheOldVersionAndUnzipsTheNewOne()
        {
            using (ScratchTree tree = new ScratchTree())
            using (ScratchFolder work = new ScratchFolder())
            {
                tree.Expect(MenuRoot);
                InstallVersionInfo info = new InstallVersionInfo(2);
                info._newVersion = Package(work);
                // The old folder gets a product-style name because AttemptDeleteOld, as
                // OnlyOldVersionFoldersOfTheProductsAreDeleted shows, keeps folders that are not
                // named like a product.
                string old = work.File(Path.Combine("建模大师V2.0", "old.dll"));
                info._localVersions.Add(new ClientVersionInfo { _productId = 2, _rootPath = Path.GetDirectoryName(old), _addInId = InstalledVersionTests.ModelingAddInId });
                string dest = Path.Combine(work.Path, "dest");

                // The package has no .addin file to register, so no product counts as installed.
                Assert.False(HWInstallTool.InstallVersionsAsync(dest, new List<InstallVersionInfo> { info }).Result);

                Assert.Equal(Path.Combine(dest, "建模大师（建筑）V2.1"), info._newVersion._installDestPath);
                Assert.Equal("dll", File.ReadAllText(Path.Combine(info._newVersion._installDestPath, "2019", "TransMasterEntry.dll")));
                Assert.Equal("2.1.0", HWInstallTool.GetProductVersion(info._newVersion._installDestPath));
                Assert.False(Directory.Exists(Path.GetDirectoryName(old)));
            }
        }

        /// <summary>
        /// The package path names a zip that was never written, so the install must fail. The
        /// synchronous InstallVersions is expected to return false and leave the old version's file
        /// in place, so an old folder stays when the unpack fails.
        /// </summary>
        [Fact]
        public void AFailedInstallKeepsTheOldVersionAndReportsTheFailure()
        {
            using (ScratchTree tree = new ScratchTree())
            using (ScratchFolder work = new ScratchFolder())
            {
                tree.Expect(MenuRoot);
                InstallVersionInfo info = new InstallVersionInfo(2);
                info._newVersion = new NewVersionInfo { _productName = "建模大师（建筑）", _versionName = "2.1.0", _downloadZipLocalPath = Path.Combine(work.Path, "missing.zip") };
                string old = work.File(Path.Combine("建模大师V2.0", "old.dll"));
                info._localVersions.Add(new ClientVersionInfo { _productId = 2, _rootPath = Path.GetDirectoryName(old), _addInId = InstalledVersionTests.ModelingAddInId });

                Assert.False(HWInstallTool.InstallVersions(Path.Combine(work.Path, "dest"), new List<InstallVersionInfo> { info }));

                Assert.True(File.Exists(old));
            }
        }

        /// <summary>
        /// The same NewVersionInfo is installed twice into one destination, and both installs are
        /// expected to succeed. The second lands in a folder with _1 appended instead of
        /// overwriting the first, and _installDestPath names that second folder afterwards. A
        /// missing zip gives false.
        /// </summary>
        [Fact]
        public void ASecondInstallOfTheSameVersionGetsANumberedFolder()
        {
            using (ScratchFolder work = new ScratchFolder())
            {
                NewVersionInfo newVersion = Package(work);
                string dest = Path.Combine(work.Path, "dest");

                Assert.True(HWInstallTool.InstallNewVersion(dest, newVersion));
                Assert.True(HWInstallTool.InstallNewVersion(dest, newVersion));

                Assert.Equal(Path.Combine(dest, "建模大师（建筑）V2.1_1"), newVersion._installDestPath);
                Assert.False(HWInstallTool.InstallNewVersion(dest, new NewVersionInfo { _downloadZipLocalPath = Path.Combine(work.Path, "none.zip") }));
            }
        }

        /// <summary>
        /// Of two old roots, only the one named like a product folder is expected to be deleted.
        /// AttemptDeleteOld still returns true although the other folder was kept, so a skipped
        /// folder does not count as a failure.
        /// </summary>
        [Fact]
        public void OnlyOldVersionFoldersOfTheProductsAreDeleted()
        {
            using (ScratchFolder work = new ScratchFolder())
            {
                string product = work.File(Path.Combine("族库大师V1.0", "a.dll"));
                string other = work.File(Path.Combine("OtherV1.0", "a.dll"));

                Assert.True(HWInstallTool.AttemptDeleteOld(new List<ClientVersionInfo>
                {
                    new ClientVersionInfo { _rootPath = Path.GetDirectoryName(product) },
                    new ClientVersionInfo { _rootPath = Path.GetDirectoryName(other) }
                }));

                Assert.False(File.Exists(product));
                Assert.True(File.Exists(other));
            }
        }

        /// <summary>
        /// False is expected, with no file written, while there is no old root, and while the only
        /// old root is the new install folder in upper case. On a case-sensitive file system that
        /// is a different path, so the test expects paths to be compared without regard to case.
        /// With a real old folder, install.task in the new folder holds the UTF-8 bytes of the
        /// prefix, the old path and $$$ in reverse byte order, which the assertion undoes with
        /// Reverse.
        /// </summary>
        [Fact]
        public void TheDeleteTaskFileNamesTheOldFolderInReversedBytes()
        {
            using (ScratchFolder work = new ScratchFolder())
            {
                string old = Directory.CreateDirectory(Path.Combine(work.Path, "old")).FullName;
                InstallVersionInfo info = new InstallVersionInfo(2);
                info._newVersion._installDestPath = Directory.CreateDirectory(Path.Combine(work.Path, "new")).FullName;

                Assert.False(HWInstallTool.CreateDeleteTaskFile(info));
                info._localVersions.Add(new ClientVersionInfo { _rootPath = info._newVersion._installDestPath.ToUpper() });
                Assert.False(HWInstallTool.CreateDeleteTaskFile(info));
                Assert.False(File.Exists(Path.Combine(info._newVersion._installDestPath, "install.task")));
                info._localVersions[0]._rootPath = old;
                Assert.True(HWInstallTool.CreateDeleteTaskFile(info));

                byte[] task = File.ReadAllBytes(Path.Combine(info._newVersion._installDestPath, "install.task"));
                Assert.Equal("删除=" + old + "$$$", Encoding.UTF8.GetString(task.Reverse().ToArray()));
            }
        }

        /// <summary>
        /// The assertions read the .lnk files back as Key=Value text lines. The library (product 1)
        /// has no product name, so its shortcut's file name, web target, icon under Image and
        /// WindowStyle=1 must come from the id and the install path. The client (product 6) gets a
        /// desktop shortcut to HWBuildingMaster.exe and a menu folder with an uninstall shortcut
        /// whose arguments are uninstall 6. The delete calls are expected to leave no .lnk on the
        /// desktop and to remove the menu folder.
        /// </summary>
        [Fact]
        public void ShortcutsGoOnTheDesktopAndInTheProgramMenu()
        {
            using (ScratchTree tree = new ScratchTree())
            {
                string desktop = tree.Create(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                tree.Expect(MenuRoot);
                NewVersionInfo library = new NewVersionInfo { _installDestPath = "/opt/library" };
                NewVersionInfo client = new NewVersionInfo { _productName = "建模大师（客户端）", _installDestPath = "/opt/client" };

                HWInstallTool.CreateDesktopShortCut(1, library);
                HWInstallTool.CreateDesktopShortCut(6, client);
                HWInstallTool.CreateProgramMenu(6, client);

                Assert.Equal(new[] { "TargetPath=http://www.familylibrary.example/", "Arguments=", "WorkingDirectory=/opt/library", "IconLocation=" + Path.Combine("/opt/library", "Image", "zuku.ico"), "WindowStyle=1" },
                    File.ReadAllLines(Path.Combine(desktop, "族库大师（网页端）.lnk")));
                Assert.Contains("TargetPath=" + Path.Combine("/opt/client", "HWBuildingMaster.exe"), File.ReadAllLines(Path.Combine(desktop, "建模大师2018.lnk")));
                Assert.Contains("Arguments=uninstall 6", File.ReadAllLines(Path.Combine(MenuRoot, "建模大师（客户端）", "卸载.lnk")));
                Assert.True(File.Exists(Path.Combine(MenuRoot, "建模大师（客户端）", "建模大师2018.lnk")));

                HWInstallTool.DeleteDesktopShortCut(1);
                HWInstallTool.DeleteDesktopShortCut(6);
                HWInstallTool.DeleteProgramMenu(6);

                Assert.Empty(Directory.GetFiles(desktop, "*.lnk"));
                Assert.False(Directory.Exists(Path.Combine(MenuRoot, "建模大师（客户端）")));
            }
        }

        /// <summary>
        /// Both checks are expected to be false at first. They turn true once a product key under
        /// the 2019 year key has a ProductName value and the Addins folder exists.
        /// </summary>
        [Fact]
        public void RevitAndAddInFolderArePresentOnlyWhenInstalled()
        {
            using (ScratchTree tree = new ScratchTree(InstalledVersionTests.AddinsFolder))
            using (ScratchRegistry registry = new ScratchRegistry(@"SOFTWARE\Autodesk\Revit"))
            {
                Assert.False(HWInstallTool.IsInstallRevit());
                Assert.False(HWInstallTool.IsHaveAddinDirectory());

                using (RegistryKey revit = registry.Create(@"SOFTWARE\Autodesk\Revit\2019\REVIT-05:0804"))
                {
                    revit.SetValue("ProductName", "Autodesk Revit 2019");
                }
                tree.Create(InstalledVersionTests.AddinsFolder);

                Assert.True(HWInstallTool.IsInstallRevit());
                Assert.True(HWInstallTool.IsHaveAddinDirectory());
            }
        }

        /// <summary>
        /// Starts a copy of /bin/sleep under the given file name, so that a process with that name
        /// shows up in process scans. chmod makes the copy executable. The 30-second sleep outlasts
        /// the test, and the finally block below kills it.
        /// </summary>
        private static Process Fake(ScratchFolder folder, string name)
        {
            string program = Path.Combine(folder.Path, name);
            File.Copy("/bin/sleep", program);
            Process.Start("chmod", "+x " + program).WaitForExit();
            return Process.Start(program, "30");
        }

        /// <summary>
        /// IsRevitRunning must be false before the fakes start, so the test also fails if a process
        /// named revit is already running on the machine. Each stop call is expected to end its own
        /// process, while revit must survive both.
        /// </summary>
        [Fact]
        public void RunningProcessesAreFoundAndStoppedByName()
        {
            using (ScratchFolder folder = new ScratchFolder())
            {
                Assert.False(HWInstallTool.IsRevitRunning());
                using (Process revit = Fake(folder, "revit"))
                using (Process master = Fake(folder, "hwbuildingmaster"))
                using (Process oldMaster = Fake(folder, "hwbuildingmaster4jd"))
                {
                    try
                    {
                        Assert.True(HWInstallTool.IsRevitRunning());
                        HWInstallTool.TryStopBuildMasterProcess();
                        // Mono reads a listed process's name lazily: let the killed one go before the next scan.
                        Assert.True(master.WaitForExit(5000));
                        HWInstallTool.TryStopOldBuildMasterProcess();
                        Assert.True(oldMaster.WaitForExit(5000));
                        Assert.False(revit.HasExited);
                    }
                    finally
                    {
                        // Kills every fake that is still running, so a failed assertion leaves no
                        // sleep processes behind.
                        foreach (Process process in new[] { revit, master, oldMaster }.Where(p => !p.HasExited))
                        {
                            process.Kill();
                            process.WaitForExit();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// CopySelfToAppDirectory is expected to place uninstall.exe in the install folder under
        /// GaltaRiaProgram in common application data. The copy is checked only by its length
        /// against the file of the current process's main module.
        /// </summary>
        [Fact]
        public void TheInstallerCopiesItselfAsTheUninstaller()
        {
            using (ScratchTree tree = new ScratchTree())
            {
                tree.Expect(Path.Combine(CommonData, "GaltaRiaProgram"));

                HWInstallTool.CopySelfToAppDirectory();

                Assert.Equal(new FileInfo(Process.GetCurrentProcess().MainModule.FileName).Length,
                    new FileInfo(Path.Combine(CommonData, "GaltaRiaProgram", "install", "uninstall.exe")).Length);
            }
        }
    }
}
