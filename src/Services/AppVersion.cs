using System;
using System.Reflection;

namespace EvriTro.Services;

/// <summary>
/// The running program's version, from the project's &lt;Version&gt; (e.g. "2.3.0").
/// </summary>
public static class AppVersion
{
    public static string Current { get; } = Read();

    private static string Read()
    {
        var assembly = typeof(AppVersion).Assembly;
        // The SDK may append "+<commit>" to the informational version; only the version part is kept.
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+')[0].Trim();

        var version = assembly.GetName().Version;
        return version is null ? "0.0.0" : version.ToString(3);
    }
}

public static class VersionCompare
{
    /// <summary>
    /// True when the two versions' major parts differ (either direction). A leading "v" and
    /// surrounding spaces are ignored; when either major part can't be read, false, so junk never
    /// triggers the update notice.
    /// </summary>
    public static bool HasMajorBump(string lastSeen, string current)
    {
        if (!TryGetMajor(lastSeen, out var lastMajor) || !TryGetMajor(current, out var currentMajor))
            return false;
        return lastMajor != currentMajor;
    }

    private static bool TryGetMajor(string? version, out int major)
    {
        major = 0;
        if (string.IsNullOrWhiteSpace(version))
            return false;

        var text = version.Trim();
        if (text.StartsWith('v') || text.StartsWith('V'))
            text = text[1..];

        var end = 0;
        while (end < text.Length && char.IsAsciiDigit(text[end]))
            end++;
        // The major part must be followed by nothing, a '.' or a pre-release/build marker.
        if (end == 0 || (end < text.Length && text[end] is not ('.' or '-' or '+')))
            return false;

        return int.TryParse(text.AsSpan(0, end), out major);
    }
}
