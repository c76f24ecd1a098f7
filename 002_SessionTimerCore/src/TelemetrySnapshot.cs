/*
 * Holds one poll's session timing, lap count, session identity and state values.
 */
namespace SessionTimer.Core;

public readonly record struct TelemetrySnapshot(
    double SessionTime,
    double SessionTimeRemain,
    int LapCompleted,
    int SessionNum,
    IRacingSessionState SessionState,
    bool IsOnTrack,
    SessionKind SessionKind,
    string? SessionTypeName = null);
