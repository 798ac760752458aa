/*
 * Turns a pending order placement into a task whose Order is known only once two messages have
 * met. One is an executed progress message for the request id that carries the new ticket; the
 * other is an order update for that ticket. They can arrive in either order, so updates seen
 * before the ticket is known are buffered, and Complete settles the task from whichever handler
 * supplies the second piece. A rejecting status, a failed Order construction, a disconnect or the
 * timer faults the task instead. WaitAsync awaits the task, then unregisters every handler and
 * disposes the timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace norvitia.mt5
{
    /// <summary>
    /// Waits without blocking for a pending order placement: the response is matched by
    /// request id, then the created order is confirmed by its order update.
    /// </summary>
    public sealed class PendingOpenWaiterAsync : IDisposable
    {
        private readonly MT5API client;
        private readonly int requestId;
        private readonly System.Threading.CancellationTokenSource timer;
        /// <summary>
        /// Holds the Orders from every update that arrives while ticket is 0, unrelated ones
        /// included. Complete searches it for the ticket.
        /// </summary>
        private readonly ConcurrentBag<Order> orderUpdates = new ConcurrentBag<Order>();
        private readonly TaskCompletionSource<Order> tcs;
        private volatile OrderProgress orderProgress;
        private volatile Order result;
        /// <summary>
        /// Zero until an executed progress message supplies the ticket. A zero ticket in that
        /// message is ignored.
        /// </summary>
        private long ticket;
        private bool disposed;

        public PendingOpenWaiterAsync(MT5API client, int requestId, int timeoutMs = 30000)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.requestId = requestId;
            timer = new System.Threading.CancellationTokenSource(timeoutMs);
            tcs = new TaskCompletionSource<Order>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.onOrderProgressDelegates.TryAdd(OrderProgressHandler, 0);
            client.onOrderUpdateDelegates.TryAdd(OrderUpdateHandler, 0);
            // A dropped connection can never deliver the response, so fail fast instead of
            // sitting out the timeout.
            client.OnConnectProgress += ConnectProgressHandler;
            timer.Token.Register(OnTimeout);
        }

        private void OrderProgressHandler(MT5API sender, OrderProgress progress)
        {
            if (progress.TradeRequest.RequestId != requestId)
                return;
            orderProgress = progress;
            Msg status = progress.TradeResult.Status;
            if (status != Msg.REQUEST_ACCEPTED && status != Msg.REQUEST_ON_WAY &&
                status != Msg.REQUEST_EXECUTED && status != Msg.NONE && status != Msg.ORDER_PLACED)
            {
                tcs.TrySetException(new ServerException(status));
                return;
            }

            // Trace with ticket 42: if the update for 42 came first, it sits in orderUpdates and
            // Complete finds it now. If not, result stays null and the later update completes the
            // task.
            if (progress.TradeResult.TicketNumber != 0 &&
                progress.TradeResult.Status == Msg.REQUEST_EXECUTED)
            {
                ticket = progress.TradeResult.TicketNumber;
                Complete();
            }
        }

        private void OrderUpdateHandler(MT5API sender, OrderUpdate update)
        {
            if (update.OrderInternal == null)
                return;
            Order o;
            try
            {
                o = new Order(update.OrderInternal, client);
            }
            catch (Exception ex)
            {
                // A failure to build the Order faults the whole wait, even for an update that
                // belongs to another order.
                tcs.TrySetException(ex);
                return;
            }
            if (ticket == 0)
            {
                orderUpdates.Add(o);
                return;
            }
            if (update.OrderInternal.TicketNumber == ticket)
            {
                result = o;
                Complete();
            }
        }

        private void ConnectProgressHandler(MT5API sender, ConnectEventArgs e)
        {
            if (e.Progress != ConnectProgress.Disconnect && e.Progress != ConnectProgress.Exception)
                return;
            // Appends the exception message after " by " only when one is attached; otherwise the
            // text ends at "disconnected".
            string reason = e.Exception != null ? " by " + e.Exception.Message : "";
            tcs.TrySetException(new ConnectException(string.Format("PendingOpenWaiterAsync request {0}: disconnected{1}", requestId, reason)));
        }

        private void Complete()
        {
            // Called from both handlers. Without a ticket there is nothing to match yet.
            if (ticket == 0)
                return;
            if (result == null)
            {
                foreach (Order order in orderUpdates)
                {
                    if (order.Ticket == ticket)
                    {
                        result = order;
                        break;
                    }
                }
            }

            if (result != null)
            {
                // Orders built from update data carry no request id, so it is set here on
                // whichever Order is chosen.
                result.RequestId = requestId;
                tcs.TrySetResult(result);
            }
        }

        /// <summary>Asynchronously wait for the pending-order result.</summary>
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
            client.OnConnectProgress -= ConnectProgressHandler;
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
