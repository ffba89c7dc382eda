/*
 * Reprints and fetches receipts through the terminal connection that EAManagement holds. The
 * parameterless PrintAsync reconnects and sends a continue-transaction request with the Reprint
 * action. It does not wait for a reply. PrintAsync(ReceiptType) opens new connections and pings.
 * It then sends a get-receipt request and reads status messages until the wanted receipt code
 * arrives. It then reads one response from the main channel and returns the parsed receipt, or
 * null if none came. It closes the connections whatever the outcome.
 */
using System;
using System.Threading.Tasks;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.Ixdara.UK.Standard.Communication.Constants;

namespace MelveDex.Plugin.Ixdara.UK.Standard
{
    internal class PrinterService : IReprintLast, IReprint, IPrinterService, IReprintReceiptType
    {
        private readonly EAManagement eam;
        /// <summary>
        /// The accessors ignore the handler, so subscribers are never stored or called.
        /// </summary>
        public event PrintingStatus PrintingEvent
        {
            add { }
            remove { }
        }

        public PrinterService(EAManagement eam)
        {
            this.eam = eam;
        }

        public async Task PrintAsync()
        {
            await eam.Connect();
            await eam.dal.Send(RequestHandler.CreateContinueTransactionRequest(ActionIds.Reprint));
        }

        public async Task<object> PrintAsync(ReceiptType receiptType)
        {
            try
            {
                await eam.NewConnect();
                await eam.Ping();
                Receipt receipt = null;
                var code = StatusCodes.Unknown;
                StatusCodes stop = StatusCodes.Unknown;
                // Only Merchant and Customer set a stop code. For any other type, stop stays
                // Unknown and the loop ends only when a status parses as Unknown.
                switch (receiptType)
                {
                    case ReceiptType.Merchant:
                        stop = StatusCodes.MerchantReceipt;
                        break;
                    case ReceiptType.Customer:
                        stop = StatusCodes.CustomerReceipt;
                        break;
                }

                await eam.Connect();
                await eam.dal.Send(RequestHandler.CreateGetReceiptRequest(receiptType));
                while (code != stop)
                {
                    var status = await eam.dal.GetStatus();
                    code = ResponseHandler.ParseStatusCode(status, out _);
                    // A receipt is parsed whenever either receipt code arrives, not only the one
                    // in stop. A later receipt overwrites an earlier one.
                    if (code == StatusCodes.MerchantReceipt || code == StatusCodes.CustomerReceipt)
                    {
                        receipt = (Receipt)ResponseHandler.ProcessReceipt(receiptType, status,
                            eam.settingsService.GetValueInt(SettingType.ReceiptWidth), out _);
                    }

                    // Ready ends the wait early only when the PrintingReceiptOnly setting is on.
                    if (code == StatusCodes.Ready &&
                        eam.settingsService.GetValueBool(SettingType.PrintingReceiptOnly))
                    {
                        break;
                    }
                }

                // Reads the closing response on the main channel. Receive may close the main link
                // itself if this is the last message.
                await eam.dal.Receive();
                return receipt;
            }
            catch (EngineException ex)
            {
                // Engine errors mark the connection Inactive when they mean inactivity, and are
                // rethrown unchanged.
                if (ResponseHandler.IsInactive(ex))
                {
                    eam.UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus.Inactive);
                }

                throw;
            }
            catch(Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"PrintAsync Error: {ex.Message}");
                // Any other failure is logged and wrapped, with the original exception kept as the
                // inner one.
                throw new EFTException(EFTException.EFTErrorCode.UnspecifiedEFTFailure,
                    "Could not get or print out the last receipt", ex);
            }
            finally
            {
                await eam.Close();
            }
        }
    }
}
