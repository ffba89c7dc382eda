/*
 * Event argument types for fuel forecourt notifications: a pump status change with its state,
 * preset amount and volume, drive-off flag and permitted operations; a transaction status change
 * tied to a pump, a transaction sequence and a POS; and a new fuelling transaction. Each type has
 * only a parameterless constructor and settable properties, so the code that raises the event
 * fills them in after construction.
 */
using System;
using System.Collections.Generic;

using MelriVik.NAV.Opos.Forecourt_Objects;

namespace MelriVik.NAV.Opos
{
    public class PumpStatusChangeEventArgs : EventArgs
    {

        public int PumpId { get; set; }
        public FuellingPointState State { get; set; }
        public decimal PresetAmount { get; set; }
        public decimal PresetVolume { get; set; }
        public Boolean DriveOff { get; set; }
        /// <summary>
        /// Not initialised, so it reads null unless the raiser assigns a list.
        /// </summary>
        public List<FuellingPointOperation> AvailableOperations { get; set; }

        public PumpStatusChangeEventArgs() : base() { }
    }



    public class TransactionStatusChangeEventArgs : EventArgs
    {
        public int PumpId { get; set; }
        public int TransSeqId { get; set; }
        public string PosId { get; set; }
        public FuellingPointTransactionOperation Operation { get; set; }

        public TransactionStatusChangeEventArgs() : base() { }
    }


    public class NewTransactionEventArgs : EventArgs
    {
        public FuellingPointTransaction FpTransaction { get; set; }

        public NewTransactionEventArgs() : base() { }
    }

}
