/*
 * Accepts a login without contacting any remote service: LoginVerify takes uid from the unpacked
 * request and applies only the whitelist check. The whitelist key is PlatformName followed by uid,
 * checked against the allow_reject app setting. Null unpacked input gives null; a missing uid, a
 * whitelist miss or any other exception gives the "-1" reply.
 */
using MUTools;
using Server.Tools;
using System;
using System.Web;
using System.Configuration;
using System.Collections;
using System.Security.Cryptography;
using Config;

namespace MU
{
    /// <summary>
    /// Mu SDK登录验证
    /// </summary>
    public class MuVerify
    {
        public static byte[] LoginVerify(byte[] arrByteData)
        {
            try
            {
                Hashtable ht = VerifySIDManager.GetSIDInfo(arrByteData);
                
                if (ht == null) { return null; }
                
                Config.ReadConfig reg = new Config.ReadConfig();

                string uid = ht["uid"].ToString();

                string AllowReject = ConfigurationManager.AppSettings["allow_reject"];

                //白名单
                bool AllowRe = VerifySIDManager.CheckAllowReject(reg.PlatformName + uid, AllowReject);

                return AllowRe ? VerifySIDManager.GetServerReturnData1(uid) : VerifySIDManager.GetServerReturnData1("-1");
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogTypes.Error, "err:" + ex.Message);
                return VerifySIDManager.GetServerReturnData1("-1");
            }
        }
    }
}
