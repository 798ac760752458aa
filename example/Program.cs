// Every job of the library against a running trade server: dotnet run --project example -- HOST PORT
using System;
using System.IO;
using System.Threading.Tasks;
using norvitia.mt5;
using norvitia.mt5.Struct;

public static class Program
{
    public static async Task Main(string[] args)
    {
        // args[0] is the host and args[1] the port, and both are required. ConnectAsync returns
        // only after the server's first line has delivered the open orders.
        var api = new MT5API(args[0], int.Parse(args[1]));
        await api.ConnectAsync();
        var client = new OrderClientSafeAsync(api);

        var buy = await client.OrderSendAsync("EURUSD", 1, 1.1, OrderType.Buy);
        Print("Market order placed", buy);
        var limit = await client.OrderSendAsync("EURUSD", 0.5, 1.05, OrderType.BuyLimit);
        Print("Pending order placed", limit);
        // Only stop loss and take profit change; the other arguments repeat what the send
        // returned.
        await client.OrderModifyAsync(buy.Ticket, "EURUSD", buy.Lots, buy.OpenPrice, buy.OrderType, 1.05, 1.2);
        Console.WriteLine("Modified ticket {0}: stop loss 1.05, take profit 1.2", buy.Ticket);
        // A Sell closes the 1-lot Buy in two steps, 0.4 and then the remaining 0.6, on the same
        // ticket.
        Print("Closed part", await client.OrderCloseAsync(buy.Ticket, "EURUSD", 1.15, 0.4, OrderType.Sell));
        Print("Closed the rest", await client.OrderCloseAsync(buy.Ticket, "EURUSD", 1.16, 0.6, OrderType.Sell));
        await client.OrderDeleteAsync(limit.Ticket, limit.OrderType, "EURUSD", limit.Lots, limit.OpenPrice);
        Console.WriteLine("Deleted pending order {0}", limit.Ticket);
        api.Disconnect();

        // This is one server entry whose single address is the host:port just traded on.
        var server = new Server
        {
            ServerInfo = new ServerInfo { ServerName = "Demo" },
            Accesses = new[] { new Access { AccessRec = new AccessRec { Name = "Main" }, Addresses = new[] { new AddressRec { Address = args[0] + ":" + args[1] } } } }
        };
        new ServersDatSaver().Save("servers.dat", new[] { server }, new DatHeader { Id = 503 });
        Console.WriteLine("Wrote servers.dat, {0} bytes", new FileInfo("servers.dat").Length);
    }

    private static void Print(string what, Order o) =>
        Console.WriteLine("{0}: ticket {1}, {2} {3} lots {4} at {5}", what, o.Ticket, o.OrderType, o.Lots, o.Symbol, o.OpenPrice);
}
