/*
 * Holds the numeric codes a fiscal printer exchanges with the application, grouped by name prefix:
 * stations, currencies, countries, document types, error levels, printer states, receipt types,
 * message types, data and totals selectors, adjustment types, status updates and extended errors.
 * It also turns an extended error code into English text. Only GetExtendedErrorText has logic;
 * everything else is a compile-time constant, so callers compare results against these names
 * instead of bare numbers. Numbers repeat across groups, so a value's meaning depends on which
 * property, parameter or result it came from.
 */
using System;

namespace MelriVik.NAV.Opos
{
    /// <summary>
    /// The class is not static, yet no member needs an instance: every member is either const or
    /// static.
    /// </summary>
    public class OPOSFiscalPrinter
    {
        /// <summary>
        /// JOURNAL (1) and RECEIPT (2) are distinct bits, so JOURNAL_RECEIPT is their sum, 1 + 2 =
        /// 3, naming both stations at once. SLIP takes the next bit, 4.
        /// </summary>
        public const Int64 FPTR_S_JOURNAL = 1;
        public const Int64 FPTR_S_RECEIPT = 2;
        public const Int64 FPTR_S_SLIP = 4;
        public const Int64 FPTR_S_JOURNAL_RECEIPT = 3;

        /// <summary>
        /// Currency codes run from 1 to 13 without gaps, then jump to 200 for OTHER. A range check
        /// of 1–13 alone would therefore reject OTHER.
        /// </summary>
        public const Int64 FPTR_AC_BRC = 1;
        public const Int64 FPTR_AC_BGL = 2;
        public const Int64 FPTR_AC_EUR = 3;
        public const Int64 FPTR_AC_GRD = 4;
        public const Int64 FPTR_AC_HUF = 5;
        public const Int64 FPTR_AC_ITL = 6;
        public const Int64 FPTR_AC_PLZ = 7;
        public const Int64 FPTR_AC_ROL = 8;
        public const Int64 FPTR_AC_RUR = 9;
        public const Int64 FPTR_AC_TRL = 10;
        public const Int64 FPTR_AC_CZK = 11;
        public const Int64 FPTR_AC_UAH = 12;
        public const Int64 FPTR_AC_SEK = 13;
        public const Int64 FPTR_AC_OTHER = 200;

        public const Int64 FPTR_CID_FIRST = 1;
        public const Int64 FPTR_CID_SECOND = 2;
        public const Int64 FPTR_CID_SINGLE = 3;

        /// <summary>
        /// Country codes are single bits (1, 2, 4 … 2048, then OTHER at 2^30 = 1073741824), so
        /// several countries fit in one value and are tested with a bitwise AND. For example, ITALY
        /// | POLAND = 8 | 16 = 24, and 24 &amp; FPTR_CC_POLAND is non-zero.
        /// </summary>
        public const Int64 FPTR_CC_BRAZIL = 1;
        public const Int64 FPTR_CC_GREECE = 2;
        public const Int64 FPTR_CC_HUNGARY = 4;
        public const Int64 FPTR_CC_ITALY = 8;
        public const Int64 FPTR_CC_POLAND = 16;
        public const Int64 FPTR_CC_TURKEY = 32;
        public const Int64 FPTR_CC_RUSSIA = 64;
        public const Int64 FPTR_CC_BULGARIA = 128;
        public const Int64 FPTR_CC_ROMANIA = 256;
        public const Int64 FPTR_CC_CZECH_REPUBLIC = 512;
        public const Int64 FPTR_CC_UKRAINE = 1024;
        public const Int64 FPTR_CC_SWEDEN = 2048;
        public const Int64 FPTR_CC_OTHER = 1073741824;

