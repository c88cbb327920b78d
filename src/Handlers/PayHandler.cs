/*
 * Handles a payment notice. A caller whose IP is not accepted by ExChangeResultManager.IsLimitIp
 * gets status 403 and nothing else. Otherwise the query and form fields are merged into one
 * dictionary and handed to the verifier for the configured PlatformName. Whatever string the
 * verifier returns is written back as the reply the sender expects.
 */
using System;
using System.Collections.Generic;
using System.Web;

/// <summary>
/// Pay.ashx: 渠道的充值通知, 按 PlatformName 交给渠道的充值验证, 返回渠道要求的应答
/// </summary>
public class PayHandler : IHttpHandler
{
    /// <summary>
    /// This static table maps a platform name to its payment verifier and is only read after
    /// initialization. A PlatformName missing here throws KeyNotFoundException at the lookup below,
    /// before any reply is written.
    /// </summary>
    public static readonly Dictionary<string, Func<IDictionary<string, string>, string>> Channels = new Dictionary<string, Func<IDictionary<string, string>, string>>
    {
        { "CYMEVIK", CymeVik.CymeVikPayInfo.PayVerify },
        { "ELLELIN", ElleLin.ElleLinPayInfo.PayVerify },
        { "ELMEVAN", ElmeVan.ElmeVanPayInfo.PayVerify },
        { "HUAWEI", HuaWei.VmallPayInfo.PayVerify },
        { "KUPAI", KupaiPayInfo.PayVerify },
        { "MU", MU.MuPayInfo.PayVerify },
        { "PPS", PPS.PPsPayInfo.PayVerify },
        { "PPTV", PPTV.PptvPayInfo.PayVerify },
        { "QQ", QQ.QQPayInfo.PayVerify },
        { "SYNOLIO", SynoLio.WNPayInfo.PayVerify },
        { "VELLAVAN", Vellavan.VellavanPayInfo.PayVerify },
        { "VELNELOR", VelneLor.VelneLorPayInfo.PayVerify },
        { "VELVARIA", VelvaRia.VelvaRiaPayInfo.PayVerify },
        { "VIVO", Vivo.VivoPayInfoNew.PayVerify },
        { "VIVONEW", Vivo.VivoPayInfoNew.PayVerify },
        { "YOUKU", YouKu.YouKuPayInfo.PayVerify },
        { "DALRAVEL", dalravel.DalravelPayInfo.PayVerify },
    };

    public bool IsReusable { get { return true; } }

    public void ProcessRequest(HttpContext context)
    {
        if (!ExChangeResultManager.IsLimitIp(MUTools.GetUserIp.GetRealIp()))
        {
            context.Response.StatusCode = 403;
            return;
        }
        // QueryString 和 Form 已由 ASP.NET 解码一次
        Dictionary<string, string> reqData = new Dictionary<string, string>();
        // When a name repeats within one collection, its values arrive joined by commas, as
        // NameValueCollection's indexer returns them.
        foreach (string key in context.Request.QueryString)
        {
            reqData[key] = context.Request.QueryString[key];
        }
        // Form fields are copied after the query string, so a field sent in both places keeps the
        // form value.
        foreach (string key in context.Request.Form)
        {
            reqData[key] = context.Request.Form[key];
        }
        context.Response.Write(Channels[new Config.ReadConfig().PlatformName](reqData));
    }
}
