/*
 * Declares the delegate for the keylock control's status update event, which carries one integer
 * of data.
 */
#pragma warning disable 1591

namespace OposKeylock_CCO
{


    [System.Runtime.InteropServices.TypeIdentifier("ccb90090-b81e-11d2-ab74-0040054c3719", "OposKeylock_CCO._IOPOSKeylockEvents_StatusUpdateEventEventHandler")]
    public delegate void _IOPOSKeylockEvents_StatusUpdateEventEventHandler([System.Runtime.InteropServices.InAttribute()] int Data);
}
#pragma warning restore 1591
