/*
 * Declares what an accessory plug-in offers besides payment: a lifecycle and its payment part in
 * IEAManagement, pairing, properties, reading, line items and a family of printer services. Every
 * printer service interface derives from IPrinterService, so each one carries PrintingEvent. Their
 * PrintAsync methods differ in parameters, so one class can implement several of them as
 * overloads.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain.EFT;

namespace MelveDex.Domain.ExternalAccessoryManagement
{
    public delegate void ConnectionStatusChanged(ConnectionStatus status);

    public delegate void PairingEventHandler(string pairingCode);

    public delegate void PrintingStatus(string status);

    /// <summary>An accessory (a payment plug-in): its lifecycle, its payment part, its settings and its log.</summary>
    public interface IEAManagement
    {
        /// <summary>
        /// Raised with the new ConnectionStatus; GetConnectionStatusAsync gives the current status
        /// on demand.
        /// </summary>
        event ConnectionStatusChanged ConnectionStatusChanged;
        /// <summary>
        /// InitAsync and TerminateAsync start and end the plug-in's life. The interface itself does
        /// not enforce that InitAsync comes before its other members.
        /// </summary>
        Task InitAsync();
        Task TerminateAsync();
        /// <summary>
        /// Returns the payment part typed as IEFT, which exposes only feature flags; payment
        /// operations are declared on IPED and the other payment interfaces.
        /// </summary>
        IEFT GetEFT();
        Task<ConnectionStatus> GetConnectionStatusAsync();
        Task<List<InterfaceTypes>> GetPluginFeaturesAsync();
        ISettingsService GetSettingsService();
        void SetLogService(ILogService logService);
    }

    public interface IPrinter
    {
        IPrinterService GetPrinterService();
    }

    public interface IPrinterService
    {
        event PrintingStatus PrintingEvent;
    }

    public interface IReprintLast : IPrinterService
    {
        Task PrintAsync();
    }

    /// <summary>
    /// Has no members of its own, only the PrintingEvent it inherits from IPrinterService.
    /// </summary>
    public interface IReprint : IPrinterService
    {
    }

    public interface IReprintReceipt : IPrinterService
    {
        Task PrintAsync(TransactionIdentification ids);
    }

    public interface IPair
    {
        Task<bool> UnpairDeviceAsync();
        Task<bool> IsPairedAsync();
    }

    public interface IPairOnPOS
    {
        /// <summary>
        /// IPairOnPOS and IPairOnTerminal both declare PairDeviceAsync, one taking a PIN and one
        /// taking nothing, so one class can implement both. The terminal variant reports its code
        /// through PairingCodeCreated.
        /// </summary>
        Task<bool> PairDeviceAsync(string pin);
    }

    public interface IPairOnTerminal
    {
        Task<bool> PairDeviceAsync();
        event PairingEventHandler PairingCodeCreated;
    }

    public interface IProperties
    {
        Task<Dictionary<EAMProperties, string>> GetPropertiesAsync();
        Task SetPropertyAsync(EAMProperties key, string value);
    }

    public interface IExternalConfiguration
    {
        Task UpdateAsync();
    }

    public interface IReader
    {
        Task<ReaderResponse> ReadAsync(ReaderRequest request);
    }
}

namespace MelveDex.Domain.ExternalAccessoryManagement
{
    /// <summary>How a barcode reader scans; the values are the POS's.</summary>
    public enum ScanMode
    {
    }

    /// <summary>The kind of a bitmap to print; the values are the POS's.</summary>
    public enum BitmapType
    {
    }

    /// <summary>The outcome of showing line items; the values are the POS's.</summary>
    public enum LineItemResult
    {
    }

    public interface IBarcodeReaderService
    {
        /// <summary>
        /// ScanMode, BitmapType and LineItemResult declare no members, so every value passed in or
        /// returned with them is a cast number, and an unset one is 0.
        /// </summary>
        void SetMode(ScanMode mode);
        void PowerOn();
        void PowerOff();
        object OverrideScanEvent();
    }

    public interface IBarcodeReader
    {
        IBarcodeReaderService GetBarcodeReaderService();
    }

    public interface ILineItemsService
    {
        Task<LineItemResult> AddLineItems(AddLineItemRequest request);
        Task<LineItemResult> RemoveAllLineItems();
    }

    public interface ILineItems
    {
        ILineItemsService GetLineItemsService();
    }

    public interface ILineFeedPrinting : IPrinterService
    {
        Task<object> LineFeed();
        void FinishOnLineFeed(bool finish);
    }

    public interface IPrinterFontHandle : IPrinterService
    {
        object GetFontFamily();
        void SetAbsolutePath(string path);
    }

    public interface ITextPrinting : IPrinterService
    {
        Task<object> PrintAsync(string text);
    }

    public interface IReceiptPrinting : IPrinterService
    {
        Task<object> PrintAsync(List<ReceiptLine> lines);
    }

    public interface IBitmapPrinting : IPrinterService
    {
        Task<object> PrintAsync(object bitmap, BitmapType bitmapType);
    }

    public interface IReprintReceiptType : IPrinterService
    {
        Task<object> PrintAsync(ReceiptType receiptType);
    }
}
