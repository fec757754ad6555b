namespace EvriTro.Services;

using System.Collections.Generic;

using EvriTro.Models;
using EvriTro.Settings;

/// <summary>
/// Manages multiple independent profiles. Consumers always read profile
/// settings through this service. One profile is always
/// "active"; the Settings dialog only edits the active profile.
///
/// Invariant: the list is never empty — a default profile is auto-created on
/// first run if the settings file is absent or empty.
/// </summary>
public interface IProfileService
{
    Profile Active { get; }
    string ActiveId { get; }
    IReadOnlyList<ProfileEntry> Profiles { get; }

    /// <summary>
    /// Fires after the active profile changes via SetActive /
    /// SetActiveByIndex / ActivateNext / ActivatePrev. Consumers handle
    /// their own in-place state transitions (e.g. document handoff) and
    /// bindings propagate the new profile's values automatically.
    /// </summary>
    event EventHandler? ActiveChanged;

    /// <summary>
    /// Fires after a profile is added, removed, or renamed. Consumers bound
    /// to Profiles should refresh their item list on this event.
    /// </summary>
    event EventHandler? ProfilesChanged;

    /// <summary>
    /// Returns false if the id is unknown; active profile is unchanged in that
    /// case. Returns true even when id == ActiveId.
    /// </summary>
    bool SetActive(string id);
    bool SetActiveByIndex(int index);

    /// <summary>
    /// Activate the profile after the current one, skipping hidden profiles.
    /// Wraps around to the first visible profile when the current one is the
    /// last. Returns false when no visible profile exists rather than throwing.
    /// </summary>
    bool ActivateNext();
    bool ActivatePrev();

    /// <summary>
    /// Adds a new profile copying settings from the current Active (so the
    /// user gets their current baseline rather than generic defaults).
    /// If name is null, "Profile N" is auto-generated from the next free slot.
    /// </summary>
    ProfileEntry AddProfile(string? name = null);

    /// <summary>
    /// Duplicates the specified profile under a new name. If name is null
    /// a collision-safe default is generated. Returns null if the id is unknown.
    /// </summary>
    ProfileEntry? DuplicateProfile(string id, string? name = null);

    /// <summary>
    /// Returns false if the id is unknown or if removing it would empty the list.
    /// If the removed profile was active, active falls to the first remaining.
    /// </summary>
    bool RemoveProfile(string id);

    void RenameProfile(string id, string name);

    /// <summary>
    /// Reassigns <c>Active</c> to the default profile (persisted default, or
    /// index 0 when no default is set), ignoring the visibility skip
    /// <c>ActivateNext</c> / <c>ActivatePrev</c> respect.
    /// </summary>
    void ResetActiveToDefault();

    void Save();
}
