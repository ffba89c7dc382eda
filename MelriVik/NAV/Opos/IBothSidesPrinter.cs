namespace MelriVik.NAV.Opos
{
	/// <summary>
	/// Printer that is able to print on both sides of a slip
	/// </summary>
	public interface IBothSidesPrinter
	{
		/// <summary>
		/// When false, SlpPrintSide and ChangePrintSide are expected to have no useful effect.
		/// </summary>
		bool CapSlpBothSidesPrint { get; }

		int SlpPrintSide { get; }

		/// <summary>
		/// Side is a plain integer; the bool result reports whether the switch succeeded.
		/// </summary>
		bool ChangePrintSide(int side);
	}
}
