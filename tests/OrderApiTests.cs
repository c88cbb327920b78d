/*
 * Checks the order handler for channels that also place each order through the channel's own API.
 * Order posts a signed order request for the channel's user u1001, for 6 yuan on server 1001.
 * Signed decodes the answer and checks its MD5, taken over order number, extra parameter, time and
 * MD5Key. A wrong channel key makes the handler answer "-2" instead of order data.
 */
using System.Text;
using Server.Data;
using Server.Tools;
using Xunit;

public class OrderApiTests
{
    static byte[] Order(string channel)
    {
        return Site.Call(new GetOrderHandler(), body: Site.OrderRequest(channel + "u1001", "6", 1001));
    }

    static ServerGetOrderData Signed(byte[] answer)
    {
        // The answer bytes are read whole as one ServerGetOrderData.
        ServerGetOrderData data = DataHelper.BytesToObject<ServerGetOrderData>(answer, 0, answer.Length);
        Assert.Equal(MD5Helper.get_md5_string(data.strExchangeOrder + data.strExtParam + data.lTime + Site.Setting("MD5Key")), data.strMD5);
        return data;
    }

    [Theory]
    [InlineData("VIVO")]
    [InlineData("VIVONEW")]
    public void VivoAnswersItsOrderNumberAndSignature(string channel)
    {
        Site.Use(channel);
        ServerGetOrderData data = Signed(Order(channel));
        // Vivo's order number is V followed by 20 digits, and its extra parameter is 32 lowercase
        // hex digits.
        Assert.Matches("^V[0-9]{20}$", data.strExchangeOrder);
        Assert.Matches("^[0-9a-f]{32}$", data.strExtParam);

        Site.Set("SecretKey", "not-the-channel-key");
        Assert.Equal("-2", Encoding.UTF8.GetString(Order(channel)));
    }

    [Fact]
    public void JlTakesTheRsaSignedOrder()
    {
        Site.Use("JL");
        ServerGetOrderData data = Signed(Order("JL"));
        Assert.StartsWith("JL", data.strExchangeOrder);
        Assert.Matches("^20[0-9]{12}$", data.strExtParam);
        // The order is saved as waiting for payment before any notice arrives.
        Assert.Equal("WAIT_BUYER_PAY", PayTests.State(data.strExchangeOrder));

        // Signing with the private key of the test pair instead makes the handler answer "-2".
        Site.Set("PrivateKey", Site.RsaKeys()[0]);
        Assert.Equal("-2", Encoding.UTF8.GetString(Order("JL")));
    }

    [Theory]
    [InlineData("VIVO")]
    [InlineData("VIVONEW")]
    [InlineData("JL")]
    public void TheTitleCountsTenDiamondsAYuan(string channel)
    {
        Site.Use(channel);
        Site.Set("PayUrl", "http://127.0.0.1:8801/order");
        // The listener answers every request with a fixed success reply and keeps each request
        // body.
        using (Site.Listener api = new Site.Listener(request => "{\"respCode\":200,\"vivoSignature\":\"s\",\"vivoOrder\":\"o\",\"accessKey\":\"a\",\"orderNumber\":\"n\",\"status\":\"200010000\"}"))
        {
            Order(channel);
            // Exactly one request reaches the channel, and its title counts 10 diamonds a yuan: 6
            // yuan gives 60钻石.
            Assert.Contains("60钻石", Assert.Single(api.Bodies));
        }
    }
}
