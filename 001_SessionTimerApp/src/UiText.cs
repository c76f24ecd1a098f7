/*
 * Holds every UI string for one language as an immutable object, with one static instance per
 * supported language. For picks the instance, and SessionName turns a session kind into a display
 * label. All properties are required init-only strings, so a new language instance cannot leave
 * any text unset without a compile error. MainViewModel keeps the current instance in Text. It
 * swaps the instance when the language changes, so bound labels and generated texts such as
 * Waiting, Unlimited, VoiceAuto and SpeechError switch together.
 */
using SessionTimer.Core;

namespace SessionTimer.App;

/// <summary>Alle im Code benötigten Oberflächentexte in der gewählten Sprache.</summary>
public sealed class UiText
{
    /// <summary>
    /// German texts. Returned by For only for AnnouncementLanguage.German.
    /// </summary>
    public static readonly UiText German = new()
    {
        StatusHeader = "Status",
        Waiting = "Warte auf iRacing …",
        Connected = "Verbunden",
        ConnectedNoData = "Verbunden – warte auf Session-Daten",
        Unlimited = "unbegrenzt",
        SessionLabel = "Session",
        RemainingLabel = "Restzeit",
        LapsLabel = "Runden",
        LastAnnouncementLabel = "Letzte Ansage",
        NotOnTrack = "nicht auf der Strecke",
        SessionPractice = "Training",
        SessionQualify = "Qualifying",
        SessionRace = "Rennen",
        SessionUnknown = "unbekannt",
        AnnouncementsHeader = "Ansagen",
        LapAnnouncements = "Nach jeder Runde die Restzeit ansagen",
        MinSpacing = "Mindestabstand zwischen Ansagen",
        OnlyWhenOnTrack = "Nur ansagen, wenn ich im Auto auf der Strecke bin",
        SessionTypes = "Aktiv in:",
        AlarmsHeader = "Alarme vor Sessionende",
        AlarmsHint = "Je Session einmalig: Signalton + Ansage, z. B. „Fünf Minuten bis Sessionende“.",
        Add = "Hinzufügen",
        Remove = "Entfernen",
        ResetDefaults = "Standard (5 / 2 / 1)",
        Beep = "Signalton vor Alarm-Ansage",
        MinutesSuffix = "min",
        SecondsSuffix = "s",
        VoiceHeader = "Sprachausgabe",
        Language = "Sprache",
        Voice = "Stimme",
        VoiceAuto = "Automatisch (passend zur Sprache)",
        VoiceMissing = "Keine deutsche SAPI-Stimme gefunden – es wird die Standardstimme verwendet. "
            + "Sprachpakete: Windows-Einstellungen › Zeit und Sprache › Sprache.",
        Device = "Ausgabegerät",
        DeviceDefault = "Windows-Standardgerät",
        Refresh = "Aktualisieren",
        Volume = "Lautstärke",
        Test = "Ansage abspielen",
        AppHeader = "Programm",
        Autostart = "Mit Windows starten",
        StartMinimized = "Minimiert starten",
        MinimizeToTray = "Beim Minimieren in den Infobereich (Tray) verschieben",
        SettingsFile = "Einstellungsdatei:",
        TrayOpen = "Öffnen",
        TrayExit = "Beenden",
        SpeechError = "Audiofehler",
    };

