namespace SessionTimer.App.Services;

/// <summary>
/// Keeps one running copy per user: the first copy creates a named event in the per-user Local
/// namespace and holds it; a later copy finds it, signals it to ask for the window and exits.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private const string ShowEventName = @"Local\iRacingSessionTimer.Show";

    private readonly EventWaitHandle _showRequest;
    private RegisteredWaitHandle? _listener;

    private SingleInstance(EventWaitHandle showRequest)
    {
        _showRequest = showRequest;
    }

    /// <summary>
    /// Returns the guard for the first copy; a later copy signals the running one and gets null.
    /// </summary>
    public static SingleInstance? TryAcquire()
    {
        var handle = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName, out var createdNew);
        if (createdNew)
        {
            return new SingleInstance(handle);
        }

        handle.Set();
        handle.Dispose();
        return null;
    }

    /// <summary>Calls <paramref name="show"/> on a pool thread each time a later copy asks.</summary>
    public void ListenForShowRequests(Action show)
    {
        _listener = ThreadPool.RegisterWaitForSingleObject(
            _showRequest, (_, _) => show(), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    public void Dispose()
    {
        _listener?.Unregister(null);
        _showRequest.Dispose();
    }
}
