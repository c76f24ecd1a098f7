using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SessionTimer.App.Audio;

/// <summary>One active audio output endpoint.</summary>
public sealed record AudioDevice(string Id, string Name);

/// <summary>Plays sample streams on a chosen WASAPI output device.</summary>
public static class AudioPlayer
{
    /// <summary>Active output endpoints; empty when they cannot be listed.</summary>
    public static IReadOnlyList<AudioDevice> GetOutputDevices()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            return enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                .Select(d => new AudioDevice(d.ID, d.FriendlyName))
                .ToList();
        }
        catch (Exception)
        {
            return Array.Empty<AudioDevice>();
        }
    }

    /// <summary>
    /// Plays the source at the given volume (0..1) and returns once playback has ended. A null or
    /// no longer present device id plays on the default device.
    /// </summary>
    public static void Play(ISampleProvider source, string? deviceId, float volume)
    {
        using var enumerator = new MMDeviceEnumerator();
        var device = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
            .FirstOrDefault(d => d.ID == deviceId)
            ?? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        // Shared mode lets the audio engine convert the 22.05 kHz mono stream to the device format.
        using var output = new WasapiPlayerBuilder().WithDevice(device).WithSharedMode().Build();
        using var ended = new ManualResetEventSlim();
        Exception? error = null;
        output.PlaybackStopped += (_, args) =>
        {
            error = args.Exception;
            ended.Set();
        };
        output.Init(new VolumeSampleProvider(source) { Volume = volume }.ToWaveProvider());
        output.Play();
        ended.Wait();
        if (error is not null)
        {
            throw error;
        }
    }
}
