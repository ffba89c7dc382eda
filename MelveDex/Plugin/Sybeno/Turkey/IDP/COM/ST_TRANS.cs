/*
 * Defines the records passed to and from the native library as classes of public fields, with
 * ST_TRANS as the root of one transaction and ST_INTERFACE_XML_DATA holding the connection
 * settings. ST_TRANS combines its own amounts, identifiers and results with nested objects for
 * slip printing, the original transaction, points, bank selection and information requests. Those
 * nested objects and InfoList start as empty instances, so their fields can be set straight after
 * construction, while ST_PRINT_INFO.LineData starts as null.
 */
namespace MelveDex.Plugin.Sybeno.Turkey.IDP.COM
{
    /// <summary>
    /// One transaction as exchanged (as JSON) with the native library at every step.
    /// </summary>
    internal class ST_TRANS
    {
        public byte TransType;
        public byte SubTransType;
        public uint TransOptionFlags;
        public uint Amount;
        public uint AmountReceivedFromPOS;
        public ushort TransCurrency;
        public string szTransUniqueID;
        public string szCompanyHash;
        public string szEcrSicilNo;
        public string szEcrSerialNumber;
        public string szEcrModel;
        public string szEcrBrand;
        public string szEcrVersion;
        public string szCompanyName;
        public byte PointUsageScenario;
        public ushort ForceBankBkmID;
        public string szBatch;
        public byte TransactionResult;
        public string szStan;
        public string szPan;
        public string szBankAppResponseDesc;
        public ushort AuthorizedBankBkmID;
        public string szAuthorizationNumber;
        public string szTransReferenceCode;
        public string szRRN;
        public string szTransactionDateTime;
        public string szMerchantID;
        public string szTerminalID;
        public int InstallmentCount;
        public byte CardInputType;
        /// <summary>
        /// Same ushort width as the Constants.POSTransStep values.
        /// </summary>
        public ushort PosTransStepInfo;
        public byte IsEcrAccepted;
        public ST_PRINT_INFO stPrintInfo = new ST_PRINT_INFO();
        public ST_ORIGINAL_TRANS_DATA stOriginalTransData = new ST_ORIGINAL_TRANS_DATA();
        public ST_POINT stPoint = new ST_POINT();
        public ST_BANK_SELECTION_INFO stBankSelectionInfo = new ST_BANK_SELECTION_INFO();
        public ST_INFO_REQUEST stInfoRequest = new ST_INFO_REQUEST();
    }

    internal class ST_PRINT_INFO
    {
        public byte HugeFontCharCount;
        public byte MediumFontCharCount;
        public byte SmallFontCharCount;
        public ushort SlipLineCount;
        /// <summary>
        /// No initializer, so this is null until assigned; SlipLineCount is a separate field, and
        /// nothing here derives it from this array's length.
        /// </summary>
        public ST_PRINT_SLIP_LINE[] LineData;
    }

    internal class ST_PRINT_SLIP_LINE
    {
        public byte TicketType;
        public string szLine;
        /// <summary>
        /// A byte, which is wide enough for all four Constants.ReceiptProperty bits.
        /// </summary>
        public byte LineProperty;
        public byte LineFormat;
    }

    /// <summary>
    /// Repeats, under the same names and types, identifying fields of ST_TRANS such as szStan,
    /// szRRN and szTransUniqueID.
    /// </summary>
    internal class ST_ORIGINAL_TRANS_DATA
    {
        public byte TransType;
        public uint Amount;
        public string szStan;
        public string szBatch;
        public string szRRN;
        public string szAuthorizationNumber;
        public string szTransReferenceCode;
        public string szTransUniqueID;
        public string szTransactionDateTime;
        public string szMerchantID;
        public string szTerminalID;
        public ushort AuthorizedBankBkmID;
    }

    internal class ST_POINT
    {
        public byte Count;
    }

    internal class ST_BANK_SELECTION_INFO
    {
        public byte CardInputType;
    }

    internal class ST_INFO_REQUEST
    {
        public byte CurrentInfoRequest;
        public byte InfoRequestCount;
        public bool IsAppPartialPointSupport;
        /// <summary>
        /// Starts as an empty array rather than null; InfoRequestCount is kept separately from its
        /// length.
        /// </summary>
        public ST_INFO[] InfoList = new ST_INFO[0];
    }

    internal class ST_INFO
    {
        public byte InfoType;
        public uint Used;
        public uint MinUsable;
    }

    /// <summary>
    /// Interface (connection) settings of the native library: serial and TCP, chosen by IsTcpConnection.
    /// </summary>
    internal class ST_INTERFACE_XML_DATA
    {
        /// <summary>
        /// Serial settings (port name, baud rate, byte size) and TCP settings (IP, port) live side
        /// by side in one object.
        /// </summary>
        public string szPortName;
        public string szIP;
        public int Port;
        public int RetryCounter;
        public int IpRetryCount;
        public int AckTimeOut;
        public int CommTimeOut;
        public int InterCharacterTimeOut;
        public int BaudRate;
        public int ByteSize;
        public byte IsTcpConnection;
    }

    internal class ST_REVERSE_TRANSACTION_INFO
    {
    }
}
