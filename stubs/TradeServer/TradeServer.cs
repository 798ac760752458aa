// Stand-in for the trade server, the host that can't be had here: it speaks the library's own
// line protocol on 127.0.0.1 and keeps open orders, positions and history in memory. There is no
// market: prices are the request's own, and deviation, fill policy, trade type, placed type and
// close-by are carried but not acted on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using norvitia.mt5;

public sealed class TradeServer : IDisposable
{
    /// <summary>Set only by tests: carry out the next trade request, then drop the connection instead of replying.</summary>
    public volatile bool DropNextReply;
    public readonly Dictionary<long, OrderInternal> Open = new Dictionary<long, OrderInternal>();
    public readonly List<OrderInternal> History = new List<OrderInternal>();
    private readonly TcpListener listener;
    private long lastTicket;

    public TradeServer(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public static void Main(string[] args)
    {
        using (var server = new TradeServer(int.Parse(args[0])))
        {
            Console.WriteLine("Trade server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public void Dispose() => listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var reader = new StreamReader(client.GetStream());
            var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            lock (Open)
                Send(writer, new Packet { Orders = Open.Values.ToArray() });
            string line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                var p = Packet.Parse(line);
                lock (Open)
                {
                    if (p.Request == null)
                    {
                        Send(writer, new Packet
                        {
                            HistoryId = p.HistoryId,
                            Orders = History.Where(o => o.CloseTime >= p.From && o.CloseTime <= p.To).ToArray()
                        });
                        continue;
                    }
                    var replies = Trade(p.Request);
                    if (DropNextReply)
                    {
                        DropNextReply = false;
                        return;
                    }
                    foreach (var reply in replies)
                        Send(writer, reply);
                }
            }
        }
    }

    private static void Send(StreamWriter writer, Packet p)
    {
        p.Time = DateTime.UtcNow;
        writer.WriteLine(p.ToJson());
    }

    /// <summary>Carries out a request: the order's update, if any, comes before the reply.</summary>
    private List<Packet> Trade(TradeRequest r)
    {
        var replies = new List<Packet>();
        var result = new TradeResult { Status = Msg.REQUEST_REJECTED };
        OrderInternal o = null;
        if (r.Lots <= 0)
            result.Comment = "Invalid volume";
        else if (r.Action != TradeAction.Open && !Open.TryGetValue(r.Ticket, out o))
            result.Comment = "Unknown ticket";
        else
        {
            var now = DateTime.UtcNow;
            var update = new OrderUpdate();
            var type = o?.Type ?? r.Type;
            bool position = type == OrderType.Buy || type == OrderType.Sell;
            if (r.Action == TradeAction.Open)
            {
                o = new OrderInternal
                {
                    TicketNumber = ++lastTicket, State = position ? OrderState.Filled : OrderState.Placed,
                    Symbol = r.Symbol, Type = r.Type, Lots = r.Lots, OpenPrice = r.Price, StopLoss = r.StopLoss,
                    TakeProfit = r.TakeProfit, StopLimitPrice = r.StopLimit, ExpirationTime = r.Expiration?.DateTime ?? default,
                    ExpertId = r.ExpertId, Comment = r.Comment, OpenTime = now
                };
                Open[o.TicketNumber] = o;
            }
            else if (r.Action == TradeAction.Modify)
            {
                o.StopLoss = r.StopLoss;
                o.TakeProfit = r.TakeProfit;
                if (!position)
                {
                    o.OpenPrice = r.Price;
                    o.StopLimitPrice = r.StopLimit;
                    o.ExpirationTime = r.Expiration?.DateTime ?? default;
                }
            }
            else if (position)
            {
                double lots = Math.Min(r.Lots, o.Lots);
                update.Deal = new DealInternal
                {
                    PositionTicket = o.TicketNumber, Symbol = o.Symbol, Type = r.Type, Lots = lots, Price = r.Price,
                    Time = now, ExpertId = r.ExpertId, Comment = r.Comment
                };
                update.OppositeDeal = new DealInternal
                {
                    PositionTicket = o.TicketNumber, Symbol = o.Symbol, Type = o.Type, Lots = lots, Price = o.OpenPrice,
                    Time = o.OpenTime, ExpertId = o.ExpertId, Comment = o.Comment
                };
                o.Lots -= lots;
                if (o.Lots < 1e-8)
                    Remove(o, now);
            }
            else
            {
                o.State = OrderState.Cancelled;
                Remove(o, now);
            }
            update.OrderInternal = o;
            replies.Add(new Packet { Update = update });
            result = new TradeResult { Status = Msg.REQUEST_EXECUTED, TicketNumber = o.TicketNumber };
        }
        replies.Add(new Packet { Progress = new OrderProgress { TradeRequest = r, TradeResult = result } });
        return replies;
    }

    private void Remove(OrderInternal o, DateTime now)
    {
        o.CloseTime = now;
        Open.Remove(o.TicketNumber);
        History.Add(o);
    }
}
