/*
 * Drives SessionMonitor tick by tick, setting the next snapshot before each synchronous Tick and
 * reading back what was spoken. The cases cover alarm crossings, the grace window, restarts, lap
 * calls with their minimum gap, the on-track and session kind filters, status reporting, and a
 * background poll loop that must survive a throwing read.
 */
using SessionTimer.Core;

namespace SessionTimer.Tests;

/// <summary>
/// Drives SessionMonitor as the App joins it: a scripted telemetry source and a recording announcer.
/// </summary>
public class SessionMonitorTests
{
    /// <summary>
    /// Read returns the Reader result when one is set and Next otherwise; Said records every
    /// announcement in order, and Stopped notes that Stop was called.
    /// </summary>
    private sealed class Rig : ITelemetrySource, IAnnouncer
    {
        public TelemetryReading Next = TelemetryReading.Disconnected;
        public Func<TelemetryReading>? Reader;
        public readonly List<(string Text, AnnouncementKind Kind)> Said = new();
        public bool Stopped;

        public void Start() { }
        public void Stop() => Stopped = true;
        public TelemetryReading Read() => Reader?.Invoke() ?? Next;
        public void Dispose() { }
        public void Announce(string text, AnnouncementKind kind) => Said.Add((text, kind));
    }

    private readonly Rig _rig = new();
    private readonly SessionMonitor _monitor;
    private readonly AppSettings _settings = new() { Language = AnnouncementLanguage.English };

    public SessionMonitorTests()
    {
        _monitor = new SessionMonitor(_rig, _rig);
        Configure();
    }

    /// <summary>
    /// Tests call this again after changing _settings so the monitor gets options built from the
    /// new values.
    /// </summary>
    private void Configure() => _monitor.Configure(_settings.ToTimerOptions(), _settings.Language);

    /// <summary>One tick with a race snapshot; SessionTime grows as the remaining time falls.</summary>
    private MonitorStatus Tick(double second, double remain, int lap = 0, double? time = null, int num = 0,
        IRacingSessionState state = IRacingSessionState.Racing, bool onTrack = true, SessionKind kind = SessionKind.Race)
    {
        // SessionTime defaults to 10000 minus remain, so remain 310 gives 9690 and 299 gives 9701,
        // rising as the session runs; passing time lets a test make it jump back.
        _rig.Next = new TelemetryReading(true,
            new TelemetrySnapshot(time ?? 10_000 - remain, remain, lap, num, state, onTrack, kind, "Race"));
        return _monitor.Tick(TimeSpan.FromSeconds(second));
    }

    [Theory]
    [InlineData(AnnouncementLanguage.English, "Five minutes to session end")]
    [InlineData(AnnouncementLanguage.German, "Fünf Minuten bis Sessionende")]
    public void Alarm_CrossingFiveMinutes_SpeaksOncePerSession(AnnouncementLanguage language, string expected)
    {
        _settings.Language = language;
        Configure();

        // The drop from 305 to 299 seconds crosses five minutes; the tick at 290 must not repeat
        // it.
        Tick(0, 310);
        Tick(1, 305);
        var status = Tick(2, 299);
        Tick(3, 290);

        Assert.Equal(new[] { (expected, AnnouncementKind.Alarm) }, _rig.Said);
        Assert.Equal(expected, status.LastAnnouncement);
    }

    [Fact]
    public void LapCall_SpeaksRemainingTime_NotInsideMinimumGap()
    {
        // The first tick gives no call; of the three lap changes after it, only two are spoken,
        // with 890 and 870 seconds both truncated to 14 minutes.
        Tick(0, 900, lap: 1);
        Tick(1, 890, lap: 2);
        Tick(10, 880, lap: 3);
        Tick(30, 870, lap: 4);

        Assert.Equal(new[]
        {
            ("14 minutes remaining", AnnouncementKind.LapRemaining),
            ("14 minutes remaining", AnnouncementKind.LapRemaining),
        }, _rig.Said);
    }

    [Fact]
    public void Status_DisconnectedNoDataAndUnlimited()
    {
        // With nothing connected, the status is disconnected with a null second value, Unknown
        // mode and no announcement.
        Assert.Equal(new MonitorStatus(false, null, SessionTimeMode.Unknown, null!), _monitor.Tick(TimeSpan.Zero));

        Tick(0, 310);
        Tick(1, 299);
        // Connected without a snapshot keeps the last announcement but reports Unknown mode.
        _rig.Next = new TelemetryReading(true, null);
        Assert.Equal(new MonitorStatus(true, null, SessionTimeMode.Unknown, "Five minutes to session end"),
            _monitor.Tick(TimeSpan.FromSeconds(2)));

        // A negative remaining time reads as Unlimited, and a positive one switches back to Timed.
        var unlimited = Tick(3, -1);
        Assert.Equal(SessionTimeMode.Unlimited, unlimited.Mode);
        Assert.Equal(SessionTimeMode.Timed, Tick(4, 200).Mode);

        // Disconnecting forgets the last announcement and the session.
        _rig.Next = TelemetryReading.Disconnected;
        Assert.Null(_monitor.Tick(TimeSpan.FromSeconds(5)).LastAnnouncement);
    }

