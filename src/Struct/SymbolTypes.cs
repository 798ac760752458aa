namespace norvitia.mt5.Struct
{
    // Parts of a symbol update; nothing in this library reads or fills them yet.
    public class SymGroup
    {
    }

    public class SymbolSessions
    {
    }

    internal class AdviseTime
    {
    }
}
