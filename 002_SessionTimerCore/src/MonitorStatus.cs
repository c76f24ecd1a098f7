namespace SessionTimer.Core;

/// <summary>
/// A point-in-time snapshot of the telemetry the monitor publishes to the UI.
/// </summary>
public sealed record MonitorStatus(
    bool IsConnected,
    TelemetrySnapshot? Snapshot,
    SessionTimeMode Mode,
    string LastAnnouncement);
