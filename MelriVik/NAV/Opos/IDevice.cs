using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.Opos
{
	/// <summary>
	/// All operations require a Device Object, but the methods for a device object are not standardized
	/// In addition NAV calls a Device Subscriber 1 Controller, Subscriber 2 Controller, Subscriber 3 Controller and a
	/// Publisher Controller of types PosCube, IPosCube and ICube.
	/// The Device Object is used to create the controllers and set the properties of the controllers
	/// Then the host will call methods from the controllers: Claim(), Enable(),etc.
	/// </summary>
	[ServiceContract]
	public interface IDevice
	{
		/// <summary>
		/// property DeviceID used to identify the controller in a Action-Response way. In the NAV Retail it is the Logical Name.
		/// </summary>
		string DeviceID { get; set; }

		/// <summary>
		/// DeviceID is the key that routes actions and responses; DeviceName is descriptive.
		/// </summary>
		string DeviceName { get; set; }

		string DeviceType { get; }

		bool DeviceEnabled { get; }

		/// <summary>
		/// Follows the OPOS binary conversion setting, which controls how byte data is packed into
		/// strings.
		/// </summary>
		int BinaryConversion { get; set; }

		int ClaimTimeout { get; set; }

		string CustomPropertiesProfile { get; set; }

		/// <summary>
		/// Numeric state values follow the OPOS device state codes.
		/// </summary>
		int State { get; }

		int CapPowerReporting { get; }

		int PowerNotify { get; }

		int PowerState { get; }

		string DebugFile { get; set; }

		/// <summary>
		/// Logs debug messages that the device controller wishes to output.
		/// </summary>
		/// <param name="value">debug message to log</param>
		[OperationContract]
		void LogDebug(string value);

		/// <summary>
		/// Enables the device.
		/// </summary>
		/// <returns>true if the device has been successfully enabled, otherwise false</returns>
		[OperationContract]
		bool OpenDevice();

		/// <summary>
		/// Shuts down this device.
		/// </summary>
		/// <returns>true if the device has been successfully disabled, otherwise false</returns>
		[OperationContract]
		bool CloseDevice();

		/// <summary>
		/// Claims the device.
		/// </summary>
		/// <returns>true if the device has been successfully claimed, otherwise false</returns>
		[OperationContract]
		bool ClaimDevice();

		/// <summary>
		/// Releases the device
		/// </summary>
		/// <returns>true if the device has been successfully released, otherwise false</returns>
		[OperationContract]
		bool ReleaseDevice();

		/// <summary>
		/// Vendor-specific escape: command meaning and use of the by-ref data and dataString depend
		/// on the device.
		/// </summary>
		[OperationContract]
		bool DirectIO(int command, ref int data, ref string dataString);

		/// <summary>
		/// Error text and codes describe the last failed call; ClearErrorInformation resets them.
		/// </summary>
		[OperationContract]
		string GetLastError();

		[OperationContract]
		string GetLastErrorInfo();

		[OperationContract]
		int GetLastErrorNo();

		[OperationContract]
		int GetLastErrorExtendedNo();

		[OperationContract]
		void ClearErrorInformation();

		/// <summary>
		/// Fills the caller's dictionary instead of returning a new one, so existing entries may be
		/// overwritten.
		/// </summary>
		[OperationContract]
		void GetProperties(Dictionary<string, string> pProperties);

		/// <summary>
		/// Shuts down the device and release it
		/// </summary>
		[OperationContract]
		void Dispose();

		/// <summary>
		/// Enable and disable are separate from claim and open; the device is normally opened and
		/// claimed before it is enabled.
		/// </summary>
		[OperationContract]
		bool EnableDevice();

		[OperationContract]
		bool DisableDevice();

		/// <summary>
		/// The level selects how deep the check goes; result carries the report text even when
		/// false is returned.
		/// </summary>
		[OperationContract]
		bool CheckHealth(int level, out string result);

		[OperationContract]
		void SetCustomPropertiesProfile(string propertiesProfileID);

		[OperationContract]
		void AddCustomProperties(List<CustomProperty> properties);

		/// <summary>
		/// Not an operation contract, so it is unavailable to WCF clients and used only in-process.
		/// </summary>
		List<CustomProperty> MyCustomProperties();

		/// <summary>
		/// Loads the configuration file from external system
		/// </summary>
		[OperationContract]
		bool LoadConfigXml(string configXml);
	}
}
