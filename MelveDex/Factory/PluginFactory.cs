/*
 * Maps each payment provider type to a constructor of its accessory and builds one for a device on
 * request. None and NoPayment both give the accessory without payments. A type missing from the
 * table raises an EAException with NotSupported. Nothing is cached: each call builds a new
 * instance.
 */
using System;
using System.Collections.Generic;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Factory.Standard2
{
    /// <summary>
    /// Creates the accessory (payment plug-in) of a payment provider for a device. "None" gives the accessory without
    /// payments; a provider that no plug-in here serves is an error.
    /// </summary>
    public class PluginFactory
    {
        /// <summary>
        /// One static table shared by all factory instances and only read after it is built. Each
        /// entry passes the device id on to the plug-in's constructor.
        /// </summary>
        private static readonly Dictionary<ExternalAccessoryType, Func<string, IEAManagement>> Plugins = new Dictionary<ExternalAccessoryType, Func<string, IEAManagement>>
        {
            { ExternalAccessoryType.None, id => new NoPaymentEAManagement(id) },
            { ExternalAccessoryType.NoPayment, id => new NoPaymentEAManagement(id) },
            { ExternalAccessoryType.LanleNia, id => new Plugin.LanleNia.Standard.EAManagement(id) },
            { ExternalAccessoryType.LanleNiaPAX, id => new Plugin.LanleNia.PAX.Standard.EAManagement(id) },
            { ExternalAccessoryType.IxdaraIp, id => new Plugin.Ixdara.UK.Standard.EAManagement(id) },
            { ExternalAccessoryType.IxdaraNet, id => new Plugin.Ixdara.Israel.Standard.EAManagement(id) },
            { ExternalAccessoryType.EFTPosNZ, id => new Plugin.EFTPosNZ.EAManagement(id) },
            { ExternalAccessoryType.NetworkInternational, id => new Plugin.NetworkInternational.EAManagement(id) },
            { ExternalAccessoryType.DalmeroWeblinkPax, id => new Plugin.Dalmero.Weblink.Pax.Standard.EAManagement(id) },
            { ExternalAccessoryType.LinklyCloud, id => new Plugin.Linkly.Cloud.EAManagement(id) },
            { ExternalAccessoryType.Shift4, id => new Plugin.Shift4.Standard.EAManagement(id) },
            { ExternalAccessoryType.Moneris, id => new Plugin.Moneris.Standard.EAManagement(id) },
            { ExternalAccessoryType.Worldpay, id => new Plugin.Worldpay.Standard.EAManagement(id) },
            { ExternalAccessoryType.Sybeno, id => new Plugin.Sybeno.Turkey.IDP.EAManagement(id) },
            { ExternalAccessoryType.Transbank, id => new Plugin.Transbank.Standard.EAManagement(id) },
            { ExternalAccessoryType.NetsBaxi, id => new Plugin.Nets.Baxi.EAManagement(id) },
            { ExternalAccessoryType.Nets, id => new Plugin.Nets.Standard.EAManagement(id) },
            { ExternalAccessoryType.Staticoptomatic, id => new Plugin.Velletix.Standard.EAManagement(id) },
            { ExternalAccessoryType.UnionPay, id => new Plugin.UnionPay.EAManagement(id) },
            { ExternalAccessoryType.SytaRen, id => new Plugin.SytaRen.Standard.EAManagement(id) },
        };

        /// <summary>
        /// Shift4 with device "A1" gives a new Shift4 accessory built with "A1". An unlisted type
        /// throws before anything is created.
        /// </summary>
        public IEAManagement GetEAM(ExternalAccessoryType type, string deviceId)
        {
            if (!Plugins.TryGetValue(type, out var create))
                throw new EAException(EAException.EAErrorCode.NotSupported, $"There is no payment plug-in for {type}.");
            return create(deviceId);
        }
    }
}
