using MelveDex.Core;
using MelveDex.Domain;

namespace MelveDex.Plugin.SytaRen.Standard
{
    /// <summary>
    /// What EFT uses of its accessory: the settings and the vendor payAPI object. (Missing from the plug-in's
    /// folder; written from EFT's calls. It is not an IEAManagement, so the factory does not create it.)
    /// </summary>
    public class EAManagement
    {
        private readonly ISettingsService settingsService;

        internal PayAPILib.PayAPI payAPI = new PayAPILib.PayAPI();

        public EAManagement(string id)
        {
            settingsService = Settings.CreateSettings(new SettingsService("MelveDex.Plugin.SytaRen.Standard-" + id));
        }

        public ISettingsService GetSettingsService()
        {
            return settingsService;
        }
    }
}
