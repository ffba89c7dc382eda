/*
 * Collects the fixed numbers exchanged with the native library, grouped in nested static classes
 * so that each value reads as Group.NAME. Each group's integer type matches the field it goes with
 * in ST_TRANS and its nested records: byte for transaction, card input, point and info types,
 * ushort for bank IDs and transaction steps, and uint for the result codes. Because they are
 * const, the values are copied into calling code when that code is compiled.
 */
namespace MelveDex.Plugin.Sybeno.Turkey.IDP.COM
{
    /// <summary>
    /// Codes and values of the native ImpProDLL interface, as the plug-in uses them.
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// The card-reading wait is a separate value, twice the general one: 60000 against 30000.
        /// </summary>
        public const uint defaultTimeout = 30000;
        public const uint defaultCardReadingTimeout = 60000;

        public static class TransactionResponse
        {
            /// <summary>
            /// Byte values of ST_TRANS.TransactionResult; a byte other than 0 or 1 matches neither
            /// constant.
            /// </summary>
            public const byte TRN_RESULT_FALSE = 0;
            public const byte TRN_RESULT_TRUE = 1;
        }

        public static class ReceiptType
        {
            public const byte RECEIPT_MERCHANT = 1;
            public const byte RECEIPT_CUSTOMER = 2;
        }

        public static class ReceiptProperty
        {
            /// <summary>
            /// Each value is its own bit, so several combine in one byte and are tested with a
            /// mask: bold on a new line is 0x01 | 0x02 = 0x03, and (0x03 &amp; LOGO_PRINT) is 0.
            /// </summary>
            public const byte BOLD_PRINT = 0x01;
            public const byte NEW_LINE = 0x02;
            public const byte LOGO_PRINT = 0x04;
            public const byte VITAL_PRINT = 0x08;
        }

        public static class ReceiptFormat
        {
            /// <summary>
            /// Plain alternatives rather than bits; 0 is the normal format.
            /// </summary>
            public const byte RECEIPT_FORMAT_NORMAL = 0;
            public const byte RECEIPT_FORMAT_DOUBLE = 1;
        }

        public static class ResultCode
        {
            /// <summary>
            /// OK for status and OK for result are both 0, so a zero return satisfies either name;
            /// the other codes form the consecutive block 0x2001 to 0x2008, apart from zero.
            /// </summary>
            public const uint TRAN_STATUS_OK = 0x0000;
            public const uint TRAN_RESULT_OK = 0x0000;
            public const uint TRAN_STATUS_BANK_SELECTION_NEEDED = 0x2001;
            public const uint TRAN_STATUS_INFO_REQUEST = 0x2002;
            public const uint TRAN_STATUS_SLIP_INFO_RECEIVED = 0x2003;
            public const uint TRAN_STATUS_STEP_INFO_RECEIVED = 0x2004;
            public const uint TRAN_STATUS_TRANS_APPROVAL_REQUEST = 0x2005;
            public const uint TRAN_STATUS_WAITING_NEXT_MESSAGE = 0x2006;
            public const uint TRAN_STATUS_FINISH = 0x2007;
            public const uint TRAN_RESULT_CLEAR_TIP_PRESSED_ERR = 0x2008;
        }

        public static class BankName
        {
            /// <summary>
            /// ushort like ST_TRANS.ForceBankBkmID and AuthorizedBankBkmID, so these values assign
            /// and compare without a cast.
            /// </summary>
            public const ushort PAY_BNK_AKBANK = 46;
            public const ushort PAY_BNK_YKB = 67;
            public const ushort PAY_BNK_FINANS = 111;
            public const ushort PAY_BNK_HSBC = 123;
        }

        public static class CardInputType
        {
            /// <summary>
            /// Values 1 to 5 for the byte CardInputType fields of ST_TRANS and
            /// ST_BANK_SELECTION_INFO; 0 is not one of them.
            /// </summary>
            public const byte CARD_INPUT_TYPE_CHIP = 1;
            public const byte CARD_INPUT_TYPE_SWIPE = 2;
            public const byte CARD_INPUT_TYPE_MANUAL = 3;
            public const byte CARD_INPUT_TYPE_FALLBACK = 4;
            public const byte CARD_INPUT_TYPE_COFT = 5;
        }

        public static class POSTransStep
        {
            /// <summary>
            /// Consecutive ushort values 1 to 18, the width of ST_TRANS.PosTransStepInfo.
            /// </summary>
            public const ushort POS_TRANS_STEP_CLESS_SUCCESS_READ = 1;
            public const ushort POS_TRANS_STEP_CHIP_NOT_READ_OR_REMOVE_CARD = 2;
            public const ushort POS_TRANS_STEP_CARD_SWIPE = 3;
            public const ushort POS_TRANS_STEP_PLEASE_REMOVE_CARD = 4;
            public const ushort POS_TRANS_STEP_CARD_REMOVED = 5;
            public const ushort POS_TRANS_STEP_PLEASE_INSERT_CARD = 6;
            public const ushort POS_TRANS_STEP_CLESS_ERROR_READ = 7;
            public const ushort POS_TRANS_STEP_INSERT_CARD_FALLBACK = 8;
            public const ushort POS_TRANS_STEP_WAITING_CARD_READ = 9;
            public const ushort TERM_PIN_REQUESTED = 10;
            public const ushort TERM_PIN_WRONG = 11;
            public const ushort TERM_PIN_BYPASSED = 12;
            public const ushort TERM_PIN_SUCCESS = 13;
            public const ushort TERM_PIN_BLOCKED = 14;
            public const ushort TERM_PIN_RETRY = 15;
            public const ushort TERM_PIN_LAST_RETRY = 16;
            public const ushort TERM_PIN_END = 17;
            public const ushort PROCESSING = 18;
        }

        public static class TranType
        {
            /// <summary>
            /// Bytes for ST_TRANS.TransType and ST_ORIGINAL_TRANS_DATA.TransType.
            /// </summary>
            public const byte SALE = 0x01;
            public const byte POINT_SALE = 0x02;
            public const byte POINT_SALE_CANCEL = 0x03;
            public const byte PURE_POINT_CANCEL = 0x04;
        }

        public static class PointUsageScenario
        {
            public const byte POINT_US_SCENE_USAGE_SET_BY_POS = 0x01;
            public const byte POINT_US_SCENE_USAGE_WITHOUT_APP = 0x02;
            public const byte POINT_US_SCENE_BANK_DECISION = 0x03;
        }

        public static class InfoType
        {
            public const byte REQ_KOKTENSIZKULLANIM = 0x01;
        }

        public static class ApprovalRequest
        {
            public const byte APPROVAL_ACCEPTED = 0x01;
        }
    }
}
