// Stand-in for the publishing service and its file host, which can't be had here: it answers what
// JalviRix and HWInstallProcess call, on 127.0.0.1 and a given port, over a catalog folder. The
// folder holds the package files and catalog.json, the publish data of each package:
//   [{"productId": 2, "version": "2.1.0", "title": "...", "content": "...",
//     "lowestRevitVersion2Support": "2016", "highestRevitVersion2Support": "2020",
//     "winPlatform2Support": "64", "fileKey": "packages/modeling-2.1.0.zip"}]
// Size and hash are taken from the package file itself. Reports are appended to reports.log, and
// uploads are stored under their key, both in the catalog folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using JalviRix.bean;
using JalviRix.common;
using JalviRix.fault;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace PublishServer
{
    /// <summary>
    /// A loop on one pool task takes each request from an HttpListener and hands it to Handle on
    /// its own task, which routes by path and always closes the response, turning any exception
    /// into a 500 with its message. Version queries reread catalog.json on each call, keep entries
    /// for the product and platform above the asked version, and fill size and hash from the
    /// package file. Files are served whole or as one byte range, and uploads keep the first
    /// multipart part up to the next boundary. Reports are appended under a lock, and the RSA key
    /// pair is made once per server, with only its public half sent by /s/info.
    /// </summary>
    public class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly object reportLock = new object();
        private readonly string publicKey4URLSafe;

        public Server(string catalogFolder, int port)
        {
            CatalogFolder = Path.GetFullPath(catalogFolder);
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
            publicKey4URLSafe = NewPublicKey4URLSafe();
        }

        public string CatalogFolder { get; private set; }

        public string BaseUrl { get; private set; }

        public void Start()
        {
            listener.Start();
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
                        return;
                    }
                    Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                string[] parts = path.Trim('/').Split('/');
                if (path == "/s/info")
                {
                    WriteJson(context, new { serverTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), needEncryptRequest = false, publicKey4URLSafe = publicKey4URLSafe });
                }
                else if (parts[0] == "common" && parts[1] == "softPublishVersion" && parts.Length == 6)
                {
                    AnswerVersion(context, int.Parse(parts[2]), parts[3], parts[4]);
                }
                else if (path == "/common/URL4DownloadSoftPublishVersion")
                {
                    AnswerDownloadUrl(context, context.Request.QueryString["fileKey"]);
                }
                else if (path == "/common/reportXTInstallClient" || (parts[0] == "common" && (parts[1] == "reportInstallClient" || parts[1] == "reportUpdateClient")))
                {
                    Record(context, path);
                }
                else if (parts[0] == "files")
                {
                    ServeFile(context, path.Substring("/files/".Length));
                }
                else if (parts[0] == "upload" && context.Request.HttpMethod == "POST")
                {
                    StoreUpload(context, path.Substring("/upload/".Length));
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                WriteText(context, e.Message, "text/plain");
            }
            finally
            {
                context.Response.Close();
            }
        }

        /// <summary>
        /// The newest package of the product above version2Get for the platform; empty fields when
        /// there is none, and a fault when the catalog does not know the product.
        /// </summary>
        private void AnswerVersion(HttpListenerContext context, int productId, string version2Get, string winPlatform2Get)
        {
            List<CatalogEntry> entries = LoadCatalog().Where(entry => entry.productId == productId).ToList();
            if (entries.Count == 0)
            {
                context.Response.StatusCode = 404;
                context.Response.AddHeader("X-Fault-Name", HWFaultName.WarnNotice.ToString());
                WriteJson(context, new HWFault { faultCode = "404", faultName = HWFaultName.WarnNotice.ToString(), faultStr = "Product " + productId + " is not published.", go2URL = "" });
                return;
            }
            CatalogEntry newest = entries
                .Where(entry => (entry.winPlatform2Support == "" || entry.winPlatform2Support == winPlatform2Get) && ParseVersion(entry.version) > ParseVersion(version2Get))
                .OrderByDescending(entry => ParseVersion(entry.version))
                .FirstOrDefault();
            if (newest == null)
            {
                WriteJson(context, new CatalogEntry());
                return;
            }
            string packageFile = Path.Combine(CatalogFolder, newest.fileKey);
            newest.fileSize = File.Exists(packageFile) ? new FileInfo(packageFile).Length : 0;
            newest.fileHash = QETag.calcETag(packageFile);
            WriteJson(context, newest);
        }

        private void AnswerDownloadUrl(HttpListenerContext context, string fileKey)
        {
            bool exists = !string.IsNullOrEmpty(fileKey) && File.Exists(Path.Combine(CatalogFolder, fileKey));
            WriteJson(context, new { str = exists ? BaseUrl + "/files/" + string.Join("/", fileKey.Split('/').Select(Uri.EscapeDataString)) : "" });
        }

        private void Record(HttpListenerContext context, string path)
        {
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            lock (reportLock)
            {
                File.AppendAllText(Path.Combine(CatalogFolder, "reports.log"), DateTime.Now.ToString("s") + " " + context.Request.HttpMethod + " " + path + " " + body + Environment.NewLine);
            }
            object recorded = new { str = "recorded" };
            WriteJson(context, context.Request.HttpMethod == "POST" ? new[] { recorded } : recorded);
        }

        /// <summary>
        /// The file's bytes; a "bytes=start-end" Range header gets that part only (206).
        /// </summary>
        private void ServeFile(HttpListenerContext context, string fileKey)
        {
            string file = Path.Combine(CatalogFolder, fileKey);
            if (!File.Exists(file))
            {
                context.Response.StatusCode = 404;
                return;
            }
            using (FileStream stream = File.OpenRead(file))
            {
                long start = 0;
                long end = stream.Length - 1;
                string range = context.Request.Headers["Range"];
                if (range != null && range.StartsWith("bytes="))
                {
                    string[] bounds = range.Substring("bytes=".Length).Split('-');
                    start = long.Parse(bounds[0]);
                    end = bounds[1] == "" ? end : Math.Min(long.Parse(bounds[1]), end);
                    if (start > end)
                    {
                        context.Response.StatusCode = 416;
                        return;
                    }
                    context.Response.StatusCode = 206;
                    context.Response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + stream.Length);
                }
                context.Response.ContentType = "application/octet-stream";
                context.Response.ContentLength64 = end - start + 1;
                stream.Position = start;
                byte[] buffer = new byte[81920];
                for (long left = end - start + 1; left > 0;)
                {
                    int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    context.Response.OutputStream.Write(buffer, 0, read);
                    left -= read;
                }
            }
        }

        /// <summary>
        /// Stores the first file of a multipart/form-data body under the key.
        /// </summary>
        private void StoreUpload(HttpListenerContext context, string key)
        {
            byte[] body;
            using (MemoryStream memory = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }
            string contentType = context.Request.ContentType ?? "";
            int boundaryAt = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            int headersEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), 0);
            int dataEnd = boundaryAt < 0 ? -1 : IndexOf(body, Encoding.ASCII.GetBytes("\r\n--" + contentType.Substring(boundaryAt + "boundary=".Length).Trim('"')), headersEnd + 4);
            if (headersEnd < 0 || dataEnd < 0)
            {
                context.Response.StatusCode = 400;
                WriteJson(context, new HWFileUploadResult { success = false, message = "A multipart/form-data file is expected." });
                return;
            }
            string file = Path.Combine(CatalogFolder, key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (FileStream stream = new FileStream(file, FileMode.Create, FileAccess.Write))
            {
                stream.Write(body, headersEnd + 4, dataEnd - headersEnd - 4);
            }
            WriteJson(context, new HWFileUploadResult { success = true, message = "stored " + key, hash = QETag.calcETag(file) });
        }

        private List<CatalogEntry> LoadCatalog()
        {
            string catalog = Path.Combine(CatalogFolder, "catalog.json");
            return File.Exists(catalog) ? JsonConvert.DeserializeObject<List<CatalogEntry>>(File.ReadAllText(catalog)) : new List<CatalogEntry>();
        }

        private static Version ParseVersion(string version)
        {
            Version parsed;
            return Version.TryParse(version, out parsed) ? parsed : new Version(0, 0);
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = Math.Max(from, 0); i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        private static void WriteJson(HttpListenerContext context, object value)
        {
            WriteText(context, JsonConvert.SerializeObject(value), "application/json;charset=UTF-8");
        }

        private static void WriteText(HttpListenerContext context, string text, string contentType)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// A new RSA public key in the Java (X.509) form, URL-safe Base64, as /s/info hands it out.
        /// </summary>
        private static string NewPublicKey4URLSafe()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
            byte[] key = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded();
            return Convert.ToBase64String(key).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    /// <summary>
    /// One published package, as catalog.json holds it and the service answers it.
    /// </summary>
    public class CatalogEntry
    {
        public int productId { get; set; }
        public string title { get; set; } = "";
        public string content { get; set; } = "";
        public string version { get; set; } = "";
        public long fileSize { get; set; }
        public string fileKey { get; set; } = "";
        public string fileHash { get; set; } = "";
        public string lowestRevitVersion2Support { get; set; } = "";
        public string highestRevitVersion2Support { get; set; } = "";
        public string winPlatform2Support { get; set; } = "";
    }
}
