/*
 * Callback signatures for symbol changes, times and sales records and history batches, each given
 * the sending MT5API.
 */
using norvitia.mt5.Struct;

namespace norvitia.mt5
{
    public delegate void OnSymbolUpdate(MT5API sender, SymbolUpdate update);
    public delegate void OnTimesAndSales(MT5API sender, TimesAndSalesRecord record);
    public delegate void OnTimesAndSalesHistory(MT5API sender, TimesAndSalesHistoryEventArgs args);
}
