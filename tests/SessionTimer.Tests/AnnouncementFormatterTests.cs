using SessionTimer.Core;

namespace SessionTimer.Tests;

/// <summary>
/// Pins the spoken and clock texts built from remaining seconds or alarm minutes, in English and
/// German.
/// </summary>
public class AnnouncementFormatterTests
{
    private const AnnouncementLanguage En = AnnouncementLanguage.English;
    private const AnnouncementLanguage De = AnnouncementLanguage.German;

    /// <summary>
    /// Fractions are truncated (1.9 gives 1 second, 119.9 gives 119) and negatives clamp to 0. From
    /// 120 seconds on, whole minutes are used and hours are split off with seconds dropped, so 3725
    /// gives 1 hour and 2 minutes. A zero minute part is left out, and German says a count of one
    /// as a word.
    /// </summary>
    [Theory]
    [InlineData(1.9, En, "1 second remaining")]
    [InlineData(1, De, "Noch eine Sekunde")]
    [InlineData(119.9, En, "119 seconds remaining")]
    [InlineData(-5, De, "Noch 0 Sekunden")]
    [InlineData(120, En, "2 minutes remaining")]
    [InlineData(3725, En, "1 hour and 2 minutes remaining")]
    [InlineData(3660, De, "Noch eine Stunde und eine Minute")]
    [InlineData(7200, En, "2 hours remaining")]
    [InlineData(7260, De, "Noch 2 Stunden und eine Minute")]
    [InlineData(3600, De, "Noch eine Stunde")]
    public void FormatRemaining_SecondsBelowTwoMinutes_HoursAndSingulars(double seconds, AnnouncementLanguage language, string expected)
    {
        Assert.Equal(expected, AnnouncementFormatter.FormatRemaining(seconds, language));
    }

    /// <summary>
    /// Counts up to twenty are spelled out and capitalized; 30 stays as digits.
    /// </summary>
    [Theory]
    [InlineData(1, En, "One minute to session end")]
    [InlineData(1, De, "Eine Minute bis Sessionende")]
    [InlineData(20, En, "Twenty minutes to session end")]
    [InlineData(30, De, "30 Minuten bis Sessionende")]
    public void FormatAlarm_SpellsUpToTwenty(int minutes, AnnouncementLanguage language, string expected)
    {
        Assert.Equal(expected, AnnouncementFormatter.FormatAlarm(minutes, language));
    }

    /// <summary>
    /// Below an hour the clock is mm:ss with seconds truncated (299.7 gives 04:59); from an hour on
    /// it is h:mm:ss with hours unbounded.
    /// </summary>
    [Theory]
    [InlineData(299.7, "04:59")]
    [InlineData(-3, "00:00")]
    [InlineData(3723, "1:02:03")]
    [InlineData(90000, "25:00:00")]
    public void FormatClock_MinutesOrHours(double seconds, string expected)
    {
        Assert.Equal(expected, AnnouncementFormatter.FormatClock(seconds));
    }
}
