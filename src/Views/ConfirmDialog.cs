/*
 * Shows a modal yes/no window centered on its owner and returns true only when the confirm button
 * was clicked.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;

namespace EvriTro.Views;

// Shared modal confirmation dialog.
internal static class ConfirmDialog
{
    public static async Task<bool> ShowAsync(Window owner, string title, string message)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            MinHeight = 120,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // IsDefault makes Enter activate confirm, and IsCancel on the cancel button makes Escape
        // activate it.
        var yesButton = new Button { Content = "확인", MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center, IsDefault = true };
        var noButton = new Button { Content = "취소", MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Avalonia.Thickness(8, 0, 0, 0), IsCancel = true };
        // Starts false, so closing through the cancel button, Escape or the title bar returns
        // false. Only the confirm handler sets it to true before closing.
        var result = false;
        yesButton.Click += (_, _) => { result = true; dialog.Close(); };
        noButton.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(24),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Avalonia.Thickness(0, 16, 0, 0),
                    Children = { yesButton, noButton },
                },
            },
        };
        // ShowDialog completes only when the dialog closes, so the returned value reflects
        // whichever close path ran. The dialog blocks input to the owner while it is open.
        await dialog.ShowDialog(owner);
        return result;
    }
}
