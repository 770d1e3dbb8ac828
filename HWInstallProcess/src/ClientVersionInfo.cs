/*
 * Plain data holders for the installer. ClientVersionInfo describes one locally installed client,
 * HWProductInfo pairs a product id with its add-in id and name, and NewVersionInfo holds the
 * latest release details fetched from the server plus where that release is downloaded and
 * installed. InstallVersionInfo ties one product id to a single new-version record and a list of
 * local installations, so a caller can compare what is on disk with what is available. String
 * fields start as empty strings rather than null.
 */
using System.Collections.Generic;


namespace HWInstallProcess
{
    public class ClientVersionInfo
    {

        public int _productId = 0;                //客户端在mongodb中的id
        public string _addInId = "";              //用于存储AddIn的ID
        public string _rootPath = "";                //客户端所在目录
        public string _entryDllPath = "";            //AddIn的Addin.dll的路径
        public string _version = "";
        public string _domainServer = "";           //当前客户端绑定的domian地址
        public string _commonServer = "";           //当前客户端绑定的文件服务器地址

    }

    //存储客户端的信息
    public class HWProductInfo
    {

        public int _productId = 0;
        public string _addInId = "";
        public string _productName = "";

        public HWProductInfo(int id, string addinId, string productName)
        {
            _productId = id;
            _addInId = addinId;
            _productName = productName;
        }
    }

    //将取到的服务器端客户端最新的信息存储从NewSoftVersion
    public class NewVersionInfo
    {
        public long _fileSize = 0;
        public string _productName = "";       //客户端的名称
        public string _versionName = "";       //客户端的版本
        public string _applyTitle = "";        //客户端的标题
        public string _applyContent = "";      //客户端的内容
        public string _applyFileKey = "";      //客户端的FileKey
        public string _applyFileHash = "";     //客户端的FilesHash
        public string _applyVersionUrl = "";     //客户端的Url
        public string _downloadZipLocalPath = "";//客户端下载后所在的路径
        public string _installDestPath = "";     //客户端将要安装的目的地所在路径，一般情况和RootPath相同
        /// <summary>
        /// Until server data overwrites them, these two defaults describe support for Revit 2014
        /// through 2018.
        /// </summary>
        public int _minRevitVersion = 2014;    //当前客户端能够支持的最低RevitVersion
        public int _maxRevitVersion = 2018;    //当前客户端能够支持的最高RevitVersion
    }

    //HW的客户端参数
    public class InstallVersionInfo
    {
        public int _iProductId;

        public NewVersionInfo _newVersion;

        public List<ClientVersionInfo> _localVersions;

        /// <summary>
        /// The constructor creates an empty NewVersionInfo and an empty list, so neither
        /// _newVersion nor _localVersions is null after construction.
        /// </summary>
        public InstallVersionInfo(int iProductId)
        {
            this._iProductId = iProductId;
            this._newVersion = new NewVersionInfo();
            this._localVersions = new List<ClientVersionInfo>();
        }
    }

}
