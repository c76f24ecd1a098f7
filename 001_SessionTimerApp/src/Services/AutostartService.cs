/*
 * Turns start with Windows on or off through a value under the current user's Run registry key.
 * The value holds the quoted executable path plus the minimized argument.
 */
using Microsoft.Win32;

namespace SessionTimer.App.Services;

/// <summary>Autostart über den HKCU-Run-Schlüssel (ohne Admin-Rechte).</summary>
internal static class AutostartService
{
    public const string MinimizedArgument = "--minimized";

    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "iRacingSessionTimer";

    /// <summary>
    /// The path is quoted so that folders with spaces still form a single command.
    /// </summary>
    private static string Command =>
        $"\"{Environment.ProcessPath}\" {MinimizedArgument}";

    public static bool IsEnabled()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(ValueName) is string;
    }

    public static void Apply(bool enabled)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        if (enabled)
        {
            // Pfad bei Bedarf aktualisieren (z. B. neuer Build).
            if (key.GetValue(ValueName) as string != Command)
            {
                key.SetValue(ValueName, Command, RegistryValueKind.String);
            }
        }
        else
        {
            // Turning it off when no value exists does nothing and does not throw.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
