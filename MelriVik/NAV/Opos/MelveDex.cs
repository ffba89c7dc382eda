/*
 * Adapts a payment service to an OPOS-style device interface and to a request/response interface.
 * Most public methods follow the same steps. They log their input, test whether the service's EAM
 * or EFT object implements the capability interface they need, and run that async call to
 * completion through AsyncContext.Run. They then convert the result with Mapper, and on failure
 * they log, store the message in m_lastError and rethrow. StartService must run first because it
 * creates the logger and the PayService that nearly every other method uses; SetSettings and
 * OpenDevice then push settings, attach PayService events and initialise the accessory, and
 * CloseDevice detaches them and terminates it. The overloads taking amounts and ids wrap their EFT
 * call in a session start and finish whenever the service supports sessions, while the overloads
 * taking request objects do not, and pairing and progress messages are forwarded to OnDataEvent
 * subscribers and to a WCF callback channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Nito.AsyncEx;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Factory.Standard2;
using MelriVik.NAV.Opos.Objects;
using MelriVik.NAV.Opos.Properties;
using MelriVik.Pay;
using NLog;
using AmountBreakdown = MelriVik.NAV.Opos.Objects.AmountBreakdown;
using AuthorizationStatus = MelriVik.NAV.Opos.Objects.AuthorizationStatus;
using BaseRequest = MelriVik.NAV.Opos.Objects.BaseRequest;
using Receipt = MelriVik.NAV.Opos.Objects.Receipt;
using ResultCode = MelriVik.NAV.Opos.Objects.ResultCode;
using ReportResponse = MelriVik.NAV.Opos.Objects.ReportResponse;
using SessionResponse = MelriVik.NAV.Opos.Objects.SessionResponse;
using Setting = MelriVik.NAV.Setting;
using TenderType = MelriVik.NAV.Opos.Objects.TenderType;
using TransactionIdentification = MelriVik.NAV.Opos.Objects.TransactionIdentification;

namespace MelriVik.NAV.Opos
{
    /// <summary>
    /// LS Pay Opos device
    /// </summary>
    public class MelveDex : Device, IPay2Full
    {
        /// <summary>
        /// Payservice to invoke
        /// </summary>
        private PayService _payService;

        /// <summary>
        /// Underlying WCF callback channel
        /// </summary>
        private IEFTCallback _eftCallback = null;

        /// <summary>
        /// Property for pairing code from terminal on pair
        /// </summary>
        private string _lastPairingCode;

        /// <summary>
        /// EFT settings
        /// </summary>
        private List<Setting> _settings;

        /// <summary>
        /// PaymentProvider to use.
        /// </summary>
        private readonly int _paymentProvider;

        /// <summary>
        /// nLog logger instance
        /// </summary>
        private Logger _logger;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="paymentProvider"></param>
        public MelveDex(int paymentProvider = -1)
        {
            // DeviceType is fixed to the EFT type name at construction and is never reassigned in
            // this class. paymentProvider defaults to -1 when omitted and is only read when
            // StartService builds the PayService, so changing the provider means creating a new
            // instance.
            base.DeviceType = DeviceTypes.EFT.ToString();
            _paymentProvider = paymentProvider;
            // An empty pairing code makes GetPairingCode return the NoCodeAvailable resource until
            // PairingCodeCreated stores a real code. The callback channel starts unset and is
            // filled in lazily by ProgressUpdate.
            _lastPairingCode = "";
            _eftCallback = null;
        }

        /// <summary>
        /// Initialize the logger and start the Pay Service
        /// </summary>
        /// <exception cref="Exception"></exception>
        public void StartService()
        {
            try
            {
                // A device that has no ID yet gets one from Path.GetRandomFileName with the dot
                // removed, so a generated name of the form 'xxxxxxxx.yyy' becomes 'xxxxxxxxyyy'.
                // This ID is also the logger name and is handed to PayService, so it has to be
                // settled before either is created.
                base.DeviceID = string.IsNullOrEmpty(base.DeviceID) ? Path.GetRandomFileName().Replace(".", "") : base.DeviceID;

                // Every later method writes through _logger, so startup stops here with an
                // exception when NLog has no configuration loaded.
                if (LogManager.Configuration == null)
                {
                    throw new Exception("Logging configuration is missing. Unable to continue.");
                }

                _logger = LogManager.GetLogger(base.DeviceID);
                if (_logger == null)
                {
                    throw new Exception("Failed to create logger. Unable to continue.");
                }

                // Sets the NLog global context variable eftLogDir to an eftlog folder below the
                // common application data directory, so any NLog layout that references this
                // variable resolves to that folder. The value is set once per StartService call
                // and is shared by all loggers in the process.
                GlobalDiagnosticsContext.Set("eftLogDir", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MelriVik\\LS Hardware Station\\eftlog");
                _logger.Debug("Logger initialized");

                // Mapper shares this logger. PayService is created only here, so any method other
                // than the constructor that runs before StartService finds _payService and _logger
                // still null.
                Mapper.Logger = _logger;
                _payService = new PayService(_paymentProvider, _logger, base.DeviceID);
            }
            catch (Exception e)
            {
                // Any failure above, including the two configuration checks, is wrapped with the
                // original as inner exception, so callers get one message prefix while the cause
                // stays available.
                throw new Exception("Failed to start Pay service: " + e.Message, e);
            }
        }

        #region Event definitions

        /// <summary>
        /// Event to catch input from pin pads
        /// </summary>
        public event EventHandler<EFTEventArgs> OnDataEvent;

        #endregion

        #region Properties

        /// <summary>
        /// Indicates whether the device is enabled or disabled.
        /// True if enabled, else False
        /// </summary>
        /// <remarks>If False (disabled) the device will not receive any event notifications.</remarks>
        public bool DeviceEnabled { get; set; }

        #endregion

        #region Methods

        #region Settings

        /// <summary>
        /// Retrieve all settings related to the Pay Service
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public List<Setting> GetSettings()
        {
            try
            {
                // Reads the settings from the PayService rather than returning the list held by
                // SetSettings, and converts them to this namespace's Setting type.
                return Mapper.Convert(_payService.GetSettings());
            }
            catch (Exception e)
            {
                // m_lastError is inherited and keeps the last failure text for the device's error
                // reporting. The bare throw keeps the original stack trace. This log, store and
                // rethrow pattern repeats in nearly every method below.
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Set the settings of the Pay Service
        /// </summary>
        /// <param name="settings"></param>
        /// <exception cref="Exception"></exception>
        public void SetSettings(List<Setting> settings)
        {
            // Only stores the list; nothing reaches the PayService until OpenDevice converts and
            // applies it, so SetSettings has to be called before OpenDevice for the values to take
            // effect. The list is kept by reference, and a null list is passed on unchanged to
            // Mapper.Convert at open time.
            _settings = settings;
        }

        #endregion

        /// <summary>
        /// Get the pairing code
        /// </summary>
        /// <returns></returns>
        public string GetPairingCode()
        {
            // Returns the code stored by the most recent PairingCodeCreated event. A code that was
            // never set, or that arrived as an empty string, falls back to the NoCodeAvailable
            // resource text.
            if (!string.IsNullOrEmpty(_lastPairingCode))
            {
                return _lastPairingCode;
            }

            return Resources.NoCodeAvailable;
        }

        /// <summary>
        /// Request a transaction
        /// </summary>
        /// <param name="request">Object containing transaction type, Amount, Tendertype and OriginalTransactionId to reference for Refund / Void</param>
        /// <param name="transactionId">General purpose id used for tracing purposes, should be unique per transaction</param>
        /// <returns></returns>
        public EFTResponse Request(GenericEFTRequest request, string transactionId)
        {
            // Dispatches on RequestType to the session-wrapped methods further down. PURCHASE and
            // OFFLINEPURCHASE pass only the amount. REFUND and VOID also pass the tender type and
            // request.TransactionID, which becomes the reference to the earlier transaction. Any
            // other request type returns an Error response, with ClientId echoing transactionId
            // and AuthorizationStatus None, instead of throwing.
            switch (request.RequestType)
            {
                case RequestType.PURCHASE:
                    return Purchase(request.AmountBreakdown, transactionId);
                case RequestType.OFFLINEPURCHASE:
                    return OfflinePurchase(request.AmountBreakdown, transactionId);
                case RequestType.REFUND:
                    return Refund(request.AmountBreakdown, request.TenderType, transactionId, request.TransactionID);
                case RequestType.VOID:
                    return Void(request.AmountBreakdown, request.TenderType, transactionId, request.TransactionID);
                default:
                    return new EFTResponse
                    {
                        ResultCode = ResultCode.Error,
                        Message = Resources.UnknownRequestTypeInEFTRequest,
                        ClientId = transactionId,
                        AuthorizationStatus = AuthorizationStatus.None
                    };
            }
        }

        #region Event handlers

        /// <summary>
        /// PairingCode created event
        /// </summary>
        /// <param name="code"></param>
        private void PairingCodeCreated(string code)
        {
            // The code is stored before the message is raised, so a subscriber reacting to the
            // message can already read it back through GetPairingCode.
            _lastPairingCode = code;
            _logger.Debug($"{nameof(code)}: {code}");

            // The code is inserted into the PleaseEnterTheCodeOnTheDevice resource through
            // string.Format, so it appears in the message only where that resource holds a {0}
            // placeholder.
            EFTDataEvent(string.Format(Resources.PleaseEnterTheCodeOnTheDevice, _lastPairingCode));
        }

        /// <summary>
        /// ConnectionStatusChanged event
        /// </summary>
        /// <param name="connectionStatus"></param>
        private void ConnectionStatusChanged(string connectionStatus)
        {
            // Connection changes are only logged; they are not forwarded to OnDataEvent or to the
            // callback channel.
            _logger.Debug($"{nameof(connectionStatus)}: {connectionStatus}");
        }

        /// <summary>
        /// ProgressUpdate event
        /// </summary>
        /// <param name="message"></param>
        private void ProgressUpdate(string message)
        {
            //Grab and store callback channel if not yet initialized
            if (_eftCallback == null)
            {
                // OperationContext.Current is set only on a thread that is handling a WCF call.
                // The callback channel is therefore captured the first time a progress update
                // arrives on such a thread, and later updates reuse it from any thread. Pairing
                // messages reach the channel only after this capture has happened.
                var operationContext = OperationContext.Current;
                if (operationContext != null)
                {
                    _eftCallback = operationContext.GetCallbackChannel<IEFTCallback>();
                }
            }

            _logger.Debug($"{nameof(message)}: {message}");

            EFTDataEvent(message);
        }

        private void EFTDataEvent(string message)
        {
            // A missing subscriber is logged as a warning rather than treated as an error. The
            // callback channel below is still tried in either case, so a message can reach the WCF
            // client even when no local handler is attached.
            if (OnDataEvent == null)
            {
                _logger.Warn("OnDataEvent is null. The event can not be invoked, subscription may have failed");
            }
            else
            {
                //raise local event
                OnDataEvent?.Invoke(this, new EFTEventArgs(message));
            }

            //raise callback(s) from nav
            _eftCallback?.OnDataEvent(message);
        }

        #endregion

        #region IOposDevice (override to not have to use Device:: on all base methods, add convenient return type)

        /// <summary>
        /// To Get properties from the device
        /// </summary>
        /// <returns></returns>
        string IOposDevice.GetPropertiesText()
        {
            // The explicit IOposDevice members forward to the inherited Device methods of the same
            // name, so the interface and the base class share one implementation.
            return GetPropertiesText();
        }

        Dictionary<string, string> IOposDevice.GetPropertiesDictionary()
        {
            return GetPropertiesDictionary();
        }

        string IOposDevice.GetDeviceType()
        {
            return GetDeviceType();
        }

        string IOposDevice.GetDeviceName()
        {
            return GetDeviceName();
        }

        string IOposDevice.GetDeviceID()
        {
            return GetDeviceID();
        }

        bool IOposDevice.IsVirtual()
        {
            return IsVirtual();
        }

        void IOposDevice.SetDeviceID(string deviceID)
        {
            SetDeviceID(deviceID);
        }

        #endregion

        #region IDevice  (accessors to make difference between the moved- and non-moved base methods clearer)
        /// <summary>
        /// The explicit IDevice properties read and write the inherited base members directly.
        /// DeviceType has only a getter here, so through the interface it keeps the value the
        /// constructor set.
        /// </summary>
        string IDevice.DeviceID
        {
            get { return base.DeviceID; }
            set { base.DeviceID = value; }
        }

        string IDevice.DeviceName
        {
            get { return base.DeviceName; }
            set { base.DeviceName = value; }
        }

        string IDevice.DeviceType
        {
            get { return base.DeviceType; }
        }

        int IDevice.BinaryConversion
        {
            get { return base.BinaryConversion; }
            set { base.BinaryConversion = value; }
        }

        int IDevice.ClaimTimeout
        {
            get { return base.ClaimTimeout; }
            set { base.ClaimTimeout = value; }
        }

        string IDevice.CustomPropertiesProfile
        {
            get { return base.CustomPropertiesProfile; }
            set { base.CustomPropertiesProfile = value; }
        }

        string IDevice.DebugFile
        {
            get { return base.DebugFile; }
            set { base.DebugFile = value; }
        }

        /// <summary>
        /// This and the following explicit IDevice methods forward unchanged to the base Device, so
        /// custom property handling lives entirely in the base class.
        /// </summary>
        void IDevice.ClearErrorInformation()
        {
            base.ClearErrorInformation();
        }

        void IDevice.SetCustomPropertiesProfile(string propertiesProfileID)
        {
            base.SetCustomPropertiesProfile(propertiesProfileID);
        }

        void IDevice.AddCustomProperties(List<CustomProperty> properties)
        {
            base.AddCustomProperties(properties);
        }

        List<CustomProperty> IDevice.MyCustomProperties()
        {
            return base.MyCustomProperties();
        }

        #endregion

        #region IPairOnPOS


        /// <summary>
        /// Pair device method
        /// </summary>
        /// <param name="pin"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public bool PairDevice(string pin = "")
        {
            _logger.Debug($"pin: {pin}");

            try
            {
                // The pairing style is chosen by what the EAM implements. IPairOnPOS is tested
                // first and receives the PIN, and IPairOnTerminal pairs without it. An accessory
                // implementing both takes the POS path, and the default PIN of an empty string is
                // sent as is.
                var eam = _payService.EAM;
                switch (eam)
                {
                    case IPairOnPOS pos:
                        // AsyncContext.Run blocks until the task completes on a single-threaded
                        // context, giving the synchronous bool the interface needs. An exception
                        // from the task surfaces here and is handled by the catch below.
                        return AsyncContext.Run(async () => await pos.PairDeviceAsync(pin));
                    case IPairOnTerminal terminal:
                        return AsyncContext.Run(async () => await terminal.PairDeviceAsync());
                    default:
                        // UnsupportedOperationException is thrown inside the try, so it is logged
                        // and stored in m_lastError like any device failure before it reaches the
                        // caller.
                        throw new UnsupportedOperationException(nameof(PairDevice));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }

        }
        #endregion

        #region IPair

        /// <summary>
        /// Unpair device method
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public bool UnpairDevice()
        {
            _logger.Debug("");

            try
            {
                // Unpairing is offered only by accessories implementing IPair. Any other accessory
                // ends in UnsupportedOperationException, which is logged and rethrown.
                switch (_payService.EAM)
                {
                    case IPair eam:
                        return AsyncContext.Run(async () => await eam.UnpairDeviceAsync());
                    default:
                        throw new UnsupportedOperationException(nameof(UnpairDevice));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Check paried status method
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public bool IsPaired()
        {
            _logger.Debug("");

            try
            {
                // Uses the same IPair test as UnpairDevice. The pairing state comes from the
                // accessory each time and is not cached in this class.
                switch (_payService.EAM)
                {
                    case IPair eam:
                        return AsyncContext.Run(async () => await eam.IsPairedAsync());
                    default:
                        throw new UnsupportedOperationException(nameof(IsPaired));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }
        #endregion

        #region IPrinter
        /// <summary>
        /// Reprint the last receipt printed.
        /// </summary>
        public void Reprint()
        {
            _logger.Debug("");

            try
            {
                // The fully qualified IPrinter name selects the accessory-management printer
                // interface over any other IPrinter in scope. Reprinting needs both that accessory
                // and a printer service that implements IReprintLast; a missing part falls through
                // to UnsupportedOperationException.
                if (_payService.EAM is global::MelveDex.Domain.ExternalAccessoryManagement.IPrinter printerAccessory)
                {
                    if (printerAccessory.GetPrinterService() is IReprintLast service)
                    {
                        // The task returned by PrintAsync is not awaited, so this method returns
                        // as soon as printing has been started. ReprintLast(BaseRequest) is the
                        // variant that blocks until printing finishes.
                        service.PrintAsync();
                        return;
                    }
                }

                throw new UnsupportedOperationException(nameof(Reprint));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Return all available payment providers for the given build. Some providers may be internal and are therefore not supported
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, int> GetPaymentProviders()
        {
            // Walks every value of ExternalAccessoryType and keeps those that IsPSPReleased
            // accepts, keyed by the member name and mapped to its numeric value. These numbers are
            // the values a caller passes as paymentProvider to the constructor.
            var externalServices = new Dictionary<string, int>();
            foreach (ExternalAccessoryType eaType in Enum.GetValues(typeof(ExternalAccessoryType)))
            {
                if (IsPSPReleased(eaType))
                {
                    externalServices.Add(Enum.GetName(typeof(ExternalAccessoryType), eaType) ?? throw new InvalidOperationException(), (int)eaType);
                }
            }

            // The filtered pairs are ordered by name with the default string comparer and copied
            // into a new dictionary. For example, members named B with value 1 and A with value 2
            // are added as A then B.
            return externalServices.OrderBy(x => x.Key).ToDictionary(x => x.Key, y => y.Value);
        }

        //Possibility to block integrations by returning false for isReleased
        private static bool IsPSPReleased(ExternalAccessoryType psp)
        {
            // Works as an allow-list. The members in the first group of cases return true. The two
            // members in the second group, and any member not listed here, fall to default and
            // return false.
            switch (psp)
            {
                case ExternalAccessoryType.Unknown:
                case ExternalAccessoryType.Miura:
                case ExternalAccessoryType.IxdaraNet:
                case ExternalAccessoryType.Test:
                case ExternalAccessoryType.IxdaraIp:
                case ExternalAccessoryType.Vipps:
                case ExternalAccessoryType.Staticoptomatic:
                case ExternalAccessoryType.Edge:
                case ExternalAccessoryType.Adyen:
                case ExternalAccessoryType.iZettle:
                case ExternalAccessoryType.Saferpay:
                case ExternalAccessoryType.Netpay:
                case ExternalAccessoryType.StaticOptomatic2:
                case ExternalAccessoryType.MobilePayDevice:
                case ExternalAccessoryType.Mintec:
                case ExternalAccessoryType.CCV:
                case ExternalAccessoryType.CCVMobile:
                case ExternalAccessoryType.Sybeno:
                case ExternalAccessoryType.Desjardins:
                case ExternalAccessoryType.Cashlogy:
                case ExternalAccessoryType.Stancer:
                case ExternalAccessoryType.SumUp:
                case ExternalAccessoryType.Dibs:
                case ExternalAccessoryType.NoPayment:
                case ExternalAccessoryType.Nets:
                    return true;
                case ExternalAccessoryType.Pensio:
                case ExternalAccessoryType.Napas:
                default:
                    return false;
            }
        }

        #endregion

        #region IReader

        /// <summary>
        /// Read card method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTReaderResponse Read(EFTReaderRequest request)
        {
            _logger.Debug(request);

            try
            {
                switch (_payService.EAM)
                {
                    case IReader eam:
                        // The display text and read type are copied into the accessory's
                        // ReaderRequest. ReadType is cast between the two enums by numeric value,
                        // so both enums must keep matching numbers; the response's ReadType is
                        // cast back the same way.
                        var readerResponse = AsyncContext.Run(async () => await eam.ReadAsync(
                            new ReaderRequest
                            {
                                DisplayText = request.DisplayText,
                                ReadType = (global::MelveDex.Domain.ExternalAccessoryManagement.ReadType)request.ReadType
                            }));
                        // The reader's data is returned as StringData on a response built from the
                        // original request.
                        return new EFTReaderResponse(request)
                        {
                            StringData = readerResponse.Data,
                            ReadType = (MelriVik.NAV.Opos.Objects.ReadType)readerResponse.ReadType
                        };

                    default:
                        throw new UnsupportedOperationException(nameof(Read));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }
        #endregion

        #region IBarcodeReader

        /// <summary>
        /// Set reader mode method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse BarcodeSetMode(BaseRequest request)
        {
            _logger.Debug(request);

            try
            {
                if (_payService.EAM is IBarcodeReader barcodeReader)
                {
                    // request.GetData<ScanMode>() reads the request payload as a ScanMode, so
                    // callers must send that type as data. SetMode is a synchronous call, and the
                    // response carries no result data.
                    barcodeReader.GetBarcodeReaderService().SetMode(request.GetData<ScanMode>());
                    return new EFTTransactionResponse(request);
                }

                throw new UnsupportedOperationException(nameof(BarcodeSetMode));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Power on barcode device method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse BarcodePowerOn(BaseRequest request)
        {
            _logger.Debug(request);

            try
            {
                if (_payService.EAM is IBarcodeReader barcodeReader)
                {
                    // Powering the reader on is a synchronous call on the barcode service. Any
                    // accessory that is not an IBarcodeReader gets UnsupportedOperationException.
                    barcodeReader.GetBarcodeReaderService().PowerOn();
                    return new EFTTransactionResponse(request);
                }

                throw new UnsupportedOperationException(nameof(BarcodePowerOn));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Power off barcode device method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse BarcodePowerOff(BaseRequest request)
        {
            _logger.Debug(request);

            try
            {
                if (_payService.EAM is IBarcodeReader barcodeReader)
                {
                    // Mirrors BarcodePowerOn; the response is built from the request and carries
                    // no result data.
                    barcodeReader.GetBarcodeReaderService().PowerOff();
                    return new EFTTransactionResponse(request);
                }

                throw new UnsupportedOperationException(nameof(BarcodePowerOff));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Setting flag to Override ScanEvent method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse BarcodeOverrideScanEvent(BaseRequest request)
        {
            _logger.Debug(request);

            try
            {
                if (_payService.EAM is IBarcodeReader barcodeReader)
                {
                    // The value returned by OverrideScanEvent is passed back unconverted in Data.
                    return new EFTTransactionResponse(request)
                    {
                        Data = barcodeReader.GetBarcodeReaderService().OverrideScanEvent()
                    };
                }

                throw new UnsupportedOperationException(nameof(BarcodeOverrideScanEvent));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }
        #endregion

        #region IGiftCard

        /// <summary>
        /// Activate gift card method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse GiftcardActivate(EFTTransactionRequest request)
        {
            // All five gift card operations only log a warning and throw NotImplementedException.
            // The throw happens outside any try block, so m_lastError is left unchanged.
            _logger.Warn("Not Implemented");
            throw new NotImplementedException();
        }

        /// <summary>
        /// Add value to gift card method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse GiftcardAddValue(BaseRequest request)
        {
            _logger.Warn("Not Implemented");
            throw new NotImplementedException();
        }

        /// <summary>
        /// Request balance on gift card method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse GiftcardBalanceInquiry(BaseRequest request)
        {
            _logger.Warn("Not Implemented");
            throw new NotImplementedException();
        }

        /// <summary>
        /// Close gift card method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse GiftcardCloseCard(BaseRequest request)
        {
            _logger.Warn("Not Implemented");
            throw new NotImplementedException();
        }

        /// <summary>
        /// Deactivate gift card method
        /// Note: Method is called CloseCard in the OPOS Standard 1.14
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse GiftcardDeactivate(BaseRequest request)
        {
            _logger.Warn("Not Implemented");
            throw new NotImplementedException();
        }
        #endregion

        #region IPayLineItems

        /// <summary>
        /// Add line item to the device to track the transaction
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse AddLineItems(LineItemRequest request)
        {
            _logger.Debug(request);

            try
            {
                // Line items need an accessory implementing ILineItems; any other accessory gets
                // UnsupportedOperationException.
                switch (_payService.EAM)
                {
                    case ILineItems eam:
                        return new EFTTransactionResponse(request)
                        {
                            LineItemResult = (MelriVik.NAV.Opos.Objects.LineItemResult)AsyncContext.Run(async () =>
                            {
                                // The AddLineItemRequest is built inside the async lambda. The
                                // items are converted through Mapper and the three running totals
                                // are copied unchanged. The accessory's result is then cast to
                                // this namespace's LineItemResult by numeric value.
                                var lineItemsService = eam.GetLineItemsService();
                                var addLineItemRequest = new AddLineItemRequest
                                {
                                    LineItems = Mapper.Convert(request.LineItems),
                                    RunningSubTotal = request.RunningSubTotal,
                                    RunningTaxAmount = request.RunningTaxAmount,
                                    RunningTransAmount = request.RunningTransAmount
                                };
                                return await lineItemsService.AddLineItems(addLineItemRequest);
                            })
                        };
                    default:
                        throw new UnsupportedOperationException(nameof(AddLineItems));
                }

            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Remove all line items from the device to clear the unfinished transaction
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse RemoveAllLineItems(LineItemRequest request)
        {
            _logger.Debug(request);

            try
            {
                switch (_payService.EAM)
                {
                    case ILineItems eam:
                        return new EFTTransactionResponse(request)
                        {
                            LineItemResult = (MelriVik.NAV.Opos.Objects.LineItemResult)AsyncContext.Run(async () =>
                            {
                                // No line-item data is sent; the request argument is only used to
                                // build the response, and the clear result is cast by numeric
                                // value like in AddLineItems.
                                return await eam.GetLineItemsService().RemoveAllLineItems();
                            })
                        };
                    default:
                        throw new UnsupportedOperationException(nameof(RemoveAllLineItems));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        #endregion

        #region IPayPrinter

        #region ILineFeedPrinting

        /// <summary>
        /// Feed line method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse LineFeed(BaseRequest request)
        {
            _logger.Debug(request);

            try
            {
                // The printing methods below all follow this pattern. The EAM must be a printer
                // accessory, and its printer service must implement the specific printing
                // interface; otherwise the method throws UnsupportedOperationException.
                if (_payService.EAM is global::MelveDex.Domain.ExternalAccessoryManagement.IPrinter printerAccessory)
                {
                    if (printerAccessory.GetPrinterService() is ILineFeedPrinting service)
                    {
                        return new EFTTransactionResponse(request)
                        {
                            Data = AsyncContext.Run(async () =>
                            {
                                // The LineFeed task runs to completion, and its result is returned
                                // unconverted in Data.
                                return await service.LineFeed();
                            })
                        };
                    }
                }

                throw new UnsupportedOperationException(nameof(LineFeed));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Finish on feed method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse FinishOnLineFeed(BaseRequest request)
        {
            _logger.Debug(request);

            try
            {
                if (_payService.EAM is global::MelveDex.Domain.ExternalAccessoryManagement.IPrinter printerAccessory)
                {
                    if (printerAccessory.GetPrinterService() is ILineFeedPrinting service)
                    {
                        // The payload is read as a bool and passed as the flag, so callers must
                        // send a boolean as data. The call is synchronous and the response carries
                        // no result.
                        service.FinishOnLineFeed(request.GetData<bool>());
                        return new EFTTransactionResponse(request);
                    }
                }

                throw new UnsupportedOperationException(nameof(FinishOnLineFeed));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }
        #endregion

        #region IPrinterFontHandle
        /// <summary>
        /// Get font family methopd
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse GetFontFamily(BaseRequest request)
        {
            _logger.Debug(request);

            try
            {
                if (_payService.EAM is global::MelveDex.Domain.ExternalAccessoryManagement.IPrinter printerAccessory)
                {
                    if (printerAccessory.GetPrinterService() is IPrinterFontHandle service)
                    {
                        // The font family comes from a synchronous call on the printer service and
                        // is returned unconverted in Data.
                        return new EFTTransactionResponse(request)
                        {
                            Data = service.GetFontFamily()
                        };
                    }
                }

                throw new UnsupportedOperationException(nameof(GetFontFamily));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Set absolute path method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse SetAbsolutePath(BaseRequest request)
        {
            _logger.Debug(request);

            try
            {
                if (_payService.EAM is global::MelveDex.Domain.ExternalAccessoryManagement.IPrinter printerAccessory)
                {
                    if (printerAccessory.GetPrinterService() is IPrinterFontHandle service)
                    {
                        // The payload is read as a string and handed to the font handler as the
                        // absolute path. Nothing here checks that the path exists.
                        service.SetAbsolutePath(request.GetData<string>());
                        return new EFTTransactionResponse(request);
                    }
                }

                throw new UnsupportedOperationException(nameof(SetAbsolutePath));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        #endregion

        #region ITextPrinting

        /// <summary>
        /// Print text method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse PrintText(BaseRequest request)
        {
            _logger.Debug(request);

            try
            {
                if (_payService.EAM is global::MelveDex.Domain.ExternalAccessoryManagement.IPrinter printerAccessory)
                {
                    if (printerAccessory.GetPrinterService() is ITextPrinting service)
                    {
                        return new EFTTransactionResponse(request)
                        {
                            Data = AsyncContext.Run(async () =>
                            {
                                // The payload is read as the text to print, and the print task's
                                // result is returned unconverted in Data.
                                return await service.PrintAsync(request.GetData<string>());
                            })
                        };
                    }
                }

                throw new UnsupportedOperationException(nameof(PrintText));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        #endregion

        #region IReceiptPrinting

        /// <summary>
        /// Print receipt method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse PrintReceipt(EFTPrintingRequest request)
        {
            _logger.Debug(request);

            try
            {
                if (_payService.EAM is global::MelveDex.Domain.ExternalAccessoryManagement.IPrinter printerAccessory)
                {
                    if (printerAccessory.GetPrinterService() is IReceiptPrinting service)
                    {
                        return new EFTTransactionResponse(request)
                        {
                            Data = AsyncContext.Run(async () =>
                            {
                                // The print buffer is converted by Mapper into the accessory's
                                // receipt format before printing, and the task's result becomes
                                // Data.
                                return await service.PrintAsync(Mapper.Convert(request.PrintBuffer));
                            })
                        };
                    }
                }

                throw new UnsupportedOperationException(nameof(PrintReceipt));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }
        #endregion

        #region IBitmapPrinting

        /// <summary>
        /// Print bitmap method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse PrintBitmap(EFTPrintingRequest request)
        {
            _logger.Debug(request);
            try
            {
                if (_payService.EAM is global::MelveDex.Domain.ExternalAccessoryManagement.IPrinter printerAccessory)
                {
                    if (printerAccessory.GetPrinterService() is IBitmapPrinting service)
                    {
                        return new EFTTransactionResponse(request)
                        {
                            Data = AsyncContext.Run(async () =>
                            {
                                // The bitmap is passed as received, and BitmapType is cast to the
                                // accessory enum by numeric value, so both enums must keep
                                // matching numbers.
                                return await service.PrintAsync(request.Bitmap, (global::MelveDex.Domain.ExternalAccessoryManagement.BitmapType)request.BitmapType);
                            })
                        };
                    }
                }

                throw new UnsupportedOperationException(nameof(PrintBitmap));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        #endregion

        #region IReprintReceipt
        /// <summary>
        /// Reprint receipt method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse Reprint(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                if (_payService.EAM is global::MelveDex.Domain.ExternalAccessoryManagement.IPrinter printerAccessory)
                {
                    if (printerAccessory.GetPrinterService() is IReprintReceipt service)
                    {
                        AsyncContext.Run(async () =>
                        {
                            // OriginalTransactionIds is converted to the accessory's reference
                            // type to select which receipts to reprint. The call blocks until
                            // printing ends, and the response carries no data.
                            await service.PrintAsync(Mapper.Convert(request.OriginalTransactionIds));
                        });
                        return new EFTTransactionResponse(request);
                    }
                }

                throw new UnsupportedOperationException(nameof(Reprint));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }
        #endregion

        #region IReprintLast
        /// <summary>
        /// Reprint last method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse ReprintLast(BaseRequest request)
        {
            _logger.Debug(request);
            try
            {
                if (_payService.EAM is global::MelveDex.Domain.ExternalAccessoryManagement.IPrinter printerAccessory)
                {
                    if (printerAccessory.GetPrinterService() is IReprintLast service)
                    {
                        // Unlike Reprint(), this waits for the print task to finish, so a failing
                        // print reaches the catch below.
                        AsyncContext.Run(async () =>
                        {
                            await service.PrintAsync();
                        });
                        return new EFTTransactionResponse(request);
                    }
                }

                throw new UnsupportedOperationException(nameof(ReprintLast));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }
        #endregion
        #endregion

        #region IPayReader

        /// <summary>
        /// Make a purchase
        /// </summary>
        /// <param name="amountBreakdown"></param>
        /// <param name="transactionId">General purpose id used for tracing purposes, should be unique per transaction</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTResponse Purchase(AmountBreakdown amountBreakdown, string transactionId)
        {
            _logger.Debug(amountBreakdown);
            _logger.Debug($"{nameof(transactionId)}: {transactionId}");

            try
            {
                // The request is mapped before any session is opened. The finally block below runs
                // FinishSessionAsync whenever EFT is an ISession, including when mapping or
                // StartSessionAsync threw before a session began.
                var request = Mapper.PurchaseRequest(amountBreakdown, transactionId);
                // The single-case switch is a type test: only EFT services implementing ISession
                // get a session keyed by transactionId. The SessionResponse from StartSessionAsync
                // is not inspected, so the purchase is attempted whatever it reports.
                switch (_payService.EFT)
                {
                    case ISession session:
                        AsyncContext.Run(async () =>
                        {
                            return await session.StartSessionAsync(transactionId);
                        });
                        break;
                }
                // PurchaseAsync needs no capability test because it is called on EFT's declared
                // type. Mapper.Convert turns the domain response into the EFTResponse returned
                // here.
                return Mapper.Convert(AsyncContext.Run(async () => { return await _payService.EFT.PurchaseAsync(request); }));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
            finally
            {
                // Closes the session after both success and failure. If FinishSessionAsync itself
                // throws, that exception replaces the one being rethrown from the catch.
                switch (_payService.EFT)
                {
                    case ISession session:
                        AsyncContext.Run(async () =>
                        {
                            return await session.FinishSessionAsync();
                        });
                        break;
                }
            }
        }

        /// <summary>
        /// Void a transaction
        /// </summary>
        /// <param name="amountBreakdown"></param>
        /// <param name="tenderType"></param>
        /// <param name="transactionId">General purpose id used for tracing purposes, should be unique per transaction</param>
        /// <param name="eftTransactionId">id of transaction to void</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTResponse Void(AmountBreakdown amountBreakdown, TenderType tenderType, string transactionId, string eftTransactionId)
        {
            _logger.Debug(amountBreakdown);
            _logger.Debug($"{nameof(tenderType)}: {tenderType}");
            _logger.Debug($"{nameof(transactionId)}: {transactionId}");
            _logger.Debug($"{nameof(eftTransactionId)}: {eftTransactionId}");

            try
            {
                // Uses the same session bracket as Purchase. eftTransactionId identifies the
                // transaction being voided, while transactionId keys the session and is also
                // passed into the VoidRequest.
                var request = Mapper.VoidRequest(amountBreakdown, tenderType, transactionId, eftTransactionId);
                switch (_payService.EFT)
                {
                    case ISession session:
                        AsyncContext.Run(async () =>
                        {
                            return await session.StartSessionAsync(transactionId);
                        });
                        break;
                }
                return Mapper.Convert(AsyncContext.Run(async () => { return await _payService.EFT.VoidAsync(request); }));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
            finally
            {
                switch (_payService.EFT)
                {
                    case ISession session:
                        AsyncContext.Run(async () =>
                        {
                            return await session.FinishSessionAsync();
                        });
                        break;
                }
            }
        }

        /// <summary>
        /// Make a refund
        /// </summary>
        /// <param name="amountBreakdown"></param>
        /// <param name="tenderType"></param>
        /// <param name="transactionId">General purpose id used for tracing purposes, should be unique per transaction</param>
        /// <param name="eftTransactionId">id of transaction to refund</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTResponse Refund(AmountBreakdown amountBreakdown, TenderType tenderType, string transactionId, string eftTransactionId)
        {
            _logger.Debug(amountBreakdown);
            _logger.Debug($"{nameof(tenderType)}: {tenderType}");
            _logger.Debug($"{nameof(transactionId)}: {transactionId}");
            _logger.Debug($"{nameof(eftTransactionId)}: {eftTransactionId}");

            try
            {
                // Follows the same steps as Void, but the mapped request goes to RefundAsync.
                // eftTransactionId references the original transaction, and the amount breakdown
                // carries the value to refund.
                var request = Mapper.RefundRequest(amountBreakdown, tenderType, transactionId, eftTransactionId);
                switch (_payService.EFT)
                {
                    case ISession session:
                        AsyncContext.Run(async () =>
                        {
                            return await session.StartSessionAsync(transactionId);
                        });
                        break;
                }
                return Mapper.Convert(AsyncContext.Run(async () => { return await _payService.EFT.RefundAsync(request); }));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
            finally
            {
                switch (_payService.EFT)
                {
                    case ISession session:
                        AsyncContext.Run(async () =>
                        {
                            return await session.FinishSessionAsync();
                        });
                        break;
                }
            }
        }

        /// <summary>
        /// Cancel the ongoing transaction
        /// </summary>
        public void Cancel()
        {
            _logger.Debug("");

            try
            {
                // Cancel opens no session. Only an EFT implementing ICancel is asked to cancel;
                // any other service reaches the warning below and the method returns normally
                // without touching m_lastError.
                switch (_payService.EFT)
                {
                    case ICancel eft:
                        AsyncContext.Run(async () =>
                        {
                            await eft.CancelAsync();
                        });
                        return;
                }

                _logger.Warn("Cancel is not supported on the device");
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Gets the entire unparsed data from the EFT device so it can be parsed elsewhere or stored.
        /// </summary>
        /// <returns>The raw transaction data from the last transaction</returns>
        public string GetLastRawTransaction()
        {
            _logger.Debug("");

            try
            {
                // Opens a session with an empty transaction id because no transaction is started.
                // The raw data is then read directly from the EFT service and returned
                // unconverted.
                switch (_payService.EFT)
                {
                    case ISession eft:
                        AsyncContext.Run(async () =>
                        {
                            return await eft.StartSessionAsync("");
                        });
                        break;
                }

                return AsyncContext.Run(async () => { return await _payService.EFT.GetLastRawTransactionDataAsync(); });
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
            finally
            {
                switch (_payService.EFT)
                {
                    case ISession eft:
                        AsyncContext.Run(async () =>
                        {
                            return await eft.FinishSessionAsync();
                        });
                        break;
                }
            }
        }

        #endregion

        #region IGetTransaction

        /// <summary>
        /// Get a transaction from the device
        /// </summary>
        /// <param name="transactionID"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTResponse GetTransaction(string transactionID)
        {
            _logger.Debug($"{nameof(transactionID)}: {transactionID}");

            try
            {
                // The id is wrapped in a TransactionIdentification so that Mapper can convert it
                // to the domain reference type expected by GetTransactionAsync.
                var reference = new TransactionIdentification
                {
                    TransactionId = transactionID
                };
                switch (_payService.EFT)
                {
                    case ISession session:
                        AsyncContext.Run(async () =>
                        {
                            return await session.StartSessionAsync("");
                        });
                        break;
                }
                
                // The session is opened before this capability test. A service that lacks
                // IGetTransaction therefore still opens and, in finally, finishes a session before
                // UnsupportedOperationException reaches the caller.
                switch (_payService.EFT)
                {
                    case IGetTransaction eft:
                        return Mapper.Convert(AsyncContext.Run(async () =>
                        {
                            return await eft.GetTransactionAsync(Mapper.Convert(reference));
                        }));
                    default:
                        throw new UnsupportedOperationException(nameof(GetTransaction));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
            finally
            {
                switch (_payService.EFT)
                {
                    case ISession eft:
                        AsyncContext.Run(async () =>
                        {
                            return await eft.FinishSessionAsync();
                        });
                        break;
                }
            }
        }
        #endregion

        /// <summary>
        /// Get last transaction result from device
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTResponse GetLastTransaction()
        {
            _logger.Debug("");

            try
            {
                // Opens the same empty-id session as GetLastRawTransaction. The result is
                // converted to EFTResponse instead of being returned raw.
                switch (_payService.EFT)
                {
                    case ISession eft:
                        AsyncContext.Run(async () =>
                        {
                            return await eft.StartSessionAsync("");
                        });
                        break;
                }

                return Mapper.Convert(AsyncContext.Run(async () => { return await _payService.EFT.GetLastTransactionAsync(); }));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
            finally
            {
                switch (_payService.EFT)
                {
                    case ISession eft:
                        AsyncContext.Run(async () =>
                        {
                            return await eft.FinishSessionAsync();
                        });
                        break;
                }
            }
        }

        /// <summary>
        /// Get Card data
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        /// <exception cref="UnauthorizedAccessException"></exception>
        public Dictionary<string, string> GetCardData()
        {
            _logger.Debug("");

            try
            {
                switch (_payService.EFT)
                {
                    case ISession session:
                        AsyncContext.Run(async () =>
                        {
                            return await session.StartSessionAsync("");
                        });
                        break;
                }
                
                // The card data dictionary from the EFT service is returned unconverted.
                switch (_payService.EFT)
                {
                    case ICardData eft:
                        return AsyncContext.Run(async () => { return await eft.GetCardData(); });
                }

                // Without ICardData this method throws UnauthorizedAccessException rather than
                // UnsupportedOperationException, so callers must handle that type for the
                // unsupported case. GetCardData(EFTTransactionRequest) uses
                // UnsupportedOperationException instead.
                throw new UnauthorizedAccessException();
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
            finally
            {
                switch (_payService.EFT)
                {
                    case ISession eft:
                        AsyncContext.Run(async () =>
                        {
                            return await eft.FinishSessionAsync();
                        });
                        break;
                }
            }
        }

        /// <summary>
        /// Make an offline purchase (store & forward)
        /// </summary>
        /// <param name="amountBreakdown"></param>
        /// <param name="transactionId">General purpose id used for tracing purposes, should be unique per transaction</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTResponse OfflinePurchase(AmountBreakdown amountBreakdown, string transactionId)
        {
            _logger.Debug(amountBreakdown);
            _logger.Debug($"{nameof(transactionId)}: {transactionId}");

            try
            {
                // Uses the same PurchaseRequest mapping and session bracket as an online purchase.
                // Only the call differs: PurchaseOfflineAsync requires IOfflineEFT, and without it
                // the session is still opened and finished around the thrown exception.
                var request = Mapper.PurchaseRequest(amountBreakdown, transactionId);
                switch (_payService.EFT)
                {
                    case ISession session:
                        AsyncContext.Run(async () =>
                        {
                            return await session.StartSessionAsync(transactionId);
                        });
                        break;
                }
                
                switch (_payService.EFT)
                {
                    case IOfflineEFT eft:
                        return Mapper.Convert(AsyncContext.Run(async () =>
                        {
                            return await eft.PurchaseOfflineAsync(request);
                        }));
                }

                throw new UnsupportedOperationException(nameof(OfflinePurchase));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
            finally
            {
                switch (_payService.EFT)
                {
                    case ISession eft:
                        AsyncContext.Run(async () =>
                        {
                            return await eft.FinishSessionAsync();
                        });
                        break;
                }
            }
        }

        /// <summary>
        /// Retrieve X Report
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public ReportResponse GetXReport()
        {
            _logger.Debug("");

            try
            {
                switch (_payService.EFT)
                {
                    case ISession session:
                        AsyncContext.Run(async () =>
                        {
                            return await session.StartSessionAsync("");
                        });
                        break;
                }
                
                switch (_payService.EFT)
                {
                    case IReport eft:
                        // The receipt type passed to Mapper.Convert tags the result as an X
                        // report; GetZReport passes ZReport through the same conversion.
                        return Mapper.Convert(AsyncContext.Run(async () => { return await eft.XReportAsync(); }), Receipt.ReceiptType.XReport);
                    default:
                        throw new UnsupportedOperationException(nameof(GetXReport));
                }

            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
            finally
            {
                switch (_payService.EFT)
                {
                    case ISession eft:
                        AsyncContext.Run(async () =>
                        {
                            return await eft.FinishSessionAsync();
                        });
                        break;
                }
            }

        }

        /// <summary>
        /// Retrieve Z Report
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public ReportResponse GetZReport()
        {
            _logger.Debug("");

            try
            {
                switch (_payService.EFT)
                {
                    case ISession session:
                        AsyncContext.Run(async () =>
                        {
                            return await session.StartSessionAsync("");
                        });
                        break;
                }

                switch (_payService.EFT)
                {
                    case IReport eft:
                        // Mirrors GetXReport, including the empty-id session around the call, but
                        // requests the Z report and tags the receipt as ZReport.
                        return Mapper.Convert(AsyncContext.Run(async () => { return await eft.ZReportAsync(); }),
                            Receipt.ReceiptType.ZReport);
                    default:
                        throw new UnsupportedOperationException(nameof(GetZReport));
                }

            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
            finally
            {
                switch (_payService.EFT)
                {
                    case ISession eft:
                        AsyncContext.Run(async () =>
                        {
                            return await eft.FinishSessionAsync();
                        });
                        break;
                }
            }

        }

        #region IVerifySignature

        /// <summary>
        /// Verify the signature, should only be called after calling PrintSignature, UpdateSignature or SelectSignatureLine on 
        /// the terminal/live is selected Note: confirm, can always be called but will be ignored if not in the right state
        /// </summary>
        /// <param name="confirm"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTResponse VerifySignature(bool confirm)
        {
            _logger.Debug($"{nameof(confirm)}: {confirm}");

            try
            {
                // Unlike the transaction methods, no session is opened or closed around signature
                // verification. The confirm flag is passed straight through, and the result is
                // converted to EFTResponse.
                switch (_payService.EFT)
                {
                    case ISignatureVerification eft:
                        return Mapper.Convert(AsyncContext.Run(async () => { return await eft.VerifySignatureAsync(confirm); }));
                    default:
                        throw new UnsupportedOperationException(nameof(VerifySignature));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }

        }

        #endregion

        #region IConfirmVoiceAuthentication

        /// <summary>
        /// Verify voice authorization. If the authorization code is wrong, this will be 
        /// declined, otherwise it's approved. The authorizationcode has to be the code in the transaction log.
        /// </summary>
        /// <param name="authorizationCode"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTResponse ConfirmVoiceAuthentication(string authorizationCode)
        {
            _logger.Debug($"{nameof(authorizationCode)}: {authorizationCode}");

            try
            {
                // Requires IVoiceAuthentication and, like VerifySignature, runs without a session.
                // The authorisation code is passed through unchanged.
                switch (_payService.EFT)
                {
                    case IVoiceAuthentication eft:
                        return Mapper.Convert(AsyncContext.Run(async () =>
                        {
                            return await eft.ConfirmVoiceAuthenticationAsync(authorizationCode);
                        }));
                    default:
                        throw new UnsupportedOperationException(nameof(ConfirmVoiceAuthentication));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Make a pre authentication
        /// </summary>
        /// <param name="amountBreakdown"></param>
        /// <param name="transactionId">General purpose id used for tracing purposes, should be unique per transaction</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTResponse PreAuth(AmountBreakdown amountBreakdown, string transactionId)
        {
            _logger.Debug(amountBreakdown);
            _logger.Debug($"{nameof(transactionId)}: {transactionId}");

            try
            {
                // The pre-authorisation is built with the same PurchaseRequest mapping as a
                // purchase and is bracketed by a session keyed by transactionId.
                var request = Mapper.PurchaseRequest(amountBreakdown, transactionId);
                switch (_payService.EFT)
                {
                    case ISession session:
                        AsyncContext.Run(async () =>
                        {
                            return await session.StartSessionAsync(transactionId);
                        });
                        break;
                }
                
                switch (_payService.EFT)
                {
                    case IPreAuth eft:
                        return Mapper.Convert(AsyncContext.Run(async () =>
                        {
                            return await eft.PreAuthAsync(request);
                        }));
                    default:
                        throw new UnsupportedOperationException(nameof(PreAuth));
                }

            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
            finally
            {
                switch (_payService.EFT)
                {
                    case ISession eft:
                        AsyncContext.Run(async () =>
                        {
                            return await eft.FinishSessionAsync();
                        });
                        break;
                }
            }
        }

        /// <summary>
        /// Finalize a pre-authentication
        /// </summary>
        /// <param name="amountBreakdown"></param>
        /// <param name="token"></param>
        /// <param name="originalTransactionId">General purpose id used for tracing purposes, should be unique per transaction performing the pre authentication</param>
        /// <param name="originalEFTTransactionId">Reference to the pre authentication made on the device</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTResponse FinalizePreAuth(AmountBreakdown amountBreakdown, string token, string originalTransactionId, string originalEFTTransactionId)
        {
            _logger.Debug(amountBreakdown);
            _logger.Debug($"{nameof(token)}: {token}");
            _logger.Debug($"{nameof(originalTransactionId)}: {originalTransactionId}");
            _logger.Debug($"{nameof(originalEFTTransactionId)}: {originalEFTTransactionId}");

            try
            {
                // The finalize request carries the token and both original ids. The session below
                // is keyed by originalTransactionId, the id used when the pre-authorisation was
                // made, not by a new transaction id.
                var request = Mapper.FinalizePreAuthRequest(amountBreakdown, token, originalTransactionId, originalEFTTransactionId);
                switch (_payService.EFT)
                {
                    case ISession session:
                        AsyncContext.Run(async () =>
                        {
                            return await session.StartSessionAsync(originalTransactionId);
                        });
                        break;
                }
                
                switch (_payService.EFT)
                {
                    case IPreAuth eft:
                        return Mapper.Convert(AsyncContext.Run(async () =>
                        {
                            return await eft.FinalizePreAuthAsync(request);
                        }));
                    default:
                        throw new UnsupportedOperationException(nameof(FinalizePreAuth));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
            finally
            {
                switch (_payService.EFT)
                {
                    case ISession eft:
                        AsyncContext.Run(async () =>
                        {
                            return await eft.FinishSessionAsync();
                        });
                        break;
                }
            }
        }

        /// <summary>
        /// Update a pre-authentication
        /// </summary>
        /// <param name="amountBreakdown"></param>
        /// <param name="transactionId">General purpose id used for tracing purposes, should be unique per transaction performing the pre authentication</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTResponse UpdatePreAuth(AmountBreakdown amountBreakdown, string transactionId)
        {
            _logger.Debug(amountBreakdown);
            _logger.Debug($"{nameof(transactionId)}: {transactionId}");

            try
            {
                // Updating a pre-authorisation reuses PurchaseRequest mapping with the new amount.
                // transactionId keys both the request and the session.
                var request = Mapper.PurchaseRequest(amountBreakdown, transactionId);
                switch (_payService.EFT)
                {
                    case ISession session:
                        AsyncContext.Run(async () =>
                        {
                            return await session.StartSessionAsync(transactionId);
                        });
                        break;
                }
                
                switch (_payService.EFT)
                {
                    case IPreAuth eft:
                        return Mapper.Convert(AsyncContext.Run(async () =>
                        {
                            return await eft.UpdatePreAuthAsync(request);
                        }));
                    default:
                        throw new UnsupportedOperationException(nameof(UpdatePreAuth));
                }

            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
            finally
            {
                switch (_payService.EFT)
                {
                    case ISession eft:
                        AsyncContext.Run(async () =>
                        {
                            return await eft.FinishSessionAsync();
                        });
                        break;
                }
            }
        }
        #endregion

        /// <summary>
        /// Check if the PayService and the EFT device connection has been established and ready to receive transactions
        /// </summary>
        /// <returns> True if Payservice and the device is ready</returns>
        /// <exception cref="Exception"></exception>
        public bool OpenDevice()
        {
            _logger.Debug("");

            try
            {
                // Pushes the list stored by SetSettings into the PayService first. If SetSettings
                // was never called, _settings is null and that null goes to Mapper.Convert.
                _payService.UpdateSettings(Mapper.Convert(_settings));

                // Each handler is removed before it is added, and delegate removal matches on
                // target and method. Calling OpenDevice again therefore leaves one subscription
                // per event instead of stacking copies that would repeat every pairing and
                // progress message.
                _payService.ConnectionStatusChangedEvent -= new PayService.ConnectionStatusChanged(ConnectionStatusChanged);
                _payService.ConnectionStatusChangedEvent += new PayService.ConnectionStatusChanged(ConnectionStatusChanged);
                _payService.PairingCodeCreatedEvent -= new PayService.PairingCodeCreated(PairingCodeCreated);
                _payService.PairingCodeCreatedEvent += new PayService.PairingCodeCreated(PairingCodeCreated);
                _payService.ProgressUpdateEvent -= new PayService.ProgressUpdate(ProgressUpdate);
                _payService.ProgressUpdateEvent += new PayService.ProgressUpdate(ProgressUpdate);

                // InitAsync runs only after the handlers are attached, so pairing codes and
                // progress messages raised during initialisation already reach PairingCodeCreated
                // and ProgressUpdate.
                AsyncContext.Run(async () =>
                {
                    await _payService.EAM.InitAsync();
                });
                // DeviceEnabled becomes true only after InitAsync completes. A failure at any
                // earlier step leaves it unchanged and rethrows.
                DeviceEnabled = true;
                return true;
            }
            catch (Exception e)
            {
                m_lastError = e.Message;
                _logger.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Close, cleanup, reset device
        /// </summary>
        /// <returns>success</returns>
        public bool CloseDevice()
        {
            _logger.Debug("");

            try
            {
                // The handlers are detached before TerminateAsync, so messages raised while the
                // accessory shuts down are no longer forwarded to OnDataEvent or the callback
                // channel.
                _payService.ConnectionStatusChangedEvent -= new PayService.ConnectionStatusChanged(ConnectionStatusChanged);
                _payService.PairingCodeCreatedEvent -= new PayService.PairingCodeCreated(PairingCodeCreated);
                _payService.ProgressUpdateEvent -= new PayService.ProgressUpdate(ProgressUpdate);

                AsyncContext.Run(async () =>
                {
                    await _payService.EAM.TerminateAsync();
                });
                DeviceEnabled = false;
                return true;
            }
            catch (Exception e)
            {
                m_lastError = e.Message;
                _logger.Error(e);
                // Unlike OpenDevice, a failure is not rethrown but reported as false, with the
                // message in m_lastError. The handlers stay detached and DeviceEnabled keeps its
                // previous value.
                return false;
            }
        }

        /// <summary>
        /// Not Implemented
        /// </summary>
        /// <param name="level"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        /// <exception cref="NotImplementedException"></exception>
        public bool CheckHealth(int level, out string result)
        {
            // CheckHealth and the ClaimDevice, DisableDevice, EnableDevice and ReleaseDevice
            // members below throw NotImplementedException without logging or setting m_lastError.
            // OpenDevice and CloseDevice handle the device lifecycle.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Not Implemented
        /// </summary>
        /// <returns></returns>
        public bool ClaimDevice()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Not Implemented
        /// </summary>
        /// <returns></returns>
        public bool DisableDevice()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Disposes the object
        /// </summary>
        public void Dispose()
        {
            _logger.Debug("");

            // Only the PayService is disposed; event handlers are detached by CloseDevice, not
            // here.
            _payService.Dispose();
        }

        /// <summary>
        /// Not Implemented
        /// </summary>
        /// <returns></returns>
        public bool EnableDevice()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Not Implemented
        /// </summary>
        /// <returns></returns>
        public bool ReleaseDevice()
        {
            throw new NotImplementedException();
        }

        #region IPay2

        #region IEAMExtended

        #region IPairOnPOS

        /// <summary>
        /// Pair device method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse PairDevice(BaseRequest request)
        {
            _logger.Debug(request);

            try
            {
                var response = new EFTTransactionResponse(request);
                // Makes the same choice as PairDevice(string): IPairOnPOS is tested first and gets
                // request.Data.ToString() as the PIN. A null Data throws NullReferenceException,
                // which is logged and rethrown. The pairing result is returned in response.Data.
                switch (_payService.EAM)
                {
                    case IPairOnPOS pos:
                        response.Data = AsyncContext.Run(async () => await pos.PairDeviceAsync(request.Data.ToString()));
                        break;
                    case IPairOnTerminal terminal:
                        response.Data = AsyncContext.Run(async () => await terminal.PairDeviceAsync());
                        break;
                    default:
                        throw new UnsupportedOperationException(nameof(PairDevice));
                }

                return response;
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }
        #endregion

        #region IPair

        /// <summary>
        /// Unpair device method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public EFTTransactionResponse UnpairDevice(BaseRequest request)
        {
            _logger.Debug(request);

            try
            {
                // Returns the accessory's unpair result in Data instead of as a bool, and
                // otherwise behaves like UnpairDevice().
                switch (_payService.EAM)
                {
                    case IPair eam:
                        return new EFTTransactionResponse(request)
                        {
                            Data = AsyncContext.Run(async () => await eam.UnpairDeviceAsync())
                        };
                    default:
                        throw new UnsupportedOperationException(nameof(UnpairDevice));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }


        /// <summary>
        /// Check paried status method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public EFTTransactionResponse IsPaired(BaseRequest request)
        {
            _logger.Debug(request);

            try
            {
                // Returns the pairing state in Data and otherwise behaves like IsPaired(); the
                // state is read from the accessory each time.
                switch (_payService.EAM)
                {
                    case IPair eam:
                        return new EFTTransactionResponse(request)
                        {
                            Data = AsyncContext.Run(async () => await eam.IsPairedAsync())
                        };
                    default:
                        throw new UnsupportedOperationException(nameof(IsPaired));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }
        #endregion

        #region IProperties

        /// <summary>
        /// Get properties method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse GetProperties(BaseRequest request)
        {
            _logger.Debug(request);

            try
            {
                // The properties come from the accessory and are returned unconverted in Data;
                // only accessories implementing IProperties support this.
                switch (_payService.EAM)
                {
                    case IProperties eam:
                        return new EFTTransactionResponse(request)
                        {
                            Data = AsyncContext.Run(async () => await eam.GetPropertiesAsync())
                        };
                    default:
                        throw new UnsupportedOperationException(nameof(GetProperties));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Set properties method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse SetProperties(EAMRequest request)
        {
            _logger.Debug("");

            try
            {
                if (_payService.EAM is IProperties eam)
                {
                    AsyncContext.Run(async () =>
                    {
                        // request.Property.Key is cast by numeric value to the accessory's
                        // EAMProperties enum, so the keys on both sides must keep matching
                        // numbers. The value is passed as is.
                        await eam.SetPropertyAsync((global::MelveDex.Domain.ExternalAccessoryManagement.EAMProperties)request.Property.Key, request.Property.Value);
                    });
                    return new EFTTransactionResponse(request);
                }

                throw new UnsupportedOperationException(nameof(SetProperties));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Get connection status
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse GetConnectionStatus(BaseRequest request)
        {
            _logger.Debug(request);

            try
            {
                // No capability test is needed because GetConnectionStatusAsync is called on the
                // EAM's declared type. The status is returned unconverted in Data.
                return new EFTTransactionResponse(request)
                {
                    Data = AsyncContext.Run(async () => await _payService.EAM.GetConnectionStatusAsync())
                };
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Get plugin features method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse GetPluginFeatures(BaseRequest request)
        {
            _logger.Debug(request);

            try
            {
                // Like GetConnectionStatus, this works for any accessory, and the feature
                // description is returned unconverted.
                return new EFTTransactionResponse(request)
                {
                    Data = AsyncContext.Run(async () => await _payService.EAM.GetPluginFeaturesAsync())
                };
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Update method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse Update(BaseRequest request)
        {
            _logger.Debug(request);

            try
            {
                // Configuration updates need IExternalConfiguration. The response carries no data,
                // so success is shown only by the absence of an exception.
                switch (_payService.EAM)
                {
                    case IExternalConfiguration eam:
                        AsyncContext.Run(async () =>
                        {
                            await eam.UpdateAsync();
                        });
                        break;
                    default:
                        throw new UnsupportedOperationException(nameof(Update));
                }

                return new EFTTransactionResponse(request);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }
        #endregion

        #region IPayReader

        /// <summary>
        /// Purchase method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse Purchase(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                // Unlike Purchase(AmountBreakdown, string), this overload opens no session.
                // Callers that need one call StartSession and FinishSession around it.
                // Mapper.Convert receives the request to build the response.
                return Mapper.Convert(AsyncContext.Run(async () => { return await _payService.EFT.PurchaseAsync(Mapper.PurchaseRequest(request)); }), request);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Void method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse Void(EFTTransactionRequest request)
        {
            _logger.Debug(request);
            try
            {
                // Follows the same steps as Purchase(EFTTransactionRequest): no session, a
                // VoidRequest mapped from the request, and a response built with the request.
                return Mapper.Convert(AsyncContext.Run(async () => { return await _payService.EFT.VoidAsync(Mapper.VoidRequest(request)); }), request);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// refund method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse Refund(EFTTransactionRequest request)
        {
            _logger.Debug(request);
            try
            {
                // Maps a RefundRequest from the request object and opens no session, unlike
                // Refund(AmountBreakdown, TenderType, string, string).
                return Mapper.Convert(AsyncContext.Run(async () => { return await _payService.EFT.RefundAsync(Mapper.RefundRequest(request)); }), request);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Get last transaction method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse GetLastTransaction(EFTTransactionRequest request)
        {
            _logger.Debug(request);
            try
            {
                // Reads the last transaction without a session; the request argument is used only
                // when converting the response.
                return Mapper.Convert(AsyncContext.Run(async () => { return await _payService.EFT.GetLastTransactionAsync(); }), request);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Get last raw transaction data
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse GetLastRawTransactionData(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                // Returns the raw last-transaction data unconverted in Data, without the empty-id
                // session that GetLastRawTransaction() opens.
                var data = AsyncContext.Run(async () => { return await _payService.EFT.GetLastRawTransactionDataAsync(); });
                return new EFTTransactionResponse(request)
                {
                    Data = data
                };
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;

            }
        }

        /// <summary>
        /// Send transaction details
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse SendTransactionDetails(EFTTransactionRequest request)
        {
            _logger.Debug(request);
            try
            {
                // If EFT lacks ITransactionDetails, nothing is sent and a response is still
                // returned, unlike most capability checks here, which throw.
                switch (_payService.EFT)
                {
                    case ITransactionDetails eft:
                        AsyncContext.Run(async () =>
                        {
                            await eft.SendTransactionDetails(Mapper.Convert(request.TransactionDetails));
                        });
                        break;
                }

                return new EFTTransactionResponse(request);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Set transaction type method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse SetTransactionType(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                switch (_payService.EFT)
                {
                    case ITransactionDetails eft:
                        AsyncContext.Run(async () =>
                        {
                            // TransactionType is cast to the domain enum by numeric value. Like
                            // SendTransactionDetails, an EFT without ITransactionDetails skips the
                            // call and still returns a response.
                            await eft.SetTransactionType((global::MelveDex.Domain.EFT.TransactionType)request.TransactionType);
                        });
                        break;
                }
                return new EFTTransactionResponse(request);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Start session method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse StartSession(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                SessionResponse response;
                switch (_payService.EFT)
                {
                    case ISession eft:
                        // The domain SessionResponse is cast to this namespace's SessionResponse
                        // by numeric value. request.TransactionId keys the session the same way
                        // transactionId does in the session-wrapped methods.
                        response = (MelriVik.NAV.Opos.Objects.SessionResponse)AsyncContext.Run(async () => await eft.StartSessionAsync(request.TransactionId));
                        break;
                    default:
                        // A service without sessions reports NotSupported instead of throwing, so
                        // callers can bracket transactions with StartSession and FinishSession
                        // whatever service is configured and check the value.
                        response = SessionResponse.NotSupported;
                        break;
                }

                return new EFTTransactionResponse(request)
                {
                    SessionResponse = response
                };
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Finish session method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse FinishSession(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                SessionResponse response;
                switch (_payService.EFT)
                {
                    case ISession eft:
                        // Mirrors StartSession: the finish result is cast by numeric value, and
                        // NotSupported is reported when EFT lacks ISession.
                        response = (MelriVik.NAV.Opos.Objects.SessionResponse)AsyncContext.Run(async () => await eft.FinishSessionAsync());
                        break;
                    default:
                        response = SessionResponse.NotSupported;
                        break;
                }

                return new EFTTransactionResponse(request)
                {
                    SessionResponse = response
                };
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Offline purchase method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse PurchaseOffline(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                switch (_payService.EFT)
                {
                    case IOfflineEFT eft:
                        // Maps the same PurchaseRequest as Purchase(EFTTransactionRequest) but
                        // requires IOfflineEFT. Without it the method throws
                        // UnsupportedOperationException and opens no session.
                        return Mapper.Convert(AsyncContext.Run(async () => { return await eft.PurchaseOfflineAsync(Mapper.PurchaseRequest(request)); }), request);
                }

                throw new UnsupportedOperationException(nameof(PurchaseOffline));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// PreAuth method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse PreAuth(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                switch (_payService.EFT)
                {
                    case IPreAuth eft:
                        // Uses PurchaseRequest mapping for the pre-authorisation, like
                        // PreAuth(AmountBreakdown, string), but opens no session.
                        return Mapper.Convert(AsyncContext.Run(async () => { return await eft.PreAuthAsync(Mapper.PurchaseRequest(request)); }), request);
                    default:
                        throw new UnsupportedOperationException(nameof(PreAuth));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Finalize preauth method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse FinalizePreAuth(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                switch (_payService.EFT)
                {
                    case IPreAuth eft:
                        return Mapper.Convert(AsyncContext.Run(async () =>
                        {
                            // The whole request goes to FinalizePreAuthRequest. Unlike the
                            // four-argument overload, no session is opened.
                            return await eft.FinalizePreAuthAsync(Mapper.FinalizePreAuthRequest(request));
                        }), request);
                    default:
                        throw new UnsupportedOperationException(nameof(FinalizePreAuth));
                }

            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Update pre auth method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse UpdatePreAuth(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                switch (_payService.EFT)
                {
                    case IPreAuth eft:
                        // Updates with an amount mapped by PurchaseRequest and opens no session;
                        // an EFT without IPreAuth gets UnsupportedOperationException.
                        return Mapper.Convert(AsyncContext.Run(async () => { return await eft.UpdatePreAuthAsync(Mapper.PurchaseRequest(request)); }), request);
                    default:
                        throw new UnsupportedOperationException(nameof(UpdatePreAuth));
                }

            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Cancel pre auth method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse CancelPreAuth(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                switch (_payService.EFT)
                {
                    case IPreAuth eft:
                        // A pre-authorisation is cancelled with a VoidRequest built from the
                        // request, the same mapping Void(EFTTransactionRequest) uses.
                        return Mapper.Convert(AsyncContext.Run(async () => { return await eft.CancelPreAuthAsync(Mapper.VoidRequest(request)); }), request);
                    default:
                        throw new UnsupportedOperationException(nameof(CancelPreAuth));
                }

            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Get transaction method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse GetTransaction(EFTTransactionRequest request)
        {
            _logger.Debug(request);
            try
            {
                switch (_payService.EFT)
                {
                    case IGetTransaction eft:
                        // OriginalTransactionIds is converted to the domain reference. Unlike
                        // GetTransaction(string), no session is opened and the response is built
                        // with the request.
                        return Mapper.Convert(AsyncContext.Run(async () => { return await eft.GetTransactionAsync(Mapper.Convert(request.OriginalTransactionIds)); }), request);
                }

                throw new UnsupportedOperationException(nameof(GetTransaction));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Get raw transaction method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse GetRawTransaction(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                switch (_payService.EFT)
                {
                    case IGetTransaction eft:
                        // Uses the same IGetTransaction capability and reference conversion as
                        // GetTransaction, but returns the raw data unconverted in Data.
                        return new EFTTransactionResponse(request)
                        {
                            Data = AsyncContext.Run(async () => { return await eft.GetRawTransactionAsync(Mapper.Convert(request.OriginalTransactionIds)); })
                        };
                }

                throw new UnsupportedOperationException(nameof(GetRawTransaction));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Cancel method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse Cancel(EFTTransactionRequest request)
        {
            _logger.Debug(request);
            try
            {
                // An unsupported cancel logs a warning and still returns a response, matching
                // Cancel(), which also returns normally in that case.
                switch (_payService.EFT)
                {
                    case ICancel eft:
                        AsyncContext.Run(async () =>
                        {
                            await eft.CancelAsync();
                        });
                        break;
                    default:
                        _logger.Warn($"{nameof(Cancel)} is not supported on the current payment service.");
                        break;
                }

                return new EFTTransactionResponse(request);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Get card data
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse GetCardData(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                switch (_payService.EFT)
                {
                    case ICardData eft:
                        // Unlike GetCardData(), this overload opens no session and reports a
                        // missing ICardData with UnsupportedOperationException.
                        return new EFTTransactionResponse(request)
                        {
                            Data = AsyncContext.Run(async () => { return await eft.GetCardData(); })
                        };
                }

                throw new UnsupportedOperationException(nameof(GetCardData));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Get card details
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse GetCardDetails(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                switch (_payService.EFT)
                {
                    case ICardData eft:
                        return new EFTTransactionResponse(request)
                        {
                            CardReadDetails = Mapper.Convert(AsyncContext.Run(async () => { return await eft.GetCardDetails(Mapper.Convert(request.Notification)); }))
                        };
                }

                throw new UnsupportedOperationException(nameof(GetCardDetails));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Verify method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse Verify(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                switch (_payService.EFT)
                {
                    case IVerification eft:
                        // The verification data and the original transaction ids are both
                        // converted and sent in one call; the result is converted with the
                        // request.
                        return Mapper.Convert(AsyncContext.Run(async () => { return await eft.VerifyAsync(Mapper.Convert(request.Verification), Mapper.Convert(request.OriginalTransactionIds)); }), request);
                }

                throw new UnsupportedOperationException(nameof(Verify));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Verify card data
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse VerifyCardData(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                switch (_payService.EFT)
                {
                    case ICardVerification eft:
                        // The payload is read as a string and sent for card data verification.
                        // This needs ICardVerification, which is a separate capability from
                        // ICardData.
                        return Mapper.Convert(AsyncContext.Run(async () => { return await eft.VerifyCardDataAsync(request.GetData<string>()); }), request);
                }

                throw new UnsupportedOperationException(nameof(VerifyCardData));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Confirm Cashback
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse ConfirmCashback(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                switch (_payService.EFT)
                {
                    case IAmountConfirmation eft:
                        // Cashback is confirmed through the generic amount confirmation, sending
                        // the converted AmountBreakdown; an EFT without IAmountConfirmation gets
                        // UnsupportedOperationException.
                        return Mapper.Convert(AsyncContext.Run(async () => { return await eft.ConfirmAmountAsync(Mapper.Convert(request.AmountBreakdown)); }), request);
                }

                throw new UnsupportedOperationException(nameof(ConfirmCashback));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// XReport method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse XReport(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                switch (_payService.EFT)
                {
                    case IReport eft:
                        return new EFTTransactionResponse(request)
                        {
                            ReportResponse = Mapper.Convert(AsyncContext.Run(async () => { return await eft.XReportAsync(); }), Receipt.ReceiptType.XReport)
                        };
                }

                throw new UnsupportedOperationException(nameof(XReport));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// ZReport method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse ZReport(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                switch (_payService.EFT)
                {
                    case IReport eft:
                        return new EFTTransactionResponse(request)
                        {
                            ReportResponse = Mapper.Convert(AsyncContext.Run(async () => { return await eft.ZReportAsync(); }), Receipt.ReceiptType.ZReport)
                        };
                }

                throw new UnsupportedOperationException(nameof(ZReport));
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Signature capture method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse SignatureCapture(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                switch (_payService.EFT)
                {
                    case ISignature eft:
                        return new EFTTransactionResponse(request)
                        {
                            CustomerSignature = Mapper.Convert(AsyncContext.Run(async () => { return await eft.SignatureCapture(request.GetData<string>()); }))
                        };
                    default:
                        throw new UnsupportedOperationException(nameof(SignatureCapture));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Verify signature method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse VerifySignature(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                switch (_payService.EFT)
                {
                    case ISignatureVerification eft:
                        // The payload is read as the bool confirm flag and passed on as in
                        // VerifySignature(bool), but the response is converted with the request.
                        return Mapper.Convert(AsyncContext.Run(async () => { return await eft.VerifySignatureAsync(request.GetData<bool>()); }), request);
                    default:
                        throw new UnsupportedOperationException(nameof(VerifySignature));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }

        /// <summary>
        /// Confirm voice auth method
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public EFTTransactionResponse ConfirmVoiceAuthentication(EFTTransactionRequest request)
        {
            _logger.Debug(request);

            try
            {
                switch (_payService.EFT)
                {
                    case IVoiceAuthentication eft:
                        // The payload is read as the authorisation code string. The result is
                        // converted with the request, and no session is involved.
                        return Mapper.Convert(AsyncContext.Run(async () => { return await eft.ConfirmVoiceAuthenticationAsync(request.GetData<string>()); }), request);
                    default:
                        throw new UnsupportedOperationException(nameof(ConfirmVoiceAuthentication));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                m_lastError = e.Message;
                throw;
            }
        }
        #endregion
        #endregion
    }
}
