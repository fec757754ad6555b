using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace EvriTro.Models;

/// <summary>
/// Shows a <see cref="Book"/> by its Korean name; a name converts back to its book.
/// </summary>
public class BookToKoreanStringConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Book book ? book.ToKorean() : value?.ToString();

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string name)
            return BindingOperations.DoNothing;

        try
        {
            return name.FromKorean();
        }
        catch (ArgumentException e)
        {
            return new BindingNotification(e, BindingErrorType.DataValidationError);
        }
    }
}
