/*
 * Asks the UnionPay terminal to reprint the last receipt: a reprint request is built, passed to
 * DAL.bankall on a worker thread, and the raw reply is wrapped in UnionResponse and logged. An
 * EngineException passes through unchanged, while any other exception is logged and rethrown as an
 * EAException with the CouldNotPrint code.
 */
using MelveDex.Domain;
using System;

namespace MelveDex.Plugin.UnionPay
{
    internal class PrinterService
        : MelveDex.Domain.ExternalAccessoryManagement.IReprintLast, MelveDex.Domain.ExternalAccessoryManagement.IReprint, MelveDex.Domain.ExternalAccessoryManagement.IPrinterService
    {

        public event MelveDex.Domain.ExternalAccessoryManagement.PrintingStatus PrintingEvent
        {
            add
            {
            }

            remove
            {
            }
        }

        public PrinterService()
        {


        }
        public async System.Threading.Tasks.Task PrintAsync()
        {
            MelveDex.Plugin.UnionPay.PluginLogger.Log(LoggingLevel.Info, "Reprint()");

            try
            {
                // Task.Run keeps the blocking bankall call off the caller's thread, and awaiting
                // it lets exceptions thrown inside reach the catch blocks below.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    // Scaricamento ultima ricevuta
                    char[] acDati = MelveDex.Plugin.UnionPay.RequestHandler.CreateReprintRequest();
                    // The reply buffer holds up to 2048 bytes and is handed to UnionResponse after
                    // bankall returns.
                    byte[] acRisultato = new byte[2048];
                    MelveDex.Plugin.UnionPay.DAL.bankall(acDati, acRisultato);

                    var response = new MelveDex.Plugin.UnionPay.UnionResponse(acRisultato);

                    MelveDex.Plugin.UnionPay.PluginLogger.Log(LoggingLevel.Debug, "Raw reprint response: " + response.FullResponse);
                });
            }
            catch (MelveDex.Domain.EngineException)
            {
                // The bare rethrow keeps the original stack and stops the general handler from
                // wrapping an EngineException.
                throw;
            }
            catch (Exception ex)
            {
                MelveDex.Plugin.UnionPay.PluginLogger.Log(LoggingLevel.Error, "Error in reprint: " + ex.Message);

                throw new MelveDex.Domain.ExternalAccessoryManagement.EAException(
                    MelveDex.Domain.ExternalAccessoryManagement.EAException.EAErrorCode.CouldNotPrint, "Could not reprint the last receipt", ex);
            }
        }
    }
}
