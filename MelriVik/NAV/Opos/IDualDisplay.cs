namespace MelriVik.NAV.Opos
{
	/// <summary>
	/// No ServiceContract attribute, so this contract is not exposed over WCF.
	/// </summary>
	public interface IDualDisplay : IOposDevice, IDevice
	{
		/// <summary>
		/// Send content to a dual display
		/// </summary>
		void SetContent(string content);

		/// <summary>
		/// Returns the content last sent to the dual display.
		/// </summary>
		string GetContent();
	}
}
