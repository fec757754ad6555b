using ReactiveUI;

namespace EvriTro.ViewModels;

/// <summary>
/// View model for the copyright-consent step shown before a change request.
/// Validation is explicit (matching <see cref="GospelEditViewModel"/>): only the
/// consent checkbox and the source-attribution text are editable.
/// </summary>
public sealed class GospelCopyrightConsentViewModel : ViewModelBase
{
    private string _sourceAttribution;
    private bool _copyrightConsent;
    private string? _errorMessage;

    /// <param name="sourceAttribution">Pre-filled source/publisher text, or
    /// <c>null</c>/empty when unset.</param>
    public GospelCopyrightConsentViewModel(string? sourceAttribution = null)
    {
        _sourceAttribution = sourceAttribution ?? string.Empty;
    }

    /// <summary>Source/publisher attribution, pre-filled and freely editable.</summary>
    public string SourceAttribution
    {
        get => _sourceAttribution;
        set => this.RaiseAndSetIfChanged(ref _sourceAttribution, value ?? string.Empty);
    }

    /// <summary>Whether the user attested to copyright responsibility.</summary>
    public bool CopyrightConsent
    {
        get => _copyrightConsent;
        set => this.RaiseAndSetIfChanged(ref _copyrightConsent, value);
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

    public bool Validate()
    {
        if (!CopyrightConsent)
        {
            ErrorMessage = "저작권 책임을 인지한다는 항목에 동의해야 등록을 요청할 수 있습니다.";
            return false;
        }
        ErrorMessage = null;
        return true;
    }
}
