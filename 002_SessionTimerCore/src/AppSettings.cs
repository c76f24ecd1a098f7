/*
 * User preferences that SettingsStore persists as JSON, with defaults set by property initializers
 * and, for language, by CreateDefault from the UI culture. Normalize repairs values after loading,
 * ToTimerOptions maps the result onto the timer's options, and Clone makes an independent copy by
 * round-tripping through the same JSON options the store uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace SessionTimer.Core;

public sealed class AppSettings
{
    /// <summary>
    /// Normalize drops alarm entries above this bound rather than clamping them.
    /// </summary>
    public const int MaxAlarmMinutes = 600;
    public const int MaxMinSecondsBetweenAnnouncements = 600;

    /// <summary>
    /// This array is static and shared, but each instance gets its own list through ToList, so
    /// changing one instance's alarms does not change the defaults.
    /// </summary>
    public static readonly int[] DefaultAlarmMinutes = { 5, 2, 1 };

    public AnnouncementLanguage Language { get; set; }

    public string? VoiceName { get; set; }

    public string? OutputDeviceId { get; set; }

    public bool StartWithWindows { get; set; }

    public bool StartMinimized { get; set; }

    public List<int> AlarmMinutes { get; set; } = DefaultAlarmMinutes.ToList();

    public bool AlarmBeepEnabled { get; set; } = true;

    public bool LapAnnouncementsEnabled { get; set; } = true;

    public int MinSecondsBetweenAnnouncements { get; set; } = 20;

    public bool AnnouncePractice { get; set; } = true;

    public bool AnnounceQualify { get; set; } = true;

    public bool AnnounceRace { get; set; } = true;

    public bool OnlyWhenOnTrack { get; set; } = true;

    public int Volume { get; set; } = 80;

    public bool MinimizeToTray { get; set; } = true;

    public AppSettings Normalize()
    {
        // A null list becomes empty; for example, [1, 5, 0, 5, 700] becomes [5, 1] because zero
        // and 700 are removed, the duplicate 5 is merged, and the rest is sorted largest first.
        AlarmMinutes = (AlarmMinutes ?? new List<int>())
            .Where(m => m > 0 && m <= MaxAlarmMinutes)
            .Distinct()
            .OrderByDescending(m => m)
            .ToList();
        Volume = Math.Clamp(Volume, 0, 100);
        MinSecondsBetweenAnnouncements = Math.Clamp(MinSecondsBetweenAnnouncements, 0, MaxMinSecondsBetweenAnnouncements);
        // An enum value with no defined member resets to English.
        if (!Enum.IsDefined(Language))
        {
            Language = AnnouncementLanguage.English;
        }
        return this;
    }

    public TimerOptions ToTimerOptions()
    {
        // Expects Normalize to have run so that alarms are bounded and sorted; ToArray copies the
        // list, so later edits to AlarmMinutes do not reach the options.
        return new TimerOptions
        {
            AlarmMinutes = AlarmMinutes.ToArray(),
            LapAnnouncementsEnabled = LapAnnouncementsEnabled,
            MinTimeBetweenAnnouncements = TimeSpan.FromSeconds(MinSecondsBetweenAnnouncements),
            PracticeEnabled = AnnouncePractice,
            QualifyEnabled = AnnounceQualify,
            RaceEnabled = AnnounceRace,
            OnlyWhenOnTrack = OnlyWhenOnTrack,
        };
    }

    public AppSettings Clone()
    {
        // The serialize-deserialize round trip produces a new list as well as a new object, so
        // changing the copy's alarms leaves the original unchanged.
        return JsonSerializer.Deserialize<AppSettings>(
            JsonSerializer.Serialize(this, SettingsStore.JsonOptions),
            SettingsStore.JsonOptions)!;
    }

    public static AppSettings CreateDefault(CultureInfo uiCulture)
    {
        // Only a UI culture whose two-letter language is "de" selects German; every other culture
        // gets English.
        return new AppSettings
        {
            Language = uiCulture.TwoLetterISOLanguageName == "de"
                ? AnnouncementLanguage.German
                : AnnouncementLanguage.English,
        };
    }
}
