/*
 * The waiter classes fault their tasks with this when their timer fires, passing api.TRADE_TIMEOUT
 * as the message.
 */
using System;
using System.Runtime.Serialization;

namespace norvitia.mt5
{
    /// <summary>
    /// Deriving from TimeoutException lets callers outside the assembly, who cannot name this
    /// internal type, catch it as TimeoutException.
    /// </summary>
    [Serializable]
    internal class TradeTimeoutException : TimeoutException
    {
        public TradeTimeoutException()
        {
        }

        public TradeTimeoutException(string message)
            : base(message)
        {
        }

        public TradeTimeoutException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected TradeTimeoutException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
