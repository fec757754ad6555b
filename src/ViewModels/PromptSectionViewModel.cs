/*
 * Holds the document cards of one prompt mode for an expander and reports user actions to the
 * shared coordinator. Choosing a card calls SelectDocument with this section's mode. The add
 * button asks for a new memo whatever the section's mode is. Expanding raises Expanded for
 * listeners and switches RowHeight between Star and Auto.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Controls;
using ReactiveUI;

namespace EvriTro.ViewModels;

/// <summary>
/// One expander of the prompt sections: the documents of one mode. Only one section is expanded
/// at a time; the expanded one takes the remaining height.
/// </summary>
public sealed class PromptSectionViewModel : ViewModelBase
{
    private readonly IPromptDocumentCoordinator _coordinator;
    private bool _isExpanded;
    private PromptDocumentListItemViewModel? _selectedItem;

    public PromptSectionViewModel(PromptMode mode, string title, IPromptDocumentCoordinator coordinator)
    {
        Mode = mode;
        Title = title;
        _coordinator = coordinator;
        AddMemoCommand = ReactiveCommand.Create(() => coordinator.CreateDocument(PromptMode.Memo));
        // IsEmpty is computed from Items, so each add, remove or reset of the collection must
        // re-raise it for the empty message to show or hide.
        Items.CollectionChanged += (_, _) => this.RaisePropertyChanged(nameof(IsEmpty));
    }

    /// <summary>Raised when the section is expanded, by the user or in code.</summary>
    public event Action<PromptSectionViewModel>? Expanded;

    public PromptMode Mode { get; }
    public PromptMode PromptMode => Mode;
    public string Title { get; }

    public ObservableCollection<PromptDocumentListItemViewModel> Items { get; } = new();

    public bool IsEmpty => Items.Count == 0;

    public string EmptyMessage => Mode == PromptMode.Memo
        ? "'+ 새 메모'로 메모를 만드세요."
        : "검색 결과를 선택하면 문서가 여기에 추가됩니다.";

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // The guard keeps Expanded from firing again when an already expanded section is set
            // expanded. Collapsing never raises it.
            if (_isExpanded == value) return;
            this.RaiseAndSetIfChanged(ref _isExpanded, value);
            this.RaisePropertyChanged(nameof(RowHeight));
            if (value) Expanded?.Invoke(this);
        }
    }

    public GridLength RowHeight => _isExpanded ? GridLength.Star : GridLength.Auto;

    public PromptDocumentListItemViewModel? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (_selectedItem == value) return;
            this.RaiseAndSetIfChanged(ref _selectedItem, value);
            // Clearing the selection to null is not reported to the coordinator.
            if (value != null) _coordinator.SelectDocument(Mode, value);
        }
    }

    public ICommand AddMemoCommand { get; }
}
