/*
 * Reprints the last receipt through the terminal. PrintAsync connects, polls that the terminal is
 * free, sends the reprint request, reads one valid reply and closes the link whatever the outcome.
 * The reply goes through ResponseHandler.ProcessReportResponse and the result is discarded. No
 * progress callback is passed while waiting.
 */
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using System;
using System.Threading.Tasks;

namespace MelveDex.Plugin.EFTPosNZ
{
    internal class PrinterService : IPrinterService, IReprintLast, IReprint
    {
        private readonly EAManagement eam;

        public event PrintingStatus PrintingEvent;

        public PrinterService(EAManagement eam)
        {
            this.eam = eam;
        }

        public async Task PrintAsync()
        {
            PluginLogger.Log(LoggingLevel.Information, "Reprint()");
            try
            {
                await eam.DAL.ConnectAsync();
                var request = RequestHandler.CreateReprintRequest(eam.GetSettingsService());
                await PingAsync();
                await eam.DAL.SendAsync(request);
                ResponseHandler.ProcessReportResponse(await eam.DAL.ReceiveValidMessageAsync(null));
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception er)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in Reprint: " + er.Message);
                // Other exceptions are logged and wrapped, with the original kept as the inner
                // exception.
                throw new EFTException(EFTException.EFTErrorCode.Other, "Could not get or print out the last receipt", er);
            }
            finally
            {
                await eam.DAL.CloseAsync();
            }
        }

        /// <summary>
        /// Same busy check as in EFT: a false reply from ReceivePollAsync stops the reprint with
        /// EANotAvailable before the reprint request is sent.
        /// </summary>
        private async Task PingAsync()
        {
            var request = RequestHandler.CreatePingRequest(eam.GetSettingsService());
            await eam.DAL.SendAsync(request);
            if (!await eam.DAL.ReceivePollAsync())
            {
                PluginLogger.Log(LoggingLevel.Warning, "Terminal is busy");
                throw new EAException(EAException.EAErrorCode.EANotAvailable, "Terminal is busy");
            }
        }
    }
}
