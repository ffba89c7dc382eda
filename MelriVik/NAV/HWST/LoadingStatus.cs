/*
 * Loading progress, from not started to completed with or without errors.
 */
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.HWST
{
    public enum LoadingStatus
    {
        NotStarted = 0,
        Started = 1,
        Completed = 2,
        CompletedWithErrors = 3
    }
}