        /// <summary>
        /// From here on each group restarts at 1. Equal numbers in different groups, such as
        /// FPTR_DT_CONF and FPTR_EL_NONE (both 1), mean different things.
        /// </summary>
        public const Int64 FPTR_DT_CONF = 1;
        public const Int64 FPTR_DT_EOD = 2;
        public const Int64 FPTR_DT_RESET = 3;
        public const Int64 FPTR_DT_RTC = 4;
        public const Int64 FPTR_DT_VAT = 5;
        public const Int64 FPTR_DT_START = 6;

        /// <summary>
        /// No FPTR_ group in this class uses 0, so a reading of zero matches none of these names.
        /// </summary>
        public const Int64 FPTR_EL_NONE = 1;
        public const Int64 FPTR_EL_RECOVERABLE = 2;
        public const Int64 FPTR_EL_FATAL = 3;
        public const Int64 FPTR_EL_BLOCKED = 4;

        /// <summary>
        /// Printer states 1–10 are consecutive values, not bit flags, so compare them for equality
        /// rather than masking them.
        /// </summary>
        public const Int64 FPTR_PS_MONITOR = 1;
        public const Int64 FPTR_PS_FISCAL_RECEIPT = 2;
        public const Int64 FPTR_PS_FISCAL_RECEIPT_TOTAL = 3;
        public const Int64 FPTR_PS_FISCAL_RECEIPT_ENDING = 4;
        public const Int64 FPTR_PS_FISCAL_DOCUMENT = 5;
        public const Int64 FPTR_PS_FIXED_OUTPUT = 6;
        public const Int64 FPTR_PS_ITEM_LIST = 7;
        public const Int64 FPTR_PS_LOCKED = 8;
        public const Int64 FPTR_PS_NONFISCAL = 9;
        public const Int64 FPTR_PS_REPORT = 10;

        public const Int64 FPTR_RS_RECEIPT = 1;
        public const Int64 FPTR_RS_SLIP = 2;

        /// <summary>
        /// Receipt types 1–7 share the FPTR_RT_ prefix with ORDINAL, DATE and EOD_ORDINAL further
        /// down, which reuse 1–3. FPTR_RT_CASH_IN and FPTR_RT_ORDINAL are therefore both 1, and
        /// only the call they are passed to tells them apart.
        /// </summary>
        public const Int64 FPTR_RT_CASH_IN = 1;
        public const Int64 FPTR_RT_CASH_OUT = 2;
        public const Int64 FPTR_RT_GENERIC = 3;
        public const Int64 FPTR_RT_SALES = 4;
        public const Int64 FPTR_RT_SERVICE = 5;
        public const Int64 FPTR_RT_SIMPLE_INVOICE = 6;
        public const Int64 FPTR_RT_REFUND = 7;

