/*
 * Value types with fixed numbers; String is 0 and Unknown is 4.
 */
namespace MelriVik.NAV.Opos.Objects
{
    public enum DataType
    {
        String = 0,
        Int = 1,
        Decimal = 2,
        Bool = 3,
        Unknown = 4    
    }
}
