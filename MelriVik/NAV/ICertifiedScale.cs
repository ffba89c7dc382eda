using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV
{
    /// <summary>
    /// Contract for loading a scale, getting its legal info, and checking readiness.
    /// </summary>
    public interface ICertifiedScale
    {
        bool LoadScale(MelriVik.NAV.Opos.IScale scale);
        ScaleLegalInfo GetScaleLegalInfo();

        /// <summary>
        /// Returns if the Certified Scale dll is initialized and useable.
        /// </summary>
        bool Ready();
    }
}
