/*
 * Kind of change a SymbolUpdate carries: add, update or delete.
 */
namespace norvitia.mt5.Struct
{
    public enum UpdateAction
    {
        Add = 0,
        Update = 1,
        Delete = 2
    }
}
