/*
 * Code-behind for a dialog that edits a view model held in DataContext; a verse row's remove
 * button deletes that row, and the window closes with true only when the view model validates,
 * otherwise with false.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using EvriTro.ViewModels;

namespace EvriTro.Views;

public partial class GospelEditWindow : Window
{
    public GospelEditWindow()
    {
        InitializeComponent();
    }

    private void RemoveVerse_OnClick(object? sender, RoutedEventArgs e)
    {
        // The button's own DataContext is taken as the row's verse item, so clicks from other
        // contexts do nothing.
        if (sender is Button b && b.DataContext is GospelVerseEditItem item)
        {
            if (DataContext is GospelEditViewModel vm)
            {
                vm.RemoveVerse(item);
            }
        }
    }

    private void SaveButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not GospelEditViewModel vm)
        {
            Close(false);
            return;
        }
        // On failed validation the window stays open so the user can correct input.
        if (!vm.Validate())
        {
            return;
        }
        Close(true);
    }

    private void CancelButton_OnClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
