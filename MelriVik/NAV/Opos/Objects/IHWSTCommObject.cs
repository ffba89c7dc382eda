/*
 * Pairs a device id and type with a command and its data, and with the host, https flag and client
 * id.
 */
namespace MelriVik.NAV.Opos.Objects
{
   public interface IHWSTCommObject
    {
       string DeviceID { get; set; }
       DeviceTypes DeviceType { get; set; }
       object Data { get; set; }
       string Command { get; set; }
       bool Https { get; set; }
       string Host { get; set; }
       string ClientID { get; set; }
       string Message { get; set; }
    }
}
