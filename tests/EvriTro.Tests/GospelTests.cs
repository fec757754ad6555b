/*
 * Tests gospel-song handling at two levels. The AvaloniaFact tests drive MainWindowViewModel and
 * ContentPanelViewModel against the local gospel store (GospelLocalDb); there GospelRequestSender
 * and GospelRequestReader are replaced by delegates, so submit replies and review outcomes are
 * scripted. The Fact tests call the rule types GospelMerge, GospelBadgeState, GospelSubmitCore and
 * GospelRequestOutcomePlan directly on songs built by Song. Membership in the "Env" collection
 * keeps these tests from running in parallel with others in that collection, since they share
 * TestEnvironment and its files.
 */
using Avalonia.Headless.XUnit;
using EvriTro.Models;
using EvriTro.Services;
using EvriTro.ViewModels;
using Xunit;

namespace EvriTro.Tests;

/// <summary>Gospel jobs through the view models, and the rules of merge, submit, outcome plan and badges.</summary>
[Collection("Env")]
public class GospelTests
{
    private static MainWindowViewModel NewMainViewModel() => TestEnvironment.NewMainViewModel();

    /// <summary>
    /// Builds a song with one verse labelled "1절"; by default it is a Local song with status
    /// "Local" and number 1.
    /// </summary>
    private static GospelSong Song(string uuid, string title, string lyrics, string status = "Local",
        GospelSource source = GospelSource.Local, int number = 1)
    {
        var song = new GospelSong(new GospelSongRecord { Uuid = uuid, Number = number, Title = title, SyncStatus = status }) { Source = source };
        song.Verses.Add(new GospelVerseRecord { SongUuid = uuid, Verse = "1절", Text = lyrics });
        return song;
    }

    /// <summary>
    /// Goes the way the editor does: a new edit model with the next free number, validation,
    /// conversion, then registration. Each step is asserted, so a failure points at the step that
    /// broke.
    /// </summary>
    private static GospelSong NewLocal(MainWindowViewModel vm, string title, string lyrics)
    {
        var edit = GospelEditViewModel.ForNew(GospelLocalDb.NextNumber());
        edit.Title = title;
        edit.Verses[0].Text = lyrics;
        Assert.True(edit.Validate());
        var song = edit.ToGospelSong();
        Assert.True(vm.RegisterOrUpdateGospel(song));
        return song;
    }

    /// <summary>
    /// Replies(null) stands for a send that got no request id; Replies(n) answers with request id
    /// n.
    /// </summary>
    private static Func<GospelSong, Task<GospelChangeRequestResult?>> Replies(int? id) =>
        _ => Task.FromResult(id is { } i ? new GospelChangeRequestResult(i) : (GospelChangeRequestResult?)null);

    private static MyChangeRequestsResponse Outcome(int id, string status, string? review = null) =>
        new() { Result = true, Data = [new MyChangeRequestItem { Id = id, Status = status, ReviewComment = review }] };

    [AvaloniaFact]
    public void Add_edit_and_delete_local_songs_are_saved_and_shown_at_once()
    {
        var vm = NewMainViewModel();
        var panel = vm.ContentPanelVM;

        // A new song with no title fails validation, and the title message is the one reported.
        var empty = GospelEditViewModel.ForNew(GospelLocalDb.NextNumber());
        Assert.False(empty.Validate());
        Assert.Equal("제목을 입력하세요.", empty.ErrorMessage);

        // Six lines are split into sub-verses of at most four lines, giving "1\n2\n3\n4" and
        // "5\n6".
        var first = NewLocal(vm, "주 사랑", "1\n2\n3\n4\n5\n6");
        var second = NewLocal(vm, "은혜", "한 줄");
        // Numbers from NextNumber follow one another. The song registered last becomes the
        // selection and is editable and submittable.
        Assert.Equal(first.Number + 1, second.Number);
        Assert.Same(second, panel.SelectedGospel);
        Assert.True(panel.CanEditGospel && panel.CanSubmitGospel);
        Assert.Equal(new[] { "1\n2\n3\n4", "5\n6" }, first.GetSubVersesFor("1절").Select(s => s.Text));

        panel.SelectedGospel = first;
        var edit = GospelEditViewModel.ForEdit(first);
        edit.Title = "주 사랑 (개정)";
        Assert.True(edit.Validate());
        Assert.True(vm.RegisterOrUpdateGospel(edit.ToGospelSong()));
        Assert.Equal("주 사랑 (개정)", panel.SelectedGospel?.Title);

        panel.SelectedGospel = second;
        // Opens a gospel document for the selected song, so the delete below must also empty that
        // document instead of moving it to the next selection.
        vm.CreateDocument(PromptMode.GospelSong);
        Assert.True(vm.DeleteGospel(second.Uuid));
        Assert.DoesNotContain(panel.GospelList, s => s.Uuid == second.Uuid);
        // Its document goes too, not rewritten to the song selected next.
        Assert.Empty(vm.PromptSections.Single(s => s.Mode == PromptMode.GospelSong).Items);
        var stored = Assert.Single(GospelLocalDb.LoadAll());
        // Only the edited song is left in storage, still with its two sub-verses.
        Assert.Equal(("주 사랑 (개정)", 2), (stored.Title, stored.SubVerses.Count));
    }

