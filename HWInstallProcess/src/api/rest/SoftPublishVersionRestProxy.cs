/*
 * Sends the product-release requests to one server through the shared HWRestClient instance: a
 * release lookup, a download-URL request, and install or update reports. Each method fills a URI
 * template whose {name} segments are paired with Placeholder values of the same name, and passes
 * the domain held in _serverDomainName. Only the version lookup normalizes its inputs; the report
 * methods send their arguments as given and discard the reply.
 */
using JalviRix;
using HWInstallProcess.api.bean;
using HWInstallProcess.api.rest;
using JalviRix.bean;
using System;
using System.Collections.Generic;

namespace HWInstallProcess.api.rest
{
    public class SoftPublishVersionRestProxy
    {
        // 服务端域名
        public static string _serverDomainName = "service.example";

        #region 获得产品最新版本
       
        /// <summary>
        /// A blank version defaults to "0.0.0" and a blank user to "youke". Other values are
        /// trimmed, so a whitespace-only value becomes empty rather than taking the default. An
        /// empty platform returns null without any request. Example: (7, null, " 64 ", null) sends
        /// 7, 0.0.0, 64 and youke.
        /// </summary>
        public SoftPublishVersionInfo GetSoftPublishVersion(int productId, string version2Get, string winPlatform2Get, string userId)
        {
            #region 校验 version2Get，当 version2Get为空的时候，默认置 0.0.0
            if (string.IsNullOrEmpty(version2Get))
            {
                version2Get = "0.0.0";
            }
            else 
            {
                version2Get = version2Get.Trim();
            }
            #endregion

            #region 校验 winPlatform2Get，目前支持 win64位
            if (string.IsNullOrEmpty(winPlatform2Get))
            {
                return null;
            }
            else
            {
                winPlatform2Get = winPlatform2Get.Trim();
            }
            #endregion

            #region 校验 userId，当 userId 为空的时候，默认置 youke
            if (string.IsNullOrEmpty(userId))
            {
                userId = "youke";
            }
            else
            {
                userId = userId.Trim();
            }
            #endregion

            string requestUri = "/common/softPublishVersion/{productId}/{version2Get}/{winPlatform2Get}/{userId}";

            // The four names must match the braces in requestUri exactly; productId becomes text
            // through string concatenation.
            Placeholder[] placeholders = new Placeholder[4];
            placeholders[0] = new Placeholder() { name = "productId", value = productId + "" };
            placeholders[1] = new Placeholder() { name = "version2Get", value = version2Get };
            placeholders[2] = new Placeholder() { name = "winPlatform2Get", value = winPlatform2Get };
            placeholders[3] = new Placeholder() { name = "userId", value = userId };

            return HWRestClient.getInstance().ExecuteGet4Json<SoftPublishVersionInfo>(_serverDomainName, requestUri, placeholders);
        }
        #endregion

        #region 请求阿里云OSS_URL
        /// <summary>
        /// Returns true only when the server sends a non-empty string, which goes into the out
        /// argument. A null reply or an empty string gives false, with the out argument set to
        /// null.
        /// </summary>
        public bool applyDownloadURL4SoftPublishVersion(string fileKey, out string url4DownloadSoftFile)
        {
            string requestUri = "/common/URL4DownloadSoftPublishVersion?fileKey={fileKey}";
            Result4ReturnString result4ReturnString = null;
            result4ReturnString = HWRestClient.getInstance().ExecuteGet4Json<Result4ReturnString>(_serverDomainName, requestUri, new JalviRix.bean.Placeholder[] {
                new JalviRix.bean.Placeholder(){name="fileKey",value=fileKey}
            });

            if (result4ReturnString == null || string.IsNullOrEmpty(result4ReturnString.str))
            {
                url4DownloadSoftFile = null;
                return false;

            }
            else
            {
                url4DownloadSoftFile = result4ReturnString.str;
                return true;

            }
        }
        #endregion

        #region 后台记录安装日志，不返回
        /// <summary>
        /// Sends a GET with three path segments; the parsed reply is thrown away.
        /// </summary>
        public void reportInstallClient(int productId,
string version2Install,
string hardwareCode)
        {
            string requestUri = "/common/reportInstallClient/{productId}/{version2Install}/{hardwareCode}";
            HWRestClient.getInstance().ExecuteGet4Json<Result4ReturnString>(_serverDomainName, requestUri, new JalviRix.bean.Placeholder[] {
                new JalviRix.bean.Placeholder(){name="productId",value=productId+""},
                new JalviRix.bean.Placeholder(){name="version2Install",value=version2Install},
                new JalviRix.bean.Placeholder(){name="hardwareCode",value=hardwareCode}
            });
        }

        /// <summary>
        /// This overload posts the six values as a SoftInstallInfo body to a URI with no
        /// placeholders, so it passes an empty array; its reply is also ignored.
        /// </summary>
        public void reportInstallClient(int productId,
string version2Install,
string hardwareCode,
string computerName,
string loclaIp,
string oSFullName)
        {
            string requestUri = "/common/reportXTInstallClient";
            SoftInstallInfo softInstallInfo = new SoftInstallInfo(productId, version2Install, hardwareCode, computerName, loclaIp, oSFullName);
            HWRestClient.getInstance().ExecutePost4Json<List<Result4ReturnString>>(_serverDomainName, softInstallInfo, requestUri, new JalviRix.bean.Placeholder[0] { });
        }
        /// <summary>
        /// Request body for the overload above, private to the proxy; its constructor copies each
        /// argument into the property of the same name.
        /// </summary>
        private class SoftInstallInfo
        {
            public int productId
            {
                get;
                set;
            }
            public string version2Install
            {
                get;
                set;
            }

            public string hardwareCode
            {
                get;
                set;
            }

            public string computerName
            {
                get;
                set;
            }
            public string loclaIp
            {
                get;
                set;
            }
            public string OSFullName
            {
                get;
                set;
            }
            public SoftInstallInfo(
                int productId,
                string version2Install,
                string hardwareCode,
                string computerName,
                string loclaIp,
                string oSFullName
)
            {
                this.productId = productId;
                this.version2Install = version2Install;
                this.hardwareCode = hardwareCode;
                this.computerName = computerName;
                this.loclaIp = loclaIp;
                this.OSFullName = oSFullName;
            }
        }
        #endregion

        #region 后台记录更新日志，不返回
        /// <summary>
        /// Unlike the version lookup, userId is sent as given, with no default and no trimming.
        /// </summary>
        public void reportUpdateClient(int productId,
string userId,
string version2Update,
string hardwareCode)
        {
            string requestUri = "/common/reportUpdateClient/{productId}/{userId}/{version2Update}/{hardwareCode}";
            JalviRix.HWRestClient.getInstance().ExecuteGet4Json<Result4ReturnString>(_serverDomainName, requestUri, new JalviRix.bean.Placeholder[] {
                new JalviRix.bean.Placeholder(){name="productId",value=productId+""},
                new JalviRix.bean.Placeholder(){name="userId",value=userId},
                new JalviRix.bean.Placeholder(){name="version2Update",value=version2Update},
                new JalviRix.bean.Placeholder(){name="hardwareCode",value=hardwareCode}
            });
        }
        #endregion
    }
}
