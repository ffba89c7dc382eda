/*
 * VOID (3) and Void (8) are distinct members; Enum.Parse is case-sensitive by default, which keeps
 * them apart.
 */
namespace MelriVik.NAV.Opos.Objects
{
    public enum RequestType
    {
        UNKNOWN = 0,
        PURCHASE = 1,
        REFUND = 2,
        VOID = 3,
        OFFLINEPURCHASE = 4,
        // The virtual EFT's requests.
        Authorize = 5,
        BlackListPan = 6,
        Credit = 7,
        Void = 8
    }
}
