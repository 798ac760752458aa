/*
 * Runs OrderClientSafeAsync against the in-memory TradeServer and checks each result against the
 * server's Open and History. xUnit builds a new instance per test, so every test gets its own
 * server on a free port (0 lets the system choose it and Port reads it back), a connected MT5API
 * and a fresh client. Dispose tears both down afterwards. The loss tests make replies go missing
 * by setting api.TradeTimeout to 0 or server.DropNextReply, then check that each trade still
 * happened exactly once.
 */
using System;
using System.Threading.Tasks;
using norvitia.mt5;
using Xunit;

public sealed class OrderClientSafeAsyncTests : IDisposable
{
    private readonly TradeServer server = new TradeServer(0);
    private readonly MT5API api;
    private readonly OrderClientSafeAsync client;

    public OrderClientSafeAsyncTests()
    {
        api = new MT5API("127.0.0.1", server.Port);
        // Constructors cannot await, so Wait blocks until the welcome line has arrived.
        api.ConnectAsync().Wait();
        client = new OrderClientSafeAsync(api) { TradeTimeoutSafe = 5000, LateReplyGraceMs = 300 };
    }

    public void Dispose()
    {
        api.Disconnect();
        server.Dispose();
    }

    [Fact]
    public async Task SendPlacesMarketAndPendingOrders()
    {
        var buy = await client.OrderSendAsync("EURUSD", 1, 1.1, OrderType.Buy, sl: 1.05, tp: 1.2, comment: "c");
        var limit = await client.OrderSendAsync("EURUSD", 2, 1.0, OrderType.BuyLimit);
        Assert.Equal(OrderType.Buy, buy.OrderType);
        Assert.Equal(1.05, buy.StopLoss);
        Assert.Equal(2, limit.Lots);
        Assert.Equal(OrderState.Filled, server.Open[buy.Ticket].State);
        Assert.Equal(OrderState.Placed, server.Open[limit.Ticket].State);
    }

    [Fact]
    public async Task CloseTakesPartOfAPositionThenTheRest()
    {
        var buy = await client.OrderSendAsync("EURUSD", 1, 1.1, OrderType.Buy);
        var part = await client.OrderCloseAsync(buy.Ticket, "EURUSD", 1.2, 0.4, OrderType.Sell);
        // When the reply arrives, the result is the closed part: 0.4 lots at the 1.1 opening
        // price.
        Assert.Equal(0.4, part.Lots);
        Assert.Equal(1.1, part.OpenPrice);
        Assert.Equal(0.6, server.Open[buy.Ticket].Lots, 8);
        var rest = await client.OrderCloseAsync(buy.Ticket, "EURUSD", 1.2, 0.6, OrderType.Sell);
        Assert.Equal(0.6, rest.Lots, 8);
        Assert.Empty(server.Open);
        // The two partial closes leave a single History entry, added only once the remaining lots
        // drop under 1e-8.
        Assert.Single(server.History);
    }

