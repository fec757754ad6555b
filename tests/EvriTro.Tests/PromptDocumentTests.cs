/*
 * Tests go through MainWindowViewModel: AddOrActivateDocument puts content into the PromptSection
 * of its mode. The item becomes the active document that PromptWindowViewModel shows, and the
 * content panel switches to that mode. After that, selections and edits in ContentPanelVM rewrite
 * the active document's content, so the asserts read the result back through Shown. Other tests
 * cover expander grouping, sub-verse stepping, memo editing and deletion, saving documents and
 * restoring them in a new view model, auto-copy to the clipboard, clearing, and keyboard stepping
 * in a ContentPanel view.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using EvriTro.Models;
using EvriTro.Services;
using EvriTro.ViewModels;
using EvriTro.Views;
using EvriTro.Views.Behaviors;

namespace EvriTro.Tests;

/// <summary>
/// Find and show: a chosen result becomes a document of its section, the active document is what
/// the prompt window shows, and the content panel's selection moves it.
/// </summary>
[Collection("Env")]
public class PromptDocumentTests
{
    private static MainWindowViewModel NewMainViewModel() => TestEnvironment.NewMainViewModel();

    /// <summary>
    /// Returns null when no document is active, so tests can assert an empty prompt.
    /// </summary>
    private static PromptDocumentContent? Shown(MainWindowViewModel vm) =>
        vm.PromptWindowViewModel.ActiveDocument?.Content;

    [AvaloniaFact]
    public void Bible_result_becomes_the_active_document_once_and_follows_the_selection()
    {
        var vm = NewMainViewModel();
        var verse = vm.ContentPanelVM.Bible.First();

        vm.AddOrActivateDocument(new BiblePromptDocumentContent(new[] { verse }));
        // Equal content is added twice; the second call reactivates the existing item instead of
        // adding a duplicate.
        vm.AddOrActivateDocument(new BiblePromptDocumentContent(new[] { verse }));

        var section = vm.PromptSections.Single(s => s.Mode == PromptMode.Bible);
        Assert.Single(section.Items);
        Assert.Same(section.Items[0], vm.ActiveDocument);
        Assert.True(section.Items[0].IsActive);
        Assert.Equal(PromptMode.Bible, vm.ContentPanelVM.PromptMode);

        var next = vm.ContentPanelVM.Bible[1];
        // Picking another verse in the panel replaces the verses of the active document instead of
        // opening a new one.
        vm.ContentPanelVM.SelectedBible = new List<Bible> { next };
        Assert.Equal(next.Text, Assert.IsType<BiblePromptDocumentContent>(Shown(vm)).Verses.Single().Text);

        // A single-verse content holds one segment with the very same verse object.
        var content = new BiblePromptDocumentContent(new[] { verse });
        Assert.Same(verse, content.Segments.Single().Verses.Single());
        // A "with" copy that has new verses rebuilds its segments from them instead of keeping the
        // old segment.
        Assert.Same(next, (content with { Verses = new[] { next } }).Segments.Single().Verses.Single());
    }

    [AvaloniaFact]
    public void Hymn_document_shows_the_song_in_its_tab_and_steps_by_verse()
    {
        var vm = NewMainViewModel();
        // The song needs a second verse so that a later selection can move to it.
        var hymn = vm.ContentPanelVM.HymnList.First(s => s.Verses.Count > 1);

        vm.AddOrActivateDocument(new HymnSongDocumentContent(hymn, hymn.GetFirstVerse().ToList()));

        Assert.Equal(PromptMode.Hymn, vm.ContentPanelVM.PromptMode);
        Assert.Same(hymn, vm.ContentPanelVM.SelectedHymn);
        // Selecting the second verse in the panel becomes the only verse of the shown document.
        vm.ContentPanelVM.SelectedHymnVerses = new List<VerseRecord> { hymn.Verses[1] };
        Assert.Equal(hymn.Verses[1], Assert.IsType<HymnSongDocumentContent>(Shown(vm)).Verses.Single());
        // Only the section of the active document is expanded, and the Bible section stays
        // collapsed.
        Assert.True(vm.PromptSections.Single(s => s.Mode == PromptMode.Hymn).IsExpanded);
        Assert.False(vm.PromptSections.Single(s => s.Mode == PromptMode.Bible).IsExpanded);
    }

    [AvaloniaFact]
    public void A_section_expander_attached_again_still_collapses_with_its_group()
    {
        // Two expanders share a group; the first one starts expanded.
        Expander first = new() { IsExpanded = true }, second = new();
        ExpanderGroupBehavior.SetGroup(first, "Reattached");
        ExpanderGroupBehavior.SetGroup(second, "Reattached");
        var panel = new StackPanel { Children = { first, second } };
        new Window { Content = panel }.Show();
        Dispatcher.UIThread.RunJobs();

        // Removing the expander and inserting it again detaches it and attaches it again, and it
        // must stay in its group.
        panel.Children.Remove(first);
        panel.Children.Insert(0, first);
        // Expanding the second expander has to collapse the first, even after it was attached
        // again.
        second.IsExpanded = true;
        Dispatcher.UIThread.RunJobs();

        Assert.False(first.IsExpanded);
    }

    [AvaloniaFact]
    public void New_song_steps_through_sub_verses_before_the_next_verse()
    {
        var vm = NewMainViewModel();
        // Picks a song that has some verse with at least two sub-verses, so stepping has room to
        // move.
        var song = vm.ContentPanelVM.NewSongList.First(s => s.Verses.Any(v => s.GetSubVersesFor(v.Verse).Count > 1));
        var verse = song.Verses.First(v => song.GetSubVersesFor(v.Verse).Count > 1);

        vm.AddOrActivateDocument(new NewSongDocumentContent(song, new List<VerseRecord> { verse }));
        var panel = vm.ContentPanelVM;
        // A new document starts at the first sub-verse, so only "next" is available.
        Assert.False(panel.HasPrevNewSongSubVerse);
        Assert.True(panel.HasNextNewSongSubVerse);

        // Moving the panel index also moves the shown document to the second sub-verse.
        panel.CurrentNewSongSubIndex++;
        var shown = Assert.IsType<NewSongDocumentContent>(Shown(vm));
        Assert.Equal(song.GetSubVersesFor(verse.Verse)[1].Text, shown.CurrentSubVerse?.Text);
        Assert.True(panel.HasPrevNewSongSubVerse);

        // A new verse selection starts again at its first sub-verse.
        panel.SelectedNewSongVerses = new List<VerseRecord> { verse };
        // The index goes back to 0 even though the same verse is selected again.
        Assert.Equal(0, panel.CurrentNewSongSubIndex);
    }

    [AvaloniaFact]
    public void Gospel_song_document_uses_its_sub_verses_and_the_same_song_reactivates_it()
    {
        var vm = NewMainViewModel();
        // Builds a gospel song with one verse split into two sub-verses. It is added to GospelList
        // so that the panel can select it.
        var record = new GospelSongRecord { Uuid = "g-1", Number = 1, Title = "주님의 사랑" };
        var song = new GospelSong(record);
        song.Verses.Add(new GospelVerseRecord { SongUuid = "g-1", Verse = "1절", Text = "첫 줄\n둘째 줄" });
        song.SubVerses.Add(new GospelSubVerseRecord { SongUuid = "g-1", Verse = "1절", SubIndex = 0, Text = "첫 줄" });
        song.SubVerses.Add(new GospelSubVerseRecord { SongUuid = "g-1", Verse = "1절", SubIndex = 1, Text = "둘째 줄" });
        vm.ContentPanelVM.GospelList.Add(song);

        vm.AddOrActivateDocument(new GospelSongPromptDocumentContent(song, song.Verses.ToList(), 0));
        // Moves to the second sub-verse before the same song is added again.
        vm.ContentPanelVM.CurrentGospelSubIndex = 1;
        // Adding the same content again reactivates the existing item at sub-verse 0, which resets
        // the index set just before.
        vm.AddOrActivateDocument(new GospelSongPromptDocumentContent(song, song.Verses.ToList(), 0));

        Assert.Single(vm.PromptSections.Single(s => s.Mode == PromptMode.GospelSong).Items);
        var shown = Assert.IsType<GospelSongPromptDocumentContent>(Shown(vm));
        Assert.Equal("첫 줄", shown.CurrentSubVerse?.Text);
        // The indicator counts from one: the first of two sub-verses shows as (1/2).
        Assert.Equal("(1/2)", shown.SubVerseIndicator);
    }

    [AvaloniaFact]
    public void Memo_document_follows_typing_and_documents_survive_a_restart()
    {
        var vm = NewMainViewModel();
        vm.PromptSections.Single(s => s.Mode == PromptMode.Memo).AddMemoCommand.Execute(null);
        // Typing in the panel's memo editor writes into the new memo document.
        vm.ContentPanelVM.Memo = "광고\n오늘 저녁 7시";
        var hymn = vm.ContentPanelVM.HymnList.First();
        // Adding a hymn makes it active; the memo stays in its section.
        vm.AddOrActivateDocument(new HymnSongDocumentContent(hymn, hymn.GetFirstVerse().ToList()));

        // A memo's title is the first line of its text.
        Assert.Equal("광고", vm.PromptSections.Single(s => s.Mode == PromptMode.Memo).Items.Single().Title);
        // Saves with immediate set to true and cleans up before a second view model loads the
        // documents again.
        vm.SaveDocuments(immediate: true);
        vm.Cleanup();

        var restored = new MainWindowViewModel();
        var memo = Assert.IsType<MemoPromptDocumentContent>(
            restored.PromptSections.Single(s => s.Mode == PromptMode.Memo).Items.Single().Content);
        Assert.Equal("광고\n오늘 저녁 7시", memo.Text);
        Assert.Equal(hymn.Number, Assert.IsType<HymnSongDocumentContent>(
            restored.PromptSections.Single(s => s.Mode == PromptMode.Hymn).Items.Single().Content).Song.Number);
    }

    [AvaloniaFact]
    public void Editing_a_selected_memo_changes_it_and_leaves_the_active_one()
    {
        var vm = NewMainViewModel();
        var memos = vm.PromptSections.Single(s => s.Mode == PromptMode.Memo);
        memos.AddMemoCommand.Execute(null);
        vm.ContentPanelVM.Memo = "첫째";
        memos.AddMemoCommand.Execute(null);
        vm.ContentPanelVM.Memo = "둘째";

        // Selecting an item only loads it into the editor; the second memo stays the active one.
        memos.SelectedItem = memos.Items[0];
        vm.ContentPanelVM.Memo = "첫째 수정";

        Assert.Equal("첫째 수정", Assert.IsType<MemoPromptDocumentContent>(memos.Items[0].Content).Text);
        Assert.Equal("둘째", Assert.IsType<MemoPromptDocumentContent>(Shown(vm)).Text);

        // Once the selected memo is deleted, the editor is emptied and closed; nothing goes to another memo.
        memos.Items[0].RemoveCommand.Execute(null);
        // Deleting the selected memo closes the editor and empties it.
        Assert.Equal((false, ""), (vm.ContentPanelVM.IsMemoOpen, vm.ContentPanelVM.Memo));
        // Typing after the deletion reaches no memo, so the active memo is unchanged.
        vm.ContentPanelVM.Memo = "지운 뒤";
        Assert.Equal("둘째", Assert.IsType<MemoPromptDocumentContent>(Shown(vm)).Text);
        memos.SelectedItem = memos.Items[0];
        Assert.Equal((true, "둘째"), (vm.ContentPanelVM.IsMemoOpen, vm.ContentPanelVM.Memo));
        // Clearing all documents also closes the editor and empties it.
        vm.ClearAllDocuments();
        Assert.Equal((false, ""), (vm.ContentPanelVM.IsMemoOpen, vm.ContentPanelVM.Memo));
    }

    [AvaloniaFact]
    public void Auto_copy_puts_a_picked_verse_on_the_clipboard_only_while_on()
    {
        var vm = NewMainViewModel();
        var copied = new List<string>();
        // Collects every text the view model asks to copy.
        vm.ClipboardTextRequested += copied.Add;
        var first = new BiblePromptDocumentContent(new[] { vm.ContentPanelVM.Bible[0] });

        vm.AddOrActivateDocument(first);
        // Auto-copy is still off, so picking a verse copies nothing.
        Assert.Empty(copied);
        // Changes a shared setting, which is one reason this class runs in the "Env" collection.
        AppServices.Settings.AutoCopyToClipboard = true;
        vm.AddOrActivateDocument(new BiblePromptDocumentContent(new[] { vm.ContentPanelVM.Bible[2] }));
        // Once auto-copy is on, the next pick copies exactly one text: the description built from
        // the chosen content.
        Assert.Equal(new BiblePromptDocumentContent(new[] { vm.ContentPanelVM.Bible[2] }).BuildDescription(), Assert.Single(copied));
    }

    [AvaloniaFact]
    public void Deleting_or_clearing_the_active_document_empties_the_prompt()
    {
        var vm = NewMainViewModel();
        var verse = vm.ContentPanelVM.Bible.First();
        vm.AddOrActivateDocument(new BiblePromptDocumentContent(new[] { verse }));
        // Clearing leaves the document in its section, but the prompt shows its empty-state text.
        vm.ClearActiveDocument();
        Assert.Null(Shown(vm));
        Assert.Equal("활성화된 문서가 없습니다.", vm.PromptWindowViewModel.Text);

        // The verse document is the only item, in the first section.
        var document = vm.PromptSections[0].Items.Single();
        document.SetActiveCommand.Execute(null);
        Assert.Same(document, vm.ActiveDocument);
        document.RemoveCommand.Execute(null);
        // Removing the active document leaves none active and empties its section.
        Assert.Null(vm.ActiveDocument);
        Assert.True(vm.PromptSections[0].IsEmpty);
    }

    [AvaloniaFact]
    public void Arrow_number_and_page_keys_step_the_content_panel()
    {
        var vm = NewMainViewModel();
        var window = new Window { Content = new ContentPanel { ViewModel = vm.ContentPanelVM } };
        window.Show();
        var panel = (ContentPanel)window.Content!;
        var hymns = vm.ContentPanelVM.HymnList;
        // Picks a hymn with a chorus, so that picking by number can be told apart from picking by
        // row.
        var hymn = hymns.First(s => s.Verses.Any(v => v.IsChorus));
        vm.AddOrActivateDocument(new HymnSongDocumentContent(hymn, hymn.GetFirstVerse().ToList()));

        // Next moves to the second verse row.
        Assert.True(panel.Next());
        Assert.Equal(hymn.Verses[1], Assert.IsType<HymnSongDocumentContent>(Shown(vm)).Verses.Single());
        // Number 0 selects the chorus.
        Assert.True(panel.SelectVerseByNumber(0));
        Assert.True(Assert.IsType<HymnSongDocumentContent>(Shown(vm)).Verses.Single().IsChorus);
        // A number picks the verse of that label, not the row: the chorus row doesn't shift it.
        Assert.True(panel.SelectVerseByNumber(2));
        Assert.Equal("2절", Assert.IsType<HymnSongDocumentContent>(Shown(vm)).Verses.Single().Verse);
        // A number without a matching verse returns false.
        Assert.False(panel.SelectVerseByNumber(99));

        var index = hymns.IndexOf(hymn);
        // PageDown moves to the next hymn, or returns false and keeps the hymn when it is the last
        // in the list.
        Assert.Equal(index < hymns.Count - 1, panel.PageDown());
        Assert.Equal(index < hymns.Count - 1 ? hymns[index + 1] : hymn, vm.ContentPanelVM.SelectedHymn);

        vm.ContentPanelVM.SelectedHymn = hymns[0];
        // The first hymn has nothing before it, so PageUp returns false.
        Assert.False(panel.PageUp());
        // Expanding the memo section moves the panel into memo mode, where Next has nothing to
        // step through.
        Assert.True(vm.ExpandSection(PromptMode.Memo));
        Assert.Equal(PromptMode.Memo, vm.ContentPanelVM.PromptMode);
        Assert.False(panel.Next());
        window.Close();
    }
}
