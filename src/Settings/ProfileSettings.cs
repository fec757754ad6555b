/*
 * Describes display profiles as a versioned set of named entries with font and alignment, plus a
 * single-profile form that carries the same fields without an Id.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Media;

namespace EvriTro.Settings;

public class ProfileSet
{
    public string Version { get; set; } = JsonMigrator.CurrentVersion;
    public string ActiveId { get; set; } = string.Empty;
    public List<ProfileEntry> Items { get; set; } = [];
}

public class ProfileEntry
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string FontFamily { get; set; } = string.Empty;
    /// <summary>
    /// New entries start at font size 26 with centered text unless the saved JSON supplies other
    /// values.
    /// </summary>
    public double FontSize { get; set; } = 26d;
    public TextAlignment TextAlignment { get; set; } = TextAlignment.Center;
}

public class ProfileSettings
{
    public string Version { get; set; } = JsonMigrator.CurrentVersion;
    public string Name { get; set; } = string.Empty;
    public string FontFamily { get; set; } = string.Empty;
    public double FontSize { get; set; } = 26d;
    public TextAlignment TextAlignment { get; set; } = TextAlignment.Center;
}
