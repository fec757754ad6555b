/*
 * Builds, in code, the card shown for each prompt document, and provides two converters for
 * bindings. The card's controls bind by name to Title, Preview, IsActive, LastModified,
 * SetActiveCommand and RemoveCommand, so its DataContext needs those members, as
 * PromptDocumentListItemViewModel has. Colors come from dynamic theme resources and follow
 * resource changes. PaddingConverter scales a width and height pair into padding, and
 * NullToBoolConverter turns the presence of a value into a bool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace EvriTro.Views;
public sealed class NullToBoolConverter : IValueConverter
{
    public bool Invert { get; set; }
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // With Invert set, true means the value is null. ConvertBack returns DoNothing, so a
        // two-way binding never writes back.
        var isNotNull = value != null;
        return Invert ? !isNotNull : isNotNull;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BindingOperations.DoNothing;
}

public sealed class PaddingConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Both values must already be doubles; any other type gives zero padding. Example: 800 by
        // 600 gives 16 horizontal and 12 vertical.
        if (values[0] is double w && values[1] is double h)
        {
            // A NaN side would make NaN padding, so it also yields zero.
            if (double.IsNaN(w) || double.IsNaN(h))
                return new Thickness(0);
            var pw = w * 0.02;
            var ph = h * 0.02;
            return new Thickness(pw, ph);
        }
        return new Thickness(0);
    }
}

public partial class MainWindow : GlobalKeyHandlerWindow
{
    private Control CreatePromptDocumentItemView()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 3),
            Padding = new Thickness(8, 8, 8, 8),
            CornerRadius = new CornerRadius(6, 6, 6, 6)
        };
        // Indexing with !Property binds the property, here to a dynamic resource, so the card
        // background follows the theme.
        card[!Border.BackgroundProperty] = new DynamicResourceExtension("SystemChromeLowColor");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
        };
        card.Child = grid;

        var header = new StackPanel();
        grid.Children.Add(header);
        Grid.SetColumn(header, 0);
        Grid.SetRow(header, 0);
        // Title and preview span both columns, so the active badge placed in column 1 of the same
        // row overlays their right end instead of taking a column of its own.
        Grid.SetColumnSpan(header, 2);

        var titleText = new TextBlock();
        header.Children.Add(titleText);
        titleText[!TextBlock.TextProperty] = new Binding("Title");
        titleText.FontWeight = FontWeight.SemiBold;
        titleText.TextTrimming = TextTrimming.CharacterEllipsis;

        var previewText = new TextBlock();
        header.Children.Add(previewText);
        previewText[!TextBlock.TextProperty] = new Binding("Preview")
        {
            Converter = this.FindResource("TwoLineConverter") as IValueConverter
        };
        previewText.FontSize = 12;
        previewText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SystemAccentColorDark1");
        previewText.MaxLines = 2;
        previewText.TextTrimming = TextTrimming.CharacterEllipsis;
        previewText.TextWrapping = TextWrapping.NoWrap;

        var activeBadge = new TextBlock();
        grid.Children.Add(activeBadge);
        Grid.SetColumn(activeBadge, 1);
        Grid.SetRow(activeBadge, 0);
        activeBadge.Text = "활성";
        activeBadge[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SystemAccentColor");
        activeBadge.FontWeight = FontWeight.Bold;
        activeBadge.HorizontalAlignment = HorizontalAlignment.Right;
        activeBadge[!Visual.IsVisibleProperty] = new Binding("IsActive");

        var lastModifiedText = new TextBlock();
        grid.Children.Add(lastModifiedText);
        Grid.SetColumn(lastModifiedText, 0);
        Grid.SetRow(lastModifiedText, 1);
        Grid.SetColumnSpan(lastModifiedText, 2);
        lastModifiedText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SystemAccentColorDark1");
        lastModifiedText.FontSize = 11;
        // Binds the DateTime itself with its own format, so the card shows the date as well, not
        // the item's LastModifiedText.
        lastModifiedText[!TextBlock.TextProperty] = new Binding("LastModified")
        {
            StringFormat = "{0:yyyy-MM-dd HH:mm}"
        };

        var actions = new StackPanel();
        grid.Children.Add(actions);
        Grid.SetColumn(actions, 0);
        Grid.SetRow(actions, 2);
        Grid.SetColumnSpan(actions, 2);
        actions.Orientation = Orientation.Horizontal;
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        actions.Spacing = 6;
        actions.Margin = new Thickness(0, 2, 0, 0);

        var setActiveButton = new Button();
        actions.Children.Add(setActiveButton);
        setActiveButton.Content = "활성";
        // Commands bind by name to the item, so each card's buttons call the coordinator with that
        // card's own item.
        setActiveButton[!Button.CommandProperty] = new Binding("SetActiveCommand");

        var removeButton = new Button();
        actions.Children.Add(removeButton);
        removeButton.Content = "삭제";
        removeButton[!Button.CommandProperty] = new Binding("RemoveCommand");

        return card;
    }
}
