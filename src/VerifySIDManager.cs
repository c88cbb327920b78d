/*
 * Holds the shared steps of login checking. These are decoding the client's JSON login data,
 * building the signed reply, checking the allow list and logging the IPs of failed logins.
 */
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Text;
using Server.Tools;

/// <summary>
/// 登录验证的公共部分
/// </summary>
public class VerifySIDManager
{
    /// <summary>
    /// 客户端提交的渠道SDK登录信息(UTF-8 JSON对象)
    /// </summary>
    public static Hashtable GetSIDInfo(byte[] arrByteData)
    {
        if (arrByteData == null || arrByteData.Length == 0)
        {
            return null;
        }
        // Anything that does not decode to a JSON object gives null. That covers arrays, scalars
        // and malformed text.
        return MUJson.jsonDecode(Encoding.UTF8.GetString(arrByteData)) as Hashtable;
    }

    /// <summary>
    /// 返回给客户端的登录结果, uid为"-1"表示失败
    /// </summary>
    public static byte[] GetServerReturnData1(string uid)
    {
        int time = DataHelper.UnixSecondsNow();
        Dictionary<string, object> data = new Dictionary<string, object>();
        data["uid"] = uid;
        data["time"] = time;
        // MD5Helper hashes the uid, then the time's decimal digits, then the MD5Key setting. For
        // example, uid "-1" at time 1700000000 hashes "-11700000000" followed by the key.
        data["sign"] = MD5Helper.get_md5_string(uid + time + ConfigurationManager.AppSettings["MD5Key"]);
        return Encoding.UTF8.GetBytes(MUJson.jsonEncode(data));
    }

    /// <summary>
    /// 白名单: 为空时都允许, 否则只允许列表(逗号分隔, 平台名+uid)中的账号
    /// </summary>
    public static bool CheckAllowReject(string platformUid, string allowReject)
    {
        if (string.IsNullOrEmpty(allowReject))
        {
            return true;
        }
        // This is an exact, case-sensitive match against each comma-separated entry, and entries
        // are not trimmed. So the list "a, b" lets in "a" but not "b".
        return new List<string>(allowReject.Split(',')).Contains(platformUid);
    }

    public static void LoginIp(string ip, string channel)
    {
        LogManager.WriteLog(LogTypes.SidInfo, channel + " 登录失败IP:" + ip);
    }
}
