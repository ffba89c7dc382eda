/*
 * Adds only the DeviceSharing setting to IOposDevice; IPrinter and IScale build on it.
 */
using System.ServiceModel;

namespace MelriVik.NAV.Opos {
    public interface IShareableDevice : IOposDevice {
        int DeviceSharing { get; set; }
    }
}
