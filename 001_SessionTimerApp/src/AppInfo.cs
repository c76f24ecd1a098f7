using System.Reflection;

namespace SessionTimer.App;

/// <summary>
/// App metadata read from the assembly: the copyright from [AssemblyCopyright]
/// and the version from [AssemblyInformationalVersion], falling back to the
/// assembly version.
/// </summary>
public static class AppInfo
{
    /// <summary>
    /// Cached once; every property below is computed a single time at type initialization.
    /// </summary>
    private static readonly Assembly Assembly = typeof(AppInfo).Assembly;

    /// <summary>Copyright line, or empty when the build embeds none.</summary>
    public static string Copyright { get; } =
        Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;

    /// <summary>Version for display, without any "+" build metadata suffix.</summary>
    public static string Version { get; } = StripBuildMetadata(
        Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? (Assembly.GetName().Version?.ToString(3) ?? "0.0.0"));

    /// <summary>Ready-to-display string: "Copyright · vVersion", or "vVersion" without one.</summary>
    public static string FooterText { get; } = string.IsNullOrWhiteSpace(Copyright)
        ? $"v{Version}"
        : $"{Copyright} · v{Version}";

    private static string StripBuildMetadata(string version)
    {
        var plus = version.IndexOf('+');
        // For example "1.4.2+abc123" becomes "1.4.2"; a string without "+" is returned unchanged.
        return plus < 0 ? version : version[..plus];
    }
}
