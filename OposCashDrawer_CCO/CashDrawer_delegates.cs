/*
 * Declares the COM event delegate type carrying the cash drawer's status update data.
 */
namespace OposCashDrawer_CCO
{
    using System.Runtime.InteropServices;

    [TypeIdentifier("ccb90040-b81e-11d2-ab74-0040054c3719", "OposCashDrawer_CCO._IOPOSCashDrawerEvents_StatusUpdateEventEventHandler")]
    public delegate void _IOPOSCashDrawerEvents_StatusUpdateEventEventHandler([In] int Data);
}
