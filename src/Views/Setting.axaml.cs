using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using EvriTro.Services;
using EvriTro.ViewModels;
using ReactiveUI;
using Serilog;

namespace EvriTro.Views;

/// <summary>
/// Settings window: the profile list (add, duplicate, remove) and the active profile's name, font,
/// size and alignment. Edits go straight to the profile service, so an open prompt window follows
/// them; the profiles are saved when the window closes.
/// </summary>
public partial class Setting : LayoutSerializedWindow
{
    private static int _openCount;
    private readonly SettingViewModel _viewModel;

    /// <summary>
    /// True while a settings window is shown; save-failure toasts stay quiet meanwhile.
    /// </summary>
    public static bool IsAnyOpen => _openCount > 0;

    public Setting()
    {
        InitializeComponent();
        _viewModel = new SettingViewModel(AppServices.Profiles, GetInstalledFontNames());
        DataContext = _viewModel;
        Opened += (_, _) => _openCount++;
        PrepareLayout();
    }

    protected override void OnClosed(EventArgs e)
    {
        _openCount = Math.Max(0, _openCount - 1);
        _viewModel.Dispose();
        AppServices.Profiles.Save();
        base.OnClosed(e);
    }

    private static IEnumerable<string> GetInstalledFontNames()
    {
        try
        {
            return FontManager.Current.SystemFonts.Select(f => f.Name).ToList();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "설치된 글꼴 목록을 읽지 못했습니다");
            return [];
        }
    }

    private void Add_OnClick(object? sender, RoutedEventArgs e) => _viewModel.AddProfile();

    private void Duplicate_OnClick(object? sender, RoutedEventArgs e) => _viewModel.DuplicateActive();

    private async void Remove_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (!_viewModel.CanRemove)
                return;
            var name = _viewModel.ActiveName;
            if (!await ConfirmDialog.ShowAsync(this, "프로파일 삭제", $"'{name}' 프로파일을 삭제할까요?"))
                return;
            _viewModel.RemoveActive();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "프로파일 삭제 실패");
        }
    }

    /// <summary>A blank name is not applied (ActiveName); the box shows the kept name again.</summary>
    private void NameBox_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is TextBox box && string.IsNullOrWhiteSpace(box.Text))
            Dispatcher.UIThread.Post(() => box.Text = _viewModel.ActiveName);
    }

    private void Close_OnClick(object? sender, RoutedEventArgs e) => Close();
}

public sealed class SettingProfileItem : ReactiveObject
{
    private string _name;
    private bool _isActive;

    public SettingProfileItem(string id, string name, bool isActive)
    {
        Id = id;
        _name = name;
        _isActive = isActive;
    }

    public string Id { get; }

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public bool IsActive
    {
        get => _isActive;
        set => this.RaiseAndSetIfChanged(ref _isActive, value);
    }
}

public sealed record FontChoice(string Name, FontFamily FontFamily);

public sealed record AlignmentChoice(string Label, TextAlignment Value);

/// <summary>
/// State of the settings window. The active profile is the one being edited; choosing another in the
/// list activates it.
/// </summary>
public sealed class SettingViewModel : ViewModelBase, IDisposable
{
    private const string DefaultFontLabel = "기본 글꼴";

    private readonly IProfileService _profiles;
    private SettingProfileItem? _selectedProfile;
    private FontChoice? _selectedFont;

    public SettingViewModel(IProfileService profiles, IEnumerable<string> installedFontNames)
    {
        _profiles = profiles;
        Fonts = new ObservableCollection<FontChoice>(
            installedFontNames
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(n => n, StringComparer.CurrentCulture)
                .Select(n => new FontChoice(n, new FontFamily(n)))
                .Prepend(new FontChoice(DefaultFontLabel, FontFamily.Default)));

        _profiles.ProfilesChanged += OnProfilesChanged;
        _profiles.ActiveChanged += OnActiveChanged;
        _profiles.Active.PropertyChanged += OnActivePropertyChanged;

        RefreshProfiles();
        SyncFromActive();
    }

    public ObservableCollection<SettingProfileItem> Profiles { get; } = [];
    public ObservableCollection<FontChoice> Fonts { get; }

    public IReadOnlyList<AlignmentChoice> Alignments { get; } =
    [
        new("왼쪽", TextAlignment.Left),
        new("가운데", TextAlignment.Center),
        new("오른쪽", TextAlignment.Right),
        new("양쪽", TextAlignment.Justify),
    ];

