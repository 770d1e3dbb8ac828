/*
 * Describes a product package downloader: properties for total size, description and version, a
 * progress event carrying a count and a text, and an asynchronous download.
 */
using HWInstallProcess.api.bean;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace HWInstallProcess
{
    public interface IProductPackageDownload
    {
        #region 下载进度事件
        event Action<long, string> DownloadEvent;
        #endregion

        #region 获取产品安装包总大小
        long ProductSize
        {
            get;
        }
        #endregion

        #region 获取产品安装包描述
        string Comment
        {
            get;
        }
        #endregion

        #region 获取产品安装包版本
        string Version
        {
            get;
        }
        #endregion

        #region 异步请求服务器更新
        /// <summary>
        /// Completes with a list of tuples, each pairing an int, its release info and a string.
        /// </summary>
        Task<List<Tuple<int, SoftPublishVersionInfo, string>>> DownloadPackage();
        #endregion
    }
}
