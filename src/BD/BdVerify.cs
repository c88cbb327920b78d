/*
 * Checks a client login ticket with a remote platform service and turns the outcome into the reply
 * bytes the server sends back. LoginVerify unpacks sid and uid with VerifySIDManager.GetSIDInfo,
 * signs appId+sid+appKey with MD5 and posts them. It then checks the response's ResultCode and its
 * own MD5 signature before reading the user from Base64 JSON, and that user's UID goes through
 * VerifySIDManager.CheckAllowReject. Null comes back when the request cannot be unpacked or the
 * service sends nothing; every other rejection, and any exception, yields the reply built from
 * "-1".
 */
using Server.Tools;
using System;
using System.Collections;
using System.Configuration;
using System.Web;

namespace BD
{
    public class BdVerify
    {
        //百度登录验证
        public static byte[] LoginVerify(byte[] arrByteData)
        {
            try
            {
                Hashtable ht = VerifySIDManager.GetSIDInfo(arrByteData);
                if (ht == null) { return null; }
                // A missing sid or uid key makes the Hashtable return null, so ToString throws and
                // the catch below answers "-1".
                string sid = ht["sid"].ToString();
                string uid = ht["uid"].ToString();
                Config.ReadConfig red = new Config.ReadConfig();

                string appId = red.AppId;
                string appKey = red.AppKey;

                // Order matters: AppId "100", sid "abc" and AppKey "k" give the hashed string
                // "100abck".
                string data1 = appId + sid + appKey;

                string sign = MD5Hashing.HashString(System.Text.Encoding.UTF8, data1);
                // The body is form-style key=value pairs joined by &, not XML, despite the
                // variable name.
                string xml = "AppID=" + appId;
                xml = xml + "&AccessToken=" + sid;
                xml = xml + "&Sign=" + sign;
                string content = Util.doPost(red.ServerUrl, xml);
                // An empty answer logs the sid and returns null rather than the "-1" reply.
                if (string.IsNullOrEmpty(content))
                {
                    LogManager.WriteLog(LogTypes.SidInfo, "sid" + sid);
                    return null;
                }
                Hashtable rspTable = (Hashtable)MUJson.jsonDecode(content);
                string resultCode = rspTable["ResultCode"].ToString();
                // ResultCode is compared as text, so only exactly "1" passes.
                if (!resultCode.Equals("1"))
                {
                    LogManager.WriteLog(LogTypes.SidInfo, "提交参数:" + red.ServerUrl + "?" + xml);
                    LogManager.WriteLog(LogTypes.SidInfo, "uid=" + uid + "===返回值:" + content + "===返回失败代码-resultCode:" + resultCode);
                    return VerifySIDManager.GetServerReturnData1("-1");
                }


                // Content is URL-decoded before both the signature check and the Base64 decoding.
                // The expected response signature is MD5 of appId+resultCode+Content+appKey,
                // compared without regard to case.
                string Content = HttpUtility.UrlDecode(rspTable["Content"].ToString());
                sign = MD5Hashing.HashString(appId + resultCode + Content + appKey);
                if (!sign.ToLower().Equals(rspTable["Sign"].ToString().ToLower()))
                {
                    LogManager.WriteLog(LogTypes.SidInfo, "提交参数:" + red.ServerUrl + "?" + xml);
                    LogManager.WriteLog(LogTypes.SidInfo, "验证失败-sign:" + sign + "==========rspTable[\"Sign\"]" + rspTable["Sign"]);
                    return VerifySIDManager.GetServerReturnData1("-1");
                }

                // The UID returned to the caller comes from this decoded Content, not from the uid
                // the client sent.
                Hashtable rsUser = (Hashtable)MUJson.jsonDecode(Base64.DecodeBase64(Content));
                if (rsUser == null)
                {
                    LogManager.WriteLog(LogTypes.SidInfo, "rsUser == null");
                    return VerifySIDManager.GetServerReturnData1("-1");
                }

                // The whitelist setting is read straight from appSettings here, while the other
                // verifiers use ReadConfig.AllowReject.
                string AllowReject = ConfigurationManager.AppSettings["allow_reject"];

                //白名单
                bool AllowRe = VerifySIDManager.CheckAllowReject(red.PlatformName + rsUser["UID"], AllowReject);

                // The whitelist key is PlatformName followed by UID, e.g. "P" and "42" give "P42".
                return AllowRe ? VerifySIDManager.GetServerReturnData1(rsUser["UID"].ToString()) : VerifySIDManager.GetServerReturnData1("-1");
            }
            catch (Exception e)
            {
                DataHelper.WriteFormatExceptionLog(e, "出错异常");
                return VerifySIDManager.GetServerReturnData1("-1");
            }
        }
    }
}
