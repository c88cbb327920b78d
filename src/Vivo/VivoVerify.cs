/*
 * Checks a Vivo login token by posting it as access_token to the configured server URL and reading
 * the uid from the JSON reply. A reply without a uid yields a "-1" answer. Otherwise the
 * platform-prefixed uid goes through the allow/reject list, and any exception yields null.
 */
using System.Web.Security;
using System;
using System.Collections;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Server.Tools;
using Config;

namespace Vivo
{
    public static class VivoVerify
    {
        public static byte[] LoginVerify(byte[] arrByteData)
        {
            try
            {
                Hashtable ht = VerifySIDManager.GetSIDInfo(arrByteData);
                if (ht == null) return null;

                // The token is inserted as received, without URL encoding.
                string loginUrlInfo = "access_token=" + ht["sid"];
                ReadConfig loginInfo = new ReadConfig();
                string returnData = Util.doPost(loginInfo.ServerUrl, loginUrlInfo);
                Hashtable obj = (Hashtable)MUJson.jsonDecode(returnData);
                if (!obj.ContainsKey("uid"))
                    return VerifySIDManager.GetServerReturnData1("-1");

                // The answer carries the bare uid, not the prefixed one used for the list check.
                string uid = obj["uid"].ToString();
                string allowString = loginInfo.AllowReject;
                bool isAllow = VerifySIDManager.CheckAllowReject(loginInfo.PlatformName + uid, allowString);
                return isAllow ? VerifySIDManager.GetServerReturnData1(uid) : VerifySIDManager.GetServerReturnData1("-1");
            }
            catch (System.Exception ex)
            {
                DataHelper.WriteFormatExceptionLog(ex, "出错异常", false, false);
                return null;
            }
        }
    }
}
