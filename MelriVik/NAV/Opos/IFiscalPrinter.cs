/*
 * Declares a fiscal printer on top of the inherited printer, shareable and IDevice members: fiscal
 * settings, get-only capability flags, receipt, document and report printing, data queries and
 * configuration calls. Every method declared here returns bool for success, and error detail is
 * left to the inherited GetLastError members. ImplClass links the printer to an
 * IFiscalPrinterImpl, which receives a reference back through SetFiscalPrinter, so the two objects
 * point at each other.
 */
using System.ServiceModel;

namespace MelriVik.NAV.Opos
{
	#region File information

	// Reference pages: Pos for .NET Documentation: Fiscal Printer
	// URL: http://www.nrf-arts.org/devapps/opossrvc/_pages/oposcp_f-fpcls.htm
	// In this file are the new methods and properties for the NEW for NAV. If you need the
	// Printer methods and properties they can be found in the sub interface IPrinter.

	#endregion

	#region interface definition

	/// <summary>
	/// A contract that defines the operations that manage a fiscal printer.
	/// </summary>
	public interface IFiscalPrinter : IPrinter, IShareableDevice, IOposDevice, IDevice
	{
		int ContractorId { get; set; }

		/// <summary>
		/// The current operational status of the printer.
		/// </summary>
		int PrinterState { get; }

		#region POSPrinter Properties

		/// <summary>
		/// Zero or more lines of additional text to be printed following the H2-type logo or header. 
		/// </summary>
		string AdditionalHeader { get; set; }

		/// <summary>
		/// Zero or more lines of additional text to be printed following the F1-type logo or header. 
		/// </summary>
		string AdditionalTrailer { get; set; }

		int ActualCurrency { get; }

		int AmountDecimalPlaces { get; }

		/// <summary>
		/// The change text is a string here, not a decimal like the money amounts passed to the
		/// PrintRec* methods.
		/// </summary>
		string ChangeDue { get; set; }

		bool CheckTotal { get; set; }

		int CountryCode { get; }

		int DateType { get; set; }

		bool DayOpened { get; }

		#endregion

		#region CAPABILITIES

		#region Description: CAPABILITY properties provide information about the capabilities of the control's underlying device.

		/// <summary>
		/// All Cap* flags are get-only, so through this interface a caller can read what the device
		/// reports it supports but cannot set it.
		/// </summary>
		bool CapAdditionalHeader { get; }

		bool CapAdditionalTrailer { get; }

		bool CapAdditionalLines { get; }

		bool CapAmountAdjustment { get; }

		bool CapChangeDue { get; }

		bool CapCheckTotal { get; }

		bool CapDoubleWidth { get; }

		bool CapDuplicateReceipt { get; }

		bool CapEmptyReceiptIsVoidable { get; }

		bool CapFiscalReceiptStation { get; }

		bool CapFiscalReceiptType { get; }

		bool CapFixedOutput { get; }

		bool CapHasVatTable { get; }

		bool CapIndependentHeader { get; }

		bool CapItemList { get; }

		bool CapMultiContractor { get; }

		bool CapNonFiscalMode { get; }

		bool CapOnlyVoidLastItem { get; }

		bool CapOrderAdjustmentFirst { get; }

		bool CapPackageAdjustment { get; }

		bool CapPercentAdjustment { get; }

		bool CapPositiveAdjustment { get; }

		bool CapPositiveSubtotalAdjustment { get; }

		bool CapPostPreLine { get; }

		bool CapPowerLossReport { get; }

		bool CapPredefinedPaymentLines { get; }

		bool CapReceiptNotPaid { get; }

		bool CapRemainingFiscalMemory { get; }

		bool CapReservedWord { get; }

		bool CapSetCurrency { get; }

		bool CapSetHeader { get; }

		bool CapSetPOSID { get; }

		bool CapSetStoreFiscalID { get; }

		bool CapSetTrailer { get; }

		bool CapSetVatTable { get; }

		bool CapSlpFiscalDocument { get; }

		bool CapSlpFullSlip { get; }

		bool CapSubAmountAdjustment { get; }

		bool CapSubPercentAdjustment { get; }

		bool CapSubtotal { get; }

		bool CapTotalizerType { get; }

		bool CapTrainingMode { get; }

		bool CapXReport { get; }

		#endregion

		#endregion Capabilites

		int DescriptionLength { get; }

		bool DuplicateReceipt { get; set; }

		int FiscalReceiptStation { get; set; }

		int FiscalReceiptType { get; set; }

		bool FlagWhenIdle { get; set; }

		int MessageLength { get; }

		int MessageType { get; set; }

		int NumHeaderLines { get; }

		int NumTrailerLines { get; }

		int NumVatRates { get; }

		string PostLine { get; set; }

		string PredefinedPaymentLines { get; }

		string PreLine { get; set; }

		int QuantityDecimalPlaces { get; }

		int QuantityLength { get; }

		int RemainingFiscalMemory { get; }

		string ReservedWord { get; }

		int SlipSelection { get; set; }
		 
		int TotalizerType { get; set; }

		bool TrainingModeActive { get; }

		#region METHODS

		bool ResetPrinter();

		bool BeginNonFiscal();

		bool EndNonFiscal();

