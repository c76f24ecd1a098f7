/*
 * Turns remaining session time and alarm events into spoken-style English or German sentences, and
 * remaining time into a zero-padded clock string. Format sends alarms to FormatAlarm and
 * everything else to FormatRemaining, and FormatTest reuses FormatRemaining with a fixed 750
 * seconds. Remaining time under 120 seconds is counted in seconds; from 120 up it is counted in
 * whole hours and minutes, and leftover seconds are dropped. Alarm text spells counts from 0 to 20
 * as words from fixed tables and uses digits outside that range.
 */
using System;
using System.Globalization;

namespace SessionTimer.Core;

public static class AnnouncementFormatter
{
    /// <summary>
    /// Below this many whole seconds FormatRemaining counts seconds, and at or above it counts
    /// minutes.
    /// </summary>
    public const int SecondsThreshold = 120;

    /// <summary>
    /// The tables are indexed by count and cover 0 to 20, so they need exactly 21 entries in order.
    /// </summary>
    private static readonly string[] GermanNumbers =
    {
        "null", "eine", "zwei", "drei", "vier", "fünf", "sechs", "sieben", "acht", "neun", "zehn",
        "elf", "zwölf", "dreizehn", "vierzehn", "fünfzehn", "sechzehn", "siebzehn", "achtzehn", "neunzehn", "zwanzig"
    };

    private static readonly string[] EnglishNumbers =
    {
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
        "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen", "twenty"
    };

    public static string Format(Announcement announcement, AnnouncementLanguage language)
    {
        if (announcement.Kind == AnnouncementKind.Alarm)
        {
            return FormatAlarm(announcement.AlarmMinutes, language);
        }
        return FormatRemaining(announcement.SecondsRemaining, language);
    }

    public static string FormatRemaining(double secondsRemaining, AnnouncementLanguage language)
    {
        // Negative input clamps to zero and fractions are floored, so 59.9 gives 59 and -3 gives
        // 0.
        int totalSeconds = (int)Math.Floor(Math.Max(0d, secondsRemaining));
        if (totalSeconds < SecondsThreshold)
        {
            if (language == AnnouncementLanguage.German)
            {
                return totalSeconds == 1 ? "Noch eine Sekunde" : $"Noch {totalSeconds} Sekunden";
            }
            return totalSeconds == 1 ? "1 second remaining" : $"{totalSeconds} seconds remaining";
        }

        // Integer division drops leftover seconds, so 3725 seconds gives 62 minutes, which is 1
        // hour and 2 minutes.
        int totalMinutes = totalSeconds / 60;
        int hours = totalMinutes / 60;
        int minutes = totalMinutes % 60;

        if (language == AnnouncementLanguage.German)
        {
            if (hours == 0)
            {
                // No singular form is needed here because reaching this branch means at least 120
                // seconds and no full hour, so minutes is at least 2.
                return $"Noch {minutes} Minuten";
            }
            string germanHours = hours == 1 ? "eine Stunde" : $"{hours} Stunden";
            if (minutes == 0)
            {
                return "Noch " + germanHours;
            }
            string germanMinutes = minutes == 1 ? "eine Minute" : $"{minutes} Minuten";
            return "Noch " + germanHours + " und " + germanMinutes;
        }

        if (hours == 0)
        {
            return $"{minutes} minutes remaining";
        }
        string englishHours = hours == 1 ? "1 hour" : $"{hours} hours";
        if (minutes == 0)
        {
            return englishHours + " remaining";
        }
        string englishMinutes = minutes == 1 ? "1 minute" : $"{minutes} minutes";
        return englishHours + " and " + englishMinutes + " remaining";
    }

    public static string FormatAlarm(int minutes, AnnouncementLanguage language)
    {
        if (language == AnnouncementLanguage.German)
        {
            string germanUnit = minutes == 1 ? "Minute" : "Minuten";
            // For example, 5 becomes "Five minutes to session end", while 25 is past the table and
            // reads "25 minutes to session end".
            return Capitalize(NumberWord(minutes, GermanNumbers)) + " " + germanUnit + " bis Sessionende";
        }
        string englishUnit = minutes == 1 ? "minute" : "minutes";
        return Capitalize(NumberWord(minutes, EnglishNumbers)) + " " + englishUnit + " to session end";
    }

    public static string FormatTest(AnnouncementLanguage language)
    {
        // 750 seconds floors to 12 minutes, so the English text reads "Test. 12 minutes
        // remaining".
        return "Test. " + FormatRemaining(750d, language);
    }

    public static string FormatClock(double secondsRemaining)
    {
        // Floors the input the same way FormatRemaining does, so the clock and the spoken text
        // agree on whole seconds.
        TimeSpan remaining = TimeSpan.FromSeconds(Math.Floor(Math.Max(0d, secondsRemaining)));
        if (remaining.TotalHours >= 1d)
        {
            // Hours are not wrapped at 24, so 90061 seconds shows "25:01:01", and under an hour
            // 125 seconds shows "02:05".
            return $"{(int)remaining.TotalHours}:{remaining.Minutes:00}:{remaining.Seconds:00}";
        }
        return $"{remaining.Minutes:00}:{remaining.Seconds:00}";
    }

    private static string NumberWord(int n, string[] words)
    {
        // Negative or too-large counts fall back to invariant-culture digits instead of indexing
        // outside the table.
        if (n < 0 || n >= words.Length)
        {
            return n.ToString(CultureInfo.InvariantCulture);
        }
        return words[n];
    }

    private static string Capitalize(string s)
    {
        // Digit fallbacks start with a digit or a minus sign, so they pass through unchanged.
        if (s.Length != 0 && char.IsLetter(s[0]))
        {
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }
        return s;
    }
}
