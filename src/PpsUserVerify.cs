/*
 * Verifies a PPS login locally without any remote call: the client's sign must equal the lowercase
 * MD5 of uid, time and the appKey setting joined by '&'. A matching sign that also passes the
 * allow/reject check returns the uid. A missing or mismatched sign, a rejected user or an
 * exception returns "-1", and only an unparsable request returns null.
 */
using System;
using System.Collections;
using MUTools;
using Config;
using System.Web;
using Server.Tools;
using System.Configuration;

public class PpsUserVerify
{
    public static byte[] LoginVerify(byte[] arrByteData)
    {
        try
        {
            Hashtable tableSid = VerifySIDManager.GetSIDInfo(arrByteData);
            if (tableSid == null) return null;

            string uid = tableSid["uid"].ToString();
            string time = tableSid["time"].ToString();
            string  sign = tableSid["sign"].ToString();

            if (string.IsNullOrEmpty(sign))
            {
                LogManager.WriteLog(LogTypes.SidInfo, "调用sidInfo接口失败");
                return VerifySIDManager.GetServerReturnData1("-1"); 
            }

            string appKey = ConfigurationManager.AppSettings["appKey"];


            // E.g. uid 42, time 100 and key k hash "42&100&k"; the time value is only hashed,
            // never compared with the clock.
            string signTemp = uid + "&" + time + "&" + appKey;
            string signMd5 = MD5Hashing.HashString(signTemp).ToLower();

            // Both sides are lowercased, so the client's sign matches regardless of hex case.
            if (!sign.ToLower().Equals(signMd5))
            {
                return VerifySIDManager.GetServerReturnData1("-1"); 
            }
            
            
            ReadConfig config = new ReadConfig();
            
             

            string allowReject = config.AllowReject;
            bool isAllow = VerifySIDManager.CheckAllowReject(config.PlatformName + uid, allowReject);

            if (!isAllow) return VerifySIDManager.GetServerReturnData1("-1"); 
            return  VerifySIDManager.GetServerReturnData1(uid);
                                
        }
        catch (Exception ex)
        {
            DataHelper.WriteFormatExceptionLog(ex, "出错异常", false, false);
            return VerifySIDManager.GetServerReturnData1("-1"); 
        }
    }

}
