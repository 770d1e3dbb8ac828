/*
 * Holds one published release as returned by the version lookup. ApplyForNewVersionFromServer
 * rejects it when the version, either Revit bound or the file key equals the empty string, or when
 * fileSize is below 1. The two bounds arrive as strings and are parsed there with int.Parse.
 */
namespace HWInstallProcess.api.bean
{
    public class SoftPublishVersionInfo
    {
        public string title
        {
            get;
            set;
        }
        public string content
        {
            get;
            set;
        }
        public string version
        {
            get;
            set;
        }
        public long fileSize
        {
            get;
            set;
        }
        public string fileKey
        {
            get;
            set;
        }
        public string fileHash
        {
            get;
            set;
        }
        public string lowestRevitVersion2Support
        {
            get;
            set;
        }
        public string highestRevitVersion2Support
        {
            get;
            set;
        }
        public string winPlatform2Support
        {
            get;
            set;
        }
    }
}
