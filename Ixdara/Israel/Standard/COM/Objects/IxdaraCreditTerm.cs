using System;

namespace Ixdara.Israel.Standard.COM.Objects
{
    /// <summary>
    /// Display labels for the credit terms; each names the term that a IxdaraCreditTerm code
    /// stands for.
    /// </summary>
    class CreditTermString
    {
        public CreditTermString()
        {
        }
        internal static String CreditTermRegular = "Regular Term";
        internal static String CreditTermSpecial = "Special Term (Adif / +30)";
        internal static String CreditTermDebit = "Debit";
        internal static String CreditTermInstallments = "Installment";
        internal static String CreditTermCreditInstallments = "Credit Installment";
    }

    /// <summary>
    /// Keys for extra data attached to a transaction; the values are the exact key strings sent and
    /// read, so renaming one breaks the match.
    /// </summary>
    class AdditionalDataString
    {
        public AdditionalDataString()
        {
        }
        internal static String BatchId = "BATCH_ID";
        internal static String VoiceAuthCode = "AUTH_CODE";
    }

    /// <summary>
    /// Numeric credit-term codes; the gaps (no 4, 5 or 7) are part of the set, so values must not
    /// be renumbered.
    /// </summary>
    class IxdaraCreditTerm
    {
        public IxdaraCreditTerm()
        {
        }

        /// <summary>
        ///  Regular
        /// </summary>
        internal static int Regular = 1;

        /// <summary>
        ///  +30
        /// </summary>
        internal static int IsraCredit = 2;

        /// <summary>
        ///  Debit
        /// </summary>
        internal static int Immediate = 3;

        /// <summary>
        ///  Credit
        /// </summary>
        internal static int Credit = 6;

        /// <summary>
        ///  Installments
        /// </summary>
        internal static int Installments = 8;
    }
}
