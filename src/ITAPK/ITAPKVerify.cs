/*
 * Verifies a client login session with the configured SDK server and returns a packed reply for
 * the game server, and also looks up ids in a configured blacklist. LoginVerify signs a GET
 * request with the game id and sid. It accepts only when the server reports success for the same
 * uid and the allow/reject list admits the platform-prefixed uid. CheckIsBlackUser fills a shared
 * dictionary from app settings once and then answers lookups under a lock.
 */
using System;
using System.Collections;
using System.Configuration;
using Maticsoft.DBUtility;
using Newtonsoft.Json;
using System.Collections.Generic;


namespace ITAPK
{
    public class ITAPKVerify
    {
        public static byte[] LoginVerify(byte[] arrByteData)
        {
            try
            {
                Hashtable hash = VerifySIDManager.GetSIDInfo(arrByteData);
                if (hash == null)
                {
                    return null;
                }
                // A missing sid or uid key makes ToString throw, and the catch below turns that
                // into null.
                string sid = hash["sid"].ToString();
                string uid = hash["uid"].ToString();

                if (string.IsNullOrEmpty(sid))
                {
                    return null;
                }
                Config.ReadConfig configReader = new Config.ReadConfig();
                string sdkServer = configReader.ServerUrl;
                string gameId = configReader.GameId;

                string basestring = "appid=" + gameId;
                basestring += "&sessionid=" + sid;

                // For game id 10 and sid abc the hashed text is appid=10&sessionid=abc, and the
                // lowercased hash is appended as sign.
                string sign = Server.Tools.MD5Hashing.HashString(basestring).ToLower();

                string postPara = basestring + "&sign=" + sign;
                Server.Tools.LogManager.WriteLog(Server.Tools.LogTypes.SidInfo, "提交信息：" + sdkServer);
                string strBackSdk = Util.Get(sdkServer + "?r=auth/verify&" + postPara);
                if (string.IsNullOrEmpty(strBackSdk))
                {
                    return null;
                }
                // A reply that decodes to null or to something other than a table throws here or
                // at the status lookup, and the call ends in null.
                Hashtable hashRet = (Hashtable)MUJson.jsonDecode(strBackSdk);

                // The uid the SDK returns must equal the one the client sent; Convert.ToString
                // maps a missing uid to an empty string.
                if (hashRet["status"].ToString().Equals("success") && Convert.ToString(hashRet["uid"]) == uid)
                {
                    //做黑白名单处理
                    string allowReject = configReader.AllowReject;
                    bool checkResult = VerifySIDManager.CheckAllowReject(configReader.PlatformName + uid, allowReject);
                    if (!checkResult)
                    {
                        return VerifySIDManager.GetServerReturnData1("-1");
                    }
                    return VerifySIDManager.GetServerReturnData1(uid);
                }
                else
                {
                    return VerifySIDManager.GetServerReturnData1("-1");
                }
            }
            catch (Exception ex)
            {
                Server.Tools.DataHelper.WriteFormatExceptionLog(ex, "出错异常", false, false);
                return null;
            }
        }

        /// <summary>
        /// Shared by all callers and filled lazily. An empty dictionary means the BlackList setting
        /// has not been loaded, so an empty setting is read again on every call.
        /// </summary>
        protected static Dictionary<string, int> dictBlackList = new Dictionary<string, int>();

        /// <summary>
        /// 判断是否是黑名单玩家
        /// </summary>
        /// <param name="strUserID"></param>
        /// <returns></returns>
        public static bool CheckIsBlackUser(string strUserID)
        {
            lock (dictBlackList)
            {
                if (dictBlackList.Count <= 0)
                {
                    string strBlackList = System.Configuration.ConfigurationManager.AppSettings["BlackList"].ToString();
                    if (!string.IsNullOrEmpty(strBlackList))
                    {
                        // Entries are split on commas without trimming, so "a, b" stores "a" and "
                        // b"; a duplicate entry just overwrites the earlier one.
                        string[] arrList = strBlackList.Split(',');
                        if (arrList != null)
                        {
                            for (int i = 0; i < arrList.Length; i++)
                            {
                                try
                                {
                                    dictBlackList[arrList[i]] = 1;
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }
                int nValue = 0;
                // TryGetValue leaves nValue at 0 for unknown ids, so only listed ids return true.
                dictBlackList.TryGetValue(strUserID, out nValue);
                if (1 == nValue)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
