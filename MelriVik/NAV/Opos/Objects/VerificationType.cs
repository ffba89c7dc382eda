/*
 * Numbered from 0 in order, so Signature is the default; inserting a member renumbers every member
 * after it.
 */
namespace MelriVik.NAV.Opos.Objects
{
    public enum VerificationType
    {
        Signature,
        CardData,
        TotalAmount,
        CashbackAmount,
        Amount1,
        Amount2,
        VoiceAuthentication,
        PrintReceipt,
        OutOfPaper,
        EBT,
        NumberOfInstallments,
        SingleSelection,
        Unknown
    }
}
