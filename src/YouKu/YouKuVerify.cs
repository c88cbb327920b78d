/*
 * Verifies a client session with the configured SDK server by POSTing the session id, the app key
 * and an HMAC-MD5 signature, then packs the uid the SDK reports for the game server. Null means a
 * missing session, an empty or undecodable reply, or an exception. "-1" means the SDK reported
 * failure or the allow/reject list refused the platform-prefixed uid.
 */
using System;
using System.Collections;
using Maticsoft.DBUtility;
using Newtonsoft.Json;
using System.Web;

namespace YouKu
{
    public class YouKuVerify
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
                string sid = hash["sid"].ToString();
                if (string.IsNullOrEmpty(sid))
                {
                    return null;
                }
                Config.ReadConfig configReader = new Config.ReadConfig();
                Config.ReadPayConfig readPayConfig = new Config.ReadPayConfig();
                // The signed text is appkey=<AppKey>&sessionid=<sid>, keyed with the pay config's
                // PublicKey. The posted fields list sessionid first, but the signature covers this
                // fixed order.
                string sig = HmacSign.MakeHmacMd5Sig("appkey=" + configReader.AppKey + "&sessionid=" + sid, readPayConfig.PublicKey);

                string postPara = "sessionid=" + sid;
                postPara += "&appkey=" + configReader.AppKey;
                postPara += "&sign=" + sig.ToLower();

                string str = Util.doPost(configReader.ServerUrl, postPara);
                if (string.IsNullOrEmpty(str))
                {
                    return null;
                }
                Hashtable meshashRet = (Hashtable)MUJson.jsonDecode(str);
                if (meshashRet == null)
                {
                    return null;
                }
                if (meshashRet["status"].ToString() == "success")
                {
                    // This uid comes from the SDK reply, not from the client, and it is the one
                    // that gets checked and packed.
                    string uid = meshashRet["uid"].ToString();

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
    }
}
