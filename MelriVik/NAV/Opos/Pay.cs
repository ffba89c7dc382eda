using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using MelriVik.NAV.Opos.Objects;
using Newtonsoft.Json;

namespace MelriVik.NAV.Opos
{
    /// <summary>
    /// Simulated EFT terminal that does no real I/O and blocks the calling thread with sleeps. The
    /// leading characters of the total amount choose the outcome. In the first flow, 7 asks for
    /// more info, 8 asks for a signature and 6 is declined. The IPay2 flow adds 93, 94, 95 and 99.
    /// For example, 75.20 prints as "75.20" and asks for more info. A negative amount starts with
    /// '-' and matches no rule.
    /// </summary>
    public class Pay : Device, IPay2
    {
        /// <summary>
        /// Guards only _cancelFlag, which Cancel may set from another thread while a request is
        /// waiting.
        /// </summary>
        private readonly Object syncLock = new object();
        private bool _cancelFlag = false;
        private static string CARDNUMBER = "999999******9999";
        private static string CARDTYPENAME = "DEMO";
        private static string REQUESTTYPE_PURCHASE = "Purchase";
        private static string REQUESTTYPE_REFUND = "Refund";
        private static string REQUESTTYPE_VOID = "Void";
        private static string REQUESTTYPE_SIGNATURE = "SignatureConfirm";
        
        /// <summary>
        /// The wait loop runs for a fixed time, and the request fails only if this budget runs out
        /// first. With 4.0 s in 0.5 s steps, any value of 4 or less times out. With 2 s in 0.3 s
        /// steps (7 steps), any value of 2 or less times out. The default of 6 never times out.
        /// </summary>
        private int requestTimeoutSeconds = 6; //seconds
        private string merchantID = "Kestrel Demo Merchant";
        private string terminalID = "Kestrel Demo Terminal";
        private bool useEncryption = true;
        /// <summary>
        /// encryptionOption indexes this list, so it must stay within 0 to 2 whenever useEncryption
        /// is true.
        /// </summary>
        private List<string> EncryptionOptionCaption = new List<string>{"AED", "3DES", "RSA"};
        private int encryptionOption = 0;
        private decimal versionNo = 3.3m;
        
        private EFTResponse _lastTransaction;
        /// <summary>
        /// Formatted as "D4", so 3 becomes "DEMO0003". Past 9999 the number simply grows wider.
        /// </summary>
        private int _nextDemoNumber = 0;
        private int _paymentProvideType = 0;
        
        /// <summary>
        /// Static, so it is shared by all instances. It is filled on the first GetPaymentProviders
        /// call.
        /// </summary>
        private static Dictionary<string, int> _paymentProviders = new Dictionary<string, int>();
        private EFTTransactionResponse _lastTransactionResponse;
        private EFTTransactionRequest _lastTransactionRequest;
        private bool _waitingForMoreInfo = false;
        private bool _waitingForSignature = false;
        private bool deviceEnabled;
        /// <summary>
        /// Keyed by the token returned from IPay2.PreAuth. Update and finalize look entries up
        /// here.
        /// </summary>
        private Dictionary<string, EFTTransactionResponse> preAuthResponses = new Dictionary<string, EFTTransactionResponse>();
        

        public void StartService()
        {
        }

        public int PaymentProviderType 
        { 
            get
            {
                return _paymentProvideType;
            }
            set
            {
                _paymentProvideType = value;
            }
        }
        
        public event EventHandler<EFTEventArgs> OnDataEvent;

        public Pay() : base()
        {
            base.DeviceType = DeviceTypes.EFTInterface.ToString();
        }

        /// <summary>
        /// new Pay() binds to the parameterless constructor, leaving PaymentProviderType at 0. This
        /// one runs only when an argument is supplied.
        /// </summary>
        public Pay(int paymentProvider = -1) : this()
        {
            PaymentProviderType = paymentProvider;
        }

        public override void LogDebug(string message)
        {
            Console.WriteLine("EFTDEMO: " + message);
        }
        
        /// <summary>
        /// Converts to whole milliseconds, so 0.3 becomes 300. The calling thread blocks for that
        /// time.
        /// </summary>
        private void SimulateWorkTime(double seconds) { System.Threading.Thread.Sleep((int)(seconds * 1000)); }

        public SessionResponse FinishSession()
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new NotImplementedException();
        }

