namespace BelraBex.Core.constant
{
    /// <summary>
    /// 运行Revit服务器相关的Windows功能名称
    /// </summary>
    class HWFeatureNames2RunRevitServer
    {
        /// <summary>
        /// 运行Revit服务器相关的Windows功能
        /// </summary>
        private static string[] _featureNames2RunRevitServer = { "WAS-WindowsActivationService", "WAS-NetFxEnvironment", "WAS-ProcessModel", "WAS-ConfigurationAPI", "IIS-HostableWebCore", "IIS-WebServerRole", "IIS-FTPServer", "IIS-FTPSvc", "IIS-FTPExtensibility", "IIS-WebServerManagementTools", "IIS-IIS6ManagementCompatibility", "IIS-WMICompatibility", "IIS-Metabase", "IIS-LegacySnapIn", "IIS-LegacyScripts", "IIS-ManagementService", "IIS-ManagementScriptingTools", "IIS-ManagementConsole", "IIS-WebServer", "IIS-Security", "IIS-IISCertificateMappingAuthentication", "IIS-IPSecurity", "IIS-URLAuthorization", "IIS-WindowsAuthentication", "IIS-BasicAuthentication", "IIS-ClientCertificateMappingAuthentication", "IIS-RequestFiltering", "IIS-DigestAuthentication", "IIS-CommonHttpFeatures", "IIS-HttpErrors", "IIS-HttpRedirect", "IIS-WebDAV", "IIS-StaticContent", "IIS-DefaultDocument", "IIS-DirectoryBrowsing", "IIS-Performance", "IIS-HttpCompressionDynamic", "IIS-HttpCompressionStatic", "IIS-ApplicationDevelopment", "IIS-NetFxExtensibility", "IIS-ISAPIExtensions", "IIS-ISAPIFilter", "IIS-ASP", "IIS-ASPNET", "IIS-CGI", "IIS-ServerSideIncludes", "IIS-HealthAndDiagnostics", "IIS-HttpLogging", "IIS-ODBCLogging", "IIS-HttpTracing", "IIS-RequestMonitor", "IIS-LoggingLibraries", "IIS-CustomLogging", "NetFx3", "WCF-HTTP-Activation", "WCF-NonHTTP-Activation", "IIS-NetFxExtensibility45", "IIS-WebSockets", "IIS-ApplicationInit", "IIS-ASPNET45", "IIS-CertProvider", "WCF-Services45", "WCF-HTTP-Activation45", "WCF-TCP-Activation45", "WCF-TCP-PortSharing45" };

        /// <summary>
        /// These are Windows optional feature names as the system lists them, so each one must
        /// match exactly. The same array instance is returned on every call, so callers must not
        /// change its elements.
        /// </summary>
        public static string[] Names
        {
            get
            {
                return _featureNames2RunRevitServer;
            }
        }
    }
}
