/*
 * Loads and saves AppSettings as indented JSON, with enums written as names, at the path given to
 * the constructor. TryLoad returns null when the file is missing, unreadable or invalid, so the
 * caller can fall back to defaults, and it normalizes whatever it does load. Save writes the whole
 * text to a temporary file and then moves it over the target.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SessionTimer.Core;

public sealed class SettingsStore
{
    public const string AppFolderName = "iRacingSessionTimer";

    /// <summary>
    /// AppSettings.Clone uses these same options, so a copy round-trips exactly like a saved file.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public SettingsStore(string filePath)
    {
        FilePath = filePath;
    }

    public string FilePath { get; }

    public static string DefaultFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppFolderName, "settings.json");

    public AppSettings? TryLoad()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }
            // A file containing the JSON literal null deserializes to null, so that case returns
            // null without Normalize being called.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions)?.Normalize();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only JSON, I/O, access and not-supported failures are turned into null; any other
            // exception reaches the caller.
            return null;
        }
    }

    public void Save(AppSettings settings)
    {
        // A bare file name has no directory part, so nothing is created and the file is written
        // relative to the current directory.
        string? directory = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        string tempPath = FilePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(settings, JsonOptions));
        // Because the full text is written before the move, a write that fails leaves the previous
        // settings file in place, and any leftover .tmp file is overwritten on the next save.
        File.Move(tempPath, FilePath, true);
    }
}