    [AvaloniaFact]
    public void Saving_or_deleting_another_local_song_leaves_the_open_document()
    {
        var vm = NewMainViewModel();
        // Unlike the test above, the song deleted here is not the one shown in the open document.
        var shown = NewLocal(vm, "주님의 날개 아래", "첫 줄");
        vm.CreateDocument(PromptMode.GospelSong);
        var document = vm.ActiveDocument!;

        var added = NewLocal(vm, "은혜의 강가로", "새 줄");
        Assert.Same(added, vm.ContentPanelVM.SelectedGospel);
        Assert.True(vm.DeleteGospel(added.Uuid));

        Assert.Equal(shown.Uuid, Assert.IsType<GospelSongPromptDocumentContent>(document.Content).Song.Uuid);
        Assert.Same(document, vm.PromptWindowViewModel.ActiveDocument);
    }

    [AvaloniaFact]
    public async Task Submit_fails_without_a_request_id_then_stamps_pending_and_locks_the_song_while_in_flight()
    {
        var vm = NewMainViewModel();
        var panel = vm.ContentPanelVM;
        var song = NewLocal(vm, "보내는 곡", "가사");
        // A reply without an id gives Failed and leaves the song Local, with no pending id.
        vm.GospelRequestSender = Replies(null);
        Assert.Equal(GospelSubmitOutcome.Failed, await vm.SubmitGospelForRegistrationAsync(song.Uuid, "", DateTime.UtcNow));
        Assert.Equal(("Local", (string?)null), (song.Record.SyncStatus, song.Record.PendingRequestId));

        // The unfinished TaskCompletionSource keeps the request in flight, so the test can inspect
        // the song's state during the send.
        var reply = new TaskCompletionSource<GospelChangeRequestResult?>();
        GospelSong? sent = null;
        vm.GospelRequestSender = s => { sent = s; return reply.Task; };
        var consent = new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        // The attribution "  출판사 " reaches the sender trimmed, and the consent time is sent as its
        // round-trip "o" string.
        var submitting = vm.SubmitGospelForRegistrationAsync(song.Uuid, "  출판사 ", consent);
        Assert.True(vm.IsGospelSubmitInFlight(song.Uuid));
        // While the send is in flight, editing, a second submit and deleting are all refused.
        Assert.False(panel.CanEditGospel || panel.CanSubmitGospel);
        Assert.False(vm.DeleteGospel(song.Uuid));
        Assert.Equal(GospelSubmitOutcome.Ineligible, await vm.SubmitGospelForRegistrationAsync(song.Uuid, "", consent));
        Assert.Equal("출판사", sent?.Record.SourceAttribution);
        Assert.Equal(consent.ToString("o"), sent?.Record.CopyrightConsentAt);

        // Completing with id 42 stores "42" as the pending id. The song then shows the Pending
        // badge, stays locked and is saved with status "Pending".
        reply.SetResult(new GospelChangeRequestResult(42));
        Assert.Equal(GospelSubmitOutcome.Success, await submitting);
        Assert.Equal("42", song.Record.PendingRequestId);
        Assert.Equal(GospelBadgeState.Pending, panel.GospelSyncStatus);
        Assert.False(panel.CanEditGospel || panel.CanSubmitGospel);
        Assert.Equal("Pending", GospelLocalDb.LoadAll().Single().Record.SyncStatus);
        Assert.Equal(GospelSubmitOutcome.Ineligible, await vm.SubmitGospelForRegistrationAsync(song.Uuid, "", consent));
    }

