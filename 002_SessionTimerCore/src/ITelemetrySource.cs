/*
 * Contract for a disposable telemetry feed that can be started, stopped and read.
 */
namespace SessionTimer.Core;

public interface ITelemetrySource : IDisposable
{
    void Start();
    void Stop();
    TelemetryReading Read();
}
