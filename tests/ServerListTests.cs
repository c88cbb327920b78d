/*
 * Checks the XML server list that ServerListHandler serves: which t_ptserver rows appear, the
 * state and player count shown for each, the separate list given to developer addresses, and what
 * is served when the server table cannot be read. The constructor loads the base settings and
 * empties the three tables before each test; helpers then insert servers and online counts. List
 * runs Site.Refresh, the list manager's update step, before each handler call, so newly inserted
 * rows are read.
 */
using System.Text;
using MySql.Data.MySqlClient;
using Xunit;

public class ServerListTests
{
    public ServerListTests()
    {
        // With an empty channel the second file is settings/.config, which Use skips when it is
        // absent.
        Site.Use("");
        Site.Sql("delete from t_ptserver");
        Site.Sql("delete from t_serverchongzhi");
        Site.Sql("delete from t_devip");
    }

    static void Server(int id, int serverid, int status, string start = "2026-01-01 10:00:00")
    {
        // Each row gets the platform's PlatformID, two urls joined by '|' and port 9000; the
        // asserts expect only the first url in the list.
        Site.Sql("insert into t_ptserver (Id, ptid, serverid, starttime, status, urls, serverport) values (@id, @pt, @sid, @st, @status, @urls, @port)",
            new MySqlParameter("@id", id), new MySqlParameter("@pt", Site.Setting("PlatformID")), new MySqlParameter("@sid", serverid), new MySqlParameter("@st", start),
            new MySqlParameter("@status", status), new MySqlParameter("@urls", "127.0.0.1:7001|127.0.0.2:7001"), new MySqlParameter("@port", 9000));
    }

    static void Online(int id, int count, string maps)
    {
        // Inserts by column order: id, online count and a text of pairs like "1,150|2,400".
        Site.Sql("insert into t_serverchongzhi values (@id, @count, @maps)", new MySqlParameter("@id", id), new MySqlParameter("@count", count), new MySqlParameter("@maps", maps));
    }

    static string Status(int id)
    {
        return Site.Scalar("select status from t_ptserver where Id=@id", new MySqlParameter("@id", id));
    }

    static string List(string ip)
    {
        Site.Refresh();
        return Encoding.UTF8.GetString(Site.Call(new ServerListHandler(), ip: ip));
    }

    [Fact]
    public void OpenServersAreListedWithTheirStates()
    {
        // 11 and 12 have status 3, 13 has status 2, 14 has serverid 999 and 15 starts far in the
        // future; only 1001 and 1002 are expected in the list.
        Server(11, 1001, 3);
        Server(12, 1002, 3);
        Server(13, 1003, 2);
        Server(14, 999, 3);
        Server(15, 1005, 3, "2099-01-01 00:00:00");
        Online(11, 1200, "1,150|2,400");
        Online(12, 300, "1,50");

        string xml = List("127.0.0.1");

        Assert.Contains("<Server ID=\"1002\" Name=\"奇迹2区\"", xml);
        // Server 1002 with 300 online shows state 5 and server 1001 with 1200 online shows state
        // 4, the two rows differing only in id and count.
        Assert.Contains("KaiFuZhuangTai=\"5\" Number=\"300\" ServerUrl=\"127.0.0.1:7001\" DuanKou=\"9000\"", xml);
        Assert.Contains("KaiFuZhuangTai=\"4\" Number=\"1200\"", xml);
        // The higher server id is expected before the lower one in the XML.
        Assert.True(xml.IndexOf("ID=\"1002\"") < xml.IndexOf("ID=\"1001\""));
        Assert.DoesNotContain("ID=\"1003\"", xml);
        Assert.DoesNotContain("ID=\"999\"", xml);
        Assert.DoesNotContain("ID=\"1005\"", xml);
    }

    [Fact]
    public void WithoutAHotServerReadyServersOpenAndAreWrittenBack()
    {
        Server(21, 1001, 2);
        Server(22, 1002, 2);

        string xml = List("127.0.0.1");

        Assert.Contains("ID=\"1001\" Name=\"奇迹1区\" KaiFuTime=\"", xml);
        // With no status-3 server, 1001 is shown in state 5 and 1002 in state 4, and both rows are
        // written back with status 3.
        Assert.Matches("ID=\"1001\"[^>]*KaiFuZhuangTai=\"5\"", xml);
        Assert.Matches("ID=\"1002\"[^>]*KaiFuZhuangTai=\"4\"", xml);
        Assert.Equal("3", Status(21));
        Assert.Equal("3", Status(22));
    }

    [Fact]
    public void DevIpsGetTheDevListWithHiddenServers()
    {
        Server(31, 1001, 3);
        Server(32, 998, 3);
        Server(33, 1005, 3, "2099-01-01 00:00:00");
        // t_devip holds comma-separated addresses; a caller from either gets the developer list.
        Site.Sql("insert into t_devip (ptid, devip) values (@pt, @ips)", new MySqlParameter("@pt", Site.Setting("PlatformID")), new MySqlParameter("@ips", "127.0.0.7,127.0.0.8"));

        string dev = List("127.0.0.8");
        // The developer list also names server 998 and shows server 1005, whose start lies in the
        // future; the normal list shows neither.
        Assert.Contains("Name=\"隐藏2区\"", dev);
        Assert.Contains("ID=\"1005\"", dev);

        string normal = List("127.0.0.1");
        Assert.DoesNotContain("隐藏", normal);
        Assert.DoesNotContain("ID=\"1005\"", normal);
    }

    [Fact]
    public void ARefreshThatCannotReadTheServersKeepsTheListsItHad()
    {
        Server(41, 1001, 3);
        Site.Sql("insert into t_devip (ptid, devip) values (@pt, @ips)", new MySqlParameter("@pt", Site.Setting("PlatformID")), new MySqlParameter("@ips", "127.0.0.8"));
        // The lists and the url of server 1001 are captured while the table can still be read.
        string normal = List("127.0.0.1"), dev = List("127.0.0.8"), url = ServerListManager.Instance.GetServerURL(1001);

        // Renaming the table makes the next refresh's query fail; the finally block renames it
        // back so later tests find it.
        Site.Sql("rename table t_ptserver to t_ptserver_gone");
        try
        {
            Assert.Equal(normal, List("127.0.0.1"));
            Assert.Equal(dev, List("127.0.0.8"));
            Assert.Equal(url, ServerListManager.Instance.GetServerURL(1001));
        }
        finally
        {
            Site.Sql("rename table t_ptserver_gone to t_ptserver");
        }
    }

    [Fact]
    public void AnEmptyDatabaseGivesTheDefaultList()
    {
        // With every table emptied, the handler's output must equal the manager's default list
        // text exactly.
        Assert.Equal(ServerListManager.strDefaultServerListInfo, List("127.0.0.1"));
    }
}
