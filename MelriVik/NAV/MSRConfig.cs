/*
 * Holds magnetic stripe reader settings: four nullable per-track read flags, plus auto-disable and
 * track-logging switches. Reading TracksToRead fills any unset flag with its default (only track 2
 * on) and folds the flags into a bitmask of OPOSMSR track values. Callers therefore set flags
 * through SetTracksToRead or the properties first, and read the mask afterwards.
 */
namespace MelriVik.NAV
{
    using System;
    using Opos;
    using Opos.Properties;
    using Opos.Objects;

    [Serializable]
    public class MSRConfig : DeviceConfig
    {
        protected override string DefaultImplDLL { get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\MelriVik\LSHardwareStation\Devices\OPOS\LSOposMSR.dll"; } }
        protected override string DefaultImplType { get { return "MelriVik.NAV.Opos.MSR"; } }
        
        /// <summary>
        /// Flag to automatically disable MSR after a scan is completed
        /// </summary>
        public bool AutoDisable { get; set; }

        /// <summary>
        /// Flag to return entire track information in the scan result event. So debug messages will also contain all track information
        /// </summary>
        public bool LogTrackInformation { get; set; }

        public MSRConfig()
        {
            Clear();
        }

        /// <summary>
        /// Holds the last non-zero mask computed, or whatever the private setter stored. It is
        /// returned when every flag is false.
        /// </summary>
        int m_tracksToRead;
        public int TracksToRead
        {
            // This getter has side effects: it writes defaults into null track flags, which also
            // changes what Equals sees afterwards.
            get { return GetTracksToRead(); }
            private set { m_tracksToRead = value; }
        }

        public bool? MsrReadTrack1 { get; set; }
        public bool? MsrReadTrack2 { get; set; }
        public bool? MsrReadTrack3 { get; set; }
        public bool? MsrReadTrack4 { get; set; }

        public override void Clear()
        {
            base.Clear();
            DeviceType = DeviceTypes.MSR;

            // Null means unset, so the defaults in SetMsrReadDefaultValues apply on the next
            // TracksToRead read.
            MsrReadTrack1 = null;
            MsrReadTrack2 = null;
            MsrReadTrack3 = null;
            MsrReadTrack4 = null;

            AutoDisable = false;
            LogTrackInformation = false;
        }

        private int GetTracksToRead()
        {
            var tracksToRead = 0;
            SetMsrReadDefaultValues();
            if (MsrReadTrack1 == true)
            {
                tracksToRead |= (int)OPOSMSR.MSR_TR_1;
            }
            if (MsrReadTrack2 == true)
            {
                tracksToRead |= (int)OPOSMSR.MSR_TR_2;
            }
            if (MsrReadTrack3 == true)
            {
                tracksToRead |= (int)OPOSMSR.MSR_TR_3;
            }
            if (MsrReadTrack4 == true)
            {
                tracksToRead |= (int)OPOSMSR.MSR_TR_4;
            }

            // An all-false selection yields 0, which is not stored, so the previous mask is
            // returned instead. For example, after reading tracks 1 and 2 (MSR_TR_1 | MSR_TR_2),
            // switching every flag to false still returns that combined mask.
            if (tracksToRead != 0) m_tracksToRead = tracksToRead;

            return m_tracksToRead;
        }

        /// <summary>
        /// Accepts nulls, which leave a track at its default on the next TracksToRead read.
        /// </summary>
        public void SetTracksToRead(bool? msrReadTrack1, bool? msrReadTrack2, bool? msrReadTrack3, bool? msrReadTrack4)
        {
            MsrReadTrack1 = msrReadTrack1;
            MsrReadTrack2 = msrReadTrack2;
            MsrReadTrack3 = msrReadTrack3;
            MsrReadTrack4 = msrReadTrack4;
        }

        private void SetMsrReadDefaultValues()
        {
            MsrReadTrack1 = !MsrReadTrack1.HasValue ? false : MsrReadTrack1;
            // Track 2 is the only track read by default when its flag is left unset.
            MsrReadTrack2 = !MsrReadTrack2.HasValue ? true : MsrReadTrack2;
            MsrReadTrack3 = !MsrReadTrack3.HasValue ? false : MsrReadTrack3;
            MsrReadTrack4 = !MsrReadTrack4.HasValue ? false : MsrReadTrack4;
        }

        #region Implementation of IEquatable<MsrConfig>
        public bool Equals(MSRConfig other)
        {
            if(other == null)
            {
                return false;
            }

            return
                MsrReadTrack1 == other.MsrReadTrack1 &&
                MsrReadTrack2 == other.MsrReadTrack2 &&
                MsrReadTrack3 == other.MsrReadTrack3 &&
                MsrReadTrack4 == other.MsrReadTrack4 &&
                AutoDisable == other.AutoDisable &&
                LogTrackInformation == other.LogTrackInformation &&
                base.Equals(other);
        }
        #endregion
    }
}
