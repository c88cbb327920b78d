/*
 * Verifies a login ticket. It reads request fields through VerifySIDManager.GetSIDInfo and posts a
 * signed form containing the ticket to the configured server URL. On a JSON reply with code 1, it
 * checks the returned user id against the reject rules before building the response bytes. Null
 * means the request could not be processed. A "-1" payload means verification or the reject check
 * failed.
 */
using System;
using System.Web;
using Server.Tools;
using System.Collections;

namespace VelneLor
{
    public class VelneLorVerify
    {
        /// <summary>
        /// 验证登录
        /// </summary>
        /// <param name="arrByteData"></param>
        /// <returns></returns>
        public static byte[] LoginVerify(byte[] arrByteData)
        {
            try
            {
                System.Collections.Hashtable objHT = VerifySIDManager.GetSIDInfo(arrByteData);
                if (objHT == null)
                {
                    return null;
                }
                // A missing "ticket" key throws here, and the catch below turns that into null.
                string strTicket = objHT["ticket"].ToString();
                if (string.IsNullOrEmpty(strTicket))
                {
                    return null;
                }

                Config.ReadConfig config = new Config.ReadConfig();
                // The signed text is AppId, a fixed literal, the ticket and AppKey joined
                // together, and the form sends its MD5 in upper case.
                string signOri = config.AppId + "4825" + strTicket + config.AppKey;
                string sign = "cp_id="+config.AppId;
				sign += "&game_id=48";
				sign += "&server_id=25";
				sign += "&ticket=" + strTicket;
				sign += "&sign=" + MD5Hashing.HashString(signOri).ToUpper();
				sign += "&formart=json";
				
				// An empty reply body gives null rather than a "-1" payload.
				string ret = Util.doPost(config.ServerUrl,sign);
				if(string.IsNullOrEmpty(ret))
				{
					return null;
				}
				
				System.Collections.Hashtable objHT1 = (System.Collections.Hashtable)MUJson.jsonDecode(ret);
				if(objHT1 == null)
				{
					return null;
				}

				// A non-numeric code throws and ends in the catch below. Any code other than 1
				// gives the "-1" payload.
				if (int.Parse(objHT1["code"].ToString()) == 1)
				{
                    //验证封停
					System.Collections.Hashtable tableLogin = (System.Collections.Hashtable)objHT1["data"];
				    String cUser = tableLogin["user_id"].ToString();
				    string allowstrReject = config.AllowReject;
				    // The reject check uses the platform-prefixed id, while the response is built
				    // from the bare user id.
				    bool VerifyRejectUser = VerifySIDManager.CheckAllowReject(config.PlatformName + cUser, allowstrReject);
                    return VerifyRejectUser ? VerifySIDManager.GetServerReturnData1(cUser) : VerifySIDManager.GetServerReturnData1("-1"); 
				}
                return VerifySIDManager.GetServerReturnData1("-1"); 
            }
            catch (Exception e)
            {
                // Every exception is logged and returned as null, the same result as invalid
                // input.
                Server.Tools.DataHelper.WriteFormatExceptionLog(e, "出错异常", false, false);
                return null;
            }
        }
    }
}
