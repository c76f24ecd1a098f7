using System.Globalization;
using SessionTimer.Core;

namespace SessionTimer.App.Audio;

/// <summary>
/// What the speech thread needs for one announcement; a null voice picks one by language, a null
/// device plays on the default device, and volume runs from 0 to 100.
/// </summary>
public sealed record SpeechOptions(
    AnnouncementLanguage Language,
    string? VoiceName,
    string? DeviceId,
    int Volume,
    bool BeepOnAlarm);

/// <summary>One installed text-to-speech voice and the culture it speaks.</summary>
public sealed record VoiceDescription(string Name, CultureInfo Culture);