    [AvaloniaFact]
    public async Task Pending_song_in_the_server_list_merges_and_its_local_copy_can_be_deleted()
    {
        var vm = NewMainViewModel();
        var panel = vm.ContentPanelVM;
        var song = NewLocal(vm, "반영될 곡", "가사");
        vm.GospelRequestSender = Replies(7);
        await vm.SubmitGospelForRegistrationAsync(song.Uuid, "", DateTime.UtcNow);
        // With no server song of the same uuid in the list, reconciling changes nothing.
        Assert.Empty(panel.ReconcilePendingGospels());

        // A server copy with the same uuid, title and lyrics but number 100 is enough for
        // reconcile to return the local song and store it as "Merged".
        var server = Song(song.Uuid, "반영될 곡", "가사", "Server", GospelSource.Server, 100);
        panel.GospelList.Insert(0, server);
        Assert.Same(song, Assert.Single(panel.ReconcilePendingGospels()));
        Assert.Equal("Merged", GospelLocalDb.LoadAll().Single().Record.SyncStatus);
        Assert.True(panel.IsSelectedGospelMerged);
        Assert.Equal(GospelBadgeState.Merged, panel.GospelSyncStatus);

        // Deleting the merged local copy selects the server song and leaves the local store empty.
        Assert.True(vm.DeleteMergedLocalCopy(song.Uuid));
        Assert.Same(server, panel.SelectedGospel);
        Assert.Empty(GospelLocalDb.LoadAll());
    }

    [AvaloniaFact]
    public async Task Rejected_pending_request_reverts_the_song_and_is_told_once()
    {
        var vm = NewMainViewModel();
        var song = NewLocal(vm, "거부될 곡", "가사");
        vm.GospelRequestSender = Replies(9);
        await vm.SubmitGospelForRegistrationAsync(song.Uuid, "", DateTime.UtcNow);
        var notices = new List<(string Title, string Body)>();
        vm.NoticeRequested += (title, body) => notices.Add((title, body));
        vm.GospelRequestReader = () => Task.FromResult<MyChangeRequestsResponse?>(Outcome(9, "rejected", "중복 곡"));

        // The outcome is read twice but told once: after the first read the song is back to Local
        // with no pending id, so the second read has nothing to report.
        await vm.RefreshGospelRequestOutcomesAsync();
        await vm.RefreshGospelRequestOutcomesAsync();

        var (noticeTitle, body) = Assert.Single(notices);
        Assert.Equal(GospelRejectedRequestNotice.Title, noticeTitle);
        Assert.Contains("'거부될 곡' 등록 요청", body);
        Assert.Contains("사유: 중복 곡", body);
        var stored = GospelLocalDb.LoadAll().Single().Record;
        Assert.Equal(("Local", (string?)null), (stored.SyncStatus, stored.PendingRequestId));
        Assert.True(vm.ContentPanelVM.CanSubmitGospel);
    }

