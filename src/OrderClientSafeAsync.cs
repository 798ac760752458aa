using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace norvitia.mt5
{
    /// <summary>
    /// <para>Thread-safe async wrapper for trade methods</para>
    /// <para>Fault-tolerant async wrapper with reconnect if the server does not respond in time</para>
    /// </summary>
    public sealed class OrderClientSafeAsync
    {
        private static long lastUniqueId; // Global UNIX MS counter to create fast unique id

        /// <summary>
        /// Overall time in milliseconds to keep confirming a trade in case the server response is lost.
        /// <para>The recommended settings is 60 seconds or more</para>
        /// </summary>
        public int TradeTimeoutSafe { get; set; } = 60000;
        /// <summary>
        /// After a lost server response, the number of milliseconds to wait for the trade to show up
        /// before the connection is restored and the trade is checked again.
        /// </summary>
        public int LateReplyGraceMs { get; set; } = 5000;
        /// <summary>
        /// Underlying MT5API client.
        /// </summary>
        public MT5API Api { get; }

        public OrderClientSafeAsync(MT5API api)
        {
            Api = api ?? throw new ArgumentNullException(my.fdu(45441));
        }

        /// <summary>
        /// Wrapper of MT5API order send, it accepts all parameters in more convenient form.
        /// Can throw the same exceptions as the underlying send
        /// </summary>
        /// <param name="symbol">Financial instrument name. The symbol must exists on server and has activated flag in MarketWatch</param>
        /// <param name="lots">Amount of lots for order</param>
        /// <param name="price">The price of order</param>
        /// <param name="type">Type of order</param>
        /// <param name="sl">Stop Loss price. If 0, no StopLoss is specified</param>
        /// <param name="tp">Take Profit price. If 0, no TakeProfit is specified</param>
        /// <param name="deviation">Maximum price deviation in points</param>
        /// <param name="comment">Arbitrary user comment</param>
        /// <param name="fillPolicy">Order execution FillPolicy</param>
        /// <param name="tradeType">Order placing type</param>
        /// <param name="stoplimit">The stop limit price of order request for BuyStopLimit or SellStopLimit</param>
        /// <param name="expiration">Order expiration</param>
        /// <param name="closeByTicket">Ticket of opposite position to close by</param>
        /// <param name="placedType">Order placedType (Manually, Expert, etc)</param>
        /// <param name="expertId">a unique positive number (for example a magic number of advisor); if 0, a unique id is generated</param>
        /// <param name="ct">Token to cancel trade operation</param>
        /// <returns>Placed order</returns>
        public async Task<Order> OrderSendAsync(string symbol, double lots, double price, OrderType type,
            double sl = 0, double tp = 0, ulong deviation = 0, string comment = null,
            FillPolicy fillPolicy = FillPolicy.Any, TradeType tradeType = TradeType.Transfer,
            double stoplimit = 0, Expiration expiration = null, long closeByTicket = 0,
            PlacedType placedType = PlacedType.Manually, long expertId = 0, CancellationToken ct = default)
        {
            var started = DateTime.UtcNow;
            // A generated id lets retries find the order even if the first reply was lost; the
            // same id is reused on every attempt so a retry can be matched to an earlier send.
            var unique = expertId != 0 ? expertId : NextUniqueId();
            var identity = new SendIdentity(unique, expertId != 0, symbol, type, lots, comment, Api.ServerTime);
            Exception error = null;
            for (int tried = 1; ; tried++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    return await Api.OrderSendAsyncTask(symbol, lots, price, type,
                        sl, tp, deviation, comment, identity.ExpertId, fillPolicy, tradeType, stoplimit, expiration,
                        closeByTicket, placedType).ConfigureAwait(false);
                }
                catch (TradeTimeoutException x) { error = x; }
                catch (ConnectException x) { error = x; }
                // A timeout or lost connection does not mean the order failed, so before sending
                // again it looks for the order to avoid opening it twice.
                var found = await FindSentOrderAsync(identity, ct).ConfigureAwait(false);
                if (found != null) return found;
                if (IsTimedOut(started)) throw new TradeTimeoutException(
                    string.Format(my.fdu(48630), TradeTimeoutSafe / 1000), error);
                // Delay grows 30 ms per attempt and is capped at 500 ms, e.g. attempt 3 waits 120
                // ms.
                await BackoffAsync(tried, ct).ConfigureAwait(false);
            }
        }

        private sealed class SendIdentity
        {
            public readonly long ExpertId;
            public readonly bool IsExplicit;
            public readonly string Symbol;
            public readonly OrderType RequestType;
            public readonly double Lots;
            public readonly string Comment;
            public readonly DateTime NotBefore;

            private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(2);

            public SendIdentity(long expertId, bool isExplicit, string symbol, OrderType requestType, double lots, string comment, DateTime serverTime)
            {
                this.ExpertId = expertId;
                this.IsExplicit = isExplicit;
                this.Symbol = symbol;
                this.RequestType = requestType;
                this.Lots = lots;
                this.Comment = comment;
                // Two minutes of tolerance for clock differences between the request and the
                // server's open time; orders opened earlier than this are never taken as the sent
                // one.
                this.NotBefore = serverTime - ClockSkew;
            }

            /// <summary>
            /// An explicit expertId may be shared by other orders, so only then are symbol, side,
            /// volume, comment and open time also required; a generated id is assumed unique and
            /// matched on id alone.
            /// </summary>
            public bool Matches(Order order) => order != null && order.ExpertId == ExpertId &&
                (!IsExplicit || string.Equals(order.Symbol, Symbol, StringComparison.OrdinalIgnoreCase) &&
                     SameSide(order.OrderType, RequestType) && Math.Abs(order.Lots - Lots) < 1e-8 && CommentsMatch(Comment, order.Comment) &&
                     order.OpenTime >= NotBefore);

            private static bool SameSide(OrderType orderType, OrderType requestType) =>
                orderType == requestType || (orderType == OrderType.Buy || orderType == OrderType.Sell) && IsBuy(orderType) == IsBuy(requestType);

            private static bool IsBuy(OrderType type)
            {
                switch (type)
                {
                    case OrderType.Buy:
                    case OrderType.BuyLimit:
                    case OrderType.BuyStop:
                    case OrderType.BuyStopLimit: return true;
                    default: return false;
                }
            }
            // A prefix in either direction is a match
            private static bool CommentsMatch(string sent, string found) => string.IsNullOrEmpty(sent) || string.IsNullOrEmpty(found) ||
                found.StartsWith(sent, StringComparison.Ordinal) || sent.StartsWith(found, StringComparison.Ordinal);
        }

        private enum CloseState
        {
            Open = 0,
            PartlyClosed = 1,
            Gone = 2,
        }

        // Looks for the sent order among open orders, reconnects if it does not show up, then searches history
        private async Task<Order> FindSentOrderAsync(SendIdentity identity, CancellationToken ct)
        {
            Order found = null;
            await WaitGraceAsync(() => (found = FindOpenOrder(identity)) != null, ct).ConfigureAwait(false);
            if (found != null) return found;
            await ReconnectAsync(ct).ConfigureAwait(false);
            found = FindOpenOrder(identity);
            if (found != null) return found;
            return await FindInHistoryAsync(identity, ct).ConfigureAwait(false);
        }

        private Order FindOpenOrder(SendIdentity identity)
        {
            // Copies the values first so concurrent updates to the open orders collection do not
            // break the enumeration.
            return Api.openOrders.byTicket.Values.ToArray().FirstOrDefault(identity.Matches);
        }

        private async Task<Order> FindInHistoryAsync(SendIdentity identity, CancellationToken ct)
        {
            try
            {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // At least one second is allowed for the history download even if its
                    // configured timeout is smaller.
                    timeout.CancelAfter(Math.Max(1000, Api.DownloadOrderHistoryTimeout));
                    // The window is widened by five minutes at each end to absorb clock
                    // differences between the two sides.
                    var history = await Api.DownloadOrderHistoryAsync(
                        identity.NotBefore.AddMinutes(-5), Api.ServerTime.AddMinutes(5),
                        OrderSort.OpenTime, true, null, timeout.Token).ConfigureAwait(false);
                    return history?.Orders?.FirstOrDefault(identity.Matches);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception) { return null; }
        }

        private static long NextUniqueId()
        {
            // UNIX timestamp in milliseconds is used as unique id. It is almost impossible to grab same value from system clock,
            // but when the calls executed very fast, the value must be incremented artificially, keeping it unique.
            var ms = ConvertTo.LongMs(DateTime.UtcNow);
            for (;;)
            {
                var old = Volatile.Read(ref lastUniqueId);
                // Takes the clock value unless it does not exceed the last issued id, so ids stay
                // strictly increasing across threads even within one millisecond.
                var next = Math.Max(ms, old + 1);
                // Retries when another thread changed the counter between the read and the swap.
                if (Interlocked.CompareExchange(ref lastUniqueId, next, old) == old) return next;
            }
        }

        /// <summary>
        /// Wrapper of MT5API order close
        /// </summary>
        /// <param name="ticket">Ticket of position to be closed</param>
        /// <param name="symbol">instrument of position</param>
        /// <param name="price"></param>
        /// <param name="lots">volume of position</param>
        /// <param name="type">Must be opposite for position type</param>
        /// <param name="deviation">Maximum price deviation in points</param>
        /// <param name="fillPolicy"></param>
        /// <param name="closeByTicket">This is opposite ticket to close position but with volume split</param>
        /// <param name="placedType"></param>
        /// <param name="ct">Token to cancel trade operation</param>
        /// <param name="comment">Comment for deal</param>
        /// <returns></returns>
        public async Task<Order> OrderCloseAsync(long ticket, string symbol, double price, double lots, OrderType type,
            ulong deviation = 0, FillPolicy fillPolicy = FillPolicy.Any, long closeByTicket = 0,
            PlacedType placedType = PlacedType.Manually, CancellationToken ct = default, string comment = null)
        {
            var started = DateTime.UtcNow;
            // History search is limited to closes after this moment so an older close of the same
            // ticket is not mistaken for this one.
            var notBefore = Api.ServerTime.AddMinutes(-2);
            // Captured before any attempt so later checks can compare against the volume the
            // position had before this close.
            Api.openOrders.byTicket.TryGetValue(ticket, out var position);
            var initialLots = position?.Lots;
            Exception error = null;
            for (int tried = 1; ; tried++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    return await Api.OrderCloseAsyncTask(ticket, symbol, price, lots, type, deviation, fillPolicy,
                        0, comment, closeByTicket, placedType).ConfigureAwait(false);
                }
                catch (TradeTimeoutException x) { error = x; }
                catch (ConnectException x) { error = x; }
                var closed = await ConfirmCloseAsync(ticket, lots, initialLots, position, notBefore, ct).ConfigureAwait(false);
                if (closed != null) return closed;
                if (IsTimedOut(started)) throw new TradeTimeoutException(
                    string.Format(my.fdu(45324), TradeTimeoutSafe / 1000), error);
                await BackoffAsync(tried, ct).ConfigureAwait(false);
            }
        }

        private CloseState CheckClose(long ticket, double lots, double? initialLots, out Order position)
        {
            if (!Api.openOrders.byTicket.TryGetValue(ticket, out position)) return CloseState.Gone;
            // Partial close is detected only when less than the initial volume was requested and
            // the remaining volume has dropped by at least that much, e.g. initial 1.0, close 0.3,
            // remaining at most 0.7 (with 1e-8 tolerance).
            if (initialLots.HasValue && lots < initialLots.Value - 1e-8 && position.Lots <= initialLots.Value - lots + 1e-8)
                return CloseState.PartlyClosed;
            return CloseState.Open;
        }

        private async Task<Order> ConfirmCloseAsync(long ticket, double lots, double? initialLots, Order position,
            DateTime notBefore, CancellationToken ct)
        {
            var state = CloseState.Open;
            Order remaining = null;
            // Polls until the position is gone or partly closed; stays Open if the grace period
            // runs out or the connection drops.
            await WaitGraceAsync(() => (state = CheckClose(ticket, lots, initialLots, out remaining)) != CloseState.Open, ct)
                .ConfigureAwait(false);
            if (state == CloseState.Open)
            {
                await ReconnectAsync(ct).ConfigureAwait(false);
                state = CheckClose(ticket, lots, initialLots, out remaining);
            }
            switch (state)
            {
                case CloseState.PartlyClosed: return remaining;
                case CloseState.Gone:
                    // If history cannot confirm the close, the position seen before the first
                    // attempt is returned, since it has left the open list anyway; this may be
                    // null when the ticket was not found at the start.
                    return await FindClosedInHistoryAsync(ticket, notBefore, ct).ConfigureAwait(false) ?? position;
                default: return null;
            }
        }

        private async Task<bool> WaitPositionGoneAsync(long ticket, CancellationToken ct)
        {
            if (await WaitGraceAsync(() => !Api.openOrders.byTicket.ContainsKey(ticket), ct).ConfigureAwait(false)) return true;
            await ReconnectAsync(ct).ConfigureAwait(false);
            return !Api.openOrders.byTicket.ContainsKey(ticket);
        }

        private async Task<Order> FindClosedInHistoryAsync(long ticket, DateTime notBefore, CancellationToken ct)
        {
            try
            {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    timeout.CancelAfter(Math.Max(1000, Api.DownloadOrderHistoryTimeout));
                    var history = await Api.DownloadOrderHistoryAsync(
                        notBefore.AddMinutes(-5), Api.ServerTime.AddMinutes(5),
                        OrderSort.OpenTime, true, null, timeout.Token).ConfigureAwait(false);
                    return history?.Orders?.FirstOrDefault(o => o.Ticket == ticket && o.CloseTime >= notBefore);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Wrapper of MT5API order modify
        /// </summary>
        /// <param name="ticket">Ticket to edit</param>
        /// <param name="symbol"></param>
        /// <param name="lots"></param>
        /// <param name="price"></param>
        /// <param name="type"></param>
        /// <param name="sl">Stop Loss price or 0</param>
        /// <param name="tp">Take Profit price or 0</param>
        /// <param name="expertId">identifier of Expert Advisor</param>
        /// <param name="stoplimit">The stop limit price of order request for BuyStopLimit or SellStopLimit</param>
        /// <param name="expiration">Order expiration type and date and time of expiration to set.</param>
        /// <param name="comment">Arbitrary user comment</param>
        /// <param name="ct">Token to cancel operation</param>
        /// <returns></returns>
        public async Task OrderModifyAsync(long ticket, string symbol, double lots, double price, OrderType type,
            double sl, double tp, long expertId = 0, double stoplimit = 0, Expiration expiration = null, string comment = null,
            CancellationToken ct = default)
        {
            var started = DateTime.UtcNow;
            Exception error = null;
            for (int tried = 1; ; tried++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    await Api.OrderModifyAsyncTask(ticket, symbol, lots, price, type, sl, tp, expertId, stoplimit,
                        expiration, comment).ConfigureAwait(false);
                    return;
                }
                catch (TradeTimeoutException x) { error = x; }
                catch (ConnectException x) { error = x; }
                var modified = await WaitGraceAsync(() => IsModified(ticket, type, price, sl, tp, stoplimit, expiration), ct)
                    .ConfigureAwait(false);
                if (!modified)
                {
                    await ReconnectAsync(ct).ConfigureAwait(false);
                    modified = IsModified(ticket, type, price, sl, tp, stoplimit, expiration);
                }
                if (modified) return;
                // A ticket that has vanished can no longer be modified, so retrying is stopped
                // rather than waiting for the timeout.
                if (!Api.openOrders.byTicket.ContainsKey(ticket))
                    throw new InvalidOperationException(string.Format(my.fdu(45774), ticket), error);
                if (IsTimedOut(started)) throw new TradeTimeoutException(
                    string.Format(my.fdu(45667), TradeTimeoutSafe / 1000), error);
                await BackoffAsync(tried, ct).ConfigureAwait(false);
            }
        }

        private bool IsModified(long ticket, OrderType type, double price, double sl, double tp, double stoplimit, Expiration expiration)
        {
            if (!Api.openOrders.byTicket.TryGetValue(ticket, out var order)) return false;
            if (!AreEqual(order.StopLoss, sl) || !AreEqual(order.TakeProfit, tp)) return false;
            // For market positions only stop loss and take profit can change, so price, stop limit
            // and expiration are not compared.
            if (type == OrderType.Buy || type == OrderType.Sell) return true;
            if (!AreEqual(order.OpenPrice, price)) return false;
            // A zero stop limit or null expiration means that field was not part of the request
            // and is not checked.
            if (stoplimit != 0 && !AreEqual(order.StopLimitPrice, stoplimit)) return false;
            if (expiration != null && order.ExpirationTime != expiration.DateTime) return false;
            return true;
        }

        private static bool AreEqual(double a, double b) => Math.Abs(a - b) < 1e-8;

        private async Task<bool> WaitGraceAsync(Func<bool> condition, CancellationToken ct)
        {
            var until = DateTime.UtcNow.AddMilliseconds(LateReplyGraceMs);
            while (!condition())
            {
                // Stops early when disconnected, because no updates can arrive until the
                // connection is restored.
                if (DateTime.UtcNow >= until || !Api.Connected) return false;
                // Checks every 250 ms; cancellation ends the wait with an exception.
                await Task.Delay(250, ct).ConfigureAwait(false);
            }
            return true;
        }

        private bool IsTimedOut(DateTime started)
        {
            // The timeout budget is spent overall; a fixed number of retries would let the call take
            // many times longer than asked when every attempt keeps timing out
            return (DateTime.UtcNow - started).TotalMilliseconds >= TradeTimeoutSafe;
        }

        /// <summary>Drops the connection and connects again</summary>
        private async Task ReconnectAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Disconnect errors are ignored because the goal is only to start a fresh connection.
            try { Api.Disconnect(); } catch (Exception) { }
            await Api.ConnectAsync().ConfigureAwait(false);
        }

        private static Task BackoffAsync(int attempt, CancellationToken ct) => Task.Delay(Math.Min(500, 30 + attempt * 30), ct);

        /// <summary>
        /// Wrapper of MT5API pending order delete
        /// </summary>
        /// <param name="ticket">Ticket of order to be deleted</param>
        /// <param name="type"></param>
        /// <param name="symbol"></param>
        /// <param name="lots"></param>
        /// <param name="price"></param>
        /// <param name="ct">Token to cancel operation</param>
        public async Task OrderDeleteAsync(long ticket, OrderType type, string symbol, double lots, double price,
            CancellationToken ct = default)
        {
            var started = DateTime.UtcNow;
            Exception error = null;
            for (int tried = 1; ; tried++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // Deletion goes through the close call with default settings for deviation,
                    // fill policy and comment.
                    await Api.OrderCloseAsyncTask(ticket, symbol, price, lots, type, 0, FillPolicy.Any,
                        0, null, 0, PlacedType.Manually).ConfigureAwait(false);
                    return;
                }
                catch (TradeTimeoutException x) { error = x; }
                catch (ConnectException x) { error = x; }
                // The ticket leaving the open list counts as a successful delete.
                if (await WaitPositionGoneAsync(ticket, ct).ConfigureAwait(false)) return;
                if (IsTimedOut(started)) throw new TradeTimeoutException(
                    string.Format(my.fdu(45727), TradeTimeoutSafe / 1000), error);
                await BackoffAsync(tried, ct).ConfigureAwait(false);
            }
        }
    }
}