    [Fact]
    public async Task PollLoop_ReportsErrorsAndKeepsPolling_StopStopsSource()
    {
        var failures = 0;
        // The first Read throws and each later one returns Disconnected, so the loop has to raise
        // Error and then still publish a status.
        _rig.Reader = () => failures++ == 0 ? throw new InvalidOperationException("bad frame") : TelemetryReading.Disconnected;
        // A 10 ms poll interval keeps the test quick; the completion sources keep only the first
        // error and the first status.
        using var monitor = new SessionMonitor(_rig, _rig, TimeSpan.FromMilliseconds(10));
        var error = new TaskCompletionSource<Exception>();
        var status = new TaskCompletionSource<MonitorStatus>();
        monitor.Error += e => error.TrySetResult(e);
        monitor.StatusUpdated += s => status.TrySetResult(s);

        monitor.Start();

        Assert.Equal("bad frame", (await error.Task.WaitAsync(TimeSpan.FromSeconds(5))).Message);
        Assert.False((await status.Task.WaitAsync(TimeSpan.FromSeconds(5))).IsConnected);
        await monitor.StopAsync();
        Assert.True(_rig.Stopped);
    }

    [Fact]
    public void Alarm_GraceWindowAndSmallestDueAlarm()
    {
        // Tick 1 drops from 660 to 405 seconds, crossing ten and seven minutes at once, yet only
        // seven is spoken.
        _settings.AlarmMinutes = new List<int> { 10, 7, 5 };
        Configure();

        Tick(0, 660);
        // 10 minutes passed 3:15 ago, beyond the grace window; 7 minutes passed 15 s ago.
        Tick(1, 405);
        // 5 minutes passed 31 s ago: too late to speak.
        Tick(2, 269);

        Assert.Equal(new[] { ("Seven minutes to session end", AnnouncementKind.Alarm) }, _rig.Said);
    }

    [Fact]
    public void Alarm_PassedWhileNotRunning_IsConsumedSilently()
    {
        // Five minutes is crossed while in GetInCar, so once racing resumes at 295 that alarm is
        // already used up.
        Tick(0, 310, state: IRacingSessionState.GetInCar);
        Tick(1, 299, state: IRacingSessionState.GetInCar);
        Tick(2, 295);

        Assert.Empty(_rig.Said);
    }

    [Fact]
    public void Alarm_FiresAgainAfterRestart()
    {
        Tick(0, 310);
        Tick(1, 299);
        // A new session number restarts tracking.
        Tick(2, 310, num: 1);
        Tick(3, 299, num: 1);
        // So does SessionTime jumping back in the same session.
        Tick(4, 310, num: 1, time: 5);
        Tick(5, 299, num: 1, time: 16);

        // One alarm per tracked run: the second after the session number changes, the third after
        // SessionTime falls from 9701 to 5.
        Assert.Equal(3, _rig.Said.Count(s => s.Kind == AnnouncementKind.Alarm));
    }

    [Fact]
    public void LapCall_OnlyWhenOnTrack()
    {
        // Off-track lap changes are silent while OnlyWhenOnTrack is on; after it is turned off,
        // the very next lap change is spoken.
        Tick(0, 900, lap: 1, onTrack: false);
        Tick(1, 890, lap: 2, onTrack: false);
        Assert.Empty(_rig.Said);

        _settings.OnlyWhenOnTrack = false;
        Configure();
        Tick(2, 880, lap: 3, onTrack: false);
        Assert.Single(_rig.Said);
    }

    [Fact]
    public void DisabledSessionKind_StaysSilent()
    {
        // With qualifying announcements off, neither the alarm crossing nor the lap changes in a
        // Qualify session are spoken.
        _settings.AnnounceQualify = false;
        Configure();

        Tick(0, 310, lap: 1, kind: SessionKind.Qualify);
        Tick(1, 299, lap: 2, kind: SessionKind.Qualify);
        Tick(2, 200, lap: 3, kind: SessionKind.Qualify);

        Assert.Empty(_rig.Said);
    }
}
