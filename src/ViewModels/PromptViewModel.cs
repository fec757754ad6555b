using ReactiveUI;

namespace EvriTro.ViewModels;

/// <summary>
/// View model of the prompt window: the active document, or a message when there is none.
/// </summary>
public sealed class PromptViewModel : ViewModelBase
{
    private PromptDocumentListItemViewModel? _activeDocument;

    public PromptDocumentListItemViewModel? ActiveDocument
    {
        get => _activeDocument;
        set
        {
            this.RaiseAndSetIfChanged(ref _activeDocument, value);
            this.RaisePropertyChanged(nameof(Text));
        }
    }

    public string Text => _activeDocument is null ? "활성화된 문서가 없습니다." : string.Empty;
}
