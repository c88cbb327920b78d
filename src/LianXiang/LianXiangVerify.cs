/*
 * Validates a login ticket with a remote identity service that answers in XML, and returns the
 * reply bytes for the account id or for "-1". LoginVerify sends sid as lpsust and AppId as realm
 * in a GET query. It converts the XML answer to JSON with XmlToJson.ToJson and decodes that into a
 * Hashtable. An IdentityInfo entry means success; otherwise the Error entry's Code, if present, is
 * logged. Any exception is logged with its message only, and since bReturn stays null the method
 * then returns null.
 */
using Server.Tools;
using System;
using System.Collections;
using System.Web;

namespace LianXiang
{
    /// <summary>
    /// 联想登录验证
    /// </summary>
    public class LianXiangVerify
    {
        public static byte[] LoginVerify(byte[] arrByteData)
        {
            byte[] bReturn = null;
            try
            {
                Hashtable ht = VerifySIDManager.GetSIDInfo(arrByteData);
                if (ht == null) { return null; }
                string sid = ht["sid"].ToString();
                if (string.IsNullOrEmpty(sid)) { return null; }

                Config.ReadConfig red = new Config.ReadConfig();

                string sxml = "lpsust=" + sid;
                sxml += "&realm=" + red.AppId;

                string serverurl = red.ServerUrl + "?" + sxml;
                string str = Util.Get(serverurl);

                if (string.IsNullOrEmpty(str))
                { return null; }

                // The code reads IdentityInfo and Error as top-level keys of the converted
                // document and their children as nested Hashtables.
                Hashtable htMsg = (Hashtable)MUJson.jsonDecode(MUTools.XmlToJson.ToJson(str));

                if (htMsg["IdentityInfo"] == null)
                {
                    if (htMsg["Error"] == null)
                    {
                        LogManager.WriteLog(LogTypes.SidInfo, "调用sidInfo接口失败--没有接收到联想的返回值");
                    }
                    else
                    {
                        Hashtable htError = (Hashtable)htMsg["Error"];
                        LogManager.WriteLog(LogTypes.SidInfo, "调用sidInfo接口失败--接收到联想的返回值:" + htError["Code"]);
                    }
                    return VerifySIDManager.GetServerReturnData1("-1");
                }


                Hashtable hData = (Hashtable)htMsg["IdentityInfo"];
                // AccountID serves as the uid for both the whitelist key and the reply.
                string uid = hData["AccountID"].ToString();
                string AllowReject = red.AllowReject;

                //白名单
                bool AllowRe = VerifySIDManager.CheckAllowReject(red.PlatformName + uid, AllowReject);

                return AllowRe ? VerifySIDManager.GetServerReturnData1(uid) : VerifySIDManager.GetServerReturnData1("-1");
            }
            catch (Exception ex)
            {
                // Falls through to return bReturn, which is still null here.
                LogManager.WriteLog(LogTypes.SidInfo, "联想的返回值--调用异常" + ex.Message);
            }

            return bReturn;
        }
    }
}