        /// <summary>
        /// Message types 1–50 follow the listed order, but each number is written out explicitly.
        /// Reordering these lines or inserting a new name therefore changes no existing value.
        /// </summary>
        public const Int64 FPTR_MT_ADVANCE = 1;
        public const Int64 FPTR_MT_ADVANCE_PAID = 2;
        public const Int64 FPTR_MT_AMOUNT_TO_BE_PAID = 3;
        public const Int64 FPTR_MT_AMOUNT_TO_BE_PAID_BACK = 4;
        public const Int64 FPTR_MT_CARD = 5;
        public const Int64 FPTR_MT_CARD_NUMBER = 6;
        public const Int64 FPTR_MT_CARD_TYPE = 7;
        public const Int64 FPTR_MT_CASH = 8;
        public const Int64 FPTR_MT_CASHIER = 9;
        public const Int64 FPTR_MT_CASH_REGISTER_NUMBER = 10;
        public const Int64 FPTR_MT_CHANGE = 11;
        public const Int64 FPTR_MT_CHEQUE = 12;
        public const Int64 FPTR_MT_CLIENT_NUMBER = 13;
        public const Int64 FPTR_MT_CLIENT_SIGNATURE = 14;
        public const Int64 FPTR_MT_COUNTER_STATE = 15;
        public const Int64 FPTR_MT_CREDIT_CARD = 16;
        public const Int64 FPTR_MT_CURRENCY = 17;
        public const Int64 FPTR_MT_CURRENCY_VALUE = 18;
        public const Int64 FPTR_MT_DEPOSIT = 19;
        public const Int64 FPTR_MT_DEPOSIT_RETURNED = 20;
        public const Int64 FPTR_MT_DOT_LINE = 21;
        public const Int64 FPTR_MT_DRIVER_NUMB = 22;
        public const Int64 FPTR_MT_EMPTY_LINE = 23;
        public const Int64 FPTR_MT_FREE_TEXT = 24;
        public const Int64 FPTR_MT_FREE_TEXT_WITH_DAY_LIMIT = 25;
        public const Int64 FPTR_MT_GIVEN_DISCOUNT = 26;
        public const Int64 FPTR_MT_LOCAL_CREDIT = 27;
        public const Int64 FPTR_MT_MILEAGE_KM = 28;
        public const Int64 FPTR_MT_NOTE = 29;
        public const Int64 FPTR_MT_PAID = 30;
        public const Int64 FPTR_MT_PAY_IN = 31;
        public const Int64 FPTR_MT_POINT_GRANTED = 32;
        public const Int64 FPTR_MT_POINTS_BONUS = 33;
        public const Int64 FPTR_MT_POINTS_RECEIPT = 34;
        public const Int64 FPTR_MT_POINTS_TOTAL = 35;
        public const Int64 FPTR_MT_PROFITED = 36;
        public const Int64 FPTR_MT_RATE = 37;
        public const Int64 FPTR_MT_REGISTER_NUMB = 38;
        public const Int64 FPTR_MT_SHIFT_NUMBER = 39;
        public const Int64 FPTR_MT_STATE_OF_AN_ACCOUNT = 40;
        public const Int64 FPTR_MT_SUBSCRIPTION = 41;
        public const Int64 FPTR_MT_TABLE = 42;
        public const Int64 FPTR_MT_THANK_YOU_FOR_LOYALTY = 43;
        public const Int64 FPTR_MT_TRANSACTION_NUMB = 44;
        public const Int64 FPTR_MT_VALID_TO = 45;
        public const Int64 FPTR_MT_VOUCHER = 46;
        public const Int64 FPTR_MT_VOUCHER_PAID = 47;
        public const Int64 FPTR_MT_VOUCHER_VALUE = 48;
        public const Int64 FPTR_MT_WITH_DISCOUNT = 49;
        public const Int64 FPTR_MT_WITHOUT_UPLIFT = 50;

        public const Int64 FPTR_SS_FULL_LENGTH = 1;
        public const Int64 FPTR_SS_VALIDATION = 2;

        public const Int64 FPTR_TT_DOCUMENT = 1;
        public const Int64 FPTR_TT_DAY = 2;
        public const Int64 FPTR_TT_RECEIPT = 3;
        public const Int64 FPTR_TT_GRAND = 4;

        /// <summary>
        /// These two selectors are declared out of numeric order. Together with the next block they
        /// cover each value from 1 to 28 exactly once: FIRMWARE 10 and PRINTER_ID 9 here, with
        /// RESTART 11 and Z_REPORT 7 filling the remaining gaps below. No two data selectors
        /// collide.
        /// </summary>
        public const Int64 FPTR_GD_FIRMWARE = 10;
        public const Int64 FPTR_GD_PRINTER_ID = 9;

