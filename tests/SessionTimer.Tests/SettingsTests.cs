using System.Globalization;
using SessionTimer.Core;

namespace SessionTimer.Tests;

/// <summary>
/// Saves and loads settings in a fresh temp folder that is deleted after each test, and checks load
/// failures, normalization and culture-based defaults.
/// </summary>
public class SettingsTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly SettingsStore _store;

    public SettingsTests()
    {
        Directory.CreateDirectory(_folder);
        // The store path lies in a subfolder that does not exist yet, so Save has to create it,
        // and the missing-file case relies on the file being absent.
        _store = new SettingsStore(Path.Combine(_folder, "sub", "settings.json"));
    }

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void SaveThenLoad_GivesValuesBack_EnumsAsNames()
    {
        var saved = new AppSettings
        {
            Language = AnnouncementLanguage.German,
            VoiceName = "Voice",
            OutputDeviceId = "{device}",
            AlarmMinutes = new List<int> { 10, 3 },
            Volume = 55,
            OnlyWhenOnTrack = false,
        };

        _store.Save(saved);
        var loaded = _store.TryLoad();

        // Enums are written by name rather than number, in indented JSON with a space after each
        // colon.
        Assert.Contains("\"Language\": \"German\"", File.ReadAllText(_store.FilePath));
        Assert.NotNull(loaded);
        Assert.Equal(AnnouncementLanguage.German, loaded.Language);
        Assert.Equal(("Voice", "{device}", 55, false), (loaded.VoiceName, loaded.OutputDeviceId, loaded.Volume, loaded.OnlyWhenOnTrack));
        Assert.Equal(new[] { 10, 3 }, loaded.AlarmMinutes);
    }

    /// <summary>
    /// A missing file, malformed JSON and the literal null all give null instead of throwing.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("not json {")]
    [InlineData("null")]
    public void TryLoad_MissingOrUnreadableFile_GivesNull(string? content)
    {
        if (content is not null)
        {
            // The subfolder is made here because the store has not saved anything yet.
            Directory.CreateDirectory(Path.GetDirectoryName(_store.FilePath)!);
            File.WriteAllText(_store.FilePath, content);
        }

        Assert.Null(_store.TryLoad());
    }

    [Fact]
    public void Normalize_ClampsSortsAndDropsInvalid()
    {
        var settings = new AppSettings
        {
            AlarmMinutes = new List<int> { 0, 2, 601, 5, 2, -1, 600 },
            Volume = 150,
            MinSecondsBetweenAnnouncements = -4,
            Language = (AnnouncementLanguage)7,
        }.Normalize();

        // Minutes are kept only from 1 to 600 (0, -1 and 601 dropped), duplicates removed and the
        // rest sorted descending; volume clamps to 100, a negative gap to 0, and an undefined
        // language falls back to English.
        Assert.Equal(new[] { 600, 5, 2 }, settings.AlarmMinutes);
        Assert.Equal((100, 0, AnnouncementLanguage.English), (settings.Volume, settings.MinSecondsBetweenAnnouncements, settings.Language));
    }

    [Fact]
    public void CreateDefault_FollowsUiCulture()
    {
        // An Austrian German culture picks German; French falls back to English.
        Assert.Equal(AnnouncementLanguage.German, AppSettings.CreateDefault(new CultureInfo("de-AT")).Language);
        Assert.Equal(AnnouncementLanguage.English, AppSettings.CreateDefault(new CultureInfo("fr-FR")).Language);
    }
}
