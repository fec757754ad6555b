/*
 * Keeps an ordered list of profile entries and the id of the active one. Apply rebuilds that list
 * from a ProfileSet and sanitises it. The add, duplicate, remove and rename methods change the
 * list and raise ProfilesChanged. Activate copies one entry's values into the shared Active object
 * and raises ActiveChanged. Edits made on Active flow back into the active entry through
 * OnActivePropertyChanged, and _loadingActive keeps the service's own copies from looping back.
 * Save writes copies of all entries through Utility.SaveProfiles.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Media;
using EvriTro.Models;
using EvriTro.Settings;
using Serilog;

namespace EvriTro.Services;

/// <summary>
/// <see cref="IProfileService"/> over a <see cref="ProfileSet"/>. <see cref="Active"/> is one
/// long-lived <see cref="Profile"/>: switching copies the chosen entry's values into it, so windows
/// that subscribed to its PropertyChanged restyle without re-subscribing, and edits made on it
/// (settings window, the prompt's mouse wheel) are written through to the active entry.
/// </summary>
public sealed class ProfileService : IProfileService
{
    private const string DefaultProfileName = "기본";
    private const double DefaultFontSize = 26d;

    /// <summary>
    /// Once the constructor has run, this list is never empty, because Apply adds a default entry
    /// and RemoveProfile refuses to remove the last one. It holds the service's own clones, never
    /// the caller's objects.
    /// </summary>
    private readonly List<ProfileEntry> _items = [];
    /// <summary>
    /// Always the id of an entry in _items once Apply has run. RemoveProfile moves it to the first
    /// entry when the active one is removed.
    /// </summary>
    private string _activeId = string.Empty;
    // Set while entry values are copied into Active, so the write-through handler ignores them.
    private bool _loadingActive;

    public ProfileService()
    {
        // Subscribed before the first Apply. The _loadingActive guard in LoadIntoActive stops
        // those initial copies from being written back.
        Active.PropertyChanged += OnActivePropertyChanged;
        // The list is never empty, even before Apply runs.
        Apply(new ProfileSet());
    }

    public Profile Active { get; } = new();
    public string ActiveId => _activeId;
    public IReadOnlyList<ProfileEntry> Profiles => _items;

    public event EventHandler? ActiveChanged;
    public event EventHandler? ProfilesChanged;

    /// <summary>
    /// Replaces all profiles with copies of the set's entries. Entries without an id (or with a repeated
    /// one) get a fresh id; an unknown ActiveId falls to the first entry; an empty set gets one default
    /// profile.
    /// </summary>
    public void Apply(ProfileSet set)
    {
        _items.Clear();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // A null Items list counts as empty, and null entries are skipped.
        foreach (var entry in set.Items ?? [])
        {
            if (entry is null)
                continue;
            var copy = Clone(entry, entry.Id);
            // For example, two entries with id "a" keep "a" on the first and give the second a
            // fresh id. The new id is also added to the set so that later entries are checked
            // against it.
            if (string.IsNullOrWhiteSpace(copy.Id) || !ids.Add(copy.Id))
            {
                copy.Id = NewId();
                ids.Add(copy.Id);
            }
            if (string.IsNullOrWhiteSpace(copy.Name))
                copy.Name = DefaultProfileName;
            // NaN, infinity, 0 and negative sizes all become 26.
            if (!double.IsFinite(copy.FontSize) || copy.FontSize <= 0)
                copy.FontSize = DefaultFontSize;
            _items.Add(copy);
        }

        if (_items.Count == 0)
            _items.Add(new ProfileEntry { Id = NewId(), Name = DefaultProfileName });

        // Find returns null for an empty or unknown id. Active is loaded directly here rather than
        // through Activate, so only ProfilesChanged is raised, never ActiveChanged.
        var active = Find(set.ActiveId) ?? _items[0];
        _activeId = active.Id;
        LoadIntoActive(active);
        ProfilesChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool SetActive(string id)
    {
        var entry = Find(id);
        if (entry is null)
            return false;
        Activate(entry);
        return true;
    }

    public bool SetActiveByIndex(int index)
    {
        if (index < 0 || index >= _items.Count)
            return false;
        Activate(_items[index]);
        return true;
    }

    // Profiles have no hidden flag, so every profile is visible to the stepping below.
    public bool ActivateNext() => Step(+1);
    public bool ActivatePrev() => Step(-1);

    public ProfileEntry AddProfile(string? name = null)
    {
        // A new profile starts from the settings of the current active entry.
        var entry = Clone(CurrentEntry(), NewId());
        entry.Name = string.IsNullOrWhiteSpace(name) ? NextFreeProfileName() : name.Trim();
        _items.Add(entry);
        ProfilesChanged?.Invoke(this, EventArgs.Empty);
        return entry;
    }

    public ProfileEntry? DuplicateProfile(string id, string? name = null)
    {
        var source = Find(id);
        if (source is null)
            return null;

        var entry = Clone(source, NewId());
        // If the source is named "A", the copy becomes "A 복사본", or "A 복사본 2" when that name is
        // taken. The copy is inserted right after its source.
        entry.Name = string.IsNullOrWhiteSpace(name) ? UniqueName($"{source.Name} 복사본") : name.Trim();
        _items.Insert(_items.IndexOf(source) + 1, entry);
        ProfilesChanged?.Invoke(this, EventArgs.Empty);
        return entry;
    }

    public bool RemoveProfile(string id)
    {
        var entry = Find(id);
        if (entry is null || _items.Count <= 1)
            return false;

        var wasActive = entry.Id == _activeId;
        _items.Remove(entry);
        // Listeners see the list change first and, if the removed entry was active, ActiveChanged
        // afterwards.
        ProfilesChanged?.Invoke(this, EventArgs.Empty);
        if (wasActive)
            Activate(_items[0]);
        return true;
    }

    /// <summary>Blank names and unknown ids are ignored.</summary>
    public void RenameProfile(string id, string name)
    {
        var entry = Find(id);
        var trimmed = name?.Trim();
        if (entry is null || string.IsNullOrEmpty(trimmed) || entry.Name == trimmed)
            return;

        entry.Name = trimmed;
        if (entry.Id == _activeId)
        {
            // Guarded because the entry already holds the new name, and this service raises
            // ProfilesChanged itself just below.
            _loadingActive = true;
            try
            {
                Active.Name = trimmed;
            }
            finally
            {
                _loadingActive = false;
            }
        }
        ProfilesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>No default is persisted, so the default is the first profile.</summary>
    public void ResetActiveToDefault() => Activate(_items[0]);

    public void Save()
    {
        var set = new ProfileSet
        {
            ActiveId = _activeId,
            Items = _items.Select(e => Clone(e, e.Id)).ToList(),
        };
        Utility.SaveProfiles(set);
    }

    private bool Step(int direction)
    {
        if (_items.Count == 0)
            return false;
        var index = _items.FindIndex(e => e.Id == _activeId);
        // The double modulo keeps the index non-negative. With 3 items at index 0 and a direction
        // of -1, it gives (-1 % 3 + 3) % 3 = 2. If the active id is not found, stepping goes to 0.
        // With a single profile, Activate does nothing but the method still returns true.
        var next = index < 0 ? 0 : ((index + direction) % _items.Count + _items.Count) % _items.Count;
        Activate(_items[next]);
        return true;
    }

    /// <summary>ActiveChanged fires only when the active profile really changes.</summary>
    private void Activate(ProfileEntry entry)
    {
        if (entry.Id == _activeId)
            return;
        _activeId = entry.Id;
        LoadIntoActive(entry);
        Log.Debug("Active profile: {Name} ({Id})", entry.Name, entry.Id);
        ActiveChanged?.Invoke(this, EventArgs.Empty);
    }

    private void LoadIntoActive(ProfileEntry entry)
    {
        _loadingActive = true;
        try
        {
            Active.Name = entry.Name;
            Active.FontFamily = ToFontFamily(entry.FontFamily);
            Active.FontSize = entry.FontSize;
            Active.TextAlignment = entry.TextAlignment;
        }
        finally
        {
            _loadingActive = false;
        }
    }

    private void OnActivePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // These changes come from LoadIntoActive copying values out of an entry, so writing them
        // back would only echo them.
        if (_loadingActive)
            return;
        var entry = Find(_activeId);
        if (entry is null)
            return;

        switch (e.PropertyName)
        {
            case nameof(Profile.Name):
                entry.Name = Active.Name;
                // Only a name change raises ProfilesChanged, because names are the part of the
                // list that is shown.
                ProfilesChanged?.Invoke(this, EventArgs.Empty);
                break;
            case nameof(Profile.FontFamily):
                // Stored as a string, and the app's default font is stored as an empty string.
                entry.FontFamily = FromFontFamily(Active.FontFamily);
                break;
            case nameof(Profile.FontSize):
                entry.FontSize = Active.FontSize;
                break;
            case nameof(Profile.TextAlignment):
                entry.TextAlignment = Active.TextAlignment;
                break;
        }
    }

    private ProfileEntry CurrentEntry() => Find(_activeId) ?? _items[0];

    private ProfileEntry? Find(string? id)
        => string.IsNullOrEmpty(id) ? null : _items.FirstOrDefault(e => e.Id == id);

    private string NextFreeProfileName()
    {
        // Starts from the count plus one. With 3 profiles it tries "프로파일 4", then "프로파일 5" and so
        // on until a name is free, so the loop always ends.
        for (var n = _items.Count + 1; ; n++)
        {
            var candidate = $"프로파일 {n}";
            if (!NameTaken(candidate))
                return candidate;
        }
    }

    private string UniqueName(string baseName)
    {
        if (!NameTaken(baseName))
            return baseName;
        for (var n = 2; ; n++)
        {
            var candidate = $"{baseName} {n}";
            if (!NameTaken(candidate))
                return candidate;
        }
    }

    private bool NameTaken(string name) => _items.Any(e => string.Equals(e.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Copies exactly these five fields. A ProfileEntry property not listed here would be lost by
    /// Apply, Save, AddProfile and DuplicateProfile.
    /// </summary>
    private static ProfileEntry Clone(ProfileEntry source, string id) => new()
    {
        Id = id,
        Name = source.Name,
        FontFamily = source.FontFamily,
        FontSize = source.FontSize,
        TextAlignment = source.TextAlignment,
    };

    private static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>An empty name (the entry default) means the app's default font.</summary>
    private static FontFamily ToFontFamily(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return FontFamily.Default;
        // A name that FontFamily.Parse rejects is logged and replaced by the default font instead
        // of failing the profile load.
        try
        {
            return FontFamily.Parse(name);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Unknown font family {FontFamily}; using the default", name);
            return FontFamily.Default;
        }
    }

    /// <summary>
    /// The reverse of ToFontFamily: a null font or the default font becomes an empty string, so it
    /// reloads as FontFamily.Default.
    /// </summary>
    private static string FromFontFamily(FontFamily? family)
        => family is null || family.Name == FontFamily.Default.Name ? string.Empty : family.Name;
}
