using System;
using System.ServiceModel;

namespace MelriVik.NAV.Opos
{
	#region INTERFACE

	/// <summary>
	/// Defines of how the NAV drawers works so that any new controls for NAV drawers.
	/// This including initialization of properties and events handling.
	/// </summary>
	[ServiceContract(CallbackContract = typeof (IDrawerCallback))]
	public interface IDrawer : IShareableDevice, IOposDevice, IDevice
	{
		/// <summary>
		/// The amount of time to beep while waiting for the cash drawer to be closed. 
		/// Range 0-30 SPSecond. Set to 0 for continuous beeping.
		/// </summary>
		int BeepTimeout { get; set; }

		/// <summary>
		/// Frequency of the beep in hertz while waiting for the drawer to be closed.
		/// </summary>
		int BeepFrequency { get; set; }

		/// <summary>
		/// Duration in milliseconds of the beep cycle while waiting for the drawer to be closed.
		/// </summary>
		int BeepDuration { get; set; }

		/// <summary>
		/// Delay in milliseconds between each beep cycle while waiting for the drawer to be closed.
		/// </summary>
		int BeepDelay { get; set; }

		/// <summary>
		/// Boolean value of whether the cash drawer is open (true) or closed(false).
		/// </summary>
		bool DrawerOpened { get; }

		/// <summary>
		/// Sends a open cash drawer signal, no beeping.
		/// </summary>
		[OperationContract]
		bool OpenDrawer();

		/// <summary>
		/// Creates a continuous beep until the cash drawer is closed. 
		/// </summary>
		[OperationContract]
		bool WaitForDrawerClose();

		/// <summary>
		/// Queries the hardware; DrawerOpened exposes the last known state as a property.
		/// </summary>
		[OperationContract]
		bool IsDrawerOpen();


		/// <summary>
		/// Event is fired when a drawer is opened or closed
		/// </summary>
		event EventHandler<DrawerEventArgs> OnStatusUpdateEvent;

		/// <summary>
		/// Text used while the drawer is open, within the alert behaviour set by DrawerAlertType.
		/// </summary>
		string DrawerOpenText { get; set; }

		/// <summary>
		/// Poll checks the drawer status repeatedly; Block waits on the drawer.
		/// </summary>
		DrawerAlertType DrawerAlertType { get; set; }

		/// <summary>
		/// Invert flips the reported open/closed signal for drawers wired the other way; Ignore
		/// disables status reporting.
		/// </summary>
		DrawerStatusEnum DrawerStatus { get; set; }
	}

	#endregion

	#region CALLBACK CONTRACT

	/// <summary>
	/// One-way callback: drawerPosition is sent as an integer, not as DrawerStatusEnum.
	/// </summary>
	[ServiceContract]
	public interface IDrawerCallback
	{
		/// <summary>
		/// Fire-and-forget, so a slow or failed client does not hold up the drawer service.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void OnStatusUpdateEvent(int drawerPosition);
	}

	#endregion


	#region Enums

	[Serializable]
	public enum DrawerAlertType
	{
		/// <summary>
		/// Both enums have explicit values and are serializable, so the numbers must stay fixed
		/// once stored.
		/// </summary>
		Poll = 0,
		Block = 1
	}

	[Serializable]
	public enum DrawerStatusEnum
	{
		Normal = 0,

		Invert = 1,
		
		Ignore = 2
	}

	#endregion
}
