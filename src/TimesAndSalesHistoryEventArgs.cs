/*
 * Batch of times and sales records for one symbol, with a completion flag.
 */
namespace norvitia.mt5
{
    public struct TimesAndSalesHistoryEventArgs
    {
        public string Symbol;
        public TimesAndSalesRecord[] Records;
        public bool Completed;
    }
}
