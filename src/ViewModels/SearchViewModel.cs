using System.Collections.ObjectModel;
using EvriTro.Models;
using ReactiveUI;

namespace EvriTro.ViewModels;

/// <summary>
/// State of the search window: the mode searched, the lists searched (shared with the content
/// panel, not copied), the query text and the result lines.
/// </summary>
public class SearchViewModel : ViewModelBase
{
    private string _searchText = string.Empty;
    private ObservableCollection<IHighlightedInlines> _filteredItems = new();

    public PromptMode PromptMode { get; set; }

    public ObservableCollection<Bible> SourceBible { get; set; } = new();
    public ObservableCollection<Song> SourceHymn { get; set; } = new();
    public ObservableCollection<Song> SourceNewSong { get; set; } = new();
    public ObservableCollection<GospelSong> SourceGospel { get; set; } = new();

    public string SearchText
    {
        get => _searchText;
        set => this.RaiseAndSetIfChanged(ref _searchText, value);
    }

    /// <summary>
    /// The Bible search replaces the whole collection; the song searches clear and refill it.
    /// </summary>
    public ObservableCollection<IHighlightedInlines> FilteredItems
    {
        get => _filteredItems;
        set => this.RaiseAndSetIfChanged(ref _filteredItems, value);
    }
}
