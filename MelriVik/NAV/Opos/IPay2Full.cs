namespace MelriVik.NAV.Opos
{
    /// <summary>
    /// An EFT device that offers the session API with its printer, reader, gift card, line item and barcode reader parts.
    /// </summary>
    public interface IPay2Full : IPay2, IPayPrinter, IPayReader, IPayGiftCard, IPayLineItems, IPayBarcodeReader
    {
    }
}
