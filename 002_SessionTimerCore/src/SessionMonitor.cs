/*
 * Drives a SessionTracker from a telemetry source. A background loop calls Tick at a fixed period.
 * Each tick reads the source, feeds connected snapshots to the tracker, formats and speaks any
 * resulting announcement, and raises StatusUpdated. Configure may be called from another thread,
 * because Tick copies the options and language under a lock. Dispose stops the loop before
 * disposing the source.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace SessionTimer.Core;

/// <summary>
/// The central loop: polls telemetry, tracks the session and announces the
/// remaining time at the configured alarm points.
/// </summary>
public sealed class SessionMonitor : IDisposable
{
    /// <summary>Default polling interval — ~10 Hz is plenty for <c>SessionTime</c>.</summary>
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMilliseconds(100);

    private readonly ITelemetrySource _source;
    private readonly IAnnouncer _announcer;
    private readonly TimeSpan _pollInterval;
    /// <summary>
    /// Tracker state carries across ticks and is reset only when a connected source goes
    /// disconnected.
    /// </summary>
    private readonly SessionTracker _tracker = new();
    private readonly object _optionsLock = new();

    private TimerOptions _options = new();
    private AnnouncementLanguage _language;
    /// <summary>
    /// Remembers the previous tick's connection, so the reset happens once per
    /// connected-to-disconnected transition.
    /// </summary>
    private bool _wasConnected;
    /// <summary>
    /// Repeated in every status until a disconnect clears it.
    /// </summary>
    private string? _lastAnnouncement;

    private CancellationTokenSource? _cts;
    private Task? _loop;

    public SessionMonitor(ITelemetrySource source, IAnnouncer announcer, TimeSpan? pollInterval = null)
    {
        _source = source;
        _announcer = announcer;
        _pollInterval = pollInterval ?? DefaultPollInterval;
    }

    /// <summary>Fires after every tick with the current state (also ticked manually).</summary>
    public event Action<MonitorStatus>? StatusUpdated;

    /// <summary>Fires whenever a tick of the poll loop throws; the loop keeps running.</summary>
    public event Action<Exception>? Error;

    public void Configure(TimerOptions options, AnnouncementLanguage language)
    {
        lock (_optionsLock)
        {
            _options = options;
            _language = language;
        }
    }

    public void Start()
    {
        // A second Start while a loop exists does nothing.
        if (_loop is not null)
        {
            return;
        }

        _source.Start();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _loop = Task.Run(() => RunAsync(token), token);
    }

    public async Task StopAsync()
    {
        if (_cts is null || _loop is null)
        {
            return;
        }

        _cts.Cancel();
        try
        {
            // A cancelled WaitForNextTickAsync surfaces here as OperationCanceledException.
            await _loop.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // expected
        }

        // Stopped only after the loop has ended, so the loop never reads a stopped source.
        _source.Stop();
        _cts.Dispose();
        _cts = null;
        // Clearing both lets Start run again later.
        _loop = null;
    }

    private async Task RunAsync(CancellationToken token)
    {
        var stopwatch = Stopwatch.StartNew();
        using var timer = new PeriodicTimer(_pollInterval);

        // The do-while ticks once immediately, before the first period elapses.
        do
        {
            try
            {
                Tick(stopwatch.Elapsed);
            }
            catch (Exception ex)
            {
                // Reporting instead of rethrowing keeps one failing tick from ending the loop.
                Error?.Invoke(ex);
            }
        }
        while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false));
    }

    /// <summary>
    /// Processes one poll: reads telemetry and, if necessary, speaks. Exposed to
    /// make the monitor deterministically testable without threads or clocks.
    /// </summary>
    public MonitorStatus Tick(TimeSpan now)
    {
        TimerOptions options;
        AnnouncementLanguage language;
        // Both values are copied under one lock, so a concurrent Configure cannot pair new options
        // with the old language.
        lock (_optionsLock)
        {
            options = _options;
            language = _language;
        }

        var reading = _source.Read();

        if (!reading.IsConnected)
        {
            if (_wasConnected)
            {
                _tracker.Reset();
                _lastAnnouncement = null;
            }

            _wasConnected = false;
            return Publish(new MonitorStatus(false, null, SessionTimeMode.Unknown, null));
        }

        _wasConnected = true;

        if (reading.Snapshot is not { } snapshot)
        {
            // A connection without a snapshot reports Unknown mode but keeps the last announcement
            // text.
            return Publish(new MonitorStatus(true, null, SessionTimeMode.Unknown, _lastAnnouncement));
        }

        var announcement = _tracker.Update(snapshot, now, options);
        if (announcement is { } value)
        {
            var text = AnnouncementFormatter.Format(value, language);
            _lastAnnouncement = text;
            _announcer.Announce(text, value.Kind);
        }

        return Publish(new MonitorStatus(true, snapshot, _tracker.Mode, _lastAnnouncement));
    }

    private MonitorStatus Publish(MonitorStatus status)
    {
        // Handlers run synchronously on the caller's thread, which is a pool thread when the loop
        // ticks.
        StatusUpdated?.Invoke(status);
        return status;
    }

    public void Dispose()
    {
        // Blocks until the loop has finished.
        StopAsync().GetAwaiter().GetResult();
        _source.Dispose();
    }
}
