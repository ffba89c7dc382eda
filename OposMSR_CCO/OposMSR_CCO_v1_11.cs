/*
 * Declares the delegate for the reader control's DataEvent, which passes one integer status value.
 */
#region Event Handler

namespace OposMSR_CCO {
    using System.Runtime.InteropServices;

    [TypeIdentifierAttribute("ccb90120-b81e-11d2-ab74-0040054c3719", "OposMSR_CCO._IOPOSMSREvents_DataEventEventHandler")]
    public delegate void _IOPOSMSREvents_DataEventEventHandler([InAttribute()] int Status);
}
#endregion
