/*
 * One-way WCF callback that pushes a single string message to an EFT client.
 */
using System.ServiceModel;

namespace MelriVik.NAV.Opos
{
	#region CALLBACK CONTRACT

	[ServiceContract]
	public interface IEFTCallback
	{
		[OperationContract(IsOneWay = true)]
		void OnDataEvent(string message);
	}

	#endregion
}
