/*
 * Checks a login token against a remote service. User id and time are read from the request bytes,
 * joined with channel id, app id and app key from config, MD5-hashed and sent as the CheckToken
 * query parameter. If the JSON reply has code "0" and the allow/reject check on platform name plus
 * user id passes, the reply bytes carry the user id; otherwise they carry "-1". Null is returned
 * when SID info or the response cannot be parsed, or when any exception is thrown.
 */
using System;
using System.Collections;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Server.Tools;
using System.Data.Common;
using MySql.Data.MySqlClient;
using MUTools;

namespace KuGou
{
    public class KuGouVerify
    {
        public static byte[] LoginVerify(byte[] arrByteData)
        {
           
            Config.ReadConfig readconf = new Config.ReadConfig();

            // Starts empty so the catch block can log it even when failure happens before the uid
            // is read.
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
                Hashtable rspTable = (Hashtable)MUJson.jsonDecode(response);
                if (rspTable == null)
                {
                    LogManager.WriteLog(LogTypes.SidInfo, "[异常]rspTable=null");
                    return null;
                }
                Hashtable response1 = (Hashtable)rspTable["response"];
                // A non-zero code is logged and answered with a "-1" reply instead of null.
                if (!response1["code"].ToString().Equals("0"))
                {
                    LogManager.WriteLog(LogTypes.SidInfo, "调用sidInfo接口失败："+response1["message"]);
                    return VerifySIDManager.GetServerReturnData1("-1");
                }

                string selectAllowReject = readconf.AllowReject;//  允许适配多个平台的选项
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
                VerifySIDManager.LoginIp(GetUserIp.GetRealIp(), "kugou");
                LogManager.WriteLog(LogTypes.SidInfo, "账号：" + userid + "===IP:" + GetUserIp.GetRealIp() + "===[异常]:" + e.Message);
                return null;
            }
        }




    }
}
