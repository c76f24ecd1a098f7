using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SessionTimer.App.Audio;

/// <summary>Signal tones played before announcements.</summary>
public static class Tones
{
    /// <summary>
    /// A short mono sine beep at the given sample rate, so it can be joined with speech of the
    /// same format.
    /// </summary>
    public static ISampleProvider AlarmBeep(int sampleRate)
    {
        var tone = new SignalGenerator(sampleRate, 1)
        {
            Type = SignalGeneratorType.Sin,
            Frequency = 880,
            Gain = 0.5,
        };
        return tone.Take(TimeSpan.FromMilliseconds(300));
    }
}
