using System.Collections.Generic;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Domain
{
    /// <summary>
    /// The settings of a plug-in: declared by the plug-in, kept across restarts, read by key.
    /// </summary>
    public interface ISettingsService
    {
        void AddSetting(Setting setting);
        string GetValueString(SettingType key);
        int GetValueInt(SettingType key);
        bool GetValueBool(SettingType key);
        ConnectionType GetValueConnectionType(SettingType key);
        List<Setting> GetAllSettings();
        void UpdateValue(SettingType key, object value);
    }
}
