/*
 * Settles orders for the platform handlers. VerifyOrder runs under a static lock and first rejects
 * non-positive amounts. It then asks QueryIfOrderOver how the stored order stands, and reissues a
 * fresh order number through GetNewOrderId and SaveOrderToDb when that order was settled under a
 * different platform order. It then marks the row TO_CHARGE_SERVER, posts the charge to the game's
 * exchange endpoint, and stores either the endpoint's reply or TRADE_SUCCESS as the state. Every
 * row lives in t_plat_chongzhi, keyed by order_no. Results are string codes, with "0" for success.
 */
using System;
using Server.Data;
using Server.Tools;
using System.Web.Configuration;
using System.Collections.Generic;
using Maticsoft.DBUtility;
using MySql.Data.MySqlClient;
using System.Configuration;

/// <summary>
/// ExChangeResultManager 的摘要说明
/// </summary>
public class ExChangeResultManager
{
    public ExChangeResultManager(){}

    /// <summary>
    /// Cache of the LimitIP setting, filled on the first call that finds it empty. It also serves
    /// as the lock object for IsLimitIp.
    /// </summary>
    protected static  Dictionary<string, int> dictLimitIp = new Dictionary<string, int>();

    public static bool IsLimitIp(string strIp)
    {
        lock (dictLimitIp)
        {
            // The cache loads only while empty. Once filled, it is kept for the life of the
            // process.
            if (dictLimitIp.Count <= 0)
            {
                string strLimit = System.Configuration.ConfigurationManager.AppSettings["LimitIP"];
                if(string.IsNullOrEmpty(strLimit))
                {
                    // A missing or empty setting lets every IP through and caches nothing, so the
                    // setting is read again on each call.
                    return true;
                }
                // Entries are not trimmed, so "a, b" stores "a" and " b".
                string[] arrLimit = strLimit.Split(',');
                if (arrLimit.Length > 0)
                {
                    for (int i = 0; i < arrLimit.Length; i++)
                    {
                        dictLimitIp[arrLimit[i]] = 1;
                    }
                }
            }
            // The match is exact and case-sensitive against the cached entries.
            if (dictLimitIp.ContainsKey(strIp))
            {
                return true;
            }

        }
        return false;
    }

    /// <summary>
    /// 同一时刻只处理一笔充值，避免同一订单的两次通知都通过状态检查而重复充值
    /// </summary>
    private static object VerifyOrderMutex = new object();

    /// <summary>
    /// Runs the same charge flow over a positional array: [0] order, [1] server id, [2] uid, [3]
    /// platform order, [5] money. It has no amount check, and it reissues the order only when
    /// QueryIfOrderOver returns 0.
    /// </summary>
    public static String VerifyOrder_del(string[] arrProcVal)
    {
        lock (VerifyOrderMutex)
        {
            if (QueryIfOrderOver(arrProcVal[0],arrProcVal[3]) == 0)
            {
                string strNewOrder = GetNewOrderId(arrProcVal[5], arrProcVal[2], Convert.ToInt32(arrProcVal[1]));
                if (strNewOrder == "-1")
                    return "1506";  //order error
                arrProcVal[0] = strNewOrder;
            }
            #region 充值服务器数据
            string strRetSaveChongZhiSever = SaveResultChargeServerToDB(arrProcVal[0], arrProcVal[3],"TO_CHARGE_SERVER", arrProcVal[5]);
            if ("0" != strRetSaveChongZhiSever)
                return "1506";
            #endregion

            #region 告诉充值服务器充值结果
            string strRetChargeSever = PostResultToChargeServer(arrProcVal[2], arrProcVal[0], arrProcVal[3],arrProcVal[5], arrProcVal[1]);
            LogManager.WriteLog(LogTypes.Pay, "充值服务器结果：" + strRetChargeSever);
            if ("success" != strRetChargeSever)
            {
                SaveResultStateToDB(arrProcVal[0], strRetChargeSever);
                return "1506";
            }
            #endregion
            //验证签名底层充值完成
            return SaveResultStateToDB(arrProcVal[0],"TRADE_SUCCESS");
        }
    }

