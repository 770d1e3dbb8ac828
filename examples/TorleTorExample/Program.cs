using System;
using TorleTor.PathTool;
using TorleTor.RevitTool;

namespace TorleTorExample
{
    /// <summary>
    /// Uses TorleTor as a Revit add-in would: its folders and server settings, the installed Revit
    /// products, the newest backup of a project and the AutoCAD version of a drawing.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: TorleTorExample.exe <project.rvt> <drawing.dwg>");
                return 1;
            }
            Console.WriteLine("root folder:          " + HWPathUtility.GetRootPath());
            Console.WriteLine("config folder:        " + HWPathUtility.GetConfigDirectory());
            Console.WriteLine("server domain:        " + HWPathUtility.GetServerDomainAddress());
            Console.WriteLine("common server domain: " + HWPathUtility.GetCommonServerDomainAddress());
            foreach (RevitProductInfo product in RevitTool.GetAllRevitProducts())
            {
                Console.WriteLine("installed:            " + product.Name + " (" + product.Version + ") in " + product.InstallLocation);
            }
            Console.WriteLine("newest backup:        " + RevitTool.SearchNewestRevitBackFile(args[0]));
            Console.WriteLine("AutoCAD version:      " + CADTool.GetCADVersion(args[1]));
            return 0;
        }
    }
}
