/*
 * Covers HWPathUtility's path and server-domain lookups and FolderHelper's copying. Lookups that
 * depend on the DLL location run inside Isolated.Run after SetDllLocation, so each case sees only
 * its own location. The copy tests build small trees in scratch folders and check which files
 * arrive.
 */
using System.IO;
using TorleTor.PathTool;
using Xunit;

namespace Tests.TorleTor
{
    public class PathToolTests
    {
        [Theory]
        [InlineData("2020")]
        [InlineData("plugins")]
        public void RootIsTheDllFolderOrItsParentForAYearFolder(string dllFolder)
        {
            using (ScratchFolder shell = new ScratchFolder())
            {
                string dll = Path.Combine(shell.Path, dllFolder, "TorleTor.dll");
                // SetDllLocation sets the location that the later lookups read, so it runs with
                // all five lookups inside Isolated.Run, and the results come back joined by "|".
                string[] paths = Isolated.Run(location =>
                {
                    HWPathUtility.SetDllLocation(location);
                    return string.Join("|", HWPathUtility.GetRootPath(), HWPathUtility.GetConfigDirectory(),
                        HWPathUtility.GetCacheDirectory(), HWPathUtility.GetTemplateDirectory(), HWPathUtility.GetDllFatherDicName());
                }, dll).Split('|');

                // A DLL in a year-named folder such as "2020" puts the root one level up, while in
                // "plugins" the root is the DLL folder itself. config, cache and template sit
                // under the root, and GetDllFatherDicName returns the DLL's folder name.
                string root = dllFolder == "2020" ? shell.Path : Path.GetDirectoryName(dll);
                Assert.Equal(new[] { root, Path.Combine(root, "config"), Path.Combine(root, "cache"), Path.Combine(root, "template"), dllFolder }, paths);
            }
        }

        [Fact]
        public void ServerDomainsComeFromServerInfoIniUnderTheRoot()
        {
            using (ScratchFolder shell = new ScratchFolder())
            {
                // The INI sits in the shell's config folder, and the DLL placed in "2019" makes
                // the shell folder the root.
                shell.File(Path.Combine("config", "ServerInfo.ini"), "[ServerInfo]\nServerDomain=http://127.0.0.1:8080\nCommonServerDomain=files.example\n");
                string domains = Isolated.Run(location =>
                {
                    HWPathUtility.SetDllLocation(location);
                    return HWPathUtility.GetServerDomainAddress() + "|" + HWPathUtility.GetCommonServerDomainAddress();
                }, Path.Combine(shell.Path, "2019", "TorleTor.dll"));

                Assert.Equal("http://127.0.0.1:8080|files.example", domains);
                // These overloads take the root path directly; the server domain overload also
                // takes a product number.
                Assert.Equal("http://127.0.0.1:8080", HWPathUtility.GetServerDomainAddress(shell.Path, 2));
                Assert.Equal("files.example", HWPathUtility.GetCommonServerDomainAddress(shell.Path));
            }
        }

        [Fact]
        public void EmptyServerDomainFallsBackByProduct()
        {
            using (ScratchFolder shell = new ScratchFolder())
            {
                // Both an empty ServerDomain and a missing CommonServerDomain fall back to fixed
                // values: product 1 gets one domain, product 6 the common server domain, and
                // product 2 an https address.
                shell.File(Path.Combine("config", "ServerInfo.ini"), "[ServerInfo]\nServerDomain=\n");

                Assert.Equal("client.library.example", HWPathUtility.GetServerDomainAddress(shell.Path, 1));
                Assert.Equal("common.server.example", HWPathUtility.GetServerDomainAddress(shell.Path, 6));
                Assert.Equal("https://client.modeling.example", HWPathUtility.GetServerDomainAddress(shell.Path, 2));
                Assert.Equal("common.server.example", HWPathUtility.GetCommonServerDomainAddress(shell.Path));
            }
        }

        [Fact]
        public void CopyFunCopiesTheTreeAndFiltersByExtension()
        {
            using (ScratchFolder source = new ScratchFolder())
            using (ScratchFolder target = new ScratchFolder())
            {
                source.File("a.DWG");
                source.File(Path.Combine("sub", "deep", "b.dwg"));
                source.File(Path.Combine("sub", "c.txt"));

                // An empty string means success. With no overwrite flag and no filter the whole
                // tree is copied, and subfolders are created as needed.
                Assert.Equal("", FolderHelper.CopyFun(source.Path, Path.Combine(target.Path, "all")));
                Assert.True(File.Exists(Path.Combine(target.Path, "all", "sub", "deep", "b.dwg")));
                Assert.True(File.Exists(Path.Combine(target.Path, "all", "sub", "c.txt")));

                // The extension filter ignores case, so ".dwg" keeps a.DWG and drops c.txt.
                Assert.Equal("", FolderHelper.CopyFun(source.Path, Path.Combine(target.Path, "dwg"), false, new[] { ".dwg" }));
                Assert.True(File.Exists(Path.Combine(target.Path, "dwg", "a.DWG")));
                Assert.True(File.Exists(Path.Combine(target.Path, "dwg", "sub", "deep", "b.dwg")));
                Assert.False(File.Exists(Path.Combine(target.Path, "dwg", "sub", "c.txt")));

                // An empty filter list copies no files at all.
                Assert.Equal("", FolderHelper.CopyFun(source.Path, Path.Combine(target.Path, "none"), false, new string[0]));
                Assert.Empty(Directory.GetFiles(Path.Combine(target.Path, "none"), "*", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void CopyFunWithoutOverwriteStopsAtAnExistingFile()
        {
            using (ScratchFolder source = new ScratchFolder())
            using (ScratchFolder target = new ScratchFolder())
            {
                source.File(Path.Combine("sub", "a.txt"), "new");
                target.File(Path.Combine("sub", "a.txt"), "old");

                // Without overwrite the copy returns a non-empty error and leaves the existing
                // file unchanged; with true it replaces the file.
                Assert.NotEqual("", FolderHelper.CopyFun(source.Path, target.Path));
                Assert.Equal("old", File.ReadAllText(Path.Combine(target.Path, "sub", "a.txt")));
                Assert.Equal("", FolderHelper.CopyFun(source.Path, target.Path, true));
                Assert.Equal("new", File.ReadAllText(Path.Combine(target.Path, "sub", "a.txt")));
            }
        }

        [Fact]
        public void CopyDirCopiesIntoAFolderCreatedWithFullControl()
        {
            using (ScratchFolder source = new ScratchFolder())
            using (ScratchFolder target = new ScratchFolder())
            {
                source.File(Path.Combine("sub", "b.txt"), "b");
                Directory.CreateDirectory(Path.Combine(source.Path, "empty"));
                string to = Path.Combine(target.Path, "made");

                // The target is created first, and CopyDir then copies into it, empty subfolders
                // included.
                HWPathUtility.CreateDirectoryWithFullControl(to);
                HWPathUtility.CopyDir(source.Path, to, false);

                Assert.Equal("b", File.ReadAllText(Path.Combine(to, "sub", "b.txt")));
                Assert.True(Directory.Exists(Path.Combine(to, "empty")));
            }
        }
    }
}
