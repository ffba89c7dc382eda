using System.ServiceModel;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.Opos {
#if OPOS_CONTROL_COMMON_IDEVICE // IDevice.cs holds the fuller IDevice that is built
    /// <summary>
    /// Base contract for all devices; host, https, client id and timeouts must be set before Open.
    /// </summary>
    [ServiceContract]
    public interface IDevice {
        void Open();

        void Close();

        void SetClientID(string clientID);

        void SetHost(string host);

        void SetHttps(bool https);

        void SetTimeout(int timeout);

        /// <summary>
        /// A second timeout, separate from SetTimeout, applied to individual requests.
        /// </summary>
        void SetRequestTimeout(int timeout);

        bool IsInUse { get; set; }

        bool IsAvailable { get; set; }

        bool UseForCheckDevice { get; set; }
        bool IsCaps { get; set; }
    }
#endif

    /// <summary>
    /// Only these members and their overrides are exposed remotely; the IDevice members are not
    /// operation contracts.
    /// </summary>
    [ServiceContract]
    public interface IOposDevice : IDevice {
        [OperationContract]
        string GetPropertiesText();

        [OperationContract]
        System.Collections.Generic.Dictionary<string, string> GetPropertiesDictionary();

        [OperationContract]
        string GetDeviceType();

        [OperationContract]
        string GetDeviceName();

        [OperationContract]
        string GetDeviceID();

        /// <summary>
        /// True for simulated devices that have no physical hardware.
        /// </summary>
        [OperationContract]
        bool IsVirtual();

        [OperationContract]
        void SetDeviceID(string deviceID);
    }
}
