// Stand-in for the publishing service and file host: `mono PublishServer.exe <catalogFolder> <port>`.
using System;
using System.Threading;

namespace PublishServer
{
    /// <summary>
    /// Serves the catalog folder on the given port until the process is stopped.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[1], out port))
            {
                Console.WriteLine("usage: PublishServer.exe <catalogFolder> <port>");
                return 1;
            }
            using (Server server = new Server(args[0], port))
            {
                server.Start();
                Console.WriteLine("serving " + server.CatalogFolder + " on " + server.BaseUrl);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
