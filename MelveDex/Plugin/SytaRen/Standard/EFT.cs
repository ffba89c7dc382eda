/*
 * Adapts the plugin's EFT, PED and report interfaces to a payment library reached through
 * eaManagement.payAPI, choosing on each call between a Bluetooth SPP call and a TCP call that
 * reads IP, port and timeout from the settings service. Purchase, refund and void validate the
 * request amounts, convert the decimal total to an integer in hundredths, and run the blocking
 * library call on a thread-pool task. They then parse the returned string with ProcessResponse and
 * check it with TransactionResponseValidationService. Around each of those three commands a
 * status-message server is started through tcpClient and stopped in a finally block, and a fixed
 * address is passed to every TCP call. Failures are logged through PluginLogger and surfaced as
 * EFTException, while progress text is raised through the ProgressUpdate event.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using MelveDex.Domain.EFT;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;


namespace MelveDex.Plugin.SytaRen.Standard
{
    public class EFT : IEFT, IPED, IReport
    {
        /// <summary>
        /// Source of the settings service and of payAPI; every command reads the connection type
        /// from it on each call, so a settings change applies to the next request.
        /// </summary>
        readonly EAManagement eaManagement;

        /// <summary>
        /// Created once per EFT instance and given this object; purchase, refund and void each
        /// start its status-message server before the library call and stop it afterwards.
        /// </summary>
        readonly TcpClient tcpClient;

        /// <summary>
        /// The capability flags below are constants: token in response, referenced refund,
        /// standalone refund, void any and receipt in response are true, and every other flag is
        /// false.
        /// </summary>
        public bool IsCashbackFromPOS => false;

        public bool IsCashbackOnTerminal => false;

        public bool IsTipFromPOS => false;

        public bool IsTipOnTerminal => false;

        public bool IsSurchargeFromPOS => false;

        public bool IsTaxFromPOS => false;

        public bool IsManualEntryFromPOS => false;

        public bool IsMOTOFromPOS => false;

        public bool IsTokenInResponse => true;

        public bool IsTokenEFT => false;

        public bool IsReferencedRefund => true;

        public bool IsStandaloneRefund => true;

        public bool IsProductLevelBlocking => false;

        public bool IsVoidAny => true;

        public bool IsVoucher => false;

        public bool IsReceiptInResponse => true;

        public bool IsVoidHandledAsRefund => false;

        public bool IsForceFlagPossible => false;

        public bool IsInstallmentFromPOS => false;

        public bool IsInstallmentFromPED => false;




        /// <summary>
        /// Raised by PublishProgressUpdate; several raises happen inside Task.Run lambdas, so
        /// handlers may run on a thread-pool thread rather than the caller's.
        /// </summary>
        public event EFTProgressUpdate ProgressUpdate;

        public EFT(EAManagement eam)
        {
            eaManagement = eam;
            tcpClient = new TcpClient(this);
        }

        #region AVAIABLE COMMANDS

        /// <summary>
        /// Returns the unparsed string that the reprint call writes into lastTrans, using Bluetooth
        /// or TCP according to the connection setting. EngineException is logged and rethrown as
        /// is; any other failure is wrapped in an EFTException, and the value logged then is
        /// whatever lastTrans held at that moment.
        /// </summary>
        public async Task<string> GetLastRawTransactionDataAsync()
        {
            string lastTrans = string.Empty;

            return await Task.Run(() =>
            {
                try
                {
                    if (eaManagement.GetSettingsService().GetValueConnectionType(SettingType.ConnectionType) == ConnectionType.BluetoothSPP)
                    {
                        eaManagement.payAPI.RePrintReceipt(ref lastTrans);
                    }
                    else
                    {
                        ISettingsService settings = eaManagement.GetSettingsService();
                        string s_IP = settings.GetValueString(SettingType.IP);
                        string s_port = settings.GetValueInt(SettingType.Port).ToString();

                        PluginLogger.Log(LoggingLevel.Normal, "Sending on TCP");
                        PluginLogger.Log(LoggingLevel.Normal, "IP: " + s_IP);
                        PluginLogger.Log(LoggingLevel.Normal, "Port: " + s_port);

                        eaManagement.payAPI.RePrintReceiptTCP(ref s_IP, ref s_port, ref lastTrans);
                    }
                    PluginLogger.Log(LoggingLevel.Normal, "Response: " + lastTrans);

                    return lastTrans;
                }
                catch (EngineException e)
                {
                    PluginLogger.Log(LoggingLevel.Error, e.Message);
                    throw;
                }
                catch (Exception ex)
                {
                    PluginLogger.Log(LoggingLevel.Normal, "Response: " + lastTrans);
                    throw new EFTException(EFTException.EFTErrorCode.Error, "Could not get last raw transaction data", ex);
                }
            });
        }

        /// <summary>
        /// Uses the same reprint call as GetLastRawTransactionDataAsync, but parses the string as a
        /// LastTransactionInquiry and validates it under the GetLastTransaction rules. It does not
        /// start the status-message server.
        /// </summary>
        public async Task<TransactionResponse> GetLastTransactionAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, nameof(GetLastTransactionAsync) + "()");
            try
            {
                PublishProgressUpdate("Sending request");

                string lastTrans = string.Empty;
                TransactionResponse response = null;
                return await Task.Run(() =>
                {
                    try
                    {
                        if (eaManagement.GetSettingsService().GetValueConnectionType(SettingType.ConnectionType) == ConnectionType.BluetoothSPP)
                        {
                            eaManagement.payAPI.RePrintReceipt(ref lastTrans);
                        }
                        else
                        {
                            ISettingsService settings = eaManagement.GetSettingsService();
                            string s_IP = settings.GetValueString(SettingType.IP);
                            string s_port = settings.GetValueInt(SettingType.Port).ToString();

                            eaManagement.payAPI.RePrintReceiptTCP(ref s_IP, ref s_port, ref lastTrans);
                        }
                        PluginLogger.Log(LoggingLevel.Normal, "Response: " + lastTrans);

                        response = ProcessResponse.GetTransactionResponse(lastTrans, TransactionType.LastTransactionInquiry);
                        TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.GetLastTransaction, this, PluginLogger.GetLogHandle());

                        return response;
                    }
                    catch (EngineException e)
                    {
                        PluginLogger.Log(LoggingLevel.Error, e.Message);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        PluginLogger.Log(LoggingLevel.Normal, "Response: " + lastTrans);
                        throw new EFTException(EFTException.EFTErrorCode.Error, "Could not get last transaction", ex);
                    }
                });
            }
            catch (EFTException e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                throw;
            }
            catch (Exception e)
            {
                // Wraps any exception that is not an EFTException, which includes the
                // EngineException rethrown inside the task unless EngineException derives from
                // EFTException.
                PluginLogger.Log(LoggingLevel.Error, "Getting last transaction was unsuccessful" + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.Error, "Could not get last transaction", e);
            }
        }

        /// <summary>
        /// Sends a sale for the request's total and returns the parsed, validated response with the
        /// request's TransactionId copied into its Ids.
        /// </summary>
        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Debug, nameof(PurchaseAsync) + "()");
            try
            {
                PublishProgressUpdate("Processing purchase request");

                PluginLogger.Log(LoggingLevel.Normal, "Request: " + purchaseRequest.ToString());

                // Assigned inside the Task.Run lambda through the closure; awaiting the task
                // ensures it holds the parsed response before it is returned.
                TransactionResponse response = new TransactionResponse();

                // Started before the task but inside the try, so the finally block stops the
                // server even when starting it, validation or the library call fails.
                tcpClient.ConnectStatusMessageServer();

                await Task.Run(() =>
                {
                    // Runs inside the task, so a validation EFTArgumentException surfaces through
                    // the await to the outer handlers.
                    VerifyRequestData(purchaseRequest);

                    string rsp = string.Empty;
                    // For a sale the request's own transaction id is passed to the library,
                    // whereas refund and void pass the original EFT transaction id.
                    string input = purchaseRequest.TransactionId;

                    // Converts to hundredths and truncates toward zero: 12.34 gives 1234, and
                    // 12.345 gives 1234.5, cast to 1234. VerifyRequestData runs first, so the
                    // product fits in an int.
                    int amount = (int)(purchaseRequest.AmountBreakdown.TotalAmount * 100);

                    try
                    {
                        // Bluetooth SPP connection
                        if (eaManagement.GetSettingsService().GetValueConnectionType(SettingType.ConnectionType) == ConnectionType.BluetoothSPP)
                        {
                            // The Bluetooth call takes no IP, port or timeout; the two zero
                            // arguments are fixed values.
                            eaManagement.payAPI.PagamentoPlus(0, amount, 0, ref input, ref rsp);
                        }
                        // TCP connection
                        else
                        {
                            ISettingsService settings = eaManagement.GetSettingsService();

                            string s_IP = settings.GetValueString(SettingType.IP);
                            string s_port = settings.GetValueInt(SettingType.Port).ToString();
                            int timeout = settings.GetValueInt(SettingType.Timeout);

                            PluginLogger.Log(LoggingLevel.Normal, "Sending on TCP");
                            PluginLogger.Log(LoggingLevel.Normal, "IP: " + s_IP);
                            PluginLogger.Log(LoggingLevel.Normal, "Port: " + s_port);

                            PublishProgressUpdate("Sending request");

                            // STATUS_IP and STATUS_PORT are static and passed by ref, so every EFT
                            // instance hands the library the same pair.
                            eaManagement.payAPI.PaymentPlusTCP(amount, ref s_IP, ref s_port, ref STATUS_IP, ref STATUS_PORT, timeout, 0, ref input, ref rsp);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the library call is guarded here, and rsp may still be empty when
                        // logged. Parsing and validation errors below are not wrapped by this
                        // handler and reach the outer catch blocks instead.
                        PluginLogger.Log(LoggingLevel.Normal, "Response: " + rsp);
                        throw new EFTException(EFTException.EFTErrorCode.Error, "Could not complete the purchase", ex);
                    }

                    PluginLogger.Log(LoggingLevel.Normal, "Response: " + rsp);

                    PublishProgressUpdate("Processing purchase response");

                    response = ProcessResponse.GetTransactionResponse(rsp, TransactionType.Purchase);
                    // Replaces whatever id the parser produced with the id from the request.
                    response.Ids.TransactionId = purchaseRequest.TransactionId;

                    // Validation runs inside the task, so an exception it throws reaches the outer
                    // handlers and response is never returned.
                    TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.Purchase, this, PluginLogger.GetLogHandle());
                });

                return response;
            }
            catch (EFTException e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Purchase was unsuccessful" + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.Error, "Could not complete the purchase", e);
            }
            finally
            {
                // Runs after success, validation failure or library failure, pairing with
                // ConnectStatusMessageServer above.
                tcpClient.StopTcpServer();
            }
        }

        /// <summary>
        /// Follows the PurchaseAsync flow, but the library receives the original EFT transaction id
        /// when present, or an empty string otherwise, and the Bluetooth path calls Refund.
        /// </summary>
        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            PluginLogger.Log(LoggingLevel.Debug, nameof(RefundAsync) + "()");
            try
            {
                PublishProgressUpdate("Processing refund request");

                PluginLogger.Log(LoggingLevel.Normal, "Request: " + refundRequest.ToString());

                tcpClient.ConnectStatusMessageServer();

                return await Task.Run(() =>
                {
                    VerifyRequestData(refundRequest);

                    string rsp = string.Empty;
                    string input = string.Empty;

                    // The null-conditional allows OriginalIds itself to be null; in that case, or
                    // when the id is empty, input stays empty.
                    if (!string.IsNullOrEmpty(refundRequest.OriginalIds?.EFTTransactionId)) input = refundRequest.OriginalIds.EFTTransactionId;

                    int amount = (int)(refundRequest.AmountBreakdown.TotalAmount * 100);

                    try
                    {
                        // Bluetooth SPP connection
                        if (eaManagement.GetSettingsService().GetValueConnectionType(SettingType.ConnectionType) == ConnectionType.BluetoothSPP)
                        {
                            // For refunds only the Bluetooth path raises "Sending request", while
                            // purchase and void raise it only on the TCP path.
                            PublishProgressUpdate("Sending request");

                            eaManagement.payAPI.Refund(0, amount, ref input, ref rsp);
                        }
                        // TCP connection
                        else
                        {
                            ISettingsService settings = eaManagement.GetSettingsService();

                            string s_IP = settings.GetValueString(SettingType.IP);
                            string s_port = settings.GetValueInt(SettingType.Port).ToString();
                            int timeout = settings.GetValueInt(SettingType.Timeout);

                            PluginLogger.Log(LoggingLevel.Normal, "Sending on TCP");
                            PluginLogger.Log(LoggingLevel.Normal, "IP: " + s_IP);
                            PluginLogger.Log(LoggingLevel.Normal, "Port: " + s_port);

                            eaManagement.payAPI.RefundTCP(amount, ref s_IP, ref s_port, ref STATUS_IP, ref STATUS_PORT, timeout, 0, ref input, ref rsp);
                        }
                    }
                    catch (Exception ex)
                    {
                        PluginLogger.Log(LoggingLevel.Normal, "Response: " + rsp);
                        throw new EFTException(EFTException.EFTErrorCode.Error, "Could not complete the refund", ex);
                    }

                    PluginLogger.Log(LoggingLevel.Normal, "Response: " + rsp);

                    PublishProgressUpdate("Processing refund response");

                    TransactionResponse response = ProcessResponse.GetTransactionResponse(rsp, TransactionType.Refund);
                    response.Ids.TransactionId = refundRequest.TransactionId;
                    TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.Refund, this, PluginLogger.GetLogHandle());
                    return response;
                });
            }
            catch (EFTException e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                throw new EFTException(EFTException.EFTErrorCode.Error, "Could not complete the refund", e);
            }
            finally
            {
                tcpClient.StopTcpServer();
            }
        }

        /// <summary>
        /// Reverses a transaction through StornoPlus on Bluetooth or ReversalPlusTCP over TCP, with
        /// the same validation, amount conversion, status-server handling and error wrapping as
        /// purchase and refund. VerifyRequestData still requires a present, nonzero AmountBreakdown
        /// here.
        /// </summary>
        public async Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.Debug, nameof(VoidAsync) + "()");
            try
            {
                PublishProgressUpdate("Processing request");

                PluginLogger.Log(LoggingLevel.Normal, "Request: " + voidRequest.ToString());

                tcpClient.ConnectStatusMessageServer();

                return await Task.Run(() =>
                {
                    VerifyRequestData(voidRequest);

                    string rsp = string.Empty;
                    string input = string.Empty;

                    if (!string.IsNullOrEmpty(voidRequest.OriginalIds?.EFTTransactionId)) input = voidRequest.OriginalIds.EFTTransactionId;

                    int amount = (int)(voidRequest.AmountBreakdown.TotalAmount * 100);

                    try
                    {
                        if (eaManagement.GetSettingsService().GetValueConnectionType(SettingType.ConnectionType) == ConnectionType.BluetoothSPP)
                        {
                            // StornoPlus receives the amount as its third argument, whereas
                            // PagamentoPlus takes it second.
                            eaManagement.payAPI.StornoPlus(0, 0, amount, ref input, ref rsp);
                        }
                        else
                        {
                            ISettingsService settings = eaManagement.GetSettingsService();

                            string s_IP = settings.GetValueString(SettingType.IP);
                            string s_port = settings.GetValueInt(SettingType.Port).ToString();
                            int timeout = settings.GetValueInt(SettingType.Timeout);

                            PluginLogger.Log(LoggingLevel.Normal, "Sending on TCP");
                            PluginLogger.Log(LoggingLevel.Normal, "IP: " + s_IP);
                            PluginLogger.Log(LoggingLevel.Normal, "Port: " + s_port);

                            PublishProgressUpdate("Sending request");

                            eaManagement.payAPI.ReversalPlusTCP(amount, ref s_IP, ref s_port, ref STATUS_IP, ref STATUS_PORT, timeout, 0, ref input, ref rsp);
                        }
                    }
                    catch (Exception ex)
                    {
                        PluginLogger.Log(LoggingLevel.Normal, "Response: " + rsp);
                        throw new EFTException(EFTException.EFTErrorCode.Error, "Could not void the transaction", ex);
                    }

                    PluginLogger.Log(LoggingLevel.Normal, "Response: " + rsp);
                    PublishProgressUpdate("Processing response");

                    TransactionResponse response = ProcessResponse.GetTransactionResponse(rsp, TransactionType.Void);
                    response.Ids.TransactionId = voidRequest.TransactionId;
                    TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.Void, this, PluginLogger.GetLogHandle());

                    return response;
                });
            }
            catch (EFTException e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Void was unsuccessful" + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.Error, "Could not void the transaction", e);
            }
            finally
            {
                tcpClient.StopTcpServer();
            }
        }

        /// <summary>
        /// Requests host totals with a first argument of 0 and converts the reply into a mandatory
        /// BalanceReport receipt. Unlike the transaction commands it ignores the connection-type
        /// setting, raises no progress and has no catch, so any library or parsing exception faults
        /// the returned task unwrapped.
        /// </summary>
        public Task<ReportResponse> XReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, nameof(XReportAsync));

            return Task.Run(() =>
            {
                string rsp = null;
                eaManagement.payAPI.RichiestaTotaliHost(0, 0, ref rsp);
                return new ReportResponse()
                {
                    Receipt = ConvertToReceipt(rsp, ReceiptType.BalanceReport, true)
                };
            });
        }

        /// <summary>
        /// Same as XReportAsync except for a first argument of 1 and the EodReport receipt type.
        /// </summary>
        public Task<ReportResponse> ZReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, nameof(ZReportAsync));

            return Task.Run(() =>
            {
                string rsp = null;
                eaManagement.payAPI.RichiestaTotaliHost(1, 0, ref rsp);
                return new ReportResponse()
                {
                    Receipt = ConvertToReceipt(rsp, ReceiptType.EodReport, true)
                };
            });
        }

        #endregion // AVAIABLE COMMANDS

        #region SHARED METHODS
        /// <summary>
        /// Method which converts a report string to a receipt object
        /// </summary>
        /// <param name="r">Received from payAPI object</param>
        /// <returns>Receipt object</returns>
        global::MelveDex.Domain.EFT.Receipt ConvertToReceipt(string r, ReceiptType type, bool mandatory)
        {
            PluginLogger.Log(LoggingLevel.Debug, string.Format("ConvertToReceipt({0},{1})", r, type.ToString()));
            var receipt = new global::MelveDex.Domain.EFT.Receipt(type, mandatory);
            receipt.Lines = new List<ReceiptLine>();

            // The reply is split on semicolons and only the field at index 6 is used as receipt
            // text. A reply with fewer than seven fields throws IndexOutOfRangeException, and a
            // null reply throws NullReferenceException here.
            string[] responseArray = r.Split(';');
            // Each newline-separated piece becomes one ReceiptLine, in order; for example "A\nB\n"
            // yields three lines, the last one empty, because Split keeps empty entries.
            string[] receiptParts = responseArray[6].Split('\n');

            PluginLogger.Log(LoggingLevel.Info, "X or Z report: " + responseArray[6]);

            foreach (var l in receiptParts)
            {
                ReceiptLine line = new ReceiptLine();

                line.Line = l;
                receipt.Lines.Add(line);
            }

            return receipt;
        }

        /// <summary>
        /// Rejects a missing AmountBreakdown or a zero total, then range-checks total, cashback and
        /// tip. Cashback and tip may be zero; they fail only when negative or at least 21474836.
        /// </summary>
        void VerifyRequestData(BaseRequest request)
        {
            PluginLogger.Log(LoggingLevel.Debug, "EFT.VerifyRequestData");

            if (request.AmountBreakdown == null)
            {
                throw new EFTArgumentException(
                    EFTException.EFTErrorCode.WrongInput,
                    ParamName.AmountBreakdown,
                    "AmountBreakdown needs to have a value");
            }

            // Checked here because VerifyAmount accepts zero.
            if (request.AmountBreakdown.TotalAmount == 0)
            {
                throw new EFTArgumentException(
                    EFTException.EFTErrorCode.WrongInput,
                    ParamName.TotalAmount,
                    "TotalAmount can't be equal to 0");
            }

            VerifyAmount(
                request.AmountBreakdown.TotalAmount,
                ParamName.TotalAmount);

            VerifyAmount(
                request.AmountBreakdown.CashbackAmount,
                ParamName.CashbackAmount);

            VerifyAmount(
                request.AmountBreakdown.TipAmount,
                ParamName.TipAmount);
        }

        /// <summary>
        /// Zero returns at once; negatives and values from maxAmount upward throw
        /// EFTArgumentException carrying the given parameter name.
        /// </summary>
        void VerifyAmount(decimal amount, ParamName paramName)
        {
            PluginLogger.Log(LoggingLevel.Debug, nameof(VerifyAmount) + "()");

            if (amount == decimal.Zero)
            {
                return;
            }

            if (amount < decimal.Zero)
            {
                throw new EFTArgumentException(
                    EFTException.EFTErrorCode.WrongInput,
                    paramName,
                    "Amount can't be less than zero.");
            }

            // Once the caller multiplies by 100, any amount below this limit stays under
            // int.MaxValue: 21474835.99 becomes 2147483599, below 2147483647.
            int maxAmount = 21474836;

            if (amount >= maxAmount)
            {
                PluginLogger.Log(LoggingLevel.Error, "Amount can't be larger than " + maxAmount.ToString());

                throw new EFTArgumentException(
                    EFTException.EFTErrorCode.WrongInput,
                    paramName,
                    "Amount can't be larger than " + maxAmount.ToString());
            }
        }
        #endregion //SHARED METHODS

        /// <summary>
        /// Shared by all instances and passed by ref into the TCP library calls for purchase,
        /// refund and void, alongside the status-message server started through tcpClient.
        /// </summary>
        private static string STATUS_PORT = "2570";
        private static string STATUS_IP = "127.0.0.1";

        /// <summary>
        /// Logs the message at debug level, then raises ProgressUpdate only when a handler is
        /// attached; with none, the call only logs.
        /// </summary>
        public void PublishProgressUpdate(string message)
        {
            PluginLogger.Log(LoggingLevel.Debug, "PublishProgressUpdate: " + message);
            ProgressUpdate?.Invoke(message);
        }
    }
}
