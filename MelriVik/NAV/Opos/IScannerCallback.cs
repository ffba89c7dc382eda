/*
 * One-way callback that delivers a scan's count, label, type and data without waiting for the
 * client.
 */
using System.ServiceModel;

namespace  MelriVik.NAV.Opos
{
    [ServiceContract]  
    public interface IScannerCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnDataEvent(int dataCount, string scanDataLabel, int scanDataType, string scanData);
    }
}
