/*
 * IScale does not name this contract as its callback; here ReadWeightEx takes its unit as a
 * string, not a WeightUnit.
 */
using System.ServiceModel;
using MelriVik.NAV.Opos.Objects;

namespace  MelriVik.NAV.Opos
{
    [ServiceContract]  
    public interface IScaleCallback 
    {
        [OperationContract]
        void ReadWeight(out int weight, int timeout);
        [OperationContract]
        WeightInfo ReadWeightEx(int timeout, string weightUnit, string description, decimal unitPrice, int tareWeight);

    }
}
