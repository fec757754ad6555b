/*
 * The inlines a list row draws for one search result item.
 */
namespace EvriTro.Models;

using Avalonia.Controls.Documents;

public interface IHighlightedInlines
{
    Inline[] HighlightedInlines { get; }
}
