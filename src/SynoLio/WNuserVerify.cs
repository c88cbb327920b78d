/*
 * Verifies a session with a remote service through a signed GET request and returns the reply
 * bytes for the client's uid or for "-1". LoginVerify reads sid and uid from GetSIDInfo and sends
 * AppId, a fixed Act of 4, Uin, SessionId and an MD5 sign. It logs both the request and the raw
 * response. An ErrorCode of 1 accepts the uid the client supplied, with no whitelist check here.
 * Null unpacked input, an empty token, a null decoded response and exceptions give null.
 */
using Server.Tools;
using System;
using System.Web;
using System.Collections;

namespace SynoLio
{
    public class WNuserVerify
    {
        //云顶
        public static byte[] LoginVerify(byte[] arrByteData)
        {
            try
            {
                LogManager.WriteLog(LogTypes.SidInfo, "1");
                Hashtable ht = VerifySIDManager.GetSIDInfo(arrByteData);
                if (ht == null) { return null; }
                LogManager.WriteLog(LogTypes.SidInfo, "2");
                string token = ht["sid"].ToString();
                string uid = ht["uid"].ToString();

                LogManager.WriteLog(LogTypes.SidInfo, "3");

                if (string.IsNullOrEmpty(token)) { return null; }

                Config.ReadConfig red = new Config.ReadConfig();

                string xml = "AppId=" + red.AppId;
                xml += "&Act=4";
                xml = xml + "&Uin=" + uid;
                xml = xml + "&SessionId=" + token;

                // Fields are hashed in the order they are sent, with Act as the literal "4": AppId
                // "10", uid "7", token "t" and AppKey "k" give "1047tk".
                string md5P = red.AppId + "4" + uid + token + red.AppKey;

                string sign = MD5Hashing.HashString(md5P);
                xml = xml + "&Sign=" + sign;

                LogManager.WriteLog(LogTypes.SidInfo, "提交信息：" + red.ServerUrl + "?" + xml);

                string ret = Util.Get(red.ServerUrl + "?" + xml);

                LogManager.WriteLog(LogTypes.SidInfo, "[响应结果]" + ret);

                Hashtable hs = (Hashtable)MUJson.jsonDecode(ret);

                if (hs == null)
                { return null; }

                // Convert.ToInt64 turns a missing ErrorCode into 0, which is rejected; a
                // non-numeric one throws into the catch.
                return Convert.ToInt64(hs["ErrorCode"]) == 1 ? VerifySIDManager.GetServerReturnData1(uid) : VerifySIDManager.GetServerReturnData1("-1");
            }
            catch (Exception e)
            {
                DataHelper.WriteFormatExceptionLog(e, "出错异常");
                return null;
            }
        }
    }
}
