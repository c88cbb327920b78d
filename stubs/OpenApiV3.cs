// Stand-in for the pieces of Tencent's OpenAPI v3 C# SDK that the QQ files call (OpenApiV3, RstArray,
// SnsSigCheck, SnsNetWork), written from those calls: real HTTP and the v3 signature
// (base64 HMAC-SHA1 over METHOD&encoded path&encoded sorted parameters but sig, keyed with the secret + "&").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Security.Cryptography;

/// <summary>
/// The answer of a call: Ret is 0 when the call went through (for Api, the "ret" of the answer),
/// Msg the body or the error.
/// </summary>
public class RstArray
{
    public int Ret;
    public string Msg;
}

public class SnsSigCheck
{
    /// <summary>
    /// Percent-encodes every byte except A-Z a-z 0-9 - _ . ~
    /// </summary>
    public static string UrlEncode(string value, Encoding encoding)
    {
        StringBuilder sb = new StringBuilder();
        foreach (byte b in encoding.GetBytes(value ?? ""))
        {
            char c = (char)b;
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || "-_.~".IndexOf(c) >= 0)
                sb.Append(c);
            else
                sb.Append('%').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }

    public static string Sig(string method, string urlPath, Dictionary<string, string> parameters, string secret)
    {
        string query = string.Join("&", parameters.Where(p => p.Key != "sig").OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
        string source = method.ToUpper() + "&" + UrlEncode(urlPath, Encoding.UTF8) + "&" + UrlEncode(query, Encoding.UTF8);
        using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(secret)))
        {
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(source)));
        }
    }
}

public class SnsNetWork
{
    public static string Query(Dictionary<string, string> parameters)
    {
        return string.Join("&", parameters.Select(p => p.Key + "=" + SnsSigCheck.UrlEncode(p.Value, Encoding.UTF8)));
    }

    public static RstArray MakeRequest(string url, Dictionary<string, string> parameters, Dictionary<string, string> cookie, string method, string protocol)
    {
        if (url.IndexOf("://") < 0)
        {
            url = protocol + "://" + url;
        }
        bool isGet = method.ToLower() == "get";
        string query = Query(parameters);
        return Send(isGet ? url + "?" + query : url, method.ToUpper(), cookie, isGet ? null : Encoding.UTF8.GetBytes(query), "application/x-www-form-urlencoded");
    }

    public static RstArray Send(string url, string method, Dictionary<string, string> cookie, byte[] body, string contentType)
    {
        RstArray result = new RstArray();
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (cookie != null && cookie.Count > 0)
            {
                request.Headers.Add(HttpRequestHeader.Cookie, string.Join("; ", cookie.Select(c => c.Key + "=" + c.Value)));
            }
            if (body != null)
            {
                request.ContentType = contentType;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                result.Msg = reader.ReadToEnd();
            }
        }
        catch (Exception ex)
        {
            result.Ret = -1;
            result.Msg = ex.Message;
        }
        return result;
    }
}

public class OpenApiV3
{
    private int appid;
    private string appkey;
    private string serverName;

    public OpenApiV3(int appid, string appkey)
    {
        this.appid = appid;
        this.appkey = appkey;
    }

    public void SetServerName(string serverName)
    {
        this.serverName = serverName;
    }

    private string Sign(string scriptName, Dictionary<string, string> param, string method)
    {
        param["appid"] = appid.ToString();
        param["format"] = "json";
        param["sig"] = SnsSigCheck.Sig(method, scriptName, param, appkey + "&");
        return (serverName.IndexOf("://") < 0 ? "http://" + serverName : serverName) + scriptName;
    }

    private static RstArray Answer(RstArray result)
    {
        if (result.Ret == 0)
        {
            System.Collections.Hashtable answer = MUJson.jsonDecode(result.Msg) as System.Collections.Hashtable;
            result.Ret = answer == null ? -2 : Convert.ToInt32(answer["ret"]);
        }
        return result;
    }

    public RstArray Api(string scriptName, Dictionary<string, string> param)
    {
        string url = Sign(scriptName, param, "POST");
        return Answer(SnsNetWork.Send(url, "POST", null, Encoding.UTF8.GetBytes(SnsNetWork.Query(param)), "application/x-www-form-urlencoded"));
    }

    /// <summary>
    /// The file goes as one multipart part named picKey; the file itself is not signed.
    /// </summary>
    public RstArray ApiWithFile(string scriptName, Dictionary<string, string> param, string picKey, string filePath)
    {
        string url = Sign(scriptName, param, "POST");
        string boundary = "----" + Guid.NewGuid().ToString("N");
        MemoryStream body = new MemoryStream();
        StringBuilder head = new StringBuilder();
        foreach (KeyValuePair<string, string> p in param)
        {
            head.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + p.Key + "\"\r\n\r\n" + p.Value + "\r\n");
        }
        head.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + picKey + "\"; filename=\"" + Path.GetFileName(filePath) + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
        byte[] bytes = Encoding.UTF8.GetBytes(head.ToString());
        body.Write(bytes, 0, bytes.Length);
        bytes = File.ReadAllBytes(filePath);
        body.Write(bytes, 0, bytes.Length);
        bytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
        body.Write(bytes, 0, bytes.Length);
        return Answer(SnsNetWork.Send(url, "POST", null, body.ToArray(), "multipart/form-data; boundary=" + boundary));
    }
}
