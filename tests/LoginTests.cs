/*
 * Posts logins to LoginHandler the way each channel's client would and checks the decoded answer.
 * Login switches the site to a channel's settings and then posts. Answer posts with the settings
 * left as they are, so a test can change one setting between two calls. Every post comes from a
 * new 127.3.x.1 address, which keeps these tests clear of the per-subnet login limit. The answer's
 * uid is the one the channel vouches for, or "-1" when the login is refused, and a body that is no
 * JSON object gets no answer at all.
 */
using System.Collections;
using System.Text;
using Server.Tools;
using Xunit;

public class LoginTests
{
    /// <summary>
    /// Counts the posts so that each one gets its own third octet; the count is shared by all tests
    /// in the class.
    /// </summary>
    static int subnet;

    /// <summary>A login posted to Login.ashx with the channel's settings, each from its own /24; the decoded answer.</summary>
    static Hashtable Login(string channel, string body)
    {
        Site.Use(channel);
        return Answer(body);
    }

    /// <summary>A login posted to Login.ashx with the settings as they are.</summary>
    static Hashtable Answer(string body)
    {
        byte[] answer = Site.Call(new LoginHandler(), body: Encoding.UTF8.GetBytes(body), ip: "127.3." + (++subnet % 250) + ".1");
        // An empty reply means the handler gave no answer; it becomes null rather than being
        // decoded.
        return answer.Length == 0 ? null : (Hashtable)MUJson.jsonDecode(Encoding.UTF8.GetString(answer));
    }

    /// <summary>The login data a channel SDK gives the client, for the token; each channel reads its own keys.</summary>
    static string Sdk(string token, string uid = "u1001")
    {
        // One body serves every channel: the token is copied under each key a channel might read,
        // and the uid goes under both uid and openid.
        return "{\"sid\":\"" + token + "\",\"token\":\"" + token + "\",\"ticket\":\"" + token + "\",\"openkey\":\"" + token
            + "\",\"oauth_token_secret\":\"" + token + "-secret\",\"uid\":\"" + uid + "\",\"openid\":\"" + uid + "\",\"pf\":\"android\"}";
    }

    [Theory]
    [InlineData("ANZHI")]
    [InlineData("BD")]
    [InlineData("CYMEVIK")]
    [InlineData("ELLELIN")]
    [InlineData("ELMEVAN")]
    [InlineData("JL")]
    [InlineData("HUAWEI")]
    [InlineData("ITAPK")]
    [InlineData("LIANXIANG")]
    [InlineData("OPPO")]
    [InlineData("QQ")]
    [InlineData("SYNOLIO")]
    [InlineData("VELLAVAN")]
    [InlineData("VELNELOR")]
    [InlineData("VIVO")]
    [InlineData("VIVONEW")]
    [InlineData("YINGYONGHUI")]
    [InlineData("YOUKU")]
    [InlineData("YOUYOU")]
    [InlineData("DALRAVEL")]
    public void TheChannelsServerDecides(string channel)
    {
        // The third call claims u1002 while sending u1001's token; the answer must not adopt the
        // client's claim.
        Assert.Equal("u1001", Login(channel, Sdk("ok-u1001"))["uid"]);
        Assert.Equal("-1", Login(channel, Sdk("expired-token"))["uid"]);
        Assert.NotEqual("u1002", Login(channel, Sdk("ok-u1001", "u1002"))["uid"]);
    }

    [Fact]
    public void YingYongHuisAllowListNamesTheUser()
    {
        Site.Use("YINGYONGHUI");
        // The allow list holds the channel-prefixed name, so u1001 passes and u1002 is refused.
        Site.Set("allow_reject", "YINGYONGHUIu1001");
        Assert.Equal("u1001", Answer(Sdk("ok-u1001"))["uid"]);
        Assert.Equal("-1", Answer(Sdk("ok-u1002"))["uid"]);
    }

    [Fact]
    public void KuGouAcceptsAnOpenSession()
    {
        Site.Use("KUGOU");
        // The session time comes from the local test service for u1001; reusing that time for
        // u1002 is refused.
        string time = Util.Get("http://127.0.0.1:8800/kugou/session?uid=u1001");
        Assert.Equal("u1001", Login("KUGOU", "{\"uid\":\"u1001\",\"time\":\"" + time + "\"}")["uid"]);
        Assert.Equal("-1", Login("KUGOU", "{\"uid\":\"u1002\",\"time\":\"" + time + "\"}")["uid"]);
    }

    [Fact]
    public void PpsChecksTheSdksSignature()
    {
        Site.Use("PPS");
        // The SDK sign is the MD5 of uid, time and appKey joined with "&"; the u1002 body reuses
        // u1001's sign.
        string sign = MD5Hashing.HashString("u1001&1700000000&" + Site.Setting("appKey"));
        Assert.Equal("u1001", Login("PPS", "{\"uid\":\"u1001\",\"time\":\"1700000000\",\"sign\":\"" + sign + "\"}")["uid"]);
        Assert.Equal("-1", Login("PPS", "{\"uid\":\"u1002\",\"time\":\"1700000000\",\"sign\":\"" + sign + "\"}")["uid"]);
    }

    [Fact]
    public void MuTakesTheUidWithinTheAllowList()
    {
        Assert.Equal("u1001", Login("MU", "{\"uid\":\"u1001\"}")["uid"]);
        // Answer keeps the MU settings from the previous call and only changes the allow list.
        Site.Set("allow_reject", "MUu1002");
        Assert.Equal("-1", Answer("{\"uid\":\"u1001\"}")["uid"]);
    }

    [Fact]
    public void TheReplyIsSignedWithTheGameKey()
    {
        Hashtable reply = Login("ELLELIN", Sdk("ok-u1001"));
        // The sign is the MD5 of uid, time and MD5Key, and the time is in Unix seconds, taken
        // within the last five seconds.
        Assert.Equal(MD5Helper.get_md5_string("u1001" + reply["time"] + Site.Setting("MD5Key")), reply["sign"]);
        Assert.InRange(System.Convert.ToInt64(reply["time"]), DataHelper.UnixSecondsNow() - 5, DataHelper.UnixSecondsNow());
    }

    [Theory]
    [InlineData("")]
    [InlineData("sid=ok-u1001")]
    [InlineData("[\"ok-u1001\"]")]
    public void ABodyThatIsNoJsonObjectGetsNoAnswer(string body)
    {
        // An empty body, a form string and a JSON array all yield no SID info and no login answer.
        Assert.Null(VerifySIDManager.GetSIDInfo(Encoding.UTF8.GetBytes(body)));
        Assert.Null(Login("ELLELIN", body));
    }
}
