/*
 * Drives request and response exchanges with a payment terminal over three local TCP ports. The
 * device port carries requests and results, the intra port carries progress messages and can also
 * carry requests, and the receipt port carries receipt text. Init builds the three CommPorts and
 * OpenConnection connects them. Each Handle*Async call then resets the per-request flags, starts
 * the listeners, sends its messages and spins until ProcessEnded is set or 120 seconds pass.
 * OnMessagePortEventReceived runs on the listener tasks, feeds messages into the current
 * ResponseConstructor and sets the flags that end the wait.
 */
namespace MelveDex.Plugin.Worldpay.Standard
{
    using MelveDex.Domain;
    using MelveDex.Domain.EFT;
    using MelveDex.Domain.ExternalAccessoryManagement;
    using MelveDex.Plugin.Worldpay.Standard.WorldpayResponse;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// The port argument is the local port number, which the receiver uses to tell the three
    /// connections apart.
    /// </summary>
    public delegate void EventOnMessagePort(int port, string message);

    public class DAL
    {
        private readonly ISettingsService settingsService;

        /// <summary>
        /// These port properties read settings on every access, so the callback matches ports
        /// against the values current at the time each message arrives.
        /// </summary>
        private int ReceiptPortNumber => settingsService.GetValueInt(SettingType.ReceiptPort);

        private int MainPortNumber => settingsService.GetValueInt(SettingType.DevicePort);

        private int MsgPortNumber => settingsService.GetValueInt(SettingType.IntraPortNumber);

        /// <summary>
        /// When true, a finished device-port exchange is held open for another 2 seconds so that
        /// receipts can arrive.
        /// </summary>
        private bool WaitForReceipts => !settingsService.GetValueBool(SettingType.ReceiptsHandledOutsideMelveDex);

        private CommPorts receiptPort;

        private CommPorts mainPort;

        private CommPorts msgPort;

        /// <summary>
        /// Set by the callback to release the wait loop in SendRequestAndWaitForResult.
        /// </summary>
        private bool ProcessEnded { get; set; }

        /// <summary>
        /// When true, the first device-port message ends the process.
        /// </summary>
        private bool ReportRequest { get; set; }

        private bool CardInserted { get; set; }

        private bool CardRemoved { get; set; }

        /// <summary>
        /// True once the transaction response holds an EFT transaction id or a transaction id; it
        /// is recomputed for each non-report device-port message.
        /// </summary>
        private bool ResultReturned { get; set; }

        /// <summary>
        /// Set only when the intra port reports an invalid request; only HandleMessageAsync
        /// rethrows it.
        /// </summary>
        private EFTException ExceptionInProcess { get; set; }

        /// <summary>
        /// Replaced for each request; the receipt-delay task compares against it to tell whether
        /// its request is still current.
        /// </summary>
        private WorldpayResponse.ResponseConstructor ResponseConstructor { get; set; }

        public event EFTProgressUpdate ProgressUpdateEvent;

        public event ConnectionStatusChanged ConnectionStatusChanged;

        /// <summary>
        /// Set when the terminal asks for voice authentication, signature verification or cashback
        /// confirmation.
        /// </summary>
        public bool PartialProcessStarted { get; set; }

        public DAL(ISettingsService settingsService)
        {
            this.settingsService = settingsService;
        }

        public async Task Init()
        {
            PluginLogger.Log(LoggingLevel.Debug, "DAL.Init");

            await Task.Run(() =>
            {
                // All three ports share one callback, which routes messages by port number.
                mainPort = new CommPorts(MainPortNumber, OnMessagePortEventReceived, PluginLogger.GetLogHandle());
                msgPort = new CommPorts(MsgPortNumber, OnMessagePortEventReceived, PluginLogger.GetLogHandle());
                receiptPort = new CommPorts(ReceiptPortNumber, OnMessagePortEventReceived, PluginLogger.GetLogHandle());
            });
        }

        public async Task OpenConnection()
        {
            PluginLogger.Log(LoggingLevel.Debug, "DAL.OpenConnection");

            await Task.Run(() =>
            {
                mainPort.ConnectSocketPort();
                msgPort.ConnectSocketPort();
                receiptPort.ConnectSocketPort();
            });
        }

        public async Task CloseConnection()
        {
            PluginLogger.Log(LoggingLevel.Debug, "DAL.CloseConnection");

            await Task.Run(() =>
            {
                if (mainPort != null)
                {
                    mainPort.CloseSocketPort();
                }
                if (msgPort != null)
                {
                    msgPort.CloseSocketPort();
                }
                if (receiptPort != null)
                {
                    receiptPort.CloseSocketPort();
                }
            });
        }

        /// <summary>
        /// Resets the flags only; callers reset ResponseConstructor and ExceptionInProcess
        /// themselves.
        /// </summary>
        private void InitResponses()
        {
            PartialProcessStarted = false;

            ReportRequest = false;

            ProcessEnded = false;
            
            CardInserted = false;          
            CardRemoved = false;     
            ResultReturned = false;
        }

