/*
 * Two MD5 helpers. MD5Hashing hashes text with one shared MD5 instance under a lock and returns 32
 * lowercase hex characters. MD5Helper wraps MD5Core and DataHelper.Bytes2HexString, and checks a
 * key-plus-parameters signature by exact string equality.
 */
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace Server.Tools
{
    /// <summary>
    /// 管理MD5哈希算法。
    /// </summary>
    public sealed class MD5Hashing
    {
        /// <summary>
        /// 定义MD5实例。
        /// </summary>
        static MD5 md5 = MD5.Create();

        /// <summary>
        /// 防止MD5实例化产生的构造函数。
        /// </summary>
        private MD5Hashing()
        {
        }

        /// <summary>
        /// 根据源字符串计算其MD5哈希。使用UTF-8编码形式。
        /// </summary>
        /// <param name="sourceString">源字符串</param>
        /// <returns>源字符串的MD5哈希</returns>
        public static string HashString(string sourceString)
        {
            return HashString(Encoding.UTF8, sourceString);
        }

        /// <summary>
        /// 根据源字符串计算其MD5哈希。用户指定使用何种编码形式。
        /// </summary>
        /// <param name="encode">编码方式</param>
        /// <param name="sourceString">源字符串</param>
        /// <returns>源字符串的MD5哈希</returns>
        public static string HashString(Encoding encode, string sourceString)
        {
            byte[] hashedDataBytes;
            // The shared hash object keeps state between calls, so concurrent ComputeHash calls on
            // it must be serialized.
            lock (md5)
            {
                hashedDataBytes = md5.ComputeHash(encode.GetBytes(sourceString));
            }
            StringBuilder hashedDataString = new StringBuilder();
            for (int i = 0; i < hashedDataBytes.Length; ++i)
            {
                // "x2" gives two lowercase hex digits per byte, so 16 bytes become 32 characters.
                // Callers that need upper case apply ToUpper.
                hashedDataString.Append(hashedDataBytes[i].ToString("x2"));
            }
            return hashedDataString.ToString();
        }
    }

/// <summary>
/// 描述: MD5Helper 类。
/// 功能: 提供一些MD5编码的套件。
/// </summary>
public class MD5Helper
{
    /// <summary>
    /// 取得原始文本MD5编码
    /// </summary>
    /// <param name="str">原始文本</param>
    /// <returns></returns>
    public static string get_md5_string(string str)
    {
        byte[] data = MD5Core.GetHash(str);

        return DataHelper.Bytes2HexString(data);
    }

    public static string get_md5_string(byte[] data)
    {
        // Reassigning the parameter does not change the caller's array.
        data = MD5Core.GetHash(data);

        return DataHelper.Bytes2HexString(data);
    }

    public static byte[] get_md5_bytes(string str)
    {
        return MD5Core.GetHash(str);
    }


    /// <summary>
    /// 判断MD5签名是否匹配
    /// </summary>
    /// <param name="strMD5Key">Key</param>
    /// <param name="strMD5Param">参数</param>
    /// <param name="strClientMD5">客户端传入的MD5签名</param>
    /// <returns></returns>
    public static bool VerifyMD5(string strMD5Key, string strMD5Param, string strClientMD5)
    {
        #region 暂时带上
        // A null key, or the literal "none", fails every check.
        if (strMD5Key == null || "none" == strMD5Key)
        {
            return false;
        }
        #endregion

        // The key comes first and the parameters follow with no separator. The == comparison is
        // ordinal and case-sensitive, so the client must send the same letter case as the computed
        // string.
        string strHashString = get_md5_string(strMD5Key + strMD5Param);
        if (strHashString == strClientMD5)
        {
            return true;
        }
        return false;
    }

    public MD5Helper() {}
}
}
