namespace EvriTro.Services;

/// <summary>
/// Canonical shortcut-string constants and their human-readable catalogue.
/// Consumers that register a shortcut (e.g. main-window <c>KeyBinding</c>) and
/// consumers that display one in UI (e.g. trigger tooltips) must read from
/// this single source so the two cannot drift out of sync.
///
/// Convention: invariant-culture <c>KeyGesture</c> syntax containing letters
/// or function keys is invariant across keyboard layouts in this design (we do
/// not use <c>KeyGestureFormatInfo</c> customisation), so gesture text is stable.
/// </summary>
public static class Shortcuts
{
    public const string Search = "Ctrl+F";
    public const string Guide = "F10";
    public const string TogglePrompt = "F5";
}
