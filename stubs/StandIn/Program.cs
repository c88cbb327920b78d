// Stand-in for the outside servers the site calls, all on one HttpListener at 127.0.0.1:
// the game's charge server (/.../api/exchange.php). It reads the same settings as the site
// (site/Web.config and settings/CHANNEL.config), checks the signatures it receives and computes each
// answer from the request. Usage: StandIn ROOT_DIR [PORT]; credits are appended to ROOT_DIR/.run/credits.log.
using System.Net;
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
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("stand-in listening on http://127.0.0.1:" + port + "/");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Serve(context));
        }
    }

    static void Serve(HttpListenerContext context)
    {
        string answer;
        try
        {
            Request request = new Request(context.Request);
            answer = Route(request);
        }
        catch (Exception ex)
        {
            context.Response.StatusCode = 500;
            answer = ex.Message;
        }
        byte[] bytes = Encoding.UTF8.GetBytes(answer ?? "");
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    static string Route(Request r)
    {
        if (r.Path.EndsWith("/api/exchange.php")) return Exchange(r);
        throw new InvalidOperationException("no route " + r.Path);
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
    public System.Collections.Specialized.NameValueCollection Headers;

    public Request(HttpListenerRequest request)
    {
        Path = request.Url.AbsolutePath;
        Headers = request.Headers;
        using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) Body = reader.ReadToEnd();
        Params = HttpUtility.ParseQueryString(request.Url.Query);
        if (request.ContentType == null || request.ContentType.StartsWith("application/x-www-form-urlencoded"))
            Params.Add(HttpUtility.ParseQueryString(Body));
    }

    public string this[string key] { get { return Params[key] ?? ""; } }
}