        private void StartListeners()
        {
            PluginLogger.Log(LoggingLevel.Debug, "DAL.StartListeners");

            // The device and intra ports deliver text up to each "99=0" terminator; the receipt
            // port delivers whole reads. Calls made while a listener is already running return at
            // once.
            mainPort.StartByteListeningOnPort("99=0");
            msgPort.StartByteListeningOnPort("99=0");
            receiptPort.StartBulkListeningOnPort();
        }

        /// <summary>
        /// Send message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="sendOnMessagePort"></param>
        /// <returns></returns>
        public async Task<TransactionResponse> HandleMessageAsync(string message, bool sendOnMessagePort = false)
        {
            PluginLogger.Log(LoggingLevel.Debug, "DAL.HandleMessageAsync");

            // Cleared so that an invalid-request exception from an earlier request is not rethrown
            // here.
            ExceptionInProcess = null;
            ResponseConstructor = new WorldpayResponse.ResponseConstructor();
            InitResponses();

            StartListeners();

            await SendRequestAndWaitForResult(message, sendOnMessagePort);

            // An invalid request also sets ProcessEnded, so the wait ends and its exception is
            // thrown here.
            if (ExceptionInProcess != null)
            {
                throw ExceptionInProcess;
            }

            // Also reached on a timeout, in which case the caller gets whatever the constructor
            // had gathered so far.
            return ResponseConstructor.TransactionResponse;
        }

        public async Task<TransactionResponse> HandleLastTransactionAsync(List<string> messageList)
        {
            PluginLogger.Log(LoggingLevel.Debug, "DAL.HandleLastTransactionAsync");

            // ExceptionInProcess is neither cleared nor checked on this path.
            ResponseConstructor = new WorldpayResponse.ResponseConstructor();
            InitResponses();

            StartListeners();

            foreach (var message in messageList)
            {
                // Reset before each send, so every message waits for its own end. The single
                // constructor gathers the results from the whole list.
                ProcessEnded = false;
                await SendRequestAndWaitForResult(message, false);
            }
            return ResponseConstructor.TransactionResponse;
        }

        public async Task<ReportResponse> HandleReportMessageAsync(string message)
        {
            PluginLogger.Log(LoggingLevel.Debug, "DAL.HandleReportMessageAsync");

            ResponseConstructor = new WorldpayResponse.ResponseConstructor();
            InitResponses();
            // Set after InitResponses, because that call would clear it.
            ReportRequest = true;

            StartListeners();

            await SendRequestAndWaitForResult(message);

            return ResponseConstructor.ReportResponse;
        }

        /// <summary>
        /// Send request and wait for result.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="sendOnMessagePort"></param>
        /// <returns></returns>
        private async Task SendRequestAndWaitForResult(string message, bool sendOnMessagePort = false)
        {
            if (sendOnMessagePort)
            {
                msgPort.SendMessageString(message);
            }
            else
            {
                mainPort.SendMessageString(message);
            }

            // The deadline is fixed at 120 seconds after the request is sent.
            var waitTimeStarted = System.DateTime.Now.AddSeconds(120);

            await Task.Run(() =>
            {
                // Spins on a thread-pool thread. A timeout only logs and breaks, so the caller
                // gets no error.
                while (!ProcessEnded)
                {
                    if (waitTimeStarted < System.DateTime.Now)
                    {
                        PluginLogger.Log(LoggingLevel.Error, "Timeout waiting for response");
                        break;
                    }
                }
            });
        }

