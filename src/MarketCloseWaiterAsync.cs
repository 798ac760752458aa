/*
 * Turns a close request on a position into a task. The constructor registers progress and update
 * handlers with the client and arms a timer. Whichever of three outcomes comes first settles the
 * task: a rejecting progress status for the request id faults it, a deal whose position ticket
 * matches completes it with an Order, and the timer faults it with a TradeTimeoutException.
 * WaitAsync awaits that task, then unregisters the handlers and disposes the timer.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace norvitia.mt5
{
    /// <summary>
    /// Waits without blocking for a position close: completes when a deal on the position
    /// arrives, fails when the request is rejected or the timeout elapses.
    /// </summary>
    public sealed class MarketCloseWaiterAsync : IDisposable
    {
        private readonly MT5API client;
        private readonly int requestId;
        private readonly System.Threading.CancellationTokenSource timer;
        private readonly ConcurrentBag<OrderProgress> orderProgress = new ConcurrentBag<OrderProgress>();
        private readonly TaskCompletionSource<Order> tcs;
        private readonly long ticket;
        private volatile Order result;
        private bool disposed;

        public MarketCloseWaiterAsync(MT5API client, int requestId, int timeoutMs, long ticket, bool notPartialClose)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.requestId = requestId;
            this.ticket = ticket;
            timer = new System.Threading.CancellationTokenSource(timeoutMs);
            // RunContinuationsAsynchronously keeps code after await WaitAsync() from running
            // inline on the client thread that calls TrySetResult or TrySetException.
            tcs = new TaskCompletionSource<Order>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.onOrderProgressDelegates.TryAdd(OrderProgressHandler, 0);
            client.onOrderUpdateDelegates.TryAdd(OrderUpdateHandler, 0);
            // Registered last. With a timeout of 0 the token is already cancelled, so Register
            // runs OnTimeout at once and the task faults before the constructor returns.
            timer.Token.Register(OnTimeout);
        }

        private void OrderProgressHandler(MT5API sender, OrderProgress progress)
        {
            if (progress.TradeRequest.RequestId != requestId)
                return;
            orderProgress.Add(progress);
            Msg status = progress.TradeResult.Status;
            // Accepted, on way, executed, partially executed, none and order placed count as in
            // progress. Any other status faults the task, but success comes only from a matching
            // deal in OrderUpdateHandler.
            if (status != Msg.REQUEST_ACCEPTED && status != Msg.REQUEST_ON_WAY &&
                status != Msg.REQUEST_EXECUTED && status != Msg.REQUEST_EXECUTED_PARTIALLY &&
                status != Msg.NONE && status != Msg.ORDER_PLACED)
            {
                string comment = progress.TradeResult.Comment;
                tcs.TrySetException(string.IsNullOrEmpty(comment) ? new ServerException(status) : new ServerException(status, comment));
            }
        }

        private void OrderUpdateHandler(MT5API sender, OrderUpdate update)
        {
            if (update.Deal == null)
                return;
            // Matched by position ticket, not request id, so any deal on this position settles the
            // task. TrySetResult does nothing if the task has already faulted.
            if (update.Deal.PositionTicket == ticket)
            {
                result = new Order(new[] { update.Deal, update.OppositeDeal }, requestId, client);
                tcs.TrySetResult(result);
            }
        }

        /// <summary>Asynchronously wait for the closing order result.</summary>
        public async Task<Order> WaitAsync()
        {
            try
            {
                return await tcs.Task.ConfigureAwait(false);
            }
            finally
            {
                Dispose();
            }
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            client.onOrderProgressDelegates.TryRemove(OrderProgressHandler, out _);
            client.onOrderUpdateDelegates.TryRemove(OrderUpdateHandler, out _);
            timer?.Dispose();
        }

        private void OnTimeout()
        {
            if (tcs.Task.IsCompleted)
                return;
            tcs.TrySetException(new TradeTimeoutException(api.TRADE_TIMEOUT));
        }
    }
}
