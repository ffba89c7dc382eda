/*
 * Carries one device's ID, name, type and load-state flags, and converts itself to text by passing
 * itself to Utils.Serialize.
 */
using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.HWST
{
    public class DeviceInfoDTO
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public DeviceTypes Type { get; set; }

        public bool Virtual { get; set; }

        public bool Ignored { get; set; }

        public bool Loaded { get; set; }

        public bool WinPrinter { get; set; }

        public override string ToString()
        {
            return Utils.Serialize(this);
        }
    }
}
