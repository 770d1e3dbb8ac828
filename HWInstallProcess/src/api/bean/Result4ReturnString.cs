/*
 * Holds one string returned by the server, such as a download URL.
 */
namespace HWInstallProcess.api.bean
{
    public class Result4ReturnString
    {
        public string str
        {
            get;
            set;
        }
    }
}
