/*
 * Hands out download services for Revit Server related products through the singleton Instance.
 * Each Get method first points the static proxy host at the requested domain, then constructs a
 * service. The service's constructor queries publish information for each of its product IDs and
 * resolves one download URL per file through the shared ProductPackageDownloadUtils.
 * DownloadPackage fetches those files in order into the temp folder through HWFileDownloadClient
 * and raises DownloadEvent with byte counts. It returns one (product ID, publish info, local path)
 * tuple per file. The proxy, its host and the token are process-wide state shared by every
 * service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using JalviRix;
using JalviRix.bean;
using HWInstallProcess.api.bean;
using HWInstallProcess.api.rest;

namespace HWInstallProcess
{
    /// <summary>
    /// Each GetService call queries the publishing service synchronously in the service
    /// constructor, so creating a service can block and throw on network errors.
    /// </summary>
    public class XTPackageDownloadServerFactory
    {
        /// <summary>
        /// The constructor is private, so Instance is the only factory.
        /// </summary>
        private XTPackageDownloadServerFactory()
        {
        }

        /// <summary>
        ///     获得Revit Server产品下载服务
        /// </summary>
        public IProductPackageDownload GetService(int iRvtServerVersion, string userId = "", string serverDomainName = "")
        {
            // InitRest overwrites a static host on the proxy type, so the last factory call wins
            // for all later proxy requests in the process.
            InitRest(serverDomainName);
            // Empty or null user IDs fall back to the shared default guest ID.
            userId = !string.IsNullOrEmpty(userId) ? userId : ProductPackageDownloadUtils.DefaultUserID;
            // All network queries happen inside this constructor, so any service error surfaces
            // from this call rather than from DownloadPackage.
            return new XTServerDownloadService(iRvtServerVersion, userId);
        }

        /// <summary>
        ///     获得客户端产品下载服务
        /// </summary>
        public IProductPackageDownload GetService(string userId = "", string serverDomainName = "")
        {
            // Like every Get method, this resets the host. A call without a domain therefore
            // switches back to the default host even after an earlier call chose another.
            InitRest(serverDomainName);
            userId = !string.IsNullOrEmpty(userId) ? userId : ProductPackageDownloadUtils.DefaultUserID;
            // The client product takes no version argument and always queries the latest release
            // of product 11.
            return new XTClientDownloadService(userId);
        }

        /// <summary>
        ///     获得Revit Server管理产品下载服务
        /// </summary>
        public IProductPackageDownload GetModelServerMgrService(string userId = "", string serverDomainName = "")
        {
            InitRest(serverDomainName);
            userId = !string.IsNullOrEmpty(userId) ? userId : ProductPackageDownloadUtils.DefaultUserID;
            // Only product 12 at its latest version is resolved here, the same product
            // XTServerDownloadService fetches as its third file.
            return new XTModelServerMgrDownloadService(userId);
        }

        /// <summary>
        ///     获得Revit Server控制管理产品下载服务
        /// </summary>
        public IProductPackageDownload GetModelControlServerService(int iRvtServerVersion, string userId = "",
            string serverDomainName = "")
        {
            InitRest(serverDomainName);
            userId = !string.IsNullOrEmpty(userId) ? userId : ProductPackageDownloadUtils.DefaultUserID;
            // The control-module product ID depends on the server version; for example, 2020
            // resolves product 82020 at its latest release.
            return new XTModelControlDownloadService(iRvtServerVersion, userId);
        }

        /// <summary>
        ///     XTPackageDownloadServerFactory的单例
        /// </summary>
        public static readonly XTPackageDownloadServerFactory Instance = new XTPackageDownloadServerFactory();

        /// <summary>
        /// Called before any service is built, because the service constructors query the proxy
        /// right away and must see the chosen host.
        /// </summary>
        private void InitRest(string serverDomainName)
        {
            // Whitespace-only names are treated as absent and reset to the default host.
            if (!string.IsNullOrWhiteSpace(serverDomainName))
                SoftPublishVersionRestProxy._serverDomainName = serverDomainName;
            else
                SoftPublishVersionRestProxy._serverDomainName = "downloads.example";
        }

        #region XTClientDownloadService

        /// <summary>
        ///     下载控件或客户端；线程不安全
        /// </summary>
        private class XTClientDownloadService : IProductPackageDownload
        {
            /// <summary>
            /// The ID is used both for the publish query and as the first item of the returned
            /// tuple.
            /// </summary>
            private const int XTClientID = 11;
            private readonly SoftPublishVersionInfo _xtClientPackageInfo;
            /// <summary>
            /// The download URL is resolved once in the constructor and reused by every
            /// DownloadPackage call on this instance.
            /// </summary>
            private readonly FileBasicInfo _xtClientFileInfo;


            /// <summary>
            /// Two service calls run in order: the publish query, then the URL request inside
            /// GetFileBasicInfo. Either one failing leaves no service.
            /// </summary>
            public XTClientDownloadService(string userId)
            {
                // An empty version string asks for the latest release; "64" selects the x64
                // package.
                _xtClientPackageInfo =
                    ProductPackageDownloadUtils.Instance.Proxy.GetSoftPublishVersion(XTClientID, ProductPackageDownloadUtils.LastVersion, ProductPackageDownloadUtils.OperatingSystemX64, userId);
                _xtClientFileInfo = ProductPackageDownloadUtils.Instance.GetFileBasicInfo(_xtClientPackageInfo);
                // GetFileBasicInfo copies the same fileSize into the file info, so ProductSize and
                // the download's expected size agree.
                ProductSize = _xtClientPackageInfo.fileSize;
                Comment = _xtClientPackageInfo.content;
                Version = _xtClientPackageInfo.version;
            }

            /// <summary>
            /// The zero initializer is always overwritten by the constructor.
            /// </summary>
            public long ProductSize { get; private set; } = 0;

            public string Comment { get; private set; }

            public string Version { get; private set; }

            /// <summary>
            /// Each call downloads again to the temp folder under the server's file name,
            /// overwriting any file of that name.
            /// </summary>
            public async Task<List<Tuple<int, SoftPublishVersionInfo, string>>> DownloadPackage()
            {
                // DownloadEvent is read at each report, so handlers added after the download
                // starts still receive the later reports.
                var progress =
                    new Progress<FileDownResult>(fileDownResult =>
                    {
                        // Progress is raised through Progress<T>, so handlers run on the context
                        // captured when DownloadPackage starts.
                        if (DownloadEvent != null)
                            DownloadEvent.Invoke(fileDownResult.fileSize4HasDownloaded, fileDownResult.speed);
                    });
                // Files land in the current user's temp folder and are not removed here; the
                // returned path is how callers find them.
                var dir = Path.GetTempPath();
                var xtClientLocalPath = Path.Combine(dir, _xtClientFileInfo.Filename);
                // A false result becomes this exception; exceptions thrown by DownAsync itself
                // propagate unchanged.
                if (!await HWFileDownloadClient.getInstance().DownAsync(_xtClientFileInfo, xtClientLocalPath,
                    progress, ProductPackageDownloadUtils.Instance.Token))
                    throw new Exception("下载 HW协同 客户端失败!");
                // A single-item list, so callers can treat every service's result alike.
                return new List<Tuple<int, SoftPublishVersionInfo, string>>
                {
                    new Tuple<int, SoftPublishVersionInfo, string>(XTClientID, _xtClientPackageInfo, xtClientLocalPath)
                };
            }

            /// <summary>
            /// The arguments are the bytes downloaded so far and the speed text, as FileDownResult
            /// reports them.
            /// </summary>
            public event Action<long, string> DownloadEvent;
        }

        #endregion

        #region XTServerDownloadService

        /// <summary>
        ///     下载 Revit Server、控制模块及管理端；线程不安全
        /// </summary>
        private class XTServerDownloadService : IProductPackageDownload
        {
            /// <summary>
            /// 10 is the server product and 12 the manager product. Both IDs are returned in the
            /// result tuples so callers can tell the files apart.
            /// </summary>
            private const int XTRevitServerID = 10;
            private const int XTRevitServerModelMgrID = 12;
            private readonly SoftPublishVersionInfo _xtRevitServerPackageInfo;
            private readonly FileBasicInfo _xtRevitServerFileInfo;

            /// <summary>
            /// The control module is looked up by an ID derived from the server version, not by a
            /// fixed constant.
            /// </summary>
            private readonly SoftPublishVersionInfo _xtRevitServerControlPackageInfo;
            private readonly FileBasicInfo _xtRevitServerControlFileInfo;

            private readonly SoftPublishVersionInfo _xtRevitServerMgrPackageInfo;
            private readonly FileBasicInfo _xtRevitServerMgrFileInfo;


            /// <summary>
            /// Derived from the server version, e.g. 2019 gives product 82019.
            /// </summary>
            private readonly int ControlModuleProductID = -1;


            /// <summary>
            /// Runs six service calls in order, a publish query and a URL request for each of the
            /// three products. The first failure throws and no service is returned.
            /// </summary>
            public XTServerDownloadService(int iRevitServerVersion, string userId)
            {
                // This overwrites the -1 initializer before the ID is used in the control-module
                // query below.
                ControlModuleProductID = ProductPackageDownloadUtils.Instance.GetModelControlProductID(iRevitServerVersion);
                // The server package is pinned to the major version, e.g. 2019 becomes "2019.0.0",
                // while the other two packages take the latest.
                var sProductVersion = $"{iRevitServerVersion}.0.0";
                // Pinning the version to a zero minor and patch means a release numbered otherwise
                // under the same major is not what this query asks for.
                _xtRevitServerPackageInfo =
                    ProductPackageDownloadUtils.Instance.Proxy.GetSoftPublishVersion(
                        XTRevitServerID, sProductVersion, ProductPackageDownloadUtils.OperatingSystemX64, userId);
                _xtRevitServerFileInfo =
                    ProductPackageDownloadUtils.Instance.GetFileBasicInfo(_xtRevitServerPackageInfo);

                // Only the ID is version-specific; the release is the latest one published for
                // that ID.
                _xtRevitServerControlPackageInfo =
                    ProductPackageDownloadUtils.Instance.Proxy.GetSoftPublishVersion(
                        ControlModuleProductID, ProductPackageDownloadUtils.LastVersion, ProductPackageDownloadUtils.OperatingSystemX64, userId);
                _xtRevitServerControlFileInfo =
                    ProductPackageDownloadUtils.Instance.GetFileBasicInfo(_xtRevitServerControlPackageInfo);

                _xtRevitServerMgrPackageInfo =
                    ProductPackageDownloadUtils.Instance.Proxy.GetSoftPublishVersion(
                        XTRevitServerModelMgrID, ProductPackageDownloadUtils.LastVersion, ProductPackageDownloadUtils.OperatingSystemX64, userId);
                _xtRevitServerMgrFileInfo =
                    ProductPackageDownloadUtils.Instance.GetFileBasicInfo(_xtRevitServerMgrPackageInfo);


                // Total size is the sum of all three packages so progress can be shown against one
                // bar.
                ProductSize = _xtRevitServerPackageInfo.fileSize + _xtRevitServerControlPackageInfo.fileSize +
                              _xtRevitServerMgrPackageInfo.fileSize;
            }

            /// <summary>
            /// Holds the combined size of all three files, which is the total the running byte
            /// count in DownloadPackage climbs toward.
            /// </summary>
            public long ProductSize { get; private set; } = 0;

            /// <summary>
            /// No assignment sets Comment in this service, so it reads null.
            /// </summary>
            public string Comment { get; private set; }

            /// <summary>
            /// Code that reads Version through IProductPackageDownload gets NotSupportedException
            /// from this service.
            /// </summary>
            public string Version
            {
                // This service spans three products with different versions, so it exposes no
                // single version.
                get { throw new NotSupportedException(); }
            }

            /// <summary>
            /// Downloads run in sequence; a failure throws and leaves earlier files in the temp
            /// folder.
            /// </summary>
            public async Task<List<Tuple<int, SoftPublishVersionInfo, string>>> DownloadPackage()
            {
                // curDownloadSize offsets per-file progress into a running total; it is captured
                // by the closure, so updates to it affect later callbacks.
                long curDownloadSize = 0;
                // One handler serves all three files. For example, with a finished server file of
                // 100 bytes and a control module report of 30 bytes, the event shows 130.
                var progress = new Progress<FileDownResult>(
                    fileDownResult =>
                    {
                        // The speed is passed on as reported for the current file; only the byte
                        // count is offset.
                        if (DownloadEvent != null)
                            DownloadEvent.Invoke(fileDownResult.fileSize4HasDownloaded + curDownloadSize,
                                fileDownResult.speed);
                    });
                // All three files go to the same temp folder, so two packages with the same
                // file-key name would overwrite each other.
                var dir = Path.GetTempPath();

                //1. 下载 Revit Server 安装包
                var xtRevitServerLocalPath = Path.Combine(dir, _xtRevitServerFileInfo.Filename);
                // Nothing is downloaded before this first step, so the offset is still zero during
                // it.
                if (!await HWFileDownloadClient.getInstance().DownAsync(_xtRevitServerFileInfo,
                    xtRevitServerLocalPath, progress, ProductPackageDownloadUtils.Instance.Token))
                    throw new Exception("下载 Revit Server 安装包失败!");
                // Set only after a file finishes; a failed download throws before the offset
                // advances.
                curDownloadSize = _xtRevitServerFileInfo.FileSize;

                //2. 下载 Revit Server 控制模块安装包
                var xtRevitServerControlLocalPath = Path.Combine(dir, _xtRevitServerControlFileInfo.Filename);
                // Reports for this file are shifted by the server package size.
                if (!await HWFileDownloadClient.getInstance().DownAsync(_xtRevitServerControlFileInfo,
                    xtRevitServerControlLocalPath, progress, ProductPackageDownloadUtils.Instance.Token))
                    throw new Exception("下载 Revit Server 控制模块安装包失败!");
                // After this step the offset equals server plus control sizes. No update follows
                // the third file, because nothing is downloaded after it.
                curDownloadSize += _xtRevitServerControlFileInfo.FileSize;

                //3. 下载协同 Revit Server 管理端产品
                var xtRevitServerMgrLocalPath = Path.Combine(dir, _xtRevitServerMgrFileInfo.Filename);
                // A failure here still leaves the first two files in the temp folder.
                if (!await HWFileDownloadClient.getInstance().DownAsync(_xtRevitServerMgrFileInfo,
                    xtRevitServerMgrLocalPath, progress, ProductPackageDownloadUtils.Instance.Token))
                    throw new Exception("下载协同 Revit Server 管理端产品失败!");

                // Result order matches download order: server, control module, manager.
                return new List<Tuple<int, SoftPublishVersionInfo, string>>
                {
                    new Tuple<int, SoftPublishVersionInfo, string>(XTRevitServerID, _xtRevitServerPackageInfo,
                        xtRevitServerLocalPath),
                    new Tuple<int, SoftPublishVersionInfo, string>(ControlModuleProductID,
                        _xtRevitServerControlPackageInfo,
                        xtRevitServerControlLocalPath),
                    new Tuple<int, SoftPublishVersionInfo, string>(XTRevitServerModelMgrID, _xtRevitServerMgrPackageInfo,
                        xtRevitServerMgrLocalPath)
                };
            }

            /// <summary>
            /// Receives the cumulative byte count across all three files, not the count for the
            /// current file.
            /// </summary>
            public event Action<long, string> DownloadEvent;
        }

        #endregion

        #region XTModelServerMgrDownloadService

        /// <summary>
        /// Downloads only the manager product, with the same construct-then-download pattern as the
        /// client service.
        /// </summary>
        private class XTModelServerMgrDownloadService : IProductPackageDownload
        {
            /// <summary>
            /// Same product ID that XTServerDownloadService uses for the manager.
            /// </summary>
            private const int XTRevitServerModelMgrID = 12;
            private readonly SoftPublishVersionInfo _xtModelServerMgrPackageInfo;
            private readonly FileBasicInfo _xtModelServerMgrFileInfo;


            /// <summary>
            /// Queries the latest manager release and resolves its URL, throwing on any service
            /// error.
            /// </summary>
            public XTModelServerMgrDownloadService(string userId)
            {
                _xtModelServerMgrPackageInfo =
                    ProductPackageDownloadUtils.Instance.Proxy.GetSoftPublishVersion(
                        XTRevitServerModelMgrID, ProductPackageDownloadUtils.LastVersion, ProductPackageDownloadUtils.OperatingSystemX64, userId);
                _xtModelServerMgrFileInfo =
                    ProductPackageDownloadUtils.Instance.GetFileBasicInfo(_xtModelServerMgrPackageInfo);
                // Size, release notes and version come straight from the publish record.
                ProductSize = _xtModelServerMgrPackageInfo.fileSize;
                Comment = _xtModelServerMgrPackageInfo.content;
                Version = _xtModelServerMgrPackageInfo.version;
            }

            public long ProductSize { get; private set; } = 0;

            public string Comment { get; private set; }

            public string Version { get; private set; }


            /// <summary>
            /// Uses the plain per-file byte count, because there is only one file.
            /// </summary>
            public async Task<List<Tuple<int, SoftPublishVersionInfo, string>>> DownloadPackage()
            {
                var progress =
                    new Progress<FileDownResult>(fileDownResult =>
                    {
                        if (DownloadEvent != null)
                            DownloadEvent.Invoke(fileDownResult.fileSize4HasDownloaded, fileDownResult.speed);
                    });
                var dir = Path.GetTempPath();
                // The local name is the last segment of the file key, as set by GetFileBasicInfo.
                var xtModelServerMgrLocalPath = Path.Combine(dir, _xtModelServerMgrFileInfo.Filename);
                if (!await HWFileDownloadClient.getInstance().DownAsync(_xtModelServerMgrFileInfo,
                    xtModelServerMgrLocalPath, progress, ProductPackageDownloadUtils.Instance.Token))
                    throw new Exception("下载 HW协同 客户端失败!");
                // The tuple carries product ID 12 with the publish record and the local path.
                return new List<Tuple<int, SoftPublishVersionInfo, string>>
                {
                    new Tuple<int, SoftPublishVersionInfo, string>(XTRevitServerModelMgrID, _xtModelServerMgrPackageInfo,
                        xtModelServerMgrLocalPath)
                };
            }

            public event Action<long, string> DownloadEvent;
        }

        #endregion

        #region XTModelControlDownloadService

        /// <summary>
        /// Downloads only the control module that matches a given server version.
        /// </summary>
        private class XTModelControlDownloadService : IProductPackageDownload
        {
            private readonly SoftPublishVersionInfo _xtModelControlPackageInfo;
            private readonly FileBasicInfo _xtModelControlFileInfo;

            /// <summary>
            /// Overwritten in the constructor; -1 only stands until then.
            /// </summary>
            private readonly int XTModelControlID = -1;

            public XTModelControlDownloadService(int iRevitServer, string userId)
            {
                // For example, server version 2019 gives ID 82019 for the query below.
                XTModelControlID = ProductPackageDownloadUtils.Instance.GetModelControlProductID(iRevitServer);
                // The latest release of the derived ID is queried; a version with no published
                // module makes this call fail or return what the service gives.
                _xtModelControlPackageInfo =
                    ProductPackageDownloadUtils.Instance.Proxy.GetSoftPublishVersion(
                        XTModelControlID, ProductPackageDownloadUtils.LastVersion, ProductPackageDownloadUtils.OperatingSystemX64, userId);
                _xtModelControlFileInfo =
                    ProductPackageDownloadUtils.Instance.GetFileBasicInfo(_xtModelControlPackageInfo);
                // Size, release notes and version come from the publish record of the derived
                // product.
                ProductSize = _xtModelControlPackageInfo.fileSize;
                Comment = _xtModelControlPackageInfo.content;
                Version = _xtModelControlPackageInfo.version;
            }

            public long ProductSize { get; private set; } = 0;

            public string Comment { get; private set; }

            public string Version { get; private set; }


            /// <summary>
            /// Same single-file flow as the client service, saved under the file-key name in the
            /// temp folder.
            /// </summary>
            public async Task<List<Tuple<int, SoftPublishVersionInfo, string>>> DownloadPackage()
            {
                var progress =
                    new Progress<FileDownResult>(fileDownResult =>
                    {
                        if (DownloadEvent != null)
                            DownloadEvent.Invoke(fileDownResult.fileSize4HasDownloaded, fileDownResult.speed);
                    });
                var dir = Path.GetTempPath();
                var xtModelControlLocalPath = Path.Combine(dir, _xtModelControlFileInfo.Filename);
                if (!await HWFileDownloadClient.getInstance().DownAsync(_xtModelControlFileInfo,
                    xtModelControlLocalPath, progress, ProductPackageDownloadUtils.Instance.Token))
                    throw new Exception("下载 控制模块 失败!");
                // The tuple carries the derived ID, so callers see the same ID that was queried.
                return new List<Tuple<int, SoftPublishVersionInfo, string>>
                {
                    new Tuple<int, SoftPublishVersionInfo, string>(XTModelControlID, _xtModelControlPackageInfo,
                        xtModelControlLocalPath)
                };
            }

            public event Action<long, string> DownloadEvent;
        }

        #endregion

        #region ProductPackageDownloadUtils

        /// <summary>
        /// Holds the one proxy and token that every download service shares, plus helpers to build
        /// file info and derive control-module IDs.
        /// </summary>
        private class ProductPackageDownloadUtils
        {
            /// <summary>
            /// Passed as the operating-system argument of every publish query in this file.
            /// </summary>
            public const string OperatingSystemX64 = "64";
            public const string LastVersion = "";
            /// <summary>
            /// Used whenever a Get method receives a null or empty user ID.
            /// </summary>
            public const string DefaultUserID = "youke";
            /// <summary>
            /// A single proxy instance serves all services; its host is the static field set by
            /// InitRest, not state of this instance.
            /// </summary>
            public readonly SoftPublishVersionRestProxy Proxy;
            /// <summary>
            /// The token source is never kept, so this token can never be cancelled.
            /// </summary>
            public readonly CancellationToken Token = CancellationToken.None;

            /// <summary>
            /// Runs once, when Instance is first initialized.
            /// </summary>
            private ProductPackageDownloadUtils()
            {
                Proxy = new SoftPublishVersionRestProxy();
                var cancelTokenSource = new CancellationTokenSource();
                // This assignment replaces the None initializer with the token of a source that is
                // not stored anywhere.
                Token = cancelTokenSource.Token;
            }

            /// <summary>
            /// Static readonly, so all services in the process share this one instance.
            /// </summary>
            public static readonly ProductPackageDownloadUtils Instance = new ProductPackageDownloadUtils();

            /// <summary>
            ///     查询产品文件下载链接
            /// </summary>
            public FileBasicInfo GetFileBasicInfo(SoftPublishVersionInfo productInfo)
            {
                // The local file name is the last segment of the file key.
                var fileName = Path.GetFileName(productInfo.fileKey);
                // Hash, key and size are copied from the publish record; only the URL needs a
                // separate request.
                var fileInfo = new FileBasicInfo
                {
                    FileHash = productInfo.fileHash,
                    FileKey = productInfo.fileKey,
                    Filename = fileName,
                    FileSize = productInfo.fileSize
                };

                //获取链接
                var productDownURL = "";
                // One extra service call per package to obtain the download URL; the URL is used
                // as returned, even if empty.
                Proxy.applyDownloadURL4SoftPublishVersion(productInfo.fileKey, out productDownURL);
                // The URL comes from the out parameter; the call's return value is not checked.
                fileInfo.FileUrl = productDownURL;

                // The returned info is kept by the calling service and reused for every download.
                return fileInfo;
            }

            /// <summary>
            ///     获得revit server控制模块产品ID（80000+iRvtServerVersion）
            /// </summary>
            public int GetModelControlProductID(int iRevitServer)
            {
                // Example: Revit Server 2018 maps to control module product 82018.
                return iRevitServer + 80000;
            }
        }

        #endregion
    }
}
