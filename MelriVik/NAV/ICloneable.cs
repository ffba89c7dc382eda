namespace MelriVik.NAV
{
	/// <summary>
	/// Strongly typed variant of the cloneable contract
	/// </summary>
	/// <typeparam name="T">type of the cloned object</typeparam>
	public interface ICloneable<T> : System.ICloneable where T : ICloneable<T>
	{
		/// <summary>
		/// Creates a copy of this object
		/// </summary>
		T Clone();
	}
}
