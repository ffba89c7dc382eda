using MelveDex.Domain.EFT;

namespace MelveDex.Plugin.PayWorks.Standard
{
    /// <summary>
    /// The EFT that EAManagement.GetEFT hands out. (Missing from the plug-in's folder; written from that one call.) No
    /// payment operation of this plug-in is in the code, so it offers none and its capability flags are all false.
    /// </summary>
    public class EFT : IEFT
    {
        private readonly EAManagement eaManagement;

        public EFT(EAManagement eam)
        {
            eaManagement = eam;
        }

        public bool IsCashbackFromPOS => false;

        public bool IsCashbackOnTerminal => false;

        public bool IsTipFromPOS => false;

        public bool IsTipOnTerminal => false;

        public bool IsSurchargeFromPOS => false;

        public bool IsTaxFromPOS => false;

        public bool IsManualEntryFromPOS => false;

        public bool IsMOTOFromPOS => false;

        public bool IsTokenInResponse => false;

        public bool IsTokenEFT => false;

        public bool IsReferencedRefund => false;

        public bool IsStandaloneRefund => false;

        public bool IsVoidAny => false;

        public bool IsProductLevelBlocking => false;

        public bool IsVoucher => false;

        public bool IsReceiptInResponse => false;

        public bool IsVoidHandledAsRefund => false;

        public bool IsForceFlagPossible => false;

        public bool IsInstallmentFromPOS => false;

        public bool IsInstallmentFromPED => false;
    }
}
