/*
 * Whenever the data context changes to an IHighlightedInlines object, the TextBlock's inlines are
 * replaced with its highlighted inlines.
 */
namespace EvriTro.Views;

using System;
using Models;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

public partial class HighlightedTextBlock : UserControl
{
    public HighlightedTextBlock()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs args)
    {
        // Acts only on changes raised by this control itself.
        if (sender is null || !sender.Equals(this))
        {
            return;
        }

        if (DataContext is not IHighlightedInlines data)
        {
            return;
        }

        // Creates the collection if it is null, then clears it so runs from an earlier context are
        // not kept.
        TextBlock.Inlines ??= new Avalonia.Controls.Documents.InlineCollection();
        TextBlock.Inlines.Clear();
        TextBlock.Inlines.AddRange(data.HighlightedInlines);
    }
}
