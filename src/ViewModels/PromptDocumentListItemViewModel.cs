/*
 * Wraps one prompt document's content for a list card: title, preview, mode label and last-change
 * time are all read from the held content, and the card's activate and delete commands go to the
 * coordinator passed in. Replacing Content stamps LastModified and re-raises Title and Preview,
 * because those read from the content on each get. LastModified in turn re-raises
 * LastModifiedText.
 */
using System;
using System.Windows.Input;
using ReactiveUI;

namespace EvriTro.ViewModels;

/// <summary>
/// One document of a prompt section: its content, whether it is the active document, and when it
/// last changed. The card's 활성 and 삭제 buttons go through the coordinator.
/// </summary>
public sealed class PromptDocumentListItemViewModel : ViewModelBase
{
    private PromptDocumentContent _content;
    private bool _isActive;
    /// <summary>
    /// Starts at construction time, so a new card shows when it was made until Content is first
    /// replaced.
    /// </summary>
    private DateTime _lastModified = DateTime.Now;

    public PromptDocumentListItemViewModel(PromptDocumentContent content, IPromptDocumentCoordinator coordinator)
    {
        _content = content;
        // The lambdas capture this item, so the coordinator receives the card whose button was
        // pressed.
        SetActiveCommand = ReactiveCommand.Create(() => coordinator.ActivateDocument(this));
        RemoveCommand = ReactiveCommand.Create(() => coordinator.DeleteDocument(this));
    }

    public PromptMode Mode => _content.Mode;

    /// <summary>Null for a memo, so each memo stays its own document.</summary>
    public IPromptKey? Key => PromptDocumentKeyFactory.FromContent(_content);

    public PromptDocumentContent Content
    {
        get => _content;
        set
        {
            // Equal content returns before LastModified is touched, so assigning the same value
            // does not refresh the time.
            if (Equals(_content, value)) return;
            this.RaiseAndSetIfChanged(ref _content, value);
            LastModified = DateTime.Now;
            this.RaisePropertyChanged(nameof(Title));
            this.RaisePropertyChanged(nameof(Preview));
        }
    }

    public string Title => _content.Title;

    public string Subtitle => Mode switch
    {
        PromptMode.Bible => "성경",
        PromptMode.Hymn => "찬송가",
        PromptMode.NewSong => "새노래",
        PromptMode.GospelSong => "복음성가",
        _ => "메모",
    };

    public string Preview
    {
        get
        {
            var text = _content.BuildDescription();
            // Falls back to the content's Description when the built description is null or empty.
            return string.IsNullOrEmpty(text) ? _content.Description : text;
        }
    }

    public bool IsActive
    {
        get => _isActive;
        set => this.RaiseAndSetIfChanged(ref _isActive, value);
    }

    public DateTime LastModified
    {
        get => _lastModified;
        set
        {
            this.RaiseAndSetIfChanged(ref _lastModified, value);
            this.RaisePropertyChanged(nameof(LastModifiedText));
        }
    }

    public string LastModifiedText => $"마지막 변경 {_lastModified:HH:mm:ss}";

    public ICommand SetActiveCommand { get; }
    public ICommand RemoveCommand { get; }
}
