/*
 * Names the kinds of content a prompt document item can hold.
 */
namespace EvriTro.ViewModels;

public enum PromptMode
{
    Bible,
    Hymn,
    NewSong,
    GospelSong,
    Memo
}
