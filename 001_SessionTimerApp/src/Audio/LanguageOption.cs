using SessionTimer.Core;

namespace SessionTimer.App.Audio;

/// <summary>Settings choice for the announcement language.</summary>
public sealed record LanguageOption(AnnouncementLanguage Value, string Display);

/// <summary>One installed text-to-speech voice, surfaced in the Settings dropdown.</summary>
public sealed record VoiceOption(string Name, string Display);

/// <summary>One enumerated audio output device for the Speak settings dropdown.</summary>
public sealed record DeviceOption(string Id, string Display);
