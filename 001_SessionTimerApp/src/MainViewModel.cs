/*
 * Binds the settings window to one shared AppSettings object and passes every change on to the
 * session monitor and the speech announcer. Each setter writes to _settings and then calls
 * SettingsChanged. That call applies the runtime options at once and restarts a 400 ms timer, so
 * the disk write happens only after changes stop. Monitor statuses may arrive from other threads.
 * They are merged so that only the newest one is rendered on the dispatcher. Changing the language
 * rebuilds the texts and the voice and device lists and re-renders the last status. Dispose
 * detaches from the monitor and flushes any pending save.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Threading;
using SessionTimer.App.Audio;
using SessionTimer.App.Services;
using SessionTimer.Core;

namespace SessionTimer.App;

public sealed class MainViewModel : ObservableObject, IDisposable
{
    private readonly AppSettings _settings;
    private readonly SettingsStore _store;
    private readonly SessionMonitor _monitor;
    private readonly SpeechAnnouncer _speech;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _saveTimer;
    /// <summary>
    /// Newest status handed over by OnMonitorStatus. A newer status overwrites it before the queued
    /// render reads it.
    /// </summary>
    private MonitorStatus? _pendingStatus;
    /// <summary>
    /// Set to 1 while a render is queued on the dispatcher and 0 otherwise. While it is 1, further
    /// statuses only replace _pendingStatus.
    /// </summary>
    private int _statusPosted;
    private UiText _text;
    private VoiceOption? _selectedVoice;
    private string? _voiceHint;
    private DeviceOption? _selectedDevice;
    private int? _selectedAlarm;
    /// <summary>
    /// Kept so that a language change can render the same status again with the new texts.
    /// </summary>
    private MonitorStatus? _lastStatus;
    /// <summary>
    /// Filled by RefreshAudioLists and read by UpdateVoiceHint to check whether any installed voice
    /// matches the language.
    /// </summary>
    private IReadOnlyList<VoiceDescription> _installedVoices = [];
    private ConnectionState _connectionState;
    private string _connectionText = "";
    private string _sessionText = "–";
    private string _remainingText = "--:--";
    private string _lapText = "–";
    private string? _lastAnnouncement;
    private string? _lastError;

    public MainViewModel(AppSettings settings, SettingsStore store, SessionMonitor monitor, SpeechAnnouncer speech)
    {
        _settings = settings;
        _store = store;
        _monitor = monitor;
        _speech = speech;
        // Takes the dispatcher of the constructing thread, so the view model must be built on the
        // UI thread. The BeginInvoke calls and the DispatcherTimer depend on it.
        _dispatcher = Dispatcher.CurrentDispatcher;
        // Debounce for saving: every SettingsChanged restarts the interval. A slider dragged
        // through twenty values is saved once, 400 ms after the last value.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _saveTimer.Tick += (_, _) => SaveNow();
        _text = UiText.For(settings.Language);

        AlarmMinutes = new ObservableCollection<int>(settings.AlarmMinutes);

        // CanExecute parses the input again on each WPF requery, so the Add button stays disabled
        // until the text holds a valid minute count.
        AddAlarmCommand = new RelayCommand(AddAlarm, () => ParseNewAlarm() is not null);
        RemoveAlarmCommand = new RelayCommand(RemoveAlarm, () => SelectedAlarm is not null);
        ResetAlarmsCommand = new RelayCommand(ResetAlarms);
        TestCommand = new RelayCommand(PlayTest);
        RefreshDevicesCommand = new RelayCommand(RefreshAudioLists);

        // Fills Voices and Devices by assigning the selection fields directly, so loading the
        // lists does not trigger a save.
        RefreshAudioLists();

        _monitor.StatusUpdated += OnMonitorStatus;
        // The error can be raised off the UI thread, so the message is set through the dispatcher.
        _speech.Error += exception =>
        {
            _dispatcher.BeginInvoke(() => LastError = $"{Text.SpeechError}: {exception.Message}");
        };

        // Pushes the loaded settings to the monitor and speech once without starting the save
        // timer. RenderStatus(null) then shows the waiting state.
        ApplyRuntimeOptions();
        RenderStatus(null);
    }

    // ---- Sprache & Einstellungspersistenz ----

    public IReadOnlyList<LanguageOption> Languages { get; } =
    [
        new(AnnouncementLanguage.German, "Deutsch"),
        new(AnnouncementLanguage.English, "English")
    ];

    public event Action? TextChanged;

    public UiText Text
    {
        get => _text;
        private set
        {
            if (SetField(ref _text, value))
            {
                TextChanged?.Invoke();
            }
        }
    }

    public string SettingsPath => _store.FilePath;

    public LanguageOption SelectedLanguage
    {
        // First throws if _settings.Language matches neither entry in Languages.
        get => Languages.First(l => l.Value == _settings.Language);
        set
        {
            if (value is null || value.Value == _settings.Language)
            {
                return;
            }

            // The setting changes first so that Text, the rebuilt lists (whose automatic and
            // default entries come from Text) and the re-rendered status all use the new language.
            _settings.Language = value.Value;
            OnPropertyChanged();
            Text = UiText.For(value.Value);
            RefreshAudioLists();
            RenderStatus(_lastStatus);
            SettingsChanged();
        }
    }

    // ---- Ansagen ----

    public bool LapAnnouncementsEnabled
    {
        get => _settings.LapAnnouncementsEnabled;
        set => Set(_settings.LapAnnouncementsEnabled, value, v => _settings.LapAnnouncementsEnabled = v);
    }

    public int MinSecondsBetweenAnnouncements
    {
        get => _settings.MinSecondsBetweenAnnouncements;
        // The value is clamped before the comparison, so an input of 900 is stored as 600. If 600
        // is already stored, nothing happens.
        set => Set(_settings.MinSecondsBetweenAnnouncements, Math.Clamp(value, 0, 600),
            v => _settings.MinSecondsBetweenAnnouncements = v);
    }

    public bool OnlyWhenOnTrack
    {
        get => _settings.OnlyWhenOnTrack;
        set => Set(_settings.OnlyWhenOnTrack, value, v => _settings.OnlyWhenOnTrack = v);
    }

    public bool AnnouncePractice
    {
        get => _settings.AnnouncePractice;
        set => Set(_settings.AnnouncePractice, value, v => _settings.AnnouncePractice = v);
    }

    public bool AnnounceQualify
    {
        get => _settings.AnnounceQualify;
        set => Set(_settings.AnnounceQualify, value, v => _settings.AnnounceQualify = v);
    }

    public bool AnnounceRace
    {
        get => _settings.AnnounceRace;
        set => Set(_settings.AnnounceRace, value, v => _settings.AnnounceRace = v);
    }

    // ---- Alarme ----

    public ObservableCollection<int> AlarmMinutes { get; }

    public int? SelectedAlarm
    {
        get => _selectedAlarm;
        set => SetField(ref _selectedAlarm, value);
    }

    public bool AlarmBeepEnabled
    {
        get => _settings.AlarmBeepEnabled;
        set => Set(_settings.AlarmBeepEnabled, value, v => _settings.AlarmBeepEnabled = v);
    }

    private string _newAlarmText = "";

    public string NewAlarmText
    {
        get => _newAlarmText;
        set => SetField(ref _newAlarmText, value);
    }

    public ICommand AddAlarmCommand { get; }
    public ICommand RemoveAlarmCommand { get; }
    public ICommand ResetAlarmsCommand { get; }
    public ICommand TestCommand { get; }
    public ICommand RefreshDevicesCommand { get; }

    private int? ParseNewAlarm()
    {
        // Accepts 1 to 600 after trimming. Empty text, "0", "601" or "5.5" give null.
        return int.TryParse(NewAlarmText.Trim(), out int value) && value > 0 && value <= 600
            ? value
            : null;
    }

    private void AddAlarm()
    {
        if (ParseNewAlarm() is not int value)
        {
            return;
        }

        // The input box is cleared even when the value is a duplicate. A duplicate is then
        // ignored.
        NewAlarmText = "";
        if (AlarmMinutes.Contains(value))
        {
            return;
        }

        SetAlarms(AlarmMinutes.Append(value));
    }

    private void RemoveAlarm()
    {
        if (SelectedAlarm is int value)
        {
            SetAlarms(AlarmMinutes.Where(x => x != value));
        }
    }

    private void ResetAlarms()
    {
        SetAlarms(AppSettings.DefaultAlarmMinutes);
    }

    private void SetAlarms(IEnumerable<int> minutes)
    {
        // ToList must run before AlarmMinutes.Clear. The Append and Where sequences passed in read
        // AlarmMinutes lazily and would be empty after clearing.
        _settings.AlarmMinutes = minutes.ToList();
        _settings.Normalize();
        // The bound collection is rebuilt from the list after Normalize, so the display matches
        // exactly what is stored.
        AlarmMinutes.Clear();
        foreach (int minute in _settings.AlarmMinutes)
        {
            AlarmMinutes.Add(minute);
        }

        SettingsChanged();
    }

    // ---- Sprache & Ausgabe ----

    public int Volume
    {
        get => _settings.Volume;
        set => Set(_settings.Volume, Math.Clamp(value, 0, 100), v => _settings.Volume = v);
    }

    public bool StartWithWindows
    {
        get => _settings.StartWithWindows;
        set
        {
            if (value == _settings.StartWithWindows)
            {
                return;
            }

            // The registry is written first, so the setting changes only if Apply succeeds. On
            // failure, OnPropertyChanged makes the bound checkbox read the unchanged old value
            // again.
            try
            {
                AutostartService.Apply(value);
                Set(_settings.StartWithWindows, value, v => _settings.StartWithWindows = v);
            }
            catch (Exception exception)
            {
                LastError = exception.Message;
                OnPropertyChanged();
            }
        }
    }

    public bool StartMinimized
    {
        get => _settings.StartMinimized;
        set => Set(_settings.StartMinimized, value, v => _settings.StartMinimized = v);
    }

    public bool MinimizeToTray
    {
        get => _settings.MinimizeToTray;
        set => Set(_settings.MinimizeToTray, value, v => _settings.MinimizeToTray = v);
    }

    public VoiceOption? SelectedVoice
    {
        get => _selectedVoice;
        set
        {
            // A null value is ignored, for example when a bound list is cleared during a rebuild.
            // An unchanged selection stops here too.
            if (value is null || !SetField(ref _selectedVoice, value))
            {
                return;
            }

            if (_settings.VoiceName != value.Name)
            {
                _settings.VoiceName = value.Name;
                SettingsChanged();
            }

            UpdateVoiceHint();
        }
    }

    public ObservableCollection<VoiceOption> Voices { get; } = [];

    public string? VoiceHint
    {
        get => _voiceHint;
        private set => SetField(ref _voiceHint, value);
    }

    public DeviceOption? SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            if (value is null || !SetField(ref _selectedDevice, value))
            {
                return;
            }

            if (_settings.OutputDeviceId != value.Id)
            {
                _settings.OutputDeviceId = value.Id;
                SettingsChanged();
            }
        }
    }

    public ObservableCollection<DeviceOption> Devices { get; } = [];

    private void PlayTest()
    {
        // Sends a test sentence through the same path as a lap announcement, using the current
        // voice, device and volume.
        _speech.Announce(AnnouncementFormatter.FormatTest(_settings.Language), AnnouncementKind.LapRemaining);
    }

    private void RefreshAudioLists()
    {
        _installedVoices = SpeechAnnouncer.GetInstalledVoices();
        Voices.Clear();
        Voices.Add(new VoiceOption(null, Text.VoiceAuto));
        foreach (VoiceDescription voice in _installedVoices)
        {
            Voices.Add(new VoiceOption(voice.Name, $"{voice.Name} ({voice.Culture.Name})"));
        }

        // Set on the field to bypass the setter, so rebuilding the list never saves. If the stored
        // voice is not installed, the automatic entry is shown and _settings.VoiceName stays as it
        // was.
        _selectedVoice = Voices.FirstOrDefault(v => v.Name == _settings.VoiceName) ?? Voices[0];
        OnPropertyChanged(nameof(SelectedVoice));
        UpdateVoiceHint();

        Devices.Clear();
        Devices.Add(new DeviceOption(null, Text.DeviceDefault));
        foreach (AudioDevice device in AudioPlayer.GetOutputDevices())
        {
            Devices.Add(new DeviceOption(device.Id, device.Name));
        }

        // Same pattern as for voices: a stored device that is missing shows the default entry
        // without changing the setting.
        _selectedDevice = Devices.FirstOrDefault(d => d.Id == _settings.OutputDeviceId) ?? Devices[0];
        OnPropertyChanged(nameof(SelectedDevice));
    }

    private void UpdateVoiceHint()
    {
        string code = SpeechAnnouncer.LanguageCode(_settings.Language);
        bool auto = string.IsNullOrEmpty(_selectedVoice?.Name);
        // The hint appears only when the automatic voice is chosen and no installed voice has the
        // language's two-letter code. For example, English with only German voices installed shows
        // Text.VoiceMissing.
        VoiceHint = auto && !_installedVoices.Any(v => v.Culture.TwoLetterISOLanguageName == code)
            ? Text.VoiceMissing
            : null;
    }

    // ---- Änderung & Persistenz ----

    private void Set<T>(T current, T value, Action<T> apply, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // The current value is read by the caller before the call. The CallerMemberName name is
        // the property that raises PropertyChanged.
        if (EqualityComparer<T>.Default.Equals(current, value))
        {
            return;
        }

        apply(value);
        OnPropertyChanged(name);
        SettingsChanged();
    }

    private void SettingsChanged()
    {
        // The monitor and speech get the new options at once. Only the file write waits for the
        // timer.
        ApplyRuntimeOptions();
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void ApplyRuntimeOptions()
    {
        _monitor.Configure(_settings.ToTimerOptions(), _settings.Language);
        _speech.Configure(new SpeechOptions(
            _settings.Language,
            _settings.VoiceName,
            _settings.OutputDeviceId,
            _settings.Volume,
            _settings.AlarmBeepEnabled));
    }

    public void SaveNow()
    {
        // Stops the timer so a pending tick does not save a second time. SaveNow runs from the
        // tick, from Dispose and from outside callers.
        _saveTimer.Stop();
        try
        {
            _store.Save(_settings);
        }
        catch (Exception exception)
        {
            // A failed save only sets LastError. The settings stay in memory and the next change
            // tries again.
            LastError = exception.Message;
        }
    }

    // ---- Live-Status ----

    public ConnectionState ConnectionState
    {
        get => _connectionState;
        private set => SetField(ref _connectionState, value);
    }

    public string ConnectionText
    {
        get => _connectionText;
        private set => SetField(ref _connectionText, value);
    }

    public string SessionText
    {
        get => _sessionText;
        private set => SetField(ref _sessionText, value);
    }

    public string RemainingText
    {
        get => _remainingText;
        private set => SetField(ref _remainingText, value);
    }

    public string LapText
    {
        get => _lapText;
        private set => SetField(ref _lapText, value);
    }

    public string? LastAnnouncement
    {
        get => _lastAnnouncement;
        private set => SetField(ref _lastAnnouncement, value);
    }

    public string? LastError
    {
        get => _lastError;
        private set => SetField(ref _lastError, value);
    }

    public string FooterText => AppInfo.FooterText;

    /// <summary>
    /// A computed property. RenderStatus raises its change notice after updating the texts it uses.
    /// </summary>
    public string TrayTooltip =>
        (ConnectionState == ConnectionState.Waiting
            ? $"iRacing Session Timer – {ConnectionText}"
            : $"iRacing Session Timer – {SessionText} {RemainingText}")
        + Environment.NewLine + FooterText;

    private void OnMonitorStatus(MonitorStatus status)
    {
        // Nur der letzte Status einer Iteration zählt; nicht jeden einzeln per Dispatcher stauen.
        Volatile.Write(ref _pendingStatus, status);
        // Only the call that switches the flag from 0 to 1 queues a render. Later calls rely on
        // that render reading the newest _pendingStatus.
        if (Interlocked.Exchange(ref _statusPosted, 1) == 0)
        {
            _dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                // The flag is reset before the status is read. A status that arrives after the
                // read therefore queues a new render and is not lost.
                Interlocked.Exchange(ref _statusPosted, 0);
                RenderStatus(Volatile.Read(ref _pendingStatus));
            });
        }
    }

    private void RenderStatus(MonitorStatus? status)
    {
        _lastStatus = status;
        UiText text = Text;
        // Three display states: no status or not connected (Waiting), connected without a snapshot
        // (Connected), and connected with data (Active).
        if (status is null || !status.IsConnected)
        {
            ConnectionState = ConnectionState.Waiting;
            ConnectionText = text.Waiting;
            SessionText = "–";
            RemainingText = "--:--";
            LapText = "–";
            LastAnnouncement = null;
        }
        else if (status.Snapshot is not { } snapshot)
        {
            // LastAnnouncement is left unchanged in this state and is cleared only when the
            // connection drops.
            ConnectionState = ConnectionState.Connected;
            ConnectionText = text.ConnectedNoData;
            SessionText = "–";
            RemainingText = "--:--";
            LapText = "–";
        }
        else
        {
            ConnectionState = ConnectionState.Active;
            ConnectionText = snapshot.IsOnTrack ? text.Connected : $"{text.Connected} ({text.NotOnTrack})";
            SessionText = text.SessionName(snapshot.SessionKind, snapshot.SessionTypeName);
            RemainingText = status.Mode == SessionTimeMode.Unlimited
                ? text.Unlimited
                : AnnouncementFormatter.FormatClock(snapshot.SessionTimeRemain);
            // A negative lap count is shown as a dash.
            LapText = snapshot.LapCompleted >= 0 ? snapshot.LapCompleted.ToString() : "–";
            LastAnnouncement = status.LastAnnouncement;
        }

        OnPropertyChanged(nameof(TrayTooltip));
    }

    public void Dispose()
    {
        // Detaches before the final save. A render already queued on the dispatcher can still run
        // afterwards.
        _monitor.StatusUpdated -= OnMonitorStatus;
        SaveNow();
    }
}
