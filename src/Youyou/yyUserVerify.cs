/*
 * Verifies a client token with the configured SDK server and returns a packed reply for the game
 * server, using a helper that percent-encodes the text to be signed. LoginVerify applies the
 * allow/reject list to the client-supplied uid before any network call. It then POSTs key, token,
 * uid and a signature built by UrlEncode and the MD5Hashing helper. A reply code of 10000 accepts
 * the client's uid and other codes give "-1". Missing fields, an undecodable reply or any
 * exception give null.
 */
using System;
using System.Collections;
using System.Configuration;
using Maticsoft.DBUtility;
using System.Text;
using System.Web;

namespace Youyou
{
    public class yyUserVerify
    {
        public static byte[] LoginVerify(byte[] arrByteData)
        {
            try
            {
                Hashtable hash = VerifySIDManager.GetSIDInfo(arrByteData);
                if (hash == null)
                {
                    return null;
                }
                string token = hash["token"].ToString();
                string uid = hash["uid"].ToString();
                if (string.IsNullOrEmpty(token))
                {
                    return null;
                }
                Config.ReadConfig configReader = new Config.ReadConfig();

               //做黑白名单处理
                string allowReject = System.Configuration.ConfigurationManager.AppSettings["allow_reject"];
                bool checkResult = VerifySIDManager.CheckAllowReject(configReader.PlatformName + uid, allowReject);
                if (!checkResult)
                {
                    return VerifySIDManager.GetServerReturnData1("-1");
                }

                StringBuilder StrBasePara = new StringBuilder();
                StrBasePara.Append("key=" + configReader.AppId);
                StrBasePara.Append("&token=" + token);
                StrBasePara.Append("&uid=" + uid);

                // For AppId k, token t and uid 1 the signed text is
                // key%3Dk%26token%3Dt%26uid%3D1@<SecretKey>. The uppercased hash is appended as
                // sign, while the posted body itself stays unencoded.
                string strSign = UrlEncode(StrBasePara.ToString(), Encoding.UTF8) + "@" + configReader.SecretKey;
                StrBasePara.Append("&sign=" + Server.Tools.MD5Hashing.HashString(strSign).ToUpper());

                string strBack = Util.doPost(configReader.ServerUrl, StrBasePara.ToString());
                Hashtable meshashRet = (Hashtable)MUJson.jsonDecode(strBack);
                if (meshashRet == null)
                {
                    return null;
                }
                // A code that is not numeric makes Convert.ToInt64 throw, which the catch turns
                // into null.
                if (Convert.ToInt64(meshashRet["code"]) == 10000)
                {
                    return VerifySIDManager.GetServerReturnData1(uid);
                }
                else
                {
                    return VerifySIDManager.GetServerReturnData1("-1");
                }
            }
            catch (Exception ex)
            {
                Server.Tools.DataHelper.WriteFormatExceptionLog(ex, "出错异常", false, false);
                return null;
            }
        }

        /// <summary>
        /// http的Url编码
        /// </summary>
        /// <param name="temp"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static string UrlEncode(string temp, System.Text.Encoding encoding)
        {
            StringBuilder strBuir = new StringBuilder();
            for (int i = 0; i < temp.Length; i++)
            {
                string str1 = temp[i].ToString();
                switch (str1)
                {
                    // These six characters are mapped by hand so they always come out
                    // percent-encoded, and a space becomes %20 instead of the + that
                    // HttpUtility.UrlEncode produces.
                    case "\'":
                        str1 = "%27";
                        strBuir.Append(str1);
                        continue;
                    case " ":
                        str1 = "%20";
                        strBuir.Append(str1);
                        continue;
                    case "(":
                        str1 = "%28";
                        strBuir.Append(str1);
                        continue;
                    case ")":
                        str1 = "%29";
                        strBuir.Append(str1);
                        continue;
                    case "!":
                        str1 = "%21";
                        strBuir.Append(str1);
                        continue;
                    case "*":
                        str1 = "%2A";
                        strBuir.Append(str1);
                        continue;
                }
                // Each character is encoded on its own. Unchanged ones are kept as they are, while
                // changed ones are uppercased, so = becomes %3D and a two-byte UTF-8 character
                // such as é becomes %C3%A9.
                string str2 = HttpUtility.UrlEncode(str1, encoding);
                if (str1 == str2)
                {
                    strBuir.Append(str1);
                    continue;
                }
                strBuir.Append(str2.ToUpper());
            }
            return strBuir.ToString();
        }
    }
}
