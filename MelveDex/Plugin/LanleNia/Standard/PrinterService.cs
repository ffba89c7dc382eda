/*
 * Sends a reprint request to the terminal over a new connection, then reads messages until the
 * terminal sends a final reply; that reply is not otherwise used. The connection is closed in
 * finally whatever happens, and any failure is rethrown as an EFTException with the original as
 * inner exception.
 */
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using System;
using System.Threading.Tasks;

namespace MelveDex.Plugin.LanleNia.Standard
{
    internal class PrinterService : IReprintLast, IReprint, IPrinterService
    {
        private readonly DAL dal;
        private readonly EAManagement eam;

        /// <summary>
        /// Handlers added here are not stored, so the event never fires.
        /// </summary>
        public event PrintingStatus PrintingEvent
        {
            add { } 
            remove { }
        }

        public PrinterService(DAL dal, EAManagement eam)
        {
            this.dal = dal;
            this.eam = eam;
        }

        public async Task PrintAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "Reprint()");

            try
            {
                await eam.ConnectAsync();
                var rawRequest = RequestHandler.CreateReprintRequest();

                await dal.SendAsync(rawRequest);

                var rawResponse = string.Empty;

                // Loops past empty reads, XON messages and non-final messages. If the terminal
                // closes the socket, ReceiveSingleMessage throws, which ends the loop through the
                // catch.
                while (!ResponseHandler.IsValidResponse(rawResponse))
                {
                    rawResponse = await dal.ReceiveSingleMessageAsync();
                }
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in Reprint: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.General, "Could not reprint the last receipt", e);
            }
            finally
            {
                await eam.CloseConnection();
            }
        }
    }
}
