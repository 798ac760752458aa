/*
 * Internal exception that adds no data to Exception and offers the usual message, inner-exception
 * and serialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace norvitia.mt5
{
    [Serializable]
    internal class TradeDiabledException : Exception
    {
        public TradeDiabledException()
        {
        }

        public TradeDiabledException(string message)
            : base(message)
        {
        }

        public TradeDiabledException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Used when a serialized instance is read back; it restores the base Exception fields
        /// only.
        /// </summary>
        protected TradeDiabledException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
