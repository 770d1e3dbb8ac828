/*
 * Checks how HWInstallTool finds installed product versions through Revit .addin manifests in the
 * all-users Addins folder. It covers matching a product by AddInId, deriving the product root from
 * the entry dll path, reading the version from version.ini and server names from config, and
 * reading and writing manifest values. AddIn builds the minimal manifests that these tests drop
 * into per-year folders, and the constants here are shared with InstallTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HWInstallProcess;
using Xunit;

namespace Tests.HWInstallProcess
{
    public class InstalledVersionTests
    {
        /// <summary>
        /// The AddInId that the tests expect HWInstallTool to recognise as product 2; product 99
        /// matches nothing.
        /// </summary>
        internal const string ModelingAddInId = "dc5dd146-915a-4469-9d92-366994cdba11";

        /// <summary>
        /// Parent of the per-year add-in folders. It is the same path that the RevitProductUtility
        /// stub gives as AllUsersAddInFolder, without the year.
        /// </summary>
        internal static readonly string AddinsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "Revit", "Addins");

        /// <summary>
        /// Builds a manifest with one AddIn element. assembly and addInId are inserted without XML
        /// escaping, so they must not contain &amp;, &lt; or &gt;. Assembly and AddInId are child
        /// elements, and the tests expect GetAddInAttributeValue to read them by those names.
        /// </summary>
        internal static string AddIn(string assembly, string addInId)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<RevitAddIns>\n  <AddIn Type=\"Application\">\n    <Name>Entry</Name>\n"
                + "    <Assembly>" + assembly + "</Assembly>\n    <AddInId>" + addInId + "</AddInId>\n  </AddIn>\n</RevitAddIns>\n";
        }

        /// <summary>
        /// Two manifests point at dlls under the same root: one in 2019 with the id upper-cased and
        /// one in 2020 in lower case. A third manifest, with a random id, points at the 2020 dll.
        /// One entry is expected, because the id matches without regard to case, each root is
        /// listed once and product 99 adds nothing. Either dll may become _entryDllPath, since
        /// folder enumeration order is not fixed.
        /// </summary>
        [Fact]
        public void OldVersionsAreFoundByTheAddInIdOfTheProductOncePerRoot()
        {
            using (ScratchTree tree = new ScratchTree(AddinsFolder))
            using (ScratchFolder install = new ScratchFolder())
            {
                string root = Path.Combine(install.Path, "建模大师V2.0");
                install.File(Path.Combine("建模大师V2.0", "version.ini"), "[VersionInfo]\nBigVersion=2.0.5\n");
                string dll2019 = install.File(Path.Combine("建模大师V2.0", "2019", "TransMasterEntry.dll"));
                string dll2020 = install.File(Path.Combine("建模大师V2.0", "2020", "TransMasterEntry.dll"));
                File.WriteAllText(Path.Combine(tree.Create(Path.Combine(AddinsFolder, "2019")), "modeling.addin"), AddIn(dll2019, ModelingAddInId.ToUpper()));
                File.WriteAllText(Path.Combine(tree.Create(Path.Combine(AddinsFolder, "2020")), "modeling.addin"), AddIn(dll2020, ModelingAddInId));
                File.WriteAllText(Path.Combine(AddinsFolder, "2020", "other.addin"), AddIn(dll2020, Guid.NewGuid().ToString()));
                List<ClientVersionInfo> found = new List<ClientVersionInfo>();

                HWInstallTool.CheckLocalOldVersion_ByAddinFile(2, found);
                HWInstallTool.CheckLocalOldVersion_ByAddinFile(99, found);

                ClientVersionInfo info = Assert.Single(found);
                Assert.Equal(root, info._rootPath);
                Assert.Equal("2.0.5", info._version);
                Assert.Equal(ModelingAddInId, info._addInId);
                Assert.Contains(info._entryDllPath, new[] { dll2019, dll2020 });
            }
        }

        /// <summary>
        /// With no version.ini the version is expected to be 1.0.0. CommonServerDomain from
        /// config/ServerInfo.ini is expected in _commonServer, while _domainServer keeps a built-in
        /// default. The root is install.Path because the dll sits in the year folder 2019. Limited
        /// to the 2018 folder, whose manifest names a dll that does not exist, the lookup is
        /// expected to give null.
        /// </summary>
        [Fact]
        public void AValidVersionNeedsItsEntryDllAndCarriesItsServers()
        {
            using (ScratchTree tree = new ScratchTree(AddinsFolder))
            using (ScratchFolder install = new ScratchFolder())
            {
                install.File(Path.Combine("config", "ServerInfo.ini"), "[ServerInfo]\nCommonServerDomain=files.example\n");
                string dll = install.File(Path.Combine("2019", "TransMasterEntry.dll"));
                string year2019 = tree.Create(Path.Combine(AddinsFolder, "2019"));
                string year2018 = tree.Create(Path.Combine(AddinsFolder, "2018"));
                File.WriteAllText(Path.Combine(year2019, "modeling.addin"), AddIn(dll, ModelingAddInId));
                File.WriteAllText(Path.Combine(year2018, "modeling.addin"), AddIn(Path.Combine(install.Path, "2018", "missing.dll"), ModelingAddInId));

                ClientVersionInfo info = HWInstallTool.GetLocalValidVersionByAddin(2, ModelingAddInId);

                Assert.Equal(install.Path, info._rootPath);
                Assert.Equal("1.0.0", info._version);
                Assert.Equal("files.example", info._commonServer);
                Assert.Equal("https://client.modeling.example", info._domainServer);
                Assert.Null(HWInstallTool.GetLocalValidVersionByAddin(2, ModelingAddInId, year2018));
            }
        }

        /// <summary>
        /// A dll in a year-named folder gives the folder above it (/opt/product/2019/Entry.dll
        /// gives /opt/product). Any other folder name is kept as the root (/opt/product/bin).
        /// </summary>
        [Fact]
        public void RootIsTheDllFolderOrItsParentForAYearFolder()
        {
            Assert.Equal(Path.Combine("/opt", "product"), HWInstallTool.GetRootPathFromEntryDllPath(Path.Combine("/opt", "product", "2019", "Entry.dll")));
            Assert.Equal(Path.Combine("/opt", "product", "bin"), HWInstallTool.GetRootPathFromEntryDllPath(Path.Combine("/opt", "product", "bin", "Entry.dll")));
        }

        /// <summary>
        /// Expects 1.0.0 both when version.ini is missing and when BigVersion is empty. root.File
        /// rewrites the same file between the checks.
        /// </summary>
        [Fact]
        public void ProductVersionFallsBackTo100()
        {
            using (ScratchFolder root = new ScratchFolder())
            {
                Assert.Equal("1.0.0", HWInstallTool.GetProductVersion(root.Path));
                root.File("version.ini", "[VersionInfo]\nBigVersion=\n");
                Assert.Equal("1.0.0", HWInstallTool.GetProductVersion(root.Path));
                root.File("version.ini", "[VersionInfo]\nBigVersion=3.1.2\n");
                Assert.Equal("3.1.2", HWInstallTool.GetProductVersion(root.Path));
            }
        }

        /// <summary>
        /// Set is expected to work only on elements that already exist. A missing element reads as
        /// "" and cannot be set, because no element is added. A malformed file reads as "" and
        /// fails to set instead of throwing, and a missing file also reads as "".
        /// </summary>
        [Fact]
        public void AddInAttributesAreReadAndWritten()
        {
            using (ScratchFolder folder = new ScratchFolder())
            {
                string addin = folder.File("modeling.addin", AddIn("old.dll", ModelingAddInId));
                string broken = folder.File("broken.addin", "<RevitAddIns>");

                Assert.Equal("old.dll", HWInstallTool.GetAddInAttributeValue(addin, "Assembly"));
                Assert.True(HWInstallTool.SetAddInAttrValue(addin, "Assembly", "/opt/new.dll"));
                Assert.Equal("/opt/new.dll", HWInstallTool.GetAddInAttributeValue(addin, "Assembly"));
                Assert.Equal(ModelingAddInId, HWInstallTool.GetAddInAttributeValue(addin, "AddInId"));

                Assert.Equal("", HWInstallTool.GetAddInAttributeValue(addin, "VendorId"));
                Assert.False(HWInstallTool.SetAddInAttrValue(addin, "VendorId", "x"));
                Assert.Equal("", HWInstallTool.GetAddInAttributeValue(broken, "Assembly"));
                Assert.False(HWInstallTool.SetAddInAttrValue(broken, "Assembly", "x"));
                Assert.Equal("", HWInstallTool.GetAddInAttributeValue(addin + ".missing", "Assembly"));
            }
        }
    }
}
