// Test helpers: the site's settings, requests through the site's handlers, the database and the
// charge stand-in's credit log.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Internal;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Maticsoft.DBUtility;
using MySql.Data.MySqlClient;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public static class Site
{
    public static readonly string Root = FindRoot();

    /// <summary>
    /// Climbs from the test binaries' directory through its parents to the first one holding
    /// Platform.csproj; if none does, GetDirectoryName reaches null and Path.Combine throws.
    /// </summary>
    static string FindRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Platform.csproj"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    /// <summary>
    /// The private static field in which ConfigurationManager keeps its configuration system;
    /// replacing it with Own lets the tests serve appSettings from memory.
    /// </summary>
    static readonly FieldInfo ConfigSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
    static readonly Settings Own = new Settings();

    /// <summary>
    /// The site's settings: those of Tests.dll.config (a copy of site/Web.config), held in memory so that a
    /// test can change them. Mono's System.Web takes the configuration over once a request exists, so the
    /// first request is made before they are put in place.
    /// </summary>
    static Site()
    {
        // Values start as a copy of the appSettings read from the test assembly's config file.
        Own.Values = new NameValueCollection(ConfigurationManager.AppSettings);
        Own.Inner = (IInternalConfigSystem)ConfigSystem.GetValue(null);
        // Order matters: a request context exists and a section has been read, with any exception
        // ignored, before Own goes in, so a takeover on the first request cannot replace it
        // afterwards.
        From("127.0.0.1");
        try { ConfigurationManager.GetSection("appSettings"); } catch (Exception) { }
        ConfigSystem.SetValue(null, Own);
    }

    class Settings : IInternalConfigSystem
    {
        public NameValueCollection Values;
        public IInternalConfigSystem Inner;
        /// <summary>
        /// Only appSettings comes from memory; every other section goes to the system that Own
        /// replaced, so Inner must be set first.
        /// </summary>
        public object GetSection(string configKey) { return configKey == "appSettings" ? Values : Inner.GetSection(configKey); }
        /// <summary>
        /// Refreshing does nothing, so a reload cannot drop values set with Set.
        /// </summary>
        public void RefreshConfig(string sectionName) { }
        public bool SupportsUserConfig { get { return false; } }
    }

    public static void Set(string key, string value)
    {
        // Adds or overwrites the key; ConfigurationManager.AppSettings then shows the new value,
        // since it reads from Values.
        Own.Values[key] = value;
    }

    /// <summary>The settings of site/Web.config, then those of settings/CHANNEL.config over them.</summary>
    public static void Use(string channel)
    {
        // Values are layered, not cleared: Web.config comes first, the channel file then overrides
        // matching keys, and keys set earlier that neither file holds keep their values.
        foreach (string file in new[] { "site/Web.config", "settings/" + channel + ".config" })
        {
            string path = Path.Combine(Root, file);
            // A missing file is skipped, so an unknown channel gives only the Web.config values.
            if (!File.Exists(path)) continue;
            foreach (XElement add in XDocument.Load(path).Descendants("appSettings").Elements("add"))
                Set((string)add.Attribute("key"), (string)add.Attribute("value"));
        }
    }

    public static string Setting(string key)
    {
        return ConfigurationManager.AppSettings[key];
    }

    /// <summary>Runs a handler on a request from ip; query is the raw query string, form a raw urlencoded body.</summary>
    public static byte[] Call(IHttpHandler handler, string query = "", byte[] body = null, string ip = "127.0.0.1", string contentType = "application/octet-stream")
    {
        // A null body becomes an empty array so the worker reports a content length of 0.
        Worker worker = new Worker(query, body ?? new byte[0], ip, contentType);
        HttpContext context = new HttpContext(worker);
        // Current is set for code that reads the request through HttpContext.Current rather than
        // the argument.
        HttpContext.Current = context;
        handler.ProcessRequest(context);
        // Flushing hands the buffered response to the worker, whose SendResponseFromMemory copies
        // it into Output.
        context.Response.Flush();
        return worker.Output.ToArray();
    }

    public static string Text(IHttpHandler handler, string query = "", string form = null, string ip = "127.0.0.1")
    {
        // form is sent as UTF-8 with the urlencoded content type, so the handler can read it as
        // form fields.
        byte[] body = form == null ? null : Encoding.UTF8.GetBytes(form);
        return Encoding.UTF8.GetString(Call(handler, query, body, ip, "application/x-www-form-urlencoded"));
    }

    /// <summary>Gives the current thread a request from ip, for code that reads the caller's address.</summary>
    public static void From(string ip)
    {
        // Current stays set after return, until the next From or Call replaces it.
        HttpContext.Current = new HttpContext(new Worker("", new byte[0], ip, ""));
    }

    public static int Sql(string sql, params MySqlParameter[] parameters)
    {
        return DbHelperMySQL.ExecuteSql(sql, parameters);
    }

    public static string Scalar(string sql, params MySqlParameter[] parameters)
    {
        object value = DbHelperMySQL.GetSingle(sql, parameters);
        // A null result stays null; any other value is returned as its ToString text.
        return value == null ? null : value.ToString();
    }

    /// <summary>The credits the charge stand-in logged for an order: "order uid zone amount platorder" lines.</summary>
    public static List<string> Credits(string order)
    {
        List<string> lines = new List<string>();
        // The log is .run/credits.log under Root; a missing log gives an empty list.
        string log = Path.Combine(Root, ".run", "credits.log");
        if (File.Exists(log))
            foreach (string line in File.ReadAllLines(log))
                if (line.StartsWith(order + " ")) lines.Add(line);
        return lines;
    }

    /// <summary>A client's order request as GetOrder.ashx takes it, signed with key (default: the site's MD5Key).</summary>
    public static byte[] OrderRequest(string user, string money, int server, string key = null)
    {
        Server.Data.ClientGetOrderData data = new Server.Data.ClientGetOrderData
        {
            strPlatform = Setting("PlatformName"), strUserID = user, strMoney = money, nServerID = server, lTime = Server.Tools.DataHelper.UnixSecondsNow()
        };
        // The MD5 covers key, platform, user, money, server and time joined with no separators;
        // passing key signs the request with another key.
        data.strMD5 = Server.Tools.MD5Helper.get_md5_string((key ?? Setting("MD5Key")) + data.strPlatform + user + money + server + data.lTime);
        return Server.Tools.DataHelper.ObjectToBytes(data);
    }

    /// <summary>An order made the way GetOrder.ashx makes it; its id.</summary>
    public static string NewOrder(string user, string money, int server)
    {
        // Calls GetOrderManager directly with the platform name and a local address, without going
        // through the handler.
        return GetOrderManager.GetOrder(OrderRequest(user, money, server), Setting("PlatformName"), "127.0.0.1");
    }

    /// <summary>Puts game server `server` of the platform on the charge stand-in and reloads the server list.</summary>
    public static void ChargeServer(int server)
    {
        // Deleting first keeps one row per server id however often this is called.
        Sql("delete from t_ptserver where serverid=@s", new MySqlParameter("@s", server));
        Sql("insert into t_ptserver (ptid, serverid, starttime, urls, serverport, Interface) values (@p, @s, now(), @u, @port, @i)",
            new MySqlParameter("@p", Setting("PlatformID")), new MySqlParameter("@s", server), new MySqlParameter("@u", "127.0.0.1:8800"),
            new MySqlParameter("@port", 9000), new MySqlParameter("@i", "game" + server));
        Refresh();
    }

    /// <summary>What the server list's 5-minute timer does.</summary>
    public static void Refresh()
    {
        // Reading Instance creates the manager before its private update method is invoked by
        // reflection with two null arguments.
        ServerListManager unused = ServerListManager.Instance;
        typeof(ServerListManager).GetMethod("UpdateServerList", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, null });
    }

    /// <summary>A new RSA key pair: base64 PKCS#8 private key and SubjectPublicKeyInfo public key.</summary>
    public static string[] RsaKeys()
    {
        Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator generator = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
        // Makes a 1024-bit pair; index 0 of the result holds the private key, index 1 the public
        // key.
        generator.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom(), 1024));
        Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
        return new[]
        {
            Convert.ToBase64String(Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory.CreatePrivateKeyInfo(pair.Private).GetEncoded()),
            Convert.ToBase64String(Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetEncoded())
        };
    }

    /// <summary>A server of the test's own on 127.0.0.1:8801: answers each request and keeps the request bodies.</summary>
    public class Listener : IDisposable
    {
        /// <summary>
        /// The prefix is fixed, so only one Listener can be open at a time; the tests close each
        /// with using before opening the next.
        /// </summary>
        readonly System.Net.HttpListener listener = new System.Net.HttpListener();
        public readonly List<string> Bodies = new List<string>();

        public Listener(Func<System.Net.HttpListenerRequest, string> answer)
        {
            listener.Prefixes.Add("http://127.0.0.1:8801/");
            listener.Start();
            // Requests are served one at a time on a background thread, which does not keep the
            // test process alive.
            new System.Threading.Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // GetContext blocks until a request arrives; once Dispose closes the
                        // listener it throws, and the empty catch ends the thread.
                        System.Net.HttpListenerContext context = listener.GetContext();
                        // The body is stored before answer runs, under a lock because tests read
                        // Bodies from another thread.
                        lock (Bodies) Bodies.Add(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
                        byte[] bytes = Encoding.UTF8.GetBytes(answer(context.Request));
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        // Closing the response sends it, so the caller gets the answer.
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    class Worker : HttpWorkerRequest
    {
        readonly string query, ip, contentType;
        readonly byte[] body;
        public readonly MemoryStream Output = new MemoryStream();

        public Worker(string query, byte[] body, string ip, string contentType)
        {
            this.query = query; this.body = body; this.ip = ip; this.contentType = contentType;
        }

        public override string GetUriPath() { return "/handler.ashx"; }
        public override string GetQueryString() { return query; }
        public override string GetRawUrl() { return "/handler.ashx" + (query == "" ? "" : "?" + query); }
        public override string GetHttpVerbName() { return "POST"; }
        public override string GetHttpVersion() { return "HTTP/1.0"; }
        public override string GetRemoteAddress() { return ip; }
        public override int GetRemotePort() { return 50000; }
        public override string GetLocalAddress() { return "127.0.0.1"; }
        public override int GetLocalPort() { return 8080; }
        public override string GetKnownRequestHeader(int index)
        {
            // Only content type and length are reported; every other header reads as absent.
            if (index == HeaderContentType) return contentType;
            if (index == HeaderContentLength) return body.Length.ToString();
            return null;
        }
        public override byte[] GetPreloadedEntityBody() { return body; }
        public override int GetPreloadedEntityBodyLength() { return body.Length; }
        public override int GetTotalEntityBodyLength() { return body.Length; }
        /// <summary>
        /// The whole body counts as preloaded, so ReadEntityBody has nothing more to give and
        /// returns 0.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }
        /// <summary>
        /// Status and headers are dropped; only the response body reaches Output.
        /// </summary>
        public override void SendStatus(int statusCode, string statusDescription) { }
        public override void SendKnownResponseHeader(int index, string value) { }
        public override void SendUnknownResponseHeader(string name, string value) { }
        public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }
        public override void SendResponseFromFile(string filename, long offset, long length) { }
        public override void SendResponseFromFile(IntPtr handle, long offset, long length) { }
        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest() { }
    }
}