        public const Int64 FPTR_GD_CURRENT_TOTAL = 1;
        public const Int64 FPTR_GD_DAILY_TOTAL = 2;
        public const Int64 FPTR_GD_GRAND_TOTAL = 8;
        public const Int64 FPTR_GD_MID_VOID = 6;
        public const Int64 FPTR_GD_NOT_PAID = 5;
        public const Int64 FPTR_GD_RECEIPT_NUMBER = 3;
        public const Int64 FPTR_GD_REFUND = 4;
        public const Int64 FPTR_GD_REFUND_VOID = 12;
        public const Int64 FPTR_GD_NUMB_CONFIG_BLOCK = 13;
        public const Int64 FPTR_GD_NUMB_CURRENCY_BLOCK = 14;
        public const Int64 FPTR_GD_NUMB_HDR_BLOCK = 15;
        public const Int64 FPTR_GD_NUMB_RESET_BLOCK = 16;
        public const Int64 FPTR_GD_NUMB_VAT_BLOCK = 17;
        public const Int64 FPTR_GD_FISCAL_DOC = 18;
        public const Int64 FPTR_GD_FISCAL_DOC_VOID = 19;
        public const Int64 FPTR_GD_FISCAL_REC = 20;
        public const Int64 FPTR_GD_FISCAL_REC_VOID = 21;
        public const Int64 FPTR_GD_NONFISCAL_DOC = 22;
        public const Int64 FPTR_GD_NONFISCAL_DOC_VOID = 23;
        public const Int64 FPTR_GD_NONFISCAL_REC = 24;
        public const Int64 FPTR_GD_RESTART = 11;
        public const Int64 FPTR_GD_SIMP_INVOICE = 25;
        public const Int64 FPTR_GD_Z_REPORT = 7;
        public const Int64 FPTR_GD_TENDER = 26;
        public const Int64 FPTR_GD_LINECOUNT = 27;
        public const Int64 FPTR_GD_DESCRIPTION_LENGTH = 28;

        /// <summary>
        /// Payment descriptors are numbered 1–22 in the order listed.
        /// </summary>
        public const Int64 FPTR_PDL_CASH = 1;
        public const Int64 FPTR_PDL_CHEQUE = 2;
        public const Int64 FPTR_PDL_CHITTY = 3;
        public const Int64 FPTR_PDL_COUPON = 4;
        public const Int64 FPTR_PDL_CURRENCY = 5;
        public const Int64 FPTR_PDL_DRIVEN_OFF = 6;
        public const Int64 FPTR_PDL_EFT_IMPRINTER = 7;
        public const Int64 FPTR_PDL_EFT_TERMINAL = 8;
        public const Int64 FPTR_PDL_TERMINAL_IMPRINTER = 9;
        public const Int64 FPTR_PDL_FREE_GIFT = 10;
        public const Int64 FPTR_PDL_GIRO = 11;
        public const Int64 FPTR_PDL_HOME = 12;
        public const Int64 FPTR_PDL_IMPRINTER_WITH_ISSUER = 13;
        public const Int64 FPTR_PDL_LOCAL_ACCOUNT = 14;
        public const Int64 FPTR_PDL_LOCAL_ACCOUNT_CARD = 15;
        public const Int64 FPTR_PDL_PAY_CARD = 16;
        public const Int64 FPTR_PDL_PAY_CARD_MANUAL = 17;
        public const Int64 FPTR_PDL_PREPAY = 18;
        public const Int64 FPTR_PDL_PUMP_TEST = 19;
        public const Int64 FPTR_PDL_SHORT_CREDIT = 20;
        public const Int64 FPTR_PDL_STAFF = 21;
        public const Int64 FPTR_PDL_VOUCHER = 22;

        /// <summary>
        /// The next three groups, LC 1–15, DL 1–12 and GT 1–17, each restart at 1, so a number
        /// alone does not identify which group it belongs to.
        /// </summary>
        public const Int64 FPTR_LC_ITEM = 1;
        public const Int64 FPTR_LC_ITEM_VOID = 2;
        public const Int64 FPTR_LC_DISCOUNT = 3;
        public const Int64 FPTR_LC_DISCOUNT_VOID = 4;
        public const Int64 FPTR_LC_SURCHARGE = 5;
        public const Int64 FPTR_LC_SURCHARGE_VOID = 6;
        public const Int64 FPTR_LC_REFUND = 7;
        public const Int64 FPTR_LC_REFUND_VOID = 8;
        public const Int64 FPTR_LC_SUBTOTAL_DISCOUNT = 9;
        public const Int64 FPTR_LC_SUBTOTAL_DISCOUNT_VOID = 10;
        public const Int64 FPTR_LC_SUBTOTAL_SURCHARGE = 11;
        public const Int64 FPTR_LC_SUBTOTAL_SURCHARGE_VOID = 12;
        public const Int64 FPTR_LC_COMMENT = 13;
        public const Int64 FPTR_LC_SUBTOTAL = 14;
        public const Int64 FPTR_LC_TOTAL = 15;

