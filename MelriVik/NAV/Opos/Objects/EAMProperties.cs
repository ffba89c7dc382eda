/*
 * Property keys with fixed numbers 0 to 11, so reordering the members keeps each key's number.
 */
namespace MelriVik.NAV.Opos.Objects
{
    public enum EAMProperties
    {
        Version = 0,
        Type = 1,
        Currency = 2,
        MerchantId = 3,
        DeviceModel = 4,
        OfflineFunctionality = 5,
        TerminalId = 6,
        DateTime = 7,
        Status = 8,
        SerialNumber = 9,
        BatchNumber = 10,
        DepartmentTable = 11
    }
}
