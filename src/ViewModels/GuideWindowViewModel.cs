using EvriTro.Services;

namespace EvriTro.ViewModels;

/// <summary>
/// Texts shown by the guide window; shortcut texts come from <see cref="Shortcuts"/> so the guide
/// never drifts from the registered keys.
/// </summary>
public class GuideWindowViewModel : ViewModelBase
{
    public string SearchShortcut => Shortcuts.Search;
    public string GuideShortcut => Shortcuts.Guide;
    public string PromptShortcut => Shortcuts.TogglePrompt;
    public string VersionText => $"버전 {AppVersion.Current}";
}
