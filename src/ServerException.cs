using System;

namespace norvitia.mt5
{
    /// <summary>
    /// The server rejected a request; the message starts with the status it gave.
    /// </summary>
    public class ServerException : Exception
    {
        public ServerException(Msg status)
            : base(status.ToString())
        {
        }

        public ServerException(Msg status, string comment)
            : base(status + ": " + comment)
        {
        }
    }
}
