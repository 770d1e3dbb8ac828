// Stand-in for Autodesk's RevitAddInUtility.dll, which ships with Revit and is not served by any
// registry: only the members that this project calls. Installed products are read from the
// registry keys HKLM\SOFTWARE\Autodesk\Revit\<year>\<product> (values ProductName,
// InstallationLocation, ProductCode).
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Autodesk.RevitAddIns
{
    public class RevitProduct
    {
        public string Name { get; internal set; }
        public string InstallLocation { get; internal set; }
        /// <summary>CommonApplicationData\Autodesk\Revit\Addins\<year>, "Unknown" for a year key that is no year.</summary>
        public string AllUsersAddInFolder { get; internal set; }
        public Guid ProductCode { get; internal set; }
    }

    public static class RevitProductUtility
    {
        private const string RevitKey = @"SOFTWARE\Autodesk\Revit";

        public static List<RevitProduct> GetAllInstalledRevitProducts()
        {
            List<RevitProduct> products = new List<RevitProduct>();
            using (RegistryKey revitKey = Registry.LocalMachine.OpenSubKey(RevitKey))
            {
                if (revitKey == null)
                {
                    return products;
                }
                foreach (string yearName in revitKey.GetSubKeyNames())
                {
                    int year;
                    string version = int.TryParse(yearName, out year) && year >= 2000 && year <= 2099 ? yearName : "Unknown";
                    using (RegistryKey yearKey = revitKey.OpenSubKey(yearName))
                    {
                        foreach (string productName in yearKey.GetSubKeyNames())
                        {
                            using (RegistryKey productKey = yearKey.OpenSubKey(productName))
                            {
                                Guid productCode;
                                Guid.TryParse(productKey.GetValue("ProductCode") as string, out productCode);
                                products.Add(new RevitProduct
                                {
                                    Name = productKey.GetValue("ProductName") as string,
                                    InstallLocation = productKey.GetValue("InstallationLocation") as string,
                                    AllUsersAddInFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "Revit", "Addins", version),
                                    ProductCode = productCode
                                });
                            }
                        }
                    }
                }
            }
            return products;
        }
    }
}
