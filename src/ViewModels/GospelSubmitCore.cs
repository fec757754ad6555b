using System;
using System.Threading.Tasks;
using Serilog;
using EvriTro.Models;
using EvriTro.Services;

namespace EvriTro.ViewModels;

/// <summary>Shared submit-to-owner transition logic, kept static so its decision
/// and ordering rules can be tested without a view model.</summary>
public static class GospelSubmitCore
{
    /// <summary>Sends <paramref name="song"/> via <paramref name="submitAsync"/>
    /// (a <c>null</c> result = cancelled or failed) and stamps the song as
    /// pending-new only after a request id is in hand: Local → PendingNew +
    /// server id + consent timestamp. If the stamping save then fails, the
    /// song's previous state is restored and the failure is logged and reported.</summary>
    public static async Task<GospelSubmitOutcome> SubmitAsync(
        GospelSong song,
        string? sourceAttribution,
        DateTime consentUtc,
        Func<GospelSong, Task<GospelChangeRequestResult?>> submitAsync,
        Func<GospelSong, bool> upsert)
    {
        ArgumentNullException.ThrowIfNull(song);
        ArgumentNullException.ThrowIfNull(submitAsync);
        ArgumentNullException.ThrowIfNull(upsert);

        if (song.Source != GospelSource.Local || song.Record.SyncStatus != "Local")
            return GospelSubmitOutcome.Ineligible;
        if (string.IsNullOrWhiteSpace(song.Record.Title) || song.Verses.Count == 0)
            return GospelSubmitOutcome.Incomplete;

        sourceAttribution = string.IsNullOrWhiteSpace(sourceAttribution)
            ? null
            : sourceAttribution.Trim();

        var result = await submitAsync(song);
        if (result is null)
            return GospelSubmitOutcome.Failed;

        var previousStatus = song.Record.SyncStatus;
        var previousRequestId = song.Record.PendingRequestId;
        var previousConsentAt = song.Record.CopyrightConsentAt;
        var previousAttribution = song.Record.SourceAttribution;
        song.StampPendingRegistration(result.Value.Id, consentUtc.ToString("o"), sourceAttribution);
        if (!upsert(song))
        {
            song.Record.SyncStatus = previousStatus;
            song.Record.PendingRequestId = previousRequestId;
            song.Record.CopyrightConsentAt = previousConsentAt;
            song.Record.SourceAttribution = previousAttribution;
            Log.Warning(
                "Gospel submit succeeded (id={Id}) but local Upsert failed for {Uuid}",
                result.Value.Id, song.Record.Uuid);
            return GospelSubmitOutcome.Failed;
        }
        return GospelSubmitOutcome.Success;
    }
}
