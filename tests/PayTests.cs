/*
 * Posts payment notices in each channel's own format to PayHandler and checks the order state and
 * the credits. Notice builds the fields and signature a channel sends for an order, either
 * correctly signed or spoiled; Post url-encodes them as a form and returns the answer text; State
 * reads the order's state. The theory takes one order through a refused notice, an accepted one
 * and a repeat. Along the way it records each channel's success and refusal answers, whether a
 * refusal is written to the state, and that the order is credited exactly once. The last test
 * shows that a correctly signed notice for an unpaid trade is refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MySql.Data.MySqlClient;
using MUTools;
using Server.Tools;
using Xunit;

public class PayTests
{
    /// <summary>The channels' private key (test data): its public half is PublicKey of settings/HUAWEI and KUPAI.</summary>
    public const string ChannelKey = "MIICeAIBADANBgkqhkiG9w0BAQEFAASCAmIwggJeAgIGEnCIATommUJSQd8JyhYr0tdRvJKULGxZbCr84hI1EOGqPl/I24+jyLdz7nzzvlbdZvXx1N0CA2a+ZkA1XNV1zQE4PfOhxXGXIcw7Ik12dbIVt+XyUOBH1RWrucqEJeSofiD4SNDBD5WIPDCb/VHb4VG8niGn9VsI4uZPTX2n1tK/lh5bDfWBBLWBwSCGw9C9BmxLezQ8tkCuphtNvrHuda+cRJfwfZoTz2Bjx27bGXRe9GoshYTjPiWdl55OTIRkaKgzFxeiEfRHQJhXo9In+goUshGna2ldAn6moVL0Tpi5tavyF+RciATKOYhp4zFqsEyUTluFDxERk6wM3P7KQIhUhNNXbAXq3P+ecpUOAVR+Ql7pv0G9Hkce5aNdymUw4K5e7gso0pLV1lEkqEI5Ka/YCOdq/vg9jAfiVIQ0P9abAMWjf4zioYYEf1aH5pZCTtZA5c4a4aRYAC5xaeKfksKZh5tmMG8SW985F8IM2eq4Oo1XJLJVMm/RTaAjIZwExaUh6g4WlFSJXwz3id82BlMukKQGUBrUMPK+UUYaN2qsh3Yd1mKi/j/0BiohZ1noqiOiouo+xzqBh3LbhdPfoO1ZiAVklkNjR1bf3e+dekvLX6M21G7XBCRWqZrRxMHarZ24jaybMDtms8v9qK11UnIzz8fo0mCXBoaNpX9GKVNW6x6rqx0ciEWsOBz6jckqk8SuNQQciBBWLMQhTQNl4xs/m9Kl+EqfWFZ2W3ZBopEXegc8gcBxps2j5fNQzIETqTCiMEW50VpJBoUDNTY+WElBl16Dcpzj8I0S";

    static string Md5(string text)
    {
        // Every MD5 signature below goes through this one hash.
        return MD5Hashing.HashString(text);
    }

    static Dictionary<string, string> Fields(params string[] pairs)
    {
        Dictionary<string, string> fields = new Dictionary<string, string>();
        // Pairs alternate key and value; a repeated key keeps its last value, and an odd count
        // throws when it reads the missing value.
        for (int i = 0; i < pairs.Length; i += 2) fields[pairs[i]] = pairs[i + 1];
        return fields;
    }

    static string Sorted(Dictionary<string, string> fields, string join = "&")
    {
        // Orders the fields by key with the default string comparer and joins them as key=value;
        // for example Fields("b","2","a","1") gives "a=1&b=2".
        return string.Join(join, new SortedDictionary<string, string>(fields).Select(f => f.Key + "=" + f.Value));
    }

    /// <summary>
    /// The channel's notice that order (6 yuan on server 1001, user u1001) was paid as platOrder, signed with
    /// the channel's key, or with a wrong one.
    /// </summary>
    static Dictionary<string, string> Notice(string channel, string order, string platOrder, bool signed)
    {
        // A spoiled notice appends "-wrong" to SecretKey, so any signature built from key
        // mismatches while the fields stay the same.
        string key = Site.Setting("SecretKey") + (signed ? "" : "-wrong");
        Dictionary<string, string> n;
        switch (channel)
        {
            case "CYMEVIK":
                n = Fields("appdata", order, "oid", platOrder, "realAmount", "6", "uid", "u1001");
                // CYMEVIK signs with PayAppKey rather than SecretKey, so its spoiled variant
                // alters that key instead.
                n["auth"] = Md5(Sorted(n) + "&" + Site.Setting("PayAppKey") + (signed ? "" : "-wrong"));
                return n;
            case "ELLELIN":
                n = Fields("appkey", Site.Setting("appKey"), "orderID", platOrder, "productName", "diamond", "productDesc", "60 diamonds", "productID", "p6", "money", "6", "uid", "u1001", "extern", order);
                // The values are concatenated in the dictionary's enumeration order, with the key
                // after them.
                n["sign"] = Md5(string.Concat(n.Values) + key);
                return n;
            case "ELMEVAN":
                n = Fields("time", "1797580000", "oid", platOrder, "doid", order, "dsid", "1001", "uid", "u1001", "money", "6", "coin", "60");
                // ELMEVAN puts the key right after time, then the remaining fields in a fixed
                // sequence.
                n["sign"] = Md5(n["time"] + key + n["oid"] + n["doid"] + n["dsid"] + n["uid"] + n["money"] + n["coin"]);
                return n;
            case "HUAWEI":
                n = Fields("result", "0", "requestId", order, "orderId", platOrder, "amount", "6.00", "userName", "u1001");
                // The fields are signed by RSA with ChannelKey; the spoiled variant signs text
                // with "&x=1" added, which no longer matches the fields sent.
                n["sign"] = RSAUtils.RsaWithPrivateKeySign(Sorted(n) + (signed ? "" : "&x=1"), ChannelKey);
                return n;
            case "KUPAI":
                // transdata is JSON with its closing brace removed so that money 600, in fen, and
                // result 0 can be appended.
                string transdata = MUJson.jsonEncode(Fields("exorderno", order, "transid", platOrder, "cpprivate", "KUPAIu1001")).TrimEnd('}') + ",\"money\":600,\"result\":0}";
                // The signature covers transdata as a string; the spoiled variant signs it with a
                // trailing space added.
                return Fields("transdata", transdata, "sign", RSAUtils.RsaWithPrivateKeySign(transdata + (signed ? "" : " "), ChannelKey));
            case "MU":
                n = Fields("app_order_id", order, "order_id", platOrder, "amount", "6", "open_uid", "u1001", "gateway_flag", "success");
                List<string> values = n.Values.ToList();
                values.Sort();
                // MU sorts the values, not the keys, and hashes them after the key.
                n["sign"] = Md5(key + string.Concat(values));
                return n;
            case "PPS":
                n = Fields("user_id", "u1001", "role_id", "r1", "order_id", platOrder, "money", "6", "time", "1797580000", "userData", order);
                // The signature covers a fixed field sequence ending in the key; userData carries
                // the order but is not signed.
                n["sign"] = Md5(n["user_id"] + n["role_id"] + n["order_id"] + n["money"] + n["time"] + key);
                return n;
            case "PPTV":
                n = Fields("sid", "1001", "username", "u1001", "roid", "r1", "oid", platOrder, "amount", "6", "time", "1797580000", "extra", order);
                // PPTV follows the same pattern, with extra carrying the order outside the
                // signature.
                n["sign"] = Md5(n["sid"] + n["username"] + n["roid"] + n["oid"] + n["amount"] + n["time"] + key);
                return n;
            case "SYNOLIO":
                n = Fields("AppId", Site.Setting("AppId"), "Act", "1", "ProductName", "diamond", "ConsumeStreamId", platOrder, "CooOrderSerial", order, "Uin", "u1001", "GoodsId", "g6",
                    "GoodsInfo", "60", "GoodsCount", "1", "OriginalMoney", "6", "OrderMoney", "6", "Note", "n", "PayStatus", "1", "CreateTime", "2026-12-18 10:00:00");
                // SYNOLIO hashes every value in enumeration order plus the key, and names its
                // field Sign.
                n["Sign"] = Md5(string.Concat(n.Values) + key);
                return n;
            case "VELLAVAN":
                n = Fields("serverid", "1001", "custominfo", order, "openid", "u1001", "ordernum", platOrder, "status", "1", "paytype", "1", "amount", "600", "errdesc", "", "paytime", "20261218100000");
                // Values are joined with "|", then "|" and the key are added; this amount is 600,
                // in fen.
                n["sign"] = Md5(string.Join("|", n.Values) + "|" + key);
                return n;
            case "VELNELOR":
                n = Fields("cp_id", "1", "game_id", "48", "server_id", "25", "user_id", "u1001", "bill_no", platOrder, "price", "6", "trade_status", "1", "cp_bill_no", order);
                // cp_bill_no carries the order but is left out of the signature.
                n["sign"] = Md5(n["cp_id"] + n["game_id"] + n["server_id"] + n["user_id"] + n["bill_no"] + n["price"] + n["trade_status"] + key);
                return n;
            case "VELVARIA":
                n = Fields("gameId", Site.Setting("GameId"), "money", "6", "tmskOrderNo", order, "orderNo", platOrder, "guid", "u1001");
                // Each value is followed by "|" in key order, and the key comes last.
                n["sign"] = Md5(string.Concat(new SortedDictionary<string, string>(n).Select(f => f.Value + "|")) + key);
                return n;
            case "VIVO":
                n = Fields("tradeStatus", "0000", "cpOrderNumber", order, "orderNumber", platOrder, "orderAmount", "600", "uid", "u1001", "respCode", "200");
                // The hash covers the sorted fields and then the MD5 of the key; signMethod is
                // added afterwards, so it stays outside the signed text.
                n["signature"] = Md5(Sorted(n) + "&" + Md5(key));
                n["signMethod"] = "MD5";
                return n;
            case "YOUKU":
                n = Fields("apporderID", order, "price", "600", "uid", "u1001");
                // YOUKU uses HMAC-MD5 over the callback URL and its query, keyed by a fixed
                // literal rather than SecretKey.
                n["sign"] = HmacSign.MakeHmacMd5Sig(Site.Setting("CallBackUrl") + "?apporderID=" + order + "&price=600&uid=u1001", "YOUR_PAY_SECRET_KEY" + (signed ? "" : "-wrong"));
                return n;
            case "DALRAVEL":
                n = Fields("OrderNo", platOrder, "OutPayNo", order, "UserID", "u1001", "ServerNo", "1001", "PayType", "1", "Money", "6", "PMoney", "6", "PayTime", "20261218100000");
                // DALRAVEL concatenates its values in enumeration order and appends the key, with
                // the field named Sign.
                n["Sign"] = Md5(string.Concat(n.Values) + key);
                return n;
        }
        // Any channel not listed above throws, naming the channel.
        throw new ArgumentException(channel);
    }

    /// <summary>A notice posted to Pay.ashx as a urlencoded form; the answer.</summary>
    public static string Post(Dictionary<string, string> notice)
    {
        // Values are url-encoded and keys are sent as they are; the returned text is compared
        // exactly.
        return Site.Text(new PayHandler(), form: string.Join("&", notice.Select(f => f.Key + "=" + HttpUtility.UrlEncode(f.Value))));
    }

    public static string State(string order)
    {
        return Site.Scalar("select state from t_plat_chongzhi where order_no=@o", new MySqlParameter("@o", order));
    }

    [Theory]
    [InlineData("CYMEVIK", "OK", "ERR_200", true)]
    [InlineData("ELLELIN", "SUCCESS", "FAIL", false)]
    [InlineData("ELMEVAN", "\"state\":\"1\", \"data\":\"null\",\"msg\":\"成功\"", "\"state\":\"0\", \"data\":\"null\",\"msg\":\"签名错误\"", true)]
    [InlineData("HUAWEI", "0", "-1", true)]
    [InlineData("KUPAI", "SUCCESS", "FAILURE", true)]
    [InlineData("MU", "ok", "failed", false)]
    [InlineData("PPS", "\"result\":0,\"message\":\"充值成功\"", "\"result\":-1,\"message\":\"充值数据非法\"", true)]
    [InlineData("PPTV", "\"code\":\"1\", \"message\":\"支付成功\"", "\"code\":\"4\", \"message\":\"验证失败\"", false)]
    [InlineData("SYNOLIO", "\"ErrorCode\":\"1\",\"ErrorDesc\":\"成功\"", "\"ErrorCode\":\"0\",\"ErrorDesc\":\"接收失败\"", true)]
    [InlineData("VELLAVAN", "1", "100", true)]
    [InlineData("VELNELOR", "success", "failure", true)]
    [InlineData("VELVARIA", "0", "1", false)]
    [InlineData("VIVO", "200", "403", true)]
    [InlineData("YOUKU", "\"status\":\"success\", \"desc\":\"成功\"", "\"status\":\"failed\", \"desc\":\"数字签名错误\"", true)]
    [InlineData("DALRAVEL", "1", "0", true)]
    public void ASignedNoticeCreditsTheOrderOnce(string channel, string success, string refusal, bool recordsRefusal)
    {
        // Each row gives the channel's success answer, its refusal answer, and whether a refused
        // notice is written as "signature fail".
        Site.Use(channel);
        Site.ChargeServer(1001);
        string order = Site.NewOrder(channel + "u1001", "6", 1001);

        // The spoiled notice comes first, so its refusal is checked while the order is still
        // unpaid.
        Assert.Equal(refusal, Post(Notice(channel, order, "P" + order, false)));
        Assert.Equal(recordsRefusal ? "signature fail" : "WAIT_BUYER_PAY", State(order));

        Assert.Equal(success, Post(Notice(channel, order, "P" + order, true)));
        Assert.Equal("TRADE_SUCCESS", State(order));
        // A repeated notice gets the success answer again, but the single credit below shows it
        // adds nothing.
        Assert.Equal(success, Post(Notice(channel, order, "P" + order, true)));
        string credit = Assert.Single(Site.Credits(order));
        // The credited amount is 6 even for channels that report 600 fen or 6.00, and PPTV's user
        // is credited as PPTVU1001.
        Assert.StartsWith(order + " " + (channel == "PPTV" ? "PPTVU1001" : channel + "u1001") + " 1001 6 ", credit);
    }

    [Fact]
    public void VelneLorCreditsNoUnpaidTrade()
    {
        Site.Use("VELNELOR");
        Site.ChargeServer(1001);
        string order = Site.NewOrder("VELNELORu1001", "6", 1001);
        Dictionary<string, string> n = Notice("VELNELOR", order, "P" + order, true);
        // The trade is marked unpaid and re-signed with the right key, so only the status can
        // cause the refusal.
        n["trade_status"] = "0";
        n["sign"] = Md5(n["cp_id"] + n["game_id"] + n["server_id"] + n["user_id"] + n["bill_no"] + n["price"] + n["trade_status"] + Site.Setting("SecretKey"));

        // The unpaid notice answers "failure", leaves the order waiting and credits nothing.
        Assert.Equal("failure", Post(n));
        Assert.Equal("WAIT_BUYER_PAY", State(order));
        Assert.Empty(Site.Credits(order));
    }
}
