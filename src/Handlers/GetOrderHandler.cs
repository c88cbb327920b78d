/*
 * Reads the whole request body and asks GetOrderManager for an order id under the configured
 * platform name and the caller's IP. It then builds the protobuf answer, keyed with the MD5Key
 * setting. Either a "-2" order id or a null answer ends in the plain text "-2".
 */
using System.Configuration;
using System.Web;

/// <summary>
/// GetOrder.ashx: 请求体为 protobuf 的 ClientGetOrderData, 返回 ServerGetOrderData, 失败返回 "-2"
/// </summary>
public class GetOrderHandler : IHttpHandler
{
    public bool IsReusable { get { return true; } }

    public void ProcessRequest(HttpContext context)
    {
        byte[] body = context.Request.BinaryRead(context.Request.ContentLength);
        string orderId = GetOrderManager.GetOrder(body, new Config.ReadConfig().PlatformName, MUTools.GetUserIp.GetRealIp());
        // Stops early on "-2", so no answer is built for a failed order. Otherwise the same raw
        // body is handed on a second time.
        byte[] data = orderId == "-2" ? null : GetOrderManager.GetServerOrderData(orderId, ConfigurationManager.AppSettings["MD5Key"], body);
        if (data == null)
        {
            context.Response.Write("-2");
            return;
        }
        context.Response.BinaryWrite(data);
    }
}
