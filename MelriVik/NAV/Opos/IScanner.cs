/*
 * Declares a scanner as a duplex WCF service that answers through IScannerCallback. The scan data
 * properties hold the same four values the callback delivers; only EnableForScan, DisableForScan
 * and ClearInput are remote operations.
 */
using System;
using System.ServiceModel;

namespace MelriVik.NAV.Opos {
    [ServiceContract(CallbackContract = typeof(IScannerCallback))]
    public interface IScanner : IOposDevice {
        event EventHandler<ScannerEventArgs> OnDataEvent;

        int DataCount { get; }           
        string ScanDataLabel { get; }    
        int ScanDataType { get; }        
        string ScanData { get; }         
        bool UseAutoDisable { get; set; }
        int ScanDataLabelStartIndex { get; set; }
      

        [OperationContract]
        bool EnableForScan();
        [OperationContract]
        bool DisableForScan();
        [OperationContract]
        bool ClearInput();       
    }
}
