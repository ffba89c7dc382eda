/*
 * Declares an MSR device as a WCF duplex contract. Four track strings are read-only, and
 * TracksToRead, AutoDisable and LogTrackInformation are settable. EnableForSwipe, DisableForSwipe,
 * ClearInput and GetLogTrackInformation are its service operations.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace MelriVik.NAV.Opos
{
	#region INTERFACE

	/// <summary>
	/// Defines the interface to the NAV MSR device
	/// </summary>
	[ServiceContract(CallbackContract = typeof (IMSRCallback))]
	public interface IMSR : IOposDevice, IDevice
	{
		event EventHandler<MSREventArgs> OnDataEvent;

		int TracksToRead { get; set; }

		string TrackOneData { get; }

		string TrackTwoData { get; }

		string TrackThreeData { get; }

		string TrackFourData { get; }

		[OperationContract]
		bool EnableForSwipe();

		[OperationContract]
		bool DisableForSwipe();

		[OperationContract]
		bool ClearInput();

		[OperationContract]
		bool GetLogTrackInformation();

		bool AutoDisable { get; set; }

		bool LogTrackInformation { get; set; }
	}

	#endregion

	#region CALLBACK CONTRACT

	[ServiceContract]
	public interface IMSRCallback
	{
		/// <summary>
		/// Unlike the COM event interface below, which passes two strings, this one-way callback
		/// sends a sender object and an MSREventArgs, so both must be serializable by WCF.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void OnDataEvent(object sender, MSREventArgs args);
	}

	#endregion

	/// <remarks/>
	[ComVisible(true)]
	[GuidAttribute("4034DE38-36F0-4994-88E0-26240E8B162E")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IMSRDeviceEvents
	{
		/// <remarks/>
		[DispId(1000)]
		void OnDataEvent(string deviceId, string data);
	}
}
