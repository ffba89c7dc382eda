/*
 * Finds a plug-in's capabilities by reflection over the interfaces implemented by the accessory
 * object and by its EFT object. Only interfaces from namespaces starting with MelveDex.Domain
 * count, and each one maps to the InterfaceTypes member named like it without its first character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Core
{
    /// <summary>The capabilities of a plug-in, one for each capability interface.</summary>
    public enum InterfaceTypes
    {
        /// <summary>
        /// Member names must match those interface names, e.g. an interface IReport maps to Report.
        /// </summary>
        EFT, PED, Report, Cancel, GetTransaction, Verification, SignatureVerification, VoiceAuthentication, PreAuth,
        UpdatePreAuth, CancelPreAuth, OfflineEFT, CardData, CardVerification, AmountConfirmation, Session, QR, Signature,
        TransactionDetails, Printer, Pair, PairOnPOS, PairOnTerminal, Properties, ExternalConfiguration, Reader
    }

    public static class InterfaceService
    {
        /// <summary>The capabilities that the accessory and its payment part implement.</summary>
        public static Task<List<InterfaceTypes>> GetTypesAsync(IEAManagement eam)
        {
            // A null EFT object contributes no interfaces.
            var implemented = eam.GetType().GetInterfaces().Concat(eam.GetEFT()?.GetType().GetInterfaces() ?? new Type[0]);
            // Distinct drops a capability found on both objects; the list is ordered by enum
            // value.
            var types = implemented
                .Where(i => i.Namespace != null && i.Namespace.StartsWith("MelveDex.Domain"))
                .Select(i => Enum.TryParse(i.Name.Substring(1), out InterfaceTypes type) ? (InterfaceTypes?)type : null)
                .Where(t => t.HasValue).Select(t => t.Value).Distinct().OrderBy(t => t).ToList();
            // The work is done synchronously and wrapped in a finished task.
            return Task.FromResult(types);
        }
    }
}
