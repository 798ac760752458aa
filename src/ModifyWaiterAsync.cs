/*
 * Turns a modify request into a task driven by the client's progress messages for its request id.
 * REQUEST_EXECUTED completes the task, a status outside the in-progress set faults it with a
 * ServerException, and the timer faults it with a TradeTimeoutException. WaitAsync awaits the
 * task, then unregisters the handler and disposes the timer.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace norvitia.mt5
{
    /// <summary>
    /// Waits without blocking for the response to a modify request, matched by request id;
    /// completes on REQUEST_EXECUTED.
    /// </summary>
    public sealed class ModifyWaiterAsync : IDisposable
    {
        private readonly MT5API client;
        private readonly int requestId;
        private readonly System.Threading.CancellationTokenSource timer;
        private readonly ConcurrentBag<OrderProgress> orderProgress = new ConcurrentBag<OrderProgress>();
        private readonly TaskCompletionSource<bool> tcs;
        private volatile bool disposed;

        public ModifyWaiterAsync(MT5API client, int requestId, int timeoutMs)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.requestId = requestId;
            timer = new System.Threading.CancellationTokenSource(timeoutMs);
            tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.onOrderProgressDelegates.TryAdd(OrderProgressHandler, 0);
            timer.Token.Register(OnTimeout);
        }

        private void OrderProgressHandler(MT5API sender, OrderProgress progress)
        {
            if (progress.TradeRequest.RequestId != requestId)
                return;
            orderProgress.Add(progress);
            Msg status = progress.TradeResult.Status;
            // REQUEST_EXECUTED_PARTIALLY is not in this set, so a partial-execution status faults
            // a modify, unlike a market close.
            if (status != Msg.REQUEST_ACCEPTED && status != Msg.REQUEST_ON_WAY &&
                status != Msg.REQUEST_EXECUTED && status != Msg.NONE && status != Msg.ORDER_PLACED)
            {
                tcs.TrySetException(new ServerException(status));
                return;
            }

            // Accepted, on way, none and order placed leave the task pending until an executed
            // status arrives or the timeout fires.
            if (status == Msg.REQUEST_EXECUTED)
                tcs.TrySetResult(true);
        }

        /// <summary>Asynchronously wait for the modification result.</summary>
        public async Task WaitAsync()
        {
            try
            {
                await tcs.Task.ConfigureAwait(false);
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
            // The removal passes a fresh delegate for this method and instance. Delegates compare
            // equal by target and method, which lets it match the one added in the constructor.
            client.onOrderProgressDelegates.TryRemove(OrderProgressHandler, out _);
            timer.Dispose();
        }

        private void OnTimeout()
        {
            if (tcs.Task.IsCompleted)
                return;
            tcs.TrySetException(new TradeTimeoutException(api.TRADE_TIMEOUT));
        }
    }
}
