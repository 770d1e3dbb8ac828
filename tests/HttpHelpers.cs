/*
 * Loopback servers for the tests. RunningPublishServer writes a catalog JSON into a scratch folder
 * and runs a PublishServer.Server over it on a free port; packages are added by writing files into
 * the same folder. TestHttpServer answers each request through a handler the test supplies, and
 * Body and Answer read and write UTF-8 text for those handlers.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Tests
{
    /// <summary>
    /// The PublishServer stand-in, started in this process on a free port over a new catalog folder.
    /// </summary>
    public class RunningPublishServer : IDisposable
    {
        private readonly ScratchFolder catalog = new ScratchFolder();
        private readonly PublishServer.Server server;

        public RunningPublishServer(string catalogJson = "[]")
        {
            // catalog.json is written before the server is created over the folder.
            File.WriteAllText(System.IO.Path.Combine(catalog.Path, "catalog.json"), catalogJson);
            server = new PublishServer.Server(catalog.Path, TestHttpServer.FreePort());
            server.Start();
        }

        public string Url { get { return server.BaseUrl; } }

        public string Folder { get { return catalog.Path; } }

        /// <summary>Writes a file into the catalog folder and returns its full path.</summary>
        public string Package(string fileKey, byte[] content)
        {
            string file = catalog.File(fileKey);
            File.WriteAllBytes(file, content);
            return file;
        }

        public void Dispose()
        {
            // The server is stopped before its folder is removed.
            server.Dispose();
            catalog.Dispose();
        }
    }

    /// <summary>
    /// A loopback HTTP server whose answers the test writes.
    /// </summary>
    public class TestHttpServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public TestHttpServer(Action<HttpListenerContext> handle)
        {
            Url = "http://127.0.0.1:" + FreePort();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // Requests are handled one at a time on a background task while the listener is
            // listening.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        // GetContext throws once Dispose closes the listener, and returning ends
                        // the loop.
                        return;
                    }
                    try
                    {
                        handle(context);
                    }
                    finally
                    {
                        // The response is closed even if the handler throws, so the caller is not
                        // left waiting. Answer relies on this close to finish each reply.
                        context.Response.Close();
                    }
                }
            });
        }

        public string Url { get; private set; }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port, which is read and then released
            // for the caller to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static string Body(HttpListenerContext context)
        {
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        public static void Answer(HttpListenerContext context, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            // Writes without setting a length or closing the stream; the listening loop closes the
            // response after the handler returns.
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>
    /// Hands each report to the action at once, on the reporting thread.
    /// </summary>
    public class SyncProgress<T> : IProgress<T>
    {
        private readonly Action<T> action;

        public SyncProgress(Action<T> action)
        {
            this.action = action;
        }

        public void Report(T value)
        {
            action(value);
        }
    }
}
