using System;
using System.Collections.Generic;
using System.Linq;

namespace SessionTimer.Core;

/// <summary>
/// The brain of the timer: detects session starts and new laps, decides when a
/// remaining-time alarm has to fire. Pure logic, no time source of its own —
/// every call passes the current time in, which makes the class easy to test.
/// </summary>
public sealed class SessionTracker
{
    /// <summary>
    /// An alarm that becomes due is only spoken while the remaining time is still
    /// within this window below its alarm point — otherwise a late (e.g. spectating)
    /// tuner-in would still receive alarms that are minutes old.
    /// </summary>
    public static readonly TimeSpan AlarmGrace = TimeSpan.FromSeconds(30);

    /// <summary>A <c>SessionTimeRemain</c> above this marks an unlimited session.</summary>
    public const double UnlimitedThresholdSeconds = 24 * 60 * 60;

    /// <summary>Drift of <c>SessionTime</c> that never counts as a restart.</summary>
    public const double RestartToleranceSeconds = 1.0;

    /// <summary>
    /// Add returning false doubles as the "already fired" test, so each minute fires at most once
    /// per session.
    /// </summary>
    private readonly HashSet<int> _firedAlarms = new();

    private bool _initialized;
    private int _sessionNum;
    private double _lastSessionTime;
    private int _lastLapCompleted;
    private TimeSpan? _lastAnnouncementAt;

    public SessionTimeMode Mode { get; private set; }

    /// <summary>Number of sessions the tracker has entered so far.</summary>
    public int SessionStarts { get; private set; }

    /// <summary>Alarm minutes that already fired in the current session.</summary>
    public IReadOnlyCollection<int> FiredAlarms => _firedAlarms;

    /// <summary>
    /// NaN, negative values and anything over a day all count as having no time limit.
    /// </summary>
    public static bool IsUnlimited(double sessionTimeRemain) =>
        sessionTimeRemain > UnlimitedThresholdSeconds
        || sessionTimeRemain < 0
        || double.IsNaN(sessionTimeRemain);

    /// <summary>
    /// Leaves SessionStarts untouched; the next Update re-enters BeginSession because _initialized
    /// is false.
    /// </summary>
    public void Reset()
    {
        _initialized = false;
        _firedAlarms.Clear();
        _lastAnnouncementAt = null;
        Mode = SessionTimeMode.Unknown;
    }

    /// <summary>
    /// Processes one telemetry snapshot.
    /// </summary>
    /// <param name="now">Monotonic clock of the poll loop (e.g. <c>Stopwatch.Elapsed</c>).</param>
    public Announcement? Update(in TelemetrySnapshot snapshot, TimeSpan now, TimerOptions options)
    {
        var remaining = snapshot.SessionTimeRemain;
        Mode = IsUnlimited(remaining) ? SessionTimeMode.Unlimited : SessionTimeMode.Timed;

        // A backwards jump of SessionTime beyond the tolerance counts as a restart even with the
        // same SessionNum.
        if (!_initialized || snapshot.SessionNum != _sessionNum || snapshot.SessionTime < _lastSessionTime - RestartToleranceSeconds)
        {
            BeginSession(snapshot);
            // The first snapshot of a session only seeds state and never speaks, so a
            // half-finished lap is not reported as completed.
            return null;
        }

        _lastSessionTime = snapshot.SessionTime;
        var previousLap = _lastLapCompleted;
        _lastLapCompleted = snapshot.LapCompleted;
        // A negative previous lap count means no lap has been completed yet, so the first increase
        // is not a lap boundary.
        var lapCompleted = previousLap >= 0 && snapshot.LapCompleted > previousLap;

        // Lap counters are still updated above so a later limited reading compares against current
        // laps.
        if (Mode == SessionTimeMode.Unlimited || remaining <= 0)
        {
            return null;
        }

        var running = IsRunning(snapshot.SessionState)
            && options.IsEnabled(snapshot.SessionKind)
            && (!options.OnlyWhenOnTrack || snapshot.IsOnTrack);

        // The smallest due alarm wins — with alarms at 5, 7 and 10 minutes and a
        // remaining time of 6:45 that is 7, not 10; the message must match the time.
        int? alarm = null;
        // Highest first, so a lower due alarm overwrites a higher one in alarm.
        foreach (var minute in options.AlarmMinutes
            .Where(m => m > 0)
            .Distinct()
            .OrderByDescending(m => m))
        {
            var alarmSeconds = minute * 60d;
            // Every passed alarm is marked fired even when it is not spoken, so it cannot fire
            // later once running or after the grace window. E.g. joining at 3:00 marks 5 silently.
            if (remaining <= alarmSeconds && _firedAlarms.Add(minute))
            {
                // Within grace: alarm 2 fires while remaining is in (90, 120] seconds.
                if (running && remaining > alarmSeconds - AlarmGrace.TotalSeconds)
                {
                    alarm = minute;
                }
            }
        }

        if (alarm is { } due)
        {
            // Alarms reset the lap gap, so a lap announcement cannot follow one within
            // MinTimeBetweenAnnouncements.
            _lastAnnouncementAt = now;
            return new Announcement(AnnouncementKind.Alarm, remaining, due);
        }

        if (lapCompleted && running && options.LapAnnouncementsEnabled
            && (_lastAnnouncementAt is not { } last || now - last >= options.MinTimeBetweenAnnouncements))
        {
            _lastAnnouncementAt = now;
            return new Announcement(AnnouncementKind.LapRemaining, remaining);
        }

        return null;
    }

    private void BeginSession(in TelemetrySnapshot snapshot)
    {
        _initialized = true;
        _sessionNum = snapshot.SessionNum;
        _lastSessionTime = snapshot.SessionTime;
        _lastLapCompleted = snapshot.LapCompleted;
        _firedAlarms.Clear();
        _lastAnnouncementAt = null;
        SessionStarts++;
    }

    /// <summary>
    /// Announcements are spoken only in these states; other states stay silent though alarms still
    /// get consumed.
    /// </summary>
    private static bool IsRunning(IRacingSessionState state) =>
        state is IRacingSessionState.Warmup or IRacingSessionState.ParadeLaps
            or IRacingSessionState.Racing or IRacingSessionState.Checkered;
}
