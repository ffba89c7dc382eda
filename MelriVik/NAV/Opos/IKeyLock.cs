/*
 * Declares a key lock device as a WCF duplex contract. Only the methods marked OperationContract
 * are service operations, and the key position, type and electronic key value are read-only. The
 * callback and the IDispatch event interface both carry device id, key value and position.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace MelriVik.NAV.Opos
{
	/// <summary>
	/// Defines the interface to the NAV key lock device
	/// </summary>
	[ServiceContract(CallbackContract = typeof (IKeyLockCallback))]
	public interface IKeyLock : IOposDevice, IDevice
	{
		event EventHandler<KeyLockEventArgs> OnDataEvent;

		[OperationContract]
		bool waitForKeyLockChange(int keyPosition, int timeout);

		int KeyPosition { get; }

		int CapKeyLockType { get; }

		string ElectronicKeyValue { get; }

		[OperationContract]
		bool SetProperty(string key, object value);

		[OperationContract]
		object GetProperty(string key);
	}


	#region CALLBACK CONTRACT

	[ServiceContract]
	public interface IKeyLockCallback
	{
		/// <summary>
		/// One-way, so the service does not wait for the client to handle the event.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void OnDataEvent(string deviceID, string electronicKeyValue, int keyPosition);
	}

	#endregion

	/// <remarks/>
	[ComVisible(true)]
	[GuidAttribute("EE14479B-FBAD-432C-B563-FA51E00136FB")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IKeyLockDeviceEvents
	{
		/// <remarks/>
		[DispId(1000)]
		void OnDataEvent(string deviceID, string electronicKeyValue, int keyPosition);
	}
}