    /// <summary>
    /// 验证充值数据
    /// </summary>
    /// <param name="payinfo">验证参数</param>
    /// <returns></returns>
    public static string VerifyOrder(MUTools.PayInfo payinfo)
    {
        lock (VerifyOrderMutex)
        {
            #region 验证充值数据
            double d = 0;
            // An unparseable price leaves d at 0, so it is rejected the same way as zero or a
            // negative amount.
            Double.TryParse(payinfo.Price, out d);
            if (d <= 0)//充值金额为0
                return "1506";//数据错误

            // QueryIfOrderOver codes: 1 means finished under this platform order, so success is
            // returned without posting. -2 means no row or a query error. 0 means finished under
            // another platform order, so this payment gets a new order row. -1 means any other
            // state, which falls to default and settles the existing order.
            int nRetQueryIfOver = QueryIfOrderOver(payinfo.TmOrderId,payinfo.DiSanFangOrderId);
            switch (nRetQueryIfOver)
            {
                case 1:
                    return "0";//返回成功
                case -2:
                    return "1506";  //数据错误
                case 0:
                    {
                        // The uid comes from the stored order, replacing whatever the caller set.
                        payinfo.Uid = GetOrderManager.UserId(payinfo.TmOrderId);
                        if (string.IsNullOrEmpty(payinfo.Uid))
                        {
                            return "1506";//数据错误
                        }
                        // Convert.ToInt32 throws on a non-numeric server id, and that exception is
                        // not caught in this method.
                        string strNewOrder = GetNewOrderId(payinfo.Price, payinfo.Uid, Convert.ToInt32(payinfo.ServerId));
                        if (strNewOrder == "-1")
                        {
                            return "1506";  //数据错误
                        }
                        payinfo.TmOrderId = strNewOrder;
                    }
                    break;
                default:
                    break;
            }
            #endregion
            if (string.IsNullOrEmpty(payinfo.Uid))
            {
                payinfo.Uid = GetOrderManager.UserId(payinfo.TmOrderId);
            }
            #region 充值服务器数据
            // Amount, platform order and the TO_CHARGE_SERVER state are written before the post,
            // so a failed post still leaves a trace on the row.
            string strRetSaveChongZhiSever = SaveResultChargeServerToDB(payinfo.TmOrderId, payinfo.DiSanFangOrderId, "TO_CHARGE_SERVER", payinfo.Price);
            if ("0" != strRetSaveChongZhiSever)
                return "1506";
            #endregion

            #region 告诉充值服务器充值结果
            // Only the exact reply "success" settles the order. Any other reply, such as "charge
            // server no exist", becomes the row's state and yields "1506".
            string strRetChargeSever = PostResultToChargeServer(payinfo.Uid, payinfo.TmOrderId, payinfo.DiSanFangOrderId, payinfo.Price, payinfo.ServerId);
            LogManager.WriteLog(LogTypes.Pay, "充值服务器结果：" + strRetChargeSever);
            if ("success" != strRetChargeSever)
            {
                SaveResultStateToDB(payinfo.TmOrderId, strRetChargeSever);
                return "1506";
            }
            #endregion
            //验证签名底层充值完成
            return SaveResultStateToDB(payinfo.TmOrderId, "TRADE_SUCCESS");
        }
    }

    /// <summary>
    /// 保存发到充值服务器数据状态
    /// </summary>
    /// <param name="strOrder"></param>
    /// <param name="strState"></param>
    /// <param name="strMoney"></param>
    /// <returns></returns>
    public static string SaveResultChargeServerToDB(string strOrder, string strPlatOrder, string strState,string strMoney)
    {
        string strSql = "";
        try
        {
            strSql = "update t_plat_chongzhi set amount=@amount,plat_order_no=@platOrder, state=@state,inputtime=now() where order_no=@order;";
            // The value ExecuteSql returns is not read. "0" therefore means only that no exception
            // occurred, even if no row matched order_no; an exception gives "-1".
            DbHelperMySQL.ExecuteSql(strSql,
                new MySqlParameter("@amount", strMoney),
                new MySqlParameter("@platOrder", strPlatOrder),
                new MySqlParameter("@state", strState),
                new MySqlParameter("@order", strOrder));
            return "0";
        }
        catch
        {
            LogManager.WriteLog(LogTypes.Pay, "执行" + strSql + "异常");
            return "-1";
        }
    }

    /// <summary>
    /// 保存订单状态到数据库
    /// </summary>
    /// <param name="strOrder"></param>
    /// <param name="strState"></param>
    /// <returns></returns>
    public static string SaveResultStateToDB(string strOrder, string strState)
    {
        string strSql = "";
        try
        {
            strSql = "update t_plat_chongzhi set state=@state,inputtime=now() where order_no=@order;";
            // Same pattern as above, except that an exception maps to "1506".
            DbHelperMySQL.ExecuteSql(strSql,
                new MySqlParameter("@state", strState),
                new MySqlParameter("@order", strOrder));
            return "0";
        }
        catch
        {
            LogManager.WriteLog(LogTypes.Pay, "执行" + strSql + "异常");
            return "1506";
        }
    }

