using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace EvriTro.Views;

public sealed class InvertBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool b ? !b : BindingOperations.DoNothing;
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool b ? !b : BindingOperations.DoNothing;
}
