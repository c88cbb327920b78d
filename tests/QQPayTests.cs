/*
 * Drives the channel's payment notice end to end: each test posts a signed notice through
 * PayTests.Post, then reads back the row the handler wrote to test.t_yyb, the success row in
 * t_plat_chongzhi and the credit lines the charge server logged. Billing opens a local HTTP
 * listener that answers the balance and pay endpoints and checks their HMAC signature, so a test
 * can choose the balance, collect the amounts taken or send a non-JSON reply. Every test takes a
 * fresh openid from the clock ticks, so rows left by earlier runs do not match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MySql.Data.MySqlClient;
using Server.Tools;
using Xunit;

public class QQPayTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test; Use must come
    /// first because ChargeServer reads PlatformID from the settings it loads.
    /// </summary>
    public QQPayTests()
    {
        Site.Use("QQ");
        Site.ChargeServer(1001);
    }

    /// <summary>The game client's QQ notice: the payment's data, signed with the key QQPayInfo checks.</summary>
    static Dictionary<string, string> Notice(string openid, string key = "SIGN_KEY_PLACEHOLDER")
    {
        // The appid comes from the loaded GameId setting, and zoneId 1001 matches the server the
        // constructor registers; the signature covers this exact text, so data and sig must change
        // together.
        string data = "{\"openid\":\"" + openid + "\",\"openkey\":\"ok-" + openid + "\",\"pay_token\":\"pt\",\"appid\":\"" + Site.Setting("GameId")
            + "\",\"pf\":\"android\",\"pfKey\":\"pfk\",\"zoneId\":1001,\"accounttype\":\"common\",\"sessionId\":\"openid\",\"sessionType\":\"kp_actoken\"}";
        // sig is the MD5 of the data text followed directly by the key with no separator, so any
        // other key gives a mismatching sig.
        return new Dictionary<string, string> { { "data", data }, { "sig", MD5Hashing.HashString(data + key) } };
    }

    static string Record(string openid)
    {
        // Returns the newest matching t_yyb row as "id|err", so callers split on '|' and take
        // index 0 for the id and index 1 for the error; the quotes on both sides keep it from
        // matching the openkey value "ok-…", which also contains the openid.
        return Site.Scalar("select concat(id, '|', err) from test.t_yyb where cSource like @s order by id desc limit 1", new MySqlParameter("@s", "%\"" + openid + "\"%"));
    }

    static string Paid(string openid)
    {
        // The stored user id is the openid with QQ in front, and only rows in state TRADE_SUCCESS
        // count as paid.
        return Site.Scalar("select order_no from t_plat_chongzhi where userid=@u and state=@s", new MySqlParameter("@u", "QQ" + openid), new MySqlParameter("@s", "TRADE_SUCCESS"));
    }

    [Fact]
    public void AnUnpaidNoticeIsRecordedAndItsMakeUpFindsNoBalance()
    {
        string openid = "q" + DateTime.Now.Ticks;
        Assert.Equal("OK", PayTests.Post(Notice(openid)));

        string[] record = Record(openid).Split('|');
        // Before any Billing listener exists, the handler still answers OK but records "amount=0"
        // and marks nothing paid.
        Assert.Equal("amount=0", record[1]);
        Assert.Null(Paid(openid));
        // Running the make-up handler on that record id reports the balance as under 10 instead of
        // crediting it.
        Assert.Equal("amount<10", Site.Text(new BuDanHandler(), "id=" + record[0]));
    }

    [Fact]
    public void ABadlySignedNoticeIsRecorded()
    {
        string openid = "q" + DateTime.Now.Ticks;
        // The handler answers OK even to a bad signature; only the record's err, ending in "sig
        // err", shows it.
        Assert.Equal("OK", PayTests.Post(Notice(openid, "another key")));
        Assert.EndsWith("|sig err", Record(openid));
    }

    [Fact]
    public void APaidBalanceIsTakenAndCredited()
    {
        string openid = "q" + DateTime.Now.Ticks;
        // The listener is disposed at the end of the using block, which frees port 8801 for the
        // next test.
        using (Billing(60))
        {
            Assert.Equal("OK", PayTests.Post(Notice(openid)));
        }
        string order = Paid(openid);
        // A balance of 60 is credited as amount 6, and the credit line holds order, user, zone,
        // amount and then the billno the listener made up, which starts with B-.
        Assert.StartsWith(order + " QQ" + openid + " 1001 6 B-", Assert.Single(Site.Credits(order)));
    }

    [Fact]
    public void TheMakeUpCreditsABalanceFoundLater()
    {
        string openid = "q" + DateTime.Now.Ticks;
        // This first post runs before any listener, so it leaves an unpaid record for the make-up
        // to work on.
        PayTests.Post(Notice(openid));
        List<string> taken = new List<string>();
        using (Billing(65, taken))
        {
            Assert.Equal("OK", Site.Text(new BuDanHandler(), "id=" + Record(openid).Split('|')[0]));
        }
        // The test expects a balance of 65 to be taken as 60, leaving the 5 in the account.
        Assert.Equal(new[] { "60" }, taken);
        Assert.Single(Site.Credits(Paid(openid)));
    }

    [Fact]
    public void OnlyWholeYuanAreTaken()
    {
        string openid = "q" + DateTime.Now.Ticks;
        List<string> taken = new List<string>();
        using (Billing(65, taken))
        {
            Assert.Equal("OK", PayTests.Post(Notice(openid)));
        }
        Assert.Equal(new[] { "60" }, taken);
        Assert.StartsWith(Paid(openid) + " QQ" + openid + " 1001 6 B-", Assert.Single(Site.Credits(Paid(openid))));
    }

    [Fact]
    public void ATakingThatGetsNoAnswerIsRecorded()
    {
        string openid = "q" + DateTime.Now.Ticks;
        // payAnswer replaces only the pay endpoint's reply, so the balance check passes and the
        // taking meets a non-JSON answer.
        using (Billing(60, payAnswer: "<html>busy</html>"))
        {
            Assert.Equal("OK", PayTests.Post(Notice(openid)));
            // The record's err then starts with the failure text checked here, and the make-up on
            // that record reports failed while the listener still answers this way.
            Assert.StartsWith("扣除", Record(openid).Split('|')[1]);
            Assert.Equal("failed", Site.Text(new BuDanHandler(), "id=" + Record(openid).Split('|')[0]));
        }
        // A second notice for the same openid, now with a non-JSON balance reply; Record picks the
        // newest row, whose err ends in "ret=" with no value.
        using (Billing(60, balanceAnswer: "<html>busy</html>"))
        {
            Assert.Equal("OK", PayTests.Post(Notice(openid)));
            Assert.EndsWith("|ret=", Record(openid));
        }
        // Neither failure may leave a paid order.
        Assert.Null(Paid(openid));
    }

    /// <summary>
    /// A billing service where the player has a paid balance (the stand-in's is 0). Like Tencent's, it refuses
    /// a call whose sig is not the v3 signature of its other parameters, keyed with the site's SecretKey.
    /// </summary>
    static Site.Listener Billing(int balance, List<string> taken = null, string payAnswer = null, string balanceAnswer = null)
    {
        // Both URLs point at the listener's port and stay set until the next test's constructor
        // reloads the settings.
        Site.Set("GetBalanceUrl", "http://127.0.0.1:8801/mpay/get_balance_m");
        Site.Set("PayUrl", "http://127.0.0.1:8801/mpay/pay_m");
        return new Site.Listener(request =>
        {
            // Each call is checked first, so a request the site signs differently gets the 1018
            // reply instead of a balance.
            if (request.QueryString["sig"] != Signature(request.Url.AbsolutePath, request.QueryString))
                return "{\"Ret\":1018,\"msg\":\"sig error\"}";
            if (request.Url.AbsolutePath.EndsWith("get_balance_m"))
                return balanceAnswer ?? "{\"Ret\":0,\"balance\":" + balance + "}";
            // Any path other than the balance one is treated as a payment, and its amt query value
            // is kept as sent.
            if (taken != null) taken.Add(request.QueryString["amt"]);
            // Each successful payment gets a fresh billno: B- followed by a GUID without dashes.
            return payAnswer ?? "{\"Ret\":0,\"billno\":\"B-" + Guid.NewGuid().ToString("N") + "\"}";
        });
    }

    /// <summary>Base64 HMAC-SHA1 of GET&amp;encoded path&amp;encoded sorted k=v without sig.</summary>
    static string Signature(string path, System.Collections.Specialized.NameValueCollection parameters)
    {
        // Keys are sorted ordinally and joined with raw values, sig left out: a=1, sig=x, b=2
        // gives "a=1&b=2".
        string query = string.Join("&", parameters.AllKeys.Where(k => k != "sig").OrderBy(k => k, StringComparer.Ordinal).Select(k => k + "=" + parameters[k]));
        // The HMAC key is the site's SecretKey followed by "&".
        using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(Site.Setting("SecretKey") + "&")))
        {
            // Path and query are each percent-encoded, so for /mpay/pay_m the signed text begins
            // "GET&%2Fmpay%2Fpay_m&".
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("GET&" + Uri.EscapeDataString(path) + "&" + Uri.EscapeDataString(query))));
        }
    }
}
