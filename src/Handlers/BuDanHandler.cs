/*
 * Looks up a stored record by the id query parameter. When a row is found, it replays the charge
 * through QQ.BuDan.yybBudan with the row's source and IP and writes back that call's result;
 * otherwise it writes "-1".
 */
using System.Web;
using Maticsoft.DBUtility;
using MySql.Data.MySqlClient;

/// <summary>
/// BuDan.ashx?id=: 按 test.t_yyb 的记录为QQ充值补单
/// </summary>
public class BuDanHandler : IHttpHandler
{
    public bool IsReusable { get { return true; } }

    public void ProcessRequest(HttpContext context)
    {
        string id = context.Request.QueryString["id"];
        using (MySqlDataReader dr = DbHelperMySQL.ExecuteReader("select cSource, ip from test.t_yyb where id=@id", new MySqlParameter("@id", id)))
        {
            context.Response.Write(dr.Read() ? QQ.BuDan.yybBudan(id, dr["cSource"].ToString(), dr["ip"].ToString()) : "-1");
        }
    }
}
