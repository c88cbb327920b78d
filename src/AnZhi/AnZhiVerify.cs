/*
 * Verifies a login token with the platform server. It reads sid and uid from the client's request
 * bytes, then posts them with a timestamp and a Base64 sign to the configured URL and decodes the
 * JSON reply. When the reply's success flag is 1, it returns the server payload built for the
 * decoded uid. Missing input, an empty or unparsable reply, and any exception yield null, while a
 * rejected login yields the payload for "-1".
 */
using System;
using System.Collections;
using Server.Tools;
using YingYongHui;

/// <summary>
///AnZhiVerify 的摘要说明
/// </summary>
namespace AnZhi
{
    public class AnZhiVerify
    {


        public static byte[] LoginVerify(byte[] arrByteData)
        {
            try
            {
                //获取sid信息
                Hashtable reqDataTable = VerifySIDManager.GetSIDInfo(arrByteData);
                if (reqDataTable==null)
                {
                    //没有获取到sid信息
                    return null;
                }

                // Both keys must be present; the Hashtable gives null for a missing key, so
                // ToString throws and the catch turns that into null.
                string sid = reqDataTable["sid"].ToString();
                string  account=reqDataTable["uid"].ToString();

                
                Config.ReadConfig readConfig = new Config.ReadConfig();
                
                // The sign is the Base64 of app key, account, sid and secret key concatenated in
                // that order, so the server can only match it by joining the same fields in the
                // same order.
                string temp= Base64.EncodeBase64(readConfig.AppKey+account+sid+readConfig.SecretKey);
                // Local time down to milliseconds, 17 digits in this format.
                string buff = "time=" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
                buff += "&appkey=" + readConfig.AppKey;
                buff += "&account=" + account;
                buff += "&sid=" + sid;
                buff += "&sign=" + temp;
                
                
                
                string recvBuff = Util.doPost(readConfig.ServerUrl, buff);

                if (string.IsNullOrEmpty(recvBuff))
                {
                    LogManager.WriteLog(LogTypes.SidInfo,"sid"+sid+"=====account="+account);
                    return null;
                }
                
                // Single quotes become double quotes so that a reply with single-quoted strings
                // still decodes as JSON.
                recvBuff=recvBuff.Replace("'","\"");

                Hashtable rspTable = (Hashtable)MUJson.jsonDecode(recvBuff);
                if (rspTable == null)
                {
                    LogManager.WriteLog(LogTypes.SidInfo, "调用sidInfo接口失败rspTable == null");
                    return null;
                }

                byte[] retResult = null;

                string isSuccess = rspTable["sc"].ToString();
                // Any sc other than 1 gives the "-1" payload; a non-numeric sc makes int.Parse
                // throw, which ends in null.
                if (int.Parse(isSuccess)==1)
                {
                    string result=rspTable["msg"].ToString();
                    // msg is the Base64 of a second JSON object, which is cleaned and decoded the
                    // same way to get the uid.
                    result = Base64.DecodeBase64(result);

                    Hashtable _temp=(Hashtable)MUJson.jsonDecode(result.Replace("'","\""));
                    string uid= _temp["uid"].ToString();
                    
                    string allowReject = readConfig.AllowReject;

                    // The uid gets the platform name prefix before the allow/reject check, and
                    // failing it yields the same "-1" payload as a failed login.
                    bool isAllow = VerifySIDManager.CheckAllowReject(readConfig.PlatformName + uid, allowReject);
                    return  isAllow ? VerifySIDManager.GetServerReturnData1(uid) : VerifySIDManager.GetServerReturnData1("-1");
                }
                else
                {
                    retResult = VerifySIDManager.GetServerReturnData1("-1");
                }

                return retResult;
            }
			catch(Exception ex)
			{
				DataHelper.WriteFormatExceptionLog(ex,"出错异常");
				return null;
			}
        }
    }
}
