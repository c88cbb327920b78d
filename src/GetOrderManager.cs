/*
 * Creates payment orders and builds the reply that is forwarded to the game server. GetOrder
 * parses the client bytes into ClientGetOrderData. It checks the user ID, requires a positive
 * amount, and verifies an MD5 signature keyed by the MD5Key app setting. It then builds an order
 * number and stores it through SaveOrderToDB with state WAIT_BUYER_PAY. GetServerOrderData picks
 * the exchange order and extra parameter by configured platform name, calling EltaRia, Vivo or
 * VivoNew where a remote pre-order is needed, and MD5-signs the result. The random generator and
 * the counter are static, shared by all callers and guarded by locks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Configuration;
using System.Security.Cryptography;

using Server.Tools;
using Server.Data;
using Maticsoft.DBUtility;
using MySql.Data.MySqlClient;
using System.Collections;

/// <summary>
/// GetOrderManager 的摘要说明
/// </summary>
public class GetOrderManager
{
    /// <summary>
    /// Seeded from a new GUID's hash so separate process starts get different seeds; because it is
    /// shared by all threads, draws go through the lock in GetRandomNumber.
    /// </summary>
    private static Random GlobalRand = new Random(Guid.NewGuid().GetHashCode());
    /// <summary>
    /// Rotating counter behind GetUniqueNumber. It starts at 10000, so with GetOrder's range of
    /// 1000–7999 the first call is already out of range and resets to 1000.
    /// </summary>
    private static int UniqueNumber = 10000;
    private static object UniqueNumberMutex = new object();

    #region some tools for generating random number

    /// <summary>
    /// Returns a value in [minV, maxV) from the shared generator. Equal bounds return that bound,
    /// and reversed bounds return maxV without drawing.
    /// </summary>
    public static int GetRandomNumber(int minV, int maxV)
    {
        if (minV == maxV)
        {
            return minV;
        }
        else if (minV > maxV)
        {
            return maxV; //means invalid
        }
        else
        {
            // System.Random is not thread-safe, so draws are serialised on the instance itself.
            lock (GlobalRand)
            {
                return GlobalRand.Next(minV, maxV);
            }

        }
    }

    /// <summary>
    /// Hands out consecutive numbers in the inclusive range [minV, maxV] and wraps to minV once the
    /// counter passes maxV. Values repeat after each wrap, so they are distinct only within one
    /// pass through the range.
    /// </summary>
    public static int GetUniqueNumber(int minV, int maxV)
    {
        if (minV == maxV)
        {
            return minV;
        }
        else if (minV > maxV)
        {
            return maxV; //means invalid
        }
        else
        {
            int ret = minV;
            lock (UniqueNumberMutex)
            {
                // The increment and both bound checks run under the lock, so two callers can't get
                // the same value. Example with (1000, 7999): a counter at 7999 becomes 8000,
                // exceeds maxV, resets, and 1000 is returned. A counter left below minV by a call
                // with another range is reset the same way.
                if (++UniqueNumber > maxV || UniqueNumber < minV)
                {
                    UniqueNumber = minV;
                    ret = minV;
                }
                else
                {
                    ret = UniqueNumber;
                }
            }
            return ret;
        }
    }

    #endregion


    /// <summary>
    /// Returns the new order number, or "-2" for any rejected input or storage failure; data
    /// shorter than 32 bytes is refused before parsing.
    /// </summary>
    public static string GetOrder(byte[] arrClientData, string platname, string cIp)
    {
        if (arrClientData == null)
        {
            return "-2";
        }
        int nLen = arrClientData.Length;
        if (nLen < 32)
        {
            LogManager.WriteLog(LogTypes.Pay, "GetOrderManager::GetOrder 传入参数非法");
            return "-2";
        }

        //检查数据
        ClientGetOrderData getOrderData = DataHelper.BytesToObject<ClientGetOrderData>(arrClientData, 0, nLen);
        // The signed text is platform, user ID, amount, server ID and time joined in this order
        // with no separators, so the client must sign exactly the same string.
        string strToMD5 = getOrderData.strPlatform + getOrderData.strUserID + getOrderData.strMoney + getOrderData.nServerID + getOrderData.lTime;
        if (!CharactersCheck.CheckInvalidCharacters(getOrderData.strUserID))
        {
            LogManager.WriteLog(LogTypes.Pay, string.Format("生成交易流水号检测参数发现错误:strUserID={0}", getOrderData.strUserID));
            return "-2";
        }
        // Zero and negative amounts are refused; a non-numeric amount makes double.Parse throw out
        // of this method.
        if (double.Parse(getOrderData.strMoney) <= 0)
        {
            LogManager.WriteLog(LogTypes.Pay, string.Format("生成交易流水号检测参数发现错误:strMoney={0}", getOrderData.strMoney));
            return "-2";
        }

        string strGameKey = ConfigurationManager.AppSettings["MD5Key"];
        if (!MD5Helper.VerifyMD5(strGameKey, strToMD5, getOrderData.strMD5))
        {
            LogManager.WriteLog(LogTypes.Pay, "MD5校验非法");
            return "-2";
        }

        Config.ReadConfig objReadConfig = new Config.ReadConfig();
        // 组合OrderId
        string strDateTimeformat = DateTime.Now.ToString("yyMMddHHmmssfff");
        // Order number layout: platform name, the 15-digit yyMMddHHmmssfff time, a counter value
        // from 1000–7999, the amount text, and the server ID formatted to five digits. For
        // example, server 12 ends the number in 00012, and the pay handlers later read the last
        // five characters back as the server ID.
        string strOrderId = string.Format("{0}{1}{2}{3:0000}{4:00000}", objReadConfig.PlatformName, strDateTimeformat,
            GetUniqueNumber(1000, 7999), getOrderData.strMoney, getOrderData.nServerID);
        // 订单存储到本地数据库
        string strRet = SaveOrderToDB(strOrderId, getOrderData, cIp);
        // SaveOrderToDB signals success with "0"; anything else means the order was not stored, so
        // no number is handed out.
        if ("0" != strRet)
        {
            return "-2";
        }
        else
        {
            return strOrderId;
        }
    }

    /// <summary>
    /// Inserts the order with state WAIT_BUYER_PAY and the database's now() as input time, passing
    /// all values as MySQL parameters. Returns "0" on success, or "-1" after logging if the insert
    /// throws.
    /// </summary>
    public static string SaveOrderToDB(string strOrder, ClientGetOrderData getOrderData,string cIp)
    {
        // Declared outside the try so the catch can log the command text.
        string strCmd = "";
        try
        {
            Config.ReadConfig objReadConfig = new Config.ReadConfig();

            LogManager.WriteLog(LogTypes.Pay, "返回流水号：" + strOrder);

            string platId = objReadConfig.PlatformId;
            string platName = objReadConfig.PlatformName;

            strCmd = "insert into t_plat_chongzhi (ptid,serverid,userid,inputtime,order_no,state,pre_amount,platName,Ip) values (@ptid,@serverid,@userid,now(),@order_no,'WAIT_BUYER_PAY',@pre_amount,@platName,@Ip);";
            DbHelperMySQL.ExecuteSql(strCmd,
                new MySqlParameter("@ptid", platId),
                new MySqlParameter("@serverid", getOrderData.nServerID),
                new MySqlParameter("@userid", getOrderData.strUserID),
                new MySqlParameter("@order_no", strOrder),
                new MySqlParameter("@pre_amount", getOrderData.strMoney),
                new MySqlParameter("@platName", platName),
                new MySqlParameter("@Ip", cIp));

            return "0";
        }
        catch (Exception err)
        {
            LogManager.WriteLog(LogTypes.Pay, "执行" + strCmd + "异常err:" + err.Message);
            return "-1";
        }

    }

    // 查找订单信息

    public static string UserId(string cOrderId)
    {
        // Looks up the user ID stored for an order number; an unknown order gives an empty string
        // rather than null.
        string mysql_strCmd = "select userid from t_plat_chongzhi where order_no=@order_no";
        object order_singleresult = DbHelperMySQL.GetSingle(mysql_strCmd, new MySqlParameter("@order_no", cOrderId));
        if (order_singleresult != null)
        {
            return order_singleresult.ToString();
        }
        else
        {
            return "";
        }
    }

    /// <summary>
    /// Builds the serialized ServerGetOrderData for an order, or returns null when a platform's
    /// remote pre-order fails.
    /// </summary>
    public static byte[] GetServerOrderData(string strOrderId, string strGameKey, byte[] arrClientData)
    {
        Config.ReadConfig objReadConfig = new Config.ReadConfig();

        ClientGetOrderData getOrderData = DataHelper.BytesToObject<ClientGetOrderData>(arrClientData, 0, arrClientData.Length);

        //准备向游戏服务器发送
        ServerGetOrderData serverGetOrderData = new ServerGetOrderData();
        // Defaults to the local order number; only the VIVO and VIVONEW branches replace it with
        // the order number returned by the remote service.
        serverGetOrderData.strExchangeOrder = strOrderId;

        // Stays true for platforms that need no remote call, so only a failure of EltaRia, Vivo or
        // VivoNew stops the reply.
        bool success = true;
        string exOrder = "";
        string vivoNewOrder = "";

        switch (objReadConfig.PlatformName)
        {
            case "MZW":
                serverGetOrderData.strExtParam = strOrderId;
                break;
            case "PPTV":
                serverGetOrderData.strExtParam = strOrderId;
                break;
            case "JL":
                // One submit time is both signed inside EltaRia and returned as the extra
                // parameter, so both sides see the same value.
                string submitTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                success = EltaRia(getOrderData, strOrderId, submitTime);
                serverGetOrderData.strExtParam = submitTime;
                break;
            case "SOGOU":
                serverGetOrderData.strExtParam = strOrderId;
                break;
            case "YIWAN":
                serverGetOrderData.strExtParam = strOrderId;
                break;
            case "VIVO":
                success = Vivo(getOrderData, strOrderId, out exOrder, out vivoNewOrder);
                // The out values are used only on success; on failure the method returns null
                // below.
                if (success)
                {
                    serverGetOrderData.strExchangeOrder = exOrder;
                    serverGetOrderData.strExtParam = vivoNewOrder;
                }
                break;
            case "VIVONEW":
                LogManager.WriteLog(LogTypes.Pay, "获取订单号1");
                success = VivoNew(getOrderData, strOrderId, out exOrder, out vivoNewOrder);
                if (success)
                {
                    serverGetOrderData.strExchangeOrder = exOrder;
                    serverGetOrderData.strExtParam = vivoNewOrder;
                }
                break;
            case "":
                serverGetOrderData.strExtParam = strOrderId;
                break;
            // Any platform not listed, apart from an empty name, gets the user ID as extra
            // parameter.
            default:
                serverGetOrderData.strExtParam = getOrderData.strUserID;
                break;
        }

        if (!success)
        {
            return null;
        }

        serverGetOrderData.lTime = DataHelper.UnixSecondsNow();
        // MD5 over exchange order, extra parameter, time and the caller's game key, joined without
        // separators; the receiver must use the same field order.
        serverGetOrderData.strMD5 = MD5Helper.get_md5_string(serverGetOrderData.strExchangeOrder + serverGetOrderData.strExtParam + serverGetOrderData.lTime + strGameKey);

        return DataHelper.ObjectToBytes<ServerGetOrderData>(serverGetOrderData);
    }

    /// <summary>
    /// Places a remote order for the JL platform. It RSA-signs the field values with the configured
    /// private key, posts them as JSON to PayUrl, and accepts only status 200010000. Any exception
    /// is logged and gives false.
    /// </summary>
    private static bool EltaRia(ClientGetOrderData getOrderData, string strOrderId, string submitTime)
    {
        try
        {
            Config.ReadConfig objReadConfig = new Config.ReadConfig();


            string strPrice = getOrderData.strMoney;
            // Subject is the amount times ten followed by a text suffix, so amount 6 gives 60 plus
            // the suffix. int.Parse throws on decimal amounts, which ends in the catch.
            string strSubject = (int.Parse(strPrice) * 10) + "钻石";
            string openId = getOrderData.strUserID;
            // Drops the first two characters of the user ID; IDs shorter than two characters throw
            // and fail the call.
            openId = openId.Substring(2, openId.Length - 2);
            string key = objReadConfig.AppKey;
            // The signed text follows the request's values in key order (api key, deal price,
            // deliver type, order number, subject, submit time, total fee) without separators. So
            // ".001" is the price's ".00" followed by the deliver type 1.
            string baseSign = key + strPrice + ".001" + strOrderId + strSubject + submitTime + strPrice + ".00";

            baseSign = RSAUtils.RsaWithPrivateKeySign(baseSign, new Config.ReadPayConfig().PrivateKey);

            Dictionary<String, String> data = new Dictionary<String, String>();
            data["api_key"] = objReadConfig.AppKey;
            data["deal_price"] = strPrice + ".00";
            data["deliver_type"] = "1";
            data["out_order_no"] = strOrderId;
            data["player_id"] = openId;
            data["subject"] = strSubject;
            data["submit_time"] = submitTime;
            data["sign"] = baseSign;
            data["total_fee"] = strPrice + ".00";
            string postData = MUJson.jsonEncode(data);
            string reSult = Util.doPost(objReadConfig.PayUrl, postData);
            var rspTable = (Hashtable)MUJson.jsonDecode(reSult);
            if (rspTable == null)
            {
                return false;
            }
            // A missing status key makes ToString throw, which the catch turns into false.
            if (!rspTable["status"].ToString().Equals("200010000"))
            {
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            LogManager.WriteLog(LogTypes.Pay, "金立_EltaRia():" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// VIVO pre-order: posts a signed form body to PayUrl. On respCode 200 it returns the remote
    /// order number in orderId and the returned signature in reSign; on any failure both stay
    /// empty.
    /// </summary>
    public static bool Vivo(ClientGetOrderData getOrderData, string cOrderId, out string orderId, out string reSign)
    {
        orderId = "";
        reSign = "";
        try
        {
            Config.ReadConfig objReadConfig = new Config.ReadConfig();

            //须编码为UTF-8格式
            string orderTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            Dictionary<String, String> data = new Dictionary<String, String>();
            string strPrice = getOrderData.strMoney;
            string title = (int.Parse(strPrice) * 10) + "钻石";
            data["appId"] = objReadConfig.AppId;
            data["notifyUrl"] = objReadConfig.CallBackUrl;

            data["orderAmount"] = strPrice + ".00";
            data["orderDesc"] = "tmsk";
            data["orderTime"] = orderTime;
            data["orderTitle"] = title;
            data["storeId"] = objReadConfig.ChannelId;
            data["storeOrder"] = cOrderId;
            data["version"] = "1.0.0";
            // Sorts the fields by key before they are joined into the base string.
            var map = new SortedDictionary<String, String>();
            foreach (var item in data)
            {
                map.Add(item.Key, item.Value);
            }
            // The base string is the joined sorted fields plus the lower-case MD5 of the secret
            // key. The request adds the sign method and then the MD5 of that base string.
            string cBasestring = MUTools.Sort.ConCatStr(map) + "&" + MD5Hashing.HashString(objReadConfig.SecretKey).ToLower();
            string cRequest = cBasestring + "&signMethod=MD5";
            cRequest = cRequest + "&signature=" + MD5Hashing.HashString(cBasestring);

            string result = Util.doPost(objReadConfig.PayUrl, cRequest);

            var rspTable = (Hashtable)MUJson.jsonDecode(result);
            if (rspTable == null)
            {
                LogManager.WriteLog(LogTypes.Pay, "rspTable == null");
                return false;
            }

            // A missing or non-numeric respCode throws and ends in the catch as false.
            if (int.Parse(rspTable["respCode"].ToString()) != 200)
            {
                return false;
            }
            reSign = rspTable["vivoSignature"].ToString();
            orderId = rspTable["vivoOrder"].ToString();
            return true;
        }
        catch (Exception ex)
        {
            LogManager.WriteLog(LogTypes.Pay, "Vivo()" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// VIVONEW pre-order: same contract as Vivo, but the amount is sent in hundredths and the base
    /// string is written out by hand with keys already in alphabetical order. The response's
    /// accessKey and orderNumber are returned.
    /// </summary>
    public static bool VivoNew(ClientGetOrderData getOrderData, string cOrderId, out string orderId, out string reSign)
    {
        LogManager.WriteLog(LogTypes.Pay, "获取订单2");
        orderId = "";
        reSign = "";
        try
        {
            Config.ReadConfig objReadConfig = new Config.ReadConfig();

            //须编码为UTF-8格式
            string orderTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            string strPrice = getOrderData.strMoney; 
            string title = (int.Parse(strPrice) * 10) + "钻石";
            // Example: amount "6" becomes "600". Decimal text makes Convert.ToInt32 throw, which
            // ends in the catch.
            strPrice = Convert.ToString(Convert.ToInt32(strPrice)*100);  //vivo单位为分
            string cBasestring = "appId="+ objReadConfig.AppId 
                + "&cpId=" + objReadConfig.ChannelId
                + "&cpOrderNumber=" + cOrderId
                + "&extInfo=OK"
                + "&notifyUrl=" + objReadConfig.CallBackUrl
                + "&orderAmount=" + strPrice
                + "&orderDesc=tmsk"
                + "&orderTime=" + orderTime
                + "&orderTitle=" + title
                +"&version=1.0.0&";
            // The signature is the lower-case MD5 of the base string followed by the MD5 of the
            // lower-cased secret key. The base string already ends in "&", so the signature fields
            // follow it directly.
            string cSignature = cBasestring + MD5Hashing.HashString(objReadConfig.SecretKey.ToLower());
            LogManager.WriteLog(LogTypes.Pay, "cBasestring:" + cBasestring);
            cSignature = MD5Hashing.HashString(cSignature).ToLower();
            string cRequest = cBasestring + "signature=" + cSignature + "&signMethod=MD5";
            LogManager.WriteLog(LogTypes.Pay, "PayUrl:" + objReadConfig.PayUrl + "?" + cRequest);
            LogManager.WriteLog(LogTypes.Pay, "PayUrl:" + objReadConfig.PayUrl + "?" + cRequest);
            string result = Util.doPost(objReadConfig.PayUrl, cRequest);
            LogManager.WriteLog(LogTypes.Pay, "获取Vivo订单号result:" + result);

            var rspTable = (Hashtable)MUJson.jsonDecode(result);
            if (rspTable == null)
            {
                LogManager.WriteLog(LogTypes.Pay, "rspTable == null");
                return false;
            }
            LogManager.WriteLog(LogTypes.Pay, "获取订单3");

            // A missing or non-numeric respCode throws and ends in the catch, returning false.
            if (int.Parse(rspTable["respCode"].ToString()) != 200)
            {
                LogManager.WriteLog(LogTypes.Pay, "!rspTable[respCode].Equals(200):" + rspTable["respCode"]);
                return false;
            }

            reSign = rspTable["accessKey"].ToString();
            orderId = rspTable["orderNumber"].ToString();
            return true;
        }
        catch (Exception ex)
        {
            LogManager.WriteLog(LogTypes.Pay, "Vivo()" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Runs the given SQL text as is and logs any exception instead of rethrowing; the caller gets
    /// no result either way.
    /// </summary>
    public static void exeSql(string cSql)
    {
        try
        {
            DbHelperMySQL.ExecuteSql(cSql);
        }
        catch (Exception ex)
        {
            LogManager.WriteLog(LogTypes.Error, ex.Message);
        }
    }
}
