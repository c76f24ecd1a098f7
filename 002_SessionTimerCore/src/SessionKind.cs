/*
 * Classifies sessions by type and time limit; Unknown is each enum's zero default.
 */
namespace SessionTimer.Core;

public enum SessionKind
{
    Unknown,
    Practice,
    Qualify,
    Race
}

public enum SessionTimeMode
{
    Unknown,
    Timed,
    Unlimited
}
