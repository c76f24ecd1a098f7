using System;
using System.Collections.Generic;

namespace SessionTimer.Core;

/// <summary>User-facing configuration, persisted as JSON.</summary>
public sealed record TimerOptions
{
    /// <summary>
    /// Alarm points in minutes — remaining time at which the driver is told.
    /// </summary>
    public IReadOnlyList<int> AlarmMinutes { get; init; } = [5, 2, 1];

    /// <summary>Additionally announce the remaining time at every lap boundary.</summary>
    public bool LapAnnouncementsEnabled { get; init; } = true;

    /// <summary>Minimum gap before a lap announcement, so dense lap announcements don't interrupt each other.</summary>
    public TimeSpan MinTimeBetweenAnnouncements { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>Announce during practice sessions.</summary>
    public bool PracticeEnabled { get; init; } = true;

    /// <summary>Announce during qualifying.</summary>
    public bool QualifyEnabled { get; init; } = true;

    /// <summary>Announce during the race.</summary>
    public bool RaceEnabled { get; init; } = true;

    /// <summary>Only announce while the car is on the track surface.</summary>
    public bool OnlyWhenOnTrack { get; init; } = true;

    /// <summary>
    /// Session kinds without their own switch here are always enabled, so a new kind announces
    /// until a setting is added.
    /// </summary>
    public bool IsEnabled(SessionKind kind) => kind switch
    {
        SessionKind.Practice => PracticeEnabled,
        SessionKind.Qualify => QualifyEnabled,
        SessionKind.Race => RaceEnabled,
        _ => true,
    };
}
