using System;

namespace norvitia.mt5
{
    /// <summary>
    /// Values are bits to combine; bit 1 is unused, so Bid starts at 2.
    /// </summary>
    [Flags]
    public enum TimesAndSalesFlags : ulong
    {
        None = 0,
        Bid = 2,
        Ask = 4,
        Last = 8,
        Volume = 0x10,
        Buy = 0x20,
        Sell = 0x40
    }

    /// <summary>
    /// Buy and Sell are separate from the Buy and Sell flags.
    /// </summary>
    public enum TimesAndSalesDirection
    {
        Unknown,
        Buy,
        Sell
    }

    /// <summary>
    /// One trade of the times and sales feed; nothing in this library fills it yet.
    /// </summary>
    public class TimesAndSalesRecord
    {
    }
}
