/*
 * Order is the caller's read-only view of a trade. It is built either from the server's
 * OrderInternal, copying every field, or from the pair of deals of a closed part of a position,
 * where stop loss, take profit, stop-limit price and expiration keep their defaults. RequestId can
 * be set afterwards and is filled in only by the deal constructor.
 */
using System;

namespace norvitia.mt5
{
    /// <summary>
    /// An order or position, open or from history.
    /// </summary>
    public class Order
    {
        public int RequestId { get; set; }
        public long Ticket { get; }
        public long ExpertId { get; }
        public string Symbol { get; }
        public OrderType OrderType { get; }
        public double Lots { get; }
        public string Comment { get; }
        public DateTime OpenTime { get; }
        public DateTime CloseTime { get; }
        public double StopLoss { get; }
        public double TakeProfit { get; }
        public double OpenPrice { get; }
        public double StopLimitPrice { get; }
        public DateTime ExpirationTime { get; }

        /// <summary>
        /// The closed part of a position: deals[0] closed it, deals[1], when there, opened it.
        /// </summary>
        public Order(DealInternal[] deals, int requestId, MT5API api)
        {
            // deals needs at least two slots. When deals[1] is null, the close deal stands in for
            // the opening one, so a close at 1.15 without its opening deal reports OpenPrice 1.15.
            // Lots is the closed part, not the position's size.
            DealInternal close = deals[0], open = deals[1] ?? close;
            RequestId = requestId;
            Ticket = close.PositionTicket;
            Symbol = close.Symbol;
            Lots = close.Lots;
            Comment = close.Comment;
            CloseTime = close.Time;
            ExpertId = open.ExpertId;
            OrderType = open.Type;
            OpenPrice = open.Price;
            OpenTime = open.Time;
        }

        public Order(OrderInternal order, MT5API api)
        {
            Ticket = order.TicketNumber;
            ExpertId = order.ExpertId;
            Symbol = order.Symbol;
            OrderType = order.Type;
            Lots = order.Lots;
            Comment = order.Comment;
            OpenTime = order.OpenTime;
            CloseTime = order.CloseTime;
            StopLoss = order.StopLoss;
            TakeProfit = order.TakeProfit;
            OpenPrice = order.OpenPrice;
            StopLimitPrice = order.StopLimitPrice;
            ExpirationTime = order.ExpirationTime;
        }
    }
}
