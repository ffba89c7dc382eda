using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.LorsaDex.PAX
{
    /// <summary>
    /// The part of the accessory that RequestHandler uses: its settings and its connection status.
    /// The plug-in's entry (IEAManagement and the EFT) is not in this fragment.
    /// </summary>
    internal class EAManagement
    {
        public event ConnectionStatusChanged ConnectionStatusChanged;

        public ISettingsService SettingsService { get; }

        public EAManagement(ISettingsService settingsService)
        {
            SettingsService = settingsService;
        }

        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            ConnectionStatusChanged?.Invoke(status);
        }
    }
}
