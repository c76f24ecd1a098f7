/*
 * Declares an announcement sink that takes text and its kind, plus language choices.
 */
namespace SessionTimer.Core;

public enum AnnouncementKind
{
    LapRemaining,
    Alarm
}

public enum AnnouncementLanguage
{
    German,
    English
}

public interface IAnnouncer
{
    void Announce(string text, AnnouncementKind kind);
}