        public const Int64 FPTR_DL_ITEM = 1;
        public const Int64 FPTR_DL_ITEM_ADJUSTMENT = 2;
        public const Int64 FPTR_DL_ITEM_FUEL = 3;
        public const Int64 FPTR_DL_ITEM_FUEL_VOID = 4;
        public const Int64 FPTR_DL_NOT_PAID = 5;
        public const Int64 FPTR_DL_PACKAGE_ADJUSTMENT = 6;
        public const Int64 FPTR_DL_REFUND = 7;
        public const Int64 FPTR_DL_REFUND_VOID = 8;
        public const Int64 FPTR_DL_SUBTOTAL_ADJUSTMENT = 9;
        public const Int64 FPTR_DL_TOTAL = 10;
        public const Int64 FPTR_DL_VOID = 11;
        public const Int64 FPTR_DL_VOID_ITEM = 12;

        public const Int64 FPTR_GT_GROSS = 1;
        public const Int64 FPTR_GT_NET = 2;
        public const Int64 FPTR_GT_DISCOUNT = 3;
        public const Int64 FPTR_GT_DISCOUNT_VOID = 4;
        public const Int64 FPTR_GT_ITEM = 5;
        public const Int64 FPTR_GT_ITEM_VOID = 6;
        public const Int64 FPTR_GT_NOT_PAID = 7;
        public const Int64 FPTR_GT_REFUND = 8;
        public const Int64 FPTR_GT_REFUND_VOID = 9;
        public const Int64 FPTR_GT_SUBTOTAL_DISCOUNT = 10;
        public const Int64 FPTR_GT_SUBTOTAL_DISCOUNT_VOID = 11;
        public const Int64 FPTR_GT_SUBTOTAL_SURCHARGES = 12;
        public const Int64 FPTR_GT_SUBTOTAL_SURCHARGES_VOID = 13;
        public const Int64 FPTR_GT_SURCHARGE = 14;
        public const Int64 FPTR_GT_SURCHARGE_VOID = 15;
        public const Int64 FPTR_GT_VAT = 16;
        public const Int64 FPTR_GT_VAT_CATEGORY = 17;

        public const Int64 FPTR_AT_AMOUNT_DISCOUNT = 1;
        public const Int64 FPTR_AT_AMOUNT_SURCHARGE = 2;
        public const Int64 FPTR_AT_PERCENTAGE_DISCOUNT = 3;
        public const Int64 FPTR_AT_PERCENTAGE_SURCHARGE = 4;
        public const Int64 FPTR_AT_COUPON_AMOUNT_DISCOUNT = 5;
        public const Int64 FPTR_AT_COUPON_PERCENTAGE_DISCOUNT = 6;

        public const Int64 FPTR_RT_ORDINAL = 1;
        public const Int64 FPTR_RT_DATE = 2;
        public const Int64 FPTR_RT_EOD_ORDINAL = 3;

        /// <summary>
        /// FPTR_SC_EURO is the only value in its group.
        /// </summary>
        public const Int64 FPTR_SC_EURO = 1;

