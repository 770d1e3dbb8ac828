using System;
using System.Linq;

namespace TorleTor.CommonUtil
{
    /// <summary>
    /// Checks local administrator membership by scanning the text output of a console command for
    /// the current user name.
    /// </summary>
    public class AdminUtil
    {
        public static bool isAdmin()
        {
            // The output is whatever the command prints, so the check depends on the console
            // language and format of that listing.
            string result = runcmd("net localgroup administrators");//返回本地管理员
            // A member line must be the user name itself, or a domain name and the user name, so a
            // user name inside a longer member name or the header text is no match.
            string userName = System.Environment.UserName;
            if (result.Split(new[] { '\r', '\n' }).Any(line => line.Trim().Equals(userName, StringComparison.OrdinalIgnoreCase) || line.Trim().EndsWith("\\" + userName, StringComparison.OrdinalIgnoreCase)))//用户名是否存在
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the command through cmd.exe with no window and returns only standard output;
        /// standard error is redirected but never read.
        /// </summary>
        private static String runcmd(String command)
        {
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo.FileName = "cmd.exe";
            p.StartInfo.Arguments = "/c " + command;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            string result = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            p.Close();
            return result;
        }
    }
}
