/*
 * Declares a text display contract. Only its three text methods are WCF operations, while the
 * character set settings are plain properties.
 */
using System.ServiceModel;

namespace MelriVik.NAV.Opos
{
	#region INTERFACE

	[ServiceContract]
	public interface IDisplay : IShareableDevice, IOposDevice, IDevice
	{
		int CharacterSet { get; set; }

		string CharacterSetList { get; }

		[OperationContract]
		bool ClearText();

		[OperationContract]
		bool DisplayText(string text, int attribute);

		[OperationContract]
		bool DisplayTextAt(int row, int column, string text, int attribute);
	}

	#endregion
}
