using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using System;

namespace EvriTro.Views;

public class KeyboardBlockBehavior
{
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<KeyboardBlockBehavior, Control, bool>(
            "IsEnabled", 
            false);

    static KeyboardBlockBehavior()
    {
        IsEnabledProperty.Changed.Subscribe(args =>
        {
            if (args.Sender is TabControl tab)
            {
                if (args.NewValue.Value)
                {
                    tab.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
                }
                else
                {
                    tab.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
                }
            }
        });
    }

    private static void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // 키 입력은 통과시킨다.
        e.Handled = false;
    }

    public static void SetIsEnabled(Control element, bool value)
    {
        element.SetValue(IsEnabledProperty, value);
    }

    public static bool GetIsEnabled(Control element)
    {
        return element.GetValue(IsEnabledProperty);
    }
}
