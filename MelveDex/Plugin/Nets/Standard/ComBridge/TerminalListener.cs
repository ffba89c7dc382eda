/*
 * Turns the terminal bridge's callbacks into state that calling code can poll and wait on. The
 * constructor attaches a handler to each bridge event. The handlers fill a shared
 * TransactionResponse, the receipts, the journal data and a set of public flags, forward display
 * text to the message handler, and call Release on the shared semaphore when a step completes.
 * State-change codes pass through ErrorTextForErrorCode, which sets result fields and flags and
 * raises connection-status events. Reversal checks compare the card, transaction id and amount
 * recorded by ReversalInformation with what the terminal reports.
 */
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using NetsComBridge;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace MelveDex.Plugin.Nets.Standard.ComBridge
{
    public class TerminalListener
    {
        /// <summary>
        /// Receives display and status text through OnCombridgeEventActivated; connection changes
        /// go to ComBridgeConnectEvent from ErrorTextForErrorCode.
        /// </summary>
        private readonly ComBridgeEventHandler ComBridgeEvent;
        private readonly ComBridgeConnectEventHandler ComBridgeConnectEvent;
        /// <summary>
        /// Starts at zero, so a wait blocks until a completion callback calls Release. Each release
        /// lets one wait through, and releases made with no waiter build up and satisfy later waits
        /// at once.
        /// </summary>
        public SemaphoreSlim signal;
        /// <summary>
        /// Used to read the terminal's transaction time as Central European time when converting it
        /// to UTC.
        /// </summary>
        private readonly TimeZoneInfo cetZone;

        /// <summary>
        /// Created once in the constructor and filled field by field by the callbacks. No method in
        /// this class replaces or clears it, so values from one transaction remain until a later
        /// callback overwrites them.
        /// </summary>
        public TransactionResponse TransactionResponse { get; set; }
        public string CustomerReceipt { get; set; }
        public string MerchantReceipt { get; set; }
        public JournalData LastJournalData { get; set; }
        public VoiceApproval CheckVoiceApproval { get; set; }
        protected string ResultStringFromEvent { get; set; }
        /// <summary>
        /// Callbacks set these flags. Of them, only ProcessDone, TerminalOpenAndReady,
        /// TerminalLocked and FlushInProgress are ever set back to false in this class; the rest
        /// stay true until changed through their setters.
        /// </summary>
        public bool CardInsertedCorrectly { get; set; }
        public bool EnterPIN { get; set; }
        public bool InsertAmount { get; set; }
        public bool ReadyForCommit { get; set; }
        public bool ErrorInProcess { get; set; }
        public bool ProcessDone { get; set; }
        public string ErrorMessageFromProcess { get; set; }
        public bool CanceledByCardholder { get; set; }
        public bool VerifySignature { get; set; }
        public bool CheckStopList { get; set; }
        public bool CardDataReceived { get; set; }
        public bool RetryCard { get; set; }
        /// <summary>
        /// Only read here, under state code 511, and stays false unless set through its setter.
        /// </summary>
        public bool OfflineTransaction { get; set; }
        public bool TerminalOpenAndReady { get; set; }
        public bool CouldNotOpenTerminal { get; set; }
        public bool TerminalLocked { get; set; }
        /// <summary>
        /// Never set to true in this class. When it is true, state code 0 turns it into FlushDone
        /// and state code 6 reports a Z-report.
        /// </summary>
        public bool FlushInProgress { get; set; }
        /// <summary>
        /// Only read here. Under state code 487 with no reversal data, it chooses InterruptedByUser
        /// over CancelledByCardholder.
        /// </summary>
        public bool CancelledByPOS { get; set; }
        /// <summary>
        /// Set by ReversalInformation and cleared by state code 487. While it is set, code 487
        /// counts as an approved void instead of a cancellation.
        /// </summary>
        private Dictionary<string, string> reversalCardInformation { get; set; }
        public bool FlushDone { get; set; }
        public TransactionResponse GetTransactionResponse { get; }

        /// <summary>
        /// Takes the bridge and the two handlers of a ComBridgeEvent, and attaches each Api_* handler to the bridge's
        /// event of the same name. The terminal's times are Central European.
        /// </summary>
        public TerminalListener(Api api, ComBridgeEventHandler comBridgeEvent, ComBridgeConnectEventHandler comBridgeConnectEvent)
        {
            ComBridgeEvent = comBridgeEvent;
            ComBridgeConnectEvent = comBridgeConnectEvent;
            // Windows takes the long zone name and other systems the tz database id.
            // FindSystemTimeZoneById throws if the host lacks the zone, so construction fails
            // there.
            cetZone = TimeZoneInfo.FindSystemTimeZoneById(Environment.OSVersion.Platform == PlatformID.Win32NT ? "Central European Standard Time" : "CET");
            signal = new SemaphoreSlim(0);
            // Created before any handler is attached, so no callback can find it null.
            TransactionResponse = new TransactionResponse();

            // Nothing here removes these handlers, so they stay attached as long as the bridge
            // raises events. A second listener built on the same bridge adds a second set.
            api.hashValue += Api_hashValue;
            api.ClockSyncDone += Api_ClockSyncDone;
            api.VerifySignatureRequest += Api_VerifySignatureRequest;
            api.SystemOpenDone += Api_SystemOpenDone;
            api.SystemCloseDone += Api_SystemCloseDone;
            api.TransactionAmountInfo += Api_TransactionAmountInfo;
            api.StateChange += Api_StateChange;
            api.ReconciliationReportDone += Api_ReconciliationReportDone;
            api.LocalVerificationDone += Api_LocalVerificationDone;
            api.LocalPinDone += Api_LocalPinDone;
            api.CheckReversal += Api_CheckReversal;
            api.CardData += Api_CardData;
            api.AuthorizationDone += Api_AuthorizationDone;
            api.MakeChoice += Api_MakeChoice;
            api.PreviousTransactionStatusDone += Api_PreviousTransactionStatusDone;
            api.ErrorOccured += Api_ErrorOccured;
            api.ReadyForCommit += Api_ReadyForCommit;
            api.JournalData += Api_JournalData;
            api.PrintData += Api_PrintData;
            api.CheckStopListRequest += Api_CheckStopListRequest;
            api.CheckCardInsertedCorrectly += Api_CheckCardInsertedCorrectly;
            api.TransactionDone += Api_TransactionDone;
            api.TransactionData += Api_TransactionData;
            api.TerminalDisplayContent += Api_TerminalDisplayContent;
            api.OpenTerminalDone += Api_OpenTerminalDone;
            api.FlushDone += Api_FlushDone;
            api.CloseTerminalDone += Api_CloseTerminalDone;
        }

        /// <summary>
        /// Stores the hash as the token, in lowercase hex with a 0x prefix; for example, bytes 0A
        /// FF give "0x0aff".
        /// </summary>
        private void Api_hashValue(int schemeID, int saltVersion, int algorithmID, object hash)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_hashValue: schemeId={0}, saltVersion={1}, alorithmId={2}, hash={3}", schemeID, saltVersion, algorithmID, hash.ToString()));
            TransactionResponse.Token = ByteArrayToHexString(hash as byte[]);
        }

        private void Api_ClockSyncDone(int success, string newDate)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_ClockSyncDone: success={0}; newDate={1}", success, newDate));
            string _TerminalMessage = "Synchronisation";
            // Only 1 counts as success; any other value reports a failure along with the time the
            // terminal set.
            if (success == 1)
                _TerminalMessage += " succeeded, new time is set to: " + newDate;
            else
                _TerminalMessage += " failed, time set to: " + newDate;

            OnCombridgeEventActivated(_TerminalMessage);
        }

        /// <summary>
        /// Only sets the flag and does not release the semaphore, so a waiter sees it only after
        /// some other callback releases.
        /// </summary>
        private void Api_VerifySignatureRequest()
        {
            PluginLogger.Log(LoggingLevel.Trace, "Api_VerifySignatureRequest");
            VerifySignature = true;
        }

        private void Api_SystemOpenDone(int success)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_SystemOpenDone: success={0};", success));
        }

        private void Api_SystemCloseDone(int success)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_SystemCloseDone: success={0};", success));
        }
        /// <summary>
        /// The amount is stored in minor units and truncated: 12.34 becomes "1234" and 12.345 also
        /// becomes "1234", so it can be compared with the integer amount passed to CheckReversal.
        /// Calling this again replaces the earlier data.
        /// </summary>
        public void ReversalInformation(string maskedCardNumber, string eftTransactionId, decimal amount)
        {
            reversalCardInformation = new Dictionary<string, string>
            {
                { "pan", maskedCardNumber },
                { "transactionId", eftTransactionId },
                { "amount", ((int)(amount*100)).ToString() }
            };
        }

        /// <summary>
        /// Returns true when no reversal data is stored. Otherwise it checks amount, card and
        /// transaction id in that order. The first mismatch sets ErrorMessageFromProcess and
        /// ErrorInProcess and returns false.
        /// </summary>
        private bool CorrectReversalInformation(string pan, string refTransactionID, decimal amount)
        {
            string temp;
            if (reversalCardInformation != null && reversalCardInformation.Count > 0)
            {
                reversalCardInformation.TryGetValue("amount", out temp);
                decimal storedAmount = 0;
                // A stored value that fails to parse leaves storedAmount at 0, so only a reported
                // amount of 0 would match.
                decimal.TryParse(temp, out storedAmount);
                if (!storedAmount.Equals(amount))
                {
                    ErrorMessageFromProcess = "Amounts do not match";
                    ErrorInProcess = true;
                    return false;
                }

                reversalCardInformation.TryGetValue("pan", out temp);
                // An empty card value on either side skips the card check.
                if (pan.Length > 0 && temp.Length > 0)
                {
                    try
                    {
                        // Equal lengths compare the whole value. Otherwise only the last four
                        // characters are compared, so "XXXX1234" matches "457100******1234". A
                        // value shorter than four characters throws in Substring; that exception
                        // is caught and logged, and checking moves on to the transaction id.
                        if (pan.Length.Equals(temp.Length))
                        {
                            if (!pan.Equals(temp))
                            {
                                ErrorMessageFromProcess = "pan information do not match";
                                ErrorInProcess = true;
                                return false;
                            }
                        }
                        else if (!pan.Substring(pan.Length - 4, 4).Equals(temp.Substring(temp.Length - 4, 4)))
                        {
                            ErrorMessageFromProcess = "pan information do not match";
                            ErrorInProcess = true;
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        PluginLogger.Log(LoggingLevel.Error, "parsing error: " + ex.Message);
                    }
                }

                reversalCardInformation.TryGetValue("transactionId", out temp);
                // An empty id on either side skips this check; when both are present they must be
                // equal.
                if (refTransactionID.Length > 0 && temp.Length > 0)
                {
                    if (!refTransactionID.Equals(temp))
                    {
                        ErrorMessageFromProcess = "Transaction id do not match";
                        ErrorInProcess = true;
                        return false;
                    }
                }
            }
            return true;
        }

        private void Api_TransactionAmountInfo(string transactionID, int amountType, int amount, string currency)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_TransactionAmountInfo: transactionID={0}; amountType={1}; amount={2}; currency={3}", transactionID, amountType, amount, currency));
        }

        private void Api_StateChange(string text, int errorCode)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_StateChange: text={0}; errCode={1}; code={2}", text, errorCode, ErrorTextForErrorCode(errorCode, text)));
            OnCombridgeEventActivated(text);
        }

        private void Api_ReconciliationReportDone(int success)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_ReconciliationReportDone: success={0}", success));
        }

        private void Api_LocalVerificationDone(int errCode)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_LocalVerificationDone: errCode={0}", errCode));
        }

        private void Api_LocalPinDone(int success)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_LocalPinDone: success={0}", success));
        }

        /// <summary>
        /// Compares the report with ReversalInformation's data. On a match, the card and reference
        /// id are copied into the response; on a mismatch, only the error fields change.
        /// </summary>
        private void Api_CheckReversal(int amount, string currency, string cardName, string pan, int refStan, string refTransactionID)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_CheckReversal: amount={0}; currency={1}; cardName={2}; pan={3}; refStan={4}; refTransactionID={5}", amount, currency, cardName, pan, refStan, refTransactionID));
            OnCombridgeEventActivated("Check Reversal");

            if (CorrectReversalInformation(pan, refTransactionID, amount))
            {
                TransactionResponse.CardDetails.CardNumber = pan;
                TransactionResponse.CardDetails.CardIssuer = cardName;
                TransactionResponse.Ids.EFTTransactionId = refTransactionID;
                TransactionResponse.Ids.TransactionId = refTransactionID;
            }
        }

        /// <summary>
        /// State codes 1 and 5 set NoVerification only when the method is not PartialSign, so the
        /// method chosen here for card type 0 survives them.
        /// </summary>
        private void Api_CardData(int cardType, string option1, string option2, string option3)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_CardData: cardType={0}; option1={1}; option2={2}; option3={3};", cardType, option1, option2, option3));
            if (cardType == 0) // Mag reader
            {
                TransactionResponse.VerificationMethod = EFTVerificationMethod.PartialSign;
            }
            else
            {
                TransactionResponse.VerificationMethod = EFTVerificationMethod.NoVerification;
            }
            CardDataReceived = true;
        }

        private void Api_AuthorizationDone(object tokenData, int tokenLength)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_AuthorizationDone: tokenData={0}; tokenLength={1}", tokenData, tokenLength));
        }

        private void Api_MakeChoice(string header, int selectType, object choices, int choiceCount)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_MakeChoice: header={0}; selectType={1}; choices={2}; choiceCount={3}", header, selectType, choices, choiceCount));
            OnCombridgeEventActivated("Make Choice");
        }

        private void Api_PreviousTransactionStatusDone(int result, string psamID, int stan, int amount, string currency, string localTransactionTime)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_PreviousTransactionStatusDone: result={0}; psamID={1}; stan={2}; amount={3}; currency={4}; localTransactionTime={5}", result, psamID, stan, amount, currency, localTransactionTime));
        }

        /// <summary>
        /// Records the error for polling code but does not release the semaphore, so this callback
        /// alone does not wake a waiter.
        /// </summary>
        private void Api_ErrorOccured(int errorCode, string errorText)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_ErrorOccurred: errorCode={0}; errorText={1}", errorCode, errorText));
            OnCombridgeEventActivated(string.Format("Terminal error: errorCode={0}; errorText={1}", errorCode, errorText));

            ErrorMessageFromProcess = errorText;
            ErrorInProcess = true;
        }

        /// <summary>
        /// Sets the flag before calling Release, so the woken waiter already sees it.
        /// </summary>
        private void Api_ReadyForCommit()
        {
            PluginLogger.Log(LoggingLevel.Trace, "Api_ReadyForCommit");
            ReadyForCommit = true;
            signal.Release();
        }

        /// <summary>
        /// Each journal record replaces LastJournalData, so only the most recent one is kept.
        /// </summary>
        private void Api_JournalData(string batchNumber, string reconciliationDate, int reconciliationIndicator, int amount, string currency, int cardReconciliationCounterID, string cardReconciliationCounterName, int hasFinancielImpact, int stan, string psamID, string pan, string responseCode, string transactionID, int transactionType)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_JournalData: batchNumber={0}; reconciliationDate={1}; reconciliationIndicator={2}; amount={3}; currency={4}; cardReconciliationCounterId={5}; cardReconciliationCounterName={6}; hasFinancielImpact={7}; stan={8}; psamId={9}; pan={10}; responseCode={11}; transactionId={12}; transactionType={13}", batchNumber, reconciliationDate, reconciliationIndicator, amount, currency, cardReconciliationCounterID, cardReconciliationCounterName, hasFinancielImpact, stan, psamID, pan, responseCode, transactionID, transactionType));

            LastJournalData = new JournalData()
            {
                BatchNumber = batchNumber,
                ReconciliationDate = reconciliationDate,
                ReconciliationIndicator = reconciliationIndicator,
                Amount = amount,
                Currency = currency,
                CardReconciliationCounterId = cardReconciliationCounterID,
                CardReconciliationCounterName = cardReconciliationCounterName,
                HasFinancielImpact = hasFinancielImpact,
                Stan = stan,
                PsamId = psamID,
                Pan = pan,
                ResponseCode = responseCode,
                TransactionId = transactionID
            };

            LastJournalData.SetTransactionType(transactionType);
        }

        /// <summary>
        /// Types 2 and 5 fill CustomerReceipt, and types 3 and 4 fill MerchantReceipt. Other types
        /// and blank text are ignored, and a later receipt of the same kind overwrites the earlier
        /// one.
        /// </summary>
        private void Api_PrintData(string receipt, int type, int status)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_PrintData: receipt={0}; type={1}; status={2}", receipt, type, status));
            if (receipt.Trim().Length > 0)
            {
                if (type.Equals(2) || type.Equals(5))
                    CustomerReceipt = receipt;

                if (type.Equals(4) || type.Equals(3))
                    MerchantReceipt = receipt;
            }
        }

        /// <summary>
        /// Stores the request and sets CheckStopList before releasing, so the woken waiter can read
        /// both.
        /// </summary>
        private void Api_CheckStopListRequest(string pan, int VoiceApprovalRequested)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_CheckStopListRequest: pan={0}; voiceApprovalRequested={1}", pan, VoiceApprovalRequested));
            CheckStopList = true;
            CheckVoiceApproval = new VoiceApproval()
            {
                MaskedCardData = pan,
                VoiceApprovalRequested = VoiceApprovalRequested
            };
            signal.Release();
        }

        private void Api_CheckCardInsertedCorrectly()
        {
            PluginLogger.Log(LoggingLevel.Trace, "Api_CheckCardInsertedCorrectly");
            CardInsertedCorrectly = true;
            signal.Release();
        }

        /// <summary>
        /// The result code is only logged; waiters must read the outcome from TransactionResponse
        /// and the flags.
        /// </summary>
        private void Api_TransactionDone(int result)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_transactionDone: result={0}", result));
            signal.Release();
        }

        /// <summary>
        /// Overwrites the card number, ids and issuer in the response. It puts the STAN, not the
        /// transaction id, into EFTTransactionId, replacing what CheckReversal set there.
        /// </summary>
        private void Api_TransactionData(string transactionID, int stan, string securityDeviceID, string pan, string cardName, string transactionDate, string batchNumber)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_TransactionData: transactionID={0}; stan={1}; securityDeviceID={2}; pan={3}; cardname={4}; transactionDate={5}; batchNumber={6}", transactionID, stan, securityDeviceID, pan, cardName, transactionDate, batchNumber));

            if (!string.IsNullOrEmpty(transactionDate))
            {
                // The text must match yyyyMMddHHmmss or ParseExact throws. It is read as Central
                // European time and written in the sortable "s" form, so 14:30:00 local becomes
                // 13:30:00 UTC in winter and 12:30:00 in summer. A null or empty date passes
                // through unchanged.
                DateTime dt = DateTime.ParseExact(transactionDate, "yyyyMMddHHmmss", null);
                DateTime utcTime = TimeZoneInfo.ConvertTimeToUtc(dt, cetZone);
                transactionDate = utcTime.ToString("s");
            }
            TransactionResponse.CardDetails.CardNumber = pan;
            TransactionResponse.Ids.TransactionId = transactionID;
            TransactionResponse.Ids.EFTTransactionId = stan.ToString();
            TransactionResponse.Ids.TransactionDateTime = transactionDate;
            TransactionResponse.Ids.BatchNumber = batchNumber;
            TransactionResponse.CardDetails.CardIssuer = cardName;
            PluginLogger.Log(LoggingLevel.Trace, "TransactionResponse(STATUS):" + TransactionResponse.ToString());
            // Released only after every field is set, so a woken waiter sees the full response.
            signal.Release();
        }

        /// <summary>
        /// Whitespace-only content is neither logged nor forwarded.
        /// </summary>
        private void Api_TerminalDisplayContent(int x, int y, string displayContent)
        {
            if (displayContent.Trim().Length > 0)
            {
                PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_TerminalDisplayContent: x={0}; y={1}; displayContent={2}", x, y, displayContent));
                OnCombridgeEventActivated(displayContent);
            }
        }

        private void SystemOpenDoneEventHandler(int success)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("SystemOpenDoneEventHandler: success={0}", success));
            OnCombridgeEventActivated("System open");
            signal.Release();
        }

        /// <summary>
        /// The success value is only logged, so the semaphore is released whether or not opening
        /// succeeded; the flush and close callbacks below behave the same way.
        /// </summary>
        private void Api_OpenTerminalDone(int success)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_OpenTerminalDone: success{0}", success));
            OnCombridgeEventActivated("Terminal Open");
            signal.Release();
        }

        /// <summary>
        /// This callback only releases; FlushDone itself is set by state code 0.
        /// </summary>
        private void Api_FlushDone(int success)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_FlushDone: success{0}", success));
            OnCombridgeEventActivated("Flush done, ready to close terminal");
            signal.Release();
        }

        private void Api_CloseTerminalDone(int success)
        {
            PluginLogger.Log(LoggingLevel.Trace, string.Format("Api_CloseTerminalDone: success{0}", success));
            OnCombridgeEventActivated("Terminal Closed");
            signal.Release();
        }

        /// <summary>
        /// Null or empty text is dropped. An exception from the handler is caught and logged, so it
        /// does not reach the bridge callback that raised it.
        /// </summary>
        private void OnCombridgeEventActivated(string message)
        {
            try
            {
                if (!string.IsNullOrEmpty(message))
                {
                    this.ComBridgeEvent?.Invoke(message);
                }
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error when fireing event for ComBridge: message=" + e.Message);
            }
        }

        /// <summary>
        /// Besides naming the code for the log, it sets response fields and flags and raises
        /// connection events. Api_StateChange calls it while building its log text, so these
        /// effects happen on every state change, whatever the log level.
        /// </summary>
        private string ErrorTextForErrorCode(int errCode, string text)
        {
            string result;
            switch (errCode)
            {
                // Ready: besides marking the terminal open, this is the only place a flush in
                // progress becomes FlushDone.
                case 0:
                    TerminalOpenAndReady = true;
                    TerminalLocked = false;
                    if (FlushInProgress)
                    {
                        FlushInProgress = false;
                        FlushDone = true;
                    }
                    ProcessDone = true;
                    ComBridgeConnectEvent?.Invoke(ConnectionStatus.Connected);
                    result = "CODE_READY";
                    break;
                // Keeps PartialSign set by Api_CardData for card type 0; any other method becomes
                // NoVerification.
                case 1:
                    if (TransactionResponse.VerificationMethod != EFTVerificationMethod.PartialSign)
                    {
                        TransactionResponse.VerificationMethod = EFTVerificationMethod.NoVerification; // NO_PIN_CHIP
                    }
                    result = "CODE_SELECT_PROGRAM";
                    break;
                case 2:
                    RetryCard = true;
                    // Also cleared under 494, so a ProcessDone set by an earlier code stops
                    // holding while the card is retried.
                    ProcessDone = false;
                    result = "CODE_WAITING_FOR_CARD_VERIFICATION";
                    break;
                case 5:
                    EnterPIN = true;
                    if (TransactionResponse.VerificationMethod != EFTVerificationMethod.PartialSign)
                    {
                        TransactionResponse.VerificationMethod = EFTVerificationMethod.NoVerification; // NO_PIN_CHIP
                    }
                    result = "CODE_PIN_AND_PAY";
                    break;
                case 6:
                    if (FlushInProgress)
                    {
                        result = "CODE_ZREPORT_CALLED";
                    }
                    else
                    {
                        result = "CODE_WAITING";
                    }
                    break;
                case 7:
                    result = "CODE_WAITING_FOR_ONLINE_AUTHORASATION";
                    break;
                // Codes 263, 271 and 275 set ResultCode to Success together with Declined, so
                // callers must read AuthorizationStatus for the outcome; only 1618 and 1536 set
                // Failure.
                case 259:
                    TransactionResponse.ResultCode = ResultCode.Success;
                    TransactionResponse.AuthorizationStatus = AuthorizationStatus.Approved;
                    TransactionResponse.EftMessage = string.Format("({0}) {1}", errCode, text);
                    result = "CODE_TRANSFER_ACCEPTED";
                    break;
                case 263:
                    TransactionResponse.ResultCode = ResultCode.Success;
                    TransactionResponse.AuthorizationStatus = AuthorizationStatus.Declined;
                    TransactionResponse.EftMessage = string.Format("({0}) {1}", errCode, text);
                    result = "CODE_DECLINED";
                    break;
                case 264:
                    InsertAmount = true;
                    result = "CODE_INSERT_AMOUNT";
                    break;
                case 271:
                    TransactionResponse.ResultCode = ResultCode.Success;
                    TransactionResponse.AuthorizationStatus = AuthorizationStatus.Declined;
                    TransactionResponse.EftMessage = string.Format("({0}) {1}", errCode, text);
                    result = "CODE_TECHNICHAL_FAILURE";
                    break;
                // Take-card ends the process only if the card-inserted check has already fired.
                case 272:
                    if (CardInsertedCorrectly)
                    {
                        ProcessDone = true;
                    }
                    result = "CODE_TAKE_CARD";
                    break;
                case 275:
                    TransactionResponse.ResultCode = ResultCode.Success;
                    TransactionResponse.AuthorizationStatus = AuthorizationStatus.Declined;
                    TransactionResponse.EftMessage = string.Format("({0}) {1}", errCode, text);
                    result = "CODE_TRY_AGAIN";
                    break;
                // Unlike the other declines here, this code leaves EftMessage unchanged.
                case 368:
                    TransactionResponse.ResultCode = ResultCode.Success;
                    TransactionResponse.AuthorizationStatus = AuthorizationStatus.Declined;
                    result = "CODE_EXCEEDS_FLOOR_LIMIT";
                    break;
                // The result depends on ReversalInformation. With stored reversal data, this is an
                // approved void and the data is cleared, so a later 487 counts as a cancellation.
                // Without it, CancelledByPOS picks InterruptedByUser, otherwise
                // CancelledByCardholder, and CanceledByCardholder is set in both cases.
                case 487:
                    string fl = string.Empty;
                    TransactionResponse.ResultCode = ResultCode.Success;
                    if (reversalCardInformation != null)
                    {
                        TransactionResponse.AuthorizationStatus = AuthorizationStatus.Approved;
                        reversalCardInformation = null;
                        TransactionResponse.EftMessage = string.Format("({0}) {1}", errCode, text);
                        fl = "CODE_VOIDED";
                        ProcessDone = true;
                    }
                    else
                    {
                        if (CancelledByPOS)
                        {
                            TransactionResponse.AuthorizationStatus = AuthorizationStatus.InterruptedByUser;
                        }
                        else
                        {
                            TransactionResponse.AuthorizationStatus = AuthorizationStatus.CancelledByCardholder;
                        }
                        TransactionResponse.EftMessage = string.Format("({0}) {1}", errCode, text);
                        fl = "CODE_PURCHASE_CANCELED";
                        CanceledByCardholder = true;
                    }
                    result = fl;
                    break;
                case 494:
                    RetryCard = true;
                    ProcessDone = false;
                    result = "CODE_INSERT_CARD_AGAIN";
                    break;
                // Codes 509 and 510 set Declined but leave ResultCode as it was.
                case 509:
                    TransactionResponse.AuthorizationStatus = AuthorizationStatus.Declined;
                    TransactionResponse.EftMessage = string.Format("({0}) {1}", errCode, text);
                    result = "CODE_IDENTICAL_PURCHASE";
                    break;
                case 510:
                    TransactionResponse.AuthorizationStatus = AuthorizationStatus.Declined;
                    TransactionResponse.EftMessage = string.Format("({0}) {1}", errCode, text);
                    result = "CODE_DECLINED";
                    break;
                // An offline transaction only gets a label; otherwise the process ends as a
                // declined void.
                case 511:
                    if (OfflineTransaction)
                    {
                        result = "CODE_OFFLINE_ERROR";
                    }
                    else
                    {
                        ProcessDone = true;
                        TransactionResponse.ResultCode = ResultCode.Success;
                        TransactionResponse.EftMessage = string.Format("({0}) {1}", errCode, text);
                        TransactionResponse.AuthorizationStatus = AuthorizationStatus.Declined;
                        result = "CODE_VOIDED_TRANSACTION";
                    }
                    break;
                case 512:
                    TerminalOpenAndReady = false;
                    TerminalLocked = true;
                    ComBridgeConnectEvent?.Invoke(ConnectionStatus.Disconnected);
                    result = "CODE_TERMINAL_LOCKED";
                    break;
                case 513:
                    TransactionResponse.ResultCode = ResultCode.Success;
                    TransactionResponse.EftMessage = string.Format("({0}) {1}", errCode, text);
                    result = "CODE_CLEAR_DATA_STORAGE";
                    break;
                // Reports Disconnected and sets CouldNotOpenTerminal if code 0 has not yet marked
                // the terminal ready; otherwise reports Connected.
                case 545:
                    if (!TerminalOpenAndReady)
                    {
                        CouldNotOpenTerminal = true;
                        ComBridgeConnectEvent?.Invoke(ConnectionStatus.Disconnected);
                    }
                    else
                    {
                        ComBridgeConnectEvent?.Invoke(ConnectionStatus.Connected);
                    }
                    result = "CODE_TERMINAL_LEVEL_000";
                    break;
                case 551:
                    result = @"CODE_CHIP_OR_MAG";
                    break;
                case 1618:
                    TransactionResponse.ResultCode = ResultCode.Failure;
                    TransactionResponse.AuthorizationStatus = AuthorizationStatus.NoHostDataReceived;
                    TransactionResponse.EftMessage = string.Format("({0}) {1}", errCode, text);
                    result = "CODE_NO_HOST_DATA_RECEIVED";
                    break;
                case 1536:
                    ProcessDone = true;
                    TransactionResponse.ResultCode = ResultCode.Failure;
                    TransactionResponse.EftMessage = string.Format("({0}) {1}", errCode, text);
                    TransactionResponse.AuthorizationStatus = AuthorizationStatus.InterruptedByUser;
                    result = "CODE_ERROR_READING_CARD";
                    break;
                // Unlisted codes come back as their number, so 300 gives "300", and change no
                // state.
                default:
                    result = errCode.ToString();
                    break;
            }
            return result;
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte with a 0x prefix; an empty array gives "0x".
        /// </summary>
        private static string ByteArrayToHexString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
            {
                hex.AppendFormat("{0:x2}", b);
            }
            return "0x" + hex.ToString();
        }
    }
}
