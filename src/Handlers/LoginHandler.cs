/*
 * Routes a login request to the verifier chosen by the PlatformName setting. Each entry maps a
 * platform name to a function that turns the raw request body into the bytes sent back. When
 * GetUserIp.AllowLogin refuses the caller, the body is never read and the reply is the failure
 * result built for uid "-1". A null reply writes nothing, which leaves the response empty.
 */
using System;
using System.Collections.Generic;
using System.Web;

/// <summary>
/// Login.ashx: 请求体为渠道SDK的登录信息(JSON), 按 PlatformName 交给渠道的登录验证
/// </summary>
public class LoginHandler : IHttpHandler
{
    /// <summary>
    /// This static table is shared by all requests and only read after initialization. Lookups are
    /// case-sensitive, so PlatformName must match a key exactly. Two keys lead to the same
    /// verifier.
    /// </summary>
    public static readonly Dictionary<string, Func<byte[], byte[]>> Channels = new Dictionary<string, Func<byte[], byte[]>>
    {
        { "ANZHI", AnZhi.AnZhiVerify.LoginVerify },
        { "BD", BD.BdVerify.LoginVerify },
        { "CYMEVIK", CymeVik.CymeVikVerify.LoginVerify },
        { "ELLELIN", ElleLin.ElleLinVerify.LoginVerify },
        { "ELMEVAN", ElmeVan.ElmeVanVerify.LoginVerify },
        { "JL", EltaRia.EltaRiaVerify.LoginVerify },
        { "HUAWEI", HuaWei.VmallVerify.LoginVerify },
        { "ITAPK", ITAPK.ITAPKVerify.LoginVerify },
        { "KUGOU", KuGou.KuGouVerify.LoginVerify },
        { "LIANXIANG", LianXiang.LianXiangVerify.LoginVerify },
        { "MU", MU.MuVerify.LoginVerify },
        { "OPPO", OPPO.OPPOVerify.LoginVerify },
        { "PPS", PpsUserVerify.LoginVerify },
        { "QQ", QQ.QQVerify.LoginVerify },
        { "SYNOLIO", SynoLio.WNuserVerify.LoginVerify },
        { "VELLAVAN", Vellavan.VellavanVerify.LoginVerify },
        { "VELNELOR", VelneLor.VelneLorVerify.LoginVerify },
        { "VIVO", Vivo.VivoVerify.LoginVerify },
        { "VIVONEW", Vivo.VivoVerify.LoginVerify },
        { "YINGYONGHUI", YingYongHui.YyhUserVerify.LoginVerify },
        { "YOUKU", YouKu.YouKuVerify.LoginVerify },
        { "YOUYOU", Youyou.yyUserVerify.LoginVerify },
        { "DALRAVEL", dalravel.DalravelVerify.LoginVerify },
    };

    public bool IsReusable { get { return true; } }

    public void ProcessRequest(HttpContext context)
    {
        // The conditional runs only the chosen branch. A PlatformName missing from the table
        // throws KeyNotFoundException, and a null PlatformName throws ArgumentNullException.
        byte[] answer = MUTools.GetUserIp.AllowLogin()
            ? Channels[new Config.ReadConfig().PlatformName](context.Request.BinaryRead(context.Request.ContentLength))
            : VerifySIDManager.GetServerReturnData1("-1");
        if (answer != null)
        {
            context.Response.BinaryWrite(answer);
        }
    }
}