    [AvaloniaFact]
    public void Server_set_counts_as_authoritative_only_when_loaded_and_confirmed_current()
    {
        // This test replaces the gospel database under res; the original is moved aside here and
        // put back in the finally block.
        TestEnvironment.EnsureDatabases();
        TestEnvironment.StartApp();
        var serverSong = Song("s-1", "서버 곡", "1\n2\n3\n4\n5", "Server");
        Assert.True(GospelLocalDb.Upsert(serverSong));
        var resGospel = ResourcePaths.GospelDb;
        var backup = resGospel + ".gospeltests";
        if (File.Exists(resGospel)) File.Move(resGospel, backup, true);
        try
        {
            // The local store holding s-1 becomes the server database and the local file is
            // deleted, so s-1 exists only as a server song. The Merged song m-1 added next has no
            // server twin.
            File.Copy(GospelLocalDb.DatabasePath, resGospel);
            File.Delete(GospelLocalDb.DatabasePath);
            var orphan = Song("m-1", "사라진 곡", "가사", "Merged");
            Assert.True(GospelLocalDb.Upsert(orphan));

            var panel = new ContentPanelViewModel();
            var loaded = panel.GospelList.First();
            // The server song's five lines load as two sub-verses.
            Assert.Equal(("s-1", GospelSource.Server, 2), (loaded.Uuid, loaded.Source, loaded.SubVerses.Count));
            panel.SelectedGospel = panel.GospelList.Single(s => s.Uuid == "m-1");
            Assert.Equal(GospelBadgeState.Merged, panel.GospelSyncStatus);
            // Once an update-check outcome with true as its first value marks the server set as
            // authoritative, the Merged song with no server twin shows MergedRemoved; an outcome
            // with false returns it to Merged.
            panel.ApplyUpdateCheckOutcome(new UpdateCheckOutcome(true, null));
            Assert.Equal(GospelBadgeState.MergedRemoved, panel.GospelSyncStatus);
            panel.ApplyUpdateCheckOutcome(new UpdateCheckOutcome(false, null));
            Assert.Equal(GospelBadgeState.Merged, panel.GospelSyncStatus);

            // A file that is not a SQLite database gives a Failed load status.
            File.WriteAllText(resGospel, "not a database");
            Assert.Equal(GospelDbLoadStatus.Failed, GospelLocalDb.LoadServerSongs().Status);
        }
        finally
        {
            File.Delete(resGospel);
            if (File.Exists(backup)) File.Move(backup, resGospel);
        }
    }

    [Fact]
    public void Merge_order_and_divergence_rules()
    {
        // null sorts first. a comes before b even though a's uuid "b" sorts after b's "a". b comes
        // before c, which differs from it only in number (1 against 2).
        var (a, b, c) = (Song("b", "가", "x"), Song("a", "나", "x"), Song("a", "나", "x", number: 2));
        Assert.Equal(new[] { null, a, b, c }, new[] { c, null, b, a }.OrderBy(s => s, GospelMerge.InvariantOrder));

        // CRLF against LF, trailing spaces, and a different number and status do not count as
        // divergence.
        var local = Song("u", "곡", "첫 줄\r\n둘째 줄", "Merged", number: 5);
        var server = Song("u", "곡", "첫 줄\n둘째 줄  ", "Server", GospelSource.Server, 300);
        Assert.False(GospelMerge.HasDivergedFromServer(local, server));
        // With no server song, the divergence is Unknown.
        Assert.Equal(GospelDivergence.Unknown, GospelMerge.ClassifyDivergence(local, null, true));

        // Worked case: the server text differs. Local UpdatedAt (Jan 1) is before its consent time
        // (Jan 2), while the server UpdatedAt is Jan 3, so only the server has changed, even with
        // the last argument false.
        server.Verses[0].Text = "고친 줄";
        local.Record.CopyrightConsentAt = "2025-01-02T00:00:00Z";
        local.Record.UpdatedAt = "2025-01-01T00:00:00Z";
        server.Record.UpdatedAt = "2025-01-03T00:00:00Z";
        Assert.Equal(GospelDivergence.ServerOnly, GospelMerge.ClassifyDivergence(local, server, false));

        // With local UpdatedAt on Jan 4, the result is LocalOnly when the last argument is true
        // and Unknown when it is false. After the server moves to Jan 5 both sides have changed,
        // and the badge becomes MergedDivergedBoth.
        local.Record.UpdatedAt = "2025-01-04T00:00:00Z";
        Assert.Equal(GospelDivergence.LocalOnly, GospelMerge.ClassifyDivergence(local, server, true));
        Assert.Equal(GospelDivergence.Unknown, GospelMerge.ClassifyDivergence(local, server, false));
        server.Record.UpdatedAt = "2025-01-05T00:00:00Z";
        Assert.Equal(GospelDivergence.Both, GospelMerge.ClassifyDivergence(local, server, true));
        Assert.Equal(GospelBadgeState.MergedDivergedBoth, GospelBadgeState.Resolve(local, server, true));
    }

