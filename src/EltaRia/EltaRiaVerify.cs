/*
 * Verifies a client login against a remote account service. LoginVerify takes sid and uid from the
 * request bytes, and VerifyToken posts the sid to the configured URL with a "MAC" Authorization
 * header signed by HMAC-SHA1. The JSON reply decides whether the uid or "-1" is packed into the
 * response. Utils supplies the random nonce and the HTTPS POST. Unparseable requests and any
 * exception yield null instead of a packed reply.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.IO;
using System.Web;

namespace EltaRia
{
    public class EltaRiaVerify
    {
        public static byte[] LoginVerify(byte[] arrByteData)
        {
            try
            {
                // A null table means the request bytes could not be read, and the caller gets null
                // rather than a "-1" reply.
                Hashtable tb = VerifySIDManager.GetSIDInfo(arrByteData);
                if (tb == null)
                {
                    return null;
                }
                string sid = tb["sid"].ToString();
                string uid = tb["uid"].ToString();

                string msg = VerifyToken(sid);
                Hashtable hashData = (Hashtable)MUJson.jsonDecode(msg);
                byte[] returnData = null;
                // The account the service reports in "u" must equal the uid the client sent, or
                // the login is refused.
                if (Convert.ToString(hashData["u"]) != uid)
                {
                    return VerifySIDManager.GetServerReturnData1("-1");
                }
                // With no "r" field the uid is accepted with no further check. With "r", only the
                // value 0 goes on to the allow-reject check, and any other value is refused.
                if (hashData.Contains("r"))
                {
                    if (int.Parse(hashData["r"].ToString()) == 0)
                    {
                        var config = new Config.ReadConfig();
                        string rejUids = config.AllowReject;
                        // The platform-prefixed uid is checked against the configured AllowReject
                        // list; the result picks the uid or "-1".
                        var bAllowReject = VerifySIDManager.CheckAllowReject(config.PlatformName + uid, rejUids);
                        if (bAllowReject)
                        {
                            returnData = VerifySIDManager.GetServerReturnData1(uid);
                        }
                        else
                        {
                            returnData = VerifySIDManager.GetServerReturnData1("-1");
                        }

                        return returnData;
                    }
                    else
                    {
                        return VerifySIDManager.GetServerReturnData1("-1");
                    }
                }
                else
                {
                    return VerifySIDManager.GetServerReturnData1(uid);
                }
            }
            catch (Exception ex)
            {
                // Network errors, missing sid/uid keys and a non-JSON reply all end here.
                Server.Tools.DataHelper.WriteFormatExceptionLog(ex, "出错异常", false, false);
                return null;
            }
        }

        private static string VerifyToken(string token)
        {
            var config = new Config.ReadConfig();

            //url 
            string url = config.ServerUrl;
            //游戏账户
            string appkey = config.AppKey;
            //游戏私钥
            string appsecret = config.SecretKey;
            // 随机数
            string nonce = Utils.RandomString(8);
            // UTC时间戳
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1);
            // Whole seconds since the Unix epoch in UTC; the same value goes into both the signed
            // text and the header.
            int intMac = (int)ts.TotalSeconds;

            // 待签名字符串
            string normalized = Convert.ToString(intMac) + "\n" + nonce + "\n" + "POST\n" + "/account/verify.do\n" + "id.gionee.com\n" + "443" + "\n" + "\n";
            // 计算签名
            string mac = HmacSign.MakeHmacSha1Sig(normalized, appsecret);
            // Authorization
            string authorization = "MAC id=\"" + appkey + "\"" + ",ts=\"" + intMac + "\"" + ",nonce=\"" + nonce + "\"" + ",mac=\"" + mac + "\"";
            // The header repeats the appkey, timestamp and nonce that were signed, plus the
            // HMAC-SHA1 of that text keyed with the secret. The method, path, host and port in the
            // signed text are fixed literals and are not taken from the configured url.
            IDictionary<string, string> headers = new Dictionary<string, string>();
            headers.Add("Authorization", authorization);
            // The sid is sent as the raw request body.
            return Utils.PostByHttps(url, headers, token);
        }
    }


    public class Utils
    {
        /// <summary>
        /// One generator is shared by all callers, so RandomString locks it around each fill.
        /// </summary>
        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        private const string Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        public static string RandomString(int len)
        {
            char[] arr = new char[len];
            byte[] buffer = new byte[4];
            for (int i = 0; i < len; i++)
            {
                lock (Rng)
                {
                    Rng.GetBytes(buffer);
                }
                // Four random bytes become a uint taken modulo 36. For example, a value of 100
                // gives 100 % 36 = 28, which is 'S'.
                arr[i] = Chars[(int)(BitConverter.ToUInt32(buffer, 0) % (uint)Chars.Length)];
            }

            return new string(arr);
        }

        public static string TrimString(string text)
        {
            // Null and empty input is returned unchanged.
            if (string.IsNullOrEmpty(text) || text.Length == 0)
                return text;

            return text.Trim();
        }

        private static bool CheckValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // A server certificate is accepted only when there are no SSL policy errors.
            return errors == SslPolicyErrors.None;
        }
        public static string PostByHttps(string url, IDictionary<string, string> headers, string data)
        {
            // This sets the process-wide callback, so it applies to every ServicePointManager
            // connection, not just this request.
            ServicePointManager.ServerCertificateValidationCallback = CheckValidation;
            HttpWebRequest http = WebRequest.Create(url) as HttpWebRequest;
            http.ProtocolVersion = HttpVersion.Version10;
            http.Method = "POST";
            if (headers != null && headers.Count > 0)
            {
                foreach (string item in headers.Keys)
                {
                    http.Headers.Add(item, headers[item]);
                }
            }

            // With null data no body is written, and the request is sent with no payload.
            if (data != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(data);
                using (Stream writer = http.GetRequestStream())
                {
                    writer.Write(bytes, 0, bytes.Length);
                }
            }
            // A non-success status makes GetResponse throw, and the exception reaches the caller.
            HttpWebResponse response = http.GetResponse() as HttpWebResponse;
            Stream responseStream = response.GetResponseStream();

            // 通过Stream，生成字符串（内容是返回的html）。
            string sr = string.Empty;
            using (StreamReader sreader = new StreamReader(responseStream, Encoding.UTF8))
            {
                // The body is URL-decoded through HttpContext.Current, so this only works while
                // handling a web request.
                sr = HttpContext.Current.Server.UrlDecode(sreader.ReadToEnd());
            }
            return sr;
        }
    }
}
