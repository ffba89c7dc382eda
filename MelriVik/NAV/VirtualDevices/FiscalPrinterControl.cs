/*
 * Emulates a fiscal receipt printer on a Windows Forms control. Receipts are rendered as text
 * lines into receipt and slip panels through the shared PrinterFunctions.Instance. Calls drive a
 * PrinterState machine: BeginFiscalReceipt leaves monitor state, and item, adjustment, refund and
 * subtotal calls need the open receipt. PrintRecTotal moves to total or ending state as payments
 * arrive, and EndFiscalReceipt returns to monitor. Amounts arrive scaled by 10^4 and collect in a
 * receipt totalizer, which is folded into the day totalizer when a receipt ends and into the grand
 * totalizer by a Z report. Failures return false after SetResult records OPOS result codes and an
 * error text, and setup calls are refused once the day is open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.ServiceModel;
using System.Windows.Forms;
using System.Xml.Serialization;
using MelriVik.NAV.Opos;

namespace MelriVik.NAV.VirtualDevices
{
    /// <summary>
    /// Fields used here but not declared here, such as m_stationMap, m_flowLayout, m_lastAction,
    /// m_lastError and the last result codes, belong to the PrinterControl base.
    /// </summary>
    public class FiscalPrinterControl : PrinterControl, IFiscalPrinter
    {
        /// <summary>
        /// Raised for each status message that passes through PrinterDataEvent, before the same
        /// text is pushed to the WCF callback channel.
        /// </summary>
        public event EventHandler<PrinterEventArgs> OnDataEvent;

        /// <summary>
        /// Sends a status message to local subscribers and to the remote client. The callback
        /// channel is captured lazily the first time this runs inside a WCF operation. Outside one,
        /// OperationContext.Current is null, so only the local event fires. Once captured, the same
        /// channel is reused for every later message, including calls made outside any operation.
        /// </summary>
        private void PrinterDataEvent(string message)
        {
            if (printer_callback == null)
            {
                OperationContext operationContext = OperationContext.Current;
                if (operationContext != null)
                    printer_callback = operationContext.GetCallbackChannel<MelriVik.NAV.Opos.IPrinterCallback>();
            }

            // The null test keeps a call with no attached handler from throwing a
            // NullReferenceException.
            if (OnDataEvent != null)
                OnDataEvent(this, new PrinterEventArgs(message));

            if (printer_callback != null)
                printer_callback.OnDataEvent(message);
        }

        /// <summary>
        /// Cached duplex callback. It stays null until PrinterDataEvent first runs while
        /// OperationContext.Current is set.
        /// </summary>
        private IPrinterCallback printer_callback;

        // Result codes
        private const int OPOS_SUCCESS = 0;
        private const int OPOS_E_ILLEGAL = 106;
        private const int OPOS_E_EXTENDED = 114;

        // Extended result codes
        private const int EFPTR_WRONG_STATE = 207;
        private const int EFPTR_BAD_ITEM_QUANTITY = 213;
        private const int EFPTR_BAD_ITEM_AMOUNT = 214;
        private const int EFPTR_BAD_ITEM_DESCRIPTION = 215;
        private const int EFPTR_BAD_VAT = 217;
        private const int EFPTR_BAD_PRICE = 218;
        private const int EFPTR_NEGATIVE_TOTAL = 220;
        private const int EFPTR_MISSING_SET_CURRENCY = 223;

        // Printer states
        private const int PS_MONITOR = 1;
        /// <summary>
        /// States move from MONITOR to FISCAL_RECEIPT in BeginFiscalReceipt. They go to TOTAL on a
        /// zero or partial payment, and to ENDING on full payment or a failed total check.
        /// EndFiscalReceipt brings them back to MONITOR. NONFISCAL is entered from MONITOR and left
        /// back to it.
        /// </summary>
        private const int PS_FISCAL_RECEIPT = 2;
        private const int PS_FISCAL_RECEIPT_TOTAL = 3;
        private const int PS_FISCAL_RECEIPT_ENDING = 4;
        private const int PS_NONFISCAL = 9;

        // Fiscal receipt stations
        private const int RS_RECEIPT = 1;
        /// <summary>
        /// FiscalReceiptStation accepts these RS_ values. FiscalReceiptStationMap translates them
        /// to the RECEIPT_STATION and SLIP_STATION keys of m_stationMap.
        /// </summary>
        private const int RS_SLIP = 2;

        // Fiscal receipt types
        private const int RT_CASH_IN = 1;
        /// <summary>
        /// Only RT_SALES prints the VAT summary and TOTAL block and adds cash payments to the
        /// drawer. RT_CASH_IN and RT_CASH_OUT are the only types PrintRecCash accepts.
        /// </summary>
        private const int RT_CASH_OUT = 2;
        private const int RT_GENERIC = 3;
        private const int RT_SALES = 4;
        private const int RT_SERVICE = 5;
        private const int RT_SIMPLE_INVOICE = 6;
        private const int RT_REFUND = 7;

        // Adjustment types
        private const int AT_AMOUNT_DISCOUNT = 1;
        /// <summary>
        /// Values 1, 3, 5 and 6 are discounts and print negative. Values 2 and 4 are surcharges.
        /// Values 3, 4 and 6 are read as percentages.
        /// </summary>
        private const int AT_AMOUNT_SURCHARGE = 2;
        private const int AT_PERCENTAGE_DISCOUNT = 3;
        private const int AT_PERCENTAGE_SURCHARGE = 4;
        private const int AT_COUPON_AMOUNT_DISCOUNT = 5;
        private const int AT_COUPON_PERCENTAGE_DISCOUNT = 6;

        // Totalizer types
        private const int TT_DOCUMENT = 1;
        /// <summary>
        /// TotalizerType chooses among these in GetTotalizer. TT_RECEIPT, TT_DAY and TT_GRAND map
        /// to TotalizerReceipt, TotalizerDay and TotalizerGrand.
        /// </summary>
        private const int TT_DAY = 2;
        private const int TT_RECEIPT = 3;
        private const int TT_GRAND = 4;

        // Totalizer data items
        private const int GT_GROSS = 1;
        /// <summary>
        /// GT_ values are the optArgs codes GetTotalizer maps one-to-one onto Totalizers members.
        /// </summary>
        private const int GT_NET = 2;
        private const int GT_DISCOUNT = 3;
        private const int GT_DISCOUNT_VOID = 4;
        private const int GT_ITEM = 5;
        private const int GT_ITEM_VOID = 6;
        private const int GT_NOT_PAID = 7;
        private const int GT_REFUND = 8;
        private const int GT_REFUND_VOID = 9;
        private const int GT_SUBTOTAL_DISCOUNT = 10;
        private const int GT_SUBTOTAL_DISCOUNT_VOID = 11;
        private const int GT_SUBTOTAL_SURCHARGE = 12;
        private const int GT_SUBTOTAL_SURCHARGE_VOID = 13;
        private const int GT_SURCHARGE = 14;
        private const int GT_SURCHARGE_VOID = 15;
        private const int GT_VAT = 16;
        private const int GT_VAT_CATEGORY = 17;

        /// <summary>
        /// Marks that SetCurrency has not been called yet. BeginFiscalReceipt refuses to open a
        /// receipt while ActualCurrency still equals this.
        /// </summary>
        private const int CURRENCY_NONE = 0;

        /// <summary>
        /// Totals of the receipt in progress. BeginFiscalReceipt, EndFiscalReceipt and ResetPrinter
        /// each replace it with a fresh instance.
        /// </summary>
        private Totalizers TotalizerReceipt { get; set; }
        /// <summary>
        /// Day totals. Each non-training receipt is added to them in EndFiscalReceipt, and a Z
        /// report replaces them with an empty instance.
        /// </summary>
        private Totalizers TotalizerDay { get; set; }
        /// <summary>
        /// Grand totals. The shown code only ever adds to them, by folding in the day totals at
        /// each Z report.
        /// </summary>
        private Totalizers TotalizerGrand { get; set; }
        /// <summary>
        /// FiscalRec is incremented once per receipt ended outside training mode.
        /// </summary>
        private Counters Counters { get; set; }
        /// <summary>
        /// LEFT_WIDTH plus RIGHT_WIDTH is 40, the same as RECEIPT_WIDTH, so one Justify line fills
        /// one receipt line. Adjustment descriptions are limited to LEFT_WIDTH because they print
        /// in the left column.
        /// </summary>
        private int LEFT_WIDTH = 20;
        private int RIGHT_WIDTH = 20;
        /// <summary>
        /// Both adjustment methods reject any adjustmentType outside this array with
        /// OPOS_E_ILLEGAL, before the printer state is checked.
        /// </summary>
        private long[] AVAILABLE_ADJUSTMENT_TYPES = new long[] { AT_AMOUNT_DISCOUNT, AT_AMOUNT_SURCHARGE, AT_PERCENTAGE_DISCOUNT, AT_PERCENTAGE_SURCHARGE, AT_COUPON_AMOUNT_DISCOUNT, AT_COUPON_PERCENTAGE_DISCOUNT };
        /// <summary>
        /// Membership picks the sign. A listed type is recorded as a discount and printed with sign
        /// -1. Anything else is a surcharge with sign +1.
        /// </summary>
        private long[] ADJUSTMENT_DISCOUNT = new long[] { AT_AMOUNT_DISCOUNT, AT_PERCENTAGE_DISCOUNT, AT_COUPON_AMOUNT_DISCOUNT, AT_COUPON_PERCENTAGE_DISCOUNT };
        /// <summary>
        /// Membership means the amount is taken as a percentage of a base price rather than as a
        /// money amount.
        /// </summary>
        private long[] ADJUSTMENT_PERCENT = new long[] { AT_PERCENTAGE_DISCOUNT, AT_PERCENTAGE_SURCHARGE, AT_COUPON_PERCENTAGE_DISCOUNT };
        /// <summary>
        /// Only payment descriptions in this list add the payment into m_cash, the drawer figure
        /// printed on X and Z reports.
        /// </summary>
        private string[] PAYMENTLINES_CASH = new string[] { PaymentLineType.Cash };
        /// <summary>
        /// Its keys, joined by commas, form PredefinedPaymentLines.
        /// </summary>
        private Dictionary<string, string> m_paymentLineStrings = new Dictionary<string, string>
        {
        {PaymentLineType.Cash, "Cash"},
        {PaymentLineType.Coupons, "Coupons"},
        {PaymentLineType.MemberCardPayment, "Member Card Payment"},
        {PaymentLineType.SpecialOrderDeposit, "Special Order Deposit"},
        {PaymentLineType.Check, "Check"},
        {PaymentLineType.Cards, "Cards"},
        {PaymentLineType.CustomerAccount, "Customer Account"},
        {PaymentLineType.Currency, "Currency"},
        {PaymentLineType.Voucher, "Voucher"},
        {PaymentLineType.GiftCard, "Gift Card"}
        };
        /// <summary>
        /// Maps a VAT id to its rate as a fraction. SetVatValue divides by 100, so "25" is stored
        /// as 0.25. Items and refunds are rejected for any vatInfo missing from this table.
        /// </summary>
        private Dictionary<int, decimal> m_vatTable = new Dictionary<int, decimal>();
        /// <summary>
        /// Printed right-justified on its own line under the date line at EndFiscalReceipt, and
        /// only when not empty.
        /// </summary>
        private String m_cashierId = "";
        /// <summary>
        /// Printed in the right column of the date and time line at EndFiscalReceipt.
        /// </summary>
        private String m_posId = "";
        /// <summary>
        /// Maps a line number to the pair text and double-width flag; the flag is stored as "True"
        /// or "False". SetTrailerLine fills numbers 1 to NumTrailerLines. Numbers never set are
        /// skipped when printing.
        /// </summary>
        private Dictionary<int, string[]> m_trailerLines = new Dictionary<int, string[]>();
        /// <summary>
        /// Same layout as m_trailerLines, filled by SetHeaderLine and read by BeginFiscalReceipt.
        /// </summary>
        private Dictionary<int, string[]> m_headerLines = new Dictionary<int, string[]>();

        /// <summary>
        /// The constructor hands this object a reference to the control.
        /// </summary>
        private IFiscalPrinterImpl m_implClass = new FiscalPrinterImpl();

        /// <summary>
        /// Keys of m_stationMap and the station numbers the PrintNormal overloads take. Only
        /// RECEIPT_STATION gets the left margin in the font overload.
        /// </summary>
        private const int RECEIPT_STATION = 2;
        private const int SLIP_STATION = 4;
        /// <summary>
        /// Holds an RS_ value, not a map key. FiscalReceiptStationMap does the translation.
        /// </summary>
        private int m_fiscalReceiptStation = RS_RECEIPT;
        /// <summary>
        /// Shared limit for item and refund descriptions, messages, header and trailer text, and
        /// the width of the report rule lines.
        /// </summary>
        private const int RECEIPT_WIDTH = 40;

        /// <summary>
        /// Starts as a sales receipt. It can only change in monitor state, through the
        /// FiscalReceiptType setter.
        /// </summary>
        private int m_fiscalReceiptType = RT_SALES;

        /// <summary>
        /// Indexed by VAT id: id 0 gives "0", id 1 gives "A", up to id 7 giving "G". A VAT id of 8
        /// or more is outside the list, and the indexer throws.
        /// </summary>
        private List<String> m_vatLetters = new List<string> { "0", "A", "B", "C", "D", "E", "F", "G" };
        /// <summary>
        /// When not empty, printed after the header lines of a receipt that is opened with
        /// printHeader set.
        /// </summary>
        private string m_storeFiscalID = "";
        /// <summary>
        /// Amounts are kept with up to four decimals but printed with two. For example, decimal
        /// formatting turns 1.2345 into "1.23".
        /// </summary>
        private const string CURRENCY_FORMAT = "0.00";
        
        /// <summary>
        /// The totalizers are created before SetDefaultValues so every later call finds them. The
        /// station map is built from the base panels after the captions are set. The implementation
        /// object gets this reference last, once the control is fully set up.
        /// </summary>
        public FiscalPrinterControl()
        {
            Counters = new Counters();

            TotalizerReceipt = new Totalizers();
            TotalizerDay = new Totalizers();
            TotalizerGrand = new Totalizers();

            SetDefaultValues();

            DeviceType = "FiscalPrinter";
            SetStationCaption("Fiscal Receipt Station", "Fiscal Slip Station");
            m_stationMap = new Dictionary<int, FlowLayoutPanel> {
                { RECEIPT_STATION, m_flowLayout}, { SLIP_STATION, m_flowLayoutSlip }};

            m_implClass.SetFiscalPrinter(this);
        }

        /// <summary>
        /// The explicit assignments cover properties with private setters. The loop then applies
        /// every DefaultValue attribute through TypeDescriptor. That is how ChangeDue ("Return"),
        /// TotalizerType (TT_DAY), PreLine, PostLine and AdditionalTrailer get their starting
        /// values, since nothing else in the constructor sets them.
        /// </summary>
        private void SetDefaultValues()
        {
            PrinterState = PS_MONITOR;
            AdditionalHeader = "";
            ActualCurrency = CURRENCY_NONE;
            NumHeaderLines = 5;
            NumTrailerLines = 5;

            foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(this))
            {
                DefaultValueAttribute myAttribute = (DefaultValueAttribute)descriptor.Attributes[typeof(DefaultValueAttribute)];
                if (myAttribute != null)
                    descriptor.SetValue(this, myAttribute.Value);
            }
        }

        /// <summary>
        /// Pads the left text right to 20 characters and the right text left to 20.
        /// Justify("TOTAL", "12.50") gives "TOTAL", 15 spaces, then 15 spaces and "12.50", 40
        /// characters in all. Text longer than its column is not cut, so the line grows past 40.
        /// </summary>
        private string Justify(string left, string right)
        {
            return String.Format("{0, -" + LEFT_WIDTH.ToString() + "}{1," + RIGHT_WIDTH.ToString() + "}", left, right);
        }
      
        /// <summary>
        /// Example: "AB" in 6 gives padding 2, then PadLeft(4) gives "  AB" and PadRight(6) gives "
        /// AB  ". With an odd remainder the extra space goes right: "ABC" in 6 gives " ABC  ". Text
        /// longer than length throws InvalidOperationException.
        /// </summary>
        public static string CenterString(string value, int length)
        {
            if (value.Length > length)
                throw new InvalidOperationException();

            var padding = (length - value.Length) / 2;
            return value.PadLeft(padding + value.Length).PadRight(length);
        }


        #region Utility Functions

        /// <summary>
        /// Narrows both codes to int and forwards to the int overload. The -1 default for the
        /// extended code passes through unchanged.
        /// </summary>
        private Boolean SetResult(long resultCode, long resultCodeExtended = -1, String additionalInfo = "")
        {
            return SetResult((int)resultCode, (int)resultCodeExtended, additionalInfo); 
        }
        /// <summary>
        /// Example: 123456.7 is floored to 123456 and divided by 10^4 to give 12.3456. Floor rounds
        /// toward negative infinity, so -1.5 becomes -2 and then -0.0002.
        /// </summary>
        private decimal ConvertToDecimal(decimal value)
        {
            // Remove any fractions not supported by a fiscal printer.
            // This will round down what the user entered.
            return Math.Floor(value) / (decimal)Math.Pow(10, AmountDecimalPlaces);
        }

        /// <summary>
        /// Divides without flooring, so 25000 gives 2.5. AddVat uses this overload to scale vatInfo
        /// when there is no VAT table.
        /// </summary>
        private decimal ConvertToDecimal(long value)
        {
            return (decimal)value / (decimal)Math.Pow(10, AmountDecimalPlaces);
        }

        /// <summary>
        /// Stores both codes for later queries. On error, m_lastError is built from the status
        /// text, an "EXTENDED:" heading when the extended code is positive, the extended error text
        /// and then any additional info. Success clears m_lastError. Returning the bool lets
        /// callers write "return SetResult(...)" to fail and record the error in one step.
        /// </summary>
        private Boolean SetResult(int resultCode, int resultCodeExtended = -1, String additionalInfo = "")
        {
            string errorStatus = "";

            m_lastResultCode = resultCode;
            m_lastResultCodeExtended = resultCodeExtended;

            if (OposConstants.IsError(resultCode, resultCodeExtended, ref errorStatus))
            {
                // An error occured
                m_lastError = errorStatus;

                if (resultCodeExtended > 0)
                    m_lastError += Environment.NewLine + "EXTENDED:" + Environment.NewLine;

                m_lastError += OPOSFiscalPrinter.GetExtendedErrorText(resultCodeExtended);

                if (!String.IsNullOrEmpty(additionalInfo))
                {
                    m_lastError += Environment.NewLine + "Additional info" + Environment.NewLine;
                    m_lastError += additionalInfo;
                }

                // Return the type result 
                return false;
            }

            // All good
            m_lastError = "";
            return true;
        }

        /// <summary>
        /// Answers through SetResult, so a successful check also clears any earlier error text.
        /// </summary>
        private bool StationExists(int station)
        {
            if (m_stationMap.ContainsKey(station))
                return SetResult(OPOS_SUCCESS);

            return SetResult(OPOS_E_ILLEGAL);
        }

        /// <summary>
        /// PreLine is printed once and then cleared, so it applies only to the next fiscal line.
        /// With nothing to print, this returns true.
        /// </summary>
        private bool PrintPreLine()
        {
            if (CapPostPreLine && !string.IsNullOrEmpty(PreLine))
            {
                bool bRet = PrintNormal(FiscalReceiptStationMap, PreLine);
                PreLine = "";
                return bRet;
            }

            return true;
        }

        /// <summary>
        /// Same one-shot rule as PrintPreLine, for the line printed after an entry.
        /// </summary>
        private bool PrintPostLine()
        {
            if (CapPostPreLine && !string.IsNullOrEmpty(PostLine))
            {
                bool bRet = PrintNormal(FiscalReceiptStationMap, PostLine);
                PostLine = "";
                return bRet;
            }
            return true;
        }

        /// <summary>
        /// Without a VAT table, vatInfo itself is scaled by 10^4, signed and added to Vat, and no
        /// suffix is returned. With a table, the signed amount is registered under the VAT id
        /// through SetVatAmount with the rate table, and " A"-style text is returned for the amount
        /// column. Callers pass sign -1 for discounts and refunds.
        /// </summary>
        private string AddVat(int vatInfo, decimal amount, int sign = 1)
        {
            string vatString;
            if (!CapHasVatTable)
            {
                TotalizerReceipt.Vat += ConvertToDecimal(vatInfo) * sign;
                return "";
            }
            else
                vatString = " " + m_vatLetters[vatInfo];

            TotalizerReceipt.SetVatAmount(vatInfo, sign * amount, m_vatTable);

            return vatString;
        }

        #endregion

        #region IFiscalPrinter Members

        public int ContractorId
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// This DefaultValue and the others below are read by SetDefaultValues through
        /// TypeDescriptor.
        /// </summary>
        [DefaultValue(PS_MONITOR)]
        public int PrinterState { get; private set; }
        [DefaultValue("")]
        public string AdditionalHeader { get; set; }
        [DefaultValue("")]
        public string AdditionalTrailer { get; set; }
        [DefaultValue(CURRENCY_NONE)]
        public int ActualCurrency { get; private set; }
        /// <summary>
        /// Four implied decimals: ConvertToDecimal divides every incoming amount by 10^4.
        /// </summary>
        public int AmountDecimalPlaces
        {
            get
            {
                return 4;
            }
        }
        /// <summary>
        /// Used as the label of the change line when PrintRecTotal receives more than the total.
        /// </summary>
        [DefaultValue("Return")]
        public string ChangeDue { get; set; }
        public bool CheckTotal
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public int CountryCode
        {
            get { throw new NotImplementedException(); }
        }

        public int DateType
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Set by BeginFiscalReceipt and cleared only by PrintZReport. While it is true,
        /// SetHeaderLine, SetTrailerLine, SetPOSID, SetVatTable, SetVatValue and SetCurrency all
        /// refuse with OPOS_E_ILLEGAL.
        /// </summary>
        public bool DayOpened { get; private set; }

        /// <summary>
        /// The capability flags are fixed values that gate behaviour elsewhere. CapHasVatTable
        /// steers AddVat and PrintVatSummary, and CapAdditionalLines being false makes
        /// PrintRecMessage fail.
        /// </summary>
        public bool CapAdditionalHeader
        {
            get { return true; }
        }

        public bool CapAdditionalTrailer
        {
            get { return true; }
        }

        public bool CapAdditionalLines
        {
            get { return false; }
        }

        public bool CapAmountAdjustment
        {
            get { return true; }
        }

        public bool CapChangeDue
        {
            get { return true; }
        }

        public bool CapCheckTotal
        {
            get { return true; }
        }

        public bool CapDoubleWidth
        {
            get { return true; }
        }

        public bool CapDuplicateReceipt
        {
            get { throw new NotImplementedException(); }
        }

        public bool CapEmptyReceiptIsVoidable
        {
            get { throw new NotImplementedException(); }
        }

        public bool CapFiscalReceiptStation
        {
            get { return true; }
        }

        public bool CapFiscalReceiptType
        {
            get { return true; }
        }

        public bool CapFixedOutput
        {
            get { throw new NotImplementedException(); }
        }

        public bool CapHasVatTable
        {
            get { return true; }
        }

        public bool CapIndependentHeader
        {
            get { return true; }
        }

        public bool CapItemList
        {
            get { throw new NotImplementedException(); }
        }

        public bool CapMultiContractor
        {
            get { throw new NotImplementedException(); }
        }

        public bool CapNonFiscalMode
        {
            get { return true; }
        }

        public bool CapOnlyVoidLastItem
        {
            get { throw new NotImplementedException(); }
        }

        public bool CapOrderAdjustmentFirst
        {
            get { return false; }
        }

        public bool CapPackageAdjustment
        {
            get { throw new NotImplementedException(); }
        }

        public bool CapPercentAdjustment
        {
            get { return true; }
        }

        public bool CapPositiveAdjustment
        {
            get { throw new NotImplementedException(); }
        }

        public bool CapPositiveSubtotalAdjustment
        {
            get { return true; }
        }

        public bool CapPostPreLine
        {
            get { return true; }
        }

        public bool CapPowerLossReport
        {
            get { throw new NotImplementedException(); }
        }

        public bool CapPredefinedPaymentLines
        {
            get { return true; }
        }

        public bool CapReceiptNotPaid
        {
            get { throw new NotImplementedException(); }
        }

        public bool CapRemainingFiscalMemory
        {
            get { throw new NotImplementedException(); }
        }

        public bool CapReservedWord
        {
            get { throw new NotImplementedException(); }
        }

        public bool CapSetCurrency
        {
            get { return true; }
        }

        public bool CapSetHeader
        {
            get { return true; }
        }

        public bool CapSetPOSID
        {
            get { return true; }
        }

        public bool CapSetStoreFiscalID
        {
            get { return true; }
        }

        public bool CapSetTrailer
        {
            get { throw new NotImplementedException(); }
        }

        public bool CapSetVatTable
        {
            get { return true; }
        }

        public bool CapSlpFiscalDocument
        {
            get { return false; }
        }

        public bool CapSlpFullSlip
        {
            get { throw new NotImplementedException(); }
        }

        public bool CapSubAmountAdjustment
        {
            get { return true; }
        }

        public bool CapSubPercentAdjustment
        {
            get { return true; }
        }

        public bool CapSubtotal
        {
            get { throw new NotImplementedException(); }
        }

        public bool CapTotalizerType
        {
            get { return true; }
        }

        public bool CapTrainingMode
        {
            get { return true; }
        }

        public bool CapXReport
        {
            get { return true; }
        }

        /// <summary>
        /// Upper limit on item and refund description length, checked before anything is printed.
        /// </summary>
        public int DescriptionLength
        {
            get { return RECEIPT_WIDTH; }
        }

        public bool DuplicateReceipt
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Accepts only RS_RECEIPT or RS_SLIP, and only in monitor state. A setter cannot return
        /// false, so a rejected value shows up only in the last result fields while the old station
        /// stays.
        /// </summary>
        public int FiscalReceiptStation
        {
            get { return m_fiscalReceiptStation; }
            set
            {
                if(!(value == RS_RECEIPT || value == RS_SLIP)) {
                    SetResult(OPOS_E_ILLEGAL);
                    return;
                }

                if (PrinterState != PS_MONITOR)
                {
                    SetResult(OPOS_E_EXTENDED, EFPTR_WRONG_STATE);
                    return;
                }

                if (CapFiscalReceiptStation)
                    m_fiscalReceiptStation = value;
                
            }
        }

        /// <summary>
        /// Converts the chosen RS_ station into the m_stationMap key that every fiscal print call
        /// uses. Any value other than RS_SLIP lands on the receipt station.
        /// </summary>
        private int FiscalReceiptStationMap
        {
            get
            {
                if (m_fiscalReceiptStation == RS_SLIP)
                    return SLIP_STATION;
                else
                    return RECEIPT_STATION;
            }
        }
        /// <summary>
        /// Same rules as FiscalReceiptStation: the value must be one of the seven RT_ codes and may
        /// only change in monitor state. It therefore has to be set before BeginFiscalReceipt.
        /// </summary>
        public int FiscalReceiptType
        {
            get { return m_fiscalReceiptType; }
            set
            {
                // Create a list of valid options
                if(!(new long[] { RT_CASH_IN,
                                  RT_CASH_OUT, 
                                  RT_GENERIC, 
                                  RT_SALES, 
                                  RT_SERVICE, 
                                  RT_SIMPLE_INVOICE,
                                  RT_REFUND }.Contains(value))) 
                {
                    SetResult(OPOS_E_ILLEGAL);
                    return;
                }

                if (PrinterState != PS_MONITOR)
                {
                    SetResult(OPOS_E_EXTENDED, EFPTR_WRONG_STATE);
                    return;
                }

                if(CapFiscalReceiptType)
                    m_fiscalReceiptType = value;
            }
        }
        public bool FlagWhenIdle
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Messages longer than this are rejected by PrintRecMessage.
        /// </summary>
        public int MessageLength
        {
            get { return RECEIPT_WIDTH; }
        }

        public int MessageType
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        [DefaultValue(5)]
        public int NumHeaderLines { get; private set; }
        
        [DefaultValue(5)]
        public int NumTrailerLines { get; private set; }
        
        public int NumVatRates
        {
            get{throw new NotImplementedException();}
        }

        [DefaultValue("")]
        public string PostLine { get; set; }

        /// <summary>
        /// Comma-separated keys of m_paymentLineStrings, in dictionary enumeration order.
        /// </summary>
        public string PredefinedPaymentLines
        {
            get{return string.Join(",", m_paymentLineStrings.Keys);}
        }

        [DefaultValue("")]
        public string PreLine { get; set; }

        public int QuantityDecimalPlaces
        {
            get { return 4; }
        }

        public int QuantityLength
        {
            get { throw new NotImplementedException(); }
        }

        public int RemainingFiscalMemory
        {
            get { throw new NotImplementedException(); }
        }

        public string ReservedWord
        {
            get { throw new NotImplementedException(); }
        }

        public int SlipSelection
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Chooses which totalizer GetTotalizer reads. It can be changed at any time, with no state
        /// check.
        /// </summary>
        [DefaultValue(TT_DAY)]
        public int TotalizerType { get; set; }

        /// <summary>
        /// While active, PrintNormal prints spaces as '?', and EndFiscalReceipt does not add the
        /// receipt to the day totals or the counter.
        /// </summary>
        public bool TrainingModeActive { get { return m_trainingMode; } }

        /// <summary>
        /// Drops the open receipt's totals and the last item price and returns to monitor without
        /// printing anything. Day totals, DayOpened and training mode are left as they are.
        /// </summary>
        public bool ResetPrinter()
        {
            m_lastAction = DeviceAction.ResetPrinter;

            PrinterState = PS_MONITOR;
            TotalizerReceipt = new Totalizers();
            m_lastItemPrice = 0;

            return true;
        }

        /// <summary>
        /// Enters non-fiscal mode only from monitor state. While in it, the fiscal receipt calls
        /// fail their state checks.
        /// </summary>
        public bool BeginNonFiscal()
        {
            if (!CapNonFiscalMode)
                return SetResult(OPOS_E_ILLEGAL);

            if (PrinterState != PS_MONITOR)
            {
                return SetResult(OPOS_E_EXTENDED, EFPTR_WRONG_STATE);
            }

            PrinterState = PS_NONFISCAL;

            return true;
        }

        /// <summary>
        /// Leaves non-fiscal mode only if it was entered. Any other state gives EFPTR_WRONG_STATE.
        /// </summary>
        public bool EndNonFiscal()
        {
            if (!CapNonFiscalMode)
                return SetResult(OPOS_E_ILLEGAL);

            if (PrinterState != PS_NONFISCAL)
            {
                return SetResult(OPOS_E_EXTENDED, EFPTR_WRONG_STATE);
            }

            PrinterState = PS_MONITOR;

            return true;
        }

        /// <summary>
        /// Checks that the station key exists, applies the training-mode substitution, and writes
        /// through the shared PrinterFunctions instance into the station's panel. Every fiscal
        /// line, header, trailer and report passes through here, so training mode marks all of
        /// them.
        /// </summary>
        public override bool PrintNormal(int station, string text)
        {
            m_lastAction = DeviceAction.PrintNormal;

            if (!StationExists(station))
            {
                return SetResult(OPOS_E_ILLEGAL);
            }
            if (TrainingModeActive)
            {
                text = text.Replace(" ", "?");
            }
            return PrinterFunctions.Instance.PrintNormal(m_stationMap[station], text);
        }

        /// <summary>
        /// Forwards with an empty design string.
        /// </summary>
        public override bool PrintNormal(int station, string text, FontType fontType)
        {
            return PrintNormal(station, text, fontType, "");
        }

        /// <summary>
        /// Prefixes the left-margin spaces, for the receipt station only, and then the font escape.
        /// Example: a margin of 2 with FontType.Bold gives "  " + EscBold + text. A FontType not
        /// listed in the switch leaves fontStyle empty.
        /// </summary>
        public override bool PrintNormal(int station, string text, FontType fontType, string design)
        {
            string tab = "";
            if (station == RECEIPT_STATION)
                tab = new string(' ', PrinterFunctions.Instance.LeftMarginOnReceipt);

            string fontStyle = "";
            switch (fontType)
            {
                case FontType.Normal:
                    fontStyle = PrinterFunctions.Instance.EscNorm;
                    break;
                case FontType.Bold:
                    fontStyle = PrinterFunctions.Instance.EscBold;
                    break;
                case FontType.Wide:
                    fontStyle = PrinterFunctions.Instance.EscWide;
                    break;
                case FontType.High:
                    fontStyle = PrinterFunctions.Instance.EscHigh;
                    break;
                case FontType.WideHigh:
                    fontStyle = PrinterFunctions.Instance.EscWideHigh;
                    break;
                case FontType.Italic:
                    fontStyle = PrinterFunctions.Instance.EscItalic;
                    break;
            }

            return PrintNormal(station, tab + fontStyle + text);
        }

        /// <summary>
        /// The currency check runs before the state check, so a missing SetCurrency is reported
        /// even when the state is also wrong. Opening a receipt marks the day as opened, which
        /// locks configuration until the next Z report. With printHeader set, this prints the
        /// stored header lines from 1 to NumHeaderLines, the store fiscal ID, the additional header
        /// and a blank line. Failures from those PrintNormal calls do not change the result.
        /// </summary>
        public bool BeginFiscalReceipt(bool printHeader)
        {
            m_lastAction = DeviceAction.BeginFiscalReceipt;

            if (CapSetCurrency && ActualCurrency == CURRENCY_NONE)
                return SetResult(OPOS_E_EXTENDED, EFPTR_MISSING_SET_CURRENCY);

            if (PrinterState != PS_MONITOR)
            {
                return SetResult(OPOS_E_EXTENDED, EFPTR_WRONG_STATE);
            }

            DayOpened = true;

            // change state
            PrinterState = PS_FISCAL_RECEIPT;

            // Reset receipt totalizer
            TotalizerReceipt = new Totalizers();

            if (printHeader && CapIndependentHeader)
            {
                for (int i = 1; i <= NumHeaderLines; i++)
                {
                    // The second element holds "True" or "False" from Convert.ToString(bool),
                    // which Convert.ToBoolean parses back.
                    if (m_headerLines.ContainsKey(i) && !String.IsNullOrEmpty(m_headerLines[i][0]))
                    {
                        string widthEsc = "";
                        if (CapDoubleWidth && Convert.ToBoolean(m_headerLines[i][1]) == true)
                            widthEsc += PrinterFunctions.Instance.EscWide;
                        string line = widthEsc + m_headerLines[i][0];

                        PrintNormal(FiscalReceiptStationMap, line);
                    }
                }

                if (!string.IsNullOrEmpty(m_storeFiscalID))
                {
                    // Print identification number
                    PrintNormal(FiscalReceiptStationMap, m_storeFiscalID);
                }

                if (CapAdditionalHeader && !String.IsNullOrEmpty(AdditionalHeader))
                {
                    PrintNormal(FiscalReceiptStationMap, AdditionalHeader);
                }
                PrintNormal(FiscalReceiptStationMap, "");

                return true;
            }

            return true;
        }
        /// <summary>
        /// Accepted only in ending state, which PrintRecTotal reaches on full payment or
        /// overpayment, or which a failed total check forces. Prints the trailer lines, the date
        /// and time with the POS id, the cashier id, the additional trailer and a blank line, then
        /// cuts the paper. After that it returns to monitor and moves the receipt totals into the
        /// day totals.
        /// </summary>
        public bool EndFiscalReceipt(bool printHeader)
        {
            m_lastAction = DeviceAction.EndFiscalReceipt;

            if (PrinterState != PS_FISCAL_RECEIPT_ENDING)
            {
                return SetResult(OPOS_E_EXTENDED, EFPTR_WRONG_STATE);
            }

            for (int i = 1; i <= NumTrailerLines; i++)
            {
                if (m_trailerLines.ContainsKey(i) && !String.IsNullOrEmpty(m_trailerLines[i][0]))
                {
                    string widthEsc = "";
                    if (CapDoubleWidth && Convert.ToBoolean(m_trailerLines[i][1]) == true)
                        widthEsc += PrinterFunctions.Instance.EscWide;

                    string line = widthEsc + m_trailerLines[i][0];

                    PrintNormal(FiscalReceiptStationMap, line);
                }
            }

            // Print date, time and POS identification
            PrintNormal(FiscalReceiptStationMap, Justify(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString(), m_posId));

            // Print cashier number
            if(!String.IsNullOrEmpty(m_cashierId))
                PrintNormal(FiscalReceiptStationMap, Justify("", m_cashierId));

            
            if (CapAdditionalTrailer && !String.IsNullOrEmpty(AdditionalTrailer))
            {
                PrintNormal(FiscalReceiptStationMap, AdditionalTrailer);
            }
            // The blank line is printed before the cut so the last text is not at the cut edge.
            PrintNormal(FiscalReceiptStationMap, "");
            
            // Cut
            PrinterFunctions.Instance.CutPaper(m_stationMap[FiscalReceiptStationMap], 100);
            // change state
            PrinterState = PS_MONITOR;

            // Only add receipt total to day total outside training mode
            if (!TrainingModeActive)
            {
                // Training receipts are printed, but this skips them here, so they never reach the
                // day totals, the reports or FiscalRec.
                TotalizerDay.AddTotalizers(TotalizerReceipt);
                Counters.FiscalRec++;
            }

            // Reset receipt totalizer
            TotalizerReceipt = new Totalizers();
            return true;
        }

        /// <summary>
        /// Converted price of the most recent item, used as the base for percentage adjustments in
        /// PrintRecItemAdjustment.
        /// </summary>
        private decimal m_lastItemPrice = 0;
        /// <summary>
        /// Drawer figure printed on X and Z reports. It rises with cash payments on sales receipts
        /// and with cash-in, and falls with change given and with cash-out. PrintZReport leaves it
        /// unchanged.
        /// </summary>
        private decimal m_cash = 0;
        private bool m_trainingMode = false;

        /// <summary>
        /// The amounts are converted before the state is checked. Example: price 25000 becomes
        /// 2.50, and with VAT id 1 the line prints "2.50 A" on the right. Price is taken as the
        /// line amount, and quantity is only checked for sign. All checks pass before any totals
        /// change, so a rejected item leaves the receipt untouched.
        /// </summary>
        public bool PrintRecItem(string description, decimal price, int quantity, int vatInfo, decimal unitPrice, string unitName)
        {
            m_lastAction = DeviceAction.PrintRecItem;

            price = ConvertToDecimal(price);
            unitPrice = ConvertToDecimal(unitPrice);

            if (PrinterState != PS_FISCAL_RECEIPT)
            {
                return SetResult(OPOS_E_EXTENDED, EFPTR_WRONG_STATE);
            }

            if (quantity < 0)
                return SetResult(OPOS_E_EXTENDED, EFPTR_BAD_ITEM_QUANTITY);

            if (unitPrice < 0)
                return SetResult(OPOS_E_EXTENDED, EFPTR_BAD_PRICE);

            if (description.Length > DescriptionLength)
                return SetResult(OPOS_E_EXTENDED, EFPTR_BAD_ITEM_DESCRIPTION);

            if (CapHasVatTable && !m_vatTable.ContainsKey(vatInfo))
                return SetResult(OPOS_E_EXTENDED, EFPTR_BAD_VAT);

            // The pre-line prints above the item but after validation, so a rejected item does not
            // use it up.
            PrintPreLine();

            // Add to vat totalizer + vat letter if supported
            string vatString = AddVat(vatInfo, price);

            // Only the latest item is remembered, so a percentage item adjustment always applies
            // to the item printed just before it.
            m_lastItemPrice = price;

            // Add to receipt totalizer
            TotalizerReceipt.Gross += price;

            PrintNormal(FiscalReceiptStationMap, Justify(description,
                    price.ToString(CURRENCY_FORMAT) + vatString));

            PrintPostLine();

            return true;
        }
        /// <summary>
        /// Adjusts the last printed item. The raw amount is checked against 0 to 100000000 and then
        /// scaled. Percentage types take a share of m_lastItemPrice, and fixed types use the
        /// converted amount. The signed result goes to Discount or Surcharge and to the VAT totals
        /// under vatInfo.
        /// </summary>
        public bool PrintRecItemAdjustment(int adjustmentType,
                                           string description,
                                           decimal amount,
                                           int vatInfo)
        {
            m_lastAction = DeviceAction.PrintRecItemAdjustment;

            if (!AVAILABLE_ADJUSTMENT_TYPES.Contains(adjustmentType))
                return SetResult(OPOS_E_ILLEGAL, -1, "The adjustmentType parameter is invalid.");

            if (PrinterState != PS_FISCAL_RECEIPT)
            {
                return SetResult(OPOS_E_EXTENDED, EFPTR_WRONG_STATE);
            }

            if (!CapAmountAdjustment)
            {
                if(adjustmentType == AT_AMOUNT_DISCOUNT ||
                    adjustmentType == AT_AMOUNT_SURCHARGE)
                    return SetResult(OPOS_E_ILLEGAL, -1, "Not capable of fixed amount (CapAmountAdjustment).");
            }

            if (!CapPercentAdjustment)
            {
                if (adjustmentType == AT_PERCENTAGE_DISCOUNT ||
                    adjustmentType == AT_PERCENTAGE_SURCHARGE)
                    return SetResult(OPOS_E_ILLEGAL, -1, "Not capable of percentage amount (CapPercentAdjustment).");
            }

            // Descriptions are limited to LEFT_WIDTH (20) because they print in Justify's left
            // column.
            if(description.Length > LEFT_WIDTH)
                return SetResult(OPOS_E_EXTENDED, EFPTR_BAD_ITEM_DESCRIPTION, "Description is too long");

            // This bound is checked on the raw, unscaled amount.
            if (amount > 100000000 || amount < 0)
                return SetResult(OPOS_E_EXTENDED, EFPTR_BAD_ITEM_AMOUNT, "The discount amount is invalid.");
            
            decimal discountAmount = amount;
            // A percentage arrives with four implied decimals and as a percent, so it is divided
            // by 10^6. Example: 100000 (10%) on a last item of 5.00 gives 0.50.
            if (ADJUSTMENT_PERCENT.Contains(adjustmentType))
            {
                discountAmount = m_lastItemPrice * (amount / 1000000);
            }
            else
            {
                // A fixed amount is scaled like any other amount: 25000 gives 2.50.
                discountAmount = ConvertToDecimal(amount);
            }

            int sign;
            // Discounts are stored as positive totals but printed and applied to VAT with sign -1.
            if (ADJUSTMENT_DISCOUNT.Contains(adjustmentType))
            {
                TotalizerReceipt.Discount += discountAmount;
                sign = -1;
            }
            else
            {
                TotalizerReceipt.Surcharge += discountAmount;
                sign = 1;
            }

            string vatString = AddVat(vatInfo, discountAmount, sign);


            PrintPreLine();

            // A discount prints as a negative figure with the VAT suffix, for example "-0.50 A".
            bool bRes = PrintNormal(FiscalReceiptStationMap, Justify(description,
                                    (sign * discountAmount).ToString(CURRENCY_FORMAT) + vatString));

            PrintPostLine();
            
            
            
            // The result is that of the printed line, unlike the other entry methods, which return
            // true once their checks pass.
            return bRes;
        }

        public bool PrintRecItemFuel(string Description, decimal Price, int Quantity, int VatInfo, decimal UnitPrice, string UnitName, decimal SpecialTax, string SpecialTaxName)
        {
            throw new NotImplementedException();
        }
        public bool PrintRecItemFuelVoid(string Description, decimal Price, int VatInfo, decimal SpecialTax)
        {
            throw new NotImplementedException();
        }
        public bool PrintRecItemRefund(string Description, decimal Amount, int Quantity, int VatInfo, decimal UnitAmount, string UnitName)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// The amount is compared with the receipt's Net before the state is checked. On a mismatch
        /// with CapCheckTotal, the state is forced to ending so EndFiscalReceipt can close the
        /// receipt, and false is returned. Example: 123400 becomes 12.34 and must equal Net
        /// exactly. Nothing is added to any totalizer; only a "SUBTOTAL" line is printed.
        /// </summary>
        public bool PrintRecSubtotal(decimal amount)
        {
            m_lastAction = DeviceAction.PrintRecSubtotal;
            amount = ConvertToDecimal(amount);
            // We could calculate total from internall totalizer
            // but to ensure correct amount we should use the amount that the POS provide as argument
            // and never allow the internal totalizer to be wrong.
            if (CapCheckTotal && amount != TotalizerReceipt.Net)
            {
                SetResult(OPOS_E_EXTENDED, EFPTR_BAD_ITEM_AMOUNT, String.Format("Fiscal Printer amount not same as application amount. Fiscal: {0}, Application: {1}", TotalizerReceipt.Net, amount));
                PrinterState = PS_FISCAL_RECEIPT_ENDING;
                return false;
            }
            if (PrinterState != PS_FISCAL_RECEIPT)
            {
                return SetResult(OPOS_E_EXTENDED, EFPTR_WRONG_STATE);
            }
            // A negative subtotal is refused after the state check and before anything is printed.
            if (amount < 0)
                return SetResult(OPOS_E_EXTENDED, EFPTR_NEGATIVE_TOTAL);

            PrintPreLine();

            PrintNormal(FiscalReceiptStationMap, Justify("SUBTOTAL", amount.ToString(CURRENCY_FORMAT)));

            PrintPostLine();
            return true;
        }

        /// <summary>
        /// The amount is converted before the checks, so the 0 to 100000000 bound applies to the
        /// scaled value here. Percentages are applied to the receipt's Net instead of the last
        /// item. The result goes to SubtotalDiscount or SubtotalSurcharges and does not touch the
        /// VAT totals.
        /// </summary>
        public bool PrintRecSubtotalAdjustment(int adjustmentType,
                                               string description,
                                               decimal amount)
        {
            m_lastAction = DeviceAction.PrintRecSubtotalAdjustment;

            amount = ConvertToDecimal(amount);

            if (!AVAILABLE_ADJUSTMENT_TYPES.Contains(adjustmentType))
                return SetResult(OPOS_E_ILLEGAL, -1, "The adjustmentType parameter is invalid.");

            if (PrinterState != PS_FISCAL_RECEIPT)
            {
                return SetResult(OPOS_E_EXTENDED, EFPTR_WRONG_STATE);
            }

            if (!CapAmountAdjustment)
            {
                if (adjustmentType == AT_AMOUNT_DISCOUNT ||
                    adjustmentType == AT_AMOUNT_SURCHARGE)
                    return SetResult(OPOS_E_ILLEGAL, -1, "Not capable of fixed amount (CapAmountAdjustment).");
            }

            if (!CapPercentAdjustment)
            {
                if (adjustmentType == AT_PERCENTAGE_DISCOUNT ||
                    adjustmentType == AT_PERCENTAGE_SURCHARGE)
                    return SetResult(OPOS_E_ILLEGAL, -1, "Not capable of percentage amount (CapPercentAdjustment).");
            }

            if (description.Length > LEFT_WIDTH)
                return SetResult(OPOS_E_EXTENDED, EFPTR_BAD_ITEM_DESCRIPTION, "Description is too long");

            if (amount > 100000000 || amount < 0)
                return SetResult(OPOS_E_EXTENDED, EFPTR_BAD_ITEM_AMOUNT, "The discount amount is invalid.");

            decimal discountAmount = amount;
            // Example: raw 50000 becomes 5, and 5% of a Net of 20.00 gives 1.00. Fixed types keep
            // the converted amount as it is.
            if (ADJUSTMENT_PERCENT.Contains(adjustmentType))
            {
                // amount has already been converted by ConvertToDecimal here, so only the
                // percent divisor of 100 remains.
                discountAmount = TotalizerReceipt.Net * (amount / 100);
            }

            int sign;
            // Subtotal adjustments are kept apart from item-level Discount and Surcharge, so the
            // reports list them on separate lines.
            if (ADJUSTMENT_DISCOUNT.Contains(adjustmentType))
            {
                TotalizerReceipt.SubtotalDiscount += discountAmount;
                sign = -1;
            }
            else
            {
                TotalizerReceipt.SubtotalSurcharges += discountAmount;
                sign = 1;
            }

            PrintPreLine();
            PrintNormal(FiscalReceiptStationMap, Justify(description, 
                                                        (sign * discountAmount).ToString(CURRENCY_FORMAT)));
            PrintPostLine();
            return true;
        }

        /// <summary>
        /// A receipt may take several PrintRecTotal calls for split payments. Each payment adds to
        /// Paid, and the resulting state depends on how payment compares with total.
        /// </summary>
        public bool PrintRecTotal(decimal total, decimal payment, string description)
        {
            m_lastAction = DeviceAction.PrintRecTotal;

            // Both values are scaled by 10^4 before any comparison, so total and payment share
            // units with the totalizers.
            total = ConvertToDecimal(total);
            payment = ConvertToDecimal(payment);

            // The total must match the receipt's NotPaid figure. On a mismatch the state is forced
            // to ending and the call fails without recording the payment.
            if (CapCheckTotal && total != TotalizerReceipt.NotPaid)
            {
                PrinterState = PS_FISCAL_RECEIPT_ENDING;

                return SetResult(OPOS_E_EXTENDED, EFPTR_BAD_ITEM_AMOUNT, String.Format("Total: {0}, Outstanding: {1}", total, TotalizerReceipt.NotPaid));
            }

            // The VAT summary and TOTAL block print only while the receipt is still in its open
            // state. That means the first call of a sales receipt; later split payments find the
            // state at TOTAL and skip it.
            if (PrinterState == PS_FISCAL_RECEIPT)
            {
                if (FiscalReceiptType == RT_SALES)
                {
                    PrintNormal(FiscalReceiptStationMap, "");
                    PrintVatSummary();
                    PrintNormal(FiscalReceiptStationMap, "");                
                    PrintNormal(FiscalReceiptStationMap, Justify("TOTAL", total.ToString(CURRENCY_FORMAT)));
                    
                    PrintNormal(FiscalReceiptStationMap, "");
                }

            }

            // Cash payments add to the drawer figure only for sales receipts whose description
            // exactly matches a predefined cash line.
            if (FiscalReceiptType == RT_SALES && 
                CapPredefinedPaymentLines &&
                PAYMENTLINES_CASH.Contains(description))
            {
                // A payment counts toward the drawer only when its description exactly equals an
                // entry of PAYMENTLINES_CASH.
                m_cash += payment;
            }

            // Paid accumulates across every call for this receipt, whatever the payment type.
            TotalizerReceipt.Paid += payment;
            // Exact payment of the outstanding total closes the receipt for ending. This is tested
            // before the zero and over-payment cases.
            if (payment == total)
            {
                // The payment is printed with its description in the left column.
                PrintNormal(FiscalReceiptStationMap, Justify(description,
                    payment.ToString(CURRENCY_FORMAT)));
                PrinterState = PS_FISCAL_RECEIPT_ENDING;
            }
            else if (payment == 0)
            {
                // A zero payment prints nothing and moves to total state, so the total block can
                // be shown before any tender.
                PrinterState = PS_FISCAL_RECEIPT_TOTAL;
            }
            else if (payment > total)
            {
                // The change is taken back out of the drawer figure. Example: total 12.50 and
                // payment 20.00 print "20.00", then the ChangeDue label with "-7.50", and lower
                // m_cash by 7.50.
                m_cash -= payment - total;
                PrintNormal(FiscalReceiptStationMap, Justify(description,
                                                            payment.ToString(CURRENCY_FORMAT)));
                if (CapChangeDue)
                    PrintNormal(FiscalReceiptStationMap, Justify(ChangeDue,
                        (-1 * (payment - total)).ToString(CURRENCY_FORMAT)));
                else
                    PrintNormal(FiscalReceiptStationMap, Justify("Return",
                        (-1 * (payment - total)).ToString(CURRENCY_FORMAT)));

                PrinterState = PS_FISCAL_RECEIPT_ENDING;
            }
            else if (payment < total)
            {                
                PrintNormal(FiscalReceiptStationMap, Justify(description,
                    payment.ToString(CURRENCY_FORMAT)));
                // Partial payment: the state stays at total. With CapCheckTotal, the next call's
                // total must equal whatever NotPaid reports after this payment.
                PrinterState = PS_FISCAL_RECEIPT_TOTAL;
            }

            PrintPostLine();

            if (CapAdditionalLines)
            {
                throw new NotImplementedException("CapAdditionalLines not implemented.");
            }

            return true;
        }

        /// <summary>
        /// For each VAT id in the rate table, in dictionary enumeration order, that has a non-zero
        /// price on this receipt, this prints a "VAT category A" line with that price and a rate
        /// line with the VAT amount. A "sum of VAT" line with Vat always follows, even when no
        /// category printed.
        /// </summary>
        private void PrintVatSummary()
        {
            if (CapHasVatTable)
            {
                foreach (int categoryId in m_vatTable.Keys)
                {
                    if (TotalizerReceipt.VatCategoryPrice.ContainsKey(categoryId) &&
                        TotalizerReceipt.VatCategoryPrice[categoryId] != 0)
                    {
                        PrintNormal(FiscalReceiptStationMap, Justify(String.Format("VAT category {0}", m_vatLetters[categoryId]), TotalizerReceipt.VatCategoryPrice[categoryId].ToString(CURRENCY_FORMAT)));
                        // The rate is stored as a fraction and multiplied by 100 for display, so
                        // 0.25 prints as "VAT 25.00 %".
                        PrintNormal(FiscalReceiptStationMap, Justify(String.Format("VAT {0} %", m_vatTable[categoryId]*100), TotalizerReceipt.VatCategory[categoryId].ToString(CURRENCY_FORMAT)));
                    }
                }
            }
            PrintNormal(FiscalReceiptStationMap, Justify(String.Format("sum of VAT"), TotalizerReceipt.Vat.ToString(CURRENCY_FORMAT)));
        }

        /// <summary>
        /// Validates in the same order as PrintRecItem: state, sign, description length, then VAT
        /// id. The amount is subtracted from the VAT totals, added to Refund as a positive figure
        /// and printed negative, for example "-3.00 A".
        /// </summary>
        public bool PrintRecRefund(string description,
                                   decimal amount,
                                   int vatInfo)
        {
            m_lastAction = DeviceAction.PrintRecRefund;

            amount = ConvertToDecimal(amount);

            if (PrinterState != PS_FISCAL_RECEIPT)
            {
                return SetResult(OPOS_E_EXTENDED, EFPTR_WRONG_STATE);
            }

            if (amount < 0)
                return SetResult(OPOS_E_EXTENDED, EFPTR_BAD_ITEM_AMOUNT);

            if (description.Length > DescriptionLength)
                return SetResult(OPOS_E_EXTENDED, EFPTR_BAD_ITEM_DESCRIPTION);

            if (CapHasVatTable && !m_vatTable.ContainsKey(vatInfo))
                return SetResult(OPOS_E_EXTENDED, EFPTR_BAD_VAT);

            // Add to vat totalizer + vat letter if supported
            string vatString = AddVat(vatInfo, amount, -1);

            // Add refund amount to receipt totalizer
            TotalizerReceipt.Refund += amount;

            PrintPreLine();
            PrintNormal(FiscalReceiptStationMap, Justify(description,
                (-1 * amount).ToString(CURRENCY_FORMAT) + vatString));
            PrintPostLine();

            return true;
        }

        /// <summary>
        /// Returns OPOS_E_ILLEGAL while CapAdditionalLines is false, as it is here. Otherwise it
        /// would print one message line in any of the three receipt states.
        /// </summary>
        public bool PrintRecMessage(string message)
        {
            if (!CapAdditionalLines)
                return SetResult(OPOS_E_ILLEGAL);

            if (PrinterState != PS_FISCAL_RECEIPT_ENDING
                && PrinterState != PS_FISCAL_RECEIPT
                && PrinterState != PS_FISCAL_RECEIPT_TOTAL)
            {
                return SetResult(OPOS_E_EXTENDED, EFPTR_WRONG_STATE);
            }

            if (message.Length > MessageLength)
                return SetResult(OPOS_E_EXTENDED, EFPTR_BAD_ITEM_DESCRIPTION);

            return PrintNormal(FiscalReceiptStationMap, message);
        }

        public bool PrintRecNotPaid(string Description, decimal Amount)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Needs an open receipt whose type was set to cash-in or cash-out in monitor state
        /// beforehand. Example: cash-out of 50000 prints "Cash Out:" with "-5.00" and lowers the
        /// drawer figure by 5.00.
        /// </summary>
        public bool PrintRecCash(decimal amount)
        {
            m_lastAction = DeviceAction.PrintRecCash;

            amount = ConvertToDecimal(amount);

            if (PrinterState != PS_FISCAL_RECEIPT)
            {
                return SetResult(OPOS_E_EXTENDED, EFPTR_WRONG_STATE);
            }

            if (!CapFiscalReceiptType)
                return SetResult(OPOS_E_ILLEGAL);

            if (FiscalReceiptType != RT_CASH_IN && FiscalReceiptType != RT_CASH_OUT)
            {
                return SetResult(OPOS_E_ILLEGAL);
            }
            String description;
            int sign = 1;
            if (FiscalReceiptType == RT_CASH_IN)
            {
                description = "Cash In:";
                sign = 1;
            }
            else
            {
                description = "Cash Out:";
                sign = -1;
            }

            // Only the drawer figure changes; no totalizer records cash-in or cash-out.
            m_cash += sign * amount;

            PrintNormal(FiscalReceiptStationMap, Justify(description,
                    (sign * amount).ToString(CURRENCY_FORMAT)));

            return true;
        }

        /// <summary>
        /// Prints the day totals in monitor state and resets nothing, so it can be repeated during
        /// the day.
        /// </summary>
        public bool PrintXReport()
        {

                // X REPORT

                if (!CapXReport)
                    return SetResult(OPOS_E_ILLEGAL);

                if (PrinterState != PS_MONITOR)
                {
                    return SetResult(OPOS_E_EXTENDED, EFPTR_WRONG_STATE);
                }

                PrintNormal(FiscalReceiptStationMap, PrinterFunctions.Instance.EscWideHigh + "      X Report");
                PrintReport();

            return true;
        }

        /// <summary>
        /// After printing the same body as the X report, this closes the day and unlocks
        /// configuration. It adds the day totals into the grand totals and starts a new empty day
        /// totalizer. It has no capability check, and the drawer figure and counters stay as they
        /// are.
        /// </summary>
        public bool PrintZReport()
        {
            if (PrinterState != PS_MONITOR)
            {
                return SetResult(OPOS_E_EXTENDED, EFPTR_WRONG_STATE);
            }
 
            PrintNormal(FiscalReceiptStationMap, PrinterFunctions.Instance.EscWideHigh + "      Z Report");

            PrintReport();

            // Do Z Report

            DayOpened = false;
            TotalizerGrand.AddTotalizers(TotalizerDay);
            TotalizerDay = new Totalizers();
 
                return true;
        }

        /// <summary>
        /// Reads TotalizerDay only, so a receipt still open is not included. Gross, net and drawer
        /// lines always print, and the other lines print only when non-zero. The paper is cut at
        /// the end.
        /// </summary>
        public void PrintReport()
        {
            PrintNormal(FiscalReceiptStationMap, Justify("Gross sales", TotalizerDay.Gross.ToString(CURRENCY_FORMAT)));
            if (TotalizerDay.Discount != 0)
                PrintNormal(FiscalReceiptStationMap, Justify("Discount", TotalizerDay.Discount.ToString(CURRENCY_FORMAT)));
            if (TotalizerDay.DiscountVoid != 0)
                PrintNormal(FiscalReceiptStationMap, Justify("Discount Voided", TotalizerDay.DiscountVoid.ToString(CURRENCY_FORMAT)));
            if (TotalizerDay.Surcharge != 0)
                PrintNormal(FiscalReceiptStationMap, Justify("Surcharge", TotalizerDay.Surcharge.ToString(CURRENCY_FORMAT)));
            if (TotalizerDay.SurchargeVoid != 0)
                PrintNormal(FiscalReceiptStationMap, Justify("Surcharge Voided", TotalizerDay.SurchargeVoid.ToString(CURRENCY_FORMAT)));
            if (TotalizerDay.SubtotalDiscount != 0)
                PrintNormal(FiscalReceiptStationMap, Justify("Subtotal Discount", TotalizerDay.SubtotalDiscount.ToString(CURRENCY_FORMAT)));
            if (TotalizerDay.SubtotalDiscountVoid != 0)
                PrintNormal(FiscalReceiptStationMap, Justify("Subtotal Discount Void", TotalizerDay.SubtotalDiscountVoid.ToString(CURRENCY_FORMAT)));
            if (TotalizerDay.SubtotalSurcharges != 0)
                PrintNormal(FiscalReceiptStationMap, Justify("Subtotal Surcharge", TotalizerDay.SubtotalSurcharges.ToString(CURRENCY_FORMAT)));
            if (TotalizerDay.SubtotalSurchargesVoid != 0)
                PrintNormal(FiscalReceiptStationMap, Justify("Subtotal Surcharge Void", TotalizerDay.SubtotalSurchargesVoid.ToString(CURRENCY_FORMAT)));
            if(TotalizerDay.Refund != 0)
                PrintNormal(FiscalReceiptStationMap, Justify("Refund", TotalizerDay.Refund.ToString(CURRENCY_FORMAT)));
            if(TotalizerDay.RefundVoid != 0)
                PrintNormal(FiscalReceiptStationMap, Justify("Refund Void", TotalizerDay.RefundVoid.ToString(CURRENCY_FORMAT)));
            // Rule line of RECEIPT_WIDTH (40) dashes.
            PrintNormal(FiscalReceiptStationMap, String.Concat(Enumerable.Repeat("-", RECEIPT_WIDTH)));
            PrintNormal(FiscalReceiptStationMap, Justify("Net sales",TotalizerDay.Net.ToString(CURRENCY_FORMAT)));
            PrintNormal(FiscalReceiptStationMap, String.Concat(Enumerable.Repeat("-", RECEIPT_WIDTH)));
            PrintNormal(FiscalReceiptStationMap, Justify("Cash In Drawer:", m_cash.ToString(CURRENCY_FORMAT)));

            PrinterFunctions.Instance.CutPaper(m_stationMap[FiscalReceiptStationMap], 100);
        }
        public bool GetData(int DataItem, ref int OptArgs, ref string Data)
        {
            throw new NotImplementedException();
        }

        public bool SetHeaderLine(int lineNumber, string text, bool doubleWidth)
        {
            m_lastAction = DeviceAction.SetHeaderLine;

            if (text.Length > RECEIPT_WIDTH)
                return SetResult(OPOS_E_EXTENDED, EFPTR_BAD_ITEM_DESCRIPTION);

            if (DayOpened || !CapSetHeader || lineNumber > NumHeaderLines || lineNumber < 1)
                return SetResult(OPOS_E_ILLEGAL);

            m_headerLines[lineNumber] = new String[] { text, Convert.ToString(doubleWidth) };

                return true;
        }

        /// <summary>
        /// Same rules as SetHeaderLine, but limited by NumTrailerLines and read back by
        /// EndFiscalReceipt.
        /// </summary>
        public bool SetTrailerLine(int lineNumber, string text, bool doubleWidth)
        {
            m_lastAction = DeviceAction.SetTrailerLine;

            if (text.Length > RECEIPT_WIDTH)
                return SetResult(OPOS_E_EXTENDED, EFPTR_BAD_ITEM_DESCRIPTION);

            if (DayOpened || !CapSetHeader || lineNumber > NumTrailerLines || lineNumber < 1)
                return SetResult(OPOS_E_ILLEGAL);

            m_trailerLines[lineNumber] = new String[] { text, Convert.ToString(doubleWidth) };
            
            return true;
        }

        public bool SetDate(string Date)
        {
            throw new NotImplementedException();
        }

        public bool GetDate(ref string pDate)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// data is set first so the out parameter has a value on every path, including the
        /// failures. Values are formatted with Convert.ToString, so the decimal separator follows
        /// the current culture.
        /// </summary>
        public bool GetTotalizer(int vatID, int optArgs, out string data)
        {
            data = "";

            // data can be both integer or decimal data.
             Totalizers totalizer;
             if (TotalizerType == TT_RECEIPT)
             {
                 totalizer = TotalizerReceipt;
             }
             else if (TotalizerType == TT_DAY)
             {
                 totalizer = TotalizerDay;
             }
             else if (TotalizerType == TT_GRAND)
             {
                 totalizer = TotalizerGrand;
             }
             else if (TotalizerType == TT_DOCUMENT)
             {
                 throw new NotImplementedException();
             }
             else
             {
                // A TotalizerType outside the four TT_ codes is refused before optArgs is looked
                // at.
                return SetResult(OPOS_E_ILLEGAL);
             }

            switch (optArgs)
            {
                case GT_GROSS:
                    data = Convert.ToString(totalizer.Gross);
                    break;
                case GT_NET:
                    data = Convert.ToString(totalizer.Net);
                    break;
                case GT_DISCOUNT:
                    data = Convert.ToString(totalizer.Discount);
                    break;
                case GT_DISCOUNT_VOID:
                    data = Convert.ToString(totalizer.DiscountVoid);
                    break;
                case GT_ITEM:
                    data = Convert.ToString(totalizer.Item);
                    break;
                case GT_ITEM_VOID:
                    data = Convert.ToString(totalizer.ItemVoid);
                    break;
                case GT_NOT_PAID:
                    data = Convert.ToString(totalizer.NotPaid);
                    break;
                case GT_REFUND:
                    data = Convert.ToString(totalizer.Refund);
                    break;
                case GT_REFUND_VOID:
                    data = Convert.ToString(totalizer.RefundVoid);
                    break;
                case GT_SUBTOTAL_DISCOUNT:
                    data = Convert.ToString(totalizer.SubtotalDiscount);
                    break;
                case GT_SUBTOTAL_DISCOUNT_VOID:
                    data = Convert.ToString(totalizer.SubtotalDiscountVoid);
                    break;
                case GT_SUBTOTAL_SURCHARGE:
                    data = Convert.ToString(totalizer.SubtotalSurcharges);
                    break;
                case GT_SUBTOTAL_SURCHARGE_VOID:
                    data = Convert.ToString(totalizer.SubtotalSurchargesVoid);
                    break;
                case GT_SURCHARGE:
                    data = Convert.ToString(totalizer.Surcharge);
                    break;
                case GT_SURCHARGE_VOID:
                    data = Convert.ToString(totalizer.SurchargeVoid);
                    break;
                case GT_VAT:
                    data = Convert.ToString(totalizer.Vat);
                    break;
                case GT_VAT_CATEGORY:
                    // A VAT id that never received an amount reads as "0" instead of failing.
                    data = totalizer.VatCategory.ContainsKey(vatID) ? Convert.ToString(totalizer.VatCategory[vatID]) : "0";
                    break;
                default:
                    // An unknown optArgs code fails with its value in the additional info.
                    return SetResult(OPOS_E_ILLEGAL, -1, String.Format("Totalizer does not exists: {0}", optArgs));
            }
            
            return true;
        }

        /// <summary>
        /// Resets the recorded result to -1 with no message. The printer state and all totals are
        /// left alone.
        /// </summary>
        public bool ClearError()
        {
            m_lastError = "";
            m_lastResultCode = -1;
            m_lastResultCodeExtended = -1;

            return true;
        }

        public bool BeginFiscalDocument(int DocumentAmount)
        {
            throw new NotImplementedException();
        }
        public bool PrintFiscalDocumentLine(string DocumentLine)
        {
            throw new NotImplementedException();
        }
        public bool EndFiscalDocument()
        {
            throw new NotImplementedException();
        }
        public bool BeginFixedOutput(int Station, int DocumentType)
        {
            throw new NotImplementedException();
        }
        public bool PrintFixedOutput(int DocumentType, int LineNumber, string Data)
        {
            throw new NotImplementedException();
        }
        public bool EndFixedOutput()
        {
            throw new NotImplementedException();
        }
        public bool BeginItemList(int VatID)
        {
            throw new NotImplementedException();
        }
        public bool EndItemList()
        {
            throw new NotImplementedException();
        }

        public bool BeginInsertion(int timeout)
        {
            throw new NotImplementedException();
        }

        public bool EndInsertion()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Public entry for status text, which goes to both the local event and the captured WCF
        /// callback.
        /// </summary>
        public void UpdateStatusMessage(string message)
        {
            PrinterDataEvent(message);
        }

        public bool BeginRemoval(int Timeout)
        {
            throw new NotImplementedException();
        }

        public bool EndRemoval()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Training can only be switched in monitor state, so a receipt is never part training and
        /// part real.
        /// </summary>
        public bool BeginTraining()
        {
            if (!CapTrainingMode)
            {
                return SetResult(OPOS_E_ILLEGAL);
            }

            if (PrinterState != PS_MONITOR)
            {
                return SetResult(OPOS_E_EXTENDED, EFPTR_WRONG_STATE);
            }

            m_trainingMode = true;

            return true;
        }

        /// <summary>
        /// Same monitor-state rule as BeginTraining when switching training off.
        /// </summary>
        public bool EndTraining()
        {
            if (!CapTrainingMode)
            {
                return SetResult(OPOS_E_ILLEGAL);
            }

            if (PrinterState != PS_MONITOR)
            {
                return SetResult(OPOS_E_EXTENDED, EFPTR_WRONG_STATE);
            }

            m_trainingMode = false;

            return true;

        }

        public bool GetVatEntry(int VatID, int OptArgs, out int VatRate)
        {
            throw new NotImplementedException();
        }
        public bool PrintDuplicateReceipt()
        {
            throw new NotImplementedException();
        }
        public bool PrintPeriodicTotalsReport(string Date1, string Date2)
        {
            throw new NotImplementedException();
        }
        public bool PrintPowerLossReport()
        {
            throw new NotImplementedException();
        }

        public bool PrintRecItemVoid(string Description, decimal Price, int Quantity, int VatInfo, decimal UnitPrice, string UnitName)
        {
            throw new NotImplementedException();
        }
        public bool PrintRecPackageAdjustment(int AdjustmentType, string Description, string VatAdjustment)
        {
            throw new NotImplementedException();
        }
        public bool PrintRecTaxID(string TaxID)
        {
            throw new NotImplementedException();
        }
        public bool PrintReport(int ReportType, string StartNum, string EndNum)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Both ids are locked once the day is open, because they print on every receipt trailer.
        /// </summary>
        public bool SetPOSID(string POSID, string CashierID)
        {
            if(!CapSetPOSID)
                return SetResult(OPOS_E_ILLEGAL);

            if(DayOpened)
                return SetResult(OPOS_E_ILLEGAL);
            
            m_posId = POSID;
            m_cashierId = CashierID;

            return true;
        }

        /// <summary>
        /// Refuses only when the day is open and the capability is off. A new ID appears on the
        /// next receipt opened with a header.
        /// </summary>
        public bool SetStoreFiscalID(string ID)
        {
            m_lastAction = DeviceAction.SetStoreFiscalID;

            // Do not let user override mid-way. Will mess up headers.
            if (DayOpened && !CapSetStoreFiscalID)
            {
                return SetResult(OPOS_E_ILLEGAL);
            }
            
            m_storeFiscalID = ID;
            return true;
        }

        /// <summary>
        /// Only validates; the rates already sit in m_vatTable through SetVatValue calls.
        /// </summary>
        public bool SetVatTable()
        {
            if (!CapHasVatTable || !CapSetVatTable)
                return SetResult(OPOS_E_ILLEGAL);
            
            // Cannot initialize vat table mid-way. Total vat amounts won't be correct then.
            if (DayOpened)
                return SetResult(OPOS_E_ILLEGAL);

            return true;
        }

        /// <summary>
        /// Example: "25 %" loses the percent sign and spaces, giving "25", and is stored as 0.25.
        /// Convert.ToDecimal uses the current culture and throws FormatException on text that is
        /// not a number. Setting an existing VatID replaces its rate.
        /// </summary>
        public bool SetVatValue(int VatID, string VatValue)
        {
            if (!CapHasVatTable || !CapSetVatTable)
                return SetResult(OPOS_E_ILLEGAL);

            // Cannot change VAT rate mid-way.
            if (DayOpened)
                return SetResult(OPOS_E_ILLEGAL);

            // Support input as xx or xx %
            if (VatValue.Contains("%"))
                VatValue = VatValue.Replace("%", "").Replace(" ", "");

            m_vatTable[VatID] = Convert.ToDecimal(VatValue)/100;

            return true;
        }

        public bool VerifyItem(string ItemName, int VatID)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Accepts only the listed codes, only while the day is closed and the capability holds. It
        /// must be called before the first BeginFiscalReceipt, which refuses while the currency is
        /// still unset.
        /// </summary>
        public bool SetCurrency(int newCurrency)
        {
            m_lastAction = DeviceAction.SetCurrency;

            int[] AVAILABLE_CURRENCIES = new int[] { 
                1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 200
            };
            if (DayOpened || !CapSetCurrency || !AVAILABLE_CURRENCIES.Contains(newCurrency))
                return SetResult(OPOS_E_ILLEGAL);
            
            ActualCurrency = newCurrency;
            return true;
        }
        #endregion


        #region IPrinter 

        /// <summary>
        /// A generic print job becomes non-fiscal mode, and the station and transaction type do not
        /// change the result.
        /// </summary>
        public override bool StartPrintJob(int station, int transactionType)
        {
            return BeginNonFiscal();
        }

        public override bool StartPrintJobEx(int station, int transactionType, int timeout)
        {
            return StartPrintJob(station, transactionType);
        }

        /// <summary>
        /// Leaves non-fiscal mode. No cut is made here, whatever pCutPaper says.
        /// </summary>
        public override bool EndPrintJob(bool pCutPaper)
        {
            return EndNonFiscal();
        }

        public int BitmapNo
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        public string Logo
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        public LogoType LogoType
        {
            get
            {
                return default(LogoType);
            }
            set
            {
            }
        }

        public LogoAlign LogoAlign
        {
            get
            {
                return LogoAlign.Center;
            }
            set
            {
            }
        }

        public LogoSize LogoSize
        {
            get
            {
                return default(LogoSize);
            }
            set
            {
            }
        }

        public Dictionary<string, int> Logos
        {
            get
            {
                return null;
            }
            set
            {
            }
        }

        public int CharacterSet
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        public string CharacterSetList
        {
            get { throw new NotImplementedException(); }
        }

        public int MapMode
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public int DocumentInsertRemovalTimeout
        {
            get
            {
                return 30;
            }
            set
            {
            }
        }

        /// <summary>
        /// Stored on the shared PrinterFunctions instance, so it affects every user of that
        /// instance. Negative values are clamped to 0.
        /// </summary>
        public int LeftMarginOnReceipt
        {
            get { return PrinterFunctions.Instance.LeftMarginOnReceipt; }
            set { PrinterFunctions.Instance.LeftMarginOnReceipt = Math.Max(value, 0); }
        }

        /// <summary>
        /// Shared setting, clamped to 0 or more like the margin.
        /// </summary>
        public int CutPercentage
        {
            get { return PrinterFunctions.Instance.CutPercentage; }
            set { PrinterFunctions.Instance.CutPercentage = Math.Max(value, 0); }
        }

        /// <summary>
        /// Shared setting, clamped to 0 or more.
        /// </summary>
        public int LineFeedsAtReceiptEnd
        {
            get { return PrinterFunctions.Instance.LineFeedsAtReceiptEnd; }
            set { PrinterFunctions.Instance.LineFeedsAtReceiptEnd = Math.Max(value, 0); }
        }
        #endregion

        /// <summary>
        /// Assigning a new object replaces it without the SetFiscalPrinter call the constructor
        /// makes.
        /// </summary>
        public IFiscalPrinterImpl ImplClass { get { return m_implClass; } set { m_implClass = value; } }


        /// <summary>
        /// Designer layout for the two station labels. Layout is suspended while sizes and texts
        /// are set and resumed at the end.
        /// </summary>
        private void InitializeComponent()
        {
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Size = new System.Drawing.Size(300, 31);
            this.label1.Text = "Fiscal Receipt Station";
            // 
            // label2
            // 
            this.label2.Size = new System.Drawing.Size(249, 31);
            this.label2.Text = "Fiscal Slip Station";
            // 
            // FiscalPrinterControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.Name = "FiscalPrinterControl";
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
