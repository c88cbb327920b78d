/*
 * Verifies an OPPO login by sending an OAuth 1.0 HMAC-SHA1 signed POST to the configured server
 * and reading the user from the reply. The token and token secret come from the parsed client
 * request. The signature base string is the method, the encoded URL and the encoded parameter
 * string, with the parameters in alphabetical order. It is keyed by the app secret and token
 * secret joined with '&'. A reply with more than one top-level key is refused, otherwise the
 * BriefUser id that passes the allow/reject check is returned, and exceptions, including network
 * errors, are logged and yield null.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;
using System.Net;
using MUTools;
using Config;
using System.Web;
using System.Security.Cryptography;
using Server.Tools;

namespace OPPO
{
    public class OPPOVerify
    {
        public static byte[] LoginVerify(byte[] arrByteData)
        {
            try
            {
                Hashtable tableSid = VerifySIDManager.GetSIDInfo(arrByteData);
                if (tableSid == null) return null;

                string sessionId = tableSid["sid"].ToString();
                string oauth_token_secret = tableSid["oauth_token_secret"].ToString();

                ReadConfig config = new ReadConfig();
                string AppSecret = config.SecretKey;
                string AppKey = config.AppKey;
                string RequestUrl = config.ServerUrl;

                /*创建aouth请求*/
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(RequestUrl);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";

                /*OPPO平台规定必须使用UTC时间*/
                byte[] nonceBytes = new byte[4];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(nonceBytes);
                }
                // The nonce is a random 32-bit value reduced to 0–89999, so it has at most five
                // digits.
                string nonce = Convert.ToString(BitConverter.ToUInt32(nonceBytes, 0) % 90000);
                // The same nonce and timestamp must appear in both the signed string and the
                // header, or the server's signature check fails.
                int now = DataHelper.UnixSecondsNow();
                // The whole parameter string is encoded once more as a unit, so its '=' and '&'
                // become %3D and %26 inside the base string.
                string posts1 = UrlEncode(string.Format(
                    "oauth_consumer_key={0}&oauth_nonce={1}&oauth_signature_method={2}&oauth_timestamp={3}&oauth_token={4}&oauth_version={5}",
                    AppKey, nonce, "HMAC-SHA1", now, sessionId, "1.0"));
                string atr = request.Method + "&" + UrlEncode(RequestUrl) + "&" + posts1;
                // The signing key is the app secret and the token secret joined by '&', as OAuth
                // 1.0 HMAC-SHA1 requires.
                string requestSign = HmacSign.MakeHmacSha1Sig(atr, AppSecret + "&" + oauth_token_secret);

                /*生成OAuth请求头*/
                string authorization = "oauth_consumer_key=\"" + AppKey + "\",";
                authorization += "oauth_nonce=\"" + nonce + "\",";
                authorization += "oauth_signature_method=\"HMAC-SHA1\",";
                authorization += "oauth_timestamp=\"" + now + "\",";
                authorization += "oauth_version=\"1.0\",";
                authorization += "oauth_token=\"" + sessionId + "\",";
                // The signature is escaped with the same routine, so any character outside the
                // unreserved set is percent-encoded inside the quoted header value.
                authorization += "oauth_signature=\"" + UrlEncode(requestSign) + "\"";

                request.Headers.Add("Authorization", "OAuth " + authorization);

                /*获取请求后返回的数据*/
                Stream resp = request.GetResponse().GetResponseStream();
                string result = string.Empty;
                using (StreamReader reader = new StreamReader(resp, Encoding.UTF8))
                {
                    // The whole body is URL-decoded before JSON parsing, and reading the decoder
                    // from HttpContext.Current needs a live HTTP request.
                    result = HttpContext.Current.Server.UrlDecode(reader.ReadToEnd());
                }
                Hashtable readMsg1 = (Hashtable)MUJson.jsonDecode(result);
                if (readMsg1 == null)
                {
                    return null;
                }
                if (readMsg1.Count > 1)// 说明验证失败
                {
                    return VerifySIDManager.GetServerReturnData1("-1");
                }


                /*取得参数，获取OPPO用户ID*/
                Hashtable briefUser = (Hashtable)readMsg1["BriefUser"];



                // A success reply is expected to hold BriefUser as a nested table whose id is the
                // platform user; if it is absent, the lookup throws and the catch returns null.
                string oppo_user_id = briefUser["id"].ToString();

                string allowReject = config.AllowReject;
                bool isAllow = VerifySIDManager.CheckAllowReject(config.PlatformName + oppo_user_id, allowReject);
                if (!isAllow) return VerifySIDManager.GetServerReturnData1("-1");


                return VerifySIDManager.GetServerReturnData1(oppo_user_id);
            }
            catch (Exception ex)
            {
                DataHelper.WriteFormatExceptionLog(ex, "出错异常", false, false);
                return null;
            }

        }

        /// <summary>
        /// Percent-encodes every character outside the unreserved set using its UTF-16 code in
        /// uppercase hex; e.g. a space becomes %20 and '&amp;' becomes %26, while codes above 0xFF
        /// give four hex digits.
        /// </summary>
        private static string UrlEncode(string value)
        {
            StringBuilder builder = new StringBuilder();
            foreach (char ch in value)
            {
                if ("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-_.~".IndexOf(ch) != -1)
                {
                    builder.Append(ch);
                }
                else
                {
                    builder.Append(string.Format("%{0:X2}", (int)ch));
                }
            }
            return builder.ToString();
        }
    }
}
