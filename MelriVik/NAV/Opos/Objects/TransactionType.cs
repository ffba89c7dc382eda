/*
 * Shares its name with the forecourt TransactionType, so code that imports both namespaces must
 * qualify it.
 */
namespace MelriVik.NAV.Opos.Objects
{
    public enum TransactionType
    {
        Unknown, 
        Purchase, 
        Refund, 
        Void, 
        PreAuth, 
        FinalizePreAuth, 
        UpdatePreAuth, 
        CancelPreAuth, 
        Subscription,
        Invoice
    }
}
