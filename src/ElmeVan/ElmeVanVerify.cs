/*
 * Verifies a login token with a remote service using a time-stamped MD5 signature, then maps the
 * answer to the server's reply bytes. LoginVerify reads token from GetSIDInfo and builds sign from
 * the fixed gameId, the current Unix seconds and AppKey. It posts pid, gid, time, sign and token,
 * and accepts only a state of 1, after which the uid in the data object goes through the whitelist
 * check. Missing input, an empty or undecodable response and exceptions give null, while a
 * rejected state or a whitelist miss gives "-1".
 */
using Server.Tools;
using System;
using System.Web;
using System.Collections;

namespace ElmeVan
{
    public class ElmeVanVerify
    {
        /// <summary>
        /// Used both in the signed string and as the gid field, so both come from this one value.
        /// </summary>
        private const int gameId = 1001149;

        public static byte[] LoginVerify(byte[] arrByteData)
        {
            try
            {
                Hashtable ht = VerifySIDManager.GetSIDInfo(arrByteData);
                if (ht == null) { return null; }
                string token = ht["token"].ToString();
                // The seconds are taken once, so the signed time and the posted time are always
                // the same value.
                int time = DataHelper.UnixSecondsNow();
                
                if (string.IsNullOrEmpty(token)) { return null; }

                Config.ReadConfig red = new Config.ReadConfig();

                // E.g. time 1000 and AppKey "k" give "10011491000k"; the hash is lowercased before
                // it is sent.
                string signP = Convert.ToString(gameId) + Convert.ToString(time) + red.AppKey;
                string sign = MD5Hashing.HashString(signP).ToLower();

                string xml = "pid=" + red.AppId;
                xml = xml + "&gid=" + gameId;
                xml = xml + "&time=" + time;
                xml = xml + "&sign=" + sign;
                xml = xml + "&token=" + token;

                
                string ret = Util.doPost(red.ServerUrl, xml);
                if (string.IsNullOrEmpty(ret))
                {
                    LogManager.WriteLog(LogTypes.SidInfo, "[响应结果]为null");
                    return null;
                }
                Hashtable rsp = (Hashtable)MUJson.jsonDecode(ret);

                if (rsp == null)
                {
                    LogManager.WriteLog(LogTypes.SidInfo, "[响应结果]为rspTable==null");
                    return null;
                }

                // Convert.ToInt32 turns a missing state into 0, which is rejected.
                if (Convert.ToInt32(rsp["state"]) != 1)
                {
                    // msg is URL-decoded only for the log line.
                    LogManager.WriteLog(LogTypes.SidInfo, "msg=" + HttpUtility.UrlDecode(rsp["msg"].ToString()));
                    return VerifySIDManager.GetServerReturnData1("-1");
                }
                Hashtable rsUser = (Hashtable)rsp["data"];

                string uid = rsUser["uid"].ToString();

                string AllowReject = red.AllowReject;

                //白名单
                bool AllowRe = VerifySIDManager.CheckAllowReject(red.PlatformName + uid, AllowReject);

                return AllowRe ? VerifySIDManager.GetServerReturnData1(uid) : VerifySIDManager.GetServerReturnData1("-1");
            }
            catch (Exception e)
            {
                DataHelper.WriteFormatExceptionLog(e, "出错异常");
                return null;
            }
        }


    }
}
