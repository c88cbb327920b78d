/*
 * Exercises the guards in front of login and payment: the per-subnet login rate limit kept by
 * GetUserIp, the address list for payment notices, the allow list and the black list. Site.From
 * sets the calling address that AllowLogin counts. Login posts a body to LoginHandler from a given
 * address and decodes the JSON answer. Wait rewinds the stored first-login times in
 * GetUserIp.DictIpInfo, so that minutes pass without sleeping.
 */
using System.Collections;
using System.Text;
using MUTools;
using Xunit;

public class GuardTests
{
    public GuardTests()
    {
        Site.Use("");
    }

    static Hashtable Login(string body, string ip)
    {
        // The answer is cast to a JSON object; a refused login still answers one, with uid "-1".
        return (Hashtable)MUJson.jsonDecode(Encoding.UTF8.GetString(Site.Call(new LoginHandler(), body: Encoding.UTF8.GetBytes(body), ip: ip)));
    }

    [Fact]
    public void MoreThanTenLoginsASecondFromOneSubnetAreRefused()
    {
        Site.From("127.0.5.1");
        for (int i = 0; i < 10; i++)
        {
            Assert.True(GetUserIp.AllowLogin());
        }
        Assert.False(GetUserIp.AllowLogin());

        Assert.Equal("-1", Login("{\"uid\":\"u1\"}", "127.0.5.2")["uid"]);
        Assert.Equal("u1", Login("{\"uid\":\"u1\"}", "127.0.6.1")["uid"]);
    }

    /// <summary>Moves every subnet's first login back by seconds, as if they had passed.</summary>
    static void Wait(long seconds)
    {
        foreach (MUTools.IPInfo info in GetUserIp.DictIpInfo.Values) info.lTime -= seconds;
    }

    [Fact]
    public void ASubnetsCountStartsAgainAfterAMinute()
    {
        Site.From("127.0.8.1");
        // One login per simulated second for 150 seconds never reaches ten in a second, so every
        // one of them passes.
        for (int i = 0; i < 150; i++)
        {
            Assert.True(GetUserIp.AllowLogin());
            Wait(1);
        }

        Site.From("127.0.9.1");
        // Here there are two logins per simulated second, so the 110 logins span 55 seconds.
        for (int i = 0; i < 110; i++)
        {
            Assert.True(GetUserIp.AllowLogin());
            if (i % 2 == 1) Wait(1);
        }
        Wait(61);
        // After that burst and a further 61 seconds the subnet is still refused; only another 61
        // seconds lets it in again.
        Assert.False(GetUserIp.AllowLogin());
        Wait(61);
        Assert.True(GetUserIp.AllowLogin());
    }

    [Fact]
    public void PaymentNoticesComeOnlyFromListedAddresses()
    {
        Assert.True(ExChangeResultManager.IsLimitIp("127.0.0.1"));
        Assert.False(ExChangeResultManager.IsLimitIp("127.0.0.9"));
        // A notice from an unlisted address gets an empty answer.
        Assert.Equal("", Site.Text(new PayHandler(), "sign=x", ip: "127.0.0.9"));
    }

    [Fact]
    public void TheAllowListLetsOnlyListedPlayersIn()
    {
        // An empty list admits everyone; otherwise the name must be one of the comma-separated
        // entries.
        Assert.True(VerifySIDManager.CheckAllowReject("MUu1", ""));
        Assert.True(VerifySIDManager.CheckAllowReject("MUu1", "MUu0,MUu1"));
        Assert.False(VerifySIDManager.CheckAllowReject("MUu2", "MUu0,MUu1"));

        // The list holds the channel-prefixed name MUu1, while the login body carries only u1.
        Site.Set("allow_reject", "MUu1");
        Assert.Equal("u1", Login("{\"uid\":\"u1\"}", "127.0.7.1")["uid"]);
        Assert.Equal("-1", Login("{\"uid\":\"u2\"}", "127.0.7.1")["uid"]);
    }

    [Fact]
    public void TheBlackListNamesItsPlayers()
    {
        Site.Set("BlackList", "MUbad1,MUbad2");
        Assert.True(ITAPK.ITAPKVerify.CheckIsBlackUser("MUbad2"));
        Assert.False(ITAPK.ITAPKVerify.CheckIsBlackUser("MUgood"));
    }
}
