using System;

namespace norvitia.mt5
{
    public static class ConvertTo
    {
        /// <summary>UNIX time in milliseconds.</summary>
        public static long LongMs(DateTime time) => (long)(time - DateTime.UnixEpoch).TotalMilliseconds;
    }

    /// <summary>
    /// Stands where the library hides its strings: gives the id back as text.
    /// </summary>
    internal static class my
    {
        internal static string fdu(int id) => id.ToString();
    }
}
