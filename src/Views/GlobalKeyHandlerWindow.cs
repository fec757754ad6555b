using Avalonia.Input;
using EvriTro.Services;

namespace EvriTro.Views;

/// <summary>
/// Window that forwards keyboard events to CommandManager.
/// Extend this instead of Window to get global shortcuts for free.
/// </summary>
public class GlobalKeyHandlerWindow : LayoutSerializedWindow
{
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // App-wide shortcuts see each key before the window's own handling; nothing is forwarded
        // while Commands is null.
        AppServices.Commands?.OnKeyDown(e);
        base.OnKeyDown(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        AppServices.Commands?.OnKeyUp(e);
        base.OnKeyUp(e);
    }
}
