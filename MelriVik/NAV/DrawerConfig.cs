/*
 * Holds cash drawer settings: an open-text message from the resource strings, an alert flag and
 * timeout, beep timing and tone values, the alert mode and a status. Clear restores these defaults
 * after the shared device reset. Equals requires every drawer field to match, plus the base
 * comparison.
 */
namespace MelriVik.NAV
{
    using System;
    using Opos;
    using Opos.Properties;
    using Opos.Objects;

    /// <summary>
    /// Configuration object for the drawer device
    /// </summary>
    [Serializable]
    public class DrawerConfig : DeviceConfig, IEquatable<DrawerConfig>
    {
        public string DrawerOpenText;
        public bool DrawerAlertIfOpen;
        public int DrawerAlertTimeout;
        public int DrawerBeepTimeout;
        public int DrawerBeepDelay;
        public int DrawerBeepDuration;
        public int DrawerBeepFrequency;
        public DrawerAlertType DrawerAlertType;
        public DrawerStatusEnum DrawerStatus;

        protected override string DefaultImplDLL { get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\MelriVik\LSHardwareStation\Devices\OPOS\LSOposDrawer.dll"; } }
        protected override string DefaultImplType { get { return "MelriVik.NAV.Opos.Drawer"; } }

        /// <summary>
        /// Constructor for the drawer device
        /// </summary>
        public DrawerConfig()
        {
            Clear();
        }

        public override void Clear()
        {
            base.Clear();
            DeviceType = DeviceTypes.Drawer;
            // The default text comes from the Resources class rather than a literal, so it follows
            // whatever that resource holds.
            DrawerOpenText = Resources.DrawerOpen;
            DrawerAlertIfOpen = true;
            // Numeric defaults are stored as given. This class does no range checking, so zero or
            // negative values pass through unchanged.
            DrawerAlertTimeout = 5;
            DrawerBeepTimeout = 40000;
            DrawerBeepDelay = 3000;
            DrawerBeepDuration = 1000;
            DrawerBeepFrequency = 800;
            DrawerAlertType = DrawerAlertType.Poll;
            DrawerStatus = DrawerStatusEnum.Normal;
        }

        #region Implementation of IEquatable<DrawerConfig>
        public bool Equals(DrawerConfig other)
        {
            if(other == null)
            {
                return false;
            }

            // The base comparison only checks ShareDevice and PropertiesProfile, so two drawers
            // that differ only in DeviceID or implementation path still compare equal.
            return
                DrawerOpenText == other.DrawerOpenText &&
                DrawerAlertIfOpen == other.DrawerAlertIfOpen &&
                DrawerAlertTimeout == other.DrawerAlertTimeout &&
                DrawerStatus == other.DrawerStatus &&
                DrawerBeepTimeout == other.DrawerBeepTimeout &&
                DrawerBeepDelay == other.DrawerBeepDelay &&
                DrawerBeepDuration == other.DrawerBeepDuration &&
                DrawerBeepFrequency == other.DrawerBeepFrequency &&
                DrawerAlertType == other.DrawerAlertType &&
                base.Equals(other);

        }
        #endregion
    }
}
