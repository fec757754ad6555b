/*
 * Builds the prompt-section view in code: a set of converters stored under string keys, an
 * items-panel template, and an expander bound to a section view model. CreatePromptSectionExpander
 * gets its visibility converters by key through FindConverter, so AddPromptSectionResources must
 * first fill a dictionary the window can reach. Otherwise the lookups return null and those
 * bindings run without a converter. Inside the expander, a two-row grid holds the add buttons in
 * row 0 and lays the empty-state text over the document list in row 1.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using EvriTro.ViewModels;
using EvriTro.Views.Behaviors;

namespace EvriTro.Views;

public partial class MainWindow : GlobalKeyHandlerWindow
{
    private static void AddPromptSectionResources(IResourceDictionary resources)
    {
        resources["NullToBoolConverter"] = new NullToBoolConverter();
        // Same converter type as the previous key, with Invert set so the result is reversed.
        resources["InvertedNullToBoolConverter"] = new NullToBoolConverter { Invert = true };
        resources["PromptModeIsMemoConverter"] = new PromptModeIsMemoConverter();
        resources["PromptModeIsGospelSongConverter"] = new PromptModeIsGospelSongConverter();
        // The two line-limit converters differ only in MaxLines, 2 versus 4.
        resources["TwoLineConverter"] = new MaxLinesConverter { MaxLines = 2 };
        resources["FourLineConverter"] = new MaxLinesConverter { MaxLines = 4 };
        resources["InvertBoolConverter"] = new InvertBoolConverter();
    }

    /// <summary>
    /// The lambda runs each time the template is built, so each items control gets its own panel
    /// instance.
    /// </summary>
    private static ITemplate<Panel?> CreatePromptSectionItemsPanel() =>
        new FuncTemplate<Panel?>(() => new PromptSectionItemsPanel());

    /// <summary>
    /// The as cast gives null both for a missing key and for a resource that is not an
    /// IValueConverter.
    /// </summary>
    private IValueConverter? FindConverter(string key) =>
        this.FindResource(key) as IValueConverter;

    private Control CreatePromptSectionExpander()
    {
        var expander = new Expander();
        expander.Bind(Expander.HeaderProperty, new Binding("Title"));
        expander.Classes.Add("Stretched");
        ExpanderGroupBehavior.SetGroup(expander, "PromptMode");
        // TwoWay, so expanding or collapsing the header writes IsExpanded back to the view model.
        expander.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay });

        // Auto sizes row 0 to the buttons, and star gives row 1 the remaining height.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        expander.Content = grid;

        var addMemoButton = new Button
        {
            Content = "+ 새 메모",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 0, 0, 8)
        };
        grid.Children.Add(addMemoButton);
        Grid.SetRow(addMemoButton, 0);
        addMemoButton.Bind(Button.CommandProperty, new Binding("AddMemoCommand"));
        addMemoButton.Bind(
            Visual.IsVisibleProperty,
            new Binding("PromptMode") { Converter = FindConverter("PromptModeIsMemoConverter") });

        var addGospelSongButton = new Button
        {
            Content = "+ 새 곡 등록",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 0, 0, 8)
        };
        grid.Children.Add(addGospelSongButton);
        Grid.SetRow(addGospelSongButton, 0);
        // Unlike the memo button, this one uses a window click handler rather than a bound
        // command.
        addGospelSongButton.Click += GospelAddFromSection_OnClick;
        addGospelSongButton.Bind(
            Visual.IsVisibleProperty,
            new Binding("PromptMode") { Converter = FindConverter("PromptModeIsGospelSongConverter") });

        // IsHitTestVisible is false because this text sits over the list in the same row, so
        // clicks pass through to the list.
        var emptyText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12, 24, 12, 0),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            IsHitTestVisible = false
        };
        grid.Children.Add(emptyText);
        Grid.SetRow(emptyText, 1);
        emptyText.Bind(TextBlock.TextProperty, new Binding("EmptyMessage"));
        emptyText.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
        // The observable updates when the resource changes; a Color is wrapped in a brush because
        // Foreground takes a brush, and any other value passes through unchanged.
        emptyText.Bind(
            TextBlock.ForegroundProperty,
            emptyText.GetResourceObservable(
                "SystemAccentColorDark1",
                value => value is Color color ? new ImmutableSolidColorBrush(color) : value));

        var documentList = new ListBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Margin = new Thickness(0, 4, 0, 0),
            ItemTemplate = new FuncDataTemplate<PromptDocumentListItemViewModel>(
                (_, _) => CreatePromptDocumentItemView())
        };
        grid.Children.Add(documentList);
        Grid.SetRow(documentList, 1);
        documentList.Classes.Add("prevent-arrows");
        documentList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        // TwoWay, so a selection in the list updates SelectedItem and changes in the view model
        // select the matching row.
        documentList.Bind(ListBox.SelectedItemProperty, new Binding("SelectedItem") { Mode = BindingMode.TwoWay });

        return expander;
    }
}
