/*
 * Checks a client login token against a remote platform service and turns the outcome into the
 * byte reply the game server expects. The request bytes are parsed into a table holding sid and
 * uid. A lowercase MD5 auth value is computed over gid, session_key and user_id joined with the
 * secret key, and the same fields, URL-encoded, are posted along with that auth. A JSON reply
 * whose result is true, followed by a passed allow/reject check, yields the uid. A negative or
 * error reply yields "-1", while an empty reply, undecodable JSON, an empty sid or an exception
 * yields null.
 */
using System;
using System.Collections;
using MUTools;
using Config;
using System.Web;
using Server.Data;
using Server.Tools;

namespace CymeVik
{
    public class CymeVikVerify
    {
        public static byte[] LoginVerify(byte[] arrByteData)
        {
            try
            {
                Hashtable tableSid = VerifySIDManager.GetSIDInfo(arrByteData);
                if (tableSid == null) return null;


                string sid = tableSid["sid"].ToString();
                string uid = tableSid["uid"].ToString();
                if (string.IsNullOrEmpty(sid)) return null;

                ReadConfig config = new ReadConfig();

                string strInfo = "gid=" + config.AppId;
                strInfo += "&session_key=" + sid;
                strInfo += "&user_id=" + uid;
                // The hash covers the raw, unencoded values while the posted body below encodes
                // them; e.g. for AppId 10, sid abc and uid 7 the hashed text is
                // "gid=10&session_key=abc&user_id=7&" followed by the secret key.
                string auth = MD5Hashing.HashString(strInfo + "&" + config.SecretKey).ToLower();


                strInfo = "gid=" + HttpUtility.UrlEncode(config.AppId) + "&session_key=" + HttpUtility.UrlEncode(sid) + "&user_id=" + HttpUtility.UrlEncode(uid) + "&auth=" + auth;

                string jsonResult = Util.doPost(config.ServerUrl, strInfo);
                if (string.IsNullOrEmpty(jsonResult)) return null;


                Hashtable rspTable = (Hashtable)MUJson.jsonDecode(jsonResult);

                if (rspTable == null)
                {
                    LogManager.WriteLog(LogTypes.SidInfo, "调用sidInfo接口失败rspTable == null");
                    return null;
                }


                byte[] returnData = null;
                // A reply without a result key is treated as an error: its error value is itself
                // decoded as JSON to log code and msg, and the login is refused with "-1".
                if (!rspTable.Contains("result"))
                {
                    string strErr = rspTable["error"].ToString();
                    Hashtable rstErr = (Hashtable)MUJson.jsonDecode(strErr);
                    LogManager.WriteLog(LogTypes.SidInfo, "调用sidInfo接口失败code=" + rstErr["code"] + "===msg=" + rstErr["msg"]);
                    return VerifySIDManager.GetServerReturnData1("-1");
                }
                else
                {
                    if (Convert.ToBoolean(rspTable["result"]))
                    {

                        string allowReject = config.AllowReject;
                        // The allow/reject list is checked against the platform name prefixed to
                        // the uid, not the bare uid.
                        bool isAllow = VerifySIDManager.CheckAllowReject(config.PlatformName + uid, allowReject);
                        if (!isAllow) return VerifySIDManager.GetServerReturnData1("-1");
                        returnData = VerifySIDManager.GetServerReturnData1(uid);

                    }
                    else
                    {
                        returnData = VerifySIDManager.GetServerReturnData1("-1");
                    }
                }


                return returnData;
            }
            catch (Exception ex)
            {
                DataHelper.WriteFormatExceptionLog(ex, "出错异常", false, false);
                return null;
            }



        }
    }
}