        /// <summary>
        /// Status-update codes are not contiguous: cover codes use 11–12 and 60–65, paper codes use
        /// 21–29, and IDLE is 1001. Each must be matched individually rather than by range. Each
        /// cover code comes as an OPEN/OK pair, and each station's paper codes as an
        /// EMPTY/NEAREMPTY/PAPEROK triple.
        /// </summary>
        public const Int64 FPTR_SUE_COVER_OPEN = 11;
        public const Int64 FPTR_SUE_COVER_OK = 12;
        public const Int64 FPTR_SUE_JRN_COVER_OPEN = 60;
        public const Int64 FPTR_SUE_JRN_COVER_OK = 61;
        public const Int64 FPTR_SUE_REC_COVER_OPEN = 62;
        public const Int64 FPTR_SUE_REC_COVER_OK = 63;
        public const Int64 FPTR_SUE_SLP_COVER_OPEN = 64;
        public const Int64 FPTR_SUE_SLP_COVER_OK = 65;
        public const Int64 FPTR_SUE_JRN_EMPTY = 21;
        public const Int64 FPTR_SUE_JRN_NEAREMPTY = 22;
        public const Int64 FPTR_SUE_JRN_PAPEROK = 23;
        public const Int64 FPTR_SUE_REC_EMPTY = 24;
        public const Int64 FPTR_SUE_REC_NEAREMPTY = 25;
        public const Int64 FPTR_SUE_REC_PAPEROK = 26;
        public const Int64 FPTR_SUE_SLP_EMPTY = 27;
        public const Int64 FPTR_SUE_SLP_NEAREMPTY = 28;
        public const Int64 FPTR_SUE_SLP_PAPEROK = 29;
        public const Int64 FPTR_SUE_IDLE = 1001;

        /// <summary>
        /// Extended error codes are consecutive from 201 to 224, above the ranges used by the
        /// groups before them. GetExtendedErrorText below turns them into text.
        /// </summary>
        public const Int64 OPOS_EFPTR_COVER_OPEN = 201;
        public const Int64 OPOS_EFPTR_JRN_EMPTY = 202;
        public const Int64 OPOS_EFPTR_REC_EMPTY = 203;
        public const Int64 OPOS_EFPTR_SLP_EMPTY = 204;
        public const Int64 OPOS_EFPTR_SLP_FORM = 205;
        public const Int64 OPOS_EFPTR_MISSING_DEVICES = 206;
        public const Int64 OPOS_EFPTR_WRONG_STATE = 207;
        public const Int64 OPOS_EFPTR_TECHNICAL_ASSISTANCE = 208;
        public const Int64 OPOS_EFPTR_CLOCK_ERROR = 209;
        public const Int64 OPOS_EFPTR_FISCAL_MEMORY_FULL = 210;
        public const Int64 OPOS_EFPTR_FISCAL_MEMORY_DISCONNECTED = 211;
        public const Int64 OPOS_EFPTR_FISCAL_TOTALS_ERROR = 212;
        public const Int64 OPOS_EFPTR_BAD_ITEM_QUANTITY = 213;
        public const Int64 OPOS_EFPTR_BAD_ITEM_AMOUNT = 214;
        public const Int64 OPOS_EFPTR_BAD_ITEM_DESCRIPTION = 215;
        public const Int64 OPOS_EFPTR_RECEIPT_TOTAL_OVERFLOW = 216;
        public const Int64 OPOS_EFPTR_BAD_VAT = 217;
        public const Int64 OPOS_EFPTR_BAD_PRICE = 218;
        public const Int64 OPOS_EFPTR_BAD_DATE = 219;
        public const Int64 OPOS_EFPTR_NEGATIVE_TOTAL = 220;
        public const Int64 OPOS_EFPTR_WORD_NOT_ALLOWED = 221;
        public const Int64 OPOS_EFPTR_BAD_LENGTH = 222;
        public const Int64 OPOS_EFPTR_MISSING_SET_CURRENCY = 223;
        public const Int64 OPOS_EFPTR_DAY_END_REQUIRED = 224;

