// Stand-in for the outside servers the site calls, all on one web server at 127.0.0.1: each channel's login
// check (/CHANNEL/login), the order APIs of VIVO, VIVONEW and JL (/CHANNEL/order), Tencent's OpenAPI get_info
// (/v3/user/get_info) and game-coin billing (/mpay/..., every balance 0: unpaid), and the game's charge server
// (/.../api/exchange.php). It reads the same settings as the site (site/Web.config and settings/CHANNEL.config),
// checks the signatures it receives and computes each answer from the request: a login token "ok-<uid>" is
// good for that uid (OPPO: with the token secret "ok-<uid>-secret"; KuGou: a session opened at
// /kugou/session?uid=), anything else gets the channel's refusal.
// Usage: StandIn ROOT_DIR [PORT]; credits are appended to ROOT_DIR/.run/credits.log.
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml.Linq;

static class StandIn
{
    static string Root;

    static void Main(string[] args)
    {
        Root = args[0];
        string port = args.Length > 1 ? args[1] : "8800";
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        WebApplication app = builder.Build();
        app.Run(async context =>
        {
            Request request = new Request(context.Request, await new StreamReader(context.Request.Body, Encoding.UTF8).ReadToEndAsync());
            string answer;
            try
            {
                answer = Route(request);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                answer = ex.Message;
            }
            await context.Response.WriteAsync(answer ?? "");
        });
        Console.WriteLine("stand-in listening on http://127.0.0.1:" + port + "/");
        app.Run("http://127.0.0.1:" + port);
    }

    static string Route(Request r)
    {
        if (r.Path.EndsWith("/api/exchange.php")) return Exchange(r);
        if (r.Path == "/v3/user/get_info") return QQUserInfo(r);
        if (r.Path.StartsWith("/mpay/")) return QQPay(r);
        string[] parts = r.Path.Split('/');
        Dictionary<string, string> s = Settings(parts[1].ToUpper());
        switch (r.Path)
        {
            case "/anzhi/login": return AnZhi(r, s);
            case "/bd/login": return Bd(r, s);
            case "/cymevik/login": return CymeVik(r, s);
            case "/ellelin/login":
                return r["appkey"] == s["appKey"] && Uid(r["token"]) != null ? Json(new { code = 1, user = new { uid = Uid(r["token"]) } }) : Json(new { code = 0, msg = "token error" });
            case "/elmevan/login": return ElmeVan(r, s);
            case "/jl/login": return EltaRia(r, s);
            case "/huawei/login":
                return Uid(r["access_token"]) != null ? Json(new { userID = Uid(r["access_token"]), userValidStatus = 1 }) : Json(new { error = "invalid access_token" });
            case "/itapk/login":
                bool itapk = r["appid"] == s["GameId"] && r["sign"] == Md5("appid=" + r["appid"] + "&sessionid=" + r["sessionid"]) && Uid(r["sessionid"]) != null;
                return itapk ? Json(new { status = "success", uid = Uid(r["sessionid"]) }) : Json(new { status = "fail" });
            case "/kugou/session": return KuGouSession(r);
            case "/kugou/login": return KuGou(r, s);
            case "/lianxiang/login":
                return r["realm"] == s["AppId"] && Uid(r["lpsust"]) != null
                    ? "<IdentityInfo><AccountID>" + Uid(r["lpsust"]) + "</AccountID><Username>" + Uid(r["lpsust"]) + "</Username></IdentityInfo>"
                    : "<Error><Code>USS-0540</Code></Error>";
            case "/oppo/login": return Oppo(r, s);
            case "/synolio/login":
                bool synolio = r["AppId"] == s["AppId"] && r["Sign"] == Md5(r["AppId"] + r["Act"] + r["Uin"] + r["SessionId"] + s["appKey"]) && Uid(r["SessionId"]) == r["Uin"];
                return Json(new { ErrorCode = synolio ? "1" : "11", ErrorDesc = synolio ? "ok" : "session error" });
            case "/vellavan/login":
                return r["sign"] == Md5(r["openid"] + "|" + r["token"] + "|" + s["appKey"]) && Uid(r["token"]) == r["openid"] ? "success" : "fail";
            case "/velnelor/login":
                bool velnelor = r["sign"] == Md5(r["cp_id"] + r["game_id"] + r["server_id"] + r["ticket"] + s["appKey"]).ToUpper() && Uid(r["ticket"]) != null;
                return velnelor ? Json(new { code = 1, data = new { user_id = Uid(r["ticket"]) } }) : Json(new { code = 0, msg = "ticket error" });
            case "/vivo/login":
            case "/vivonew/login":
                return Uid(r["access_token"]) != null ? Json(new { retcode = 0, uid = Uid(r["access_token"]) }) : Json(new { retcode = 20002 });
            case "/yingyonghui/login":
                return r["app_key"] == s["appKey"] && r["app_id"] == s["AppId"] && Uid(r["ticket"]) != null
                    ? Json(new { status = 0, data = Json(new { user_id = Uid(r["ticket"]) }) }) : Json(new { status = 1, message = "ticket error" });
            case "/youku/login":
                bool youku = r["sign"] == HmacMd5("appkey=" + r["appkey"] + "&sessionid=" + r["sessionid"], s["PublicKey"]) && Uid(r["sessionid"]) != null;
                return youku ? Json(new { status = "success", uid = Uid(r["sessionid"]) }) : Json(new { status = "failed" });
            case "/youyou/login":
                string youyouSource = Uri.EscapeDataString("key=" + r["key"] + "&token=" + r["token"] + "&uid=" + r["uid"]).Replace("~", "%7E");
                bool youyou = r["sign"] == Md5(youyouSource + "@" + s["SecretKey"]).ToUpper() && Uid(r["token"]) == r["uid"];
                return Json(new { code = youyou ? 10000 : 10001 });
            case "/vivo/order": return VivoOrder(r, s, Md5(s["SecretKey"]), "vivoSignature", "vivoOrder");
            case "/vivonew/order": return VivoOrder(r, s, Md5(s["SecretKey"].ToLower()), "accessKey", "orderNumber");
            case "/jl/order": return EltaRiaOrder(r, s);
            case "/dalravel/login":
                bool dalravel = r["Sign"] == Md5(r["AppID"] + r["PUserID"] + r["Token"] + r["Times"] + s["appKey"]).ToUpper() && Uid(r["Token"]) == r["PUserID"];
                return dalravel ? r["PUserID"] + "|" + r["Times"] : "-1";
        }
        throw new InvalidOperationException("no route " + r.Path);
    }

