/*
 * One-way callback, so the service sends printer messages without waiting for the client.
 */
using System.ServiceModel;

namespace  MelriVik.NAV.Opos
{
    [ServiceContract]  
    public interface IPrinterCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnDataEvent(string message);        
    }
}
