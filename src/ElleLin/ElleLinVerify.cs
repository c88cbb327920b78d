/*
 * Verifies a login token by a GET request to the configured server and returns the reply bytes for
 * the resulting uid or for "-1". LoginVerify takes sid from GetSIDInfo, sends it with AppKey as
 * query parameters, and accepts only a JSON code of "1". On success it reads the uid from the
 * nested user object before the whitelist check. Missing input, an empty or undecodable response,
 * and any exception all give null.
 */
using Server.Tools;
using System;
using System.Collections;
using System.Web;

namespace ElleLin
{
    public class ElleLinVerify
    {
        public static byte[] LoginVerify(byte[] arrByteData)
        {
            try
            {
                Hashtable ht = VerifySIDManager.GetSIDInfo(arrByteData);
                if (ht == null) { return null; }
                string sid = ht["sid"].ToString();
                if (string.IsNullOrEmpty(sid)) { return null; }
                Config.ReadConfig red = new Config.ReadConfig();

                // E.g. sid "t1" and AppKey "k" give the query token=t1&appkey=k.
                string xml = "token=" + sid;
                xml = xml + "&appkey=" + red.AppKey;

                string ret = Util.Get(red.ServerUrl + "?" + xml);
                if (string.IsNullOrEmpty(ret))
                { return null; }

                Hashtable rsp = (Hashtable)MUJson.jsonDecode(ret);
                if (rsp == null)
                { return null; }

                byte[] rt = null;
                // code is compared as text; a missing code key throws and lands in the catch,
                // which returns null.
                if (rsp["code"].ToString() == "1")
                {
                    Hashtable rsUser = (Hashtable)rsp["user"];

                    string uid = rsUser["uid"].ToString();

                    // The whitelist string comes from ReadConfig and is checked against
                    // PlatformName followed by uid.
                    string AllowReject = red.AllowReject;

                    //白名单
                    bool AllowRe = VerifySIDManager.CheckAllowReject(red.PlatformName + uid, AllowReject);

                    return AllowRe ? VerifySIDManager.GetServerReturnData1(uid) : VerifySIDManager.GetServerReturnData1("-1");
                }
                else
                {
                    rt = VerifySIDManager.GetServerReturnData1("-1");
                }
                return rt;
            }
            catch (Exception e)
            {
                DataHelper.WriteFormatExceptionLog(e, "出错异常");
                return null;
            }
        }
    }
}
