namespace EvriTro.Services;

using System;

using EvriTro.Settings;

/// <summary>
/// App-level settings stored outside the profile system. These apply regardless
/// of which profile is active. Add new global keys here as the app grows rather
/// than scattering them across individual services.
/// </summary>
public interface IGlobalSettings
{
    public bool AutoCopyToClipboard { get; set; }
    public event EventHandler? AutoCopyToClipboardChanged;

    public string? LastSeenVersion { get; set; }
    // --- Persistence diagnostics ---
    //
    // Setting a property above does NOT immediately write to disk — writes are
    // debounced. If the write fails (disk full, corrupt app data directory,
    // permissions), the value above silently keeps being in effect for the
    // current session and the user's intent is lost on the next restart. This
    // event lets any UI surface the failure so the user knows their setting
    // did not stick.
    //
    // The service intentionally does NOT assume a specific non-UI surface
    // (avoid coupling services to UI): subscribe from a ViewModel and show
    // an inline hint.
    //
    // Note the event is a callback invoked from a background thread — any
    // UI dispatching must use RxApp.MainThreadScheduler (or equivalent).
    public event EventHandler? SavePersistFailed;

    /// <summary>
    /// Forces an immediate synchronous write, bypassing the normal debounce.
    ///
    /// When to call:
    /// <list type="bullet">
    ///   <item>Only in <c>Program.Main</c> paths that terminate without going
    ///   through the normal <c>ShutdownRequested</c> handler (crash shutdown).
    ///   Do not call this from feature code.</item>
    /// </list>
    /// Not needed after a change either — the debounce is plenty for UI
    /// interactions and keeps synchronous I/O off the render thread.
    /// </summary>
    void Save();
}
