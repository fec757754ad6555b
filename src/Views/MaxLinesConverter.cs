/*
 * Cuts a bound string to its first MaxLines lines, joined by "\n" and followed by "...";
 * non-strings pass through, and nothing is written back.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Globalization;
using System.Linq;

namespace EvriTro.Views;

public sealed class MaxLinesConverter : IValueConverter
{
    public int MaxLines { get; set; } = 3;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string input)
            return value;

        var lines = input.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
        if (lines.Length <= MaxLines)
            return input;

        // With MaxLines 2, "a\r\nb\nc" splits into three lines and becomes "a\nb...".
        return string.Join("\n", lines.Take(MaxLines)) + "...";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return BindingOperations.DoNothing;
    }
}
