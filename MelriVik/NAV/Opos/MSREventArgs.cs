/*
 * Serializable card reader event data holding four track strings, built either from explicit
 * values or from an IMSR's track properties.
 */
using System;

using System.Runtime.Serialization;
using System.ServiceModel;

namespace MelriVik.NAV.Opos
{
    [DataContract]
    public class MSREventArgs : EventArgs
    {
        [DataMember]
        public string TrackOneData { get; set; }

        [DataMember]
        public string TrackTwoData { get; set; }

        [DataMember]
        public string TrackThreeData { get; set; }

        [DataMember]
        public string TrackFourData { get; set; }

        public MSREventArgs(string trackOneData, string trackTwoData, string trackThreeData, string trackFourData)
        {
            TrackOneData = trackOneData;
            TrackTwoData = trackTwoData;
            TrackThreeData = trackThreeData;
            TrackFourData = trackFourData;
        }

        /// <summary>
        /// The three-track form stores an empty string, not null, for track four.
        /// </summary>
        public MSREventArgs(string trackOneData, string trackTwoData, string trackThreeData) : this(trackOneData, trackTwoData, trackThreeData, "")
        {
            
        }

        /// <summary>
        /// Reads all four tracks from the reader once at construction, so later changes on the
        /// reader do not alter these values; a null reader throws NullReferenceException.
        /// </summary>
        public MSREventArgs(IMSR msr) : this(msr.TrackOneData, msr.TrackTwoData, msr.TrackThreeData, msr.TrackFourData)
        {

        }
    }
}
