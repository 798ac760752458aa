using System;
using System.Text.Json;

namespace norvitia.mt5
{
    public class Expiration
    {
        public DateTime DateTime;
    }

    /// <summary>
    /// A trade request as it is sent to the server; every parameter of the trade call travels.
    /// </summary>
    public class TradeRequest
    {
        public int RequestId;
        public TradeAction Action;
        public long Ticket;
        public string Symbol;
        public double Lots;
        public double Price;
        public OrderType Type;
        public double StopLoss;
        public double TakeProfit;
        public ulong Deviation;
        public string Comment;
        public long ExpertId;
        public FillPolicy FillPolicy;
        public TradeType TradeType;
        public double StopLimit;
        public Expiration Expiration;
        public long CloseByTicket;
        public PlacedType PlacedType;
    }

    public class TradeResult
    {
        public Msg Status;
        public string Comment;
        public long TicketNumber;
    }

    /// <summary>
    /// The server's reply to a trade request.
    /// </summary>
    public class OrderProgress
    {
        public TradeRequest TradeRequest;
        public TradeResult TradeResult;
    }

    /// <summary>
    /// An order or position as the server keeps it; a close time means it has left the open list.
    /// </summary>
    public class OrderInternal
    {
        public long TicketNumber;
        public OrderState State;
        public string Symbol;
        public OrderType Type;
        public double Lots;
        public double OpenPrice;
        public double StopLoss;
        public double TakeProfit;
        public double StopLimitPrice;
        public DateTime ExpirationTime;
        public long ExpertId;
        public string Comment;
        public DateTime OpenTime;
        public DateTime CloseTime;
    }

    public class DealInternal
    {
        public long PositionTicket;
        public string Symbol;
        public OrderType Type;
        public double Lots;
        public double Price;
        public DateTime Time;
        public long ExpertId;
        public string Comment;
    }

    /// <summary>
    /// A change of an order or position; a close carries its deal and the position's opening deal.
    /// </summary>
    public class OrderUpdate
    {
        public DealInternal Deal;
        public DealInternal OppositeDeal;
        public OrderInternal OrderInternal;
    }

    /// <summary>
    /// One line of the connection, either way: the server's time and what the line carries.
    /// The first line from the server carries the open orders in Orders; a history reply carries
    /// the orders with the HistoryId of its request.
    /// </summary>
    public class Packet
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        public DateTime Time;
        public OrderInternal[] Orders;
        public int HistoryId;
        public DateTime From;
        public DateTime To;
        public TradeRequest Request;
        public OrderProgress Progress;
        public OrderUpdate Update;

        public static Packet Parse(string line) => JsonSerializer.Deserialize<Packet>(line, Options);

        public string ToJson() => JsonSerializer.Serialize(this, Options);
    }
}
