namespace MelveDex.Plugin.Worldpay.Standard.WorldpayRequest
{
    /// <summary>
    /// Asks for the pinpad status (24); the reply carries 3=45 when it is connected.
    /// </summary>
    public class WorldpayPingDeviceRequest : WorldpayBaseRequest
    {
    }
}
