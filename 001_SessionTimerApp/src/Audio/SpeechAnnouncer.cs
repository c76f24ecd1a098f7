using System.Collections.Concurrent;
using System.IO;
using System.Speech.AudioFormat;
using System.Speech.Synthesis;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SessionTimer.Core;

namespace SessionTimer.App.Audio;

/// <summary>
/// Owns the speech thread: queued texts are spoken as they arrive. Speech is synthesized to an
/// in-memory 22.05 kHz mono stream and handed to the same output path as the beeps, so the
/// configured output device applies. Synthesis failures are reported through <see cref="Error"/>.
/// </summary>
public sealed class SpeechAnnouncer : IAnnouncer, IDisposable
{
    private const int SampleRate = 22050;

    /// <summary>Lap calls stop being announced once older than this.</summary>
    private static readonly TimeSpan MaxLapAnnouncementAge = TimeSpan.FromSeconds(10);

    private readonly Thread _thread;
    /// <summary>
    /// Volatile so the speech thread sees options swapped by Configure; Run copies it once per
    /// request so one announcement uses a consistent set.
    /// </summary>
    private volatile SpeechOptions _options;

    /// <summary>
    /// Bounded to 16 pending requests; once full, Announce drops new texts rather than blocking the
    /// caller.
    /// </summary>
    private readonly BlockingCollection<Request> _queue = new(new ConcurrentQueue<Request>(), 16);

    public SpeechAnnouncer(SpeechOptions options)
    {
        _options = options;
        _thread = new Thread(Run) { IsBackground = true, Name = "Speech output" };
        _thread.Start();
    }

    public event Action<Exception>? Error;

    public void Configure(SpeechOptions options) => _options = options;

    /// <summary>Queues a text for speech. Drops it when the queue is full.</summary>
    public void Announce(string text, AnnouncementKind kind) =>
        _queue.TryAdd(new Request(text, kind, Environment.TickCount64));

    /// <summary>Voices installed on this machine (the speech synthesizer's list).</summary>
    public static IReadOnlyList<VoiceDescription> GetInstalledVoices()
    {
        try
        {
            using var synth = new SpeechSynthesizer();
            return synth.GetInstalledVoices()
                .Where(v => v.Enabled)
                .Select(v => new VoiceDescription(v.VoiceInfo.Name, v.VoiceInfo.Culture))
                .OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception)
        {
            return Array.Empty<VoiceDescription>();
        }
    }

    /// <summary>Synthesizer language code for the announcement language setting.</summary>
    public static string LanguageCode(AnnouncementLanguage language) =>
        language is AnnouncementLanguage.English ? "en" : "de";

    private void Run()
    {
        SpeechSynthesizer? synth = null;
        string? appliedKey = null;
        // Blocks until a request arrives and ends only after CompleteAdding, once the queue is
        // drained.
        foreach (var request in _queue.GetConsumingEnumerable())
        {
            // Skip a stale lap call: it has long been acted on already.
            if (request.Kind == AnnouncementKind.LapRemaining &&
                Environment.TickCount64 - request.EnqueuedAt > MaxLapAnnouncementAge.TotalMilliseconds)
            {
                continue;
            }

            var options = _options;
            try
            {
                // Created lazily on this thread and reused across requests; recreated after any
                // failure.
                synth ??= new SpeechSynthesizer();
                SelectVoice(synth, options, ref appliedKey);
                // An alarm call plays the alarm tone first when enabled.
                var parts = new List<ISampleProvider>();
                if (request.Kind == AnnouncementKind.Alarm && options.BeepOnAlarm)
                {
                    parts.Add(Tones.AlarmBeep(SampleRate));
                }

                parts.Add(Synthesize(synth, request.Text));
                AudioPlayer.Play(new ConcatenatingSampleProvider(parts), options.DeviceId, options.Volume / 100f);
            }
            catch (Exception ex)
            {
                // Discards the synthesizer and the applied voice key so the next request starts
                // from a fresh instance and reselects its voice.
                synth?.Dispose();
                synth = null;
                appliedKey = null;
                // Raised on the speech thread, not the caller's thread.
                Error?.Invoke(ex);
            }
        }

        synth?.Dispose();
    }

    /// <summary>
    /// Picks the voice for the current options: the explicitly selected voice, else the first
    /// installed voice matching the language, else the current voice stays.
    /// </summary>
    private static void SelectVoice(SpeechSynthesizer synth, SpeechOptions options, ref string? appliedKey)
    {
        // Caches voice selection by name and language; the voice is only reselected when either
        // setting changes.
        var key = $"{options.VoiceName}|{options.Language}";
        if (key == appliedKey)
        {
            return;
        }

        appliedKey = key;
        if (!string.IsNullOrWhiteSpace(options.VoiceName))
        {
            try
            {
                synth.SelectVoice(options.VoiceName);
                return;
            }
            catch (ArgumentException)
            {
                // Voice no longer installed; fall through to the language voice.
            }
        }

        var code = LanguageCode(options.Language);
        // Takes the first enabled voice whose two-letter language matches; with none, the previous
        // voice stays.
        var match = synth.GetInstalledVoices()
            .Where(v => v.Enabled)
            .FirstOrDefault(v => v.VoiceInfo.Culture.TwoLetterISOLanguageName == code);
        if (match is not null)
        {
            synth.SelectVoice(match.VoiceInfo.Name);
        }
    }

    /// <summary>Renders one text to raw 22.05 kHz mono PCM without touching an output device.</summary>
    private static ISampleProvider Synthesize(SpeechSynthesizer synth, string text)
    {
        var stream = new MemoryStream();
        // Fixed at full scale because loudness is applied later by the player from the options
        // volume.
        synth.Volume = 100;
        synth.SetOutputToAudioStream(
            stream,
            new SpeechAudioFormatInfo(SampleRate, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
        try
        {
            synth.Speak(text);
        }
        finally
        {
            // Detaches the memory stream even when Speak throws, so the synthesizer never keeps
            // writing into it.
            synth.SetOutputToNull();
        }

        // Rewound so playback reads from the first sample written.
        stream.Position = 0;
        return new RawSourceWaveStream(stream, new WaveFormat(SampleRate, 16, 1)).ToSampleProvider();
    }

    public void Dispose()
    {
        _queue.CompleteAdding();
        // Waits at most three seconds; a longer announcement keeps playing on the background
        // thread.
        _thread.Join(TimeSpan.FromSeconds(3));
    }

    private sealed record Request(string Text, AnnouncementKind Kind, long EnqueuedAt);
}
