/*
 * Tests RevitTool's registry-based product lookup, running-process search, open-file check, backup
 * file handling and time text. It also covers reading the build year from a structured storage
 * file and the CAD version from a drawing header. Registry keys go into a scratch registry and
 * files into scratch folders, and the one process started is killed before the test ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using OpenMcdf;
using TorleTor.OpenRevitOleStorage.StructuredStorage;
using TorleTor.RevitTool;
using Xunit;

namespace Tests.TorleTor
{
    public class RevitToolTests
    {
        /// <summary>
        /// Base registry path under which each year's product keys are created.
        /// </summary>
        private const string RevitKey = @"SOFTWARE\Autodesk\Revit\";

        [Fact]
        public void ProductsTakeTheirYearFromNameAddInFolderOrProductCode()
        {
            using (ScratchRegistry registry = new ScratchRegistry(@"SOFTWARE\Autodesk\Revit"))
            {
                // This entry has a year in its product name, and the result keeps that name
                // unchanged.
                using (RegistryKey byName = registry.Create(RevitKey + @"2019\REVIT-05:0409"))
                {
                    byName.SetValue("ProductName", "Autodesk Revit 2019");
                    byName.SetValue("InstallationLocation", "/opt/revit2019/");
                }
                // This entry has no year in its name and no location or product code, and the
                // expected result leaves it out.
                using (RegistryKey noYearInName = registry.Create(RevitKey + @"2018\REVIT-05:0409"))
                {
                    noYearInName.SetValue("ProductName", "Autodesk Revit");
                }
                // With no product name, the year comes from the installation folder, and the name
                // becomes "Revit" plus that year.
                using (RegistryKey byFolder = registry.Create(RevitKey + @"2020\REVIT-05:0804"))
                {
                    byFolder.SetValue("InstallationLocation", "/opt/revit2020/");
                }
                // This entry has only a product code. The expected list shows it as a 2021 product
                // with the 2021 location, which is why that line appears twice.
                using (RegistryKey byCode = registry.Create(RevitKey + @"Unknown\REVIT-00:0000"))
                {
                    byCode.SetValue("ProductCode", "7346b4a0-2100-0510-0000-705c0d862004");
                }
                using (RegistryKey codeLocation = registry.Create(RevitKey + @"2021\REVIT-05:0804"))
                {
                    codeLocation.SetValue("InstallationLocation", "/opt/revit2021/");
                }

                // GetRevitProductInfo is asked for "2021" inside Isolated.Run, and the sorted
                // product list is joined into one string for comparison.
                string products = Isolated.Run(version =>
                {
                    RevitProductInfo info = RevitTool.GetRevitProductInfo(version);
                    return string.Join(";", RevitTool.GetAllRevitProducts().Select(p => p.Name + "|" + p.Version + "|" + p.InstallLocation).OrderBy(p => p))
                        + " found " + info.Name;
                }, "2021");

                Assert.Equal("Autodesk Revit 2019|2019|/opt/revit2019/;Revit 2020|2020|/opt/revit2020/;"
                    + "Revit 2021|2021|/opt/revit2021/;Revit 2021|2021|/opt/revit2021/ found Revit 2021", products);
            }
        }

        [Fact]
        public void RunningRevitIsFoundByProcessName()
        {
            using (ScratchFolder folder = new ScratchFolder())
            {
                string revit = Path.Combine(folder.Path, "revit");
                // A copy of sleep named after the process name the lookup searches for; it runs
                // for 30 seconds unless killed.
                File.Copy("/bin/sleep", revit);
                Process.Start("chmod", "+x " + revit).WaitForExit();
                using (Process process = Process.Start(revit, "30"))
                {
                    try
                    {
                        Assert.Contains(RevitTool.GetAllRunningRevit(), p => p.Id == process.Id);
                        // Its major version (0 here) is no match for 2021, which only contains it.
                        Assert.Null(RevitTool.GetRunningRevit("2021"));
                    }
                    finally
                    {
                        // Killing and waiting in finally ensures the process never outlives the
                        // test.
                        process.Kill();
                        process.WaitForExit();
                    }
                }
            }
        }

        [Fact]
        public void AFreeFileIsNotOpenedAndAMissingOneCountsAsOpened()
        {
            using (ScratchFolder folder = new ScratchFolder())
            {
                string project = folder.File("proj.rvt");

                // A file that nothing holds open counts as not opened, while a missing file counts
                // as opened.
                Assert.False(RevitTool.IsFileHasBeenOpend(project));
                Assert.True(RevitTool.IsFileHasBeenOpend(project + ".missing"));
            }
        }

        [Fact]
        public void NewestBackupHasTheHighestFourDigitNumber()
        {
            using (ScratchFolder folder = new ScratchFolder())
            {
                string project = folder.File("proj.rvt");
                folder.File("proj.0001.rvt");
                string newest = folder.File("proj.0012.rvt");
                folder.File("proj.12345.rvt");
                folder.File("other.0099.rvt");
                folder.File("proj.0077.rfa");
                string copy = folder.File("proj.copy.rvt");

                // Only names made of the project name, a dot, exactly four digits and the same
                // extension count as backups. The five-digit number, the other project, the other
                // extension and the "copy" file are ignored, leaving 0012 as the highest.
                Assert.Equal(newest, RevitTool.SearchNewestRevitBackFile(project));
                // After the newest backup is deleted, the next highest becomes the newest. A
                // project with no backups gives an empty string, and files that are not backups
                // are left alone.
                RevitTool.DeleteLastRevitBackFile(project);
                Assert.False(File.Exists(newest));
                Assert.Equal(Path.Combine(folder.Path, "proj.0001.rvt"), RevitTool.SearchNewestRevitBackFile(project));
                Assert.Equal("", RevitTool.SearchNewestRevitBackFile(Path.Combine(folder.Path, "none.rvt")));
                Assert.True(File.Exists(copy));
            }
        }

        [Fact]
        public void TimeStringHasHoursMinutesOrSeconds()
        {
            // Once hours are present, zero minutes is still written; below an hour the hours are
            // omitted, and below a minute only seconds remain.
            Assert.Equal("1小时0分钟5秒", RevitTool.GetTimeString(3605));
            Assert.Equal("2分钟3秒", RevitTool.GetTimeString(123));
            Assert.Equal("59秒", RevitTool.GetTimeString(59));
        }

        [Fact]
        public void BuildVersionIsTheYearInBasicFileInfo()
        {
            using (ScratchFolder folder = new ScratchFolder())
            {
                string project = Path.Combine(folder.Path, "proj.rvt");
                string other = Path.Combine(folder.Path, "other.rvt");
                using (RootStorage root = RootStorage.Create(project))
                using (CfbStream stream = root.CreateStream("BasicFileInfo"))
                {
                    // The stream holds UTF-16 text, and the expected result is the year from its
                    // Format line.
                    byte[] text = System.Text.Encoding.Unicode.GetBytes("\u0004Worksharing: Not enabled\r\nFormat: 2019\r\nBuild: 20180806_1515(x64)");
                    stream.Write(text, 0, text.Length);
                }
                using (RootStorage root = RootStorage.Create(other))
                using (root.CreateStream("Contents"))
                {
                }

                Assert.Equal("2019", StructuredStorageUtils.GetRevitBuidVersion(project));
                // A storage file without a BasicFileInfo stream and a plain file that is not a
                // storage file both give null.
                Assert.Null(StructuredStorageUtils.GetRevitBuidVersion(other));
                Assert.Null(StructuredStorageUtils.GetRevitBuidVersion(folder.File("plain.rvt")));
            }
        }

        [Fact]
        public void CadVersionComesFromTheDrawingHeader()
        {
            using (ScratchFolder folder = new ScratchFolder())
            {
                // The version comes from the six-character header code, and trailing bytes do not
                // matter. A header shorter than six characters gives null, and so does a code not
                // in the table.
                Assert.Equal("AutoCAD 2018", CADTool.GetCADVersion(folder.File("a.dwg", "AC1032\0\0")));
                Assert.Equal("AutoCAD 2000", CADTool.GetCADVersion(folder.File("b.dwg", "AC1015")));
                Assert.Null(CADTool.GetCADVersion(folder.File("c.dwg", "AC10")));
                Assert.Null(CADTool.GetCADVersion(folder.File("d.dwg", "AC1009")));
            }
        }
    }
}
