/*
 * Verifies a Vellavan login by checking the allow/reject list first and then asking the platform
 * with a GET carrying openid, token and a lowercase MD5 of uid, sid and app key joined by '|'.
 * Only the exact reply "success" returns the uid. Any other non-empty reply, or a rejected user,
 * gives "-1", and an empty reply, empty sid or exception gives null.
 */
using System;
using System.Collections;
using MUTools;
using Config;
using System.Web;
using Server.Tools;
using Server.Data;

namespace Vellavan
{
    public class VellavanVerify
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



                string allowReject = config.AllowReject;
                bool isAllow = VerifySIDManager.CheckAllowReject(config.PlatformName + uid, allowReject);

                // The list is checked before the remote call, so rejected users never reach the
                // platform.
                if (!isAllow) return VerifySIDManager.GetServerReturnData1("-1");

                string dataInof = uid + "|" + sid + "|" + config.AppKey;
                string sign = MD5Hashing.HashString(dataInof).ToLower();

                // Values go into the query string as they are, without URL encoding.
                string strInfo = "openid=" + uid;
                strInfo += "&token=" + sid;
                strInfo += "&sign=" + sign;

                string jsonResult = Util.Get(config.ServerUrl + "?" + strInfo);

                if (string.IsNullOrEmpty(jsonResult)) return null;

                if (jsonResult.Equals("success"))
                {
                    return  VerifySIDManager.GetServerReturnData1(uid);
                }
                else
                {
                    return VerifySIDManager.GetServerReturnData1("-1");
                }
            }
            catch (Exception ex)
            {
                DataHelper.WriteFormatExceptionLog(ex, "出错异常", false, false);
                return null;
            }



        }
    }
}
