/*
 * Code-behind for a guide window that falls back to a default view model and closes on Escape or
 * through a click handler.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

using EvriTro.ViewModels;

namespace EvriTro.Views;

public partial class GuideWindow : Window
{
    public GuideWindow()
    {
        InitializeComponent();

        // A data context already set by the markup is kept.
        if (DataContext == null)
        {
            DataContext = new GuideWindowViewModel();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            // Marks Escape as consumed once the window closes.
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    private void OnClickClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
