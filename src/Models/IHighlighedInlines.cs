namespace EvriTro.Models;

using Avalonia.Controls.Documents;

public interface IHighlighedInlines
{
    Inline[] HighlightedInlines { get; }
}
