/*
 * Drives ExChangeResultManager.VerifyOrder, the step that turns a paid order into a credit,
 * against the t_plat_chongzhi table and the charge server on 1001. Each test makes a fresh waiting
 * order with Site.NewOrder and passes VerifyOrder a PayInfo built by Paid. It then reads the
 * order's state column through State and the credit lines through Site.Credits. Together the tests
 * pin down four rules: a repeated or concurrent notice credits once, a new platform order on a
 * finished order gets its own order number, a refused notice leaves no credit, and the older array
 * entry credits too.
 */
using MySql.Data.MySqlClient;
using MUTools;
using Xunit;

public class ExchangeTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so these settings are applied again before every
    /// test.
    /// </summary>
    public ExchangeTests()
    {
        Site.Use("");
        Site.ChargeServer(1001);
    }

    static string State(string order)
    {
        return Site.Scalar("select state from t_plat_chongzhi where order_no=@o", new MySqlParameter("@o", order));
    }

    /// <summary>
    /// The platform order id is what tells one payment from another; passing the same one twice
    /// models a repeated notice.
    /// </summary>
    static PayInfo Paid(string order, string platOrder)
    {
        return new PayInfo { TmOrderId = order, DiSanFangOrderId = platOrder, Price = "6", ServerId = "1001", Uid = "" };
    }

    [Fact]
    public void APaidOrderIsCreditedOnce()
    {
        string order = Site.NewOrder("MUu200", "6", 1001);

        Assert.Equal("0", ExChangeResultManager.VerifyOrder(Paid(order, "P-" + order)));
        Assert.Equal("TRADE_SUCCESS", State(order));
        // A credit line holds the order, the user, the server, the price and the platform order,
        // separated by spaces.
        Assert.Equal(new[] { order + " MUu200 1001 6 P-" + order }, Site.Credits(order));

        // The repeat still answers "0", yet adds no second credit.
        Assert.Equal("0", ExChangeResultManager.VerifyOrder(Paid(order, "P-" + order)));
        Assert.Single(Site.Credits(order));
    }

    [Fact]
    public void TwoNoticesAtOnceCreditOnce()
    {
        string order = Site.NewOrder("MUu204", "6", 1001);
        // Parallel.For runs the two calls concurrently, so the single credit shows that the
        // duplicate check also holds when two notices race.
        System.Threading.Tasks.Parallel.For(0, 2, i => ExChangeResultManager.VerifyOrder(Paid(order, "P-" + order)));
        Assert.Single(Site.Credits(order));
    }

    [Fact]
    public void ASecondPaymentOnAFinishedOrderGetsANewOrder()
    {
        string order = Site.NewOrder("MUu201", "6", 1001);
        ExChangeResultManager.VerifyOrder(Paid(order, "P1-" + order));

        Assert.Equal("0", ExChangeResultManager.VerifyOrder(Paid(order, "P2-" + order)));

        // The second payment is found by its platform order id, because its order number is
        // assigned inside VerifyOrder.
        string second = Site.Scalar("select order_no from t_plat_chongzhi where plat_order_no=@p", new MySqlParameter("@p", "P2-" + order));
        Assert.NotEqual(order, second);
        Assert.Equal("TRADE_SUCCESS", State(second));
        Assert.Single(Site.Credits(second));
        Assert.Single(Site.Credits(order));
    }

    [Fact]
    public void ARefusalOfTheChargeServerStaysAsTheState()
    {
        string order = Site.NewOrder("MUu202", "6", 1001);
        // With a key the charge server refuses, VerifyOrder answers "1506" and keeps the server's
        // reply as the order state.
        Site.Set("ChongZhiKey", "not-the-charge-key");

        Assert.Equal("1506", ExChangeResultManager.VerifyOrder(Paid(order, "P-" + order)));
        Assert.Equal("sign error", State(order));
        Assert.Empty(Site.Credits(order));
    }

    [Fact]
    public void NoMoneyOrNoOrderIsRefused()
    {
        string order = Site.NewOrder("MUu203", "6", 1001);
        PayInfo free = Paid(order, "P-" + order);
        free.Price = "0";

        Assert.Equal("1506", ExChangeResultManager.VerifyOrder(free));
        // An order number with no row is refused with the same code as a zero price, and neither
        // changes the waiting order.
        Assert.Equal("1506", ExChangeResultManager.VerifyOrder(Paid("MU-no-such-order01001", "P")));
        Assert.Equal("WAIT_BUYER_PAY", State(order));
    }

    [Fact]
    public void TheOlderEntryCreditsToo()
    {
        string order = Site.NewOrder("MUu204", "6", 1001);

        // VerifyOrder_del takes the fields as an array in this order: order, server, user,
        // platform order, an empty field, and price.
        Assert.Equal("0", ExChangeResultManager.VerifyOrder_del(new[] { order, "1001", "MUu204", "P-" + order, "", "6" }));
        Assert.Equal("TRADE_SUCCESS", State(order));
        Assert.Single(Site.Credits(order));
    }
}
