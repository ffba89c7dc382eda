/*
 * Barcode reader calls on a payment device, each taking a BaseRequest and returning an
 * EFTTransactionResponse; the interface derives from no other.
 */
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.Opos
{
    public interface IPayBarcodeReader
    {
        EFTTransactionResponse BarcodeSetMode(BaseRequest request);
        EFTTransactionResponse BarcodePowerOn(BaseRequest request);
        EFTTransactionResponse BarcodePowerOff(BaseRequest request);
        EFTTransactionResponse BarcodeOverrideScanEvent(BaseRequest request);

    }

}