        private void OnMessagePortEventReceived(int port, string message)
        {
            PluginLogger.Log(LoggingLevel.Debug, "DAL.OnMessagePortEventReceived ");

            // The intra port carries progress text: each message is passed to progress subscribers
            // and scanned for request errors and card events.
            if (port.Equals(MsgPortNumber))
            {
                ProgressUpdateEvent?.Invoke(message);

                if (message.IndexOf("info:InvalidReq") >= 0)
                {
                    ExceptionInProcess = new EFTException(EFTException.EFTErrorCode.InvalidRequest, message);
                    ProcessEnded = true;
                }
                if (message.IndexOf("chipCardInserted99") >= 0)
                {
                    CardInserted = true;
                    PluginLogger.Log(LoggingLevel.Verbose, "Card inserted");
                }
                // A removal counts only after an insertion has been seen during the same request.
                if (CardInserted && message.IndexOf("info:CardRemoved") >= 0) 
                {
                    CardRemoved = true;
                    PluginLogger.Log(LoggingLevel.Verbose, "Card removed");
                }

                PluginLogger.Log(LoggingLevel.Verbose, $"Process ended = {ProcessEnded}");                
            }

            // The receipt branch excludes the rest, so status and result checks run for both the
            // device and intra ports.
            if (port.Equals(ReceiptPortNumber))
            {
                // Text with both markers is registered as a pair; otherwise the first marker found
                // picks the receipt type.
                if (message.Contains("MERCHANT") && message.Contains("CUSTOMER"))
                {
                    ResponseConstructor.RegisterReceipts(message);
                }
                else if (message.IndexOf("MERCHANT") >= 0)
                {
                    ResponseConstructor.RegisterReceipt(ReceiptType.Merchant, message);
                }
                else if (message.IndexOf("CUSTOMER") >= 0)
                {
                    ResponseConstructor.RegisterReceipt(ReceiptType.Customer, message);
                }
            }            
            else
            {
                // Status
                if (message.IndexOf("2=24\n") >= 0)
                {
                    // The status reply ends the wait. For example, a reply containing
                    // "2=24\n3=45\n" raises Connected, "3=44\n" raises NotPaired, and any other
                    // value raises Error.
                    if (message.IndexOf("3=45\n") >= 0)
                    {
                        ConnectionStatusChanged?.Invoke(ConnectionStatus.Connected);
                    }
                    else if (message.IndexOf("3=44\n") >= 0)
                    {
                        ConnectionStatusChanged?.Invoke(ConnectionStatus.NotPaired);
                    }
                    else
                    {
                        ConnectionStatusChanged?.Invoke(ConnectionStatus.Error);
                    }
                    ProcessEnded = true;

                    PluginLogger.Log(LoggingLevel.Verbose, $"Process ended = {ProcessEnded}");
                }
                else
                {
                    if (port.Equals(MainPortNumber))
                    {
                        // Only device-port messages are fed to ProcessResponse.
                        ResponseConstructor.ProcessResponse(message);

                        if (ReportRequest)
                        {
                            ProcessEnded = true;
                        }
                        else
                        {
                            ResultReturned = !string.IsNullOrEmpty(ResponseConstructor.TransactionResponse.Ids.EFTTransactionId) || !string.IsNullOrEmpty(ResponseConstructor.TransactionResponse.Ids.TransactionId);
                        }


                        // The process ends when a result arrives with no card inserted, when a
                        // result arrives after the card was removed, or when the message contains
                        // "2=12" or "2=13".
                        if (ResultReturned && !CardInserted)
                        {
                            ProcessEnded = true;
                        }
                        else if (ResultReturned && CardRemoved)
                        {
                            ProcessEnded = true;
                        }
                        else if (message.IndexOf("2=12") >= 0)
                        {
                            ProcessEnded = true;
                        }
                        else if (message.IndexOf("2=13") >= 0)
                        {
                            ProcessEnded = true;
                        }

                        PluginLogger.Log(LoggingLevel.Verbose, $"Result returned = {ResultReturned}");
                        PluginLogger.Log(LoggingLevel.Verbose, $"Process ended = {ProcessEnded}");


                        // Applies only to device-port messages; on the intra port the flag set
                        // above stays as it is.
                        if (ProcessEnded && WaitForReceipts)
                        {
                            PluginLogger.Log(LoggingLevel.Verbose, "Process has ended, wait for receipts for 2 sec");

                            // Hold the waiting request open until the receipt delay has passed.
                            ProcessEnded = false;
                            // Captures this request's constructor, so a delay started by an
                            // earlier request cannot end a later one that has replaced it.
                            var pending = ResponseConstructor;

                            Task.Run(
                                async () =>
                                {
                                    await Task.Delay(2000);
                                    // Reference comparison: only the same constructor object
                                    // counts as the same request.
                                    if (ResponseConstructor == pending)
                                        ProcessEnded = true;
                                });
                        }
                    }

                    // These checks run for both the device and intra ports. The terminal prompts
                    // mark a partial process that the caller must continue.
                    if (message.IndexOf("2=400") >= 0)
                    {
                        ResponseConstructor.ProcessVoiceAuthenticationResponse();
                        PartialProcessStarted = true;
                        ProcessEnded = true;
                    }
                    else if (message.IndexOf("2=401") >= 0)
                    {
                        ResponseConstructor.ProcessSignatureVerificationResponse();
                        PartialProcessStarted = true;
                        ProcessEnded = true;
                    }
                    else if (message.IndexOf("2=402") >= 0)
                    {
                        ProcessEnded = true;
                    }
                    else if (message.IndexOf("2=403") >= 0)
                    {
                        ProcessEnded = true;
                    }
                    else if (message.IndexOf("2=405") >= 0)
                    {
                        ResponseConstructor.ProcessCashbackConfirmationResponse();
                        PartialProcessStarted = true;
                        ProcessEnded = true;
                    }
                    else if (message.IndexOf("info:CardRemoved") >= 0)
                    {
                        // Card removal and approval end the process only if a result has already
                        // been returned; otherwise the flag is set to false.
                        ProcessEnded = ResultReturned;
                    }
                    else if (message.IndexOf("R_approved99=0") >= 0)
                    {
                        ProcessEnded = ResultReturned;
                    }
                   

                }
            }

        }
    }
}
