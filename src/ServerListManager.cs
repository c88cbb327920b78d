/*
 * Builds and caches the XML server-list text that clients receive, picking a variant from the
 * caller's IP address. The singleton getter reads configuration, fills the shared static
 * dictionaries from MySQL through FromDBUpdateServerList, FromDBUpdateServerURL,
 * FromDBUpdateDevServerList and FromDBUpdateDevIPList, and then starts a five-minute timer that
 * repeats those reloads. FromDBUpdateServerList merges online counts with server rows.
 * BuildServerList then assigns display states through SetRecommandServer, and
 * BuildServerListString renders one string per ISP type. GetServerList serves the development list
 * to listed developer IPs and otherwise indexes the cached array by GetISPType, with locks shared
 * between request threads and the timer thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Timers;
using System.Configuration;
using MySql.Data.MySqlClient;

/// <summary>
/// 服务器信息
/// </summary>
public class ServerInfo
{
    /// <summary>
    /// 服务器序号
    /// </summary>
    public int nServerOrder = 0;
    /// <summary>
    /// 服务器区号
    /// </summary>
    public int nServerID = 0;
    /// <summary>
    /// 在线人数
    /// </summary>
    public int nOnlineNum = 0;
    /// <summary>
    /// 服务器状态
    /// </summary>
    public int nStatus = 0;
    /// <summary>
    /// 服务器URL
    /// </summary>
    public string strURL;
    /// <summary>
    /// 区名称
    /// </summary>
    public string strServerName = "";
    /// <summary>
    /// 服务器端口
    /// </summary>
    public int nServerPort;
    /// <summary>
    /// 开服时间
    /// </summary>
    public string strStartTime = "";
    /// <summary>
    /// 维护公告
    /// </summary>
    public string strMaintainTxt;
    /// <summary>
    /// 维护开始时间
    /// </summary>
    public string strMaintainStarTime;
    /// <summary>
    /// 维护结束时间
    /// </summary>
    public string strMaintainTerminalTime;
    /// <summary>
    /// 地图在线列表
    /// </summary>
    public List<int> listMapOnline = new List<int>();
}

/// <summary>
/// ISP信息
/// </summary>
public class IPInfo
{
    /// <summary>
    /// Bounds of one address range, compared as plain strings by GetISPType's binary search. listIP
    /// must therefore be sorted by strIPStart under String.Compare for a matching range to be
    /// found.
    /// </summary>
    public string strIPStart;
    public string strIPEnd;
    /// <summary>
    /// Carrier name. GetISPType maps "联通" to 1, "移动" to 2 and anything else to 0.
    /// </summary>
    public string strISP;
}

/// <summary>
/// 服务器列表管理
/// </summary>
public class ServerListManager
{
    /// <summary>
    /// 默认服务器列表信息
    /// </summary>
    public static string strDefaultServerListInfo = "<Config>\r\n" +
                                         "<Server ID=\"1\" Name=\"没有服务器列表\" KaiFuTime=\"2014-04-15 12:00\" KaiFuZhuangTai=\"0\" Number=\"0\" ServerUrl=\"192.168.1.205\" DuanKou=\"80\" MaintainTxt=\"\" MaintainStarTime=\"\" MaintainTerminalTime=\"\" />\r\n" +
                                         "</Config>\r\n";
    /// <summary>
    /// 服务器状态
    /// </summary>
    enum ServerStates
    {
        /// <summary>
        /// BuildServerListString renders every server whose status is above 0 except Ready, so
        /// Ready servers stay hidden. BuildServerList only collects Ready and Normal servers as
        /// inputs, and SetRecommandServer turns them into Normal, New or Recommand.
        /// </summary>
        Pause   = 1,        // 暂停
        Ready   = 2,        // 等待
        Normal  = 3,        // 火爆
        New     = 4,        // 最新
        Recommand = 5,      // 推荐
    }

    /// <summary>
    /// Created once by the Instance getter. The private constructor leaves all loading to that
    /// getter.
    /// </summary>
    private static ServerListManager sInstance = null;
	/// <summary>
	/// 服务器列表信息
	/// </summary>
	public static string sstrServerListInfo = "";
    /// <summary>
    /// 服务器列表信息
    /// </summary>
    public static string sstrDevServerListInfo = "";
    /// <summary>
    /// 服务器列表信息
    /// </summary>
    public static string[] sarrServerListInfo = null;
    /// <summary>
    /// 动态服务器参数
    /// </summary>
    static private int[] arrDynamicServerParam = null;
    /// <summary>
    /// 最大推荐数量
    /// </summary>
    static private int nMaxRecommandNum = 3;
    /// <summary>
    /// ISP类型数量
    /// </summary>
    static private int nMaxISPType = 3;
    /// <summary>
    /// 服务器在线人数
    /// </summary>
    static private Dictionary<int, ServerInfo> dictOnlineCount = new Dictionary<int, ServerInfo>();
    /// <summary>
    /// 内部测试服在线人数
    /// </summary>
    static private Dictionary<int, ServerInfo> dictDevOnlineCount = new Dictionary<int, ServerInfo>();
    /// <summary>
    /// 内部测试IP
    /// </summary>
    static private Dictionary<string, int> dictDevIP = new Dictionary<string, int>();
    /// <summary>
    /// IP列表
    /// </summary>
    static private List<IPInfo> listIP = new List<IPInfo>();
    /// <summary>
    /// 服务器URL
    /// </summary>
    static private Dictionary<int, string> dictServerURL = new Dictionary<int, string>();
    /// <summary>
    /// 服务器列表定时器
    /// </summary>
    static private System.Timers.Timer timerUpdateServerList;

    /// <summary>
    /// 定义一个随机数的构造器，保证在高并发条件下，不会在很短的时间内前后两次产生的随机数完全一致
    /// </summary>
    static private System.Random GlobalRand = new Random(Guid.NewGuid().GetHashCode());

    /// <summary>
    /// 构造函数
    /// </summary>
    private ServerListManager()
    {
    }

    /// <summary>
    /// Lazily creates the singleton and performs the initial load, so the static lists are filled
    /// before GetServerList or GetServerURL is reached through it.
    /// </summary>
    public static ServerListManager Instance
    {
        get
        {
            // The outer null check skips the lock on later calls. The inner check, taken under the
            // lock, stops two threads that both saw null from loading twice.
            if (null == sInstance)
            {
                Server.Tools.LogManager.WriteLog(Server.Tools.LogTypes.Info, "初始化sInstance");
                // GetServerList's second lock and UpdateServerList use this same object, so the
                // server-list array cannot be read or replaced while this first load runs, even
                // though sInstance is already set.
                lock (sstrServerListInfo)
                {
                    if (null != sInstance) return sInstance;
                    sInstance = new ServerListManager();
                    // DynamicServerParam is a comma-separated integer list read by
                    // BuildServerList: entries 0 and 1 bound the total online count, and each
                    // later pair bounds a running sum of map counts. A missing key or a
                    // non-integer entry throws here.
                    string configParam = ConfigurationManager.AppSettings["DynamicServerParam"];
                    string[] strs = configParam.Split(',');
                    if (strs != null)
                    {
                        arrDynamicServerParam = new int[strs.Length];
                        for (int i = 0; i < strs.Length; i++)
                        {
                            arrDynamicServerParam[i] = Int32.Parse(strs[i]);
                        }
                    }
                    // Caps how many recommendation candidates BuildServerList collects.
                    // SetRecommandServer also derives from it how many Ready servers to promote
                    // and how many servers to mark New.
                    string maxRecommandNum = ConfigurationManager.AppSettings["MaxRecommandNum"];
                    nMaxRecommandNum = Int32.Parse(maxRecommandNum);

                    // Each load fills its own static store: dictOnlineCount with the cached array,
                    // dictServerURL, dictDevOnlineCount with the development string, and
                    // dictDevIP.
                    sarrServerListInfo = FromDBUpdateServerList();
                    FromDBUpdateServerURL();
                    sstrDevServerListInfo = FromDBUpdateDevServerList();
                    FromDBUpdateDevIPList();
                    // 300000 ms is five minutes. Elapsed runs UpdateServerList on a thread-pool
                    // thread, which is why the reload and the request readers share locks.
                    timerUpdateServerList = new System.Timers.Timer(300000);
                    timerUpdateServerList.Elapsed += new System.Timers.ElapsedEventHandler(UpdateServerList);
                    timerUpdateServerList.Interval = 300000;
                    timerUpdateServerList.Enabled = true;
                }
            }

            return sInstance;
        }
    }

    /// <summary>
    /// 加载IP地址ISP库
    /// </summary>
    private static void LoadIPISPFromSqllite()
    {
        
    }

    /// <summary>
    /// 获取IP的ISP类型
    /// </summary>
    /// <param name="strIP"></param>
    /// <returns></returns>
    private static int GetISPType(string strIP)
    {
        // Default carrier when no range matches, which maps to type 0. With an empty listIP, nMax
        // is -1, the loop never runs and 0 is returned.
        string strISP = "电信";
        int nIndex = 0;
        int nMin = 0;
        int nMax = listIP.Count - 1;
        while (nMin <= nMax)
        {
            // Binary search over the ranges. The address is inside a range when it sorts between
            // strIPStart and strIPEnd, before the range when it sorts below strIPStart, and after
            // it otherwise.
            nIndex = (nMin + nMax) / 2;
            if (String.Compare(strIP, listIP[nIndex].strIPStart) >= 0 && String.Compare(strIP, listIP[nIndex].strIPEnd) <= 0)
            {
                strISP = listIP[nIndex].strISP;
                break;
            }
            else if (String.Compare(strIP, listIP[nIndex].strIPStart) < 0)
            {
                nMax = nIndex - 1;
            }
            else
            {
                nMin = nIndex + 1;
            }
        }

        // The returned type indexes sarrServerListInfo in GetServerList, where entry i was built
        // with URL slot i + 1.
        if ("联通" == strISP)
        {
            return 1;
        }
        else if ("移动" == strISP)
        {
            return 2;
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// 定时更新服务器列表
    /// </summary>
    /// <param name="source"></param>
    /// <param name="e"></param>
    private static void UpdateServerList(object source, ElapsedEventArgs e)
    {
        // 读库失败时返回null，保留上一次的列表
        string[] strServerListInfo = FromDBUpdateServerList();
        // Swapped under the same lock GetServerList reads with, so a request sees either the old
        // or the new array as a whole. A null result from a failed read keeps the previous array.
        lock (sstrServerListInfo)
        {
            if (null != strServerListInfo) sarrServerListInfo = strServerListInfo;
        }
        // FromDBUpdateServerURL and FromDBUpdateDevIPList lock their own dictionaries internally,
        // so they need no outer lock here.
        FromDBUpdateServerURL();
        string strDevServerListInfo = FromDBUpdateDevServerList();
        // The development string is published under dictDevIP because GetServerList reads it
        // inside that lock.
        lock (dictDevIP)
        {
            if (null != strDevServerListInfo) sstrDevServerListInfo = strDevServerListInfo;
        }
        FromDBUpdateDevIPList();
    }

    /// <summary>
    /// 获取服务器(IP地址信息)
    /// </summary>
    /// <param name="strIP"></param>
    /// <returns></returns>
    public string GetServerList(String strIP)
    {
		// A developer address is any key FromDBUpdateDevIPList stored with value 1. TryGetValue
		// leaves value at 0 for other addresses, so they fall through to the per-ISP list.
		lock (dictDevIP)
		{
			int value = 0;
			dictDevIP.TryGetValue(strIP, out value);
			if (1 == value)
			{
                if (null != sstrDevServerListInfo)
                {
                    return sstrDevServerListInfo;
                }
                else
                {
                    return strDefaultServerListInfo;
                }
			}
		}

		lock ( sstrServerListInfo )
		{
			if ( null == sarrServerListInfo )
			{
				return strDefaultServerListInfo;
			}

            // Example: GetISPType returns 1 for a "联通" range, so the caller gets
            // sarrServerListInfo[1], which was built with the second URL of each server. The range
            // check guards against an array shorter than the returned type.
            int nISPType = GetISPType(strIP);

            if (nISPType < 0 || nISPType >= sarrServerListInfo.Length)
			{
                return strDefaultServerListInfo;
			}
			
			return sarrServerListInfo[ nISPType ];
		}
    }

    /// <summary>
    /// 获取服务器URL
    /// </summary>
    /// <param name="nServerID"></param>
    /// <returns></returns>
    public string GetServerURL(int nServerID)
    {
        // The key is t_ptserver.serverid as loaded by FromDBUpdateServerURL. An unknown id yields
        // an empty string rather than null.
        lock (dictServerURL)
        {
            string strServerURL = "";
            if (dictServerURL.TryGetValue(nServerID, out strServerURL))
            {
                return strServerURL;
            }
            else
            {
                return "";
            }
        }
    }

    /// <summary>
    /// 获取一定范围内的随机数
    /// </summary>
    /// <param name="minV"></param>
    /// <param name="maxV"></param>
    /// <returns></returns>
    public static int GetRandomNumber(int minV, int maxV)
    {
        // Equal bounds return that bound and reversed bounds return maxV, so Random.Next is only
        // called with minV < maxV. Its upper bound is exclusive, so (0, 3) gives 0, 1 or 2.
        if (minV == maxV)
        {
            return minV;
        }

        if (minV > maxV)
        {
            return maxV;
        }

        int randNum = minV;
        // The shared Random is used from request and timer threads, so calls to it are serialized
        // by this lock.
        lock (GlobalRand)
        {
            randNum = GlobalRand.Next(minV, maxV);
        }
        return randNum;
    }

    /// <summary>
    /// 构造地图在线信息列表
    /// </summary>
    /// <param name="strMapOnlineCount"></param>
    public static void GetMapOnlineInfo(string strMapOnlineCount, ServerInfo serverInfo)
    {
        // Input is pipe-separated "map,count" pairs, and only the second field of each pair is
        // kept, in order: "1,30|2,40" appends 30 and 40 to listMapOnline. Strings shorter than two
        // characters are ignored.
        if (strMapOnlineCount.Length < 2 || null == serverInfo)
        {
            return;
        }

        string[] arrMapOnlineCount = strMapOnlineCount.Split('|');
        if (null != arrMapOnlineCount && arrMapOnlineCount.Length > 0)
        {
            for (int i = 0; i < arrMapOnlineCount.Length; i++)
            {
                string[] arrMapOnline = arrMapOnlineCount[i].Split(',');
                // Segments that do not split into exactly two fields are skipped. A non-numeric
                // count makes Int32.Parse throw, and that exception reaches the catch around the
                // calling reader loop.
                if (null != arrMapOnline && 2 == arrMapOnline.Length)
                {
                    serverInfo.listMapOnline.Add(Int32.Parse(arrMapOnline[1]));
                }
            }
        }
    }

    /// <summary>
    /// 从就绪服务器和普通服务器里面设置推荐服务器
    /// </summary>
    /// <param name="nMinOnlineServerOrder">在线人数最少的服务器</param>
    /// <param name="listReadyServer">就绪服务器</param>
    /// <param name="listRecommend">推荐服务器</param>
    /// <param name="listNormalServer">普通服务器</param>
    public static void SetRecommandServer(int nMinOnlineServerOrder, List<int> listReadyServer, List<int> listRecommend, List<int> listNormalServer)
    {
        // 没有火爆服务器
        if (listRecommend.Count < 1)
        {
            // With no candidate under the load thresholds, the lowest-ordered Ready servers are
            // opened. size is nMaxRecommandNum / 2 + 1, so the default of 3 promotes up to 2
            // servers to Normal, adds them to the normal list and writes their new status to
            // t_ptserver.
            if (listReadyServer.Count > 0)
            {
                listReadyServer.Sort();
                int size = nMaxRecommandNum / 2 + 1;
                // The lowest Ready order becomes the recommended server, replacing the
                // fewest-online Normal server passed in. When no Ready server exists, the
                // passed-in value is kept; the parameter is a local copy, so the caller's variable
                // never changes.
                nMinOnlineServerOrder = listReadyServer[0];
                for (int i = 0; i < size && i < listReadyServer.Count; i++)
                {
                    ServerInfo info = null;
                    lock (dictOnlineCount)
                    {
                        if (dictOnlineCount.TryGetValue(listReadyServer[i], out info))
                        {
                            info.nStatus = (int)ServerStates.Normal;
                            listNormalServer.Add(listReadyServer[i]);
                            UpdateServerInfoToDB(listReadyServer[i], info.nStatus);
                        }
                    }
                }
            }
        }
        // 有火爆服务器
        else
        {
            // One candidate is picked at random. GetRandomNumber(0, Count) returns an index from 0
            // to Count - 1.
            nMinOnlineServerOrder = listRecommend[GetRandomNumber(0, listRecommend.Count)];
        }

        // 新服务器
        int value = nMaxRecommandNum + 1;
        // After an ascending sort, the highest orders get New. value is nMaxRecommandNum + 1, so
        // with 3 the four largest orders in listNormalServer are marked, including any Ready
        // servers just promoted.
        int index = 0;
        listNormalServer.Sort();
        for (int i = listNormalServer.Count - 1; i >= 0; i--)
        {
            ServerInfo info = null;
            lock (dictOnlineCount)
            {
                if (dictOnlineCount.TryGetValue(listNormalServer[i], out info))
                {
                    info.nStatus = (int)ServerStates.New;
                }
            }
            index++;
            if (index >= value)
            {
                break;
            }
        }

        // 推荐服务器
        lock (dictOnlineCount)
        {
            ServerInfo info = null;
            // Applied last, so the chosen server shows Recommand even when it was also marked New.
            // These New and Recommand marks stay in memory, since only the Ready promotion calls
            // UpdateServerInfoToDB.
            if (dictOnlineCount.TryGetValue(nMinOnlineServerOrder, out info))
            {
                info.nStatus = (int)ServerStates.Recommand;
            }
        }
    }

    /// <summary>
    /// 生成服务器列表
    /// </summary>
    static public string BuildServerListString(Int32 nListOrder, Dictionary<int, ServerInfo> localOnlineCount)
    {
        // Servers are split into pages of ten with the remainder page first, and then the page
        // list is reversed. With 23 visible servers the output order is entries 13–22, then 3–12,
        // then 0–2, each page keeping the dictionary's enumeration order.
        int nCountOfPage = 10;
        List<List<ServerInfo>> serverListGroup = new List<List<ServerInfo>>();
        List<ServerInfo> normalServer = new List<ServerInfo>();
        string serverListContent = "<Config>\r\n";
        int normalServerCount = 0;
        lock (localOnlineCount)
        {
            foreach (KeyValuePair<int, ServerInfo> it in localOnlineCount)
            {
                ServerInfo info = it.Value;
                // Entries with status 0 are left out, such as online-count entries that matched no
                // server row. Ready servers are also left out.
                if (info.nStatus > 0 && info.nStatus != (int)ServerStates.Ready)
                {
                    normalServer.Add(info);
                    normalServerCount++;
                }
            }

            List<ServerInfo> normalServerFirst = new List<ServerInfo>();
            int index = 0;
            int size = normalServerCount / nCountOfPage;
            for (int i = 0; i < (normalServerCount % nCountOfPage); i++)
            {
                normalServerFirst.Add(normalServer[index++]);
            }
            serverListGroup.Add(normalServerFirst);

            // size full pages follow the remainder page, so index ends exactly at
            // normalServerCount.
            for (int j = 1; j <= size; j++)
            {
                List<ServerInfo> serverListTemp = new List<ServerInfo>();
                for (int i = 0; i < nCountOfPage; ++i)
                {
                    serverListTemp.Add(normalServer[index++]);
                }
                serverListGroup.Add(serverListTemp);
            }
            serverListGroup.Reverse();

            foreach (List<ServerInfo> serverList in serverListGroup)
            {
                for (int i = 0; i < serverList.Count; i++)
                {
                    string strURL = "";
                    ServerInfo info = serverList[i];
                    // strURL holds one URL per ISP slot separated by '|'. nListOrder is 1-based,
                    // and a missing or empty slot falls back to the first URL, so "a|b" with
                    // nListOrder 3 gives "a".
                    string[] arrURL = info.strURL.Split('|');
                    if (arrURL.Length < nListOrder || arrURL[nListOrder - 1] == null || "" == arrURL[nListOrder - 1])
                    {
                        strURL = arrURL[0];
                    }
                    else
                    {
                        strURL = arrURL[nListOrder - 1];
                    }
                    // Uses the same attributes as strDefaultServerListInfo. KaiFuZhuangTai carries
                    // nStatus and Number carries the online count.
                    string serverConfig = string.Format("<Server ID=\"{0}\" Name=\"{1}\" KaiFuTime=\"{2}\" KaiFuZhuangTai=\"{3}\" Number=\"{4}\" ServerUrl=\"{5}\" DuanKou=\"{6}\" MaintainTxt=\"{7}\" MaintainStarTime=\"{8}\" MaintainTerminalTime=\"{9}\" />\r\n",
                                                         info.nServerID, info.strServerName, info.strStartTime, info.nStatus, info.nOnlineNum, strURL, info.nServerPort, info.strMaintainTxt, info.strMaintainStarTime, info.strMaintainTerminalTime);
                    serverListContent += serverConfig;
                }
            }
        }

        // An empty selection returns the placeholder default list instead of an empty Config
        // element.
        if (normalServerCount < 1)
        {
            return strDefaultServerListInfo;
        }
        serverListContent += "</Config>\r\n";
        return serverListContent;
    }
    
    /// <summary>
    /// 根据服务器y人数多少来进行更新服务器状态
    /// </summary>
    static public string[] BuildServerList()
    {
        // The Recommand fallback is the Normal server with the fewest players, and only counts
        // under 5000 qualify. If none qualify, order 0 is passed on, which matches an entry only
        // if a server has Id 0.
        int nMinOnlineNum = 5000;
        int nMinOnlineServerOrder = 0;
        List<int> listRecommend = new List<int>();
        List<int> listNormalServer = new List<int>();
        List<int> listReadyServer = new List<int>();
        lock (dictOnlineCount)
        {
            foreach (KeyValuePair<int, ServerInfo> it in dictOnlineCount)
            {
                ServerInfo info = it.Value;
                // Only Ready and Normal servers are examined; all others keep their stored status.
                if (info.nStatus == (int)ServerStates.Ready)
                {
                    listReadyServer.Add(info.nServerOrder);
                }
                else if (info.nStatus == (int)ServerStates.Normal)
                {
                    if (info.nOnlineNum < nMinOnlineNum)
                    {
                        nMinOnlineServerOrder = info.nServerOrder;
                        nMinOnlineNum = info.nOnlineNum;
                    }

					listNormalServer.Add(info.nServerOrder);

                    // Candidates are taken in enumeration order until nMaxRecommandNum are found,
                    // and later qualifying servers are not considered.
                    if (listRecommend.Count < nMaxRecommandNum)
                    {
                        if (arrDynamicServerParam != null)
                        {
                            // Below entry 0 the server is a candidate outright, up to entry 1 it
                            // is judged by its map counts, and above entry 1 it is not a
                            // candidate.
                            if (info.nOnlineNum < arrDynamicServerParam[0])
                            {
                                listRecommend.Add(info.nServerOrder);
                            }
                            else if (info.nOnlineNum <= arrDynamicServerParam[1])
                            {
                                Int32 nTotalOnline = 0;
                                for (int i = 0; i < info.listMapOnline.Count; ++i)
                                { 
                                    // Map i is compared with entries (1 + i) * 2 and (1 + i) * 2 +
                                    // 1, and the loop stops before that pair runs past the array.
                                    // Example with [100, 500, 50, 80, 120, 200]: counts [30, 40]
                                    // give a running sum of 30, below 50, so the server is a
                                    // candidate. Counts [60, 70] give 60, within 50–80, then 130,
                                    // within 120–200, and then index 6 ends the loop with no
                                    // decision.
                                    if ((1 + i) * 2 >= arrDynamicServerParam.Length - 1)
                                    {
                                        break;
                                    }

                                    nTotalOnline += info.listMapOnline[i];
                                    // Below the lower bound the server qualifies, and above the
                                    // upper bound the search stops. Between the two bounds, the
                                    // next map's count is added.
                                    if (nTotalOnline < arrDynamicServerParam[(1 + i) * 2])
                                    {                                        
                                        listRecommend.Add(info.nServerOrder);
                                        break;
                                    }
                                    else if (nTotalOnline > arrDynamicServerParam[(1 + i) * 2 + 1])
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // States are assigned before rendering, so every ISP variant shows the same statuses.
        SetRecommandServer(nMinOnlineServerOrder, listReadyServer, listRecommend, listNormalServer);
        string[] arrServerListInfo = new string[nMaxISPType];
        for (int i = 0; i < nMaxISPType; i++)
        {
            // Type i uses URL slot i + 1, matching the index GetISPType returns.
            arrServerListInfo[i] = BuildServerListString(i + 1, dictOnlineCount);
        }
        return arrServerListInfo;
    }

    /// <summary>
    /// 计算服务器状态信息到数据库
    /// </summary>
    /// <param name="nServerOrder"></param>
    /// <param name="nServerStates"></param>
    static public void UpdateServerInfoToDB(int nServerOrder, int nState)
    {
        // nState and nServerOrder are integers formatted into the statement, while ptid goes in as
        // a parameter. A database error is logged and not rethrown, so the in-memory status can
        // differ from the stored one.
        string strPlatID = ConfigurationManager.AppSettings["PlatformID"].ToString();
        string strSQL = System.String.Format("update t_ptserver set status = {0} where ptid = @ptid and Id = {1}", nState, nServerOrder);
        try
        {
            Maticsoft.DBUtility.DbHelperMySQL.ExecuteSql(strSQL, new MySqlParameter("@ptid", strPlatID));
        }
        catch (System.Exception ex)
        {
            Server.Tools.DataHelper.WriteFormatExceptionLog(ex, "", false);
            Server.Tools.LogManager.WriteLog(Server.Tools.LogTypes.Error, "执行" + strSQL + "异常");
        }
    }

    /// <summary>
    /// 从数据库读取服务器URL
    /// </summary>
    public static void FromDBUpdateServerURL()
    {
        // The dictionary is cleared only after the query returns a reader, so a failed query keeps
        // the previous URLs. A failure while reading rows leaves only the rows read so far.
        MySqlDataReader dr = null;
        string strPlatID = ConfigurationManager.AppSettings["PlatformID"];
        string strSQL = "select serverid, urls, Interface from t_ptserver where ptid = @ptid";
        lock (dictServerURL)
        {
            try
            {
                dr = Maticsoft.DBUtility.DbHelperMySQL.ExecuteReader(strSQL, new MySqlParameter("@ptid", strPlatID));
                dictServerURL.Clear();
                while (dr.Read())
                {
                    // Only the first '|'-separated URL is used, joined to the Interface column:
                    // urls "a|b" with Interface "x" give "a/x". A value without '|' is kept whole.
                    string strURL = dr["urls"].ToString();
                    string [] arrURL = strURL.Split('|');
                    if (arrURL != null && arrURL.Length > 1) 
                    {
                        strURL = arrURL[0];
                    }
                    // Keyed by serverid, unlike the server-list dictionaries, which are keyed by
                    // the t_ptserver Id column.
                    dictServerURL[int.Parse(dr["serverid"].ToString())] = strURL + "/" + dr["Interface"].ToString();
                }
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }
            catch (System.Exception ex)
            {
                Server.Tools.DataHelper.WriteFormatExceptionLog(ex, "", false);
                Server.Tools.LogManager.WriteLog(Server.Tools.LogTypes.Error, "执行" + strSQL + "异常");
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }
        }
    }

    /// <summary>
    /// 从数据库读取开发服IP地址列表
    /// </summary>
    public static void FromDBUpdateDevIPList()
    {
        MySqlDataReader dr = null;
        lock (dictDevIP)
        {
            string strPlatID = ConfigurationManager.AppSettings["PlatformID"].ToString();
            string strSQL = "select devip from t_devip where ptid = @ptid";
            try
            {
                dr = Maticsoft.DBUtility.DbHelperMySQL.ExecuteReader(strSQL, new MySqlParameter("@ptid", strPlatID));
                // Clearing waits until the query succeeds. Each comma-separated address in a row
                // becomes a key with value 1, and repeated addresses overwrite the same key.
                dictDevIP.Clear();
                while (dr.Read())
                {
                    string strDevIP = dr["devip"].ToString();
                    if (String.IsNullOrEmpty(strDevIP))
                    {
                        continue;
                    }
                    string[] arrDevIP = strDevIP.Split(',');
                    if (null != arrDevIP)
                    {
						for (int i = 0; i < arrDevIP.Length; ++i)
						{
                        	dictDevIP[arrDevIP[i]] = 1;
						}
                    }
                }
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }
            catch (System.Exception ex)
            {
                Server.Tools.DataHelper.WriteFormatExceptionLog(ex, "", false);
                Server.Tools.LogManager.WriteLog(Server.Tools.LogTypes.Error, "执行" + strSQL + "异常");
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }
        }
    }

    /// <summary>
    /// Takes the low eight bits of each character as one byte and decodes the bytes with the system
    /// default code page, so 'A' (0x41) becomes byte 0x41. Characters above 0xFF lose their high
    /// bits.
    /// </summary>
    protected static String DBstring(String dbstr)
    {
        byte[] dbByte = new byte[dbstr.Length];
        for (int i = 0; i < dbstr.Length; i++)
        {
            dbByte[i] = (byte)dbstr[i];
        }

        return System.Text.Encoding.Default.GetString(dbByte, 0, dbstr.Length);
    }

    /// <summary>
    /// 从数据库读取开发服在线人数(刷新列表后调用)
    /// </summary>
    public static string FromDBUpdateDevServerList()
    {
        // Follows the same steps as FromDBUpdateServerList for the development list, with four
        // differences: there is no start-time filter, servers with offsets below 1 are kept under
        // a hidden name, the stored status is replaced, and only URL slot 1 is built. The whole
        // rebuild holds dictDevOnlineCount, so the inner locks and BuildServerListString re-enter
        // it on the same thread.
        MySqlDataReader dr = null;
        string strSQL = "select sid, onlinenum, mapnum from t_serverchongzhi order by sid desc";
        int nStartServerID = Int32.Parse(ConfigurationManager.AppSettings["StartServerID"].ToString());
        ServerInfo info;
        lock (dictDevOnlineCount)
        {
            // Cleared before the query, so a failed count read leaves only server rows with zero
            // players.
            dictDevOnlineCount.Clear();
            try
            {
                dr = Maticsoft.DBUtility.DbHelperMySQL.ExecuteReader(strSQL);
                while (dr.Read())
                {
                    info = new ServerInfo();
                    info.nOnlineNum = Int32.Parse(dr["onlinenum"].ToString());
                    GetMapOnlineInfo(dr["mapnum"].ToString(), info);
                    lock (dictDevOnlineCount)
                    {
                        dictDevOnlineCount[Int32.Parse(dr["sid"].ToString())] = info;
                    }
                }
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }
            catch (System.Exception ex)
            {
                Server.Tools.DataHelper.WriteFormatExceptionLog(ex, "", false);
                Server.Tools.LogManager.WriteLog(Server.Tools.LogTypes.Error, "执行" + strSQL + "异常");
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }

            int nListCount = 0;
            string strPlatID = ConfigurationManager.AppSettings["PlatformID"].ToString();
            strSQL = "select Id, serverid, servername, starttime, status, urls, serverport, MaintainTxt, MaintainStarTime, MaintainTerminalTime from t_ptserver where ptid = @ptid";
            string strDevServerListInfo = null;
            try
            {
                dr = Maticsoft.DBUtility.DbHelperMySQL.ExecuteReader(strSQL, new MySqlParameter("@ptid", strPlatID));
                while (dr.Read())
                {
                    ++nListCount;
                    info = null;
                    // Online entries are keyed by sid, and server rows are matched by Id. A row
                    // with no matching sid gets an online count of 0.
                    if (!dictDevOnlineCount.TryGetValue(Int32.Parse(dr["Id"].ToString()), out info))
                    {
                        info = new ServerInfo();
                        info.nServerOrder = Int32.Parse(dr["Id"].ToString());
                        info.nServerID = Int32.Parse(dr["serverid"].ToString());
                        info.nOnlineNum = 0;
                        info.strStartTime = dr["starttime"].ToString();
                        info.nStatus = Int32.Parse(dr["status"].ToString());
                        info.strURL = dr["urls"].ToString();
                        info.nServerPort = Int32.Parse(dr["serverport"].ToString());
                        info.strMaintainTxt = DBstring(dr["MaintainTxt"].ToString());
                        info.strMaintainStarTime = dr["MaintainStarTime"].ToString();
                        info.strMaintainTerminalTime = dr["MaintainTerminalTime"].ToString();
                        lock (dictDevOnlineCount)
                        {
                            dictDevOnlineCount[Int32.Parse(dr["Id"].ToString())] = info;
                        }
                    }
                    else
                    {
                        info.nServerOrder = Int32.Parse(dr["Id"].ToString());
                        info.nServerID = Int32.Parse(dr["serverid"].ToString());
                        info.strStartTime = dr["starttime"].ToString();
                        info.nStatus = Int32.Parse(dr["status"].ToString());
                        info.strURL = dr["urls"].ToString();
                        info.nServerPort = Int32.Parse(dr["serverport"].ToString());
                        info.strMaintainTxt = DBstring(dr["MaintainTxt"].ToString());
                        info.strMaintainStarTime = dr["MaintainStarTime"].ToString();
                        info.strMaintainTerminalTime = dr["MaintainTerminalTime"].ToString();
                    }

                    // A row is marked Recommand when the dictionary holds exactly as many entries
                    // as rows read so far, and Normal otherwise. With an empty online table each
                    // row adds one entry, so every row gets Recommand.
                    if (dictDevOnlineCount.Count == nListCount)
                    {
                        info.nStatus = (int)ServerStates.Recommand;
                    }
                    else
                    {
                        info.nStatus = (int)ServerStates.Normal;
                    }

                    // Example with StartServerID 100: serverid 103 is named 奇迹3区 and serverid 98
                    // becomes 隐藏2区.
                    int nDevServerOffset = info.nServerID - nStartServerID;
                    if (nDevServerOffset >= 1)
                    {
                        info.strServerName = "奇迹" + nDevServerOffset + "区";
                    }
                    else
                    {
                        info.strServerName = "隐藏" + Math.Abs(nDevServerOffset) + "区";
                    }
                }
                // Rendered inside the try, so an exception in the server-row query or rendering
                // returns null, and UpdateServerList then keeps the previous development list.
                strDevServerListInfo = BuildServerListString(1, dictDevOnlineCount);
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }
            catch (System.Exception ex)
            {
                Server.Tools.DataHelper.WriteFormatExceptionLog(ex, "", false);
                Server.Tools.LogManager.WriteLog(Server.Tools.LogTypes.Error, "执行" + strSQL + "异常");
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }
            return strDevServerListInfo;
        }        
    }

    /// <summary>
    /// 从数据库读取服务器在线人数(刷新列表后调用)
    /// </summary>
    public static string[] FromDBUpdateServerList()
    {
        // Each rebuild holds dictOnlineCount for its whole length, so BuildServerList,
        // SetRecommandServer and BuildServerListString re-enter that lock on the same thread
        // rather than waiting.
        MySqlDataReader dr = null;
        string strSQL = "select sid, onlinenum, mapnum from t_serverchongzhi order by sid desc";
        int nStartServerID = Int32.Parse(ConfigurationManager.AppSettings["StartServerID"].ToString());
        ServerInfo info;
        lock (dictOnlineCount)
        {
            // Clearing before the query means no online-count entry survives from the previous
            // pass. A failed count query leaves only server rows with zero players.
            dictOnlineCount.Clear();
            try
            {
                dr = Maticsoft.DBUtility.DbHelperMySQL.ExecuteReader(strSQL);
                while (dr.Read())
                {
                    info = new ServerInfo();
                    info.nOnlineNum = Int32.Parse(dr["onlinenum"].ToString());
                    GetMapOnlineInfo(dr["mapnum"].ToString(), info);
					lock (dictOnlineCount)
					{
	                    dictOnlineCount[Int32.Parse(dr["sid"].ToString())] = info;
					}
                }
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }
            catch (System.Exception ex)
            {
                Server.Tools.DataHelper.WriteFormatExceptionLog(ex, "", false);
                Server.Tools.LogManager.WriteLog(Server.Tools.LogTypes.Error, "执行" + strSQL + "异常");
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }

            int nListCount = 0;
            string strPlatID = ConfigurationManager.AppSettings["PlatformID"].ToString();
            // Only servers whose start time has already passed are loaded, largest serverid first.
            strSQL = "select Id, serverid, servername, starttime, status, urls, serverport, MaintainTxt, MaintainStarTime, MaintainTerminalTime from t_ptserver where ptid = @ptid AND (UNIX_TIMESTAMP(starttime) - UNIX_TIMESTAMP(NOW()) ) <= 0 order by serverid desc";
            string[] strServerListInfo = null;
            try
            {
                dr = Maticsoft.DBUtility.DbHelperMySQL.ExecuteReader(strSQL, new MySqlParameter("@ptid", strPlatID));
                while (dr.Read())
                {
                    ++nListCount;
                    info = null;
                    // Merge step: an online-count entry stored under a sid is completed when that
                    // sid equals this row's Id, and a server without one starts at 0 players. The
                    // stored status is kept here, and BuildServerList may change it.
                    if (!dictOnlineCount.TryGetValue(Int32.Parse(dr["Id"].ToString()), out info))
                    {
                        info = new ServerInfo();
                        info.nServerOrder = Int32.Parse(dr["Id"].ToString());
                        info.nServerID = Int32.Parse(dr["serverid"].ToString());
                        info.nOnlineNum = 0;
                        info.strStartTime = dr["starttime"].ToString();
                        info.nStatus = Int32.Parse(dr["status"].ToString());
                        info.strURL = dr["urls"].ToString();
                        info.nServerPort = Int32.Parse(dr["serverport"].ToString());
                        info.strMaintainTxt = DBstring(dr["MaintainTxt"].ToString());
                        info.strMaintainStarTime = dr["MaintainStarTime"].ToString();
                        info.strMaintainTerminalTime = dr["MaintainTerminalTime"].ToString();
						lock (dictOnlineCount)
						{
                        	dictOnlineCount[Int32.Parse(dr["Id"].ToString())] = info;
						}
                    }
                    else
                    {
                        info.nServerOrder = Int32.Parse(dr["Id"].ToString());
                        info.nServerID = Int32.Parse(dr["serverid"].ToString());
                        info.strStartTime = dr["starttime"].ToString();
                        info.nStatus = Int32.Parse(dr["status"].ToString());
                        info.strURL = dr["urls"].ToString();
                        info.nServerPort = Int32.Parse(dr["serverport"].ToString());
                        info.strMaintainTxt = DBstring(dr["MaintainTxt"].ToString());
                        info.strMaintainStarTime = dr["MaintainStarTime"].ToString();
                        info.strMaintainTerminalTime = dr["MaintainTerminalTime"].ToString();
                    }

                    // Servers whose serverid is not above StartServerID are dropped. With
                    // StartServerID 100, serverid 100 is removed and 101 is named 奇迹1区.
                    int nServerOffset = info.nServerID - nStartServerID;
                    if (nServerOffset >= 1)
                    {
                        info.strServerName = "奇迹" + nServerOffset + "区";
                    }
                    else
                    {
                        dictOnlineCount.Remove(info.nServerOrder);
                    }
                }
                // Built inside the try, so an exception while reading server rows or building
                // returns null, and UpdateServerList then keeps the earlier array. An exception in
                // the count query alone does not return null.
                strServerListInfo = BuildServerList();
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }
            catch (System.Exception ex)
            {
                Server.Tools.DataHelper.WriteFormatExceptionLog(ex, "", false);
                Server.Tools.LogManager.WriteLog(Server.Tools.LogTypes.Error, "执行" + strSQL + "异常");
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }
            return strServerListInfo;
        }
    }
}
