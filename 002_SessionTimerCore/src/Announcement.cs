namespace SessionTimer.Core;

/// <summary>A single utterance the monitor decided to speak.</summary>
public readonly record struct Announcement(
    AnnouncementKind Kind,
    double SecondsRemaining,
    int AlarmMinutes = 0);
