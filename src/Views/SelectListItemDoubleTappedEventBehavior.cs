using System;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactions.Events;

namespace EvriTro.Views;

/// <summary>
/// Behavior that forwards double taps on a list item.
/// </summary>
public class SelectListItemDoubleTappedEventBehavior : DoubleTappedEventBehavior
{
    /// <summary>
    /// The event raised when the associated control is double tapped
    /// </summary>
    public event EventHandler<TappedEventArgs>? DoubleTappedAction;

    /// <summary>
    /// Triggers the <see cref="DoubleTappedAction"/> when the associated control is double tapped
    /// </summary>
    protected override void OnDoubleTapped(object? sender, RoutedEventArgs e)
    {
        base.OnDoubleTapped(sender, e);
        if (e is not TappedEventArgs args)
            return;

        DoubleTappedAction?.Invoke(sender, args);
    }
}
