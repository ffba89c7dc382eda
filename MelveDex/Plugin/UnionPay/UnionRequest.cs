/*
 * Models one fixed-width request to the terminal as twelve character-array fields concatenated in
 * a fixed order. The constructor sizes and pads every field, and RequestHandler overwrites or
 * fills the ones a transaction needs. ConstructRequest produces the wire text, and LogInfo writes
 * a debug view of the layout. With the default sizes a request is 211 characters long.
 */
using System.Text;

using MelveDex.Domain;

namespace MelveDex.Plugin.UnionPay
{
    /// <summary>
    /// Field lengths are set only by the constructor. Replacing an array with one of another length
    /// shifts every later field in the output.
    /// </summary>
    internal class UnionRequest
    {
        public char[] ApplicationType { get; set; }  // 2 bytes
        public char[] PosId { get; set; }            // 8 bytes of alphanumeric characters
        public char[] OperId { get; set; }           // 8 bytes of alphanumeric characters
        public char[] TransactionType { get; set; }  // 2 bytes
        public char[] Amount { get; set; }           // Sent in like this, test = 000000000010, no more than 12 bytes of amount without decimals. Right justified with zeros added on left
        public char[] OriginalTransactionDate { get; set; } // (Format: yyyyMMdd) 8 bytes
        public char[] OriginalEFTTransactionId { get; set; }// 12 bytes
        public char[] OriginalDocumentNumber { get; set; } // 6 bytes
        public char[] LRCcheck { get; set; }          // 3 bytes
        public char[] QRInfo { get; set; }           // No more than 50 bytes.
        public char[] UMSOrderId { get; set; }        // No more than 50 bytes.
        public char[] TransactionId { get; set; }     // Sent in as TransactionId (up to 50 bytes)

        /// <summary>
        /// Numeric slots default to '0' and text or id slots to spaces, so unset fields still take
        /// their full width. PosId, OperId and UMSOrderId keep these defaults in every
        /// RequestHandler builder.
        /// </summary>
        public UnionRequest()
        {
            ApplicationType = Create(2, '0');
            TransactionType = Create(2, ' ');
            PosId = Create(8, ' ');
            OperId = Create(8, ' ');
            Amount = Create(12, '0');
            OriginalTransactionDate = Create(8, '0');
            OriginalEFTTransactionId = Create(12, ' ');
            OriginalDocumentNumber = Create(6, ' ');
            LRCcheck = Create(3, '0');
            QRInfo = Create(50, ' ');
            UMSOrderId = Create(50, ' ');
            TransactionId = Create(50, ' ');
        }

        /// <summary>
        /// Appends each array's characters with no separators, so a field's position depends on the
        /// lengths of all the fields before it.
        /// </summary>
        public string ConstructRequest() // THE ORDER OF THIS IS IMPORTANT, DO NOT CHANGE
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(ApplicationType);
            sb.Append(PosId);
            sb.Append(OperId);
            sb.Append(TransactionType);

            sb.Append(Amount);
            sb.Append(OriginalTransactionDate);
            sb.Append(OriginalEFTTransactionId);
            sb.Append(OriginalDocumentNumber);

            sb.Append(LRCcheck);
            sb.Append(QRInfo);
            sb.Append(UMSOrderId);
            sb.Append(TransactionId);

            return sb.ToString();
        }

        /// <summary>
        /// Returns a new array holding size copies of defult.
        /// </summary>
        private char[] Create(int size, char defult)
        {
            var array = new char[size];

            for (int i = 0; i < array.Length; i++)
            {
                array[i] = defult;
            }

            return array;
        }

        /// <summary>
        /// Logs two lines: a header with each short field name padded to its field's length, then
        /// the values with a bar after each. A field of the wrong length therefore misaligns the
        /// columns.
        /// </summary>
        public void LogInfo()
        {
            StringBuilder info = new StringBuilder();
            // Fill in the info string what length all the value should have
            info.Append(LoggingHelper(ApplicationType.Length, "AT"));
            info.Append(LoggingHelper(PosId.Length, "PosId"));
            info.Append(LoggingHelper(OperId.Length, "OperId"));
            info.Append(LoggingHelper(TransactionType.Length, "TT"));

            info.Append(LoggingHelper(Amount.Length, "Amount"));
            info.Append(LoggingHelper(OriginalTransactionDate.Length, "OTraDate"));
            info.Append(LoggingHelper(OriginalEFTTransactionId.Length, "OEFTTId"));
            info.Append(LoggingHelper(OriginalDocumentNumber.Length, "ODocNu"));

            info.Append(LoggingHelper(LRCcheck.Length, "LRC"));
            info.Append(LoggingHelper(QRInfo.Length, "QRInfo"));
            info.Append(LoggingHelper(UMSOrderId.Length, "UMSOrderId"));
            info.Append(LoggingHelper(TransactionId.Length, "TransactionId"));

            PluginLogger.Log(LoggingLevel.Debug, info.ToString());

            // Append "|" and the end of each value to easily identify which value should have what lenght.
            StringBuilder sb = new StringBuilder();
            sb.Append(ApplicationType);
            sb.Append("|");
            sb.Append(PosId);
            sb.Append("|");
            sb.Append(OperId);
            sb.Append("|");
            sb.Append(TransactionType);
            sb.Append("|");

            sb.Append(Amount);
            sb.Append("|");
            sb.Append(OriginalTransactionDate);
            sb.Append("|");
            sb.Append(OriginalEFTTransactionId);
            sb.Append("|");
            sb.Append(OriginalDocumentNumber);
            sb.Append("|");

            sb.Append(LRCcheck);
            sb.Append("|");
            sb.Append(QRInfo);
            sb.Append("|");
            sb.Append(UMSOrderId);
            sb.Append("|");
            sb.Append(TransactionId);
            sb.Append("|");

            PluginLogger.Log(LoggingLevel.Debug, sb.ToString());
        }

        /// <summary>
        /// Pads the name with spaces up to length and adds a bar, so "PosId" with length 8 becomes
        /// "PosId   |". Every name used is no longer than its field, so the header and value
        /// columns line up.
        /// </summary>
        private string LoggingHelper(int length, string value)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(value);

            for (int i = 0; i < length - value.Length; i++)
            {
                sb.Append(" ");
            }

            sb.Append("|");
            return sb.ToString();
        }
    }
}
