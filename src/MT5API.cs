/*
 * Talks to the trade server over one TCP connection, one JSON packet per line each way.
 * ConnectAsync opens the socket, starts ReadAsync in the background and returns once the first
 * line has filled openOrders. The read loop then refreshes the server clock from every line,
 * completes history requests by id, keeps openOrders in step with updates and passes updates and
 * progress to the registered handlers. Trade calls and history downloads take their ids from one
 * counter, write through Send and wait for the reply. Disconnect and the end of the read loop race
 * to clear tcp; only the winner disposes it and raises OnConnectProgress.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace norvitia.mt5
{
    public delegate void OnOrderProgress(MT5API sender, OrderProgress progress);
    public delegate void OnOrderUpdate(MT5API sender, OrderUpdate update);
    public delegate void OnConnectProgress(MT5API sender, ConnectEventArgs args);

    /// <summary>
    /// Exception stays null after Disconnect and when the server closes the connection cleanly; it
    /// holds the error only when the read loop failed.
    /// </summary>
    public class ConnectEventArgs
    {
        public ConnectProgress Progress;
        public Exception Exception;
    }

    public class OrderHistory
    {
        public Order[] Orders;
    }

    /// <summary>
    /// Open orders and positions by ticket, as the server last reported them.
    /// </summary>
    public class OpenOrders
    {
        internal readonly ConcurrentDictionary<long, Order> byTicket = new ConcurrentDictionary<long, Order>();
    }

    internal static class api
    {
        internal const string TRADE_TIMEOUT = "Trade timeout";
    }

    /// <summary>
    /// Client of the trade server: one JSON packet a line over TCP.
    /// </summary>
    public class MT5API
    {
        private readonly string host;
        private readonly int port;
        private TcpClient tcp;
        /// <summary>
        /// Server time minus local UTC, refreshed by every incoming line: a server 5 seconds ahead
        /// gives +5 s, and ServerTime adds that to the local clock.
        /// </summary>
        private TimeSpan serverClock;
        /// <summary>
        /// One counter serves both history ids and trade request ids, so no two requests share an
        /// id; the first id is 1, which keeps 0 free to mean a line that is no history reply.
        /// </summary>
        private int lastRequestId;
        private readonly ConcurrentDictionary<int, TaskCompletionSource<OrderInternal[]>> histories =
            new ConcurrentDictionary<int, TaskCompletionSource<OrderInternal[]>>();
        internal readonly OpenOrders openOrders = new OpenOrders();
        /// <summary>
        /// Used as sets: the handler is the key and the byte is ignored, so a handler stored twice
        /// is called once, and enumerating Keys is safe while handlers are added or removed.
        /// </summary>
        internal readonly ConcurrentDictionary<OnOrderProgress, byte> onOrderProgressDelegates = new ConcurrentDictionary<OnOrderProgress, byte>();
        internal readonly ConcurrentDictionary<OnOrderUpdate, byte> onOrderUpdateDelegates = new ConcurrentDictionary<OnOrderUpdate, byte>();

        public event OnConnectProgress OnConnectProgress;

        /// <summary>Milliseconds a trade call waits for the server's reply.</summary>
        public int TradeTimeout { get; set; } = 30000;
        public int DownloadOrderHistoryTimeout { get; set; } = 30000;

        public MT5API(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        public bool Connected => Volatile.Read(ref tcp) != null;

        public DateTime ServerTime => DateTime.UtcNow + serverClock;

        /// <summary>Connects and returns once the server has sent its time and the open orders.</summary>
        public async Task ConnectAsync()
        {
            var c = new TcpClient();
            // Continuations run asynchronously, so the caller's code after ConnectAsync does not
            // run on the read loop, and stall it, when SetResult is called there.
            var welcome = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                await c.ConnectAsync(host, port).ConfigureAwait(false);
            }
            catch (SocketException x)
            {
                c.Dispose();
                throw new ConnectException(x.Message);
            }
            Volatile.Write(ref tcp, c);
            _ = ReadAsync(c, welcome);
            // If the connection ends before the first line arrives, the read loop faults this with
            // ConnectException, which ConnectAsync then throws.
            await welcome.Task.ConfigureAwait(false);
        }

        public void Disconnect()
        {
            // Exchange lets only one caller dispose the client and raise the event. A second
            // Disconnect, or the read loop ending afterwards, finds tcp already null and does
            // nothing more.
            var c = Interlocked.Exchange(ref tcp, null);
            if (c == null)
                return;
            c.Dispose();
            OnConnectProgress?.Invoke(this, new ConnectEventArgs { Progress = ConnectProgress.Disconnect });
        }

        private async Task ReadAsync(TcpClient c, TaskCompletionSource<bool> welcome)
        {
            Exception error = null;
            try
            {
                var reader = new StreamReader(c.GetStream());
                string line;
                // ReadLineAsync gives null when the server closes the stream. Any error, including
                // a malformed line or a throwing handler, lands in the catch and ends the loop the
                // same way.
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    var p = Packet.Parse(line);
                    serverClock = p.Time - DateTime.UtcNow;
                    // Whatever the first line holds, it is taken as the welcome. Its Orders must
                    // not be null, or the foreach throws and the connection ends. Each later line
                    // is handled as one kind only: history reply, update or progress, in that
                    // order.
                    if (!welcome.Task.IsCompleted)
                    {
                        openOrders.byTicket.Clear();
                        foreach (var o in p.Orders)
                            openOrders.byTicket[o.TicketNumber] = new Order(o, this);
                        welcome.SetResult(true);
                    }
                    else if (p.HistoryId != 0 && histories.TryGetValue(p.HistoryId, out var history))
                        history.TrySetResult(p.Orders);
                    else if (p.Update != null)
                    {
                        // The open list changes before the handlers hear of it.
                        var o = p.Update.OrderInternal;
                        // A close time removes the ticket. Otherwise the entry is added or
                        // replaced, so after a partial close it holds the remaining lots. An
                        // update without OrderInternal leaves the list alone but still reaches the
                        // handlers.
                        if (o != null && o.CloseTime != default)
                            openOrders.byTicket.TryRemove(o.TicketNumber, out _);
                        else if (o != null)
                            openOrders.byTicket[o.TicketNumber] = new Order(o, this);
                        // Handlers run one after another on the read loop, and no line is read
                        // while one runs.
                        foreach (var handler in onOrderUpdateDelegates.Keys)
                            handler(this, p.Update);
                    }
                    else if (p.Progress != null)
                        foreach (var handler in onOrderProgressDelegates.Keys)
                            handler(this, p.Progress);
                }
            }
            catch (Exception x)
            {
                error = x;
            }
            welcome.TrySetException(new ConnectException(error?.Message ?? "Connection closed"));
            // Only a loop whose client is still current clears tcp. If Disconnect got there first,
            // this returns without disposing the client or raising the event a second time.
            if (Interlocked.CompareExchange(ref tcp, null, c) != c)
                return;
            c.Dispose();
            OnConnectProgress?.Invoke(this, new ConnectEventArgs { Progress = ConnectProgress.Disconnect, Exception = error });
        }

        /// <summary>Sends a packet; on a dead connection disposes the waiter and throws ConnectException.</summary>
        private void Send(Packet p, IDisposable waiter)
        {
            var line = Encoding.UTF8.GetBytes(p.ToJson() + "\n");
            var c = Volatile.Read(ref tcp);
            try
            {
                if (c == null)
                    throw new IOException("Not connected");
                // Locking the client keeps lines from concurrent callers from interleaving. A
                // client disposed in between makes Write throw, and that becomes ConnectException
                // below.
                lock (c)
                    c.GetStream().Write(line, 0, line.Length);
            }
            catch (Exception x)
            {
                // The waiter is disposed before the throw, because its request never reached the
                // server. History downloads pass null and clean up in their own finally.
                waiter?.Dispose();
                throw new ConnectException(x.Message);
            }
        }

        /// <summary>
        /// Closed and cancelled orders whose close time lies between from and to, of one symbol unless it is null,
        /// sorted by open time (the one sort there is), oldest first when ascending.
        /// </summary>
        public async Task<OrderHistory> DownloadOrderHistoryAsync(DateTime from, DateTime to, OrderSort sort,
            bool ascending, string symbol, CancellationToken ct)
        {
            var id = Interlocked.Increment(ref lastRequestId);
            var tcs = new TaskCompletionSource<OrderInternal[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            histories[id] = tcs;
            try
            {
                // The token is what ends a wait for a reply that never arrives. With a token
                // already cancelled, tcs is cancelled at once, the packet is still sent, and the
                // await throws TaskCanceledException.
                using (ct.Register(() => tcs.TrySetCanceled(ct)))
                {
                    Send(new Packet { HistoryId = id, From = from, To = to }, null);
                    // The server filters only by close time, so the symbol is filtered here.
                    // OrderBy keeps the server's order among orders with equal open times.
                    var orders = (await tcs.Task.ConfigureAwait(false)).Select(o => new Order(o, this))
                        .Where(o => symbol == null || o.Symbol == symbol);
                    return new OrderHistory
                    {
                        Orders = (ascending ? orders.OrderBy(o => o.OpenTime) : orders.OrderByDescending(o => o.OpenTime)).ToArray()
                    };
                }
            }
            finally
            {
                // The entry is removed on every outcome, so a reply arriving after cancellation or
                // a failed Send finds no entry, and the read loop drops it.
                histories.TryRemove(id, out _);
            }
        }

        public Task<Order> OrderSendAsyncTask(string symbol, double lots, double price, OrderType type, double sl, double tp,
            ulong deviation, string comment, long expertId, FillPolicy fillPolicy, TradeType tradeType, double stoplimit,
            Expiration expiration, long closeByTicket, PlacedType placedType)
        {
            var r = new TradeRequest
            {
                RequestId = Interlocked.Increment(ref lastRequestId), Action = TradeAction.Open, Symbol = symbol,
                Lots = lots, Price = price, Type = type, StopLoss = sl, TakeProfit = tp, Deviation = deviation,
                Comment = comment, ExpertId = expertId, FillPolicy = fillPolicy, TradeType = tradeType,
                StopLimit = stoplimit, Expiration = expiration, CloseByTicket = closeByTicket, PlacedType = placedType
            };
            // Market orders too: the server answers with the ticket and the order's update.
            var waiter = new PendingOpenWaiterAsync(this, r.RequestId, TradeTimeout);
            // When the write fails, Send throws ConnectException straight out of this method
            // rather than as a faulted task.
            Send(new Packet { Request = r }, waiter);
            return waiter.WaitAsync();
        }

        /// <summary>Closes a position, or deletes a pending order when type is a pending type.</summary>
        public Task<Order> OrderCloseAsyncTask(long ticket, string symbol, double price, double lots, OrderType type,
            ulong deviation, FillPolicy fillPolicy, long expertId, string comment, long closeByTicket, PlacedType placedType)
        {
            var r = new TradeRequest
            {
                RequestId = Interlocked.Increment(ref lastRequestId), Action = TradeAction.Close, Ticket = ticket,
                Symbol = symbol, Price = price, Lots = lots, Type = type, Deviation = deviation, FillPolicy = fillPolicy,
                ExpertId = expertId, Comment = comment, CloseByTicket = closeByTicket, PlacedType = placedType
            };
            // Buy and Sell close a position as a market request; the other six types delete a
            // pending order.
            if (type == OrderType.Buy || type == OrderType.Sell)
            {
                var market = new MarketCloseWaiterAsync(this, r.RequestId, TradeTimeout, ticket,
                    openOrders.byTicket.TryGetValue(ticket, out var position) && lots >= position.Lots);
                Send(new Packet { Request = r }, market);
                return market.WaitAsync();
            }
            var pending = new PendingCloseWaiterAsync(this, r.RequestId, TradeTimeout, ticket);
            Send(new Packet { Request = r }, pending);
            return pending.WaitAsync();
        }

        public Task OrderModifyAsyncTask(long ticket, string symbol, double lots, double price, OrderType type, double sl,
            double tp, long expertId, double stoplimit, Expiration expiration, string comment)
        {
            var r = new TradeRequest
            {
                RequestId = Interlocked.Increment(ref lastRequestId), Action = TradeAction.Modify, Ticket = ticket,
                Symbol = symbol, Lots = lots, Price = price, Type = type, StopLoss = sl, TakeProfit = tp,
                ExpertId = expertId, StopLimit = stoplimit, Expiration = expiration, Comment = comment
            };
            var waiter = new ModifyWaiterAsync(this, r.RequestId, TradeTimeout);
            Send(new Packet { Request = r }, waiter);
            return waiter.WaitAsync();
        }
    }
}
