/*
 * Turns a pending order cancellation into a task. Progress messages with the matching request id
 * can only fault it; success needs an order update showing the given ticket in the Cancelled
 * state. The constructor registers both handlers and arms a timer that faults the task with a
 * TradeTimeoutException. WaitAsync awaits the task, then unregisters the handlers and disposes the
 * timer.
 */
using System;
using System.Threading.Tasks;

namespace norvitia.mt5
{
    /// <summary>
    /// Waits without blocking for a pending order cancellation: the response is matched by
    /// request id, then the cancelled order is confirmed by its order update.
    /// </summary>
    public sealed class PendingCloseWaiterAsync : IDisposable
    {
        private readonly MT5API client;
        private readonly int requestId;
        private readonly System.Threading.CancellationTokenSource timer;
        private readonly TaskCompletionSource<Order> tcs;
        private readonly long ticket;
        /// <summary>
        /// Holds only the latest progress for this request; each new message overwrites it.
        /// </summary>
        private volatile OrderProgress orderProgress;
        private volatile Order result;
        private bool disposed;

        public PendingCloseWaiterAsync(MT5API client, int requestId, int timeoutMs, long ticket)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.requestId = requestId;
            this.ticket = ticket;
            timer = new System.Threading.CancellationTokenSource(timeoutMs);
            tcs = new TaskCompletionSource<Order>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.onOrderProgressDelegates.TryAdd(OrderProgressHandler, 0);
            client.onOrderUpdateDelegates.TryAdd(OrderUpdateHandler, 0);
            timer.Token.Register(OnTimeout);
        }

        private void OrderProgressHandler(MT5API sender, OrderProgress progress)
        {
            if (progress.TradeRequest.RequestId != requestId)
                return;
            orderProgress = progress;
            // Cancellation is confirmed by the order update, not here.
            Msg status = progress.TradeResult.Status;
            if (status != Msg.REQUEST_ACCEPTED && status != Msg.REQUEST_ON_WAY &&
                status != Msg.REQUEST_EXECUTED && status != Msg.NONE && status != Msg.ORDER_PLACED)
            {
                // The first outcome wins: once the task has faulted here, a later Cancelled
                // update's TrySetResult does nothing, and the reverse also holds.
                tcs.TrySetException(new ServerException(status));
            }
        }

        private void OrderUpdateHandler(MT5API sender, OrderUpdate update)
        {
            if (update.OrderInternal == null)
                return;
            // Updates for the same ticket in any other state are ignored, so the task waits for
            // Cancelled or the timeout.
            if (update.OrderInternal.TicketNumber == ticket && update.OrderInternal.State == OrderState.Cancelled)
            {
                result = new Order(update.OrderInternal, client);
                // The Order is built from order data alone, so the request id is copied onto it
                // here before the result is published.
                result.RequestId = requestId;
                tcs.TrySetResult(result);
            }
        }

        /// <summary>Asynchronously wait for the cancellation result.</summary>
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
            // Checked first only to skip work, since TrySetException does nothing on a completed
            // task anyway.
            if (tcs.Task.IsCompleted)
                return;
            tcs.TrySetException(new TradeTimeoutException(api.TRADE_TIMEOUT));
        }
    }
}
