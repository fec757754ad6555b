/*
 * Tests drive ProfileService through sets built in memory: stepping the active profile, adding,
 * duplicating, renaming and removing entries, then saving and reading back through the app data
 * folder. Several tests check that Active stays one live object whose values are swapped in from
 * whichever entry becomes active, and that ActiveChanged fires only on real moves. Other tests
 * check that a main view model and the settings window react to renames through the shared
 * AppServices.Profiles, and that the single-profile JSON file is migrated once. The "Env"
 * collection keeps these tests from running in parallel with other classes that use the same
 * shared environment.
 */
using EvriTro.Services;
using EvriTro.Settings;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace EvriTro.Tests;

/// <summary>
/// Profile stepping, add/duplicate/rename/remove rules, persistence and the legacy migration.
/// </summary>
[Collection("Env")]
public class ProfileTests
{
    /// <summary>
    /// Seeds a service with ids p0..p{count-1}, names P0.. and font sizes counting up from 20. For
    /// example, count 3 gives sizes 20, 21 and 22, so a read-back size shows which entry is loaded.
    /// </summary>
    private static ProfileService ServiceWith(int count, int activeIndex = 0)
    {
        var set = new ProfileSet();
        for (var i = 0; i < count; i++)
            set.Items.Add(new ProfileEntry { Id = $"p{i}", Name = $"P{i}", FontSize = 20 + i, TextAlignment = TextAlignment.Left });
        set.ActiveId = $"p{activeIndex}";
        var service = new ProfileService();
        service.Apply(set);
        return service;
    }

    [Fact]
    public void Stepping_WrapsBothWays_AndKeepsOneLiveActiveProfile()
    {
        // The last of three is active, so the next step has to wrap around to p0.
        var service = ServiceWith(3, activeIndex: 2);
        // The reference is kept on purpose: later asserts show that the same object now carries
        // p0's font size and then P2's name.
        var active = service.Active;
        var changes = 0;
        service.ActiveChanged += (_, _) => changes++;

        // Moving from the last profile wraps to the first and returns true.
        Assert.True(service.ActivateNext());
        Assert.Equal("p0", service.ActiveId);
        Assert.Same(active, service.Active);
        Assert.Equal(20, active.FontSize);

        Assert.True(service.ActivatePrev());
        Assert.Equal("p2", service.ActiveId);
        Assert.Equal("P2", active.Name);
        // Only the two steps are counted, so each step raises ActiveChanged once.
        Assert.Equal(2, changes);

        Assert.True(service.SetActiveByIndex(1));
        // Index 3 is out of range for three items, so the call returns false and p1 stays active.
        Assert.False(service.SetActiveByIndex(3));
        Assert.Equal("p1", service.ActiveId);
    }

    [Fact]
    public void UnknownActiveId_FallsToFirst_AndEmptySetGetsDefault()
    {
        var service = new ProfileService();
        // "nope" matches no id, so the first entry becomes active instead of nothing.
        service.Apply(new ProfileSet { ActiveId = "nope", Items = { new ProfileEntry { Id = "a", Name = "A" }, new ProfileEntry { Id = "b", Name = "B" } } });
        Assert.Equal("a", service.ActiveId);

        // An empty set is not left empty: one default profile is created and made active.
        service.Apply(new ProfileSet());
        Assert.Single(service.Profiles);
        Assert.Equal(service.Profiles[0].Id, service.ActiveId);
    }

    [Fact]
    public void Remove_RefusesLastProfile_AndMovesActiveToFirstRemaining()
    {
        // p1 is active, so removing it must move the active profile.
        var service = ServiceWith(2, activeIndex: 1);
        var changes = 0;
        service.ActiveChanged += (_, _) => changes++;

        // An unknown id is refused and raises no event, which keeps the count at one below.
        Assert.False(service.RemoveProfile("unknown"));
        Assert.True(service.RemoveProfile("p1"));
        Assert.Equal("p0", service.ActiveId);
        Assert.Equal("P0", service.Active.Name);
        Assert.Equal(1, changes);

        // The only remaining profile cannot be removed.
        Assert.False(service.RemoveProfile("p0"));
        Assert.Single(service.Profiles);
    }

