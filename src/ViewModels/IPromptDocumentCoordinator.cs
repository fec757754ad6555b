namespace EvriTro.ViewModels;

/// <summary>
/// Owns document lifecycle operations for prompt windows.
/// Separates lifecycle/profile concerns from the UI-facing
/// <see cref="PromptViewModel"/>.
/// </summary>
public interface IPromptDocumentCoordinator
{
    void CreateDocument(PromptMode mode);
    void SelectDocument(PromptMode mode, PromptDocumentListItemViewModel document);
    void ActivateDocument(PromptDocumentListItemViewModel document);
    void DeleteDocument(PromptDocumentListItemViewModel document);
}
