/*
 * Checks a player's login token with the distribution platform. The uid and time are read from the
 * request bytes, and an MD5 token is built from the configured channel id, app id and key together
 * with them. The platform's CheckToken answer then decides the reply. Replies come from
 * GetServerReturnData1, carrying the uid on success or "-1" on rejection, while null means the
 * request or the reply could not be used.
 */
using System;
using System.Collections;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Server.Tools;
using System.Data.Common;
using MySql.Data.MySqlClient;
using MUTools;
using KuGou;

namespace KuGou
{
    public class KuGouVerify
    {
        public static byte[] LoginVerify(byte[] arrByteData)
        {
           
            Config.ReadConfig readconf = new Config.ReadConfig();

            string userid = "";
            try
            {
                Hashtable sidTableTemp = VerifySIDManager.GetSIDInfo(arrByteData);
                if (sidTableTemp == null) return null;
                userid = sidTableTemp["uid"].ToString();

                string strTime = sidTableTemp["time"].ToString();

                // 登陆验证。
                string para = readconf.ChannelId + "|";
                para += readconf.AppId + "|";
                para += userid + "|";
                para += strTime + "|";
                para += readconf.AppKey;

              

                para = MD5Hashing.HashString(para);
                string response = Util.Get(readconf.ServerUrl + "?r=ValidateIsLogined/CheckToken&Token=" + para);
                // A reply that does not decode to a JSON object either gives null, handled next,
                // or fails the cast, which the catch turns into null.
                Hashtable rspTable = (Hashtable)MUJson.jsonDecode(response);
                if (rspTable == null)
                {
                    LogManager.WriteLog(LogTypes.SidInfo, "[异常]rspTable=null");
                    return null;
                }
                Hashtable response1 = (Hashtable)rspTable["response"];
                // A missing response object or code throws and ends in the catch, so only a code
                // of exactly "0" lets the login continue.
                if (!response1["code"].ToString().Equals("0"))
                {
                    LogManager.WriteLog(LogTypes.SidInfo, "调用sidInfo接口失败："+response1["message"]);
                    return VerifySIDManager.GetServerReturnData1("-1");
                }

                string selectAllowReject = readconf.AllowReject;//  允许适配多个平台的选项
                // Even with a valid token, the player is accepted only if CheckAllowReject passes
                // for the platform name prefixed to the uid.
                bool result = VerifySIDManager.CheckAllowReject(readconf.PlatformName + userid, selectAllowReject);
                if (result)
                {
                    return VerifySIDManager.GetServerReturnData1(userid);
                }
                else
                {
                    return VerifySIDManager.GetServerReturnData1("-1");
                }
            }
            catch (Exception e)
            {
                // On any failure, the caller's IP is recorded under the channel name before null
                // is returned.
                VerifySIDManager.LoginIp(GetUserIp.GetRealIp(), "kugou");
                LogManager.WriteLog(LogTypes.SidInfo, "账号：" + userid + "===IP:" + GetUserIp.GetRealIp() + "===[异常]:" + e.Message);
                return null;
            }
        }




    }
}
