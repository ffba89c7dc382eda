/*
 * A tone indicator with two tones, each set by its own duration, pitch and volume, plus melody
 * settings. Sound takes a cycle count and a wait between sounds; this is not a WCF contract.
 */
namespace MelriVik.NAV.Opos
{
    public interface IToneIndicator : IOposDevice
    {
        int CapMelody { get; }
        bool CapPitch { get; }
        bool CapVolume { get; }
        int InterToneWait { get; set; }
        int MelodyType { get; set; }
        int MelodyVolume { get; set; }
        int Tone1Duration { get; set; }
        int Tone1Pitch { get; set; }
        int Tone1Volume { get; set; }
        int Tone2Duration { get; set; }
        int Tone2Pitch { get; set; }
        int Tone2Volume { get; set; }

        bool Sound(int numberOfCycles, int interSoundWait);
        bool SoundImmediate();
    }
}