    /// <summary>
    /// English texts. For returns this for every language value other than German.
    /// </summary>
    public static readonly UiText English = new()
    {
        StatusHeader = "Status",
        Waiting = "Waiting for iRacing …",
        Connected = "Connected",
        ConnectedNoData = "Connected – waiting for session data",
        Unlimited = "unlimited",
        SessionLabel = "Session",
        RemainingLabel = "Remaining",
        LapsLabel = "Laps",
        LastAnnouncementLabel = "Last announcement",
        NotOnTrack = "not on track",
        SessionPractice = "Practice",
        SessionQualify = "Qualifying",
        SessionRace = "Race",
        SessionUnknown = "unknown",
        AnnouncementsHeader = "Announcements",
        LapAnnouncements = "Announce remaining time after every lap",
        MinSpacing = "Minimum gap between announcements",
        OnlyWhenOnTrack = "Only announce while I'm in the car on track",
        SessionTypes = "Active in:",
        AlarmsHeader = "Alarms before session end",
        AlarmsHint = "Once per session: beep + announcement, e.g. \"Five minutes to session end\".",
        Add = "Add",
        Remove = "Remove",
        ResetDefaults = "Defaults (5 / 2 / 1)",
        Beep = "Beep before alarm announcement",
        MinutesSuffix = "min",
        SecondsSuffix = "s",
        VoiceHeader = "Voice output",
        Language = "Language",
        Voice = "Voice",
        VoiceAuto = "Automatic (matching language)",
        VoiceMissing = "No English SAPI voice found – using the default voice. "
            + "Install speech packs via Windows Settings › Time & language › Language.",
        Device = "Output device",
        DeviceDefault = "Windows default device",
        Refresh = "Refresh",
        Volume = "Volume",
        Test = "Play test announcement",
        AppHeader = "Application",
        Autostart = "Start with Windows",
        StartMinimized = "Start minimized",
        MinimizeToTray = "Minimize to system tray",
        SettingsFile = "Settings file:",
        TrayOpen = "Open",
        TrayExit = "Exit",
        SpeechError = "Audio error",
    };

    /// <summary>
    /// Each property is required and init-only, so both instances must set all of them and none can
    /// change after construction.
    /// </summary>
    public required string StatusHeader { get; init; }
    public required string Waiting { get; init; }
    public required string Connected { get; init; }
    public required string ConnectedNoData { get; init; }
    public required string Unlimited { get; init; }
    public required string SessionLabel { get; init; }
    public required string RemainingLabel { get; init; }
    public required string LapsLabel { get; init; }
    public required string LastAnnouncementLabel { get; init; }
    public required string NotOnTrack { get; init; }

    /// <summary>
    /// Labels for the three known session kinds, used by SessionName. SessionUnknown covers a blank
    /// raw name.
    /// </summary>
    public required string SessionPractice { get; init; }
    public required string SessionQualify { get; init; }
    public required string SessionRace { get; init; }
    public required string SessionUnknown { get; init; }

    public required string AnnouncementsHeader { get; init; }
    public required string LapAnnouncements { get; init; }
    public required string MinSpacing { get; init; }
    public required string OnlyWhenOnTrack { get; init; }
    public required string SessionTypes { get; init; }

    public required string AlarmsHeader { get; init; }
    public required string AlarmsHint { get; init; }
    public required string Add { get; init; }
    public required string Remove { get; init; }
    public required string ResetDefaults { get; init; }
    public required string Beep { get; init; }
    public required string MinutesSuffix { get; init; }
    public required string SecondsSuffix { get; init; }

    public required string VoiceHeader { get; init; }
    public required string Language { get; init; }
    public required string Voice { get; init; }
    public required string VoiceAuto { get; init; }
    /// <summary>
    /// Shown by MainViewModel.UpdateVoiceHint when the automatic voice is chosen but no installed
    /// voice matches the language. The wording names the language of its own instance.
    /// </summary>
    public required string VoiceMissing { get; init; }
    public required string Device { get; init; }
    public required string DeviceDefault { get; init; }
    public required string Refresh { get; init; }
    public required string Volume { get; init; }
    public required string Test { get; init; }

    public required string AppHeader { get; init; }
    public required string Autostart { get; init; }
    public required string StartMinimized { get; init; }
    public required string MinimizeToTray { get; init; }
    public required string SettingsFile { get; init; }

    public required string TrayOpen { get; init; }
    public required string TrayExit { get; init; }

    public required string SpeechError { get; init; }

    /// <summary>
    /// Known kinds map to the localized label whatever the raw text says. Any other kind shows the
    /// raw session name from the data. For example, a raw name of "Heat" shows as "Heat", while an
    /// empty or whitespace-only name becomes SessionUnknown ("unknown" or "unbekannt").
    /// </summary>
    public string SessionName(SessionKind kind, string raw) => kind switch
    {
        SessionKind.Practice => SessionPractice,
        SessionKind.Qualify => SessionQualify,
        SessionKind.Race => SessionRace,
        _ => string.IsNullOrWhiteSpace(raw) ? SessionUnknown : raw,
    };

    /// <summary>
    /// The comparison checks for not German, so any future enum value falls back to English rather
    /// than German.
    /// </summary>
    public static UiText For(AnnouncementLanguage language) =>
        language != AnnouncementLanguage.German ? English : German;
}
