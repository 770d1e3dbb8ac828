/*
 * Opens web addresses in a browser and percent-encodes text byte by byte; the two static helpers
 * share no state.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace TorleTor.CommonUtil
{
    public class CommonTool
    {
        public static void OpenUrl(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    return;
                }
                if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                    url = "http://" + url;
                Process.Start(url);//甬系统默认的浏览器打开url页面
            }
            catch (Exception ex1)
            {
                // If starting the default handler throws, the same possibly prefixed URL is handed
                // to Internet Explorer; an exception from this call is not caught.
                Process.Start("iexplore.exe", url);
            }
        }


        /// <summary>
        /// Every UTF-8 byte is escaped, letters and digits included, so "a" becomes "%61" and a
        /// character taking two UTF-8 bytes gives two escapes.
        /// </summary>
        public static string UrlEncode(string str)
        {
            StringBuilder builder = new StringBuilder();
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            for (int i = 0; i < bytes.Length; i++)
            {
                // Two hex digits for every byte, so byte 0x0A becomes "%0a".
                builder.Append("%" + bytes[i].ToString("x2"));
            }
            return builder.ToString();
        }
    }
}
