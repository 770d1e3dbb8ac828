/*
 * Singleton that reports a client installation to the server through a REST proxy and attaches
 * machine details. The static Instance is created when the type initializes. Its private
 * constructor gathers the hardware code, the computer name, and the IP address and OS name cached
 * by HWOSUtil, so every report reuses those values. An exception from the report call is written
 * to Trace and not rethrown, so callers never see a failed report.
 */
using System;
using HWInstallProcess.api.rest;
using System.Diagnostics;
using TorleTor.CommonUtil;

namespace HWInstallProcess
{
    /// <summary>
    /// 产品安装日志单例类
    /// </summary>
    public class ProductInstallLogFactory : IProductInstallLog
    {
        /// <summary>
        /// 安装日志，需要获取网卡ip，操作系统版本
        /// </summary>
        public void WriteInstallClientLog(int productId, string productVersion)
        {
            try
            {
                _proxy.reportInstallClient(productId,
                    productVersion,
                    _hardwareCode,
                    _computerName,
                    _localIP,
                    _oSFullName);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// 产品安装日志单例对象
        /// </summary>
        public static readonly IProductInstallLog Instance = new ProductInstallLogFactory();
        private readonly SoftPublishVersionRestProxy _proxy = new SoftPublishVersionRestProxy();
        private readonly string _hardwareCode = "";
        private readonly string _computerName = "";
        private readonly string _localIP = "";
        private readonly string _oSFullName = "";


        /// <summary>
        /// Instance field initializers, including _proxy, run before this body.
        /// </summary>
        private ProductInstallLogFactory()
        {
            _hardwareCode = HWHardwareCodeUtil.getHardwareCode();
            _computerName = HWHardwareCodeUtil.getComputerName();
            _localIP = HWOSUtil.GetIPAddress();
            _oSFullName = HWOSUtil.GetOSFullName();
        }

        /// <summary>
        /// Only install reports are supported. Calling this always throws NotSupportedException.
        /// </summary>
        public void WriteUpdateClientLog(int productId, string productVersion)
        {
            throw new NotSupportedException();
        }
    }
}
