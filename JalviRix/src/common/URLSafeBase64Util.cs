using System;

namespace JalviRix.common
{
    /// <summary>
    /// URL SAFE BASE64 ENCODE
    /// </summary>
    /// 
    /// (当你的数据量比较大的时候，就是通过URL提交拼接过长)，你可以在你的项目中使用URL safe的base64编码，网站的参数中经常会携带base64编码后的数据，包括在URI中，所有base64编码新生成的字符串中的非URI安全的字符（+、/或者=）都被替换成URI安全的字符。这允许编码后的数据能被安全的使用在HTTP GET 请求中作参数。下面的表用于定义其在URI中的用法： 
    /// 
    ///From   To
    ///-----  ----
    ///'+' => '-'
    ///'/' => '_'
    ///Any trailing '=' characters are removed from the encoded string.
    ///  
    internal class URLSafeBase64Util
    {

        /// <summary>
        ///     获取BASE64的Url安全字符串。
        /// </summary>
        /// <param name="base64String">base64String base64加密的字符串。</param>
        /// <returns>Base64的Url安全字符串.</returns>
        public static string encodeBase64String2SafeUrl(string base64String)
        {
            //去掉后面的=号
            char[] trimChar = new char[] { '=' };
            
            string base64SafeUrlString = base64String.TrimEnd(trimChar).Replace('+', '-').Replace('/', '_');
            return base64SafeUrlString;
        }
        
        /// <summary>
        ///     把BASE64的Url安全编码字符串转换成普通的Base64字符串。
        /// </summary>
        /// <param name="base64SafeUrlString">base64SafeUrlString BASE64的Url安全编码字符串。</param>
        /// <returns></returns>
        public static string decodeBase64SafeUrl2Base64String(string base64SafeUrlString)
        {
            // Reverses the character mapping only. Padding is restored from the length modulo 4.
            string base64String = base64SafeUrlString.Replace('_', '/').Replace('-', '+');

            //比如base64SafeUrlString本来的==变成了URL安全传输，被去掉，这时为了反解码成功，需要加回去==
            switch (base64SafeUrlString.Length % 4)
            {
                case 2:
                    base64String += "==";
                    break;
                case 3:
                    base64String += "=";
                    break;
            }

            return base64String;
        }
    }
}
