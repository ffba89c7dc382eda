using System.Diagnostics.CodeAnalysis;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.Opos
{
    public interface IDualDisplay : IDevice
    {
        /// <summary>
        /// Has only a getter. Callers cannot switch the display on or off through this property.
        /// </summary>
        bool DeviceEnabled { get; }

        /// <summary>
        /// Set the content of the DualDisplay.
        /// Content string is either an URL path or Html text
        /// </summary>
        /// <param name="content">Url path or Html text </param>
        void SetContent(string content);

        /// <summary>
        /// Get the DualDisplay content
        /// </summary>
        /// <returns></returns>
        string GetContent();
    }
}
