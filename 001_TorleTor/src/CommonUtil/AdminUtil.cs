using System;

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
            // This is a plain substring match, so a user name that appears inside a longer member
            // name also counts as a match.
            if (result.IndexOf(System.Environment.UserName) >= 0)//用户名是否存在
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
            return result;
        }
    }
}
