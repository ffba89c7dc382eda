/*
 * Wraps MX terminal commands behind async methods. Most methods build a command, send it inside
 * Task.Run so the blocking round trip runs on a thread-pool thread, pass the response to
 * ResponseHandler.CheckForError with the settings, log it, and turn it into a domain result
 * through a ResponseHandler method. The injected settings supply the library file path and the
 * terminal timeout. The key-value store is read for the last batch ID at end of day and written
 * with the UID after an authorization. Discover and DiscoverBalanceCheck first confirm an open
 * session with a STATUS command and throw if there is none.
 */
using MX;
using MelveDex.Core;
using MelveDex.Domain;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EFT = MelveDex.Domain.EFT;
using ExternalAccessoryManagement = MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.Ixdara.Israel.Standard
{
    internal class DAL
    {
        /// <summary>
        /// Supplies the file path and terminal timeout, and is passed to every CheckForError call
        /// so error handling can use the settings.
        /// </summary>
        private readonly ISettingsService settingsService;
        /// <summary>
        /// Internal rather than private so other classes in the assembly can reach the same store
        /// that holds the last batch ID and the transaction UID.
        /// </summary>
        internal readonly KeyValueStoreService keyValueStoreService;

        /// <summary>
        /// Read from settings on every access, so a changed setting is picked up at the next
        /// Connect.
        /// </summary>
        internal string Filepath => settingsService.GetValueString(ExternalAccessoryManagement.SettingType.FilePath);

        public DAL(ISettingsService settings, KeyValueStoreService keyValueStore)
        {
            settingsService = settings;
            keyValueStoreService = keyValueStore;
        }

        /// <summary>
        /// GeneralInfo.Path is assigned before Gateway.Connect so the connection is made with the
        /// configured path in place; the result is whatever the gateway reports once the background
        /// work has finished.
        /// </summary>
        public async Task<bool> Connect()
        {
          await Task.Run(() =>
          {
              GeneralInfo.Path = Filepath;
              Gateway.Connect("", 0, false, 10);
          });

            return Gateway.IsConnected();
        }

        /// <summary>
        /// Returns the gateway's connection state after the disconnect call, so false means the
        /// gateway reports no connection.
        /// </summary>
        public async Task<bool> Disconnect()
        {
            await Task.Run(() =>
            {
                Gateway.Disconnect();
            });

            return Gateway.IsConnected();
        }

        /// <summary>
        /// The health-check command's output is only logged; the result is the static
        /// IsTerminalPaired flag read after the command has run.
        /// </summary>
        public async Task<bool> HealthCheck()
        {
            await Task.Run(() =>
          {
              MX.HealthCheck healthCheckCommand = new MX.HealthCheck();
              healthCheckCommand.Run(1.0m);
              PluginLogger.Log(LoggingLevel.Info, healthCheckCommand.ToString());
          });

            return MX.HealthCheck.IsTerminalPaired;
        }

        /// <summary>
        /// The terminal timeout from settings is set on the request just before sending, after the
        /// request XML has been logged.
        /// </summary>
        public async Task<bool> Ping()
        {
            MX.Ping pingCommand = new MX.Ping();
            await Task.Run(() =>
           {
               PluginLogger.Log(LoggingLevel.Info, "\n" + pingCommand.RequestModel.ToXml());
               pingCommand.RequestModel.SetTerminalTimeOut(settingsService.GetValueInt(ExternalAccessoryManagement.SettingType.TerminalTimeOut));
               pingCommand.SendCommand();
           });

            bool result = ResponseHandler.CheckForError(pingCommand.Response, settingsService);
            PluginLogger.Log(LoggingLevel.Info, "\n" + pingCommand.Response.RowData);
            return result;
        }

        /// <summary>
        /// The CheckForError result is discarded, so the raw STATUS response is returned to the
        /// caller either way.
        /// </summary>
        public async Task<MX.Models.CommandsStruct.Response> GetStatus()
        {
            MX.Commands.Admin.STATUS statusCommand = new MX.Commands.Admin.STATUS();
            await Task.Run(() =>
            {
                PluginLogger.Log(LoggingLevel.Info, "\n" + statusCommand.RequestModel.ToXml());
                statusCommand.SendCommand();
                PluginLogger.Log(LoggingLevel.Info, "\n" + statusCommand.Response.RowData);
            });

            ResponseHandler.CheckForError(statusCommand.Response, settingsService);

            return statusCommand.Response;
        }

        public async Task<bool> OpenLane()
        {
            MX.Commands.Admin.OPEN_LANE openLaneCommand = new MX.Commands.Admin.OPEN_LANE();
            await Task.Run(() =>
            {
                PluginLogger.Log(LoggingLevel.Info, "OpenLane request:\n" + openLaneCommand.RequestModel.ToXml());
                openLaneCommand.SendCommand();
            });

            bool result = ResponseHandler.CheckForError(openLaneCommand.Response, settingsService);
            PluginLogger.Log(LoggingLevel.Info, "OpenLane response:\n" + openLaneCommand.Response.RowData);
            return result;
        }

        public async Task<bool> CloseLane()
        {
            MX.Commands.Admin.CLOSE_LANE closeLaneCommand = new MX.Commands.Admin.CLOSE_LANE();
            await Task.Run(() =>
            {
                PluginLogger.Log(LoggingLevel.Info, "CloseLane request:\n" + closeLaneCommand.RequestModel.ToXml());
                closeLaneCommand.SendCommand();
            });

            bool result = ResponseHandler.CheckForError(closeLaneCommand.Response, settingsService);
            PluginLogger.Log(LoggingLevel.Info, "CloseLane response:\n" + closeLaneCommand.Response.RowData);
            return result;
        }

        /// <summary>
        /// The command is built with fixed argument values plus the current local time from
        /// DateTime.Now.
        /// </summary>
        public async Task<bool> StartTransaction()
        {
            MX.Commands.Session.START_TRANSACTION startTransCommand = new MX.Commands.Session.START_TRANSACTION("1", "1", 1, DateTime.Now, 0, false, null, null);
            await Task.Run(() =>
            {
                PluginLogger.Log(LoggingLevel.Info, "StartTransaction request:\n" + startTransCommand.RequestModel.ToXml());
                startTransCommand.SendCommand();
            });

            bool result = ResponseHandler.CheckForError(startTransCommand.Response, settingsService);
            PluginLogger.Log(LoggingLevel.Info, "StartTransaction response:\n" + startTransCommand.Response.RowData);
            return result;
        }

        public async Task<bool> FinishTransaction()
        {
            MX.Commands.Session.FINISH_TRANSACTION finishTransCommand = new MX.Commands.Session.FINISH_TRANSACTION();
            await Task.Run(() =>
            {
                PluginLogger.Log(LoggingLevel.Info, "FinishTransaction request:\n" + finishTransCommand.RequestModel.ToXml());
                finishTransCommand.SendCommand();
            });

            bool result = ResponseHandler.CheckForError(finishTransCommand.Response, settingsService);
            PluginLogger.Log(LoggingLevel.Info, "FinishTransaction response:\n" + finishTransCommand.Response.RowData);
            return result;
        }

        /// <summary>
        /// The batch ID for the EOD command comes from the key-value store under the LastBatchID
        /// name, and the response is turned into a report by ProcessZReport using receiptWidth.
        /// </summary>
        public async Task<global::MelveDex.Domain.EFT.ReportResponse> EndofDayTransaction(int receiptWidth)
        {
            MX.Commands.Admin.EOD endOfDayCommand = new MX.Commands.Admin.EOD(keyValueStoreService.GetInt(global::MelveDex.Domain.EFT.ParamName.LastBatchID.ToString()));
            await Task.Run(() =>
            {
                PluginLogger.Log(LoggingLevel.Info, "EndofDayTransaction request:\n" + endOfDayCommand.RequestModel.ToXml());
                endOfDayCommand.SendCommand();
            });

            ResponseHandler.CheckForError(endOfDayCommand.Response, settingsService);
            PluginLogger.Log(LoggingLevel.Info, "EndofDayTransaction response:\n" + endOfDayCommand.Response.RowData);
            return ResponseHandler.ProcessZReport(endOfDayCommand.Response, receiptWidth);
        }

        /// <summary>
        /// Built with a fixed first argument and the caller's display text; the response is
        /// converted by ProccesSignature whatever CheckForError returns.
        /// </summary>
        public async Task<global::MelveDex.Domain.EFT.Signature> SignatureCapture(string displayText)
        {
            MX.Commands.Device.SIGNATURE signatureCommand = new MX.Commands.Device.SIGNATURE(60, displayText);
            await Task.Run(() =>
            {
                PluginLogger.Log(LoggingLevel.Info, "Signature request:\n" + signatureCommand.RequestModel.ToXml());
                signatureCommand.SendCommand();
            });

            ResponseHandler.CheckForError(signatureCommand.Response, settingsService);
            PluginLogger.Log(LoggingLevel.Info, "Signature response:\n" + signatureCommand.Response.RowData);
            return ResponseHandler.ProccesSignature(signatureCommand.Response);
        }

        /// <summary>
        /// Needs an open session; without one it logs and throws EFTException with AbortTransaction
        /// before anything is sent to the terminal.
        /// </summary>
        public async Task<Dictionary<string, string>> Discover()
        {
            // IsSessionOpen runs synchronously, so this STATUS round trip blocks the caller before
            // the first await.
            if (!IsSessionOpen())//Make sure that a session is open
            {
                PluginLogger.Log(LoggingLevel.Error, "No session active");
                throw new global::MelveDex.Domain.EFT.EFTException(global::MelveDex.Domain.EFT.EFTException.EFTErrorCode.AbortTransaction, "No session active");
            }

            // Passes no request, no original IDs and the default transaction type, so the
            // discovery carries only what CreateDiscoveryRequest fills in by itself.
            MX.Commands.Payment.DISCOVERY discoveryCommand = RequestHandler.CreateDiscoveryRequest(null, null, default(global::MelveDex.Domain.EFT.TransactionType));
            await Task.Run(() =>
           {
               PluginLogger.Log(LoggingLevel.Info, "\n" + discoveryCommand.RequestModel.ToXml());
               discoveryCommand.SendCommand();
           });

            // Stays empty when CheckForError returns false, so callers get an empty dictionary
            // instead of an exception for a failed discovery.
            Dictionary<string, string> payOptions = new Dictionary<string, string>();
            if (ResponseHandler.CheckForError(discoveryCommand.Response, settingsService))
            {
                PluginLogger.Log(LoggingLevel.Info, "\n" + discoveryCommand.Response.RowData);
                // Each key is added once to a new dictionary, so Add cannot meet a duplicate key;
                // the values are copied from the response's TRANSACTION_DETAILS as they are.
                payOptions.Add("TERMS_REGULAR", discoveryCommand.Response.TRANSACTION_DETAILS.TERMS_REGULAR);
                payOptions.Add("TERMS_SPECIAL", discoveryCommand.Response.TRANSACTION_DETAILS.TERMS_SPECIAL);
                payOptions.Add("TERMS_IMMEDIATE", discoveryCommand.Response.TRANSACTION_DETAILS.TERMS_IMMEDIATE);
                payOptions.Add("TERMS_CREDIT", discoveryCommand.Response.TRANSACTION_DETAILS.TERMS_CREDIT);
                payOptions.Add("TERMS_INSTALLMENTS", discoveryCommand.Response.TRANSACTION_DETAILS.TERMS_INSTALLMENTS);
                payOptions.Add("TERMS_DEFER", discoveryCommand.Response.TRANSACTION_DETAILS.TERMS_DEFER);
                payOptions.Add("MAX_PAYMENTS", discoveryCommand.Response.TRANSACTION_DETAILS.MAX_PAYMENTS);
                payOptions.Add("MIN_PAYMENTS", discoveryCommand.Response.TRANSACTION_DETAILS.MIN_PAYMENTS);
                payOptions.Add("CREDIT_MAX_PAYMENTS", discoveryCommand.Response.TRANSACTION_DETAILS.CREDIT_MAX_PAYMENTS);
                payOptions.Add("CREDIT_MIN_PAYMENTS", discoveryCommand.Response.TRANSACTION_DETAILS.CREDIT_MIN_PAYMENTS);
                payOptions.Add("MASKED_PAN", discoveryCommand.Response.TRANSACTION_DETAILS.MASKED_PAN);
                payOptions.Add("CARD_EXPIRY", discoveryCommand.Response.TRANSACTION_DETAILS.CARD_EXPIRY);
                payOptions.Add("BALANCE", discoveryCommand.Response.TRANSACTION_DETAILS.BALANCE);
                payOptions.Add("SPECIAL_CARD_TYPE", discoveryCommand.Response.TRANSACTION_DETAILS.SPECIAL_CARD_TYPE);
            }
            return payOptions;
        }

        /// <summary>
        /// Same session guard and flow as Discover, but it uses the parameterless
        /// CreateDiscoveryRequest and returns only the balance and special card type.
        /// </summary>
        public async Task<Dictionary<string, string>> DiscoverBalanceCheck()
        {
            if (!IsSessionOpen())//Make sure that a session is open
            {
                PluginLogger.Log(LoggingLevel.Error, "No session active");
                throw new global::MelveDex.Domain.EFT.EFTException(global::MelveDex.Domain.EFT.EFTException.EFTErrorCode.AbortTransaction, "No session active");
            }

            MX.Commands.Payment.DISCOVERY discoveryCommand = RequestHandler.CreateDiscoveryRequest();
            await Task.Run(() =>
            {
                PluginLogger.Log(LoggingLevel.Info, "\n" + discoveryCommand.RequestModel.ToXml());
                discoveryCommand.SendCommand();
            });

            Dictionary<string, string> payOptions = new Dictionary<string, string>();
            if (ResponseHandler.CheckForError(discoveryCommand.Response, settingsService))
            {
                PluginLogger.Log(LoggingLevel.Info, "\n" + discoveryCommand.Response.RowData);
                payOptions.Add("BALANCE", discoveryCommand.Response.TRANSACTION_DETAILS.BALANCE);
                payOptions.Add("SPECIAL_CARD_TYPE", discoveryCommand.Response.TRANSACTION_DETAILS.SPECIAL_CARD_TYPE);
            }
            return payOptions;
        }

        public async Task<ExternalAccessoryManagement.ReaderResponse> ReadCardDataAsync(ExternalAccessoryManagement.ReaderRequest request)
        {
            // Any read type other than MsrRead is rejected with NotSupported before a command is
            // built or sent.
            if (request.ReadType != ExternalAccessoryManagement.ReadType.MsrRead)
            {
                PluginLogger.Log(LoggingLevel.Info, "Only MSR card reading is supported by Ixdara Israel");
                throw new ExternalAccessoryManagement.EAException(ExternalAccessoryManagement.EAException.EAErrorCode.NotSupported, "Only MSR card reading is supported by Ixdara Israel.");
            }

            MX.Commands.Device.CARD_DATA readCardDataCommand = new MX.Commands.Device.CARD_DATA(20, request.DisplayText, "0", 0);
            await Task.Run(() =>
            {
                PluginLogger.Log(LoggingLevel.Info, "\n" + readCardDataCommand.RequestModel.ToXml());
                readCardDataCommand.SendCommand();
            });

            ResponseHandler.CheckForError(readCardDataCommand.Response, settingsService);
            PluginLogger.Log(LoggingLevel.Info, "\n" + readCardDataCommand.Response.RowData.ToString());
            return ResponseHandler.ProcessReaderResponse(readCardDataCommand.Response);
        }

        /// <summary>
        /// Sends CANCEL and neither checks nor returns the terminal's response.
        /// </summary>
        public async Task Cancel()
        {
            MX.Commands.General.CANCEL cancelCommand = new MX.Commands.General.CANCEL();
            await Task.Run(() =>
            {
                PluginLogger.Log(LoggingLevel.Info, "Cancel request:\n" + cancelCommand.RequestModel.ToXml());
                cancelCommand.SendCommand();
            });
        }

        /// <summary>
        /// Unlike Discover, this path does no session check before sending.
        /// </summary>
        public async Task<global::MelveDex.Domain.EFT.TransactionResponse> ProcessDiscovery(global::MelveDex.Domain.EFT.BaseRequest request, global::MelveDex.Domain.EFT.TransactionIdentification originalIds, global::MelveDex.Domain.EFT.TransactionType transType)
        {
            MX.Commands.Payment.DISCOVERY discoveryCommand = RequestHandler.CreateDiscoveryRequest(request, originalIds, transType);
            await Task.Run(() =>
            {
                PluginLogger.Log(LoggingLevel.Info, "\n" + discoveryCommand.RequestModel.ToXml());
                discoveryCommand.SendCommand();
            });

            // On success the response goes straight to ProcessDiscoveryResponse together with the
            // request and transaction type.
            if (ResponseHandler.CheckForError(discoveryCommand.Response, settingsService))
            {
                PluginLogger.Log(LoggingLevel.Info, "\n" + discoveryCommand.Response.RowData);
                if (!discoveryCommand.Response.IsCancelSucceed)
                {
                    var cancelError = discoveryCommand.Response.ResultCode;
                }
                return ResponseHandler.ProcessDiscoveryResponse(discoveryCommand.Response, request, transType);
            }

            // A failed response with result code "9999" becomes a NoResponse EAException saying
            // the terminal could not be reached; any other failure is still handed to
            // ProcessDiscoveryResponse so the caller gets a response object.
            if (discoveryCommand.Response.RESULT_CODE == "9999")
            {
                PluginLogger.Log(LoggingLevel.Error, "Result Code: " + discoveryCommand.Response.ResultCode.ToString() + "\n" + discoveryCommand.Response.POS_TEXT);
                throw new ExternalAccessoryManagement.EAException(ExternalAccessoryManagement.EAException.EAErrorCode.NoResponse, "Could not establish connection with the terminal");
            }
            return ResponseHandler.ProcessDiscoveryResponse(discoveryCommand.Response, request, transType);
        }

        /// <summary>
        /// The terminal timeout from settings is set after the request XML is logged and before the
        /// command is sent.
        /// </summary>
        public async Task<global::MelveDex.Domain.EFT.TransactionResponse> ProcessAuthorize(global::MelveDex.Domain.EFT.BaseRequest request, global::MelveDex.Domain.EFT.TransactionIdentification LastOriginalIds, global::MelveDex.Domain.EFT.Installments installments, global::MelveDex.Domain.EFT.TransactionType transType)
        {
            MX.Commands.Payment.AUTHORIZE authorizeCommand = RequestHandler.CreateAuthorizeRequest(request, LastOriginalIds, installments, transType);
            await Task.Run(() =>
            {
                PluginLogger.Log(LoggingLevel.Info, "\n" + authorizeCommand.RequestModel.ToXml());
                authorizeCommand.RequestModel.SetTerminalTimeOut(settingsService.GetValueInt(ExternalAccessoryManagement.SettingType.TerminalTimeOut));
                authorizeCommand.SendCommand();
            });

            if (authorizeCommand.Response == null)
                ResponseHandler.CheckForError(authorizeCommand.Response, settingsService);

            // The UID is saved to the key-value store whenever transaction details are present,
            // before the response is processed, so the stored UID is the one from this
            // authorization.
            if (authorizeCommand.Response.TRANSACTION_DETAILS != null)
            {
                keyValueStoreService.AddOrUpdateString(global::MelveDex.Domain.EFT.ParamName.UID.ToString(), authorizeCommand.Response.TRANSACTION_DETAILS.UID);
            };

            PluginLogger.Log(LoggingLevel.Info, "\n" + authorizeCommand.Response.RowData.ToString());
            // Both services are passed along so ProcessAuthorizeResponse can read settings and the
            // stored values.
            return ResponseHandler.ProcessAuthorizeResponse(authorizeCommand.Response, request, transType, settingsService, keyValueStoreService);
        }

        /// <summary>
        /// LAST_AUTH asks the terminal for its last authorization; the key-value store is passed so
        /// ProcessTransactionResponse can use the stored values.
        /// </summary>
        public async Task<global::MelveDex.Domain.EFT.TransactionResponse> ProcessGetTransaction(global::MelveDex.Domain.EFT.TransactionType transType)
        {
            MX.Commands.Report.LAST_AUTH lastAuthCommand = new MX.Commands.Report.LAST_AUTH();
            await Task.Run(() =>
            {
                PluginLogger.Log(LoggingLevel.Info, "\n" + lastAuthCommand.RequestModel.ToXml());
                lastAuthCommand.SendCommand();
            });

            ResponseHandler.CheckForError(lastAuthCommand.Response, settingsService);
            PluginLogger.Log(LoggingLevel.Info, lastAuthCommand.Response.RowData);
            return ResponseHandler.ProcessTransactionResponse(lastAuthCommand.Response, transType, keyValueStoreService);
        }

        /// <summary>
        /// Sends STATUS on the calling thread and treats the session as open only when
        /// IS_SESSION_OPEN is exactly "1"; any other value, including null, counts as closed.
        /// </summary>
        private bool IsSessionOpen()
        {
            var cmd = new MX.Commands.Admin.STATUS();
            cmd.SendCommand();
            ResponseHandler.CheckForError(cmd.Response, settingsService);
            return cmd.Response.IS_SESSION_OPEN == "1";
        }
    }
}
