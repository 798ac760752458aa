using System;

namespace norvitia.mt5
{
    /// <summary>
    /// The connection to the server could not be made or was lost.
    /// </summary>
    public class ConnectException : Exception
    {
        public ConnectException(string message)
            : base(message)
        {
        }
    }
}
