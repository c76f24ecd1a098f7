/*
 * Maps free-text session types to a SessionKind by case-insensitive substring checks, returning
 * Unknown for blank or unmatched text.
 */
namespace SessionTimer.Core;

public static class SessionKindParser
{
    public static SessionKind Parse(string sessionType)
    {
        if (string.IsNullOrWhiteSpace(sessionType))
            return SessionKind.Unknown;

        var value = sessionType.Trim();
        // Checks run in order, so text containing both markers, such as "Race Qualifying", yields
        // Qualify rather than Race.
        if (value.Contains("Qualif", StringComparison.OrdinalIgnoreCase))
            return SessionKind.Qualify;
        if (value.Contains("Race", StringComparison.OrdinalIgnoreCase))
            return SessionKind.Race;
        // Warmup and Testing are also classed as Practice.
        if (value.Contains("Practice", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("Warmup", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("Testing", StringComparison.OrdinalIgnoreCase))
            return SessionKind.Practice;

        return SessionKind.Unknown;
    }
}
