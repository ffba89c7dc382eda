/*
 * Simulates a card payment terminal as a WinForms user control that also serves as a single WCF
 * service instance. Purchase, Void and Refund put the request details on a VirtualPinPad dialog,
 * then block for up to two minutes until the operator accepts, rejects or returns a custom
 * response there. The dialog is opened from the control's button on a background thread, and its
 * button handlers signal a ManualResetEvent that the waiting call created. Completed purchases are
 * kept in memory, keyed by transaction id, so a later Void can find and remove them. Progress
 * messages go to the OnDataEvent subscribers and to a WCF client callback, captured on the first
 * call that has an operation context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.ServiceModel;
using Newtonsoft.Json;

using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.VirtualDevices
{
    /// <summary>
    /// With InstanceContextMode.Single and ConcurrencyMode.Multiple, one EFTControl serves every
    /// WCF call and calls may run at the same time, so all the fields below are shared between
    /// callers.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class EFTControl : OposControl, IPay, IOposDevice, IDevice
    {
        /// <summary>
        /// The dialog is created on the thread started by btnPower_Click. It is only touched
        /// through its ThreadSafe setters and the Result and CustomResponse it exposes.
        /// </summary>
        private VirtualPinPad _pinpad;
        /// <summary>
        /// Created fresh by each Purchase, Void or Refund just before it waits, and Set by the
        /// pinpad button handlers. While it is still null, button presses are ignored.
        /// </summary>
        private System.Threading.ManualResetEvent _pinpadResultReceived;
        private System.Threading.Thread _initiatePinpadThread;
        /// <summary>
        /// Set true on the pinpad thread as soon as it starts and false when the dialog closes. The
        /// three operations refuse to run with an error response while it is false.
        /// </summary>
        private bool _pinpadActive;
        /// <summary>
        /// Running suffix for purchase transaction numbers, starting at 123 and incremented after
        /// each use, e.g. client id "A7" gives "A7-123", then "A7-124".
        /// </summary>
        private int _transId;
        /// <summary>
        /// Raised by the custom-response button before the wait event is signalled. The operation
        /// that wakes up reads it and clears it, so it applies to exactly one response.
        /// </summary>
        private bool _isCustomResponse;
        private List<Setting> _config;
        /// <summary>
        /// Completed purchases keyed by their generated TransactionId. Void looks entries up here
        /// and removes them once the void completes.
        /// </summary>
        private Dictionary<string, EFTResponse> _approvedTransactions;
        /// <summary>
        /// WCF callback channel taken from the first call that runs inside an OperationContext; it
        /// stays null for calls made outside WCF.
        /// </summary>
        private IEFTCallback eft_callback;
        /// <summary>
        /// Updated only when a purchase is newly added to the approved store, so it reflects the
        /// last approved purchase, not voids, refunds or rejections.
        /// </summary>
        private EFTResponse _lastTransaction;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button btnPower;

        public event System.EventHandler<EFTEventArgs> OnDataEvent;

        public EFTConfig Config
        {
            get;
            set;
        }

        /// <summary>
        /// The designer setup runs first so the power button exists. The config list then gets its
        /// single CustomData entry, which GetConfig returns.
        /// </summary>
        public EFTControl()
            : base()
        {
            InitializeComponent();

            _pinpadActive = false;
            _transId = 123;
            _isCustomResponse = false;
            _approvedTransactions = new Dictionary<string, EFTResponse>();

            _config = new List<Setting>();
            _config.Add(new Setting()
            {
                Key = "CustomData",
                DefaultValue = 1,
                Description = "Custom field for extra configurations",
                Required = true,
                Type = Setting.DataType.String,
                Value = ""
            });
        }

        public void StartService()
        {
            throw new NotImplementedException();
        }

        #region  IPay
        public Opos.Objects.EFTResponse FinalizePreAuth(Opos.Objects.AmountBreakdown amountBreakdown, string token, string originalTransactionId, string originalEFTTransactionId)
        {
            throw new NotImplementedException();
        }

        public int CurrencyType
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string Host 
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public int ReceiptLineWidth 
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string UserFieldOnReceipt 
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string MerchantID
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Returns 0 and ignores any assigned value.
        /// </summary>
        public int PaymentProviderType 
        { 
            get { return 0; } 
            set { return; } 
        }

        public int Port 
        { 
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public int SecondaryPort
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public string TerminalReferenceID
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public int TimeoutValue
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }    

        public bool UseEncryption
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public SessionResponse FinishSession()
        {
            throw new NotImplementedException();
        }      

        /// <summary>
        /// Returns the live list built in the constructor, so changes a caller makes to it are seen
        /// by later callers.
        /// </summary>
        public List<Setting> GetConfig()
        {
            return _config;
        }

        public bool PairDevice()
        {
            throw new NotImplementedException();
        }

        public bool PairDevice(string pin)
        {
            throw new NotImplementedException();
        }

        public bool UnpairDevice()
        {
            return false;
        }

        public bool IsPaired()
        {
            throw new NotImplementedException();
        }       

        public void Reprint()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gives an empty string when no purchase has been approved yet; otherwise the approved
        /// response is serialized to JSON with Json.NET default settings.
        /// </summary>
        public string GetLastRawTransaction()
        {
            if (_lastTransaction == null)
                return "";

            return JsonConvert.SerializeObject(_lastTransaction);
        }

        public EFTResponse GetLastTransaction()
        {
            return _lastTransaction;
        }

        /// <summary>
        /// Only approved purchases that are still in the store are found; unknown ids and voided
        /// purchases give null.
        /// </summary>
        public EFTResponse GetTransaction(string transactionID)
        {
            if (_approvedTransactions.ContainsKey(transactionID))
                return _approvedTransactions[transactionID];
            else
                return null;
        }

        public Dictionary<string, int> GetPaymentProviderTypes()
        {
            throw new NotImplementedException();
        }

        public List<Setting> GetSettings()
        {
            throw new NotImplementedException();
        }

        public void SetSettings(List<Setting> settings)
        {
            throw new NotImplementedException();
        }

        public Dictionary<string, string> GetCardData()
        {
            throw new NotImplementedException();
        }

        #endregion

        #region IPayV2

        /// <summary>
        /// Always answers with an Error result and NoAuth status. Request routes BlackListPan
        /// requests here.
        /// </summary>
        public Opos.Objects.EFTResponse OfflinePurchase(Opos.Objects.AmountBreakdown amountBreakDown, string clientId)
        {
            return GetErrorResponse("OfflinePurchase not implemented in Virtual EFT", clientId, AuthorizationStatus.NoAuth);
        }

        public ReportResponse GetXReport()
        {
            return new ReportResponse()
            {
                Message = "GetXReport not implemented in Virtual EFT",
                ResultCode = ResultCode.Error
            };

        }

        public ReportResponse GetZReport()
        {
            return new ReportResponse()
            {
                Message = "GetZReport not implemented in Virtual EFT",
                ResultCode = ResultCode.Error
            };
        }

        public EFTResponse VerifySignature(bool confirm)
        {
            throw new NotImplementedException();
        }
        #endregion
        public bool IsVirtual()
        {
            return true;
        }

        #region IPayV3
        public EFTResponse ConfirmVoiceAuthentication(string authorizationCode)
        {
            throw new NotImplementedException();
        }
        #endregion

        #region IPayV4
        public EFTResponse PreAuth(AmountBreakdown amountBreakdown, string transactionId)
        {
            throw new NotImplementedException();
        }

        public EFTResponse UpdatePreAuth(AmountBreakdown amountBreakdown, string transactionId)
        {
            throw new NotImplementedException();
        }
        #endregion

        #region EFT

        /// <summary>
        /// Flow: capture the callback, announce waiting, show the request on the pinpad, then block
        /// until a button press or the two-minute timeout. After that it picks the response,
        /// records approvals, mirrors the result back to the pinpad and attaches receipts.
        /// </summary>
        public EFTResponse Purchase(AmountBreakdown amountBreakDown, string transactionId)
        {
            // Must run before EFTDataEvent so the first message already reaches a WCF client
            // callback.
            InitContext();
            EFTDataEvent("Waiting for response");

            // Checked after the waiting message is sent, so the client sees that message even when
            // the call ends with this error.
            if (!_pinpadActive)
            {
                return GetErrorResponse("Virtual Pinpad not active", transactionId, AuthorizationStatus.NoAuth);
            }

            _pinpad.ClearResponseLabelsThreadSafe();

            _pinpad.SetRequestLabelsThreadSafe(amountBreakDown, amountBreakDown.CurrencyCode, TenderType.AllTypes, transactionId, "");
            _pinpad.SetOperationLabelThreadSafe("Purchase");
            _pinpad.SetResponseStatusLabelThreadSafe(VirtualPinPad.TransactionStatus.Pending);
            _pinpad.SetAmountLabelThreadSafe(amountBreakDown.TotalAmount.ToString());

            // A new unsignalled event replaces the previous one. A button pressed before this line
            // finds the old event or null and does not wake this call.
            _pinpadResultReceived = new System.Threading.ManualResetEvent(false);

            // 120000 ms is two minutes. False means no button was pressed in that time.
            bool receivedResultInTime = _pinpadResultReceived.WaitOne(120000);
            _pinpadResultReceived.Reset();

            EFTResponse response;
            // Built before the branches, so the counter advances on every purchase that reaches
            // the wait, including timeouts and rejections.
            string transactionNo = transactionId + "-" + _transId++;
            if (!receivedResultInTime)
            {
                // A timeout still produces a complete mock response, with ResultCode.Success,
                // AuthorizationStatus.Failed and the message "Timeout".
                response = GetMockResponse(transactionNo, transactionId, ResultCode.Success,
                    "Timeout", amountBreakDown, AuthorizationStatus.Failed, amountBreakDown.CurrencyCode, TenderType.CreditCard);

            }
            else if (_isCustomResponse)
            {
                _isCustomResponse = false;
                // The pinpad's CustomResponse replaces the mock response entirely, so its
                // TransactionId and status decide whether it is stored below.
                response = _pinpad.CustomResponse;
            }
            else if (_pinpad.Result == 1)
            {
                response = GetMockResponse(transactionNo, transactionId, ResultCode.Success,
                    "Transaction Accepted", amountBreakDown, AuthorizationStatus.Completed, amountBreakDown.CurrencyCode, TenderType.CreditCard);
            }
            else
            {
                response = GetMockResponse(transactionNo, transactionId, ResultCode.Success,
                    "Transaction Rejected", amountBreakDown, AuthorizationStatus.Failed, amountBreakDown.CurrencyCode, TenderType.CreditCard);
            }

            // Only completed responses with a non-empty id are stored. When a custom response
            // repeats an id already in the store, the first entry is kept and _lastTransaction is
            // not updated.
            if (response.AuthorizationStatus == AuthorizationStatus.Completed && response.TransactionId != "")
            {
                if (!_approvedTransactions.ContainsKey(response.TransactionId))
                {
                    _approvedTransactions.Add(response.TransactionId, response);
                    _lastTransaction = response;
                }
            }

            _pinpad.SetResponseStatusLabelThreadSafe(response.AuthorizationStatus);
            _pinpad.SetResponseLabelsThreadSafe(response);

            // Both receipts are built from the final response, after it has been stored, so the
            // stored object carries the same receipts.
            response.CustomerReceipt     = GetReceipt(response, "Purchase", "Customer Receipt"); 
            response.MerchantReceipt     = GetReceipt(response, "Purchase", "Merchant Receipt");

            EFTDataEvent("Processing response");
            // Holds the return for one second after the processing message.
            System.Threading.Thread.Sleep(1000);

            return response;
        }

        /// <summary>
        /// Voids a purchase from the approved store. eftTransactionId is the store key and
        /// transactionId the client id echoed back. Unlike Purchase, it builds no new transaction
        /// number.
        /// </summary>
        public EFTResponse Void(AmountBreakdown amountBreakdown, TenderType tenderType, string transactionId, string eftTransactionId)
        {     
            InitContext();
            EFTDataEvent("Waiting for response");

            if (!_pinpadActive)
            {
                return GetErrorResponse("Virtual Pinpad not active", transactionId, AuthorizationStatus.NoAuth);
            }
            // A null id is replaced by the text "Unknown" so the operation label can be built. It
            // is then looked up as an ordinary key.
            if (eftTransactionId == null)
                eftTransactionId = "Unknown";

            _pinpad.SetOperationLabelThreadSafe("Void " + eftTransactionId);
            _pinpad.SetResponseStatusLabelThreadSafe(VirtualPinPad.TransactionStatus.Pending);
            _pinpad.SetAmountLabelThreadSafe(amountBreakdown.TotalAmount.ToString());                       

            _pinpad.ClearResponseLabelsThreadSafe();
            _pinpad.SetRequestLabelsThreadSafe(amountBreakdown, amountBreakdown.CurrencyCode, tenderType, transactionId, eftTransactionId);

            // The unknown-id check runs after the pinpad labels are filled, so the dialog shows
            // the void request even though no wait follows.
            if (!_approvedTransactions.ContainsKey(eftTransactionId))
            {
                return GetErrorResponse("No voidable transaction", transactionId, AuthorizationStatus.NoAuth);
            }

            // EFTResponse is a reference type, so in the accept and reject branches below the
            // stored purchase object itself is modified.
            EFTResponse response = _approvedTransactions[eftTransactionId];

            _pinpadResultReceived = new System.Threading.ManualResetEvent(false);

            bool receivedResultInTime = _pinpadResultReceived.WaitOne(120000);
            _pinpadResultReceived.Reset();

            if (!receivedResultInTime)
            {
                // On timeout the stored purchase is left untouched and a fresh Failed response
                // with the original eftTransactionId is returned.
                response = GetMockResponse(eftTransactionId, transactionId, ResultCode.Success,
                    "Timeout", amountBreakdown, AuthorizationStatus.Failed, amountBreakdown.CurrencyCode, TenderType.CreditCard);
            }
            else if (_isCustomResponse)
            {
                _isCustomResponse = false;
                response = _pinpad.CustomResponse;
            }
            else
            {
                if (_pinpad.Result == 1)
                {
                    // Result stays Success even when the void is rejected. The outcome is carried
                    // by AuthorizationStatus, Completed here and Failed in the else branch.
                    response.ResultCode = ResultCode.Success;
                    response.AmountBreakdown = amountBreakdown;
                    response.TenderType = tenderType;
                    response.ClientId = transactionId;
                    response.TenderType = tenderType;
                    response.Message = "Void Successful";

                    response.AuthorizationStatus = AuthorizationStatus.Completed;
                }
                else
                {
                    response.ResultCode = ResultCode.Success;
                    response.AmountBreakdown = amountBreakdown;
                    response.TenderType = tenderType;
                    response.ClientId = transactionId;
                    response.TenderType = tenderType;
                    response.Message = "Void Rejected";

                    response.AuthorizationStatus = AuthorizationStatus.Failed;
                }
            }

            // In the accept branch TransactionId is the key the purchase was stored under, so the
            // purchase leaves the store and can't be voided twice. A custom response removes
            // whatever id it carries.
            if (response.AuthorizationStatus == AuthorizationStatus.Completed)
            {
                _approvedTransactions.Remove(response.TransactionId);
            }


            _pinpad.SetResponseStatusLabelThreadSafe(response.AuthorizationStatus);
            _pinpad.SetResponseLabelsThreadSafe(response);

            response.CustomerReceipt = GetReceipt(response, "Void", "Customer Receipt");
            response.MerchantReceipt = GetReceipt(response, "Void", "Merchant Receipt");

            EFTDataEvent("Processing response");
            System.Threading.Thread.Sleep(1000);

            return response;
        }

        /// <summary>
        /// Refunds are not checked against the approved store. Any eftTransactionId is accepted,
        /// and nothing is added to or removed from the store.
        /// </summary>
        public EFTResponse Refund(AmountBreakdown amountBreakdown, TenderType tenderType, string transactionId, string eftTransactionId)
        {      
            InitContext();

            EFTDataEvent("Waiting for response");
            if (!_pinpadActive)
            {
                return GetErrorResponse("Virtual Pinpad not active", transactionId, AuthorizationStatus.NoAuth);
            }

            _pinpad.SetOperationLabelThreadSafe("Refund");
            _pinpad.SetResponseStatusLabelThreadSafe(VirtualPinPad.TransactionStatus.Pending);
            _pinpad.SetAmountLabelThreadSafe(amountBreakdown.TotalAmount.ToString());
            
            _pinpad.ClearResponseLabelsThreadSafe();
            _pinpad.SetRequestLabelsThreadSafe(amountBreakdown, amountBreakdown.CurrencyCode, tenderType, transactionId, eftTransactionId);

            // Starting response for the accept and reject branches below. It uses the caller's
            // tender type, mapped by GetMockResponse from AllTypes to CreditCard.
            EFTResponse response = GetMockResponse(eftTransactionId, transactionId, ResultCode.Success,
                "", amountBreakdown, AuthorizationStatus.Completed, amountBreakdown.CurrencyCode, tenderType);



            _pinpadResultReceived = new System.Threading.ManualResetEvent(false);

            bool receivedResultInTime = _pinpadResultReceived.WaitOne(120000);
            _pinpadResultReceived.Reset();

            if (!receivedResultInTime)
            {
                // The timeout response always reports CreditCard, whatever tender type was
                // requested.
                response = GetMockResponse(eftTransactionId, transactionId, ResultCode.Success,
                    "Timeout", amountBreakdown, AuthorizationStatus.Failed, amountBreakdown.CurrencyCode, TenderType.CreditCard);
            }
            else if (_isCustomResponse)
            {
                _isCustomResponse = false;
                response = _pinpad.CustomResponse;
            }
            else
            {
                // Same rule as Purchase: a pinpad Result of 1 counts as accepted.
                if (_pinpad.Result == 1)
                {
                    response.ResultCode = ResultCode.Success;
                    response.AmountBreakdown = amountBreakdown;
                    response.TenderType = tenderType;
                    response.ClientId = transactionId;
                    response.TenderType = tenderType;
                    response.Message = "Refund Successful";

                    response.AuthorizationStatus = AuthorizationStatus.Completed;
                }
                else
                {
                    response.ResultCode = ResultCode.Success;
                    response.AmountBreakdown = amountBreakdown;
                    response.TenderType = tenderType;
                    response.ClientId = transactionId;
                    response.TenderType = tenderType;
                    response.Message = "Refund Rejected";

                    response.AuthorizationStatus = AuthorizationStatus.Failed;
                }
            }


            _pinpad.SetResponseStatusLabelThreadSafe(response.AuthorizationStatus);
            _pinpad.SetResponseLabelsThreadSafe(response);

            response.CustomerReceipt = GetReceipt(response, "Refund", "Customer Receipt"); 
            response.MerchantReceipt = GetReceipt(response, "Refund", "Merchant Receipt");

            EFTDataEvent("Processing response");
            System.Threading.Thread.Sleep(1000);

            return response;
        }
        #endregion




        #region IDevice
        public void Cancel()
        {
        }

        /// <summary>
        /// Maps generic requests onto the typed operations: Authorize to Purchase, BlackListPan to
        /// OfflinePurchase, Credit to Refund and Void to Void. clientId becomes the client
        /// transaction id and request.TransactionID the terminal-side id.
        /// </summary>
        public EFTResponse Request(GenericEFTRequest request, string clientId)
        {
            if (request.RequestType == RequestType.Authorize)
            {
                return Purchase(request.AmountBreakdown, clientId);
            }
            if (request.RequestType == RequestType.BlackListPan)
            {
                return OfflinePurchase(request.AmountBreakdown, clientId);
            }
            if (request.RequestType == RequestType.Credit)
            {
                return Refund(request.AmountBreakdown, request.TenderType, clientId, request.TransactionID);
            }
            if (request.RequestType == RequestType.Void)
            {
                return Void(request.AmountBreakdown, request.TenderType, clientId, request.TransactionID);
            }

            // Any other request type gets an Error response with NoAuth status.
            return GetErrorResponse("Unknown TransactionType in EFT Request.", clientId, AuthorizationStatus.NoAuth);
        }

        public string GetPairingCode()
        {
            return "Pairing not needed for virtual device";
        }

        public bool RegisterDevice()
        {
            return true;
        }

        public SessionResponse StartSession(string clientId)
        {
            throw new NotImplementedException();
        }
        #endregion

        /// <summary>
        /// Deserializes the XML as an EFTConfig and hands it to the base control. It returns true
        /// whenever the cast and the load return without throwing.
        /// </summary>
        public override bool LoadConfigXml(string configXml)
        {
            EFTConfig config = (EFTConfig)MelriVik.NAV.Config.LoadFromXml(configXml, typeof(EFTConfig));
            base.LoadConfig(config);

            return true;
        }

        /// <summary>
        /// Sends the same message to local event subscribers and to the WCF callback. Each target
        /// is skipped while it is absent.
        /// </summary>
        private void EFTDataEvent(string message)
        {
            if (OnDataEvent != null)
            {
                OnDataEvent(this, new EFTEventArgs(message)); 
            }

            if (eft_callback != null)
            {
                this.eft_callback.OnDataEvent(message);
            }
        }


        /// <summary>
        /// Builds a response with fixed virtual card, merchant and batch data, stamped with the
        /// current local time. AllTypes is narrowed to CreditCard so the response always names a
        /// concrete tender.
        /// </summary>
        private EFTResponse GetMockResponse(string transId, string clientId, ResultCode result, string message, AmountBreakdown amountBreakdown, AuthorizationStatus authorizationStatus, string currencyCode, TenderType tenderType)
        {
            if (tenderType == TenderType.AllTypes)
                tenderType = TenderType.CreditCard;

            return new EFTResponse()
            {
                ResultCode = result,
                Message = message,
                AuthorizationStatus = authorizationStatus,
                TenderType = tenderType,
                CardNumber = "1111-2222-3333-4444",
                CardTypeName = "VISA-VIRTUAL",
                MerchantId = "123",
                BatchNo = "1",
                TransactionId = transId,
                TransactionTime = System.DateTime.Now,
                AmountBreakdown = amountBreakdown,
                ClientId = clientId,
            };
        }

        /// <summary>
        /// Error responses have no transaction id, card data or receipts; only the result, status,
        /// client id and message are set.
        /// </summary>
        private EFTResponse GetErrorResponse(string msg, string clientId, AuthorizationStatus authStatus = AuthorizationStatus.NoAuth)
        {
            return new EFTResponse()
            {
                ResultCode = ResultCode.Error,
                AuthorizationStatus = authStatus,
                ClientId = clientId,
                Message = msg
            };
        }

        /// <summary>
        /// Clicks while the pinpad is active do nothing, so at most one dialog is opened from this
        /// button at a time.
        /// </summary>
        private void btnPower_Click(object sender, EventArgs e)
        {
            if (!_pinpadActive)
            {
                _initiatePinpadThread = new System.Threading.Thread(InitiatePinpad);
                // As a background thread it does not keep the process alive once the foreground
                // threads have ended.
                _initiatePinpadThread.IsBackground = true;
                _initiatePinpadThread.Start();
            }
        }

        /// <summary>
        /// ShowDialog blocks this thread in the dialog's own message loop until it closes, and the
        /// button handlers run on this thread. _pinpadActive is set before the dialog exists, so
        /// the handlers must be attached before the dialog is shown.
        /// </summary>
        private void InitiatePinpad()
        {
            _pinpadActive = true;
            _pinpad = new VirtualPinPad();

            _pinpad.AcceptButtonPressed += new VirtualPinPad.AcceptButtonDelegate(pinpad_AcceptButtonPressed);
            _pinpad.RejectButtonPressed += new VirtualPinPad.RejectButtonDelegate(pinpad_RejectButtonPressed);
            _pinpad.PinPadClosed        += new VirtualPinPad.ClosePinPadDelegeta(pinpad_PinPadClosed);
            _pinpad.ReturnCustomResponse += new VirtualPinPad.ReturnCustomResponseDelegeta(pinpad_ReturnCustomResponsePressed);

            _pinpad.ShowDialog();
        }

        /// <summary>
        /// Rejection only wakes the waiting call. The waiting code tells accept from reject by
        /// reading the pinpad's Result.
        /// </summary>
        void pinpad_RejectButtonPressed()
        {
            if (_pinpadResultReceived != null)
                _pinpadResultReceived.Set();
        }

        void pinpad_AcceptButtonPressed()
        {
            if (_pinpadResultReceived != null)
                _pinpadResultReceived.Set();
        }

        /// <summary>
        /// The flag is set only while an event exists and before it is signalled, so the woken call
        /// always sees it.
        /// </summary>
        void pinpad_ReturnCustomResponsePressed()
        {
            if (_pinpadResultReceived != null)
            {
                _isCustomResponse = true;
                _pinpadResultReceived.Set();
            }
        }

        /// <summary>
        /// Captures the callback only once. If the first call arrives outside WCF, a later call
        /// made inside WCF still captures it.
        /// </summary>
        private void InitContext()
        {
            if (eft_callback == null)
            {
                OperationContext context = OperationContext.Current;
                if (context != null)
                {
                    this.eft_callback = context.GetCallbackChannel<IEFTCallback>();
                }
            }
        }

        /// <summary>
        /// After this, operations return "Virtual Pinpad not active", and the power button can open
        /// a new dialog.
        /// </summary>
        void pinpad_PinPadClosed()
        {
            _pinpadActive = false;
        }

        private Dictionary<int, string> GetReceipt(EFTResponse response, string firstString, string finalString)
        {
            Dictionary<int, string> receipt = new Dictionary<int, string>()
                {
                    { 1, "Demo Virtual EFT "},
                    { 2, firstString },
                    { 3, "" },
                    { 4, "Example Street 1" },
                    { 5, "Exampletown" },
                    { 6, "000, XX" },
                    { 7, "" },
                };

            receipt.Add(8,  response.AuthorizationStatus.ToString());
            receipt.Add(9,  "");
            receipt.Add(10, "");
            receipt.Add(11, "Transaction Id: " + response.TransactionId ?? "");
            receipt.Add(12, "Client Id: " + response.ClientId ?? "");
            receipt.Add(13, "");
            receipt.Add(14, response.TransactionTime.ToString());
            receipt.Add(15, "");
            receipt.Add(16, "");
            receipt.Add(17, "Payment type: " + response.TenderType.ToString());
            receipt.Add(18, response.CardTypeName ?? "");
            receipt.Add(19, "");
            receipt.Add(20, "");
            // With no AmountBreakdown the null-conditional yields null, and the line reads just
            // "Amount: ".
            receipt.Add(21, "Amount: " + response.AmountBreakdown?.TotalAmount.ToString());
            receipt.Add(22, "");
            receipt.Add(23, "");
            receipt.Add(24, finalString);

            return receipt;
        }

        /// <summary>
        /// Disposes the designer components container, when one exists, before the base control is
        /// disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Sets the power button to fill the 193x68 control and connects its click to
        /// btnPower_Click, which opens the pinpad.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnPower = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btnPower
            // 
            this.btnPower.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnPower.Location = new System.Drawing.Point(0, 0);
            this.btnPower.Margin = new System.Windows.Forms.Padding(2);
            this.btnPower.Name = "btnPower";
            this.btnPower.Size = new System.Drawing.Size(193, 68);
            this.btnPower.TabIndex = 2;
            this.btnPower.Text = "Virtual PinPad";
            this.btnPower.UseVisualStyleBackColor = true;
            this.btnPower.Click += new System.EventHandler(this.btnPower_Click);
            // 
            // EFTControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnPower);
            this.Name = "EFTControl";
            this.Size = new System.Drawing.Size(193, 68);
            this.ResumeLayout(false);
        }

        #endregion
    }

    public class EFTImplementation
    {
        int test;

        public EFTImplementation()
        {
        }

        public EFTImplementation PurchaseAsync(decimal amount)
        {
            return new EFTImplementation()
            {
                test = -1
            };
        }
    }
}
