// Stand-in for the OPOS Tone Indicator control object (OposToneIndicator_CCO, a COM device these machines lack):
// each sound is written to its output file.
namespace OposToneIndicator_CCO
{
    public class OPOSToneIndicator : OposStandIn.OposControl
    {
        public OPOSToneIndicator() : base(true) { }

        public int CapMelody => 0;
        public bool CapPitch => true;
        public bool CapVolume => true;
        public int InterToneWait { get; set; }
        public int MelodyType { get; set; }
        public int MelodyVolume { get; set; }
        public int Tone1Duration { get; set; }
        public int Tone1Pitch { get; set; }
        public int Tone1Volume { get; set; }
        public int Tone2Duration { get; set; }
        public int Tone2Pitch { get; set; }
        public int Tone2Volume { get; set; }

        public int Sound(int numberOfCycles, int interSoundWait)
        {
            if (NotEnabled()) return ResultCode;
            Write("sound " + numberOfCycles + " cycles, " + interSoundWait + " ms apart: tone 1 " + Tone1Pitch + " Hz " + Tone1Duration
                + " ms volume " + Tone1Volume + ", " + InterToneWait + " ms, tone 2 " + Tone2Pitch + " Hz " + Tone2Duration + " ms volume " + Tone2Volume);
            return ResultCode;
        }

        public int SoundImmediate()
        {
            if (NotEnabled()) return ResultCode;
            // Only tone 1's pitch and duration are written; a UnifiedPOS Tone Indicator's
            // SoundImmediate sounds both tones once, InterToneWait apart.
            Write("sound immediate: tone 1 " + Tone1Pitch + " Hz " + Tone1Duration + " ms");
            return ResultCode;
        }
    }
}
