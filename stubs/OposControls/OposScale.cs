// Stand-in for the OPOS Scale common control object (OposScale_CCO, a COM device these machines lack).
namespace OposScale_CCO
{
    public class OPOSScale
    {
        /// <summary>The CCO version as OPOS writes it (major * 1000000 + minor * 1000 + build).</summary>
        public int ControlObjectVersion { get; } = 1014001;
    }
}