    [Fact]
    public async Task ModifyMovesStopsPriceAndExpiration()
    {
        var stop = await client.OrderSendAsync("EURUSD", 1, 1.3, OrderType.BuyStopLimit, stoplimit: 1.29);
        var expiration = new Expiration { DateTime = new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc) };
        await client.OrderModifyAsync(stop.Ticket, "EURUSD", 1, 1.35, OrderType.BuyStopLimit, 1.2, 1.5,
            stoplimit: 1.34, expiration: expiration);
        var o = server.Open[stop.Ticket];
        Assert.Equal((1.35, 1.2, 1.5, 1.34), (o.OpenPrice, o.StopLoss, o.TakeProfit, o.StopLimitPrice));
        Assert.Equal(expiration.DateTime, o.ExpirationTime);
    }

    [Fact]
    public async Task DeleteCancelsAPendingOrder()
    {
        var stop = await client.OrderSendAsync("EURUSD", 1, 1.0, OrderType.SellStop);
        await client.OrderDeleteAsync(stop.Ticket, OrderType.SellStop, "EURUSD", 1, 1.0);
        Assert.Empty(server.Open);
        Assert.Equal(OrderState.Cancelled, server.History[0].State);
    }

    [Fact]
    public async Task LostSendAndCloseRepliesAreConfirmedWithoutATradeTwice()
    {
        api.TradeTimeout = 0;
        var first = await client.OrderSendAsync("EURUSD", 1, 1.1, OrderType.Buy);
        api.TradeTimeout = 1000;
        // The stub carries out the trade and then closes the connection without replying. Two open
        // positions afterwards mean the Sell was not placed twice.
        server.DropNextReply = true;
        var second = await client.OrderSendAsync("EURUSD", 1, 1.1, OrderType.Sell);
        Assert.Equal(2, server.Open.Count);
        Assert.Equal(OrderType.Sell, second.OrderType);

        server.DropNextReply = true;
        var remaining = await client.OrderCloseAsync(first.Ticket, "EURUSD", 1.2, 0.4, OrderType.Sell);
        // With the reply lost, the result is the position as it remains, 0.6 lots, unlike the
        // 0.4-lot closed part that a delivered reply gives.
        Assert.Equal(0.6, remaining.Lots, 8);
        Assert.Equal(0.6, server.Open[first.Ticket].Lots, 8);
        api.TradeTimeout = 0;
        // A full close with TradeTimeout 0 still returns the closed ticket with its close time
        // set. History holds only this one, since the first position keeps 0.6 open.
        var closed = await client.OrderCloseAsync(second.Ticket, "EURUSD", 1.0, 1, OrderType.Buy);
        Assert.Equal(second.Ticket, closed.Ticket);
        Assert.NotEqual(default, closed.CloseTime);
        Assert.Single(server.History);
    }

    [Fact]
    public async Task LostModifyAndDeleteRepliesAreConfirmed()
    {
        var limit = await client.OrderSendAsync("EURUSD", 1, 1.0, OrderType.SellLimit);
        api.TradeTimeout = 0;
        await client.OrderModifyAsync(limit.Ticket, "EURUSD", 1, 1.1, OrderType.SellLimit, 1.2, 0.9);
        Assert.Equal(0.9, server.Open[limit.Ticket].TakeProfit);
        api.TradeTimeout = 1000;
        server.DropNextReply = true;
        await client.OrderDeleteAsync(limit.Ticket, OrderType.SellLimit, "EURUSD", 1, 1.1);
        Assert.Empty(server.Open);
    }

    [Fact]
    public async Task RejectedRequestsSurfaceAsServerException()
    {
        await Assert.ThrowsAsync<ServerException>(() => client.OrderSendAsync("EURUSD", 0, 1.1, OrderType.Buy));
        // Ticket 99 is never issued. The stub's comment reaches the message after the status.
        var e = await Assert.ThrowsAsync<ServerException>(() => client.OrderCloseAsync(99, "EURUSD", 1.1, 1, OrderType.Sell));
        Assert.Contains("Unknown ticket", e.Message);
        await Assert.ThrowsAsync<ServerException>(() => client.OrderDeleteAsync(99, OrderType.BuyLimit, "EURUSD", 1, 1.1));
        await Assert.ThrowsAsync<ServerException>(() => client.OrderModifyAsync(99, "EURUSD", 1, 1.1, OrderType.Buy, 1, 2));
    }

    [Fact]
    public async Task AnOrderThatNeverShowsUpTimesOut()
    {
        api.TradeTimeout = 0;
        client.TradeTimeoutSafe = 1000;
        // The server rejects zero lots, so no order ever shows up. With TradeTimeout 0, the test
        // expects the client's 1000 ms limit to end the call in a TimeoutException or a subclass.
        await Assert.ThrowsAnyAsync<TimeoutException>(() => client.OrderSendAsync("EURUSD", 0, 1.1, OrderType.Buy));
        Assert.Empty(server.Open);
    }

    [Fact]
    public async Task ModifyOfAVanishedTicketStops()
    {
        api.TradeTimeout = 0;
        // A modify of a ticket the server does not know ends in InvalidOperationException rather
        // than a timeout.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => client.OrderModifyAsync(99, "EURUSD", 1, 1.1, OrderType.Buy, 1, 2));
    }
}
