/*
 * Starts one instance of the app, loads or creates settings, builds the speech announcer and
 * iRacing session monitor, and hands both to a view model shown by the main window and a tray
 * icon. Tray texts and tooltip follow the view model through its TextChanged and PropertyChanged
 * events. Closing the window shuts the app down, and OnExit then disposes everything built here.
 * Errors from the dispatcher, the app domain, unobserved tasks and the monitor all go to error.log
 * beside the settings file.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using SessionTimer.App.Audio;
using SessionTimer.App.Services;
using SessionTimer.Core;
using SessionTimer.Telemetry;

namespace SessionTimer.App;

/// <summary>
/// Application entry point and lifetime wiring: single-instance guard,
/// settings, the speech + iRacing wiring, tray icon, and the main window.
/// Unhandled exceptions and monitor errors are logged to error.log next to
/// the settings file; a previously enabled autostart entry is refreshed to
/// always point at the current file location.
/// </summary>
public partial class App : System.Windows.Application
{
    private SingleInstance? _instance;
    private SessionMonitor? _monitor;
    private SpeechAnnouncer? _speech;
    private MainViewModel? _viewModel;
    private TrayIcon? _tray;
    private MainWindow? _window;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _instance = SingleInstance.TryAcquire();
        // A null guard means another instance already holds it, so this one shuts down before
        // creating any window or tray icon.
        if (_instance is null)
        {
            Shutdown();
            return;
        }

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            LogError((args.ExceptionObject as Exception)!);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            LogError(args.Exception);
            args.SetObserved();
        };

        var store = new SettingsStore(SettingsStore.DefaultFilePath);
        // When TryLoad yields null, defaults derived from the current UI culture are used instead.
        var settings = store.TryLoad() ?? AppSettings.CreateDefault(CultureInfo.CurrentUICulture);
        SyncAutostart(settings);

        _speech = new SpeechAnnouncer(new SpeechOptions(
            settings.Language, settings.VoiceName, settings.OutputDeviceId,
            settings.Volume, settings.AlarmBeepEnabled));
        _monitor = new SessionMonitor(new IRacingTelemetrySource(), _speech);
        _monitor.Error += LogError;

        _viewModel = new MainViewModel(settings, store, _monitor, _speech);
        _viewModel.SaveNow();

        _window = new MainWindow
        {
            DataContext = _viewModel,
            MinimizeToTray = () => _viewModel!.MinimizeToTray,
        };
        _window.Closed += (_, _) => Shutdown();

        // The tray's exit action closes the window, whose Closed handler then shuts the app down.
        _tray = new TrayIcon(LoadTrayIcon(), ShowMainWindow, () => _window?.Close());
        _tray.SetTexts(_viewModel.Text);
        _tray.SetTooltip(_viewModel.TrayTooltip);
        _viewModel.TextChanged += () => _tray?.SetTexts(_viewModel.Text);
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;

        _monitor.Start();

        // Not minimized shows the window normally; minimized to tray leaves it hidden until the
        // tray or a show request opens it; minimized without tray shows it minimized in the
        // taskbar.
        var showMinimized = settings.StartMinimized || e.Args.Contains("--minimized");
        if (!showMinimized)
        {
            _window.Show();
        }
        else if (!settings.MinimizeToTray)
        {
            _window.WindowState = WindowState.Minimized;
            _window.Show();
        }

        // Show requests are marshalled onto the UI dispatcher because window calls must run on its
        // thread.
        _instance.ListenForShowRequests(() => Dispatcher.BeginInvoke((Action)ShowMainWindow));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The view model goes first, and the monitor is disposed before the announcer it speaks
        // through.
        _viewModel?.Dispose();
        _monitor?.Dispose();
        _speech?.Dispose();
        _tray?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }

    private void ShowMainWindow() => _window?.ShowFromTray();

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.TrayTooltip) && _viewModel is not null)
        {
            _tray?.SetTooltip(_viewModel.TrayTooltip);
        }
    }

    /// <summary>
    /// Keeps (and repairs) the autostart command pointing at the current file
    /// location — failures (e.g. registry access) are logged.
    /// </summary>
    private static void SyncAutostart(AppSettings settings)
    {
        try
        {
            // Apply runs when autostart is wanted or an entry already exists; with the setting off
            // and an entry present, Apply(false) is called.
            if (settings.StartWithWindows || AutostartService.IsEnabled())
            {
                AutostartService.Apply(settings.StartWithWindows);
            }
        }
        catch (Exception exception)
        {
            LogError(exception);
        }
    }

    private static Icon LoadTrayIcon()
    {
        var resource = GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico"))!;
        using var stream = resource.Stream;
        return new Icon(stream, SystemInformation.SmallIconSize);
    }

    private void OnDispatcherUnhandledException(
        object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        LogError(e.Exception);
        // Marking it handled keeps the app running after the error is logged.
        e.Handled = true;
    }

    private static void LogError(Exception exception)
    {
        if (exception is null)
        {
            return;
        }

        try
        {
            var folder = Path.GetDirectoryName(SettingsStore.DefaultFilePath)!;
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "error.log");
            // A log above 1,000,000 bytes is deleted, so the next entry starts a fresh file.
            if (File.Exists(path) && new FileInfo(path).Length > 1_000_000)
            {
                File.Delete(path);
            }

            File.AppendAllText(path,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
            // Logging must never take the app down.
        }
    }
}
