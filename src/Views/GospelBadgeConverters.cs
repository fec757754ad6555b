/*
 * Turns a gospel song's source and sync-state values into badge text, brushes and visibility for
 * bindings. GospelBadges maps each state string to a label and a brush in two parallel switches
 * that list the same eight states. Because the sync converters wrap those lookups, a value with no
 * label also has no brush, yields empty text and reports invisible. The source converters switch
 * on the GospelSource value directly. Every ConvertBack returns DoNothing, leaving the bound
 * source untouched.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using EvriTro.Models;
using EvriTro.Services;
using System;
using System.Globalization;

namespace EvriTro.Views;

// Badges of the selected gospel song in ContentPanel: its source (GospelSource) and its sync
// state (the strings of GospelBadgeState). Only the states of GospelBadgeState get a sync badge;
// "Local", a server record's own status word, null or empty show none.
internal static class GospelBadges
{
    /// <summary>
    /// One immutable brush per badge kind, created once and shared by every binding that uses it.
    /// </summary>
    internal static readonly IBrush ServerBrush = new ImmutableSolidColorBrush(Color.FromRgb(0x1E, 0x6F, 0xD9));
    internal static readonly IBrush LocalBrush = new ImmutableSolidColorBrush(Color.FromRgb(0x5A, 0x6B, 0x7B));
    internal static readonly IBrush PendingBrush = new ImmutableSolidColorBrush(Color.FromRgb(0xD9, 0x7A, 0x00));
    internal static readonly IBrush MergedBrush = new ImmutableSolidColorBrush(Color.FromRgb(0x2E, 0x8B, 0x57));
    internal static readonly IBrush DivergedBrush = new ImmutableSolidColorBrush(Color.FromRgb(0x8E, 0x44, 0xAD));
    internal static readonly IBrush RemovedBrush = new ImmutableSolidColorBrush(Color.FromRgb(0x80, 0x80, 0x80));

    /// <summary>
    /// The value is matched as a string. A non-string value becomes null through the as cast and
    /// falls to the default, so it gets no label.
    /// </summary>
    internal static string? SyncText(object? value) => (value as string) switch
    {
        GospelBadgeState.Pending => "등록 요청 중",
        GospelBadgeState.PendingUpdate => "수정 요청 중",
        GospelBadgeState.Merged => "반영됨",
        GospelBadgeState.MergedDiverged => "반영됨(서버와 다름)",
        GospelBadgeState.MergedDivergedLocal => "반영됨(로컬 수정)",
        GospelBadgeState.MergedDivergedServer => "반영됨(서버 수정)",
        GospelBadgeState.MergedDivergedBoth => "반영됨(양쪽 수정)",
        GospelBadgeState.MergedRemoved => "반영 이력 있음(서버에서 제거됨)",
        _ => null,
    };

    /// <summary>
    /// Both pending states share one brush and all four diverged states share another, so the brush
    /// shows the group while SyncText tells the states apart.
    /// </summary>
    internal static IBrush? SyncBrush(object? value) => (value as string) switch
    {
        GospelBadgeState.Pending or GospelBadgeState.PendingUpdate => PendingBrush,
        GospelBadgeState.Merged => MergedBrush,
        GospelBadgeState.MergedDiverged or GospelBadgeState.MergedDivergedLocal
            or GospelBadgeState.MergedDivergedServer or GospelBadgeState.MergedDivergedBoth => DivergedBrush,
        GospelBadgeState.MergedRemoved => RemovedBrush,
        _ => null,
    };
}

public sealed class GospelSourceBadgeBrushConverter : IValueConverter
{
    /// <summary>
    /// Any value that is not one of the two listed GospelSource members, null included, gets the
    /// transparent brush rather than null.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        GospelSource.Server => GospelBadges.ServerBrush,
        GospelSource.Local => GospelBadges.LocalBrush,
        _ => Brushes.Transparent,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}

public sealed class GospelSourceBadgeTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        GospelSource.Server => "서버",
        GospelSource.Local => "로컬",
        _ => string.Empty,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}

public sealed class GospelSyncStatusBadgeTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        GospelBadges.SyncText(value) ?? string.Empty;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}

public sealed class GospelSyncStatusBadgeVisibleConverter : IValueConverter
{
    /// <summary>
    /// Returns a boxed bool that is true exactly when SyncText has a label, so the badge is hidden
    /// for states the text converter would render empty.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        GospelBadges.SyncText(value) is not null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}

public sealed class GospelSyncStatusBadgeBrushConverter : IValueConverter
{
    /// <summary>
    /// Falls back to transparent, as the source brush converter does, when the state has no badge
    /// brush.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        GospelBadges.SyncBrush(value) ?? Brushes.Transparent;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}
