/*
 * Printing calls on a payment device, each returning an EFTTransactionResponse. Receipt and bitmap
 * printing take an EFTPrintingRequest and Reprint takes an EFTTransactionRequest, while the rest,
 * ReprintLast included, take a plain BaseRequest.
 */
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.Opos
{
    public interface IPayPrinter
    {
        EFTTransactionResponse LineFeed(BaseRequest request);
        EFTTransactionResponse FinishOnLineFeed(BaseRequest request);
        EFTTransactionResponse GetFontFamily(BaseRequest request);
        EFTTransactionResponse SetAbsolutePath(BaseRequest request);
        EFTTransactionResponse PrintText(BaseRequest request);
        EFTTransactionResponse PrintReceipt(EFTPrintingRequest request);
        EFTTransactionResponse PrintBitmap(EFTPrintingRequest request);
        EFTTransactionResponse Reprint(EFTTransactionRequest request);
        EFTTransactionResponse ReprintLast(BaseRequest request);
    }

}
