using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using ReactiveUI;
using ReactiveUI.Primitives;
using EvriTro.Models;

namespace EvriTro.ViewModels;

/// <summary>One verse/section of a song being edited — its label (e.g. "1절",
/// "후렴") plus the lyric text.</summary>
public sealed class GospelVerseEditItem : ViewModelBase
{
    private string _label;
    private string _text;

    public GospelVerseEditItem(string label, string text, ObservableCollection<string> labelOptions)
    {
        _label = label;
        _text = text;
        LabelOptions = labelOptions;
    }

    /// <summary>Per-song label suggestions.</summary>
    public ObservableCollection<string> LabelOptions { get; }

    public string Label
    {
        get => _label;
        set => this.RaiseAndSetIfChanged(ref _label, value);
    }

    public string Text
    {
        get => _text;
        set => this.RaiseAndSetIfChanged(ref _text, value);
    }
}

/// <summary>View model for the song edit window: create a new song or edit an
/// existing one. Validation is explicit — nothing is emitted to the caller unless
/// <see cref="Validate"/> passes.</summary>
public sealed class GospelEditViewModel : ViewModelBase
{
    private readonly string _uuid;
    private int _number;
    private string _title;
    private string? _category;
    private bool _finalAmen;
    private string? _errorMessage;
    // Remote-only fields preserved from the fetched song through an edit.
    private readonly GospelSongRecord? _originalRecord;

    private GospelEditViewModel(
        bool isNew,
        string uuid,
        int number,
        string title,
        string? category,
        bool finalAmen,
        ObservableCollection<string> labelOptions,
        IEnumerable<(string Label, string Text)> verses,
        GospelSongRecord? originalRecord = null)
    {
        IsNew = isNew;
        _uuid = uuid;
        _originalRecord = originalRecord;
        _number = number;
        _title = title;
        _category = category ?? string.Empty;
        _finalAmen = finalAmen;
        VerseLabelOptions = labelOptions;
        Verses = new ObservableCollection<GospelVerseEditItem>(
            verses.Select(v => new GospelVerseEditItem(v.Label, v.Text, labelOptions)));
        AddVerseCommand = ReactiveCommand.Create(AddVerse);
    }

    /// <summary>Create a new song at the given number.</summary>
    public static GospelEditViewModel ForNew(int number)
        => new(isNew: true,
            uuid: Guid.CreateVersion7().ToString(),
            number: number,
            title: string.Empty,
            category: null,
            finalAmen: false,
            labelOptions: DefaultLabelOptions(),
            verses: [("1절", string.Empty)]);

    /// <summary>Edit an existing song in place.</summary>
    public static GospelEditViewModel ForEdit(GospelSong song)
    {
        var labels = DefaultLabelOptions();
        // Song-specific labels that aren't in the standard list are offered too.
        foreach (var v in song.Verses.Select(v => v.Verse))
        {
            if (!labels.Contains(v))
                labels.Add(v);
        }
        return new(isNew: false,
            uuid: song.Uuid,
            number: song.Number,
            title: song.Title,
            category: song.Category,
            finalAmen: song.FinalAmen,
            labelOptions: labels,
            verses: song.Verses.Select(v => (v.Verse, v.Text)),
            originalRecord: song.Record);
    }

    /// <summary>True when creating a new song (title "복음성가 등록").</summary>
    public bool IsNew { get; }

    /// <summary>Title-bar text: 편집 for existing songs, 등록 for new ones.</summary>
    public string WindowTitle => IsNew ? "복음성가 등록" : "복음성가 편집";

    /// <summary>Song number (번호).</summary>
    public int Number
    {
        get => _number;
        set => this.RaiseAndSetIfChanged(ref _number, value);
    }

    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    public string? Category
    {
        get => _category;
        set => this.RaiseAndSetIfChanged(ref _category, value ?? string.Empty);
    }

