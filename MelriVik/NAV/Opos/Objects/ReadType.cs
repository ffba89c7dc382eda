/*
 * Read sources with fixed numbers; RFID is 0 and Unknown is 4.
 */
namespace MelriVik.NAV.Opos.Objects
{
    public enum ReadType
    {
        RFID = 0,
        MSR = 1,
        Barcode = 2,
        QRCode = 3,
        Unknown = 4 
        
    }
}
