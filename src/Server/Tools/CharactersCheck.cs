/*
 * Rejects null input and any string that contains a listed character or the two-dash sequence.
 */
using System;
using System.Web;

namespace Server.Tools
{
    public class CharactersCheck
    {
        /// <summary>
        /// One occurrence of any of these characters makes the input invalid.
        /// </summary>
        private static char[] InvalidCharacters = new char[] { '<', '>', '\\', '\'', '"', '=', '%', '\t', '\b','\r','\n' };              //定义无效数据集合
        private static string[] InvalidSqlStrings = new string[] { "--"};   //定义Sql注入无效数据集合
        /// <summary>
        /// 检验数据的有效性
        /// </summary>
        /// <param name="param">需检验的数据</param>
        /// <returns>true:数据有效，false:数据无效</returns>
        public static Boolean CheckInvalidCharacters(String param)
        {
            // Null is invalid, while an empty string passes every check and returns true.
            if (param == null)
                return false;
            if (param.IndexOfAny(InvalidCharacters) >= 0)
                return false;
            for (int i = 0; i < InvalidSqlStrings.Length; i++)
            {
                // For example, "a--b" is rejected, while a single dash is allowed.
                if (param.IndexOf(InvalidSqlStrings[i]) >= 0)
                    return false;
            }
            return true;
        }
    }
}
