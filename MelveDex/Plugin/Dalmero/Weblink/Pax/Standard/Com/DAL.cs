using System;
using System.Net.Http;
using RestSharp;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;
using System.Threading.Tasks;

namespace MelveDex.Plugin.Dalmero.Weblink.Pax.Standard.Com
{   
    /// <summary>
    /// Sends the created HTTP request.
    /// </summary>
    class DAL
    {
        public async Task<IRestResponse> Send(ISettingsService settingsService, IRestRequest request)
        {
            // The base address is rebuilt from IPAdress and MainPort on every call, so changed
            // settings take effect on the next request.
            return await new RestClient(@"https://" + settingsService.GetValueString(SettingType.IPAdress)
                                                    + ":" + settingsService.GetValueInt(SettingType.MainPort))
            {
                RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                {
                    return true;    //By default the underlying HttpClient does not accept connections to servers without valid https certificates like the PaxBridge, instead throws an exception, which is ignored by this callback
                }
            }.ExecuteAsync(request);
        }
    }
}
