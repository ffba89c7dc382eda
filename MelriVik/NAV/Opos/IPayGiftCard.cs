/*
 * Gift card calls returning EFTTransactionResponse; only activation takes an
 * EFTTransactionRequest, the other four a BaseRequest, and the interface derives from no other.
 */
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.Opos
{
    public interface IPayGiftCard
    {
        EFTTransactionResponse GiftcardActivate(EFTTransactionRequest request);
        EFTTransactionResponse GiftcardAddValue(BaseRequest request);
        EFTTransactionResponse GiftcardBalanceInquiry(BaseRequest request);
        EFTTransactionResponse GiftcardCloseCard(BaseRequest request);
        EFTTransactionResponse GiftcardDeactivate(BaseRequest request);
    }

}
