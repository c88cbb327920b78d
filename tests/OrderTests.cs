/*
 * Checks the plain MU order path. GetOrderHandler takes a request signed with the game key, saves
 * a waiting row in t_plat_chongzhi and answers ServerGetOrderData signed with MD5Key. A request
 * with a wrong key, an unsafe user name or no money is answered with "-2".
 */
using System.Text;
using MySql.Data.MySqlClient;
using Server.Data;
using Server.Tools;
using Xunit;

public class OrderTests
{
    public OrderTests()
    {
        // This runs before every test, so each test starts from the settings for an empty channel
        // name.
        Site.Use("");
    }

    [Fact]
    public void ASignedRequestSavesTheOrderAndAnswersSignedOrderData()
    {
        byte[] answer = Site.Call(new GetOrderHandler(), body: Site.OrderRequest("MUu100", "6", 1001));

        ServerGetOrderData data = DataHelper.BytesToObject<ServerGetOrderData>(answer, 0, answer.Length);
        Assert.StartsWith("MU", data.strExchangeOrder);
        // For this request the order number begins with MU and ends with 601001.
        Assert.EndsWith("601001", data.strExchangeOrder);
        Assert.Equal("MUu100", data.strExtParam);
        // The MD5 covers order number, extra parameter and time, followed by MD5Key.
        Assert.Equal(MD5Helper.get_md5_string(data.strExchangeOrder + data.strExtParam + data.lTime + Site.Setting("MD5Key")), data.strMD5);
        MySqlParameter order = new MySqlParameter("@o", data.strExchangeOrder);
        Assert.Equal("WAIT_BUYER_PAY", Site.Scalar("select state from t_plat_chongzhi where order_no=@o", order));
        Assert.Equal("MUu100|6|1001|127.0.0.1", Site.Scalar("select concat_ws('|', userid, pre_amount, serverid, Ip) from t_plat_chongzhi where order_no=@o", new MySqlParameter("@o", data.strExchangeOrder)));
    }

    [Theory]
    [InlineData("MUu100", "6", "wrong-key")]
    [InlineData("MU<u100>", "6", null)]
    [InlineData("MUu100", "0", null)]
    public void ABadRequestAnswersMinusTwo(string user, string money, string key)
    {
        byte[] answer = Site.Call(new GetOrderHandler(), body: Site.OrderRequest(user, money, 1001, key));
        Assert.Equal("-2", Encoding.UTF8.GetString(answer));
    }

    [Fact]
    public void AGameKeyOfNoneLetsNoUnsignedRequestIn()
    {
        // A game key of "none" still refuses a request signed with a wrong key.
        Site.Set("MD5Key", "none");
        byte[] answer = Site.Call(new GetOrderHandler(), body: Site.OrderRequest("MUu100", "6", 1001, "wrong-key"));
        Assert.Equal("-2", Encoding.UTF8.GetString(answer));
    }
}
