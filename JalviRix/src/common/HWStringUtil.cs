/*
 * Static string helpers: pulling named placeholders out of text between a start and an end
 * delimiter character, and computing an MD5 digest as lowercase hex.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using System.Security.Cryptography;

namespace JalviRix.common
{
    class HWStringUtil
    {
        /// <summary>
        /// 获取字符串中的占位符
        /// </summary>
        /// <param name="text"></param>
        /// <param name="startPattern4Placeholder"></param>
        /// <param name="endPattern4Placeholder"></param>
        /// <returns></returns>
        public static ISet<string> getPlaceholders(string text, Char startPattern4Placeholder, Char endPattern4Placeholder)
        {
            // For '{' and '}' this builds the lazy pattern \{.*?\}, so each match stops at the
            // first closing delimiter; '.' does not match a newline, so a placeholder split across
            // lines is not found. The backslash escape suits punctuation delimiters.
            string pattern = "\\" + startPattern4Placeholder + ".*?\\" + endPattern4Placeholder;

            Regex regex = new Regex(@pattern);

            MatchCollection matchCollection = regex.Matches(text);

            int placeholdersCount = matchCollection.Count;

            // A set, so the text a{x}b{y}{x} yields only x and y; text with no delimiters yields
            // an empty set.
            ISet<string> placeholders = new HashSet<string>();

            foreach (Match match in matchCollection)
            {
                //去掉左右两边的占位符，把剩余的当占位符的名称。
                string placeholder = match.Value.Trim(new Char[] { startPattern4Placeholder, endPattern4Placeholder });
                placeholders.Add(placeholder);
            }
            return placeholders;
        }

        /// <summary>
        /// 获取md5摘要--到小写
        /// </summary>
        /// <param name="encode">编码类型</param>
        /// <param name="sourceString">要加密的字符串</param>
        /// <returns>加密后的字符串</returns>
        public static string getMD5String(Encoding encode, string sourceString)
        {
            MD5 md5 = MD5.Create();
            byte[] bytes = md5.ComputeHash(encode.GetBytes(sourceString));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                // Each of the 16 digest bytes becomes two lowercase hex digits, so the result is
                // always 32 characters and a byte of 10 becomes 0a.
                sb.Append(bytes[i].ToString("x2"));
            }
            return sb.ToString();
        }

    }
}