    /// <summary>The uid a login token is good for, or null.</summary>
    static string Uid(string token)
    {
        // Any token of this form passes and nothing is stored or expires, whereas a real login
        // service accepts only tokens it has issued and that are still valid.
        return token.StartsWith("ok-") ? token.Substring(3) : null;
    }

    static string Json(object value)
    {
        return System.Text.Json.JsonSerializer.Serialize(value);
    }

    static string Base64(string text)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }

    static string HmacMd5(string text, string key)
    {
        return Convert.ToHexString(HMACMD5.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    static string HmacSha1(string text, string key)
    {
        return Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>key="value" pairs of an Authorization header after its scheme.</summary>
    static Dictionary<string, string> Authorization(Request r)
    {
        Dictionary<string, string> pairs = new Dictionary<string, string>();
        string header = r.Headers["Authorization"].ToString();
        foreach (string pair in header.Substring(header.IndexOf(' ') + 1).Split(','))
        {
            string[] kv = pair.Split('=', 2);
            if (kv.Length == 2) pairs[kv[0].Trim()] = kv[1].Trim('"');
        }
        return pairs;
    }

    static string AnZhi(Request r, Dictionary<string, string> s)
    {
        // The site posts the base64 sign without encoding it, so a '+' arrives as a space.
        bool ok = r["appkey"] == s["appKey"] && r["sign"].Replace(' ', '+') == Base64(s["appKey"] + r["account"] + r["sid"] + s["SecretKey"])
            && Uid(r["sid"]) == r["account"];
        return ok ? Json(new { sc = "1", msg = Base64("{'uid':'" + Uid(r["sid"]) + "'}") }) : Json(new { sc = "0", msg = "sid error" });
    }

    static string Bd(Request r, Dictionary<string, string> s)
    {
        string uid = Uid(r["AccessToken"]);
        if (r["AppID"] != s["AppId"] || r["Sign"] != Md5(r["AppID"] + r["AccessToken"] + s["appKey"]) || uid == null)
            return Json(new { ResultCode = 11, Content = "", Sign = "" });
        string content = Base64(Json(new { UID = uid }));
        return Json(new { ResultCode = 1, Content = HttpUtility.UrlEncode(content), Sign = Md5(s["AppId"] + "1" + content + s["appKey"]) });
    }

    static string CymeVik(Request r, Dictionary<string, string> s)
    {
        string source = "gid=" + r["gid"] + "&session_key=" + r["session_key"] + "&user_id=" + r["user_id"];
        if (r["gid"] != s["AppId"] || r["auth"] != Md5(source + "&" + s["SecretKey"]))
            return Json(new { error = Json(new { code = 102, msg = "auth error" }) });
        return Json(new { result = Uid(r["session_key"]) == r["user_id"] });
    }

    static string ElmeVan(Request r, Dictionary<string, string> s)
    {
        bool ok = r["pid"] == s["AppId"] && r["sign"] == Md5(r["gid"] + r["time"] + s["appKey"]) && Uid(r["token"]) != null;
        return ok ? Json(new { state = 1, data = new { uid = Uid(r["token"]) }, msg = "" }) : Json(new { state = 0, msg = "token error" });
    }

    static string EltaRia(Request r, Dictionary<string, string> s)
    {
        Dictionary<string, string> mac = Authorization(r);
        string normalized = mac.GetValueOrDefault("ts") + "\n" + mac.GetValueOrDefault("nonce") + "\nPOST\n/account/verify.do\nid.gionee.com\n443\n\n";
        if (mac.GetValueOrDefault("id") != s["appKey"] || mac.GetValueOrDefault("mac") != HmacSha1(normalized, s["SecretKey"]))
            return Json(new { r = 1010, err = "mac error" });
        return Uid(r.Body) != null ? Json(new { r = 0, u = Uid(r.Body) }) : Json(new { r = 1011, err = "token error" });
    }

    static readonly Dictionary<string, string> KuGouSessions = new Dictionary<string, string>();

    /// <summary>The channel SDK's login: opens a session for uid and answers its time.</summary>
    static string KuGouSession(Request r)
    {
        string time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        // Sessions stay in memory for the life of the process and are never removed, unlike a real
        // login service, whose sessions expire.
        lock (KuGouSessions) KuGouSessions[time] = r["uid"];
        return time;
    }

    static string KuGou(Request r, Dictionary<string, string> s)
    {
        bool ok;
        lock (KuGouSessions)
            ok = KuGouSessions.Any(session => Md5(s["ChannelId"] + "|" + s["AppId"] + "|" + session.Value + "|" + session.Key + "|" + s["appKey"]) == r["Token"]);
        return Json(new { response = ok ? new { code = "0", message = "ok" } : new { code = "1", message = "not logged in" } });
    }

    static string Oppo(Request r, Dictionary<string, string> s)
    {
        Dictionary<string, string> o = Authorization(r);
        string token = o.GetValueOrDefault("oauth_token") ?? "";
        string parameters = "oauth_consumer_key=" + o.GetValueOrDefault("oauth_consumer_key") + "&oauth_nonce=" + o.GetValueOrDefault("oauth_nonce")
            + "&oauth_signature_method=HMAC-SHA1&oauth_timestamp=" + o.GetValueOrDefault("oauth_timestamp") + "&oauth_token=" + token + "&oauth_version=1.0";
        string source = "POST&" + Uri.EscapeDataString(s["ServerUrl"]) + "&" + Uri.EscapeDataString(parameters);
        bool ok = o.GetValueOrDefault("oauth_consumer_key") == s["appKey"] && Uid(token) != null
            && Uri.UnescapeDataString(o.GetValueOrDefault("oauth_signature") ?? "") == HmacSha1(source, s["SecretKey"] + "&" + token + "-secret");
        return ok ? Json(new { BriefUser = new { id = Uid(token), nickName = Uid(token) } }) : Json(new { errorCode = "1002", errorMessage = "signature error" });
    }

    static int orders;

    /// <summary>A fresh order number of the channel.</summary>
    static string NewOrder(string prefix)
    {
        return prefix + DateTime.Now.ToString("yyyyMMddHHmmss") + Interlocked.Increment(ref orders).ToString("D6");
    }

    /// <summary>
    /// VIVO's and VIVONEW's order APIs: the request is signed with MD5 over its sorted non-empty parameters
    /// (less signature and signMethod) and the MD5 of the secret key; the answer carries the order number
    /// and a signature of it made the same way.
    /// </summary>
    static string VivoOrder(Request r, Dictionary<string, string> s, string keyMd5, string signName, string orderName)
    {
        string source = string.Join("&", r.Params.AllKeys.Where(k => k != null && k != "signature" && k != "signMethod" && r[k] != "")
            .OrderBy(k => k, StringComparer.Ordinal).Select(k => k + "=" + r[k]));
        if (r["appId"] != s["AppId"] || r["signature"] != Md5(source + "&" + keyMd5))
            return Json(new Dictionary<string, object> { { "respCode", 400 }, { "respMsg", "signature error" } });
        // The new order number is not recorded anywhere. A real order API keeps the order, so a
        // later lookup or a payment can be matched to it, but nothing here can do that.
        string order = NewOrder("V");
        string sign = Md5("orderAmount=" + r["orderAmount"] + "&" + orderName + "=" + order + "&" + keyMd5);
        return Json(new Dictionary<string, object> { { "respCode", 200 }, { signName, sign }, { orderName, order } });
    }

    /// <summary>JL's order API: JSON signed SHA1withRSA by the game's key (its public half is taken from the same setting).</summary>
    static string EltaRiaOrder(Request r, Dictionary<string, string> s)
    {
        Dictionary<string, string> o = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(r.Body);
        string signed = o["api_key"] + o["deal_price"] + o["deliver_type"] + o["out_order_no"] + o["subject"] + o["submit_time"] + o["total_fee"];
        using RSA rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(s["PrivateKey"]), out _);
        bool ok = o["api_key"] == s["appKey"] && rsa.VerifyData(Encoding.UTF8.GetBytes(signed), Convert.FromBase64String(o["sign"]), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        return ok ? Json(new { status = "200010000", order_no = NewOrder("JL"), out_order_no = o["out_order_no"] }) : Json(new { status = "200010001", description = "sign error" });
    }

    /// <summary>Tencent OpenAPI v3 user/get_info: signed with the app key; openkey "ok-<openid>" is logged in.</summary>
    static string QQUserInfo(Request r)
    {
        Dictionary<string, string> s = Settings("QQ");
        if (r["appid"] != s["GameId"] || r["sig"] != TencentSig("POST", r.Path, r.Params, s["appKey"] + "&"))
            return Json(new { ret = 1801, msg = "sig error" });
        return Uid(r["openkey"]) == r["openid"] ? Json(new { ret = 0, nickname = r["openid"] }) : Json(new { ret = 1002, msg = "not logged in" });
    }

    /// <summary>
    /// Tencent's game-coin billing (mpay get_balance_m and pay_m), signed with the secret key: as a billing
    /// stand-in every balance is 0, so nothing can be paid.
    /// </summary>
    static string QQPay(Request r)
    {
        Dictionary<string, string> s = Settings("QQ");
        if (r["appid"] != s["GameId"] || r["sig"] != TencentSig("GET", r.Path, r.Params, s["SecretKey"] + "&"))
            return Json(new { Ret = 1018, msg = "sig error" });
        if (r.Path == "/mpay/get_balance_m") return Json(new { Ret = 0, balance = 0, gen_balance = 0 });
        return Json(new { Ret = 1004, msg = "balance not enough" });
    }

    /// <summary>OpenAPI v3: base64 HMAC-SHA1 of METHOD&amp;path&amp;sorted k=v, each part percent-encoded.</summary>
    public static string TencentSig(string method, string path, System.Collections.Specialized.NameValueCollection parameters, string key)
    {
        string query = string.Join("&", parameters.AllKeys.Where(k => k != "sig").OrderBy(k => k, StringComparer.Ordinal).Select(k => k + "=" + parameters[k]));
        return HmacSha1(method + "&" + Uri.EscapeDataString(path) + "&" + Uri.EscapeDataString(query), key);
    }

    /// <summary>The settings a channel's site runs with: Web.config, then settings/CHANNEL.config over it.</summary>
    public static Dictionary<string, string> Settings(string channel)
    {
        Dictionary<string, string> settings = new Dictionary<string, string>();
        foreach (string file in new[] { Path.Combine(Root, "site", "Web.config"), Path.Combine(Root, "settings", channel + ".config") })
        {
            if (!File.Exists(file)) continue;
            foreach (XElement add in XDocument.Load(file).Descendants("appSettings").Elements("add"))
                settings[(string)add.Attribute("key")] = (string)add.Attribute("value");
        }
        return settings;
    }

    public static string Md5(string text)
    {
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    /// <summary>The game's charge server: a correctly signed credit answers "success" and is logged.</summary>
    static string Exchange(Request r)
    {
        string key = Settings("")["ChongZhiKey"];
        string sign = Md5(r["amount"] + r["u"] + r["zoneid"] + r["order_no"] + r["cporder_no"] + r["time"] + key);
        if (sign != r["sign"]) return "sign error";
        lock (typeof(StandIn))
        {
            Directory.CreateDirectory(Path.Combine(Root, ".run"));
            File.AppendAllText(Path.Combine(Root, ".run", "credits.log"),
                string.Join(" ", r["cporder_no"], r["u"], r["zoneid"], r["amount"], r["order_no"]) + "\n");
        }
        return "success";
    }
}

/// <summary>One request: its path, its query and form parameters, headers and body.</summary>
class Request
{
    public string Path;
    public string Body;
    public System.Collections.Specialized.NameValueCollection Params;
    public IHeaderDictionary Headers;

    public Request(HttpRequest request, string body)
    {
        Path = request.Path;
        Headers = request.Headers;
        Body = body;
        Params = HttpUtility.ParseQueryString(request.QueryString.Value ?? "");
        if (request.ContentType == null || request.ContentType.StartsWith("application/x-www-form-urlencoded"))
            Params.Add(HttpUtility.ParseQueryString(body));
    }

    public string this[string key] { get { return Params[key] ?? ""; } }
}
