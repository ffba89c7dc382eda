/*
 * Contravariant handler contract for data events carrying TEventArgs arguments.
 */
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.HWST
{
    interface IDataEvent<in TEventArgs>
    {
        void OnDataEvent(object sender, TEventArgs eventArgs);
    }
}
