/*
 * Magnetic stripe reader test double. Its four track properties are get-only with no initializer,
 * so they always read null. Enabling for swipe, disabling and clearing input all throw
 * NotImplementedException.
 */
using System;
using MelriVik.NAV.Opos;

namespace MelriVik.NAV.HWST
{
    public class MockMSR : MockDevice, IMSR
    {
        public int TracksToRead { get; set; }

        public string TrackOneData { get; }

        public string TrackTwoData { get; }

        public string TrackThreeData { get; }

        public string TrackFourData { get; }

        public bool EnableForSwipe()
        {
            throw new NotImplementedException();
        }

        public bool DisableForSwipe()
        {
            throw new NotImplementedException();
        }

        public bool ClearInput()
        {
            throw new NotImplementedException();
        }

        public bool AutoDisable { get; set; }

        public bool LogTrackInformation { get; set; }

        /// <summary>
        /// Returns the LogTrackInformation property, so a value set through that property is what
        /// this method reports.
        /// </summary>
        public bool GetLogTrackInformation()
        {
            return this.LogTrackInformation;
        }

        public event EventHandler<MSREventArgs> OnDataEvent;
    }
}