    [Fact]
    public void Badge_states_follow_status_request_type_and_authority()
    {
        // A Pending song shows Pending, or PendingUpdate once it has an OriginUuid.
        var pending = Song("p", "곡", "x", "Pending");
        Assert.Equal(GospelBadgeState.Pending, GospelBadgeState.Resolve(pending, null, true));
        pending.Record.OriginUuid = "server-song";
        Assert.Equal(GospelBadgeState.PendingUpdate, GospelBadgeState.Resolve(pending, null, true));

        var merged = Song("m", "곡", "x", "Merged");
        // Revert states: a Merged song without an origin reverts to Local. With an origin and an
        // identical server twin it gives MergedIdentical; with no twin and the last argument false
        // it gives MergedUnknown.
        Assert.Equal(GospelRejectedRevertState.Local, GospelBadgeState.ResolveRevertState(merged, null, true));
        merged.Record.OriginUuid = "server-song";
        var twin = Song("m", "곡", "x", "Server", GospelSource.Server);
        Assert.Equal(GospelRejectedRevertState.MergedIdentical, GospelBadgeState.ResolveRevertState(merged, twin, true));
        Assert.Equal(GospelRejectedRevertState.MergedUnknown, GospelBadgeState.ResolveRevertState(merged, null, false));
        // The badge state of a server song compares equal to the text "Server".
        Assert.Equal("Server", GospelBadgeState.Resolve(twin, null, true));
    }

    [Fact]
    public async Task Submit_core_refuses_ineligible_and_incomplete_songs_and_undoes_a_failed_save()
    {
        var calls = 0;
        var now = DateTime.UtcNow;
        // Counts how often the send delegate is called and always answers with request id 5.
        Task<GospelChangeRequestResult?> Send(GospelSong s) { calls++; return Replies(5)(s); }

        // A song whose Source is Server is Ineligible even though its status is "Local"; a song
        // with no verses is Incomplete. Neither reaches Send.
        var server = Song("s", "곡", "x", "Local", GospelSource.Server);
        Assert.Equal(GospelSubmitOutcome.Ineligible, await GospelSubmitCore.SubmitAsync(server, null, now, Send, _ => true));
        var empty = new GospelSong(new GospelSongRecord { Uuid = "e", Title = "곡" });
        Assert.Equal(GospelSubmitOutcome.Incomplete, await GospelSubmitCore.SubmitAsync(empty, null, now, Send, _ => true));
        Assert.Equal(0, calls);

        var song = Song("l", "곡", "x");
        song.Record.SourceAttribution = "이전";
        // The last argument stands for the save. When it returns false the outcome is Failed, and
        // status, pending id and the earlier attribution "이전" are all restored.
        Assert.Equal(GospelSubmitOutcome.Failed, await GospelSubmitCore.SubmitAsync(song, "새 출처", now, Send, _ => false));
        Assert.Equal(("Local", (string?)null, "이전"), (song.Record.SyncStatus, song.Record.PendingRequestId, song.Record.SourceAttribution));
        // A whitespace-only attribution is stored as null. Success stamps "Pending" with the
        // reply's id "5".
        Assert.Equal(GospelSubmitOutcome.Success, await GospelSubmitCore.SubmitAsync(song, " ", now, Send, _ => true));
        Assert.Equal(("Pending", "5", (string?)null), (song.Record.SyncStatus, song.Record.PendingRequestId, song.Record.SourceAttribution));
    }

    [Fact]
    public void Outcome_plan_routes_by_outcome_and_pending_state()
    {
        // Builds a song whose pending request id is the given number, so it matches the status
        // with that id.
        GospelSong With(string status, int id) { var s = Song($"u{id}", "곡", "x", status); s.Record.PendingRequestId = $"{id}"; return s; }
        var (revert, notify, approved, open) = (With("Pending", 1), With("Merged", 2), With("Pending", 3), With("Pending", 4));
        var noId = Song("noid", "곡", "x", "Pending");
        // Ids 1 to 4 map in order to rejected, rejected, approved and pending. The rejected
        // Pending song is reverted, the rejected Merged song is only notified and the approved one
        // is recorded. The still-pending song and the song without a pending id get no action.
        string[] outcomes = ["rejected", "rejected", "approved", "pending"];
        var statuses = Enumerable.Range(1, 4).ToDictionary(i => i, i => new GospelChangeRequestStatus(i, outcomes[i - 1], "create", null));

        var plan = GospelRequestOutcomePlan.Build([revert, notify, approved, open, noId], statuses);

        Assert.Equal(new[] { revert }, plan.RevertRejected);
        Assert.Equal(new[] { notify }, plan.NotifyRejected);
        Assert.Equal(new[] { approved }, plan.RecordApproved);
        Assert.True(GospelRequestOutcomePlan.Build([open, noId], statuses).IsEmpty);
    }
}
