/*
 * Turns a player's remaining in-app currency balance into a game charge. It decodes the client's
 * JSON, checks the appid against config, and reads the balance from the platform with a signed
 * request. It then deducts the whole tens of the balance through the pay endpoint, creates a local
 * order, and settles that order through ExChangeResultManager.VerifyOrder. Each step returns a
 * short status string, and only "OK" means the charge went through. The params1 and cookie
 * collections from the balance call are reused for the pay call, with the path cookie and
 * signature replaced.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Server.Tools;
using Server.Data;

namespace QQ
{
    public class BuDan
    {
        public static string yybBudan(string id, string cSource, string userip)
        {
            // The cast fails unless the JSON decodes to an object. A missing key yields an empty
            // string, because Convert.ToString of null returns "".
            System.Collections.Hashtable ht = (System.Collections.Hashtable) MUJson.jsonDecode(cSource);
            Config.ReadConfig config = new Config.ReadConfig();
            string openId = Convert.ToString(ht["openid"]);
            string openKey = Convert.ToString(ht["openkey"]);
            string payToken = Convert.ToString(ht["pay_token"]);
            string appId = Convert.ToString(ht["appid"]);
            string ts = Convert.ToString(DataHelper.UnixSecondsNow());
            string pf = Convert.ToString(ht["pf"]);
            string pfKey = Convert.ToString(ht["pfKey"]);
            string zoneId = Convert.ToString(ht["zoneId"]);
            string accounttype = Convert.ToString(ht["accounttype"]);
            string sessionId = Convert.ToString(ht["sessionId"]);
            string sessionType = Convert.ToString(ht["sessionType"]);

            // The client appid is compared, ordinally and case-sensitively, with config.GameId.
            if (!appId.Equals(config.GameId))
            {
                LogManager.WriteLog(LogTypes.Warning, "AppId不匹配appid=" + appId + "===config.AppId=" + config.GameId);
                return "GameID err";
            }

            Dictionary<String, String> params1 = new Dictionary<string, string>();
            params1.Add("openid", openId);
            params1.Add("openkey", openKey);
            params1.Add("pay_token", payToken);
            params1.Add("appid", appId);
            params1.Add("ts", ts);
            params1.Add("pf", pf);
            params1.Add("pfkey", pfKey);
            // The balance and pay requests always send zoneid "1". The client's zoneId is used
            // only for the local order.
            params1.Add("zoneid", "1");
            params1.Add("format", "json");

            string path = "/mpay/get_balance_m";
            Dictionary<String, String> cookie = new Dictionary<string, string>();
            cookie.Add("session_id", sessionId);
            cookie.Add("session_type", sessionType);
            // org_loc holds the URL-encoded API path, and it must name the same path that is
            // signed.
            cookie.Add("org_loc", SnsSigCheck.UrlEncode(path, System.Text.Encoding.UTF8));
            cookie.Add("appip", config.AppId);//平台调用，填写平台的自定义ip，接入填写游戏服务器外网IP
            //获取签名
            string sign = SnsSigCheck.Sig("get", path, params1, config.SecretKey + "&");
            // The signature is computed with SecretKey plus "&" before "sig" is added.
            params1.Add("sig", sign);//将sign签名放入参数
            //请求查询游戏币余额
            RstArray result = SnsNetWork.MakeRequest(config.GetBalanceUrl, params1, cookie, "get", "http");
            if (result.Ret != 0)
            {
                return "getResult.Ret!= 0";
            }
            //处理查询余额返回结果
            System.Collections.Hashtable objTable = (System.Collections.Hashtable)MUJson.jsonDecode(result.Msg);
            if (objTable == null || Convert.ToInt32(objTable["Ret"]) != 0)
            {
                return "rspTable[Ret])!= 0";
            }
            //获得游戏币余额
            int amount = Convert.ToInt32(objTable["balance"]);
            //补单数量小于10 截止
            if (amount < 10)
            {
                // Balances below 10 cannot be deducted in tens, so nothing is charged.
                return "amount<10";
            }
            // For example, a balance of 57 gives amount 50, and 7 stays in the balance.
            amount -= amount % 10; //按元补单，只扣除整十的游戏币，余数留在余额中

            // amt, userip and accounttype extend the parameters so they are included in the pay
            // signature.
            params1.Add("amt", Convert.ToString(amount));
            params1.Add("userip", "");
            params1.Add("accounttype", accounttype);
            path = "/mpay/pay_m";
            cookie.Remove("org_loc");
            cookie.Add("org_loc", SnsSigCheck.UrlEncode(path, System.Text.Encoding.UTF8));
            //获取签名
            sign = SnsSigCheck.Sig("get", path, params1, config.SecretKey + "&");
            // Dictionary.Add throws on an existing key, so the balance-call signature must be
            // removed before the new one is added.
            params1.Remove("sig");
            params1.Add("sig", sign);
            //请求扣除游戏币余额
            result = SnsNetWork.MakeRequest(config.PayUrl, params1, cookie, "get", "http");

            LogManager.WriteLog(LogTypes.Warning, "扣除游戏币接口返回结果：msg=" + result.Msg + "==Ret=" + result.Ret + "");
            System.Collections.Hashtable objTable2 = (System.Collections.Hashtable)MUJson.jsonDecode(result.Msg);
            if (objTable2 == null || Convert.ToInt32(objTable2["Ret"]) != 0)
            {
                return "failed";
            }

            // billno becomes the platform order id. If the key is missing, ToString throws, and no
            // catch in this method handles it.
            string diSanFangOrder = objTable2["billno"].ToString();
            //生成订单
            String strTime = DateTime.Now.ToString("yyMMddHHmmssfff");
            // The amount is padded to at least four digits, so 50 appears as "0050" after the
            // counter from 1000 to 9999.
            string strOrder = string.Format("{0}{1}{2}{3:0000}{4:00000}", new object[] { config.PlatformName, strTime, GetOrderManager.GetUniqueNumber(1000, 9999), amount, zoneId });
            ClientGetOrderData getOrderData = new ClientGetOrderData();
            // Integer division converts currency to money units: 50 becomes "5".
            getOrderData.strMoney = Convert.ToString(amount/10);
            getOrderData.strPlatform = config.PlatformId;
            getOrderData.strUserID = config.PlatformName + openId;
            // Convert.ToInt32 throws on an empty or non-numeric zoneId.
            getOrderData.nServerID = Convert.ToInt32(zoneId);
            string strRetSaveOrder = GetOrderManager.SaveOrderToDB(strOrder, getOrderData, userip);
            if (!strRetSaveOrder.Equals("0"))
            {
                LogManager.WriteLog(LogTypes.Warning, "生成订单号错误");
                return "failed";
            }
            //向CP服务器提交订单结果
            MUTools.PayInfo payinfoToSever = new MUTools.PayInfo();
            payinfoToSever.DiSanFangOrderId = diSanFangOrder;
            payinfoToSever.Price = Convert.ToString(amount/10);
            payinfoToSever.ServerId = zoneId;
            payinfoToSever.TmOrderId = strOrder;
            payinfoToSever.Uid = config.PlatformName + openId;
            // The row just inserted is in WAIT_BUYER_PAY, so QueryIfOrderOver returns -1 and
            // settlement proceeds on this new order.
            string strRetVerify = ExChangeResultManager.VerifyOrder(payinfoToSever);
            if ("0" == strRetVerify)
            {
                return "OK";
            }
            LogManager.WriteLog(LogTypes.Pay, "ExChangeResultManager.VerifyOrder  error order=" + strOrder);
            return "failed";
        }
    }
}
