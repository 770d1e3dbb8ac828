using System.Security.Cryptography;
using System.Text;

namespace TorleTor.CommonUtil
{
    /// <summary>
    /// 功能:基于HashAlgorithm，实现MD5方法
    /// </summary>
    public class HWMD5
    {
        /// <summary>
        /// A single shared MD5 instance serves every call; HashAlgorithm instances are not safe for
        /// concurrent ComputeHash calls on different threads, so each call holds its lock.
        /// </summary>
        private static MD5 md5 = MD5CryptoServiceProvider.Create();

        /// <summary>
        /// The private constructor stops instances from being created; only the static members are
        /// used.
        /// </summary>
        private HWMD5()
        {

        }


        /// <summary>
        /// 功能:给定字符串获取其MD5字符串
        /// </summary>
        /// <param name="sourceString"></param>
        /// <returns></returns>
        public static string HashString(string sourceString)
        {
            return HashString(System.Text.Encoding.UTF8, sourceString);
        }

        /// <summary>
        /// 功能:根据指定编码生成字符串Hash
        /// </summary>
        /// <param name="encode"></param>
        /// <param name="sourceString"></param>
        /// <returns></returns>
        public static string HashString(System.Text.Encoding encode, string sourceString)
        {
            // A null encoding or source string throws from here; nothing catches it.
            byte[] t;
            lock (md5)
            {
                t = md5.ComputeHash(encode.GetBytes(sourceString));//对字符串进行计算并返回字节数组
            }
            StringBuilder sBuilder = new StringBuilder();
            //逐个字节进行处理
            for (int i = 0; i < t.Length; i++)
            {
                // "x2" pads to two lower-case digits, so 0x0A becomes "0a" and the result is
                // always 32 characters long.
                sBuilder.Append(t[i].ToString("x2"));//字节转换为字符串，并进行原样输出
            }
            return sBuilder.ToString();
        }

    }
}
