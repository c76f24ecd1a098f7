using SessionTimer.Core;

namespace SessionTimer.Tests;

/// <summary>
/// Checks that session types are read by session number from the YAML text, and that free-text
/// session names map to session kinds.
/// </summary>
public class SessionInfoTests
{
    /// <summary>
    /// Only entries under SessionInfo.Sessions may count: the WeekendInfo SessionType and the
    /// DriverInfo entry numbered 3 must be ignored, and single or double quotes around a value are
    /// stripped.
    /// </summary>
    private const string Yaml =
        "---\r\nWeekendInfo:\r\n SessionType: Ignored\r\nSessionInfo:\r\n Sessions:\r\n" +
        " - SessionNum: 0\r\n   SessionLaps: unlimited\r\n   SessionType: Practice\r\n" +
        " - SessionNum: 1\r\n   SessionType: 'Lone Qualify'\r\n" +
        " - SessionNum: 2\r\n   SessionType: \"Race\"\r\nDriverInfo:\r\n - SessionNum: 3\r\n   SessionType: Other\r\n";

    [Fact]
    public void ParseSessionTypes_GivesEachSessionTypeByNumber()
    {
        var types = SessionInfoParser.ParseSessionTypes(Yaml);

        Assert.Equal(new Dictionary<int, string> { [0] = "Practice", [1] = "Lone Qualify", [2] = "Race" }, types);
        Assert.Empty(SessionInfoParser.ParseSessionTypes(""));
    }

    /// <summary>
    /// A name with both words, such as 'Qualifying Race', gives Qualify; blank and unrecognised
    /// names give Unknown.
    /// </summary>
    [Theory]
    [InlineData("Practice", SessionKind.Practice)]
    [InlineData("Open Qualify", SessionKind.Qualify)]
    [InlineData("Heat Race", SessionKind.Race)]
    [InlineData("Qualifying Race", SessionKind.Qualify)]
    [InlineData("  ", SessionKind.Unknown)]
    [InlineData("Time Trial", SessionKind.Unknown)]
    public void SessionKindParser_MapsNames(string name, SessionKind expected)
    {
        Assert.Equal(expected, SessionKindParser.Parse(name));
    }
}
