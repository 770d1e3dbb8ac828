/*
 * Declares the two calls that record a product's install or its upgrade, each given the product id
 * and version.
 */
namespace HWInstallProcess
{
    public interface IProductInstallLog
    {
        #region 记录产品安装日志
        void WriteInstallClientLog(int productId, string productVersion);
        #endregion

        #region 记录产品升级日志
        void WriteUpdateClientLog(int productId, string productVersion);
        #endregion
    }
}
