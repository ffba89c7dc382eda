/*
 * Carries frames between the plugin and the terminal over a MelveDexTcpClient built from stored
 * settings. A caller connects, sends one request frame, reads the reply with one of the two
 * receive loops, then closes; EAManagement.InitAsync follows that order with a ping. Both loops
 * keep reading until they reach a frame they can return on. Along the way they acknowledge other
 * frames and leave bare ACK and NAK frames unanswered.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using ExternalAccessoryManagement = MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.EFTPosNZ
{
    internal class DAL
    {
        private readonly ISettingsService settingsService;
        private readonly MelveDexTcpClient client;

        /// <summary>
        /// These re-read the settings on every access, so ip and port take effect at each
        /// ConnectAsync, but timeout is read only once, when the constructor builds the client.
        /// </summary>
        private int timeout => settingsService.GetValueInt(ExternalAccessoryManagement.SettingType.TIMEOUT);
        private int port => settingsService.GetValueInt(ExternalAccessoryManagement.SettingType.PORT_NUMBER);
        private string ip => settingsService.GetValueString(ExternalAccessoryManagement.SettingType.EFTPOSNZ_IP_ADDRESS);
        
        public DAL(ISettingsService ss)
        {
            settingsService = ss;
            client = new MelveDexTcpClient(timeout, PluginLogger.GetLogHandle());
        }

        public async Task SendAsync(string message)
        {
            await client.Send(message);
        }

        /// <summary>
        /// Returns false on a frame that is exactly one NUL character. On a frame with five or more
        /// comma-separated fields it sends ACK and returns whether the fourth field equals "80".
        /// Example: a reply that splits into ten fields with "80" at index 3 gives true.
        /// </summary>
        public async Task<bool> ReceivePollAsync()
        {
            while (true)
            {
                string response = await client.Receive();
                var responseArr = response.Split(',');
                
                if (response.Equals(ControlCharacter.NUL.ToString()))
                {
                    PluginLogger.Log(LoggingLevel.Error, "Corrupted data received: " + response);
                    return false;
                }

                if (responseArr.Length > 4)
                {
                    await client.Send(ControlCharacter.ACK.ToString());
                    // Busy parameter
                    return responseArr[3] == "80";
                }

                // Any other frame that is not a bare ACK or NAK is acknowledged, and the loop
                // reads again.
                if (response.Equals(ControlCharacter.NAK.ToString()) ||
                    response.Equals(ControlCharacter.ACK.ToString()) ||
                    response.Equals(ControlCharacter.NUL.ToString()))
                {
                    // do nothing
                }
                else
                {
                    await client.Send(ControlCharacter.ACK.ToString());
                }
            }
        }

        /// <summary>
        /// Reads until a NUL frame (returns null), a SIG frame, or a frame whose second field is
        /// one of the transaction or error codes below. The last two are acknowledged and returned
        /// raw for ResponseHandler to parse.
        /// </summary>
        public async Task<string> ReceiveValidMessageAsync(EFTProgressUpdate progressUpdate = null)
        {
            while (true)
            {
                var response = await client.Receive();
                var responseArr = response.Split(',');

                if (!CheckLRC(response))
                {
                    await client.Send(ControlCharacter.NAK.ToString());
                }
                
                if (response.Equals(ControlCharacter.NUL.ToString()))
                {
                    PluginLogger.Log(LoggingLevel.Error, "Corrupted data received: " + response);
                    return null;
                }

                if (responseArr.Length > 1)
                {
                    // Signature verification
                    if (responseArr[1] == "SIG")
                    {
                        await client.Send(ControlCharacter.ACK.ToString());
                        // The callback gets the fourth field, the same field ResponseHandler uses
                        // as the signature prompt.
                        progressUpdate?.Invoke(responseArr[3]);
                        return response;
                    }

                    // Transaction response
                    if (responseArr[1] == "PUR" || responseArr[1] == "REF" ||
                        responseArr[1] == "SET" || responseArr[1] == "CSH" ||
                        responseArr[1] == "ERR" || responseArr[1] == "REP")
                    {
                        await client.Send(ControlCharacter.ACK.ToString(), sleep:true);
                        return response;
                    }
                }

                // Progress update from terminal
                if (responseArr.Length > 3 && responseArr[1] == "DSP" && progressUpdate != null)
                {
                    var msg = responseArr[3];
                    PluginLogger.Log(LoggingLevel.Trace, $"PublishProgressUpdate(): Message={msg}");
                    progressUpdate?.Invoke(msg);
                }

                if (response.Equals(ControlCharacter.NAK.ToString()) ||
                    response.Equals(ControlCharacter.ACK.ToString()))
                {
                    // do nothing
                }
                else
                {
                    await client.Send(ControlCharacter.ACK.ToString());
                }
            }
        }

        /// <summary>
        /// Computes the LRC over everything before the last character, including the leading STX
        /// and the ETX, the same span RequestHandler.ConstructRequest covers. That LRC is compared
        /// with the last character. A frame ending in ACK or NAK passes without a match, so a
        /// one-character ACK frame is accepted.
        /// </summary>
        private bool CheckLRC(string response)
        {
            var lrc = ControlCharacter.CalculateLRC(response.Substring(0, response.Length - 1));
            var responseLRC = response.Last();
            if (responseLRC.Equals(ControlCharacter.NAK) ||
                responseLRC.Equals(ControlCharacter.ACK) ||
                responseLRC == lrc)
            {
                return true;
            }

            return false;
        }

        public async Task ConnectAsync()
        {
            await client.Connect(ip, port);
        }
        
        public async Task CloseAsync()
        {
            await client.Close();
        }
    }
}
