using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.IO.Ports;

namespace MelriVik.NAV.Opos
{
	/// <summary>
	/// Summary description for IDallasKey.
	/// </summary>
	[ServiceContract(CallbackContract = typeof (IDallasKeyCallback))]
	public interface IDallasKey : IOposDevice, IDevice
	{
		/// <summary>
		/// Occurs when an event for this device happens and forwards event data to CLIENT
		/// </summary>
		event EventHandler<DallasKeyEventArgs> OnDataEvent;

		/// <summary>
		/// Serial port settings for the reader use the System.IO.Ports types, so Parity, Handshake
		/// and StopBits take those enum values.
		/// </summary>
		string PortName { get; set; }

		int BaudRate { get; set; }

		Parity Parity { get; set; }

		int DataBits { get; set; }

		Handshake Handshake { get; set; }

		StopBits StopBits { get; set; }

		/// <summary>
		/// Generic key/value access for settings not exposed as typed properties; the value type
		/// depends on the key.
		/// </summary>
		bool SetProperty(string key, object value);

		object GetProperty(string key);
	}

	#region CALLBACK CONTRACT

	/// <summary>
	/// Callback contract for WCF clients. One-way calls mean the device does not wait for the
	/// client and sees no client fault.
	/// </summary>
	[ServiceContract]
	public interface IDallasKeyCallback
	{
		/// <summary>
		/// Same deviceId and data as the COM event interface below, so both client kinds get
		/// identical payloads.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void OnDataEvent(string deviceId, string data);
	}

	#endregion

	/// <remarks/>
	[ComVisible(true)]
	[GuidAttribute("7EF25DC0-9D82-452F-9A02-7F12FC1808CF")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IDallasKeyDeviceEvents
	{
		/// <remarks/>
		[DispId(1000)]
		void OnDataEvent(string deviceId, string data);
	}
}