    public bool FinalAmen
    {
        get => _finalAmen;
        set => this.RaiseAndSetIfChanged(ref _finalAmen, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            this.RaiseAndSetIfChanged(ref _errorMessage, value);
            this.RaisePropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    /// <summary>The editable verses/sections, in display order.</summary>
    public ObservableCollection<GospelVerseEditItem> Verses { get; }

    /// <summary>Label suggestions applied to every verse's dropdown.</summary>
    public ObservableCollection<string> VerseLabelOptions { get; }

    /// <summary>Append a new (empty-text) verse labelled with the first unused
    /// numbered label ("1절", "2절", …) so repeated clicks don't stack identical
    /// labels.</summary>
    public ReactiveCommand<RxVoid, RxVoid> AddVerseCommand { get; }

    /// <summary>Remove the given verse/section.</summary>
    public void RemoveVerse(GospelVerseEditItem item) => Verses.Remove(item);

    /// <summary>Standard labels 1절–9절 and (후렴), always available in the
    /// dropdown so verses can be assigned freely regardless of which labels the
    /// song currently uses.</summary>
    private static ObservableCollection<string> DefaultLabelOptions() =>
        new(Enumerable.Range(1, 9).Select(n => $"{n}절").Append("(후렴)"));

    private void AddVerse()
    {
        var used = Verses.Select(v => v.Label).ToHashSet();
        var label = Enumerable.Range(1, 999).Select(n => $"{n}절").FirstOrDefault(l => !used.Contains(l))
                    ?? $"{Verses.Count + 1}절";
        if (!VerseLabelOptions.Contains(label))
            VerseLabelOptions.Add(label);
        Verses.Add(new GospelVerseEditItem(label, string.Empty, VerseLabelOptions));
    }

    /// <summary>Validate the edits. Returns false with <see cref="ErrorMessage"/>
    /// set otherwise; the caller persists on success.</summary>
    public bool Validate()
    {
        if (string.IsNullOrWhiteSpace(Title))
        {
            ErrorMessage = "제목을 입력하세요.";
            return false;
        }
        if (Number <= 0)
        {
            ErrorMessage = "번호는 1 이상이어야 합니다.";
            return false;
        }
        // Reject a labelless verse *with* text — it would be silently dropped and the
        // lyrics lost. An entirely empty row (no label, no text) is just discarded.
        if (Verses.Any(v => string.IsNullOrWhiteSpace(v.Label) && !string.IsNullOrWhiteSpace(v.Text)))
        {
            ErrorMessage = "레이블이 지정되지 않은 절에 가사가 입력되어 있습니다.";
            return false;
        }
        var kept = Verses.Where(v => !string.IsNullOrWhiteSpace(v.Label)).ToList();
        if (kept.Count == 0)
        {
            ErrorMessage = "최소 한 개의 절을 입력하세요.";
            return false;
        }
        // A labelled verse must carry its lyrics — empty ones would be saved as
        // blank verses.
        if (kept.Any(v => string.IsNullOrWhiteSpace(v.Text)))
        {
            ErrorMessage = "가사가 비어 있는 절이 있습니다.";
            return false;
        }
        var labels = kept.Select(v => v.Label.Trim()).ToList();
        if (labels.Count != labels.Distinct().Count())
        {
            ErrorMessage = "절 레이블이 중복되었습니다.";
            return false;
        }
        ErrorMessage = null;
        return true;
    }

    /// <summary>Turn this validated edit into a song whose uuid stays permanent.
    /// New songs start as Local; edits of a fetched song keep their remote fields
    /// so the submit/publish flow can see what changed.</summary>
    public GospelSong ToGospelSong()
    {
        var o = _originalRecord;
        var record = o is null
            ? new GospelSongRecord
            {
                Uuid = _uuid,
                Number = Number,
                Title = Title.Trim(),
                Category = string.IsNullOrWhiteSpace(Category) ? null : Category.Trim(),
                FinalAmen = FinalAmen,
                SyncStatus = "Local",
            }
            : new GospelSongRecord
            {
                Uuid = o.Uuid,
                OriginUuid = o.OriginUuid,
                SyncStatus = o.SyncStatus,
                PendingRequestId = o.PendingRequestId,
                CopyrightConsentAt = o.CopyrightConsentAt,
                SourceAttribution = o.SourceAttribution,
                Number = Number,
                Title = Title.Trim(),
                Category = string.IsNullOrWhiteSpace(Category) ? null : Category.Trim(),
                FinalAmen = FinalAmen,
            };
        var song = new GospelSong(record);
        foreach (var v in Verses.Where(v => !string.IsNullOrWhiteSpace(v.Label)))
        {
            song.Verses.Add(new GospelVerseRecord
            {
                SongUuid = _uuid,
                Verse = v.Label.Trim(),
                Text = (v.Text ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n").TrimEnd(),
            });
        }
        return song;
    }
}
