/*
 * Pairs a connection flag with an optional snapshot; Disconnected is the shared empty reading.
 */
namespace SessionTimer.Core;

public readonly record struct TelemetryReading(
    bool IsConnected,
    TelemetrySnapshot? Snapshot)
{
    public static TelemetryReading Disconnected { get; } = new(false, null);
}
