/*
 * Two one-way converters turn a bound PromptMode into a bool that is true only for their own mode.
 * Any other value, null included, gives false. Writing back is ignored through
 * BindingOperations.DoNothing.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using EvriTro.ViewModels;

namespace EvriTro.Views;

/// <summary>True when the bound <see cref="PromptMode"/> is Memo.</summary>
public sealed class PromptModeIsMemoConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed PromptMode can match; an int holding the same number gives false.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is PromptMode.Memo;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}

/// <summary>True when the bound <see cref="PromptMode"/> is GospelSong.</summary>
public sealed class PromptModeIsGospelSongConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is PromptMode.GospelSong;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}
