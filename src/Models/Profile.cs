/*
 * Holds display text settings as a ReactiveUI object whose setters raise change notifications only
 * when the value differs, so bound views update on real changes. Text starts at size 50 and
 * centered; the font family stays null until set.
 */
using Avalonia.Media;
using ReactiveUI;

namespace EvriTro.Models;

public class Profile : ReactiveObject
{
    private string _name = string.Empty;
    private double _fontSize = 50.0;
    private FontFamily _fontFamily;
    private TextAlignment _textAlignment = TextAlignment.Center;
    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public FontFamily FontFamily
    {
        get => _fontFamily;
        set => this.RaiseAndSetIfChanged(ref _fontFamily, value);
    }

    public double FontSize
    {
        get => _fontSize;
        set => this.RaiseAndSetIfChanged(ref _fontSize, value);
    }

    public TextAlignment TextAlignment
    {
        get => _textAlignment;
        set => this.RaiseAndSetIfChanged(ref _textAlignment, value);
    }
}
