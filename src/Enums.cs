namespace norvitia.mt5
{
    /// <summary>
    /// Buy and Sell are market positions; the other six are pending orders.
    /// </summary>
    public enum OrderType
    {
        Buy,
        Sell,
        BuyLimit,
        SellLimit,
        BuyStop,
        SellStop,
        BuyStopLimit,
        SellStopLimit
    }

    public enum FillPolicy
    {
        Any
    }

    public enum TradeType
    {
        Transfer
    }

    public enum PlacedType
    {
        Manually
    }

    /// <summary>
    /// Order history is sorted by open time.
    /// </summary>
    public enum OrderSort
    {
        OpenTime
    }

    public enum OrderState
    {
        Placed,
        Filled,
        Cancelled
    }

    /// <summary>
    /// Status of a trade request in the server's reply.
    /// </summary>
    public enum Msg
    {
        NONE,
        REQUEST_ACCEPTED,
        REQUEST_ON_WAY,
        REQUEST_EXECUTED,
        REQUEST_EXECUTED_PARTIALLY,
        ORDER_PLACED,
        REQUEST_REJECTED
    }

    public enum ConnectProgress
    {
        Disconnect,
        Exception
    }

    public enum TradeAction
    {
        Open,
        Close,
        Modify
    }
}