        /// <summary>
        /// Tests the code against the OPOS_EFPTR_ constants one after another and returns the text
        /// of the first match. The int argument is widened to long for each comparison, so every
        /// int is accepted. Because the constants are all distinct, the order of the tests does not
        /// affect the result; any code without a matching branch falls through to the generic
        /// message at the end.
        /// </summary>
        public static string GetExtendedErrorText(int errorNoExtended)
        {
            if (errorNoExtended == OPOS_EFPTR_COVER_OPEN)
                return "Printer cover is open.";
            if (errorNoExtended == OPOS_EFPTR_JRN_EMPTY)
                return "Printer journal station is out of paper.";
            if (errorNoExtended == OPOS_EFPTR_REC_EMPTY)
                return "Printer receipt station is out of paper.";
            if (errorNoExtended == OPOS_EFPTR_SLP_EMPTY)
                return "A form is not present in the Printer.";
            if (errorNoExtended == OPOS_EFPTR_SLP_FORM)
                return "A form is still present in the Printer.";
            if (errorNoExtended == OPOS_EFPTR_WRONG_STATE)
                return "The requested method cannot be executed in the Fiscal Printer's current state.";
            if (errorNoExtended == OPOS_EFPTR_TECHNICAL_ASSISTANCE)
                return "Fiscal Printer encountered a severe error condition. Please call for assistance.";
            if (errorNoExtended == OPOS_EFPTR_CLOCK_ERROR)
                return "Fiscal Printer's clock has failed.";
            if (errorNoExtended == OPOS_EFPTR_FISCAL_MEMORY_FULL)
                return "Fiscal Printer's memory is full.";
            if (errorNoExtended == OPOS_EFPTR_FISCAL_MEMORY_DISCONNECTED)
                return "Fiscal Printer's memory has been disconnected.";
            if (errorNoExtended == OPOS_EFPTR_FISCAL_TOTALS_ERROR)
                return "Grand Total in working memory does not match the one in the EPROM.";
            if (errorNoExtended == OPOS_EFPTR_BAD_ITEM_QUANTITY)
                return "Quantity parameter is invalid.";
            if (errorNoExtended == OPOS_EFPTR_BAD_ITEM_AMOUNT)
                return "Amount parameter is invalid.";
            if (errorNoExtended == OPOS_EFPTR_BAD_ITEM_DESCRIPTION)
                return "Description parameter is to long, contains illegal characters or contains the reserved word.";
            if (errorNoExtended == OPOS_EFPTR_RECEIPT_TOTAL_OVERFLOW)
                return "Receipt total has overflowed";
            if (errorNoExtended == OPOS_EFPTR_BAD_VAT)
                return "Vat parameter is invalid.";
            if (errorNoExtended == OPOS_EFPTR_BAD_PRICE)
                return "Price parameter is invalid.";
            if (errorNoExtended == OPOS_EFPTR_BAD_DATE)
                return "Date parameter is invalid.";
            if (errorNoExtended == OPOS_EFPTR_WORD_NOT_ALLOWED)
                return "Description contains a reserved word.";
            if (errorNoExtended == OPOS_EFPTR_NEGATIVE_TOTAL)
                return "Fiscal Printer's computed Total or SubTotal is less than zero.";
            if (errorNoExtended == OPOS_EFPTR_MISSING_DEVICES)
                return "Fiscal Printer is missing required Devices (cash drawer, line display or other).";
            if (errorNoExtended == OPOS_EFPTR_MISSING_SET_CURRENCY)
                return "Fiscal Printer is expecting activation of a new Currency.";
            if (errorNoExtended == OPOS_EFPTR_DAY_END_REQUIRED)
                return "Completion of the Fiscal Day is required (PrintZReport).";
            // The fallback keeps the number visible: 300 gives "Unknown Extended Error (300)", and
            // -1 gives "Unknown Extended Error (-1)".
            return "Unknown Extended Error (" + errorNoExtended.ToString() + ")";
        }
    }
}
