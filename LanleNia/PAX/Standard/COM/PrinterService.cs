/*
 * Reprints the last transaction by sending a print-scoped inquiry through the DAL of the shared
 * EAManagement. The request uses the merchant id and secret key read from settings, and the
 * terminal's reply is awaited but not inspected.
 */
using MelveDex.Plugin.LanleNia.PAX.Standard;
using System.Threading.Tasks;

namespace LanleNia.PAX.Standard.COM
{
    using MelveDex.Domain.ExternalAccessoryManagement;

    internal class PrinterService : IReprintLast
    {
        private readonly EAManagement eam;

        /// <summary>
        /// Handlers added or removed are not stored, so this event is never raised.
        /// </summary>
        public event PrintingStatus PrintingEvent
        {
            add
            {
            }
            remove
            { 
            }
        }

        public PrinterService(EAManagement eam)
        {
            this.eam = eam;
        }

        public async Task PrintAsync()
        {
            await this.eam.DAL.SendAndReceive(RequestHandler.CreatePrintLastTransactionRequest(this.eam.GetSettingsService().GetValueString(SettingType.LanleNiaPAXMerchantId), this.eam.GetSettingsService().GetValueString(SettingType.LanleNiaPAXMerchantSecretKey)));
        }
    }
}
