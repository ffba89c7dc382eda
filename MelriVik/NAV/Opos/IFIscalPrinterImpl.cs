using System.Collections.Generic;

namespace MelriVik.NAV.Opos
{
	/// <summary>
	/// Interface for the country implementation classes
	/// </summary>
	public interface IFiscalPrinterImpl
	{
		/// <summary>
		/// Sets the internal reference to the fiscal printer object
		/// </summary>
		bool SetFiscalPrinter(IFiscalPrinter m_fp);

		/// <summary>
		/// Sets the vat table
		/// </summary>
		bool SetVatTable(Dictionary<int, double> vatTable);

		/// <summary>
		/// Serializes the objecet for transaction and calls the printing we 
		/// </summary>
		bool PrintSale(byte[] xml);

		/// <summary>
		/// Serializes the objecet for transaction and calls the printing we 
		/// </summary>
		bool PrintReturn(byte[] xml);

		/// <summary>
		/// Country-specific implementation of the report; the printer reference must already be set
		/// through SetFiscalPrinter.
		/// </summary>
		bool PrintZReport();

		bool PrintXReport();

		/// <summary>
		/// Float entry, tender removal and tender declaration each take a serialized document as
		/// bytes; byte encoding is agreed between caller and implementation.
		/// </summary>
		bool PrintFloatEntry(byte[] xml);

		bool PrintRemoveTender(byte[] xml);

		bool PrintTenderDecl(byte[] xml);

		bool BeginTrainingMode();

		bool EndTrainingMode();

		/// <summary>
		/// Text for the last failed call on this implementation, separate from the device's own
		/// error methods.
		/// </summary>
		string GetLastError();

		/// <summary>
		/// Executes a special function
		/// </summary>
		bool ExecuteFunction(int lineType, byte[] xml);
	}
}