    /// <summary>
    /// 通知充值服务器兑换结果
    /// </summary>
    /// <param name="strUID"></param>
    /// <param name="strOrder"></param>
    /// <param name="strMoney"></param>
    /// <param name="strServerID"></param>
    /// <returns></returns>
    public static string PostResultToChargeServer(string strUID, string strOrder, string strPlatOrder, string strMoney, string strServerID)
    {
        //处理热充服务器
        int index = strOrder.IndexOf('-');
        // An order number containing '-' is routed to server id "-2", and "-2" is also the zoneid
        // that is sent and signed. int.Parse below throws on a non-numeric id.
        strServerID = index >= 0 ? "-2" : strServerID;

        string strHttpServer = ServerListManager.Instance.GetServerURL(int.Parse(strServerID));
        if (string.IsNullOrEmpty(strHttpServer))
        {
            return "charge server no exist";
        }
        // Keeps only the integer part, with no rounding: "6.00" and "6.9" both become "6".
        strMoney = strMoney.Split('.')[0];
        strHttpServer = "http://" + strHttpServer;
        strHttpServer += "/api/exchange.php";
        string strKey = ConfigurationManager.AppSettings["ChongZhiKey"];
        string strParam = "amount=" + strMoney;
        strParam += "&u=" + strUID;
        strParam += "&zoneid=" + strServerID;
        strParam += "&order_no=" + strPlatOrder;
        strParam += "&cporder_no=" + strOrder;
        int nTime = DataHelper.UnixSecondsNow();
        strParam += "&time=" + nTime;
        // The signature is the lowercase MD5 of amount, uid, zone, platform order, local order,
        // time and key joined with no separators. The values are the same ones placed in the form
        // body.
        string strMD5 = MD5Hashing.HashString(strMoney + strUID + strServerID + strPlatOrder + strOrder + nTime + strKey);
        strMD5 = strMD5.ToLower();
        string strPostDataAll = strParam + "&sign=" + strMD5;
        LogManager.WriteLog(LogTypes.Pay, "充值服务器URL：" + strHttpServer + "?" + strPostDataAll);

        // The raw reply body is returned, and VerifyOrder compares it against "success".
        string strRet = Util.doPost(strHttpServer, strPostDataAll);
        return strRet;
    }

    /// <summary>
    /// 单号包含平台
    /// </summary>
    /// <param name="orderid"></param>
    /// <returns></returns>
    public static int QueryIfOrderOver(string orderid, string platorder)
    {
        // Only the first row for order_no decides the result: -1 if state is not TRADE_SUCCESS, 1
        // if it is and plat_order_no equals platorder, 0 if it is with a different platform order.
        // -2 is returned when there is no row or an exception occurs.
        MySqlDataReader readerSql = null;
        string strQuerySql = "";
        try
        {
            strQuerySql = "select plat_order_no,state from t_plat_chongzhi where order_no=@order";
            readerSql = DbHelperMySQL.ExecuteReader(strQuerySql, new MySqlParameter("@order", orderid));
            while (readerSql.Read())
            {
                int nRetIfSaveOver = -1;
                // This is object.Equals on the column value, so a null or non-string state counts
                // as not TRADE_SUCCESS.
                if (!readerSql["state"].Equals("TRADE_SUCCESS"))
                {
                    nRetIfSaveOver = -1;
                }
                else
                {
                    if (readerSql["plat_order_no"].ToString().Equals(platorder))
                    {
                        nRetIfSaveOver = 1;
                    }
                    else
                    {
                        nRetIfSaveOver = 0;
                    }
                }
                // The reader is closed inside the loop, so the method returns after reading the
                // first row.
                readerSql.Close();
                readerSql = null;
                return nRetIfSaveOver;
            }
            readerSql.Close();
            readerSql = null;
            return -2;
        }
        catch
        {
            if (readerSql != null)
            {
                readerSql.Close();
                readerSql = null;
            }
            LogManager.WriteLog(LogTypes.Pay, "执行" + strQuerySql + "异常");
            return -2;
        }
    }

    /// <summary>
    /// 获得重复订单号的替换号
    /// </summary>
    /// <returns></returns>
    public static string GetNewOrderId(String money, string uid, int serverId)
    {
        string strRetOrder = "";

        Config.ReadConfig config = new Config.ReadConfig();
        string strTime = DateTime.Now.ToString("yyMMddHHmmssfff");
        string platcode = config.PlatformName;
        // Layout: platform name, yyMMddHHmmssfff, a counter from 8000 to 9999, money as given, and
        // the server id padded to five digits. For example, server 12 ends in "00012", which is
        // the suffix AddMoney parses back.
        strRetOrder = string.Format("{0}{1}{2}{3}{4:00000}", new object[] { platcode, strTime, GetUniqueNumber(8000, 9999), money, serverId });


        ClientGetOrderData getOrderData = new ClientGetOrderData();
        getOrderData.strPlatform = platcode;
        getOrderData.strUserID = uid;
        getOrderData.strMoney = money;
        getOrderData.nServerID = serverId;
        // The new row starts in WAIT_BUYER_PAY. Any insert failure turns into "-1", which callers
        // treat as an order error.
        string strRetSaveOrder = SaveOrderToDb(strRetOrder, getOrderData);
        if ("0" != strRetSaveOrder)
        {
            return "-1";
        }
        return strRetOrder;
    }

