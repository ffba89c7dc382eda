namespace MelriVik.NAV.Opos.Objects
{
    /// <summary>
    /// The numbers are part of the contract; add new values only at the end.
    /// </summary>
    public enum TenderType
    {
        Unknown = 0,
        Credit = 1,        
        Debit = 2,       
        GiftCard = 3,      
        Cash = 4,          
        QR = 5,
        Voucher = 6,
        Installments = 7,
        MOTO = 8,
        EBT = 9,
        EBTCash = 10,
        Token = 11,
        Deferred = 12,
        CMR = 13,
        FSA = 14,
        // The virtual EFT's tenders: any tender asked for, and a credit card.
        AllTypes = 15,
        CreditCard = 16
        }
}
