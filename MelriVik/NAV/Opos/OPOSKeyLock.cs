/*
 * Names keylock positions: GetKeylockPosName compares a position with the LOCK_KP_ fields,
 * returning the matching resource string or an empty string. These fields are static but not
 * const, so reassigning one changes what matches.
 */
namespace MelriVik.NAV.Opos
{
    public class OPOSKeyLock
    {
        public static string GetKeylockPosName(int pos)
        {
            if (pos == LOCK_KP_ANY)
                return Properties.Resources.Any;
            else if (pos == LOCK_KP_LOCK)
                return Properties.Resources.Locked;
            else if (pos == LOCK_KP_NORM)
                return Properties.Resources.Normal;
            else if (pos == LOCK_KP_SUPR)
                return Properties.Resources.Supervisor;
            return "";
        }


        public static int LOCK_KP_ANY = 0;
        public static int LOCK_KP_LOCK = 1;
        public static int LOCK_KP_NORM = 2;
        public static int LOCK_KP_SUPR = 3;

        public static int LOCK_KT_STANDARD = 1;
        public static int LOCK_KT_ELECTRONIC = 2;
    }
}