    public SettingProfileItem? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            // The list briefly reports null while it is rebuilt; the active profile stays selected.
            if (value is null || value.Id == _profiles.ActiveId)
            {
                this.RaiseAndSetIfChanged(ref _selectedProfile, Profiles.FirstOrDefault(p => p.Id == _profiles.ActiveId));
                return;
            }
            _profiles.SetActive(value.Id);
        }
    }

    public bool CanRemove => Profiles.Count > 1;

    /// <summary>Renames the active profile; a blank name is not applied.</summary>
    public string ActiveName
    {
        get => _profiles.Active.Name;
        set => _profiles.RenameProfile(_profiles.ActiveId, value);
    }

    public FontChoice? SelectedFont
    {
        get => _selectedFont;
        set
        {
            if (value is null || ReferenceEquals(value, _selectedFont))
                return;
            _profiles.Active.FontFamily = value.FontFamily;
        }
    }

    public decimal? FontSize
    {
        get => (decimal)_profiles.Active.FontSize;
        set
        {
            if (value is null)
                return;
            // The same floor as the prompt's mouse-wheel sizing.
            _profiles.Active.FontSize = Math.Max(10d, (double)value.Value);
        }
    }

    public AlignmentChoice? SelectedAlignment
    {
        get => Alignments.FirstOrDefault(a => a.Value == _profiles.Active.TextAlignment);
        set
        {
            if (value is not null)
                _profiles.Active.TextAlignment = value.Value;
        }
    }

    /// <summary>Adds a profile copied from the active one and makes it active.</summary>
    public void AddProfile()
    {
        var entry = _profiles.AddProfile();
        _profiles.SetActive(entry.Id);
    }

    public void DuplicateActive()
    {
        var entry = _profiles.DuplicateProfile(_profiles.ActiveId);
        if (entry is not null)
            _profiles.SetActive(entry.Id);
    }

    /// <summary>False for the last remaining profile.</summary>
    public bool RemoveActive() => _profiles.RemoveProfile(_profiles.ActiveId);

    public void Dispose()
    {
        _profiles.ProfilesChanged -= OnProfilesChanged;
        _profiles.ActiveChanged -= OnActiveChanged;
        _profiles.Active.PropertyChanged -= OnActivePropertyChanged;
    }

    private void OnProfilesChanged(object? sender, EventArgs e) => RefreshProfiles();

    private void OnActiveChanged(object? sender, EventArgs e)
    {
        RefreshProfiles();
        SyncFromActive();
    }

    private void OnActivePropertyChanged(object? sender, PropertyChangedEventArgs e) => SyncFromActive();

    /// <summary>
    /// Brings the list in line with the service: rebuilt when ids or order differ, otherwise updated in
    /// place so typing a name doesn't reset the selection.
    /// </summary>
    private void RefreshProfiles()
    {
        var entries = _profiles.Profiles;
        if (!entries.Select(p => p.Id).SequenceEqual(Profiles.Select(p => p.Id)))
        {
            Profiles.Clear();
            foreach (var entry in entries)
                Profiles.Add(new SettingProfileItem(entry.Id, entry.Name, false));
        }

        for (var i = 0; i < entries.Count; i++)
        {
            Profiles[i].Name = entries[i].Name;
            Profiles[i].IsActive = entries[i].Id == _profiles.ActiveId;
        }

        this.RaiseAndSetIfChanged(ref _selectedProfile, Profiles.FirstOrDefault(p => p.IsActive), nameof(SelectedProfile));
        this.RaisePropertyChanged(nameof(CanRemove));
    }

    private void SyncFromActive()
    {
        var family = _profiles.Active.FontFamily ?? FontFamily.Default;
        var choice = family.Name == FontFamily.Default.Name
            ? Fonts[0]
            : Fonts.FirstOrDefault(f => string.Equals(f.Name, family.Name, StringComparison.Ordinal));
        if (choice is null)
        {
            // A font saved on another machine and not installed here still shows as chosen.
            choice = new FontChoice(family.Name, family);
            Fonts.Add(choice);
        }
        this.RaiseAndSetIfChanged(ref _selectedFont, choice, nameof(SelectedFont));

        this.RaisePropertyChanged(nameof(ActiveName));
        this.RaisePropertyChanged(nameof(FontSize));
        this.RaisePropertyChanged(nameof(SelectedAlignment));
    }
}
