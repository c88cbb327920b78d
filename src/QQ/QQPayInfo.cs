/*
 * Handles a QQ payment callback by checking its signature, querying the player's game-coin
 * balance, deducting coins through the MSDK pay endpoint, and then saving and crediting a local
 * order. The data field is JSON carrying openid, tokens, pf keys and zone. The same parameter
 * dictionary and cookie are reused for both MSDK calls: amount, user IP and account type are
 * added, and sig and org_loc are replaced for the second. Apart from a null request, which returns
 * "fail", each return answers "OK". Failures are written as rows to a failure table instead.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MUTools;
using Config;
using System.Collections;
using Server.Data;
using Server.Tools;
using MySql.Data.MySqlClient;

namespace QQ
{
    public class QQPayInfo
    {
        public static string PayVerify(IDictionary<string, string> reqData)
        {
            if (reqData == null)
            {
                LogManager.WriteLog(LogTypes.Pay, "1、reqData == null");
                return "fail";
            }

            string ip = GetUserIp.GetRealIp();

            // Decoding and the sig lookup run before the signature check, so a missing data or sig
            // key throws out of this method rather than being recorded.
            Hashtable reDataTable = (Hashtable)MUJson.jsonDecode(reqData["data"]);               
            string sig = reqData["sig"];
            string loginParam = "0";

            try
            {
                // login defaults to "0"; when it is "1", failures up to and including the balance
                // check are not recorded.
                loginParam = reqData.ContainsKey("login") ? reqData["login"] : "0";
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogTypes.Error, "读取login err：" + ex.Message);
                loginParam = "0";
            }

            string cSource = reqData["data"];

            LogManager.WriteLog(LogTypes.Pay, "cSource：" + cSource);
                

            // The expected sig is the lowercase MD5 of the raw data text with the signing key
            // appended, computed before any field of the decoded table is trusted.
            string newSing = MD5Hashing.HashString(cSource + "SIGN_KEY_PLACEHOLDER").ToLower();
            if (!newSing.Equals(sig))
            {
                LogManager.WriteLog(LogTypes.Pay, "验证字符串不匹配sig=" + sig + "===原串=" + cSource);
                if (!loginParam.Equals("1"))
                {
                    AddfailRecord(cSource, ip, "sig err");
                }

                return "OK";
            }

            ReadConfig read = new ReadConfig();


            String openid = Convert.ToString(reDataTable["openid"]);
            String openkey = Convert.ToString(reDataTable["openkey"]);
            String pay_token = Convert.ToString(reDataTable["pay_token"]);
            String appid = Convert.ToString(reDataTable["appid"]);
            String ts = Convert.ToString(DataHelper.UnixSecondsNow());
            String pf = Convert.ToString(reDataTable["pf"]);
            String pfkey = Convert.ToString(reDataTable["pfKey"]);
            int zoneId = Convert.ToInt32(reDataTable["zoneId"]);
            string accounttype = Convert.ToString(reDataTable["accounttype"]);
            string session_id = Convert.ToString(reDataTable["sessionId"]);
            string session_type = Convert.ToString(reDataTable["sessionType"]);

            if (!appid.Equals(read.GameId))
            {
                LogManager.WriteLog(LogTypes.Pay, "AppId不匹配appid=" + appid + "===config.AppId=" + read.GameId);
                if (!loginParam.Equals("1"))
                {
                    AddfailRecord(cSource, ip, "gameId err");
                }

                return "OK";
            }

            Dictionary<string, string> appkeys = new Dictionary<string, string>();
            appkeys.Add("openid", openid);
            appkeys.Add("openkey", openkey);
            appkeys.Add("pay_token", pay_token);
            appkeys.Add("appid", appid);
            appkeys.Add("ts", ts);
            appkeys.Add("pf", pf);
            appkeys.Add("pfkey", pfkey);
            // The zone sent to MSDK is fixed at 1, while zoneId from the callback is used only in
            // the local order ID and server ID.
            appkeys.Add("zoneid", "1");
            appkeys.Add("format", "json");


            string requestMethod = "get";
            string url_path = "/mpay/get_balance_m";


            Dictionary<string, string> cookie = new Dictionary<string, string>();
            cookie.Add("session_id", session_id);
            cookie.Add("session_type", session_type);
            cookie.Add("org_loc", SnsSigCheck.UrlEncode(url_path, Encoding.UTF8));
            cookie.Add("appip", read.AppId);

            // The secret with '&' appended is the signing key, and sig is added only after signing
            // so it is not part of its own input.
            string urlString = SnsSigCheck.Sig(requestMethod, url_path, appkeys, read.SecretKey+ "&");

            appkeys.Add("sig", urlString);

            // 请求MSDK服务器
            RstArray arrRet = SnsNetWork.MakeRequest(read.GetBalanceUrl, appkeys, cookie, requestMethod, "http");


            LogManager.WriteLog(LogTypes.Pay, "查询游戏币接口返回结果：msg=" + arrRet.Msg + "==Ret=" + arrRet.Ret);
 
            if (arrRet.Ret != 0)
            {
                if (!loginParam.Equals("1"))
                {
                    AddfailRecord(cSource, ip, "查询ret:" + arrRet.Ret);
                }

                return "OK";
            }
             
            Hashtable readMsg1 = (Hashtable)MUJson.jsonDecode(arrRet.Msg);
             

            if (readMsg1 == null || Convert.ToInt32(readMsg1["Ret"]) != 0)
            {
                if (!loginParam.Equals("1"))
                {
                    AddfailRecord(cSource, ip, "ret=" + (readMsg1 == null ? "" : readMsg1["Ret"]));
                }

                return "OK";
            }

            int amt = Convert.ToInt32(readMsg1["balance"]);
             

            // Balances below 10 cannot buy one unit and are left untouched.
            if (amt < 10) 
            {
                if (!loginParam.Equals("1"))
                {
                    AddfailRecord(cSource, ip, "amount=" +amt);
                }

                return "OK";
            }

            amt -= amt % 10; //按元充值，只扣除整十的游戏币，余数留在余额中
            // E.g. a balance of 57 deducts 50, leaving 7, and the order is priced at 50 / 10 = 5.
            appkeys.Add("amt", Convert.ToString(amt)); 
            appkeys.Add("userip", "");
            appkeys.Add("accounttype", accounttype);

            requestMethod = "get";
            url_path = "/mpay/pay_m";

            

            cookie.Remove("org_loc");
            // org_loc must name the path being called, so it is swapped to the pay_m path before
            // the second request.
            cookie.Add("org_loc", SnsSigCheck.UrlEncode(url_path, Encoding.UTF8));
                       
            // The signature is recomputed because amt, userip and accounttype are now part of the
            // signed parameters; the old sig is removed first so it is not signed.
            urlString = SnsSigCheck.Sig(requestMethod, url_path, appkeys, read.SecretKey + "&");
            appkeys.Remove("sig");
            appkeys.Add("sig", urlString);
            // 请求MSDK服务器
            arrRet = SnsNetWork.MakeRequest(read.PayUrl, appkeys, cookie, requestMethod, "http");


            LogManager.WriteLog(LogTypes.Pay, "扣除游戏币接口返回结果：msg=" + arrRet.Msg + "==Ret=" + arrRet.Ret);

            // From here the deduction call has been made, so failures are recorded even when login
            // is "1".
            if (arrRet.Ret != 0)
            {
                AddfailRecord(cSource, ip, "扣除ret:" + arrRet.Ret);
                return "OK";
            }

            Hashtable readMsg2 = (Hashtable)MUJson.jsonDecode(arrRet.Msg);
            if (readMsg2 == null || Convert.ToInt32(readMsg2["Ret"]) != 0)
            {                
                AddfailRecord(cSource, ip, "扣除ret:" + (readMsg2 == null ? "" : readMsg2["Ret"]));
                return "OK";               
            }

            string billno = readMsg2["billno"].ToString();
            string order = DateTime.Now.ToString("yyMMddHHmmssfff");
            // The order ID is the platform name, a 15-digit local timestamp down to milliseconds,
            // the value from GetUniqueNumber(1000, 9999), the amount padded to 4 digits and the
            // zone padded to 5; e.g. amount 50 and zone 3 end in 005000003.
            string TmOrderId = string.Format("{0}{1}{2}{3:0000}{4:00000}", read.PlatformName, order, GetOrderManager.GetUniqueNumber(1000,9999), amt, zoneId);

             

            // Money is in whole units, the deducted coin amount divided by 10.
            ClientGetOrderData data = new ClientGetOrderData()
            {
                strMoney = Convert.ToString(amt / 10),
                strPlatform = read.PlatformId,
                strUserID = read.PlatformName + openid,
                nServerID = zoneId
            };

            // A result other than "0" means the order was not stored, so nothing is credited.
            string saveResult = GetOrderManager.SaveOrderToDB(TmOrderId, data, ip);

            if (!saveResult.Equals("0"))
            {
                LogManager.WriteLog(LogTypes.Pay, "生成订单号错误");
                AddfailRecord(cSource, ip, "生成订单号错误");
                return "OK";
            }
            
            PayInfo payInfo = new PayInfo()
            {
                DiSanFangOrderId = billno,
                Price = Convert.ToString(amt / 10),
                ServerId = Convert.ToString(zoneId),
                TmOrderId = TmOrderId,
                Uid = read.PlatformName + openid
            };

            // VerifyOrder returning "0" is success; the bill number returned by the deduction is
            // kept as the third-party order ID.
            string res = ExChangeResultManager.VerifyOrder(payInfo);
            if ("0" == res)
            {
                return "OK";
            }
             
            LogManager.WriteLog(LogTypes.Pay, "ExChangeResultManager.VerifyOrder  error order=" + TmOrderId);
            AddfailRecord(cSource, ip, "VerifyOrder err");

            return "OK";
              
        }

        /// <summary>
        /// Writes one failure row holding the raw callback, client IP, reason, this host's first
        /// resolved address and the platform name, each passed through EscapeSql before being
        /// quoted into the statement.
        /// </summary>
        private static void AddfailRecord(string cSource,string ip,string err)
        {
            Config.ReadConfig read = new Config.ReadConfig();
            string PlatformName = read.PlatformName;

            GetOrderManager.exeSql(string.Format(" insert into test.t_yyb(cSource,ip,err,localip,channel,regtime,flag) values('{0}','{1}','{2}','{3}','{4}',now(),0)",EscapeSql(cSource),EscapeSql(ip),EscapeSql(err),EscapeSql(GetUserIp.GetLocalIp()),EscapeSql(PlatformName)));

        }

        private static string EscapeSql(string value)
        {
            // null becomes an empty string so the quoted SQL literal stays well formed.
            return value == null ? string.Empty : MySqlHelper.EscapeString(value);
        }
    }
}
