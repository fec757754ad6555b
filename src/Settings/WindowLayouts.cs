/*
 * Stores position, size and state for the main, prompt and setting windows; each layout is created
 * eagerly, so none starts out null.
 */
using Avalonia.Controls;

namespace EvriTro.Settings;

public class WindowLayouts
{
    public Layout MainWindow { get; set; } = new();
    public Layout PromptWindow { get; set; } = new();
    public Layout SettingWindow { get; set; } = new();

    public class Layout
    {
        public WindowState WindowState { get; set; } = WindowState.Normal;

        public int X { get; set; } = 0;
        public int Y { get; set; } = 0;
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
