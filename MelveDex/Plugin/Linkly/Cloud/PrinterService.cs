/*
 * Asks the paired terminal to reprint either the last receipt or the receipt of a given
 * transaction. Each call gets a token from EAManagement, builds a reprint request with a fresh
 * request GUID, and sends it through EAManagement's DAL. Neither overload passes reply data back
 * to the caller.
 */
using System;
using System.Threading.Tasks;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.Linkly.Cloud.Model.Request;
using MelveDex.Plugin.Linkly.Cloud.Model.Response;
using Newtonsoft.Json;

namespace MelveDex.Plugin.Linkly.Cloud
{
    public class PrinterService : IReprint, IReprintLast, IPrinterService, IReprintReceipt
    {
        private readonly RequestConstructor requestConstructor;
        private readonly EAManagement eaManagement;

        /// <summary>
        /// The accessors are empty, so subscribers are accepted but never notified.
        /// </summary>
        public event PrintingStatus PrintingEvent
        {
            add { }
            remove { }
        }

        public PrinterService(EAManagement eam)
        {
            eaManagement = eam;
            requestConstructor = new RequestConstructor();
        }

        public async Task PrintAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose, $"Reprint()");
            try
            {
                string token = await eaManagement.GetTokenAsync();
                // The request id is a new GUID and is not written to ReceiptId, so reprints never
                // change what GetLastTransactionAsync queries.
                Guid requestId = Guid.NewGuid();
                // An empty transaction id in the request means the last receipt is reprinted.
                string reprintRequest = requestConstructor.CreateReprintRequest(eaManagement.settingsService, requestId.ToString(), "", token);
                string rawResponse = await eaManagement.dal.ProcessReprintRequestAsync(reprintRequest, requestId.ToString(), token);
                ReprintResponse response = JsonConvert.DeserializeObject<ReprintResponse>(rawResponse);

            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Reprint() Exception occurred: {ex}");
                throw new EAException(EAException.EAErrorCode.Fail, "Could not reprint the last receipt", ex);
            }
        }

        public async Task PrintAsync(TransactionIdentification ids)
        {
            PluginLogger.Log(LoggingLevel.Verbose, $"Reprint()");
            try
            {
                // A null or empty id makes this overload return without contacting the terminal or
                // requesting a token.
                if (!string.IsNullOrEmpty(ids.TransactionId))
                {
                    string token = await eaManagement.GetTokenAsync();
                    Guid requestId = Guid.NewGuid();
                    string reprintRequest = requestConstructor.CreateReprintRequest(eaManagement.settingsService, requestId.ToString(), ids.TransactionId, token);
                    string rawResponse = await eaManagement.dal.ProcessReprintRequestAsync(reprintRequest, requestId.ToString(), token);
                    ReprintResponse response = JsonConvert.DeserializeObject<ReprintResponse>(rawResponse);
                }

            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Reprint() Exception occurred: {ex}");
                // The wrapping matches the parameterless overload, differing only in the message.
                throw new EAException(EAException.EAErrorCode.Fail, "Could not reprint the receipt", ex);
            }
        }
    }
}
