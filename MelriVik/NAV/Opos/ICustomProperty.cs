/*
 * Declares how custom device properties are added singly or as a list, and how the list for one
 * profile ID is read back.
 */
using System.Collections.Generic;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.Opos
{
	/// <summary>
	/// Manages custom device properties
	/// </summary>
	public interface ICustomProperty
	{
		void AddCustomProperties(List<CustomProperty> properties);

		void AddCustomProperty(CustomProperty property);

		List<CustomProperty> GetProperties(string profileID);
	}
}