        public bool IsPaired()
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new System.NotImplementedException();
        }

        public void Reprint()
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new System.NotImplementedException();
        }

        public string GetLastRawTransaction()
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            return "";
        }
        
        public EFTResponse GetLastTransaction()
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            return _lastTransaction;
        }
        
        public string GetPairingCode()
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new System.NotImplementedException();
        }

        public bool PairDevice()
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new System.NotImplementedException();
        }

        public bool PairDevice(string pin)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new System.NotImplementedException();
        }

        public Objects.EFTResponse GetTransaction(string transactionID)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new System.NotImplementedException();
        }

        private void EFTDataEvent(string message)
        {
            // Raising is skipped when nobody has subscribed.
            if (OnDataEvent != null)
            {
                OnDataEvent(this, new EFTEventArgs(message));
            }
        }
        
        /// <summary>
        /// ClientId echoes the caller's id so the failure can be matched to its request.
        /// </summary>
        private EFTResponse ErrorResponse(string msg, string transactionId, AuthorizationStatus authStatus = AuthorizationStatus.FatalError)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + ": " + msg);

            return new EFTResponse 
            { 
                ResultCode = ResultCode.Error,
                AuthorizationStatus = authStatus,
                ClientId = transactionId,
                Message = msg
            };
        }
        
        /// <summary>
        /// First-generation flow. It checks the device, handles a pending info follow-up or the 7/8
        /// triggers, then simulates the wait and builds receipts. Apart from the 7/8 early returns,
        /// every completed request becomes _lastTransaction.
        /// </summary>
        private EFTResponse ProcessRequest(string requestType, AmountBreakdown amountBreakdown, string transactionId, TenderType tenderType, string eftTransactionId, EFTResponse originalResponse = null)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);

            bool cancelled = false;
            
            SimulateWorkTime(0.5);            
            EFTDataEvent("Connecting to Kestrel EFTDemo using [" + (useEncryption ? EncryptionOptionCaption[encryptionOption] : "") + "]");
            SimulateWorkTime(0.5);
            
            // This check runs after the 1 s connect delay, so a disabled device still costs that
            // time.
            if (!DeviceEnabled)
            {
                return ErrorResponse("EFT Device is disabled.", transactionId);
            }
            else
            {
                EFTDataEvent(String.Format("Simulating a {0} of {1} {2}", requestType, amountBreakdown.TotalAmount, amountBreakdown.CurrencyCode.ToString()));
            }

            double transmitTime = 4.0;      //+ to wait for response
            double timeRemaining = requestTimeoutSeconds;

            // The next request after an InfoNeeded reply counts as its follow-up, whatever its
            // type. The flag is cleared first, so a failed check does not leave the follow-up
            // pending.
            if (_waitingForMoreInfo)
            {
                _waitingForMoreInfo = false;
                if (originalResponse == null)
                {
                    return ErrorResponse("No Original Reponse found in Returning Purchase Transaction.", transactionId);    
                } 
                    
                // Purchase passes "" as eftTransactionId, so the stored TransactionId is "". The
                // returned original must carry the same value.
                if (!originalResponse.TransactionId.Equals(_lastTransaction.TransactionId))
                {
                    return ErrorResponse("Wrong Transaction ID in Returning Purchase Transaction.", transactionId);    
                } 

                if (!originalResponse.CardNumber.Equals(_lastTransaction.CardNumber))
                {
                    return ErrorResponse("Wrong CardNumber in Returning Purchase Transaction.", transactionId);    
                } 
            }
            else
            {                
                // The 7 check comes before 8, and both apply only to Purchase. Refund and Void of
                // such amounts go through the normal wait.
                if (requestType.Equals(REQUESTTYPE_PURCHASE) && amountBreakdown.TotalAmount.ToString().StartsWith("7"))
                {
                    // The caller's transactionId is replaced here, so ClientId becomes a demo
                    // number such as "DEMO0000".
                    transactionId = "DEMO" + _nextDemoNumber++.ToString("D4");
                    var result = new EFTResponse();
                    result.ClientId = transactionId;
                    result.ResultCode = ResultCode.InfoNeeded; 
                    result.AuthorizationStatus = AuthorizationStatus.FatalError;
                    result.Message = "More info needed"; 
                    result.AmountBreakdown = amountBreakdown;
                    result.BatchNo = "DEMOBATCH";
                    result.CardNumber = CARDNUMBER;
                    result.CardType = "";
                    result.CardTypeName = CARDTYPENAME;
                    result.MerchantId = merchantID;
                    result.TenderType = tenderType;
                    result.TransactionId = eftTransactionId;
                    result.TransactionTime = DateTime.Now;
                    result.VerificationMethod = EFTVerificationMethod.None;

                    _lastTransaction = result;
                    _waitingForMoreInfo = true;
                    return result;
                }
                
                // No customer receipt is made. The merchant receipt has a signature line, and
                // VerifySignature must follow.
                if (requestType.Equals(REQUESTTYPE_PURCHASE) && amountBreakdown.TotalAmount.ToString().StartsWith("8"))
                {
                    transactionId = "DEMO" + _nextDemoNumber++.ToString("D4");
                    var result = new EFTResponse();
                    result.ClientId = transactionId;
                    result.ResultCode = ResultCode.SignNeed; 
                    result.AuthorizationStatus = AuthorizationStatus.FatalError;
                    result.Message = "Signature verification needed"; 
                    result.AmountBreakdown = amountBreakdown;
                    result.BatchNo = "DEMOBATCH";
                    result.CardNumber = CARDNUMBER;
                    result.CardType = "";
                    result.CardTypeName = CARDTYPENAME;
                    result.MerchantId = merchantID;
                    result.TenderType = tenderType;
                    result.TransactionId = eftTransactionId;
                    result.TransactionTime = DateTime.Now;
                    result.VerificationMethod = EFTVerificationMethod.None;
                    _lastTransaction = result;
                    
                    result.MerchantReceipt = new Dictionary<int, string>();
                    result.MerchantReceipt.Add(1, "");
                    result.MerchantReceipt.Add(2, " ------  DEMO MERCHANT RECEIPT  ------ ");                    
                    result.MerchantReceipt.Add(3, string.Format("  Amount              {0}", amountBreakdown.TotalAmount));
                    result.MerchantReceipt.Add(4, "");
                    result.MerchantReceipt.Add(5, "");
                    result.MerchantReceipt.Add(6, " _____________________________________ ");
                    result.MerchantReceipt.Add(7, "              signature                ");
                    result.MerchantReceipt.Add(8, "");
                    result.MerchantReceipt.Add(9, " ------  DEMO MERCHANT RECEIPT  ------ ");                    
                    result.MerchantReceipt.Add(10,"");
                    
                    _waitingForSignature = true;
                    return result;
                }
            }

            // A signature confirmation ends the wait for a signature, then runs the normal
            // simulated wait.
            if (requestType.Equals(REQUESTTYPE_SIGNATURE))
            {
                _waitingForSignature = false;
            }

            //SimulateWAIT
            while (transmitTime > 0)
            {
                EFTDataEvent(String.Format("Simulating a {0} of {1} {2}", requestType, amountBreakdown.TotalAmount, amountBreakdown.CurrencyCode.ToString()));
                SimulateWorkTime(0.5);             
                transmitTime -= 0.5;
                timeRemaining -= 0.5;
                
                // Checked after each 0.5 s step, so a cancel takes effect within about half a
                // second. A cancel flagged while idle is consumed by the next request's first
                // step.
                if (IsCancelFlagged() )
                {
                    cancelled = true;
                    break;
                }

                if (timeRemaining <= 0)
                {
                    return ErrorResponse("EFT Demo Request timeout.", transactionId);                         
                }
            }
            
            bool transactionCompleted = false;

            if (!cancelled)            
            {
                // Amounts starting with 6 are declined, for example 60.00.
                transactionCompleted = !amountBreakdown.TotalAmount.ToString().StartsWith("6");
            }
            
            AuthorizationStatus authStatus = AuthorizationStatus.FatalError;
            string verificationMessage;
            
            if (cancelled)
            {
                authStatus = AuthorizationStatus.Cancelled;
                verificationMessage = "Cancelled";
            }
            else if (transactionCompleted)
            {
                authStatus = AuthorizationStatus.Approved;
                verificationMessage = "Approved";
            }
            else
            {
                authStatus = AuthorizationStatus.Declined;
                verificationMessage = "Declined";
            }

            EFTDataEvent(String.Format("{0} by Kestrel EFT Demo {1}", verificationMessage, versionNo));
            SimulateWorkTime(2);

            var response = new EFTResponse();
            
            response.ClientId = transactionId;
            // ResultCode is Success even when the request was declined or cancelled. The outcome
            // is carried by AuthorizationStatus.
            response.ResultCode = ResultCode.Success;
            response.AuthorizationStatus = authStatus;
            response.Message = String.Format("{0} by Kestrel EFT Demo {1}", verificationMessage, versionNo);
            response.AmountBreakdown = amountBreakdown;
            response.BatchNo = "DEMOBATCH";
            response.CardNumber = CARDNUMBER;
            response.CardType = "";
            response.CardTypeName = CARDTYPENAME;
            response.MerchantId = merchantID;
            response.TenderType = tenderType;
            response.TransactionId = eftTransactionId;
            response.TransactionTime = DateTime.Now;

            // This string must match the one passed by OfflinePurchase, or the offline PIN method
            // is lost.
            if (requestType.Equals("OfflinePurchase"))
                response.VerificationMethod = EFTVerificationMethod.OfflinePIN; 
            else
                response.VerificationMethod = EFTVerificationMethod.OnlinePIN;
            
            // Receipt keys run from 1 to 8. Dictionary.Add throws on a repeated key, so each
            // number is used once.
            response.MerchantReceipt = new Dictionary<int, string>();
            response.MerchantReceipt.Add(1, "");
            response.MerchantReceipt.Add(2, " ------  DEMO MERCHANT RECEIPT  ------ ");                    
            response.MerchantReceipt.Add(3, string.Format("  Amount              {0}", amountBreakdown.TotalAmount));
            response.MerchantReceipt.Add(4, "");

            if (transactionCompleted)
                response.MerchantReceipt.Add(5, "        " + requestType + " on EFT Demo      ");
            else
                response.MerchantReceipt.Add(5, "             ** " + verificationMessage.ToUpper() + " **            ");
            
            response.MerchantReceipt.Add(6, "");
            response.MerchantReceipt.Add(7, " ------  DEMO MERCHANT RECEIPT  ------ ");                    
            response.MerchantReceipt.Add(8, "");

            response.CustomerReceipt = new Dictionary<int, string>();
            response.CustomerReceipt.Add(1, "");
            response.CustomerReceipt.Add(2, " ------  DEMO CUSTOMER RECEIPT  ------ ");                    
            response.CustomerReceipt.Add(3, string.Format("  Amount              {0}", amountBreakdown.TotalAmount));
            response.CustomerReceipt.Add(4, "");

            if (transactionCompleted)
                response.CustomerReceipt.Add(5, "        " + requestType + "  on EFT Demo       ");
            else
                response.CustomerReceipt.Add(5, "             ** " + verificationMessage.ToUpper() + " **            ");
            
            response.CustomerReceipt.Add(6, "");
            response.CustomerReceipt.Add(7, " ------  DEMO CUSTOMER RECEIPT  ------ ");                    
            response.CustomerReceipt.Add(8, "");
            
			// Kept for GetLastTransaction and for the follow-up checks on the next request.
			_lastTransaction = response;
            return response;
        }

        public EFTResponse Purchase(AmountBreakdown amountBreakdown, String clientId)
        {
            return Purchase(amountBreakdown, clientId, null);
        }

        public EFTResponse Purchase(AmountBreakdown amountBreakdown, String clientId, EFTResponse originalResponse)
        {
			// "" is passed as the EFT transaction id for every purchase.
			return ProcessRequest(REQUESTTYPE_PURCHASE, amountBreakdown, clientId, TenderType.Credit, "", originalResponse);
        }

        public EFTResponse Refund(AmountBreakdown amountBreakdown, TenderType tenderType, string transactionId, string eftTransactionId)
        {                        
			return ProcessRequest(REQUESTTYPE_REFUND, amountBreakdown, transactionId, tenderType, eftTransactionId);
		}

        public bool RegisterDevice()
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            return true;
        }

        public SessionResponse StartSession(string clientId)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new System.NotImplementedException();
        }

        public bool UnpairDevice()
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new System.NotImplementedException();
        }

        public EFTResponse Void(AmountBreakdown amountBreakdown, TenderType tenderType, string clientId,
            string transactionId)
        {
            return ProcessRequest(REQUESTTYPE_VOID, amountBreakdown, clientId, tenderType, transactionId);
        }

        public void FlagCancel()
        {
            lock (syncLock)
            {
                _cancelFlag = true;
            }
		}

        /// <summary>
        /// The test and the reset happen under one lock, so one FlagCancel cancels at most one wait
        /// step.
        /// </summary>
        public bool IsCancelFlagged()
        {
            lock (syncLock)
            {
                if (!_cancelFlag) return false;
                _cancelFlag = false;
                return true;
            }
        }

        public void Cancel()
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            FlagCancel();
        }

        public static Dictionary<string, int> GetPaymentProviders()
        {
            // Not locked. Two first callers at once could both try to add "Demo", and Add throws
            // on the second.
            if (_paymentProviders.Count == 0)
            {
                _paymentProviders.Add("Demo", 0);
            }
            return _paymentProviders;
        }

        public List<MelriVik.NAV.Setting> GetSettings()
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
			// These keys must match those read in SetSettings, or edited values are not applied.
			var settings = new List<MelriVik.NAV.Setting>
            {
                new MelriVik.NAV.Setting {Key="TerminalID", Description="Terminal ID", Type=MelriVik.NAV.Setting.DataType.String, Required=true, Value=terminalID},
                new MelriVik.NAV.Setting {Key="MerchantID", Description="Merchant ID", Type=MelriVik.NAV.Setting.DataType.String, Required=true, Value=merchantID},
                new MelriVik.NAV.Setting {Key="RequestTimeout", Description="Req. Timeout (seconds)", Type=MelriVik.NAV.Setting.DataType.Int, Value=requestTimeoutSeconds},
                new MelriVik.NAV.Setting {Key="UseEncryption", Description="Use Encryption", Type=MelriVik.NAV.Setting.DataType.Bool, Value=useEncryption},
                new MelriVik.NAV.Setting {Key="EncryptionType", Description="Encryption Type", Type=MelriVik.NAV.Setting.DataType.Option, Options=EncryptionOptionCaption, Value=encryptionOption},
                new MelriVik.NAV.Setting {Key="VersionNo", Description="Version No", Type=MelriVik.NAV.Setting.DataType.Decimal, Value=versionNo}
            };
			return settings;
        }

        public void SetSettings(List<MelriVik.NAV.Setting> settings)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
			// Unknown keys are ignored. A value that fails to parse throws, and settings earlier
			// in the list stay applied. Every Value must be non-null because the log line calls
			// GetType on it.
			foreach (var setting in settings)
            {
                LogDebug(String.Format(" - SETTING [{0}]: {1} = {2}", setting.Value.GetType(), setting.Key, setting.Value));
                if (setting.Key.Equals("TerminalID")) 				
				    terminalID = setting.Value.ToString();
                if (setting.Key.Equals("MerchantID")) 				
				    merchantID = setting.Value.ToString();
                if (setting.Key.Equals("RequestTimeout"))
                    requestTimeoutSeconds = int.Parse(setting.Value.ToString());
                if (setting.Key.Equals("UseEncryption"))
                    useEncryption = bool.Parse(setting.Value.ToString());
                if (setting.Key.Equals("EncryptionType"))
                    encryptionOption = int.Parse(setting.Value.ToString());
                if (setting.Key.Equals("VersionNo"))
                    versionNo = decimal.Parse(setting.Value.ToString());
            }			
        }
        public Dictionary<string, string> GetCardData()
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT USED");
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new System.NotImplementedException();
        }
        
        public EFTResponse OfflinePurchase(AmountBreakdown amountBreakDown, string clientId)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            // Consumes a demo number for the EFT transaction id. Amounts starting with 7 or 8 get
            // no special handling, because the request type is not Purchase.
            return ProcessRequest("OfflinePurchase", amountBreakDown, clientId, TenderType.Credit, "DEMO" + (_nextDemoNumber++).ToString("D4"));
        }
        
        public ReportResponse GetXReport()
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            return SimulateReportResponse("X-REPORT");
        }
        public ReportResponse GetZReport()
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            return SimulateReportResponse("Z-REPORT");
        }

        /// <summary>
        /// Only valid after an amount-8 purchase. Rejecting marks _lastTransaction as cancelled in
        /// place and returns that same object.
        /// </summary>
        public EFTResponse VerifySignature(bool confirm)
        {
            if (!_waitingForSignature)
            {
                return ErrorResponse("Unexpected Signature Verify.  No transaction to verify.", "");    
            }

            if (!confirm)
            {
                _waitingForSignature = false;
                _lastTransaction.ResultCode = ResultCode.Error;
                _lastTransaction.AuthorizationStatus = AuthorizationStatus.Cancelled;
                _lastTransaction.Message = "Signature verification failed.";
                return _lastTransaction;
            }

            // Reruns the last transaction as SignatureConfirm. That type skips the 7/8 triggers
            // and clears the signature wait.
            return ProcessRequest(REQUESTTYPE_SIGNATURE, _lastTransaction.AmountBreakdown, _lastTransaction.ClientId, _lastTransaction.TenderType, _lastTransaction.TransactionId);
        }
        
        #region Unimplemented EFT stuff
        
        public EFTResponse ConfirmVoiceAuthentication(String authorizationCode)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new System.NotImplementedException();
        }

        public EFTResponse PreAuth(AmountBreakdown amountBreakdown, string transactionId) 
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new System.NotImplementedException();
        }

        public EFTResponse FinalizePreAuth(AmountBreakdown amountBreakdown, string token, string originalTransactionId, string originalEFTTransactionId)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new System.NotImplementedException();
        }

        public EFTResponse UpdatePreAuth(AmountBreakdown amountBreakdown, string transactionId)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new System.NotImplementedException();
        }
        
        #endregion
        
        /// <summary>
        /// Returns fixed sample tender lines. Line keys count up from 1, so inserting a line
        /// renumbers all lines after it.
        /// </summary>
        private ReportResponse SimulateReportResponse(string reportType)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);

            EFTDataEvent("EFT Demo - " + reportType + " .");
            SimulateWorkTime(0.3);
            EFTDataEvent("EFT Demo - " + reportType + " ..");
            SimulateWorkTime(0.3);

            var response = new ReportResponse();
            response.Receipt.Type = Receipt.ReceiptType.Report;

            var i = 1;
            response.Receipt.Lines.Add(i++, new ReceiptLine{Line = " *****  DEMO  ***** ", TextSize = TextSize.LARGE, TextWeight = TextWeight.BOLD});
            response.Receipt.Lines.Add(i++, new ReceiptLine{Line = "      " + reportType + "     ", TextSize = TextSize.LARGE, TextWeight = TextWeight.BOLD});
            response.Receipt.Lines.Add(i++, new ReceiptLine{Line = " ------------------------------------ ", TextSize = TextSize.MEDIUM, TextWeight = TextWeight.NORMAL});

            response.Receipt.Lines.Add(i++, new ReceiptLine{Line = "Terminal ID:         " + terminalID, TextSize = TextSize.MEDIUM, TextWeight = TextWeight.BOLD});
            response.Receipt.Lines.Add(i++, new ReceiptLine{Line = "", TextSize = TextSize.MEDIUM, TextWeight = TextWeight.NORMAL});

            response.Receipt.Lines.Add(i++, new ReceiptLine{Line = " ------------------------------------ ", TextSize = TextSize.MEDIUM, TextWeight = TextWeight.NORMAL});

            response.Receipt.Lines.Add(i++, new ReceiptLine{Line = "   Tender Summary             Amount", TextSize = TextSize.MEDIUM, TextWeight = TextWeight.BOLD});
            response.Receipt.Lines.Add(i++, new ReceiptLine{Line = " Amex                       €500.35", TextSize = TextSize.MEDIUM, TextWeight = TextWeight.NORMAL});
            response.Receipt.Lines.Add(i++, new ReceiptLine{Line = " Debit                      €220.10", TextSize = TextSize.MEDIUM, TextWeight = TextWeight.NORMAL});
            response.Receipt.Lines.Add(i++, new ReceiptLine{Line = " Gift Card                   €50.00", TextSize = TextSize.MEDIUM, TextWeight = TextWeight.NORMAL});
            response.Receipt.Lines.Add(i++, new ReceiptLine{Line = " MasterCard               €1,555.00", TextSize = TextSize.MEDIUM, TextWeight = TextWeight.NORMAL});
            response.Receipt.Lines.Add(i++, new ReceiptLine{Line = "   Tender Total           €2,325.45", TextSize = TextSize.MEDIUM, TextWeight = TextWeight.BOLD});
            response.Receipt.Lines.Add(i++, new ReceiptLine{Line = "", TextSize = TextSize.MEDIUM, TextWeight = TextWeight.NORMAL});

            response.Receipt.Lines.Add(i++, new ReceiptLine{Line = " *****  DEMO  ***** ", TextSize = TextSize.LARGE, TextWeight = TextWeight.BOLD});

            return response;
        }

        /// <summary>
        /// For refund and void, the caller's id becomes the client id and request.TransactionID
        /// becomes the EFT id.
        /// </summary>
        public EFTResponse Request(GenericEFTRequest request, string transactionId)
        {
            switch (request.RequestType)
            {
                case RequestType.PURCHASE:
                    return Purchase(request.AmountBreakdown, transactionId, request.Response); 
                case RequestType.OFFLINEPURCHASE:
                    return OfflinePurchase (request.AmountBreakdown, transactionId); 
                case RequestType.REFUND: 
                    return Refund(request.AmountBreakdown, request.TenderType, transactionId, request.TransactionID); 
                case RequestType.VOID: 
                    return Void(request.AmountBreakdown, request.TenderType, transactionId, request.TransactionID);
                default:
                    return ErrorResponse("Unknown TransactionType in EFT Request.", transactionId);
            }
        }

        #region NEW PAY2 WRAPPER EXPERIMENTAL

        public EFTTransactionResponse SetProperties(EAMRequest request)
        {
            throw new System.NotImplementedException();
        }

        public EFTTransactionResponse GetCardDetails(EFTTransactionRequest request)
        {
            throw new System.NotImplementedException();
        }

        public EFTTransactionResponse SetTransactionType(EFTTransactionRequest request)
        {
            throw new System.NotImplementedException();
        }

        public bool DeviceEnabled
        {
            get
            {
                return deviceEnabled;
            }
        }
        
        /// <summary>
        /// Opening also enables the device, so DeviceEnabled is true right after a successful open.
        /// </summary>
        public bool OpenDevice()
        {
            m_lastAction = DeviceAction.Open;

            LogDebug(MethodInfo.GetCurrentMethod().Name);
            try
            {
                SimulateWorkTime(1.5);

				EnableDevice();
				return true;
            }
            catch (Exception e)
            {
                m_lastError = e.Message;
                throw;
            }
        }

        public bool CloseDevice()
        {
			m_lastAction = DeviceAction.Close;

			LogDebug(MethodInfo.GetCurrentMethod().Name);
            try
            {
                SimulateWorkTime(2.5);
                return true;
            }
            catch (Exception e)
            {
                m_lastError = e.Message;
                return false;
            }
        }

        public bool ClaimDevice()
        {
			m_lastAction = DeviceAction.Claim;
			LogDebug(MethodInfo.GetCurrentMethod().Name);
            return true;
        }

        public bool ReleaseDevice()
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            return true;
        }

        bool IDevice.DirectIO(int command, ref int data, ref string dataString)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + ": " + command);
            LogDebug(dataString);
            // Only command 1 succeeds. Any other command clears both out values and sets the last
            // error.
            if (command == 1)
            {
                data = 1; 
                dataString = "Here you get the response from your DirectIO call!";
                return true;
            }
            data = 0;
            dataString = "";
            m_lastError = "User defined DirectIO error!";
            return false;
        }

        string IDevice.GetLastError()
        {
            return m_lastError;
        }

        string IDevice.GetLastErrorInfo()
        {
            return "";
        }

        public bool EnableDevice()
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            deviceEnabled = true;
            return true;
        }

        bool IDevice.DisableDevice()
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            deviceEnabled = false;
            return true;
        }

        bool IDevice.CheckHealth(int level, out string result)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            result = "Success";
            return true;   
        }

        void IDevice.SetCustomPropertiesProfile(string propertiesProfileID)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {            
        }

        public EFTTransactionResponse LineFeed(BaseRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public EFTTransactionResponse FinishOnLineFeed(BaseRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public EFTTransactionResponse GetFontFamily(BaseRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public EFTTransactionResponse SetAbsolutePath(BaseRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public EFTTransactionResponse PrintText(BaseRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public EFTTransactionResponse PrintReceipt(EFTPrintingRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            LogDebug("  >------------ PRINTBUFFER ------------");
            foreach (var s in request.PrintBuffer)
            {
                var size = (int)s.TextSize;
                var weight = (int)s.TextWeight;
                LogDebug(String.Format("{0}{1}>{2}", size, weight, s.Line) );
            }
            LogDebug("  <------------ PRINTBUFFER ------------");
            LogDebug("");
            return new EFTTransactionResponse(request)
            {
                ResultCode = ResultCode.Success,
                AuthorizationStatus = AuthorizationStatus.Approved
            };
        }

        public EFTTransactionResponse PrintBitmap(EFTPrintingRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public EFTTransactionResponse Reprint(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public EFTTransactionResponse ReprintLast(BaseRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            return new EFTTransactionResponse(request) {ResultCode = ResultCode.Success, AuthorizationStatus = AuthorizationStatus.Approved};
        }

        EFTTransactionResponse IPay2.IsPaired(BaseRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new NotImplementedException();
        }

        EFTTransactionResponse IPay2.UnpairDevice(BaseRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new NotImplementedException();
        }

        EFTTransactionResponse IPay2.PairDevice(BaseRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new NotImplementedException();
        }

        EFTTransactionResponse IPay2.GetConnectionStatus(BaseRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new NotImplementedException();
        }

        EFTTransactionResponse IPay2.GetProperties(BaseRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new NotImplementedException();
        }

        EFTTransactionResponse IPay2.GetPluginFeatures(BaseRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            var response = new EFTTransactionResponse(request)
            {
                ResultCode = ResultCode.Success,
                AuthorizationStatus = AuthorizationStatus.Approved,
                Data = new List<string>
                {
                    "PED", 
                    "Signature", 
                    "Session", 
                    "Cancel", 
                    "GetTransaction", 
                    "OfflineEFT", 
                    "AdditionalData", 
                    "CardData",
                    "SignatureVerification", 
                    "PreAuth", 
                    "QR", 
                    "Report", 
                    "ReprintLast",
                    "Token"
				}
            };
            return response;
        }

        EFTTransactionResponse IPay2.Update(BaseRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new NotImplementedException();
        }

        private EFTTransactionResponse ErrorTransactionResponse(EFTTransactionRequest request, string msg, AuthorizationStatus authStatus = AuthorizationStatus.FatalError)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + ": " + msg);

            return new EFTTransactionResponse(request)
            { 
                ResultCode = ResultCode.Error,
                AuthorizationStatus = authStatus,
                Message = msg
            };
        }
        
        EFTTransactionResponse IPay2.Purchase(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
			// For an explicit interface member the method name includes the interface name, for
			// example "MelriVik.NAV.Opos.IPay2.Purchase". FinalizeResponse keeps only the part
			// after the last dot.
			return ProcessRequest2(MethodInfo.GetCurrentMethod().Name, request);
		}
        
        /// <summary>
        /// IPay2 flow. The amount triggers return early, and everything else goes through
        /// FinalizeResponse. The request is stored first, so later verify calls can finish it.
        /// </summary>
        private EFTTransactionResponse ProcessRequest2(string requestType, EFTTransactionRequest request, bool offline = false)
        {
            LogDebug("----- ProcessRequest2 -----\n" + JsonConvert.SerializeObject(request, Formatting.Indented));
            LogDebug("");

            _lastTransactionRequest = request;
            LogDebug(MethodInfo.GetCurrentMethod().Name);            

            SimulateWorkTime(0.3);            
            EFTDataEvent("Connecting to Kestrel EFTDemo2.0 using [" + (useEncryption ? EncryptionOptionCaption[encryptionOption] : "") + "]");
            SimulateWorkTime(0.3);
            
            if (!DeviceEnabled)
            {
                return ErrorTransactionResponse(request, "EFT Device is disabled.");
            }
            EFTDataEvent(String.Format("Simulating a {0} of {1} {2}", request.TransactionType.ToString(), request.AmountBreakdown.TotalAmount, request.AmountBreakdown.CurrencyCode.ToString()));
            
            var response = new EFTTransactionResponse(request);

            response.IDs = new TransactionIdentification
            {
                TransactionId = request.TransactionId,
                BatchNumber = "DEMOBATCH",
                EFTTransactionId = "DemoDLL Transaction - " + request.TransactionType + ":" + DateTime.Now.Ticks.ToString("D20"),
                TransactionDateTime = DateTime.Now.ToString("o"),
                AdditionalId = "{\"name\": \"value\"}"
            };
            
            response.TransactionType = request.TransactionType;
            response.CardDetails = new CardDetails { CardNumber = CARDNUMBER, CardIssuer = CARDTYPENAME};
            response.TenderType = TenderType.Debit;
            response.AmountBreakdown = request.AmountBreakdown;
            if (offline)
                response.VerificationMethod = EFTVerificationMethod.OfflinePIN;
            else
                response.VerificationMethod = EFTVerificationMethod.OnlinePIN;

            // A request that follows an InfoNeeded reply clears the flag and is finalised without
            // any checks.
            if (_waitingForMoreInfo)
            {
                _waitingForMoreInfo = false;
            }
            else
            {
                if (request.TransactionType == TransactionType.Purchase && request.AmountBreakdown.TotalAmount.ToString().StartsWith("7"))
                {
                    response.ResultCode = ResultCode.InfoNeeded;
                    response.AuthorizationStatus = AuthorizationStatus.FatalError;
                    response.Message = "More info needed";
                    response.VerificationMethod = EFTVerificationMethod.None;
                    _lastTransactionResponse = response;
                    _waitingForMoreInfo = true;
                    return response;
                }
                
                if (request.TransactionType == TransactionType.Purchase && request.AmountBreakdown.TotalAmount.ToString().StartsWith("8"))
                {
                    response.ResultCode = ResultCode.SignNeed;
                    response.AuthorizationStatus = AuthorizationStatus.FatalError;
                    response.Message = "Signature verification needed";
                    response.VerificationMethod = EFTVerificationMethod.None;
                    _lastTransactionResponse = response;

                    response.MerchantReceipt = new Receipt();
		            response.MerchantReceipt.Lines.Add(1, new ReceiptLine{Line = ""});
		            response.MerchantReceipt.Lines.Add(2, new ReceiptLine{Line = "DEMO MERCH. RECEIPT", TextSize = TextSize.LARGE});                    
		            response.MerchantReceipt.Lines.Add(3, new ReceiptLine{Line = String.Format("  Amount              {0}", request.AmountBreakdown.TotalAmount)});
		            response.MerchantReceipt.Lines.Add(4, new ReceiptLine{Line = ""});
		            response.MerchantReceipt.Lines.Add(5, new ReceiptLine{Line = ""});
		            response.MerchantReceipt.Lines.Add(6, new ReceiptLine{Line = " _____________________________________ "});
		            response.MerchantReceipt.Lines.Add(7, new ReceiptLine{Line = "              signature                "});
		            response.MerchantReceipt.Lines.Add(8, new ReceiptLine{Line = ""});
		            response.MerchantReceipt.Lines.Add(9, new ReceiptLine{Line = " ------  DEMO MERCHANT RECEIPT  ------ "});                    
		            response.MerchantReceipt.Lines.Add(10,new ReceiptLine{Line = ""});
                    
		            _waitingForSignature = true;
                    return response;
                }

                // 93 and 94 start with 9, so they never overlap with the 7 and 8 rules. 93 adds a
                // merchant receipt with a signature line, and 94 has no receipt.
                if (request.TransactionType == TransactionType.Purchase && request.AmountBreakdown.TotalAmount.ToString().StartsWith("93"))
                {
	                response.ResultCode = ResultCode.SignNeed;
	                response.AuthorizationStatus = AuthorizationStatus.WaitingForInput;
	                response.Message = "Verify Signature";
	                response.VerificationMethod = EFTVerificationMethod.Signature;
	                response.Verification.Add(new Verification
	                {
		                DataType = DataType.Bool,
		                DisplayText = "Verify Signature",
		                Value = "",
		                VerificationType = VerificationType.Signature
	                });
	                response.MerchantReceipt = new Receipt();
	                response.MerchantReceipt.Lines.Add(1, new ReceiptLine{Line = ""});
	                response.MerchantReceipt.Lines.Add(2, new ReceiptLine{Line = "DEMO MERCH. RECEIPT", TextSize = TextSize.LARGE});                    
	                response.MerchantReceipt.Lines.Add(3, new ReceiptLine{Line = String.Format("  Amount              {0}", request.AmountBreakdown.TotalAmount)});
	                response.MerchantReceipt.Lines.Add(4, new ReceiptLine{Line = ""});
	                response.MerchantReceipt.Lines.Add(5, new ReceiptLine{Line = ""});
	                response.MerchantReceipt.Lines.Add(6, new ReceiptLine{Line = " _____________________________________ "});
	                response.MerchantReceipt.Lines.Add(7, new ReceiptLine{Line = "              signature                "});
	                response.MerchantReceipt.Lines.Add(8, new ReceiptLine{Line = ""});
	                response.MerchantReceipt.Lines.Add(9, new ReceiptLine{Line = " ------  DEMO MERCHANT RECEIPT  ------ "});                    
	                response.MerchantReceipt.Lines.Add(10,new ReceiptLine{Line = ""});
                    _lastTransactionResponse = response;
	                _waitingForSignature = true;
	                return response;
                }

                if (request.TransactionType == TransactionType.Purchase && request.AmountBreakdown.TotalAmount.ToString().StartsWith("94"))
                {
	                response.ResultCode = ResultCode.SignNeed;
	                response.AuthorizationStatus = AuthorizationStatus.WaitingForInput;
	                response.Message = "Verify Signature";
	                response.VerificationMethod = EFTVerificationMethod.Signature;
	                response.Verification.Add(new Verification
	                {
		                DataType = DataType.Bool,
		                DisplayText = "Verify Signature",
		                Value = "",
		                VerificationType = VerificationType.Signature
	                });
                    _lastTransactionResponse = response;
	                _waitingForSignature = true;
	                return response;
                }

                // Amounts starting with 95 return Success with UserRejected at once, without the
                // simulated wait.
                if (request.TransactionType == TransactionType.Purchase && request.AmountBreakdown.TotalAmount.ToString().StartsWith("95"))
                {
	                response.ResultCode = ResultCode.Success;
	                response.AuthorizationStatus = AuthorizationStatus.UserRejected;
	                response.Message = "User Rejected";
                    response.VerificationMethod = EFTVerificationMethod.None;
                    _lastTransactionResponse = response;
	                return response;
                }
            }
                            
            return FinalizeResponse(requestType, request, response);     
        }

        string SubstringRightOfC(string value, char c)
        {
            // With c as '.', "MelriVik.NAV.Opos.IPay2.Refund" becomes "Refund". A value with no c
            // is returned unchanged.
            if (value.IndexOf(c) < 0) return value;
            return value.Substring(value.LastIndexOf('.') + 1);
        }

        /// <summary>
        /// Simulates the wait, sets the outcome and token, and builds both receipts on the given
        /// response. The result overwrites any status set earlier by the caller.
        /// </summary>
        private EFTTransactionResponse FinalizeResponse(string requestType, EFTTransactionRequest request, EFTTransactionResponse response)
        {
            double transmitTime = 2;   //+ to wait for response
            bool cancelled = false;
            double timeRemaining = requestTimeoutSeconds;

            //SimulateWAIT
            while (transmitTime > 0)
            {
                EFTDataEvent(String.Format("Simulating a {0} of {1} {2}", SubstringRightOfC(requestType, '.'), request.AmountBreakdown.TotalAmount, request.AmountBreakdown.CurrencyCode.ToString()));
                SimulateWorkTime(0.3);
                transmitTime -= 0.3;
                timeRemaining -= 0.3;
                
                if (IsCancelFlagged() )
                {
                    cancelled = true;
                    break;
                }

                if (timeRemaining <= 0)
                {
                    return ErrorTransactionResponse(null, "EFT Demo Request timeout.");                         
                }
            }
            
            // Amounts starting with 6 are declined unless the request was cancelled.
            bool transactionCompleted = !cancelled && !request.AmountBreakdown.TotalAmount.ToString().StartsWith("6");

            AuthorizationStatus authStatus = AuthorizationStatus.FatalError;
            string verificationMessage;
            
            if (cancelled)
            {
                authStatus = AuthorizationStatus.Cancelled;
                verificationMessage = "Cancelled";
            }
            else if (transactionCompleted)
            {
                authStatus = AuthorizationStatus.Approved;
                verificationMessage = "Approved";
            }
            else
            {
                authStatus = AuthorizationStatus.Declined;
                verificationMessage = "Declined";
            }

            EFTDataEvent(String.Format("{0} by Kestrel EFT Demo {1}", verificationMessage, versionNo));
            SimulateWorkTime(0.5);

            response.ResultCode = ResultCode.Success;
            response.AuthorizationStatus = authStatus;
            response.Message = String.Format("{0} by Kestrel EFT Demo {1}", verificationMessage, versionNo);
            // Update and finalize keep the pre-auth token. Every other request gets a fresh GUID,
            // which becomes the key in preAuthResponses.
            if (request.TransactionType == TransactionType.UpdatePreAuth ||
                request.TransactionType == TransactionType.FinalizePreAuth)
            {
                response.Token = request.Token;
            }
            else
            {
                response.Token = Guid.NewGuid().ToString();
            } 

            response.MerchantReceipt = new Receipt();
            response.MerchantReceipt.Lines.Add(1, new ReceiptLine{Line = ""});
            response.MerchantReceipt.Lines.Add(2, new ReceiptLine{Line = " ------  DEMO MERCHANT RECEIPT  ------ "});                    
            response.MerchantReceipt.Lines.Add(3, new ReceiptLine{Line = string.Format("  Amount              {0}", request.AmountBreakdown.TotalAmount)});
            response.MerchantReceipt.Lines.Add(4, new ReceiptLine{Line = ""});

            if (transactionCompleted)
                response.MerchantReceipt.Lines.Add(5, new ReceiptLine{Line = String.Format("        {0} on EFT Demo      ", request.TransactionType)});
            else
                response.MerchantReceipt.Lines.Add(5, new ReceiptLine{Line = "             ** " + verificationMessage.ToUpper() + " **            "});
            
            response.MerchantReceipt.Lines.Add(6, new ReceiptLine{Line = ""});
            response.MerchantReceipt.Lines.Add(7, new ReceiptLine{Line = " ------  DEMO MERCHANT RECEIPT  ------ "});                    
            response.MerchantReceipt.Lines.Add(8, new ReceiptLine{Line = ""});

            response.CustomerReceipt = new Receipt();
            response.CustomerReceipt.Lines.Add(1, new ReceiptLine{Line = ""});
            response.CustomerReceipt.Lines.Add(2, new ReceiptLine{Line = " ------  DEMO CUSTOMER RECEIPT  ------ "});                    
            response.CustomerReceipt.Lines.Add(3, new ReceiptLine{Line = string.Format("  Amount              {0}", request.AmountBreakdown.TotalAmount)});
            response.CustomerReceipt.Lines.Add(4, new ReceiptLine{Line = ""});

            if (transactionCompleted)
                response.CustomerReceipt.Lines.Add(5, new ReceiptLine{Line = String.Format("        {0}  on EFT Demo       ", request.TransactionType)});
            else
                response.CustomerReceipt.Lines.Add(5, new ReceiptLine{Line = "             ** " + verificationMessage.ToUpper() + " **            "});
                
            response.CustomerReceipt.Lines.Add(6, new ReceiptLine{Line = ""});
            response.CustomerReceipt.Lines.Add(7, new ReceiptLine{Line = " ------  DEMO CUSTOMER RECEIPT  ------ "});                    
            response.CustomerReceipt.Lines.Add(8, new ReceiptLine{Line = ""});

			_lastTransactionResponse = response;

            // The response is already stored as the last one before this throws.
            // GetLastTransaction then returns it even though the caller got an exception, for
            // example for 99.00.
            if (request.AmountBreakdown.TotalAmount.ToString().StartsWith("99"))
            {
                throw new Exception("--- DEMO DLL SIMULATED ERROR ---"); 
            }

			return response;
        }

		EFTTransactionResponse IPay2.Void(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);            
            // Void forces its type. Refund and Purchase keep whatever TransactionType the caller
            // set.
            request.TransactionType = TransactionType.Void;
			return ProcessRequest2(MethodInfo.GetCurrentMethod().Name, request);
        }

		EFTTransactionResponse IPay2.Refund(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
			return ProcessRequest2(MethodInfo.GetCurrentMethod().Name, request);
        }

        EFTTransactionResponse IPay2.GetLastTransaction(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            return _lastTransactionResponse;
        }

        EFTTransactionResponse IPay2.GetLastRawTransactionData(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new NotImplementedException();
        }

        EFTTransactionResponse IPay2.StartSession(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + ": " + (request.TransactionId == null ? "TransactionID NULL!" : request.TransactionId));
            var response = new EFTTransactionResponse(request)
            {
                SessionResponse = SessionResponse.Success,
                ResultCode = ResultCode.Success,
                Message = "Session Started"
            };
            return response;
        }

        EFTTransactionResponse IPay2.FinishSession(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            var response = new EFTTransactionResponse(request)
            {
                SessionResponse = SessionResponse.Success,
                ResultCode = ResultCode.Success,
                AuthorizationStatus = AuthorizationStatus.Approved,
                Message = "Session Finished"
            };
            return response;
        }

        EFTTransactionResponse IPay2.PurchaseOffline(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            // The type is forced to Purchase so the amount triggers apply. offline=true selects
            // the offline PIN method.
            request.TransactionType = TransactionType.Purchase;
			return ProcessRequest2(MethodInfo.GetCurrentMethod().Name, request, true);
        }

		EFTTransactionResponse IPay2.PreAuth(EFTTransactionRequest request)
		{
			LogDebug(MethodInfo.GetCurrentMethod().Name);
            request.TransactionType = TransactionType.PreAuth;
            var response = ProcessRequest2(MethodInfo.GetCurrentMethod().Name, request);
            
			// A token is missing only on early error responses, such as a disabled device or a
			// timeout. Those responses are not stored.
			if (response.Token == null)
				return response;
			if (preAuthResponses.ContainsKey(response.Token))
				preAuthResponses[response.Token] = response;
			else
				preAuthResponses.Add(response.Token, response);

            return response;
		}

		EFTTransactionResponse IPay2.FinalizePreAuth(EFTTransactionRequest request)
		{
			LogDebug(MethodInfo.GetCurrentMethod().Name);

			// request.Token must not be null, because Dictionary.ContainsKey throws on a null key.
			if (!preAuthResponses.ContainsKey(request.Token))
			{
				return ErrorTransactionResponse(request ,"Preauth transaction with token [" + request.Token + "] was not found.", AuthorizationStatus.Declined);
			}
			// Finalizing leaves the entry in the map, so the same token is found again later.
			return ProcessRequest2(MethodInfo.GetCurrentMethod().Name, request);
		}

		EFTTransactionResponse IPay2.UpdatePreAuth(EFTTransactionRequest request)
		{
			LogDebug(MethodInfo.GetCurrentMethod().Name);
			
			if (!preAuthResponses.ContainsKey(request.Token))
			{
				return ErrorTransactionResponse(request ,"Preauth transaction with token [" + request.Token + "] was not found.", AuthorizationStatus.Declined);
			}
			var response = ProcessRequest2(MethodInfo.GetCurrentMethod().Name, request);
			// Finalisation returns the request's token, so this replaces the entry under the same
			// key.
			if (response.Token != null)
				preAuthResponses[response.Token] = response;
			return response;
		}

        EFTTransactionResponse IPay2.CancelPreAuth(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);

            // The entry is removed before the simulated request, so it stays removed even if the
            // request then fails or throws.
            if (preAuthResponses.ContainsKey(request.Token) )
                preAuthResponses.Remove(request.Token);

            return ProcessRequest2(MethodInfo.GetCurrentMethod().Name, request);
        }

        EFTTransactionResponse IPay2.GetTransaction(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new NotImplementedException();
        }

        EFTTransactionResponse IPay2.GetRawTransaction(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new NotImplementedException();
        }

        EFTTransactionResponse IPay2.Cancel(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            // This only sets the flag. A running wait picks it up on its next step, or the next
            // request's wait does.
            FlagCancel();
			return new EFTTransactionResponse(request);
		}

        EFTTransactionResponse IPay2.GetCardData(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            var response = new EFTTransactionResponse(request);
            response.Data = "SOME CARD DATA HERE";
            return response;
        }

        EFTTransactionResponse IPay2.VerifyCardData(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new NotImplementedException();
        }

        EFTTransactionResponse IPay2.ConfirmCashback(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new NotImplementedException();
        }

        EFTTransactionResponse IPay2.XReport(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            throw new Exception("No X Report available to be honest.");            
        }

        EFTTransactionResponse IPay2.ZReport(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            var response = new EFTTransactionResponse(request)
            {
                ReportResponse = SimulateReportResponse("Z-REPORT")
            };
            return response;
        }

        EFTTransactionResponse IPay2.SignatureCapture(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name + " IS NOT IMPLEMENTED ...");
            throw new NotImplementedException();
        }

        EFTTransactionResponse IPay2.VerifySignature(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);

            if (!_waitingForSignature)
            {
                return ErrorTransactionResponse(request, "Unexpected Signature Verify.  No transaction to verify.");
            }

            // False declines the stored response in place and ends the wait for a signature.
            if (!request.GetData<bool>())
            {
                _waitingForSignature = false;
                _lastTransactionResponse.ResultCode = ResultCode.Success;
                _lastTransactionResponse.AuthorizationStatus = AuthorizationStatus.Declined;
                _lastTransactionResponse.Message = "Signature verification failed.";
                return _lastTransactionResponse;
            }
            // FinalizeResponse overwrites this status and result code. The Signature verification
            // method is what persists.
            _lastTransactionResponse.ResultCode = ResultCode.Success;
            _lastTransactionResponse.AuthorizationStatus = AuthorizationStatus.Approved;
            _lastTransactionResponse.VerificationMethod = EFTVerificationMethod.Signature;
            return FinalizeResponse(MethodInfo.GetCurrentMethod().Name, _lastTransactionRequest, _lastTransactionResponse);
        }
        
        public EFTTransactionResponse Verify(EFTTransactionRequest request)
        {
            if (!_waitingForSignature)
            {
                return ErrorTransactionResponse(request, "Unexpected Verify.  No transaction to verify.");
            }

            bool verifiedOK = false;
            
            foreach (var verification in request.Verification)
            {
                if (verification.VerificationType == VerificationType.Signature)
                {
                    // The value may be the string "true" or a boxed bool true. The string match is
                    // case-sensitive, so "True" fails.
                    if (verification.Value.Equals("true") || verification.Value.Equals(true))
                    {
                        verifiedOK = true;
                        // Remove the emulated signature capture lines to avoid duplication,
                        // so the client can substitute its own signature capture UI
                        if (_lastTransactionResponse.MerchantReceipt != null)
                            _lastTransactionResponse.MerchantReceipt.Lines.Clear();
                    }
                }
            }

            if (!verifiedOK)
            {
                _waitingForSignature = false;
                _lastTransactionResponse.ResultCode = ResultCode.Success;
                _lastTransactionResponse.AuthorizationStatus = AuthorizationStatus.Declined;
                _lastTransactionResponse.Message = "Signature verification failed.";
                return _lastTransactionResponse;
            }
            _lastTransactionResponse.ResultCode = ResultCode.Success;
            _lastTransactionResponse.AuthorizationStatus = AuthorizationStatus.Approved;
            _lastTransactionResponse.VerificationMethod = EFTVerificationMethod.Signature;
            return FinalizeResponse(MethodInfo.GetCurrentMethod().Name, _lastTransactionRequest, _lastTransactionResponse);
        }

        EFTTransactionResponse IPay2.ConfirmVoiceAuthentication(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            // Only the code "12345" approves. Any other value, including null, declines the stored
            // response.
            if (!"12345".Equals(request.GetData<string>()))
            {
                _waitingForSignature = false;
                _lastTransactionResponse.ResultCode = ResultCode.Success;
                _lastTransactionResponse.AuthorizationStatus = AuthorizationStatus.Declined;

                _lastTransactionResponse.Message = "Voice confirm failed.";
                return _lastTransactionResponse;
            }
            _lastTransactionResponse.ResultCode = ResultCode.Success;
            _lastTransactionResponse.AuthorizationStatus = AuthorizationStatus.Approved;
            _lastTransactionResponse.VerificationMethod = EFTVerificationMethod.VoiceAuthentication;
            LogDebug("AuthorizationCode: " + request.GetData<string>());
            
            // Finishes the stored request, so it depends on an earlier IPay2 request having set
            // _lastTransactionRequest and _lastTransactionResponse.
            return FinalizeResponse(MethodInfo.GetCurrentMethod().Name, _lastTransactionRequest, _lastTransactionResponse);
        }

        public EFTTransactionResponse SendTransactionDetails(EFTTransactionRequest request)
        {
            LogDebug(MethodInfo.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        #endregion

    }
}