    [Fact]
    public void AddDuplicateRename_CopyValuesAndGiveUniqueNames()
    {
        var service = ServiceWith(1);
        // This value goes on the live Active object, so AddProfile has to copy from it.
        service.Active.FontSize = 77;

        // The new profile copies the active profile's values and takes the next numbered default
        // name: with one profile present, it gets number 2.
        var added = service.AddProfile();
        Assert.Equal(77, added.FontSize);
        Assert.Equal("프로파일 2", added.Name);

        // Duplicates add a copy suffix to the source name, and a second copy gets " 2" so that
        // names stay unique.
        var copy1 = service.DuplicateProfile("p0")!;
        var copy2 = service.DuplicateProfile("p0")!;
        Assert.Equal("P0 복사본", copy1.Name);
        Assert.Equal("P0 복사본 2", copy2.Name);
        Assert.Null(service.DuplicateProfile("unknown"));

        // A name that is only whitespace is ignored, and the old name stays.
        service.RenameProfile("p0", "  ");
        Assert.Equal("P0", service.Active.Name);
        service.RenameProfile("p0", "주일 예배");
        Assert.Equal("주일 예배", service.Active.Name);
        // A rename of the active profile has to reach both the live Active object and its entry in
        // Profiles.
        Assert.Equal("주일 예배", service.Profiles[0].Name);
    }

    [Fact]
    public void EditsOnActive_AreSavedAndReadBack()
    {
        // Starts from an empty app data folder, so Save and GetProfiles see only this set.
        AppDataFolder.Fresh();
        var service = ServiceWith(2);
        service.Active.FontSize = 64;
        service.Active.FontFamily = new FontFamily("Noto Sans");
        service.Active.TextAlignment = TextAlignment.Right;
        // Switching away before saving means the edits made through Active must already be stored
        // in p0's entry.
        service.SetActive("p1");
        service.Save();

        var reloaded = new ProfileService();
        // The reloaded set keeps p1 active, so p0 is activated to check the saved edits.
        reloaded.Apply(Utility.GetProfiles()!);
        Assert.Equal("p1", reloaded.ActiveId);
        Assert.True(reloaded.SetActive("p0"));
        Assert.Equal(64, reloaded.Active.FontSize);
        Assert.Equal("Noto Sans", reloaded.Active.FontFamily.Name);
        Assert.Equal(TextAlignment.Right, reloaded.Active.TextAlignment);
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void TitleSubtitle_FollowsARenameOfTheActiveProfile()
    {
        var vm = TestEnvironment.NewMainViewModel();
        var raised = false;
        // Notes whether SubtitleText was ever announced; it does not stop at the first event.
        vm.PropertyChanged += (_, e) => raised |= e.PropertyName == nameof(vm.SubtitleText);

        // The rename goes through the shared service rather than the view model, so the subtitle
        // has to follow the service.
        AppServices.Profiles.RenameProfile(AppServices.Profiles.ActiveId, "저녁 예배");
        Assert.True(raised);
        Assert.Equal("저녁 예배", vm.SubtitleText);
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void SettingWindow_ABlankRenameKeepsTheNameAndShowsItAgain()
    {
        TestEnvironment.StartApp();
        var window = new EvriTro.Views.Setting();
        window.Show();
        // The name box is found by its placeholder text, because it has no name to look it up by.
        var nameBox = window.GetVisualDescendants().OfType<Avalonia.Controls.TextBox>()
            .First(t => t.PlaceholderText == "프로파일 이름");
        var kept = AppServices.Profiles.Active.Name;

        nameBox.Text = "";
        // Runs queued UI work so the text change is handled before the asserts.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        Assert.Equal(kept, AppServices.Profiles.Active.Name);
        // The blank edit is rejected, and the box shows the kept name again.
        Assert.Equal(kept, nameBox.Text);
        window.Close();
    }

    [Fact]
    public void LegacyProfile_IsMigratedOnce()
    {
        var dir = AppDataFolder.Fresh();
        // Writes a file in the old single-profile format for the migrator to convert.
        File.WriteAllText(Path.Combine(dir, "ProfileSettings.json"),
            """{"version":"2.0.0","name":"예배","fontFamily":"Noto Serif","fontSize":48,"textAlignment":2}""");

        ProfileMigrator.MigrateLegacyProfileIfNeeded(dir);
        var profilesPath = Path.Combine(dir, "Profiles.json");
        var set = Utility.TryReadJson(profilesPath, JsonContext.Default.ProfileSet, out _)!;
        var entry = Assert.Single(set.Items);
        Assert.Equal(entry.Id, set.ActiveId);
        // The name, font family, font size and alignment of the old file all land on the single
        // migrated entry.
        Assert.Equal(("예배", "Noto Serif", 48d, TextAlignment.Right), (entry.Name, entry.FontFamily, entry.FontSize, entry.TextAlignment));

        // A second run leaves the existing profile set alone.
        var written = File.ReadAllText(profilesPath);
        // Changes the old file so that a second migration would produce different content if it
        // ran.
        File.WriteAllText(Path.Combine(dir, "ProfileSettings.json"), """{"name":"다른 이름"}""");
        ProfileMigrator.MigrateLegacyProfileIfNeeded(dir);
        Assert.Equal(written, File.ReadAllText(profilesPath));
    }
}
