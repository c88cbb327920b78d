/*
 * Sends an HTTP GET or a form-encoded POST and returns the response body read as UTF-8. Any
 * exception is logged and turned into an empty string, so callers cannot tell a failure from an
 * empty body. That includes timeouts and non-success statuses, which HttpWebRequest raises as
 * WebException.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Server.Tools;

/// <summary>
/// HTTP 请求(UTF-8); 失败时返回空串
/// </summary>
public class Util
{
    public static string doPost(string url, string postData)
    {
        return Request(url, Encoding.UTF8.GetBytes(postData));
    }

    public static string Get(string url)
    {
        return Request(url, null);
    }

    private static string Request(string url, byte[] body)
    {
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // This timeout is 10 seconds for obtaining the request stream and the response;
            // ReadWriteTimeout keeps its default.
            request.Timeout = 10000;
            // A null body means GET, the default method. A POST body is sent exactly as given, so
            // callers must form-encode it themselves.
            if (body != null)
            {
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
        catch (Exception ex)
        {
            LogManager.WriteLog(LogTypes.Error, "请求" + url + "异常:" + ex.Message);
            return "";
        }
    }
}
