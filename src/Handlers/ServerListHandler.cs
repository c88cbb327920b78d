/*
 * Writes, as XML text, the server list that ServerListManager's single instance builds for the
 * caller's real IP.
 */
using System.Web;

/// <summary>
/// ServerList.ashx: 按来访IP返回服务器列表
/// </summary>
public class ServerListHandler : IHttpHandler
{
    public bool IsReusable { get { return true; } }

    public void ProcessRequest(HttpContext context)
    {
        context.Response.ContentType = "text/xml";
        context.Response.Write(ServerListManager.Instance.GetServerList(MUTools.GetUserIp.GetRealIp()));
    }
}