		/// <summary>
		/// printHeader appears on both BeginFiscalReceipt and EndFiscalReceipt, and the PrintRec*
		/// calls below print the lines of the receipt opened here.
		/// </summary>
		bool BeginFiscalReceipt(bool printHeader);

		bool EndFiscalReceipt(bool printHeader);
	
	
		#region Description: PRINTING METHODS
		
		/// <summary>
		/// Price and unit price are decimal but quantity is int, so fractional quantities cannot be
		/// passed. vatInfo uses the same int key type as the table that
		/// IFiscalPrinterImpl.SetVatTable receives.
		/// </summary>
		bool PrintRecItem(string description, decimal price, int quantity,
			int vatInfo, decimal unitPrice, string unitName);

		bool PrintRecItemAdjustment(int adjustmentType, string description, decimal amount,
			int vatInfo);
	
		/// <summary>
		/// Extends the PrintRecItem shape with a special tax amount and its name. The void variant
		/// below keeps only description, price, VAT and special tax.
		/// </summary>
		bool PrintRecItemFuel(string Description, decimal Price, int Quantity,
			int VatInfo, decimal UnitPrice, string UnitName, decimal SpecialTax,
			string SpecialTaxName);

		bool PrintRecItemFuelVoid(string Description, decimal Price,
			int VatInfo, decimal SpecialTax);

		bool PrintRecItemRefund(string Description, decimal Amount, int Quantity,
			int VatInfo, decimal UnitAmount, string UnitName);

		bool PrintRecSubtotal(decimal amount);

		bool PrintRecSubtotalAdjustment(int adjustmentType, string description, decimal amount);

		/// <summary>
		/// Takes the receipt total and the payment amount separately, with a description for the
		/// payment line.
		/// </summary>
		bool PrintRecTotal(decimal total, decimal payment, string description);

		bool PrintRecRefund(string description, decimal amount, int vatInfo);

		bool PrintRecMessage(string message);

		bool PrintRecNotPaid(string Description, decimal Amount);

		bool PrintRecCash(decimal amount);

		bool PrintXReport();

		bool PrintZReport();

		#endregion

		#region Description: FiscalReceipt methods cannot occur when station is MID (Middle). /

		/// <summary>
		/// OptArgs and Data are ref, so the caller passes starting values and reads back whatever
		/// the implementation writes. DataItem picks what is asked for.
		/// </summary>
		bool GetData(int DataItem, ref int OptArgs, ref string Data);

		bool SetHeaderLine(int lineNumber, string text, bool doubleWidth);

		bool SetTrailerLine(int lineNumber, string text, bool doubleWidth);

		bool SetDate(string Date);

		#region Description: Offline printer methods

		bool GetDate(ref string pDate);

		/// <summary>
		/// data is out, so the implementation must assign it before returning, even when it returns
		/// false.
		/// </summary>
		bool GetTotalizer(int vatID, int optArgs, out string data);

		bool ClearError();

		#endregion

		#endregion

		/// <summary>
		/// DocumentAmount is an int, so unlike the decimal receipt amounts it cannot carry
		/// fractions. Lines follow through PrintFiscalDocumentLine until EndFiscalDocument.
		/// </summary>
		bool BeginFiscalDocument(int DocumentAmount);

		bool PrintFiscalDocumentLine(string DocumentLine);

		bool EndFiscalDocument();

		bool BeginFixedOutput(int Station, int DocumentType);

		bool PrintFixedOutput(int DocumentType, int LineNumber, string Data);

		bool EndFixedOutput();

		bool BeginItemList(int VatID);

		bool EndItemList();

		bool BeginTraining();

		bool EndTraining();

		/// <summary>
		/// The rate comes back as an int through out, while IFiscalPrinterImpl's vat table holds
		/// rates as double.
		/// </summary>
		bool GetVatEntry(int VatID, int OptArgs, out int VatRate);

		bool PrintDuplicateReceipt();

		bool PrintPeriodicTotalsReport(string Date1, string Date2);

		bool PrintPowerLossReport();

		bool PrintRecItemVoid(string Description, decimal Price, int Quantity,
			int VatInfo, decimal UnitPrice, string UnitName);

		bool PrintRecPackageAdjustment(int AdjustmentType, string Description, string VatAdjustment);

		bool PrintRecTaxID(string TaxID);

		bool PrintReport(int ReportType, string StartNum, string EndNum);

		#region Description: Configuration methods, call when station is Forced-idle. 

		bool SetPOSID(string POSID, string CashierID);

		bool SetStoreFiscalID(string ID);

		/// <summary>
		/// Takes no arguments, so the table it applies must come from state set earlier, such as
		/// values given to SetVatValue. The Dictionary-based table goes to
		/// IFiscalPrinterImpl.SetVatTable instead.
		/// </summary>
		bool SetVatTable();

		/// <summary>
		/// The value is a string while GetVatEntry returns an int, so converting between the two is
		/// left to the caller and the implementation.
		/// </summary>
		bool SetVatValue(int VatID, string VatValue);

		bool VerifyItem(string ItemName, int VatID);

		bool SetCurrency(int newCurrency);

		#endregion

		#endregion

		/// <summary>
		/// Gets a reference to the device's implementation class
		/// </summary>
		IFiscalPrinterImpl ImplClass { get; set; }
	}
	#endregion
}