    /// <summary>
    /// Seeded from a Guid hash. Calls lock the instance because Random must not be used from
    /// several threads at once.
    /// </summary>
    private static readonly System.Random GlobalRand = new System.Random(Guid.NewGuid().GetHashCode()); //用作获得抽奖随机数的函数
    /// <summary>
    /// 抽取随机数
    /// </summary>
    /// <param name="minV"></param>
    /// <param name="maxV"></param>
    /// <returns></returns>
    public static int GetRandomNumber(int minV, int maxV)
    {
        // Equal bounds return minV, and reversed bounds return maxV.
        if (minV == maxV)
        {
            return minV;
        }

        if (minV > maxV)
        {
            return maxV;
        }

        int id = minV;
        lock (GlobalRand)
        {
            // Random.Next excludes the upper bound, so (1, 5) yields 1 to 4.
            id = GlobalRand.Next(minV, maxV);
        }
        return id;
    }

    /// <summary>
    /// The counter is shared by every caller of GetUniqueNumber, whatever range they pass.
    /// </summary>
    private static int UniqueNumber = 10000;
    private static object UniqueNumberMutex = new object();

    /// <summary>
    /// 获取维持该范围继续加1的递增数
    /// </summary>
    /// <param name="minV"></param>
    /// <param name="maxV"></param>
    /// <returns></returns>
    public static int GetUniqueNumber(int minV, int maxV)
    {
        if (minV == maxV)
        {
            return minV;
        }

        if (minV > maxV)
        {
            return maxV;
        }

        int id = minV;
        lock (UniqueNumberMutex)
        {
            // With (8000, 9999) and the start value 10000, the first call gets 10001, which is
            // above maxV, and resets to 8000. Later calls give 8001 up to 9999 and then wrap back
            // to 8000.
            id = ++UniqueNumber;
            if (id > maxV)
            {
                id = minV;
                UniqueNumber = id;
            }
            else if (id <= minV)
            {
                id = minV;
                UniqueNumber = id;
            }
        }

        return id;
    }

    /// <summary>
    /// 保存信息到数据库
    /// </summary>
    /// <param name="strOrder"></param>
    /// <param name="getOrderData"></param>
    /// <returns></returns>
    public static string SaveOrderToDb(string strOrder, ClientGetOrderData getOrderData)
    {
        string strSql = "";
        try
        {
            //查询IP地址
            string strSqlIp = "select ip from t_plat_chongzhi where userid=@userid order by id desc limit 1;";
            // Copies the IP from the user's latest row (highest id), or uses an empty string if
            // the user has no row.
            object oIP = DbHelperMySQL.GetSingle(strSqlIp, new MySqlParameter("@userid", getOrderData.strUserID));
            string strIP = oIP == null ? "" : oIP.ToString();
            //写数据库
            Config.ReadConfig config = new Config.ReadConfig();
            LogManager.WriteLog(LogTypes.Pay, "玩家连续下单，重新生成流水号：" + strOrder);
            string strPaltID = config.PlatformId;
            strSql = "insert into t_plat_chongzhi (ptid,serverid,userid,inputtime,order_no,state,pre_amount,platName,Ip) values (@ptid,@serverid,@userid,now(),@order,@state,@amount,@platName,@ip);";
            // The amount goes into pre_amount; SaveResultChargeServerToDB later sets amount once
            // the payment is confirmed.
            DbHelperMySQL.ExecuteSql(strSql,
                new MySqlParameter("@ptid", strPaltID),
                new MySqlParameter("@serverid", getOrderData.nServerID),
                new MySqlParameter("@userid", getOrderData.strUserID),
                new MySqlParameter("@order", strOrder),
                new MySqlParameter("@state", "WAIT_BUYER_PAY"),
                new MySqlParameter("@amount", getOrderData.strMoney),
                new MySqlParameter("@platName", config.PlatformName),
                new MySqlParameter("@ip", strIP));
            return "0";
        }
        catch
        {
            LogManager.WriteLog(LogTypes.Pay, "执行" + strSql + "异常");
            return "-1";
        }

    }
}
