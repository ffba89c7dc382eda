/*
 * Declares a shared scale as a WCF service with no callback contract. Only the marked methods are
 * remote. ReadWeightTimeoutSeconds can only be set, so clients read the timeout through
 * GetReadWeightTimeoutSeconds, and they use AsWeightUnit to turn a unit name into a WeightUnit.
 * ReadWeight returns its weight through an out parameter, which WCF carries back in the reply.
 */
using System.ServiceModel;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.Opos {
    [ServiceContract]
    public interface IScale : IShareableDevice {
        bool CapDisplay { get; }
        bool CapDisplayText { get; }           
        bool CapPriceCalculating { get; }      
        bool CapSatusUpdate { get; }           
        bool CapTareWeight { get; }            
        bool CapZeroScale { get; }             
        int MaxDisplayTextChars { get; }     
        int MaximumWeight { get; }           
        decimal SalesPrice { get; }           
        int TareWeight { get; set; }         
        decimal UnitPrice { get; set; }       
        int WeightUnit { get; }              
        bool ZeroValid { get; }              
        int ReadWeightTimeoutSeconds { set; }

        [OperationContract]
        int GetReadWeightTimeoutSeconds();
        [OperationContract]
        bool ClearInput();
        [OperationContract]
        bool DisplayText(string text);
        [OperationContract]
        bool ReadWeight(out int weight, int timeout);
        [OperationContract]
        WeightInfo ReadWeightEx(int timeout, WeightUnit weightUnit, string description, decimal unitPrice, int tareWeight);
        [OperationContract]
        bool ZeroScale();
        [OperationContract]
        WeightUnit AsWeightUnit(string weightUnit);

        /// <summary>
        /// Typed as object, so callers must cast it before use.
        /// </summary>
        object OposControlObject { get; }
    }
}
