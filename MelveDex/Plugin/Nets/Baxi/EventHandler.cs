/*
 * Turns callbacks from the BAXI control into progress text, connection status changes, and the
 * completion or failure of the pending tasks held by the shared TaskHandler. Print events gather
 * receipt or report text into the task handler's response objects. Local-mode and
 * last-financial-result events then finish the transaction or report task with those objects.
 * Library errors are mapped by code to EAException and passed to taskHandler.HandleError. The
 * taskHandler field has to be assigned before events arrive, since most handlers use it directly.
 * JSON and standard-response events are only logged.
 */
using System;
using BBS.BAXI;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.Nets.Baxi
{
    class EventHandler
    {
        /// <summary>
        /// Not set by the constructor and assigned from outside. Which of its task fields are
        /// non-null decides what each event completes.
        /// </summary>
        public TaskHandler taskHandler;
        /// <summary>
        /// Passed on to ResponseHandler.ProcessTransactionResponse when a transaction result is
        /// parsed.
        /// </summary>
        public ISettingsService settingsService;

        /// <summary>
        /// Raised with the terminal's display text, trimmed.
        /// </summary>
        public event EFTProgressUpdate ProgressUpdateEvent;
        /// <summary>
        /// Raised only from SetConnectionStatus.
        /// </summary>
        public event ConnectionStatusChanged ConnectionStatusChanged;

        public EventHandler(ISettingsService settingsService)
        {
            this.settingsService = settingsService;
        }

        /// <summary>
        /// Trim drops leading and trailing whitespace, so "  Text \r\n" is forwarded as "Text".
        /// </summary>
        public void HandleDisplayTextEvent(object sender, DisplayTextEventArgs args)
        {
            ProgressUpdateEvent?.Invoke(args.DisplayText.Trim());
        }

        /// <summary>
        /// Print text containing "ERROR" anywhere (a case-sensitive match) is logged but not
        /// processed. When both a transaction response and a report response exist, the transaction
        /// response takes the receipt. Exceptions are logged and passed to HandleError rather than
        /// thrown back into the library.
        /// </summary>
        public void HandlePrinterTextEvent(object sender, PrintTextEventArgs args)
        {
            try
            {
                PluginLogger.Log(LoggingLevel.Info, "HandlePrinterTextEvent fired up. PrintText:\n" + args.PrintText);

                if(!args.PrintText.Contains("ERROR"))
                {
                     if (taskHandler.transactionResponse != null)
                    {
                        // Transaction Task requires Nets.Baxi.EventHandler.HandleLastFinancialResultEvent to provide the transaction result, 
                        // but here we process the Receipt as the EFT.Event Handler will require the data of the receipt. 
                        ResponseHandler.ProcessReceipt(args, ref taskHandler.transactionResponse);
                    }
                    else if (taskHandler.reportResponse != null)
                    {
                        // Reports Task provides the data resposne within this event handler. There is no transaction result required in this case
                        ResponseHandler.ProcessReport(args, ref taskHandler.reportResponse);
                    }
                }
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "HandlePrinterTextEvent exception raised: " + e.Message);
                taskHandler.HandleError(e);
            }
        }

        /// <summary>
        /// Results 0, 2 and 3 set Connected and then complete the transaction task. If a report
        /// task is pending instead, they fail it, because only result 1 finishes a report. Result
        /// 99 and any unlisted value set Error and fail the current task with different error
        /// codes.
        /// </summary>
        public void HandleLocalModeEvent(object sender, LocalModeEventArgs args)
        {
            try
            {
                PluginLogger.Log(LoggingLevel.Info, "HandleLocalModeEvent fired up. " + StringFormat(args));

                switch (args.Result)
                {
                    case TransactionResultEnum.TransactionOK:
                    case TransactionResultEnum.TransactionRejected:
                    case TransactionResultEnum.IsLoyaltyTransaction:
                        // SetConnectionStatus also completes any pending reconnect task with this
                        // status.
                        SetConnectionStatus(ConnectionStatus.Connected);
                        if (taskHandler.reportTask != null)
                        {
                            taskHandler.HandleError(new EFTException(EFTException.EFTErrorCode.EFT_ReportsError, "Failed to get report."));
                        }
                        else if (taskHandler.transactionTask != null)
                        {
                            ResponseHandler.ProcessTransactionResponse(args, ref taskHandler.transactionResponse, settingsService);
                            // The response is passed by ref, so the task is completed with
                            // whatever object ProcessTransactionResponse leaves in the field.
                            taskHandler.transactionTask?.SetResult(taskHandler.transactionResponse);
                        }
                        break;
                    case TransactionResultEnum.AdminTransactionOK:
                        SetConnectionStatus(ConnectionStatus.Connected);
                        // The report response was filled earlier by ProcessReport in
                        // HandlePrinterTextEvent.
                        taskHandler.reportTask?.SetResult(taskHandler.reportResponse);
                        break;
                    case TransactionResultEnum.UnknownResult:
                        PluginLogger.Log(LoggingLevel.Error, "Could not establish connection with the terminal");
                        SetConnectionStatus(ConnectionStatus.Error);
                        taskHandler.HandleError(new EAException(EAException.EAErrorCode.EA_NoCommunication, "Could not establish connection with the terminal"));
                        break;
                    default:
                        PluginLogger.Log(LoggingLevel.Warn, "Unexpected result received");
                        SetConnectionStatus(ConnectionStatus.Error);
                        taskHandler.HandleError(new EAException(EAException.EAErrorCode.EA_UnexpectedResponse, "Unexpected result received"));
                        break;
                }
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "HandleLocalModeEvent exception raised: " + e.Message);
                taskHandler.HandleError(e);
            }
        }

        /// <summary>
        /// Every code ends in HandleError, and unlisted codes map to EA_Unknown. For example, 2112
        /// gives EA_Timeout, and 7016 gives EA_RequestRejected with the reboot message.
        /// </summary>
        public void HandleErrorEvent(object sender, BaxiErrorEventArgs args)
        {
            PluginLogger.Log(LoggingLevel.Error, "HandleErrorEvent fired up. ErrorString: " + args.ErrorString + ". ErrorCode: " + args.ErrorCode);

            int code = args.ErrorCode;
            switch(code)
            {
                case 2101:
                case 2011:
                case 2012: 
                case 2103:
                case 2104:
                case 2105:
                case 2111:
                case 2113:
                case 2115:
                case 6006:
                case 7009:
                case 7013:
                    taskHandler.HandleError(new EAException(EAException.EAErrorCode.EA_NoCommunication, "Could not communicate with the terminal"));
                    break;
                case 2102:
                case 2112:
                    taskHandler.HandleError(new EAException(EAException.EAErrorCode.EA_Timeout, "Connection to the terminal timed out"));
                    break;
                case 2106:
                case 2116:
                case 7005:
                    taskHandler.HandleError(new EAException(EAException.EAErrorCode.EA_NotConnected, "Could not establish connection with the terminal"));
                    break;
                case 7007:
                    taskHandler.HandleError(new EAException(EAException.EAErrorCode.EA_VersionNotSupported, "Obsolete terminal version"));
                    break;
                case 7008:
                    taskHandler.HandleError(new EAException(EAException.EAErrorCode.EA_HostUnavailable, "Could not contact host"));
                    break;
                case 7012:
                case 7015:
                    taskHandler.HandleError(new EAException(EAException.EAErrorCode.EA_RequestRejected, "Terminal is busy"));
                    break;
                case 7016:
                    taskHandler.HandleError(new EAException(EAException.EAErrorCode.EA_RequestRejected, "Terminal Reboot Detected"));
                    break;
                default:
                    taskHandler.HandleError(new EAException(EAException.EAErrorCode.EA_Unknown, "Unexpected result received"));
                    break;
            }
        }

        /// <summary>
        /// Only logged at Debug level; no task or status changes.
        /// </summary>
        public void HandleJsonReceivedEvent(object sender, JsonReceivedArgs args)
        {
            PluginLogger.Log(LoggingLevel.Debug, "HandleJsonReceivedEvent fired up. JsonString: " + args.JsonString);
        }

        /// <summary>
        /// Only logged at Debug level; no task or status changes.
        /// </summary>
        public void HandleStdRspEvent(object sender, StdRspReceivedArgs args)
        {
            PluginLogger.Log(LoggingLevel.Debug, "HandleStdRspEvent fired up. Response: " + args.Response);
        }

        public void HandleTerminalReadyEvent(object sender, TerminalReadyEventArgs args)
        {
            PluginLogger.Log(LoggingLevel.Trace, "HandleTerminalReadyEvent fired up");
            // Uses TrySetResult, unlike the other task completions in this class. The
            // null-conditional call does nothing when no ready wait is pending.
            taskHandler.terminalReadyEventTask?.TrySetResult(true);
        }

        /// <summary>
        /// A pending raw transaction task takes priority and receives ResultData without parsing.
        /// Otherwise the transaction task gets the parsed response. When neither task is pending,
        /// only the log entry is written.
        /// </summary>
        public void HandleLastFinancialResultEvent(object sender, LastFinancialResultEventArgs args)
        {
            try
            {
                PluginLogger.Log(LoggingLevel.Info, "HandleLastFinancialResultEvent fired up. " + StringFormat(args));
                if (taskHandler.rawTransactionTask != null)
                {
                    taskHandler.rawTransactionTask.SetResult(args.ResultData);
                }
                else if (taskHandler.transactionTask != null)
                {
                    ResponseHandler.ProcessTransactionResponse(args, ref taskHandler.transactionResponse, settingsService);
                    taskHandler.transactionTask.SetResult(taskHandler.transactionResponse);
                }
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "HandleLastFinancialResultEvent exception raised: " + e.Message);
                taskHandler.HandleError(e);
            }
        }

        /// <summary>
        /// Both Connected and Error pass through here, so a pending reconnect task finishes on
        /// either outcome.
        /// </summary>
        private void SetConnectionStatus(ConnectionStatus status)
        {
            ConnectionStatusChanged?.Invoke(status);
            taskHandler.reconnectTask?.SetResult(status);
        }

        /// <summary>
        /// Produces one log line as "[full type name: Name=value; Name=value; ...]" covering every
        /// field in a fixed order, for example "...; Result=0; ...".
        /// </summary>
        private string StringFormat(LocalModeEventArgs args)
        {
            return
                $"[{typeof(LocalModeEventArgs)}: " +
                $"{nameof(args.LocalModeResultData)}={args.LocalModeResultData}; " +
                $"{nameof(args.Result)}={args.Result}; " +
                $"{nameof(args.AccumulatorUpdate)}={args.AccumulatorUpdate}; " +
                $"{nameof(args.IssuerId)}={args.IssuerId}; " +
                $"{nameof(args.TruncatedPan)}={args.TruncatedPan}; " +
                $"{nameof(args.Timestamp)}={args.Timestamp}; " +
                $"{nameof(args.VerificationMethod)}={args.VerificationMethod}; " +
                $"{nameof(args.TotalAmount)}={args.TotalAmount}; " +
                $"{nameof(args.TipAmount)}={args.TipAmount}; " +
                $"{nameof(args.SurchargeAmount)}={args.SurchargeAmount}; " +
                $"{nameof(args.SessionNumber)}={args.SessionNumber}; " +
                $"{nameof(args.StanAuth)}={args.StanAuth}; " +
                $"{nameof(args.SequenceNumber)}={args.SequenceNumber}; " +
                $"{nameof(args.RejectionSource)}={args.RejectionSource}; " +
                $"{nameof(args.RejectionReason)}={args.RejectionReason}; " +
                $"{nameof(args.TerminalID)}={args.TerminalID}; " +
                $"{nameof(args.AcquirerMerchantID)}={args.AcquirerMerchantID}; " +
                $"{nameof(args.CardIssuerName)}={args.CardIssuerName}; " +
                $"{nameof(args.ResponseCode)}={args.ResponseCode}; " +
                $"{nameof(args.TCC)}={args.TCC}; " +
                $"{nameof(args.AID)}={args.AID}; " +
                $"{nameof(args.TVR)}={args.TVR}; " +
                $"{nameof(args.TSI)}={args.TSI}; " +
                $"{nameof(args.ATC)}={args.ATC}; " +
                $"{nameof(args.AED)}={args.AED}; " +
                $"{nameof(args.IAC)}={args.IAC}; " +
                $"{nameof(args.OrganisationNumber)}={args.OrganisationNumber}; " +
                $"{nameof(args.BankAgent)}={args.BankAgent}; " +
                $"{nameof(args.EncryptedPAN)}={args.EncryptedPAN}; " +
                $"{nameof(args.AccountType)}={args.AccountType}; " +
                $"{nameof(args.OptionalData)}={args.OptionalData}; " +
                $"{nameof(args.XZCounter)}={args.XZCounter}; " +
                $"{nameof(args.TransactionType)}={args.TransactionType}]";
        }

        /// <summary>
        /// Same layout as the local-mode overload, except that it starts with ResultData instead of
        /// LocalModeResultData.
        /// </summary>
        private string StringFormat(LastFinancialResultEventArgs args)
        {
            return
               $"[{typeof(LastFinancialResultEventArgs)}: " +
               $"{nameof(args.ResultData)}={args.ResultData}; " +
               $"{nameof(args.Result)}={args.Result}; " +
               $"{nameof(args.AccumulatorUpdate)}={args.AccumulatorUpdate}; " +
               $"{nameof(args.IssuerId)}={args.IssuerId}; " +
               $"{nameof(args.TruncatedPan)}={args.TruncatedPan}; " +
               $"{nameof(args.Timestamp)}={args.Timestamp}; " +
               $"{nameof(args.VerificationMethod)}={args.VerificationMethod}; " +
               $"{nameof(args.TotalAmount)}={args.TotalAmount}; " +
               $"{nameof(args.TipAmount)}={args.TipAmount}; " +
               $"{nameof(args.SurchargeAmount)}={args.SurchargeAmount}; " +
               $"{nameof(args.SessionNumber)}={args.SessionNumber}; " +
               $"{nameof(args.StanAuth)}={args.StanAuth}; " +
               $"{nameof(args.SequenceNumber)}={args.SequenceNumber}; " +
               $"{nameof(args.RejectionSource)}={args.RejectionSource}; " +
               $"{nameof(args.RejectionReason)}={args.RejectionReason}; " +
               $"{nameof(args.TerminalID)}={args.TerminalID}; " +
               $"{nameof(args.AcquirerMerchantID)}={args.AcquirerMerchantID}; " +
               $"{nameof(args.CardIssuerName)}={args.CardIssuerName}; " +
               $"{nameof(args.ResponseCode)}={args.ResponseCode}; " +
               $"{nameof(args.TCC)}={args.TCC}; " +
               $"{nameof(args.AID)}={args.AID}; " +
               $"{nameof(args.TVR)}={args.TVR}; " +
               $"{nameof(args.TSI)}={args.TSI}; " +
               $"{nameof(args.ATC)}={args.ATC}; " +
               $"{nameof(args.AED)}={args.AED}; " +
               $"{nameof(args.IAC)}={args.IAC}; " +
               $"{nameof(args.OrganisationNumber)}={args.OrganisationNumber}; " +
               $"{nameof(args.BankAgent)}={args.BankAgent}; " +
               $"{nameof(args.EncryptedPAN)}={args.EncryptedPAN}; " +
               $"{nameof(args.AccountType)}={args.AccountType}; " +
               $"{nameof(args.OptionalData)}={args.OptionalData}; " +
               $"{nameof(args.XZCounter)}={args.XZCounter}; " +
               $"{nameof(args.TransactionType)}={args.TransactionType}]";
        }
    }
}
