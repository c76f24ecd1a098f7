/*
 * Session state codes with explicit integer values, with Invalid as the zero default.
 */
namespace SessionTimer.Core;

public enum IRacingSessionState
{
    Invalid = 0,
    GetInCar = 1,
    Warmup = 2,
    ParadeLaps = 3,
    Racing = 4,
    Checkered = 5,
    CoolDown = 6
}
