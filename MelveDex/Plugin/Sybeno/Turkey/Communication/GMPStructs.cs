/*
 * Plain data shapes that Json_GMPSmartDLL hands to Newtonsoft.Json: their public fields are
 * written and read under their exact names, so renaming a field changes the JSON the native
 * library sees. Classes with no members serialize as {} and, on reading, keep none of the keys the
 * library returns.
 */
namespace MelveDex.Plugin.Sybeno.Turkey.Communication
{
    // The GMPSmartDLL data the DAL exchanges (as JSON through Json_GMPSmartDLL), with the members the DAL uses.
    class ST_TICKET
    {
        public ushort numberOfItemsInThis;
        public ushort totalNumberOfPayments;
        /// <summary>
        /// A missing stPayment key in the reply leaves this null.
        /// </summary>
        public ST_PAYMENT[] stPayment;
    }

    class ST_PAYMENT
    {
        public uint payAmount;
        public ST_BANK_PAYMENT stBankPayment;
    }

    class ST_BANK_PAYMENT
    {
        public uint stan;
        public string authorizeCode;
    }

    class ST_PAYMENT_REQUEST
    {
        public uint subtypeOfPayment;
        public uint payAmount;
        public uint stanNo;
    }

    class ST_PAYMENT_RESPONSE
    {
        public uint payAmount;
        public ST_BANK_PAYMENT stBankPayment;
    }

    class ST_DEPARTMENT { }
    class ST_TAX_RATE { }
    class ST_ONLINE_INVIOCE_INFO { }
    class ST_ITEM { }
    class ST_ECHO { }
    class ST_GMP_PAIR_RESP { }

    class ST_GMP_PAIR
    {
        public string szProcDate;
        public string szProcTime;
    }

    class ST_FUNCTION_PARAMETERS
    {
        public uint EKUNo;
        /// <summary>
        /// The nested parts are created up front so they are never serialized as null.
        /// </summary>
        public ST_Z_F start = new ST_Z_F();
        public ST_Z_F finish = new ST_Z_F();
        public ST_PASSWORD Password = new ST_PASSWORD();
    }

    class ST_Z_F
    {
        public uint ZNo;
        public uint FNo;
    }

    class ST_PASSWORD
    {
        public string supervisor;
    }

    /// <summary>
    /// A struct, so Json_GMPSmartDLL can set retcode in place through an array index.
    /// </summary>
    struct ST_MULTIPLE_RETURN_CODE
    {
        public uint retcode;
    }

    class ST_USER_MESSAGE
    {
        public string message;
        public uint flag;
        public ushort len;
    }

    class ST_INTERFACE_XML_DATA
    {
        public string PortName;
        public string IP;
        public uint Port;
        public uint RetryCounter;
        public uint IpRetryCount;
        public uint AckTimeOut;
        public uint CommTimeOut;
        public uint InterCharacterTimeOut;
        public uint BaudRate;
        public byte ByteSize;
        public byte IsTcpConnection;
    }

    class Z_sale { }
    class Z_refund { }
    class Z_invoiceSale { }

    /// <summary>
    /// Uses properties rather than fields; Newtonsoft.Json writes both kinds alike.
    /// </summary>
    class Offer
    {
        public decimal OfferAmount { get; set; }
        public string Description { get; set; }
    }
}
