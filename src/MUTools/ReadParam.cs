/*
 * Turns HTTP request data into key/value dictionaries and prepares them for signing. ReadParam
 * reads either the query collection or a form-encoded body, URL-decodes each value and also hands
 * back the raw text through jsonStr. The body readers return null when the number of "&"-separated
 * pairs differs from the count the caller expects. Sort then drops signature fields and joins the
 * remaining pairs as key=value separated by "&".
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;

namespace MUTools
{
    /// <summary>
    /// 参数读取和排序
    /// </summary>
    public static class ReadParam
    {
        /// <summary>
        /// 读取通过get方式传递的Query参数
        /// </summary>
        public static Dictionary<string, string> QueryStringParam(NameValueCollection arr, out string jsonStr)
        {
            jsonStr = "";
            var dic = new Dictionary<string, string>();
            //Query数据
            for (var i = 0; i < arr.Count; i++)
            {
                // Pairs are appended with no separator, so a=1 and b=2 give "a=1b=2". For a
                // repeated key, NameValueCollection returns its values joined by commas.
                jsonStr = jsonStr + arr.AllKeys[i] + "=" + HttpUtility.UrlDecode(arr[arr.AllKeys[i]]);
                dic.Add(arr.AllKeys[i], HttpUtility.UrlDecode(arr[arr.AllKeys[i]]));
            }
            return dic;
        }
        /// <summary>
        /// 读取Body参数并进行排序
        /// </summary>
        /// <param name="streamResponse">读取的流</param>
        /// <param name="paraLen">参数个数</param>
        /// <param name="jsonStr">存放Body体数据</param>
        /// <returns>返回值可能为空,这时要判断jsonStr是否为空</returns>
        public static SortedDictionary<string, string> SortGetParam(Stream streamResponse, int paraLen, out string jsonStr)
        {
            jsonStr = "";
            var line = "";

            //Body数据
            var reader = new StreamReader(streamResponse, Encoding.Default);
            // Lines are joined without their line breaks, so a body split over several lines
            // becomes one string.
            while ((line = reader.ReadLine()) != null)
            {
                jsonStr = jsonStr + line;
            }
            // The caller's stream is closed here, so it cannot be read again afterwards.
            streamResponse.Close();
            reader.Close();

            //数据排序优先级
            var nameValue = jsonStr.Split('&');
            // "a=1&b=2" splits into 2 pieces, and any other count returns null while jsonStr still
            // holds the body. An empty body splits into one empty piece.
            if (nameValue.Length != paraLen)
            {
                return null;
            }

            // SortedDictionary keeps keys in the default string comparer's order, which is what
            // makes this reader "sorted".
            var dictionarys = new SortedDictionary<string, string>();
            for (var i = 0; i < nameValue.Length; i++)
            {
                // The limit of 2 keeps any '=' inside the value. A piece without '=' makes strs[1]
                // throw, and a repeated key makes Add throw.
                var strs = nameValue[i].Split(new[] { '=' }, 2);
                dictionarys.Add(strs[0], HttpUtility.UrlDecode(strs[1]));
            }
            return dictionarys;
        }
        /// <summary>
        /// 通过post方式传递的Body参数
        /// </summary>
        /// <param name="streamResponse">读取的流</param>
        /// <param name="paraLen">参数个数</param>
        /// <param name="jsonStr">存放Body体数据</param>
        /// <returns>返回值可能为空,这时要判断jsonStr是否为空</returns>
        public static Dictionary<string, string> GetParam(Stream streamResponse, int paraLen, out string jsonStr)
        {
            jsonStr = "";
            var line = "";
            //Body数据
            var reader = new StreamReader(streamResponse, Encoding.Default);
            while ((line = reader.ReadLine()) != null)
            {
                jsonStr = jsonStr + line;
            }
            streamResponse.Close();
            reader.Close();

            var nameValue = jsonStr.Split('&');
            // Same pair-count gate as SortGetParam: a mismatch returns null and leaves the raw
            // body in jsonStr.
            if (nameValue.Length != paraLen)
            {
                return null;
            }

            // This variant uses a plain Dictionary, so keys are not sorted.
            var dictionarys = new Dictionary<string, string>();
            for (var i = 0; i < nameValue.Length; i++)
            {
                var strs = nameValue[i].Split(new[] { '=' }, 2);
                dictionarys.Add(strs[0], HttpUtility.UrlDecode(strs[1]));
            }
            return dictionarys;
        }
    }
    /// <summary>
    /// 排序
    /// </summary>
    public static class Sort
    {
        /// <summary>
        /// 去除签名和签名方式字段,加密时不能参与加密
        /// </summary>
        /// <param name="dicArrayPre">源数据数组</param>
        /// <param name="signKey">过滤字段一</param>
        /// <param name="singType">过滤字段二</param>
        /// <returns></returns>
        public static Dictionary<string, string> FilterPara(SortedDictionary<string, string> dicArrayPre, string signKey, string singType)
        {
            var retrunDic = new Dictionary<string, string>();
            foreach (var para in dicArrayPre)
            {
                //sign_type不参与加密,去除sign,sign_type
                if (!para.Key.Contains(signKey) && !para.Key.Contains(singType) && !string.IsNullOrEmpty(para.Value))
                {
                    retrunDic.Add(para.Key, para.Value);
                }
            }
            return retrunDic;
        }
        /// <summary>
        /// 去除签名和签名方式字段,加密时不能参与加密
        /// </summary>
        /// <param name="dicArrayPre">源数据数组</param>
        /// <param name="signKey">过滤字段一</param>
        /// <param name="singType">过滤字段二</param>
        /// <returns></returns>
        public static Dictionary<string, string> FilterPara(Dictionary<string, string> dicArrayPre, string signKey, string singType)
        {
            var retrunDic = new Dictionary<string, string>();
            foreach (var para in dicArrayPre)
            {
                //sign_type不参与加密,去除sign,sign_type
                if (!para.Key.Contains(signKey) && !para.Key.Contains(singType) && !string.IsNullOrEmpty(para.Value))
                {
                    retrunDic.Add(para.Key, para.Value);
                }
            }
            return retrunDic;
        }
        /// <summary>
        /// 字符拼接
        /// </summary>
        /// <param name="cArr">要拼接的数组</param>
        /// <returns></returns>
        public static string ConCatStr(SortedDictionary<string, string> cArr)
        {
            var md5Source = new StringBuilder();
            foreach (var para in cArr)
            {
                md5Source.Append(para.Key + "=" + para.Value + "&");
            }
            //去除最后一个&
            var len = md5Source.Length;
            // This assumes at least one pair: {a:1,b:2} builds "a=1&b=2&" and trims it to
            // "a=1&b=2", while an empty input leaves length 0 and Remove throws.
            md5Source.Remove(len - 1, 1);
            return md5Source.ToString();
        }
        /// <summary>
        /// 去除签名字段,加密时不能参与加密,值为空的字段保留
        /// </summary>
        /// <param name="dicArrayPre">源数据数组</param>
        /// <param name="signKey">过滤字段一</param>
        /// <returns></returns>
        public static Dictionary<string, string> FilterParaIsNullOrEmpty(SortedDictionary<string, string> dicArrayPre, string signKey)
        {
            var returnDic = new Dictionary<string, string>();
            foreach (var para in dicArrayPre)
            {
                //去除sign
                if (!para.Key.Contains(signKey))
                {
                    returnDic.Add(para.Key, para.Value);
                }
            }
            return returnDic;
        }
        /// <summary>
        /// 字符拼接
        /// </summary>
        /// <param name="cArr">要拼接的数组</param>
        /// <returns></returns>
        public static string ConCatStr(Dictionary<string, string> cArr)
        {
            var md5Source = new StringBuilder();
            foreach (var para in cArr)
            {
                md5Source.Append(para.Key + "=" + para.Value + "&");
            }
            //去除最后一个&
            var len = md5Source.Length;
            // Same trailing-"&" rule. Pair order follows the dictionary's own enumeration.
            md5Source.Remove(len - 1, 1);
            return md5Source.ToString();
        }
    }
}
