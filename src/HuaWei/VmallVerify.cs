/*
 * Checks a game client's login session token against the platform's user-info service and answers
 * with either the user id or "-1" as a byte reply. It decodes the incoming bytes into a table,
 * then posts the URL-encoded token with a service name and the current Unix timestamp. It parses
 * the JSON reply and applies the allow/reject list before building the answer.
 */
using System.Web.Security;
using System;
using System.Collections;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Server.Tools;
using Config;

namespace HuaWei
{
    public class VmallVerify
    {
        //验证游戏登录传来的sid
        public static byte[] LoginVerify(byte[] arrByteData)
        {
            try
            {
                #region 请求参数
                Hashtable ht = VerifySIDManager.GetSIDInfo(arrByteData);
                if (ht == null) return null;
                string sid = HttpUtility.UrlEncode(ht["sid"].ToString(), Encoding.UTF8);
                if (string.IsNullOrEmpty(sid)) return null;
                string postData = "nsp_svc=OpenUP.User.getInfo";
                postData += "&nsp_ts=" + Convert.ToString(DataHelper.UnixSecondsNow());
                postData += "&access_token=" + sid.Replace("+", "%2B");
                #endregion
                ReadConfig LoginCenter = new ReadConfig();
                string returnData = Util.doPost(LoginCenter.ServerUrl, postData);

                Hashtable obj = (Hashtable)MUJson.jsonDecode(returnData);
                // An error key in the reply means the token was refused, so the answer is "-1"
                // rather than null.
                if (obj.ContainsKey("error"))
                    return VerifySIDManager.GetServerReturnData1("-1");
                // Any status other than the string "1" is refused in the same way as an error
                // reply.
                if (!obj["userValidStatus"].ToString().Equals("1"))
                    return VerifySIDManager.GetServerReturnData1("-1");
                string uid = obj["userID"].ToString();
                string allowString = LoginCenter.AllowReject;
                // The allow/reject check uses the platform prefix plus the user id, but the answer
                // carries the bare id.
                bool isAllow = VerifySIDManager.CheckAllowReject(LoginCenter.PlatformName + uid, allowString);
                return isAllow ? VerifySIDManager.GetServerReturnData1(uid) :  VerifySIDManager.GetServerReturnData1("-1");
            }
            catch (System.Exception ex)
            {
                DataHelper.WriteFormatExceptionLog(ex, "出错异常", false, false);
                // Any failure, such as a missing key in the request or the reply, ends in null
                // rather than a "-1" answer.
                return null;
            }
        }
    }
}
