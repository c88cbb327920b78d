/*
 * Verifies a Dalravel login with a GET carrying app ID, user, token, current Unix time and an
 * uppercase MD5 of those values followed by the app key. The reply is read as '|'-separated text
 * whose first field is the user ID. That field, not the client's uid, is what the allow/reject
 * check and the returned data use. Replies with fewer than two fields are logged and refused with
 * "-1", while an empty reply, empty sid or exception gives null.
 */
using System;
using System.Collections;
using MUTools;
using Config;
using System.Web;
using Server.Tools;
using Server.Data;
using System.Security.Cryptography;

namespace dalravel
{
    public class DalravelVerify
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



                int Times = DataHelper.UnixSecondsNow();


                // E.g. AppId 5, uid 7, sid t, time 100 and key k hash "57t100k"; with no
                // separators, the field order must match the platform's exactly.
                string SignStr = config.AppId + uid + sid + Times + config.AppKey;

                string SignMD5 = MD5Hashing.HashString(SignStr).ToUpper();

                string strInfo = "AppID=" + config.AppId;
                strInfo += "&PUserID=" + uid;
                strInfo += "&Token=" + sid;
                strInfo += "&Times=" + Times;
                strInfo += "&Sign=" + SignMD5;

                string jsonResult = Util.Get(config.ServerUrl + "?" + strInfo);

                if (string.IsNullOrEmpty(jsonResult)) return null;

                // 校验返回的结果
                String[] resultArr = jsonResult.Split('|');
                // Only the field count is checked; the contents of the second field are not
                // inspected.
                if (resultArr.Length < 2)
                {
                    LogManager.WriteLog(LogTypes.SidInfo, "[响应结果]" + jsonResult);
                    return VerifySIDManager.GetServerReturnData1("-1");
                }

                String returnUid = resultArr[0];
                string allowReject = config.AllowReject;
                bool isAllow = VerifySIDManager.CheckAllowReject(config.PlatformName + returnUid, allowReject);
                return isAllow ? VerifySIDManager.GetServerReturnData1(returnUid) : VerifySIDManager.GetServerReturnData1("-1");
            }
            catch (Exception ex)
            {
                DataHelper.WriteFormatExceptionLog(ex, "出错异常", false, false);
                return null;
            }



        }
    }
}
